using System;
using System.IO;
using System.Diagnostics;
using System.Resources;


namespace Pelvitia.Solvolia.SwMomConnector
{
    /// <summary>
    /// Windows service host for Connector. Start, stop, pause and continue map onto the connector's
    /// initialize and monitoring calls.
    /// </summary>
    public class SwMomConnectorSvc : System.ServiceProcess.ServiceBase
    {
        private const string LogFile = "TraceLog.txt";
        private System.ComponentModel.Container components = null;

        private ResourceManager resources;

        private Connector connector;

        private ConnectorSettings settings;

        private Logmgr logmgr;

        public SwMomConnectorSvc()
        {
            resources = new ResourceManager("Pelvitia.Solvolia.SwMomConnector.Messages", this.GetType().Assembly);

            // この呼び出しはデザイナで必要です。
            InitializeComponent();

            // ファイルのパスをセット
            Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory);
            // The current directory is set first so that relative paths, such as a trace file,
            // resolve beside the executable and not in the service's startup directory.
            settings = new ConnectorSettings();
            settings.Load();
            // Logging is enabled before the first trace line so the start time is recorded.
            // Connector receives the same Logmgr.
            logmgr = new Logmgr(settings);
            logmgr.EnableLogging();
            Trace.WriteLine(resources.GetString("infoSvcStartedAt")+DateTime.Now.ToLongDateString()+" "+DateTime.Now.ToLongTimeString());
			connector = new Connector(settings, logmgr);
		}

		// デストラクタでトレース停止（安全に停止させる為）
		~SwMomConnectorSvc()
		{
			// Runs only at finalization. OnStop does not disable logging.
			logmgr.DisableLogging();
		}

		public static void Main() 
		{ 
			System.ServiceProcess.ServiceBase[] ServicesToRun;
        
			// More than one user Service may run within the same process. To add 
			// another service to this process, change the following line to 
			// create a second service object.
			ServicesToRun = new System.ServiceProcess.ServiceBase[] { new SwMomConnectorSvc() };

			System.ServiceProcess.ServiceBase.Run(ServicesToRun);
		}

		/// <summary> 
		/// デザイナ サポートに必要なメソッドです。このメソッドの内容を 
		/// コード エディタで変更しないでください。
		/// </summary>
		private void InitializeComponent()
		{
			// 
			// SwMomConnectorSvc
			// 
			this.ServiceName = "Solvolia MOM Connector";
			this.CanPauseAndContinue = true;
		}

		/// <summary> 
		/// 使用されているリソースをすべてクリーンアップします。
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

    	/// <summary>
    	/// Failures are traced and thrown on, so the service does not start without a connector.
    	/// </summary>
    	protected override void OnStart(string[] args) 
		{
			try 
			{
				connector.InitializeConnector();
				connector.StartMonitoring();
                Trace.WriteLine(resources.GetString("infoSvcStarted"));
                EventLog.WriteEntry("SwMomConnectorサービスが起動しました。", EventLogEntryType.Information);
			}
			catch (Exception e) 
			{
                Trace.WriteLine(resources.GetString("errorWhileStarting")+e.Message);
				throw;
			}
		}

		protected override void OnStop()
		{
			try 
			{
				// UninitializeConnector stops monitoring first and waits for a running poll; then
				// it uninitializes the connector.
				connector.UninitializeConnector();
				connector.StopMonitoring();
                Trace.WriteLine(resources.GetString("infoSvcStopped"));
			}
			catch (Exception e) 
			{
                Trace.WriteLine(resources.GetString("errorWhileStopping")+e.Message);
			}
		}

        protected override void OnPause() 
		{
			try 
			{
				// Pause only stops monitoring. The connector stays initialized, so OnContinue
				// restarts monitoring without initializing again.
				connector.StopMonitoring();
                Trace.WriteLine(resources.GetString("infoSvcPaused"));
			}
			catch (Exception e) 
			{
                Trace.WriteLine(resources.GetString("errorWhilePausing")+e.Message);
			}
		}

		protected override void OnContinue()
		{
			try 
			{
				connector.StartMonitoring();
                Trace.WriteLine(resources.GetString("infoSvcResumed"));
			}
			catch (Exception e) 
			{
                Trace.WriteLine(resources.GetString("errorWhileResuming")+e.Message);
			}
		}
	}
}
