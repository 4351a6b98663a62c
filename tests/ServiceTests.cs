/*
 * Runs the built service as a separate process with mono-service from the test's folder, then
 * watches it only through files: the posted-message log, the ticket data, the MOM file, the trace
 * log and mono-service's lock file. The test signals the process ID in the lock file. Each test
 * has its own Site, so folders and settings stay apart.
 */
using System;
using System.Diagnostics;
using System.IO;
using Microsoft.EnterpriseManagement.Mom.Connector;
using Xunit;

namespace Solvolia.Tests
{
	/// <summary>
	/// The service as a user runs it: under mono-service with its signals, and its installer under
	/// installutil.
	/// </summary>
	public class ServiceTests : IDisposable
	{
		private readonly Site site = new Site();

		/// <summary>
		/// pkill -f matches whole command lines, and site.Dir appears in StartService's arguments,
		/// so only this test's service is ended.
		/// </summary>
		public void Dispose()
		{
			// A service that a failed test left running is ended with it.
			Run("pkill", "-f " + site.Dir).WaitForExit();
			site.Dispose();
		}

		private static Process Run(string program, string arguments)
		{
			ProcessStartInfo start = new ProcessStartInfo(program, arguments);
			start.UseShellExecute = false;
			return Process.Start(start);
		}

		/// <summary>
		/// Starts the service under mono-service as the README does; returns its lock file.
		/// </summary>
		private string StartService()
		{
			string lockFile = Path.Combine(site.Dir, "service.lock");
			// mono-service returns once the service is launched; the service keeps running, and
			// the lock file holds its process ID.
			Run("mono-service", "-l:" + lockFile + " -d:" + site.Dir + " " + Path.Combine(site.Dir, "SwMomConnector.exe")).WaitForExit();
			return lockFile;
		}

		[Fact]
		public void ServiceForwardsNewAlertsAndFollowsItsSignals()
		{
			MomAlert alert = site.Raise("New", "CORP", "WEB01", "C: is full");
			string lockFile = StartService();

			Site.WaitFor(() => site.Posted().Length == 1 && site.ReadMom().Alerts[0].Waiting == null);
			Assert.Equal("0 WEB01 MOM AP:Solvolia MOM Connector: Error: : C: is full:  0xffff 2 0 0 0 7 0 0xff 0 0 0 0x0000 1 99" + alert.AlertId + " 0", site.Posted()[0]);
			Assert.Contains(alert.AlertId.ToString(), File.ReadAllText(Path.Combine(site.Dir, "TicketData.xml")));
			RegisteredConnector registered = site.ReadMom().Connectors[0];
			Assert.True(registered.Initialized);
			Assert.Contains("Registered connector. Using ID " + registered.Id, site.Trace());

			string pid = File.ReadAllText(lockFile).Trim();
			// USR1 pauses, USR2 resumes and plain kill stops the service; each step waits for its
			// trace line before the next signal, and after the stop MOM must show the connector
			// uninitialized.
			Run("kill", "-USR1 " + pid).WaitForExit();
			Site.WaitFor(() => site.Trace().Contains("Service paused."));
			Run("kill", "-USR2 " + pid).WaitForExit();
			Site.WaitFor(() => site.Trace().Contains("Service resumed."));
			Run("kill", pid).WaitForExit();
			Site.WaitFor(() => site.Trace().Contains("Service stopped."));
			Assert.False(site.ReadMom().Connectors[0].Initialized);
		}

		[Fact]
		public void ServiceDoesNotStartWithoutARegisteredConnector()
		{
			// State 85 makes registration fail, as in ConnectorTests, so the service must log the
			// error and exit, which removes its lock file.
			site.Set("ResolutionState", "85");
			string lockFile = StartService();

			Site.WaitFor(() => File.Exists(Path.Combine(site.Dir, "TraceLog.txt")) && site.Trace().Contains("Error while starting: "));
			Site.WaitFor(() => !File.Exists(lockFile));
		}

		[Fact]
		public void InstallerRunsUnderInstallutil()
		{
			// The relative SwMomConnector.exe resolves in the test folder, since Site's
			// constructor made it the current directory.
			Process installutil = Run("mono", "/usr/lib/mono/4.5/installutil.exe SwMomConnector.exe");
			installutil.WaitForExit();
			Assert.Equal(0, installutil.ExitCode);
		}
	}
}
