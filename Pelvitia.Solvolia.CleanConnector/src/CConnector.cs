/*
 * Reads a connector's saved state from a registry key under HKEY_LOCAL_MACHINE, removes its
 * registration through a MOM connector framework web service proxy, and writes the resulting flags
 * back to the same key. The constructor picks a language from the user's locale country and then
 * calls Load, which must run before the proxy is built because Load supplies the service URI.
 * RemoveRegistration uses the ID that Load found and then calls Save, which clears that ID so a
 * later Load reports the connector as unregistered.
 */
using System;
using Microsoft.Win32;
using System.Runtime.InteropServices;
using Microsoft.EnterpriseManagement.Mom.Connector;

namespace Pelvitia.Solvolia.CleanConnector
{
	/// <summary>
	/// NetFle状態管理コネクタクラス
	/// </summary>
	public class CConnector
	{
		//LCType:言語コード取得＆対応（取得する情報）
		private const uint LOCALE_USER_DEFAULT=0x00000400;   //Note:ﾕｰｻﾞｰﾃﾞﾌｫﾙﾄなら1
		private const uint LOCALE_SYSTEM_DEFAULT=0x00000800;
		private const uint LOCALE_SENGCOUNTRY=0x1002;  //Note:現在の国名

		//戻り値：返される言語IDの定義
		private const int LANG_JPN=1;
		private const int LANG_ENG=2;
		
		//国名チェック用ﾚｼﾞｽﾄﾘｷｰ
		private const string RegKeyPath=@"SOFTWARE\Microsoft\ProductConnector\Solvolia Centric Manager";

		//API宣言
		[DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
		static extern int GetLocaleInfo(uint Locale, uint LCType,[In, MarshalAs(UnmanagedType.LPWStr)] string lpLCData,int cchData);

		//メンバ変数
		private int lang = LANG_ENG;						//実行中のシステムの言語を保持する

		private Microsoft.EnterpriseManagement.Mom.Connector.FrameworkBase mcfSvc = null;
		private bool isRegistered = false;
		private bool isCleaned = false;
		private bool isLastStopPlanned = false;
		private bool isInitialized = false;
		private Guid id;
		private string registrationID;
		private string resolutionStateFlag;
		private string mcfWebServiceUri;

		public CConnector()
		{
			//言語コード取得
			int size = GetLocaleInfo(LOCALE_USER_DEFAULT, LOCALE_SENGCOUNTRY, null, 0);
			if ( size > 0 )
			{
				string country = new string(' ',size);
				int length = GetLocaleInfo(LOCALE_USER_DEFAULT, LOCALE_SENGCOUNTRY, country, size);
				if ( length > 0 )
				{
					if (country.CompareTo("Japan") == 0)
					{
						lang = LANG_JPN;
					}
					else
					{
						lang = LANG_ENG;
					}
				}
				else
				{
					lang = LANG_ENG;
				}
			}
			else
			{
				lang = LANG_ENG;
			}
			Load();
			mcfSvc = new FrameworkWebServiceProxy(mcfWebServiceUri);
		}

		/// <summary>
		/// 設定
		/// </summary>
		private void Load()
		{
			RegistryKey hkLm = Registry.LocalMachine;
			RegistryKey hkCur = hkLm.CreateSubKey(RegKeyPath);

			resolutionStateFlag = hkCur.GetValue("ResolutionState").ToString();
			mcfWebServiceUri    = hkCur.GetValue("McfUrl").ToString();
			isCleaned = bool.Parse(hkCur.GetValue("Cleaned").ToString());
			// Only a non-empty ID sets isRegistered. An empty or absent ID means there is nothing
			// to remove from MOM.
			string ID = hkCur.GetValue("ID","").ToString();
			if (ID.Length > 0)
			{
				registrationID = ID;
				isRegistered = true;
			}
			else
			{
				isRegistered = false;
			}
			hkCur.Close();
			hkLm.Close();
		}
		public void Save()
		{
			RegistryKey hkLm = Registry.LocalMachine;
			RegistryKey hkCur = hkLm.CreateSubKey(RegKeyPath);

			// Flags are stored as the strings "True" or "False", and Load reads Cleaned back with
			// bool.Parse.
			hkCur.SetValue("Cleaned"		,isCleaned.ToString());
			hkCur.SetValue("Registered"		,isRegistered.ToString());
			hkCur.SetValue("Initialized"	,isInitialized.ToString());
			hkCur.SetValue("LastStopPlanned",isLastStopPlanned.ToString());
			// Clearing the ID makes the next Load set isRegistered to false.
			hkCur.SetValue("ID"				,"");

			hkCur.Close();
			hkLm.Close();
		}

		/// <summary>
		/// MOMからコネクタの登録を削除する
		/// </summary>
		public void RemoveRegistration()
		{
			// A failure of Cleanup throws to the caller, and nothing is saved.
			if (isRegistered)
			{
				// The Guid constructor throws FormatException when the stored ID is not in GUID
				// form, so the flags below stay unchanged.
				id = new Guid(registrationID);
				mcfSvc.Cleanup(id);
			}
			// This point is reached even when nothing was registered, so an unregistered connector
			// is still recorded as cleaned.
			isRegistered = false;
			isInitialized = false;
			isCleaned = true;
			Save();
		}

		public bool Cleaned
		{
			get
			{
				return (isCleaned);
			}
			set
			{
				isCleaned = value;
			}
		}
	}
}
