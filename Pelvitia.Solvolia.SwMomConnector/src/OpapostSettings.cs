using System.Resources;

namespace Pelvitia.Solvolia.SwMomConnector
{
	/// <summary>
	/// Holds the path and arguments for posting a message with opapost2. Only node, message text,
	/// message type and domain key can be set. Every other argument is fixed text.
	/// </summary>
	public class OpapostSettings
	{
		private ResourceManager resources;
		private string opaPath;
		private string opaNode;
		private string opaMsgtext;
		private string opaMsgtype;
		private string opaDomkey;

		//constant default values
		private const string opaDatatype = "0";
		private const string opaCategory = "MOM";
		/// <summary>
		/// These values are passed as command-line text, so the hex ones keep their 0x form.
		/// </summary>
		private const string opaOstype = "0xffff";
		private const string opaAttribute = "2";
		private const string opaFilflg = "0";
		private const string opaReplyid = "0";
		private const string opaDomnum = "0";
		private const string opaDomtype = "7";
		private const string opaSubmsgnum = "0";
		private const string opaMsgcolor = "0xff";
		private const string opaBackcolor = "0xff";
		private const string opaVoicenum = "0";
		private const string opaBlocknum = "0";
		private const string opaHappentime = "1";
		private const string opaHostflg = "0";

		public OpapostSettings()
		{
			this.resources = new ResourceManager("Pelvitia.Solvolia.SwMomConnector.Messages", this.GetType().Assembly);

			//opapost2コマンドのパスをレジストリから取得
			Microsoft.Win32.RegistryKey localMachine = Microsoft.Win32.Registry.LocalMachine;
			// The '/' is not a separator in registry key names, so "MpWalker/DM" is a single key
			// under Install. CreateSubKey opens the key for writing and creates it when it is
			// absent.
			Microsoft.Win32.RegistryKey installKey = localMachine.CreateSubKey("SOFTWARE\\Pelvitia\\Install\\MpWalker/DM");
			// When Directory is missing, GetValue returns null and ToString throws
			// NullReferenceException, which fails the constructor. For example, Directory "C:\X"
			// gives "C:\X\MPWALKER.DM\mpopagt\bin\opapost2".
			this.opaPath = installKey.GetValue("Directory").ToString() + "\\MPWALKER.DM\\mpopagt\\bin\\opapost2";
			installKey.Close();
		}

		//get the path of the opapost2 command.
		public string OpaPath
		{
			get 
			{
				return this.opaPath;
			}
		}

		//get an argument value
		public string OpaDatatype
		{
			get
			{
				return opaDatatype;
			}
		}

		//get or set an argument value
		public string OpaNode
		{
			// Settable arguments stay null until they are assigned.
			get
			{
				return this.opaNode;
			}
			set
			{
				this.opaNode = value;
			}
		}

		//get an argument value
		public string OpaCategory
		{
			get
			{
				return opaCategory;
			}
		}

		//get or set an argument value
		public string OpaMsgtext
		{
			get
			{
				return this.opaMsgtext;
			}
			set
			{
				this.opaMsgtext = value;
			}
		}

		//get an argument value
		public string OpaOstype
		{
			get
			{
				return opaOstype;
			}
		}

		//get an argument value
		public string OpaAttribute
		{
			get
			{
				return opaAttribute;
			}
		}

		//get an argument value
		public string OpaFilflg
		{
			get
			{
				return opaFilflg;
			}
		}

		//get an argument value
		public string OpaReplyid
		{
			get
			{
				return opaReplyid;
			}
		}

		//get an argument value
		public string OpaDomnum
		{
			get
			{
				return opaDomnum;
			}
		}

		//get an argument value
		public string OpaDomtype
		{
			get
			{
				return opaDomtype;
			}
		}

		//get an argument value
		public string OpaSubmsgnum
		{
			get
			{
				return opaSubmsgnum;
			}
		}

		//get an argument value
		public string OpaMsgcolor
		{
			get
			{
				return opaMsgcolor;
			}
		}

		//get an argument value
		public string OpaBackcolor
		{
			get
			{
				return opaBackcolor;
			}
		}

		//get an argument value
		public string OpaVoicenum
		{
			get
			{
				return opaVoicenum;
			}
		}

		//get an argument value
		public string OpaBlocknum
		{
			get
			{
				return opaBlocknum;
			}
		}

		//get or set an argument value
		public string OpaMsgtype
		{
			get
			{
				return this.opaMsgtype;
			}
			set
			{
				this.opaMsgtype = value;
			}
		}

		//get an argument value
		public string OpaHappentime
		{
			get
			{
				return opaHappentime;
			}
		}

		//get or set an argument value
		public string OpaDomkey
		{
			get
			{
				return this.opaDomkey;
			}
			set
			{
				this.opaDomkey = value;
			}
		}

		//get an argument value
		public string OpaHostflg
		{
			get
			{
				return opaHostflg;
			}
		}
	}
}
