// Stand-in for the MOM Connector Framework (the MOM server's web service and its client
// proxy), which can't be had here. It keeps MOM's side in one XML file at the path that the
// framework URL (the McfUrl setting) names: the framework version, MOM's resolution states,
// the registered connectors and MOM's alerts. The file is read at each call and written back
// after each change. Like the server, it takes the calls of a program's threads one at a time,
// and it replaces the file whole, so that no one finds it half written. An alert with
// Waiting="New" or Waiting="Updated" waits for the connector; a person raises or changes an
// alert by editing the file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Web.Services.Protocols;
using System.Xml.Serialization;

namespace Microsoft.EnterpriseManagement.Mom.Connector
{
	[Flags]
	public enum DataChanges
	{
		Alerts = 1,
		TicketUpdates = 2
	}

	public class ForwardeeInfo
	{
		public string ForwardeeName;
	}

	public class ResolutionState
	{
		[XmlAttribute]
		public byte Id;
	}

	public class GlobalConfig
	{
		[XmlAttribute]
		public string Version;
		[XmlElement("ResolutionState")]
		public ResolutionState[] ResolutionStates = new ResolutionState[0];
	}

	public class Alert
	{
		public Guid AlertId;
		public Guid AckId;
		public Guid ComputerId;
		[XmlIgnore]
		public bool ComputerIdSpecified;
		public string ComputerDomain;
		public string ComputerName;
		public string Name;
		public string Description;
		public string Source;
		public string URL;
		public int Severity;
		public byte ResolutionState;
		public string OwnerName;
		public string ModifiedBy;
		public string ResolvedBy;
		public Guid RuleId;
		public Guid RelatedId;
		[XmlIgnore]
		public bool RelatedIdSpecified;
		public int RepeatCount;
		[XmlIgnore]
		public bool RepeatCountSpecified;
		public DateTime TimeRaised;
		public DateTime TimeAdded;
		public DateTime TimeLastModified;
		public DateTime LastTimeStateModified;
	}

	public class AlertUpdate
	{
		public Guid AlertId;
		public string OwnerName;
		public byte ResolutionState;
	}

	public class Data
	{
		public Alert[] NewAlerts;
		public Alert[] UpdatedAlerts;
	}

	public class UpdateAlertsResults
	{
		public Guid[] UpdatedAlerts;
	}

	/// <summary>
	/// MOM's alert as the file keeps it: Waiting is "New", "Updated" or absent.
	/// </summary>
	public class MomAlert : Alert
	{
		[XmlAttribute]
		public string Waiting;
	}

	public class RegisteredConnector
	{
		[XmlAttribute]
		public Guid Id;
		[XmlAttribute]
		public string Name;
		[XmlAttribute]
		public byte ResolutionState;
		[XmlAttribute]
		public bool Initialized;
		[XmlAttribute]
		public DateTime Bookmark;
	}

	/// <summary>
	/// The whole file: the global configuration, the connectors and the alerts.
	/// </summary>
	[XmlRoot("Mom")]
	public class MomStore : GlobalConfig
	{
		[XmlElement("Connector")]
		public List<RegisteredConnector> Connectors = new List<RegisteredConnector>();
		[XmlElement("Alert")]
		public List<MomAlert> Alerts = new List<MomAlert>();

		private static readonly XmlSerializer serializer = new XmlSerializer(typeof(MomStore));

		public static MomStore Read(string path)
		{
			using (StreamReader reader = new StreamReader(path))
			{
				return (MomStore)serializer.Deserialize(reader);
			}
		}

		/// <summary>
		/// Writes a new file beside the old one, then puts it in the old one's place.
		/// </summary>
		public void Write(string path)
		{
			string written = path + ".new";
			using (StreamWriter writer = new StreamWriter(written))
			{
				serializer.Serialize(writer, this);
			}
			File.Replace(written, path, null);
		}
	}

	public abstract class FrameworkBase
	{
		public abstract Guid Setup(ForwardeeInfo info, byte resolutionState);
		public abstract void Cleanup(Guid id);
		public abstract GlobalConfig GetGlobalConfig();
		public abstract void AckData(Guid id, Guid[] ackIds);
	}

	public class FrameworkWebServiceProxy : FrameworkBase
	{
		private static readonly object calls = new object();
		private string url;

		public FrameworkWebServiceProxy(string url)
		{
			this.url = url;
		}

		public override Guid Setup(ForwardeeInfo info, byte resolutionState)
		{
			lock (calls)
			{
				MomStore mom = Read();
				RegisteredConnector connector = new RegisteredConnector();
				connector.Id = Guid.NewGuid();
				connector.Name = info.ForwardeeName;
				connector.ResolutionState = resolutionState;
				mom.Connectors.Add(connector);
				Write(mom);
				return connector.Id;
			}
		}

		public override void Cleanup(Guid id)
		{
			lock (calls)
			{
				MomStore mom = Read();
				mom.Connectors.Remove(Find(mom, id));
				Write(mom);
			}
		}

		public override GlobalConfig GetGlobalConfig()
		{
			lock (calls)
			{
				return Read();
			}
		}

		public override void AckData(Guid id, Guid[] ackIds)
		{
			lock (calls)
			{
				MomStore mom = Read();
				Find(mom, id);
				foreach (MomAlert alert in mom.Alerts)
				{
					if (Array.IndexOf(ackIds, alert.AckId) >= 0)
					{
						alert.Waiting = null;
					}
				}
				Write(mom);
			}
		}

		public void Initialize(Guid id, DataChanges changes)
		{
			lock (calls)
			{
				MomStore mom = Read();
				RegisteredConnector connector = Find(mom, id);
				if (connector.Initialized)
				{
					throw Fault("Connector is already initialized: " + id);
				}
				connector.Initialized = true;
				Write(mom);
			}
		}

		public void Uninitialize(Guid id)
		{
			lock (calls)
			{
				MomStore mom = Read();
				Find(mom, id).Initialized = false;
				Write(mom);
			}
		}

		public void SetBookmark(Guid id, DataChanges changes, DateTime bookmark)
		{
			lock (calls)
			{
				MomStore mom = Read();
				Find(mom, id).Bookmark = bookmark;
				Write(mom);
			}
		}

		/// <summary>
		/// Gives up to count alerts waiting as new and as many waiting as updated, each with a
		/// fresh AckId for AckData.
		/// </summary>
		public Data GetData(Guid id, DataChanges changes, int count)
		{
			lock (calls)
			{
				MomStore mom = Read();
				if (!Find(mom, id).Initialized)
				{
					throw Fault("Connector is not initialized: " + id);
				}
				Data data = new Data();
				data.NewAlerts = TakeWaiting(mom, "New", count);
				data.UpdatedAlerts = TakeWaiting(mom, "Updated", count);
				Write(mom);
				return data;
			}
		}

		/// <summary>
		/// Applies each update to MOM's alert with its AlertId; an unknown AlertId is left out.
		/// </summary>
		public UpdateAlertsResults UpdateAlerts(Guid id, AlertUpdate[] updates)
		{
			lock (calls)
			{
				MomStore mom = Read();
				Find(mom, id);
				List<Guid> updated = new List<Guid>();
				foreach (AlertUpdate update in updates)
				{
					foreach (MomAlert alert in mom.Alerts)
					{
						if (alert.AlertId == update.AlertId)
						{
							alert.OwnerName = update.OwnerName;
							alert.ResolutionState = update.ResolutionState;
							updated.Add(alert.AlertId);
						}
					}
				}
				Write(mom);
				UpdateAlertsResults results = new UpdateAlertsResults();
				results.UpdatedAlerts = updated.ToArray();
				return results;
			}
		}

		private static Alert[] TakeWaiting(MomStore mom, string waiting, int count)
		{
			List<Alert> taken = new List<Alert>();
			foreach (MomAlert alert in mom.Alerts)
			{
				if (alert.Waiting == waiting && taken.Count < count)
				{
					alert.AckId = Guid.NewGuid();
					taken.Add(alert);
				}
			}
			return taken.ToArray();
		}

		private static RegisteredConnector Find(MomStore mom, Guid id)
		{
			foreach (RegisteredConnector connector in mom.Connectors)
			{
				if (connector.Id == id)
				{
					return connector;
				}
			}
			throw Fault("Forwardee ID is invalid: " + id);
		}

		private static SoapException Fault(string message)
		{
			return new SoapException("MOM Connector Framework: " + message, SoapException.ServerFaultCode);
		}

		private MomStore Read()
		{
			return MomStore.Read(url);
		}

		private void Write(MomStore mom)
		{
			mom.Write(url);
		}
	}
}
