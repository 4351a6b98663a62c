using System;
using System.Diagnostics;
using System.Globalization;
using System.Resources;
using Microsoft.EnterpriseManagement.Mom.Connector;

namespace Pelvitia.Solvolia.SwMomConnector
{
	/// <summary>
	/// Registers and unregisters this connector with the MOM Connector Framework and records the
	/// outcome in the shared ConnectorSettings.
	/// </summary>
	public class McfInstaller
	{
        private ResourceManager resources;

		private ConnectorSettings settings;
		private FrameworkBase mcfSvc;

		public McfInstaller(FrameworkBase mcf, ConnectorSettings currentSettings)
		{
            resources = new ResourceManager("Pelvitia.Solvolia.SwMomConnector.Messages", this.GetType().Assembly);

			mcfSvc = mcf;
			settings = currentSettings;
		}

		// Uninstalls the connector. Normally called when the MMC Connector is removed.
		public void RemoveRegistration(Guid connectorID)
		{
            // Every failure, including one from Cleanup or Clear, is only traced. Callers never
            // see an exception.
            try
            {
                if (settings.IsRegistered)
                {
                	Trace.WriteLine(resources.GetString("infoUnregister"));
					mcfSvc.Cleanup(connectorID);                    

                    // The flag is reset only after Cleanup returns. If Cleanup throws,
                    // IsRegistered stays set and Clear is skipped.
                    settings.IsRegistered = false;
                }
                else
                {
					Trace.WriteLine(resources.GetString("infoAlreadyUnregistered"));
                }

                // Clear the registry
                settings.Clear();
            }
            catch (Exception e)
            {
                Trace.WriteLine(resources.GetString("ErrorDuringCleanup") + e.Message);
            }
		}


		// Register (Setup) the connector with MOMScheduler
		public void SetupRegistration()
		{
			// Both checks run before the IsRegistered test. An unsupported version or a clashing
			// state therefore aborts even when the connector is already registered, and the
			// exception is only traced.
			try
			{
                CheckMcfVersion();
                CheckAvailableResolutionStates();
				if (settings.IsRegistered)
				{
					Trace.WriteLine(resources.GetString("infoAlreadyRegistered"));
				}
				else
				{
						Register();
				}
			}
			catch (Exception e)
			{
				Trace.WriteLine(resources.GetString("ErrorDuringRegistration") + e.Message);
			}
		}

        // Examine the available states in MOM and throw an exception if the user has configured the SDK with an unusable one
        private void CheckAvailableResolutionStates()
        {
            GlobalConfig theConfig = mcfSvc.GetGlobalConfig();
            ResolutionState[] states = theConfig.ResolutionStates;
            // The configured text is compared with each MOM state ID as invariant decimal text.
            // For example, "85" clashes with a defined state 85.
            foreach (ResolutionState state in states)
            {
                // Check all the states available in MOM.
                // The configured state must not already be defined by MOM.
                if (state.Id.ToString(CultureInfo.InvariantCulture) == settings.ResolutionState)
                {
                    throw new Exception(resources.GetString("ErrorStateInUse")+settings.ResolutionState);
                }
            }            
        }

        // Throw an exception if the major or the minor MCF version is not the supported one
        private void CheckMcfVersion()
        {
            GlobalConfig theConfig = mcfSvc.GetGlobalConfig();
            string mcfVersion = theConfig.Version;
          
            // Needs at least three dot-separated parts. A version such as "2.0" makes
            // arrVersion[2] throw IndexOutOfRangeException, and that is traced by
            // SetupRegistration.
            string[] arrVersion = mcfVersion.Split('.');
            string mcfVerMaj = arrVersion[0];
            string mcfVerMinor = arrVersion[1];
            string mcfRevision = arrVersion[2];


            if (settings.SupportedMcfMajorVersion != mcfVerMaj || settings.SupportedMcfMinorVersion != mcfVerMinor)
            {
                // If we haven't tested with this version, it may not work!
                throw new Exception(resources.GetString("ErrorMcfVersionNotSupported")+theConfig.Version);
            }
        }

        // Register (Setup) the connector with MOMScheduler
        private void Register()
        {
            // Convert the state ID back to a number
            byte myState = byte.Parse(settings.ResolutionState, CultureInfo.InvariantCulture);
            // byte.Parse sits above this try. A ResolutionState that is not a number from 0 to 255
            // throws to SetupRegistration, which traces it.
            try
            {
                Guid g = mcfSvc.Setup(settings.Info, myState);
                settings.McfRegistrationID = g.ToString();
                if (resources.GetString("ErrorEmptyID") != settings.McfRegistrationID) // null is ok, NullGuid is not
				{
					// The flags are set before Save so the persisted settings hold both the
					// registered state and the new ID.
					settings.IsRegistered = true;
					settings.IsCleaned = false;

					// Save the registry information
					settings.Save();
                    Trace.WriteLine("Registered connector. Using ID "+settings.McfRegistrationID);
				}
				else
				{
					throw new Exception(resources.GetString("ErrorEmptyGuid"));
				}
            }
            catch (Exception e)
            {
				// Failures here, including one from Save, are traced with their stack and
				// swallowed, so SetupRegistration does not trace them again.
				Trace.WriteLine(resources.GetString("ErrorDuringRegistration")+e.ToString());
			}
		}
	}
}
