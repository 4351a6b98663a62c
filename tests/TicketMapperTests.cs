/*
 * Tests TroubleTicketMapper without a Site. A new row from the ticket schema is filled from a
 * hand-built Alert, and the same row is turned back into an AlertUpdate, covering both directions
 * of the field mapping.
 */
using System;
using System.Data;
using Microsoft.EnterpriseManagement.Mom.Connector;
using Pelvitia.Solvolia.SwMomConnector;
using Xunit;

namespace Solvolia.Tests
{
	public class TicketMapperTests
	{
		private readonly TroubleTicketMapper mapper = new TroubleTicketMapper();

		private DataRow NewTicket(Alert alert)
		{
			DataSet tickets = new DataSet();
			// The schema is read by full path from the test binaries' folder, because no Site has
			// made a test folder the current directory.
			tickets.ReadXmlSchema(System.IO.Path.Combine(Site.Bin, "TicketData.xsd"));
			// NewRow leaves the row detached from its table; the mapper only fills its columns.
			DataRow ticket = tickets.Tables[0].NewRow();
			mapper.MakeNewTicketFromAlert(alert, ticket);
			return ticket;
		}

		/// <summary>
		/// Computer joins domain and name with a backslash, and stays empty if either one is
		/// missing.
		/// </summary>
		[Theory]
		[InlineData("CORP", "WEB01", @"CORP\WEB01")]
		[InlineData("CORP", null, "")]
		[InlineData(null, "WEB01", "")]
		public void ComputerNeedsBothDomainAndName(string domain, string name, string computer)
		{
			Alert alert = new Alert();
			alert.ComputerDomain = domain;
			alert.ComputerName = name;

			Assert.Equal(computer, NewTicket(alert)["Computer"]);
		}

		[Fact]
		public void NullFieldsAreStoredAsEmpty()
		{
			DataRow ticket = NewTicket(new Alert());

			Assert.Equal("", ticket["Name"]);
			Assert.Equal("", ticket["Description"]);
			Assert.Equal("", ticket["AssignedTo"]);
		}

		/// <summary>
		/// State 222 is named New on the ticket but comes back as 0, while the other three states
		/// round-trip unchanged.
		/// </summary>
		[Theory]
		[InlineData(85, "Acknowledged", 85)]
		[InlineData(200, "Level 4: Assigned to an external group or vendor", 200)]
		[InlineData(255, "Resolved", 255)]
		[InlineData(222, "New", 0)]
		public void StatusNamesMapBothWays(byte state, string status, byte returned)
		{
			Alert alert = new Alert();
			alert.AlertId = Guid.NewGuid();
			alert.OwnerName = "alice";
			alert.ResolutionState = state;
			DataRow ticket = NewTicket(alert);
			AlertUpdate update = mapper.MakeAlertUpdateFromTicket(ticket);

			Assert.Equal(status, ticket["Status"]);
			Assert.Equal(returned, update.ResolutionState);
			Assert.Equal(alert.AlertId, update.AlertId);
			Assert.Equal("alice", update.OwnerName);
		}
	}
}
