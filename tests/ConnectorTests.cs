/*
 * Drives the service's Connector without the service host. Site.Start builds it as the service
 * does, InitializeConnector opens a session, and Site.Poll runs the private timer handler. Each
 * test raises alerts in the MOM file, polls, and reads the results from the posted-message log,
 * the ticket data file and the MOM file. Settings live in the test registry, so a test changes
 * them before calling Start, and every test that initializes ends with UninitializeConnector.
 */
using System;
using System.Data;
using System.IO;
using System.Threading;
using System.Web.Services.Protocols;
using Microsoft.EnterpriseManagement.Mom.Connector;
using Pelvitia.Solvolia.SwMomConnector;
using Xunit;

namespace Solvolia.Tests
{
	/// <summary>
	/// The Connector built as the service builds it, polled as its timer polls it.
	/// </summary>
	public class ConnectorTests : IDisposable
	{
		private readonly Site site = new Site();
		/// <summary>
		/// Filled by Site.Start through its out parameter, so it is the same object the Connector
		/// under test was built with.
		/// </summary>
		private ConnectorSettings settings;

		public void Dispose()
		{
			site.Dispose();
		}

		private Connector Initialized()
		{
			Connector connector = site.Start(out settings);
			connector.InitializeConnector();
			return connector;
		}

		/// <summary>
		/// Reads the ticket data from the current directory, which Site made the test's folder;
		/// DiffGram mode keeps row states, so GetChanges shows edits the connector has not yet
		/// taken back.
		/// </summary>
		private DataTable Tickets()
		{
			DataSet tickets = new DataSet();
			tickets.ReadXmlSchema("TicketData.xsd");
			tickets.ReadXml("TicketData.xml", XmlReadMode.DiffGram);
			return tickets.Tables[0];
		}

		[Fact]
		public void ResolvedAlertIsPostedForAttentionAndItsTicketDeleted()
		{
			Connector connector = Initialized();
			site.Raise("New", "CORP", "WEB01", "C: is full");
			Site.Poll(connector);
			// The test waits for the post rather than assuming the poll has finished it.
			Site.WaitFor(() => site.Posted().Length == 1);
			MomStore mom = site.ReadMom();
			// Waiting set to Updated with state 255, which the mapper tests name Resolved, must
			// make the next poll post a second message carrying 0x8100, delete the ticket row and
			// clear Waiting.
			mom.Alerts[0].Waiting = "Updated";
			mom.Alerts[0].ResolutionState = 255;
			site.WriteMom(mom);
			Site.Poll(connector);

			Site.WaitFor(() => site.Posted().Length == 2);
			Assert.Contains(" 0x8100 ", site.Posted()[1]);
			Assert.Equal(0, Tickets().Rows.Count);
			Assert.Null(site.ReadMom().Alerts[0].Waiting);
			connector.UninitializeConnector();
		}

		[Fact]
		public void TicketChangesReturnToTheirAlerts()
		{
			Connector connector = Initialized();
			site.Raise("New", "CORP", "WEB01", "C: is full");
			site.Raise("New", "CORP", "WEB02", "D: is full");
			Site.Poll(connector);
			DataTable tickets = Tickets();
			tickets.Rows[0]["AssignedTo"] = "alice";
			tickets.Rows[0]["Status"] = "Level 2: Assigned to a subject matter expert";
			// Writing as a DiffGram keeps row 0 marked as modified; the final GetChanges check
			// expects that mark to be gone once the change has gone back to MOM.
			tickets.DataSet.WriteXml("TicketData.xml", XmlWriteMode.DiffGram);
			// Alerts forwarded before the change is returned leave it pending.
			site.Raise("New", "CORP", "WEB03", "E: is full");
			MomStore mom = site.ReadMom();
			// The alert picked is the one row 0 did not come from, so the forwarding calls below
			// have an update of their own while row 0's edit still waits.
			mom.Alerts.Find(a => a.AlertId.ToString() != (string)tickets.Rows[0]["SourceAlert"]).Waiting = "Updated";
			site.WriteMom(mom);
			connector.ForwardNewAlerts();
			connector.ForwardUpdatedAlerts();
			// Only this poll may return the edit: the owner must become the AssignedTo value and
			// the Level 2 status must come back as state 180.
			Site.Poll(connector);

			MomAlert alert = site.ReadMom().Alerts.Find(a => a.AlertId.ToString() == (string)tickets.Rows[0]["SourceAlert"]);
			Assert.Equal("alice", alert.OwnerName);
			Assert.Equal(180, alert.ResolutionState);
			Assert.Null(Tickets().GetChanges());
			connector.UninitializeConnector();
		}

		[Fact]
		public void AlertWithoutComputerOrDescriptionIsForwardedAndAcknowledged()
		{
			Connector connector = Initialized();
			// With no domain, computer name or description, the ticket row's Computer field must
			// come out as an empty string, not null.
			site.Raise("New", null, null, null);
			Site.Poll(connector);

			Site.WaitFor(() => site.Posted().Length == 1);
			Assert.Null(site.ReadMom().Alerts[0].Waiting);
			Assert.Equal("", Tickets().Rows[0]["Computer"]);
			connector.UninitializeConnector();
		}

		[Theory]
		[InlineData("ja_JP.UTF-8", "エラー")]
		[InlineData("en_US.UTF-8", "Error")]
		public void SeverityNamesFollowTheLocaleCountry(string locale, string severity)
		{
			Connector connector = Initialized();
			site.Raise("New", "CORP", "WEB01", "C: is full");
			// LC_ALL is set only around the poll and cleared in finally, so the locale cannot leak
			// into later tests even when the poll throws.
			Environment.SetEnvironmentVariable("LC_ALL", locale);
			try
			{
				Site.Poll(connector);
			}
			finally
			{
				Environment.SetEnvironmentVariable("LC_ALL", null);
			}

			Site.WaitFor(() => site.Posted().Length == 1);
			// Alerts from Site.Raise have severity 40, posted as Error under en_US and as the
			// Japanese word under ja_JP.
			Assert.Contains("Solvolia MOM Connector: " + severity + ": ", site.Posted()[0]);
			connector.UninitializeConnector();
		}

		[Theory]
		[InlineData("4.1.0", "222")]
		[InlineData("4.0.0", "222")]
		[InlineData("5.0.0", "85")]
		public void RegistrationIsRefusedForAnUnsupportedVersionOrAStateInUse(string version, string state)
		{
			// The first two rows change only the MOM version and keep the default state 222; the
			// last uses state 85, which the mapper tests name Acknowledged. In each case Start
			// must leave nothing registered.
			MomStore mom = site.ReadMom();
			mom.Version = version;
			site.WriteMom(mom);
			site.Set("ResolutionState", state);
			Connector connector = site.Start(out settings);

			Assert.False(settings.IsRegistered);
			Assert.Empty(site.ReadMom().Connectors);
			// Stopping a connector that never registered must still record a planned stop in the
			// settings.
			connector.UninitializeConnector();
			Assert.Equal("True", site.Get("LastStopPlanned"));
		}

		[Fact]
		public void PollsDoNotOverlapAndAStopWaitsForTheRunningPoll()
		{
			Connector connector = Initialized();
			for (int i = 0; i < 100; i++)
			{
				site.Raise("New", "CORP", "WEB01", "C: is full");
			}
			// The first poll runs on its own thread; waiting for the first alert's AckId proves
			// that poll is under way before the second Poll and the stop begin.
			Thread poll = new Thread(() => Site.Poll(connector));
			poll.Start();
			Site.WaitFor(() => site.ReadMom().Alerts[0].AckId != Guid.Empty);
			// This overlapping poll must not forward any alert a second time, and
			// UninitializeConnector must not return before the background poll ends, which IsAlive
			// checks.
			Site.Poll(connector);
			connector.UninitializeConnector();

			Assert.False(poll.IsAlive);
			Site.WaitFor(() => site.Posted().Length >= 100);
			// The half-second pause gives a late duplicate post time to appear before the exact
			// count of 100 is checked.
			Thread.Sleep(500);
			Assert.Equal(100, site.Posted().Length);
			Assert.Equal(100, Tickets().Rows.Count);
		}

		[Fact]
		public void RegisteredConnectorIsNotSetUpAgain()
		{
			site.Start(out settings);
			// Start already registered the connector, so a second SetupRegistration must leave
			// exactly one entry; the proxy takes the MOM file path, as McfUrl does in the
			// settings.
			new McfInstaller(new FrameworkWebServiceProxy(site.MomFile), settings).SetupRegistration();

			Assert.Single(site.ReadMom().Connectors);
		}

		[Fact]
		public void InitializeStartsAgainWhenMomHoldsTheConnectorInitialized()
		{
			Connector connector = site.Start(out settings);
			MomStore mom = site.ReadMom();
			// MOM reporting the connector as already initialized must not stop
			// InitializeConnector; a set bookmark shows a new session was opened.
			mom.Connectors[0].Initialized = true;
			site.WriteMom(mom);
			connector.InitializeConnector();

			Assert.True(settings.IsInitialized);
			Assert.NotEqual(default(DateTime), site.ReadMom().Connectors[0].Bookmark);
			connector.UninitializeConnector();
		}

		[Fact]
		public void InitializeRethrowsAnIdMomDoesNotKnow()
		{
			// A random GUID as the saved ID loads as registered, so Start does not register again
			// and keeps an ID MOM never issued.
			site.Set("ID", Guid.NewGuid().ToString());
			Connector connector = site.Start(out settings);

			Assert.Throws<SoapException>(() => connector.InitializeConnector());
			Assert.False(settings.IsInitialized);
			Assert.Contains("Invalid registration ID while initializing: ", site.Trace());
		}

		[Fact]
		public void RemoveRegistrationUnregistersAndClearsTheSettings()
		{
			site.Start(out settings);
			Guid id = site.ReadMom().Connectors[0].Id;
			// The ID comes from the MOM file, not from the settings, before the installer removes
			// that registration.
			new McfInstaller(new FrameworkWebServiceProxy(site.MomFile), settings).RemoveRegistration(id);

			Assert.Empty(site.ReadMom().Connectors);
			Assert.Equal("", site.Get("ID"));
			Assert.Equal("", site.Get("Name"));
			Assert.Equal("False", site.Get("Registered"));
		}

		[Fact]
		public void EmptyIdIsIgnoredAndTheEmptyGuidIsSavedAsEmpty()
		{
			settings = new ConnectorSettings();
			settings.Load();
			// The setter ignores an empty string and keeps the previous ID, while the empty GUID
			// is accepted and then saved as an empty string.
			settings.McfRegistrationID = "an id";
			settings.McfRegistrationID = "";
			Assert.Equal("an id", settings.McfRegistrationID);

			settings.McfRegistrationID = Guid.Empty.ToString();
			settings.Save();
			Assert.Equal("", site.Get("ID"));
		}

		[Theory]
		[InlineData("", "True", false)]
		[InlineData("an id", "False", true)]
		public void LoadTakesRegistrationFromTheId(string id, string registered, bool isRegistered)
		{
			// The ID alone decides both flags: an empty ID loads as unregistered and cleaned
			// despite Registered being True, and any ID loads as registered and not cleaned
			// despite Cleaned being True.
			site.Set("ID", id);
			site.Set("Registered", registered);
			site.Set("Cleaned", "True");
			settings = new ConnectorSettings();
			settings.Load();

			Assert.Equal(isRegistered, settings.IsRegistered);
			Assert.Equal(!isRegistered, settings.IsCleaned);
		}

		[Fact]
		public void LogMovesToTheBackupPastLogFileSize()
		{
			// A limit of 10 is below what Start already wrote while registering, so the poll must
			// move the whole log to TraceLog.bak and begin a new one.
			site.Set("LogFileSize", "10");
			Connector connector = site.Start(out settings);
			string before = site.Trace();
			Site.Poll(connector);

			Assert.StartsWith(before, File.ReadAllText("TraceLog.bak"));
			Assert.Contains("Changed to a new log file.", site.Trace());
			Assert.DoesNotContain("Registered connector", site.Trace());
		}
	}
}
