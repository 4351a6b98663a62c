/*
 * Gives each test a private copy of everything the connector touches. The constructor copies the
 * MOM file and the service binaries into a new temporary folder, makes it the current directory so
 * relative file names land there, and rewrites the settings key. Tests drive the connector through
 * Start and Poll, change MOM through ReadMom, WriteMom and Raise, and read results through Posted,
 * Trace and Get. Trace and Dispose close only a log that Start opened.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using Microsoft.EnterpriseManagement.Mom.Connector;
using Microsoft.Win32;
using Pelvitia.Solvolia.SwMomConnector;
using Xunit;

namespace Solvolia.Tests
{
	/// <summary>
	/// One machine for one test: a temporary folder beside the service's files, a fresh copy of
	/// the MOM stand-in's seed file, and the install-time settings that stubs/setup.sh writes, in
	/// a registry of the tests' own.
	/// </summary>
	public class Site : IDisposable
	{
		public const string KeyPath = @"SOFTWARE\Microsoft\ProductConnector\Solvolia Centric Manager";
		public static readonly string Bin = Path.GetDirectoryName(typeof(Site).Assembly.Location);
		/// <summary>
		/// Four folders up from the test binaries; it holds the seed MOM file and is recorded as
		/// the install directory.
		/// </summary>
		public static readonly string Stubs = Path.GetFullPath(Path.Combine(Bin, "../../../../stubs"));

		public readonly string Dir;
		public readonly string MomFile;
		/// <summary>
		/// Kept from Start so that Trace and Dispose can close the log it opened.
		/// </summary>
		private Logmgr logmgr;

		static Site()
		{
			// Mono keeps its registry in files under this path; a fresh folder set once per run,
			// before any registry use, keeps the tests off the machine's own registry.
			Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Path.GetTempPath(), "solvolia-registry-" + Guid.NewGuid()));
		}

		public Site()
		{
			Dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "solvolia-" + Guid.NewGuid())).FullName;
			MomFile = Path.Combine(Dir, "Mom.xml");
			File.Copy(Path.Combine(Stubs, "Mom.xml"), MomFile);
			foreach (string name in new[] { "TicketData.xsd", "TicketData.xml", "SwMomConnector.exe", "Microsoft.EnterpriseManagement.Mom.Connector.dll" })
			{
				File.Copy(Path.Combine(Bin, name), Path.Combine(Dir, name));
			}
			Directory.SetCurrentDirectory(Dir);
			// All tests in a run share one registry folder, so the key is deleted first; false
			// lets the delete pass when the key does not exist yet.
			Registry.LocalMachine.DeleteSubKeyTree(KeyPath, false);
			Set("McfUrl", MomFile);
			Set("ResolutionState", "222");
			Set("UpdateInterval", "1000");
			using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Pelvitia\Install\MpWalker/DM"))
			{
				key.SetValue("Directory", Stubs);
			}
		}

		public void Set(string name, string value)
		{
			// CreateSubKey opens or creates the key, so Set and Get work on a fresh registry; a
			// missing value reads as null.
			using (RegistryKey key = Registry.LocalMachine.CreateSubKey(KeyPath))
			{
				key.SetValue(name, value);
			}
		}

		public string Get(string name)
		{
			using (RegistryKey key = Registry.LocalMachine.CreateSubKey(KeyPath))
			{
				return (string)key.GetValue(name);
			}
		}

		/// <summary>
		/// Builds the Connector as SwMomConnectorSvc's constructor does.
		/// </summary>
		public Connector Start(out ConnectorSettings settings)
		{
			settings = new ConnectorSettings();
			settings.Load();
			logmgr = new Logmgr(settings);
			logmgr.EnableLogging();
			return new Connector(settings, logmgr);
		}

		/// <summary>
		/// One tick of the Connector's polling timer.
		/// </summary>
		public static void Poll(Connector connector)
		{
			// GetMethod returns null if the handler is renamed, and an exception thrown inside
			// arrives wrapped in a TargetInvocationException; both timer arguments are passed as
			// null.
			typeof(Connector).GetMethod("MainTimer_Elapsed", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(connector, new object[] { null, null });
		}

		public MomStore ReadMom()
		{
			return MomStore.Read(MomFile);
		}

		public void WriteMom(MomStore mom)
		{
			mom.Write(MomFile);
		}

		public MomAlert Raise(string waiting, string computerDomain, string computerName, string description)
		{
			MomStore mom = ReadMom();
			MomAlert alert = new MomAlert();
			alert.Waiting = waiting;
			alert.AlertId = Guid.NewGuid();
			alert.Name = "Disk full";
			alert.Severity = 40;
			alert.ComputerDomain = computerDomain;
			alert.ComputerName = computerName;
			alert.Description = description;
			mom.Alerts.Add(alert);
			WriteMom(mom);
			return alert;
		}

		public string[] Posted()
		{
			string log = Path.Combine(Dir, "opapost2.log");
			// An empty array before the first post lets tests compare lengths from the start.
			return File.Exists(log) ? File.ReadAllLines(log) : new string[0];
		}

		public string Trace()
		{
			// Mono lets no one else open the log while Logmgr holds it open for appending.
			if (logmgr != null)
			{
				logmgr.DisableLogging();
			}
			string log = File.ReadAllText(Path.Combine(Dir, "TraceLog.txt"));
			if (logmgr != null)
			{
				logmgr.EnableLogging();
			}
			return log;
		}

		public static void WaitFor(Func<bool> done)
		{
			Stopwatch watch = Stopwatch.StartNew();
			// Checks every 50 ms for up to 20 seconds, then asserts once more, so a condition that
			// turns true at the deadline still passes.
			while (!done() && watch.Elapsed < TimeSpan.FromSeconds(20))
			{
				Thread.Sleep(50);
			}
			Assert.True(done());
		}

		public void Dispose()
		{
			if (logmgr != null)
			{
				logmgr.DisableLogging();
			}
		}
	}
}
