using System;
using System.Data;
using System.Resources;
using Microsoft.EnterpriseManagement.Mom.Connector;

namespace Pelvitia.Solvolia.SwMomConnector
{
	/// <summary>
	/// Copies MOM alert fields into trouble-ticket DataRows. Every null text field is stored as an
	/// empty string.
	/// </summary>
	public class TroubleTicketMapper
	{
		private const int MinTicketID = 1;
		private const int MaxTicketID = 9999;
        private ResourceManager resources;
		public  TroubleTicketMapper()
		{
            resources = new ResourceManager("Pelvitia.Solvolia.SwMomConnector.Messages", this.GetType().Assembly);
		}

		public void MakeNewTicketFromAlert(Alert mcfAlert, DataRow newTicketRow) 
		{	
            // Each call makes a fresh Guid, so mapping the same alert twice gives two tickets with
            // different IDs. SourceAlert is what ties a ticket back to its alert.
            newTicketRow["ID"] = MakeTicketID();
			// Set the source alert to the MOM Alert InstanceId so our response
			// can get this alert.
            newTicketRow["SourceAlert"] = mcfAlert.AlertId;

			if (mcfAlert.Name == null)
			{
				newTicketRow["Name"] = "";
			} 
			else 
			{
                newTicketRow["Name"] = mcfAlert.Name;
			}

			if (mcfAlert.Description == null)
			{
				newTicketRow["Description"] = "";
			} 
			else 
			{
                newTicketRow["Description"] = mcfAlert.Description;
			}

		    // MOM alerts may include a computer... our trouble ticket system has place for it.
			if (mcfAlert.ComputerDomain == null)
			{
                newTicketRow["Computer"] = "";
			} 
			else 
			{
				// Combine the two together for simplicity.
				if (mcfAlert.ComputerName == null)
				{
					newTicketRow["Computer"] = "";
				}
				else
				{
                    // Computer is filled only when both domain and name are present. For example,
                    // CORP and WEB01 give "CORP\WEB01". If either is null, Computer is empty.
                    newTicketRow["Computer"] = mcfAlert.ComputerDomain+"\\"+mcfAlert.ComputerName;
				}
			}
			
			if (mcfAlert.OwnerName == null)
			{
                newTicketRow["AssignedTo"] = "";
			} 
			else 
			{
                newTicketRow["AssignedTo"] = mcfAlert.OwnerName;
			}

            // Opened is stored as local-time text formatted by the current culture, not as a
            // DateTime, so its format varies with machine settings.
            newTicketRow["Opened"] = DateTime.Now.ToLongDateString()+" "+DateTime.Now.ToLongTimeString();

            newTicketRow["Status"] = GetStatusNameFromID(mcfAlert.ResolutionState);

			// Leave the closed date blank.
            newTicketRow["Closed"] = "";
		}

		/// <summary>
		/// Updates an existing row. ID, SourceAlert, Computer, Opened and Closed are left as they
		/// were.
		/// </summary>
		public void MakeTicketFromAlert(Alert mcfAlert, DataRow ticketRow) 
		{	
			// Update the current ticket to match the MOM Response Alert.

			if (mcfAlert.Name == null)
			{
				ticketRow["Name"] = "";
			} 
			else 
			{
                ticketRow["Name"] = mcfAlert.Name;
			}

			if (mcfAlert.Description == null)
			{
				ticketRow["Description"] = "";
			} 
			else 
			{
                ticketRow["Description"] = mcfAlert.Description;
			}
			
            if (mcfAlert.OwnerName == null)
			{
                ticketRow["AssignedTo"] = "";
			} 
			else 
			{
                ticketRow["AssignedTo"] = mcfAlert.OwnerName;
			}

            ticketRow["Status"] = GetStatusNameFromID(mcfAlert.ResolutionState);
		}

		/// <summary>
		/// Makes the update that returns a changed ticket to its MOM alert: the ticket's owner and
		/// its status turned back into the resolution-state ID.
		/// </summary>
		public AlertUpdate MakeAlertUpdateFromTicket(DataRow ticketRow)
		{
			AlertUpdate alertUpdate = new AlertUpdate();
			alertUpdate.AlertId = new Guid(ticketRow["SourceAlert"].ToString());
			alertUpdate.OwnerName = ticketRow["AssignedTo"].ToString();
			alertUpdate.ResolutionState = GetStatusIDFromName(ticketRow["Status"].ToString());
			return alertUpdate;
		}

		/// <summary>
		/// The inverse of GetStatusNameFromID: "New", and any name it does not give, maps to 0.
		/// </summary>
		static byte GetStatusIDFromName(string status)
		{
			foreach (byte stateId in new byte[] { 85, 170, 180, 190, 200, 255 })
			{
				if (GetStatusNameFromID(stateId) == status)
				{
					return stateId;
				}
			}
			return 0;
		}

		/// <summary>
		/// Any ID not listed, such as a custom state, falls back to "New", the same result as 0.
		/// </summary>
		static string GetStatusNameFromID(byte stateId)
		{
			// Map the state ID to our status name
			string status = "New";			
			switch (stateId)
			{
				case 0:
					{
						// New
						status = "New";
						break;
					}
				case 85:
					{
						// Acknowledged
						status = "Acknowledged";
						break;
					}
				case 170:
					{
						status = "Level 1: Assigned to a help desk or local support";
						break;
					}
				case 180:
					{
						status = "Level 2: Assigned to a subject matter expert";
						break;
					}
				case 190:
					{
						status = "Level 3: Requires scheduled maintenance";
						break;
					}
				case 200:
					{
						status = "Level 4: Assigned to an external group or vendor";
						break;
					}
				case 255:
					{
						status = "Resolved";
						break;
					}
			}
			return status;
		}

		private System.Guid MakeTicketID()
		{
			// If the response doesn't have an ID in it yet
            // we need to create one...
			return System.Guid.NewGuid();
		}

	}
}
