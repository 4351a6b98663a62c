/*
 * Runs the connector in a small window instead of as a Windows service, repeating the service's
 * start, stop, pause and continue steps with four buttons. The constructor loads the settings,
 * turns on logging and builds the Connector the same way the service does. Each button handler
 * calls the connector and then switches which buttons are enabled, so only the moves valid from
 * the current state are offered. Errors are written to the trace and leave the buttons as they
 * were.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using System.Diagnostics;
using System.IO;
using System.Resources;


namespace Pelvitia.Solvolia.SwMomConnector
{
	public class Tester : System.Windows.Forms.Form
	{
        private const string LogFile = "TraceLog.txt";
		private System.IO.FileStream        logStream;
		private System.Diagnostics.TextWriterTraceListener textListener;

		private Connector connector;

        private ConnectorSettings settings;

        private System.Resources.ResourceManager resources;

		private System.Windows.Forms.Button startButton;
		private System.Windows.Forms.Button stopButton;
		private System.Windows.Forms.Button pauseButton;
		private System.Windows.Forms.Button continueButton;

        private Logmgr logmgr;

		/// <summary>
		/// Required designer variable.
		/// </summary>		
		private System.ComponentModel.Container components = null;

		public Tester()
		{
			// Required for Win Form Designer support
			InitializeComponent();

			resources = new ResourceManager("Pelvitia.Solvolia.SwMomConnector.Messages", this.GetType().Assembly);

            // Sets the working directory to the executable's folder before the settings are
            // loaded, so relative paths resolve there rather than wherever the tester was
            // launched.
            Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory);
            settings = new ConnectorSettings();
            settings.Load();

            logmgr = new Logmgr(settings);
            logmgr.EnableLogging();

            Trace.WriteLine(resources.GetString("infoSvcStartedAt")+DateTime.Now.ToLongDateString()+" "+DateTime.Now.ToLongTimeString());

			connector = new Connector(settings, logmgr);
			
			// Only Start is enabled at first, because the connector has not been initialized yet.
			startButton.Enabled    = true;
			pauseButton.Enabled    = false;
			stopButton.Enabled     = false;
			continueButton.Enabled = false;
		}

		// デストラクタでトレース停止（安全に停止させる為）
		~Tester()
		{
			// Turns off the logging that the constructor enabled, when the form is finalized.
			logmgr.DisableLogging();
		}

		/// <summary>
		/// The main entry point for the application.
		/// </summary>
		[STAThread]
		public static void Main()
		{
			// Blocks on the message loop until the window is closed.
			Application.Run(new Tester());
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		private void InitializeComponent()
		{
			this.startButton    = new System.Windows.Forms.Button();
			this.stopButton     = new System.Windows.Forms.Button();
			this.pauseButton    = new System.Windows.Forms.Button();
			this.continueButton = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// startButton
			// 
			this.startButton.Location = new System.Drawing.Point( 8, 7 );
			this.startButton.Name = "startButton";
			this.startButton.Size = new System.Drawing.Size( 64, 23 );
			this.startButton.TabIndex = 0;
			this.startButton.Text = "Start";
			this.startButton.Click += new System.EventHandler( this.startButton_Click );
			// 
			// stopButton
			// 
			this.stopButton.Location = new System.Drawing.Point( 232, 7 );
			this.stopButton.Name = "stopButton";
			this.stopButton.Size = new System.Drawing.Size( 64, 23 );
			this.stopButton.TabIndex = 1;
			this.stopButton.Text = "Stop";
			this.stopButton.Click += new System.EventHandler( this.stopButton_Click );
			// 
			// pauseButton
			// 
			this.pauseButton.Location = new System.Drawing.Point( 88, 7 );
			this.pauseButton.Name = "pauseButton";
			this.pauseButton.Size = new System.Drawing.Size( 64, 23 );
			this.pauseButton.TabIndex = 2;
			this.pauseButton.Text = "Pause";
			this.pauseButton.Click += new System.EventHandler( this.pauseButton_Click );
			// 
			// continueButton
			// 
			this.continueButton.Location = new System.Drawing.Point( 160, 7 );
			this.continueButton.Name = "continueButton";
			this.continueButton.Size = new System.Drawing.Size( 64, 23 );
			this.continueButton.TabIndex = 3;
			this.continueButton.Text = "Continue";
			this.continueButton.Click += new System.EventHandler( this.continueButton_Click );
			// 
			// Tester
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size( 5, 12 );
			this.ClientSize = new System.Drawing.Size( 312, 48 );
			this.Controls.Add(this.continueButton);
			this.Controls.Add(this.pauseButton);
			this.Controls.Add(this.stopButton);
			this.Controls.Add(this.startButton);
			this.Name = "Tester";
			this.Text = "Service Tester";
			this.Load += new System.EventHandler(this.Tester_Load);
			this.ResumeLayout(false);
		}

        // Trace出力
		private void EnableLogging()
		{
			logStream = new System.IO.FileStream(LogFile, System.IO.FileMode.Append);
			textListener = new System.Diagnostics.TextWriterTraceListener(logStream);
			System.Diagnostics.Trace.Listeners.Add(textListener);
			System.Diagnostics.Trace.AutoFlush = true;
		}

        // Trace出力停止
		private void DisableLogging()
		{			
			System.Diagnostics.Trace.Flush();
			System.Diagnostics.Trace.Listeners.Remove(textListener);
			textListener.Close();
			logStream.Close();
		}

		private void startButton_Click(object sender, System.EventArgs e)
		{
			try
			{
				// Initialization must succeed before monitoring starts. If either call throws, the
				// button changes below are not reached and Start stays enabled for another try.
				connector.InitializeConnector();
				connector.StartMonitoring();
		        Trace.WriteLine(resources.GetString("infoSvcStarted"));

				startButton.Enabled    = false;
				pauseButton.Enabled    = true;
				stopButton.Enabled     = true;
				continueButton.Enabled = false;
			}
			catch (Exception ex)
			{
				// Unlike the service's OnStart, the error is not rethrown, so the window stays
				// open.
				Trace.WriteLine(resources.GetString("errorWhileStarting")+ex.Message);
			}
		}

		private void stopButton_Click(object sender, System.EventArgs e)
		{
			try
			{
				// Same order as the service's OnStop. UninitializeConnector stops monitoring first;
				// if it throws, the buttons stay unchanged.
				connector.UninitializeConnector();
				connector.StopMonitoring();
                Trace.WriteLine(resources.GetString("infoSvcStopped"));

                // After a stop only Start is enabled, and pressing it initializes the connector
                // again.
                startButton.Enabled    = true;
				pauseButton.Enabled    = false;
				stopButton.Enabled     = false;
				continueButton.Enabled = false;
			}
			catch (Exception ex )
			{
                Trace.WriteLine(resources.GetString("errorWhileStopping")+ex.Message);
			}
		}

		private void pauseButton_Click(object sender, System.EventArgs e)
		{
			try
			{
				connector.StopMonitoring();
                Trace.WriteLine(resources.GetString("infoSvcPaused"));

				// While paused only Continue is offered, so Stop can't be reached until monitoring
				// resumes.
				startButton.Enabled    = false;
				pauseButton.Enabled    = false;
				stopButton.Enabled     = false;
				continueButton.Enabled = true;
			}
			catch (Exception ex)
			{
                Trace.WriteLine(resources.GetString("errorWhilePausing")+ex.Message);
			}		
		}

		private void continueButton_Click(object sender, System.EventArgs e)
		{
			try
			{
				// Resumes monitoring on the connector that Start already initialized, without
				// initializing it again.
				connector.StartMonitoring();
                Trace.WriteLine(resources.GetString("infoSvcResumed"));

				startButton.Enabled    = false;
				pauseButton.Enabled    = true;
				stopButton.Enabled     = true;
				continueButton.Enabled = false;
			}
			catch (Exception ex)
			{
				Trace.WriteLine(resources.GetString("errorWhileResuming")+ex.Message);
			}		
		}

        private void Tester_Load(object sender, System.EventArgs e)
        {
        }
	}
}
