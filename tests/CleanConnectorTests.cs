/*
 * Checks the separate clean-up tool's CConnector against a registration made the way the service
 * makes it. The constructor builds the service's connector through Site.Start, which leaves a
 * connector registered in the MOM file and its settings in the test registry. CConnector then
 * works only from those saved settings.
 */
using System;
using System.Web.Services.Protocols;
using Microsoft.EnterpriseManagement.Mom.Connector;
using Pelvitia.Solvolia.CleanConnector;
using Xunit;

namespace Solvolia.Tests
{
	/// <summary>
	/// The deletion tool's CConnector, on the settings that the service wrote.
	/// </summary>
	public class CleanConnectorTests : IDisposable
	{
		private readonly Site site = new Site();

		public CleanConnectorTests()
		{
			Pelvitia.Solvolia.SwMomConnector.ConnectorSettings settings;
			site.Start(out settings);
		}

		public void Dispose()
		{
			site.Dispose();
		}

		[Fact]
		public void RemoveRegistrationDeletesTheConnectorFromMom()
		{
			new CConnector().RemoveRegistration();

			Assert.Empty(site.ReadMom().Connectors);
			Assert.Equal("True", site.Get("Cleaned"));
			Assert.Equal("False", site.Get("Registered"));
			Assert.Equal("", site.Get("ID"));
		}

		[Fact]
		public void RemoveRegistrationThrowsWhenMomRefusesTheId()
		{
			// Emptying MOM's connector list leaves the saved ID pointing at a registration MOM no
			// longer has.
			MomStore mom = site.ReadMom();
			mom.Connectors.Clear();
			site.WriteMom(mom);

			Assert.Throws<SoapException>(() => new CConnector().RemoveRegistration());
			Assert.Equal("False", site.Get("Cleaned"));
		}
	}
}
