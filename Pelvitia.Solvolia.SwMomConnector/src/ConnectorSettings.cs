using System;
using System.Resources;
using System.Diagnostics;
using System.Reflection;
using Microsoft.Win32;
using Microsoft.EnterpriseManagement.Mom.Connector;
using System.Globalization;

namespace Pelvitia.Solvolia.SwMomConnector
{
  /// <summary>
  /// 接続の設定をレジストリに保存・ロードするクラス
  /// </summary>
  public class ConnectorSettings
  {
    /// <summary>
    /// チケットデータファイル名
    /// </summary>
    private const string DataFileName = "TicketData.xml";

    /// <summary>
    /// スキーマファイル名
    /// </summary>
    private const string SchemaFileName = "TicketData.xsd";

    /// <summary>
    /// サポートする MCF メジャーバージョン
    /// </summary>
    private const string SupportedMajorVersion = "5";

    /// <summary>
    /// サポートする MCF マイナーバージョン
    /// </summary>
    private const string SupportedMinorVersion = "0";

    /// <summary>
    /// 既定の接続名
    /// </summary>
    private const string DefaultConnectorName = "Solvolia MOM Connector";

    /// <summary>
    /// Microsoft.Win32.Registry.LocalMachine 配下のレジストリキーのパス
    /// </summary>
    private const string RegKeyPath = @"SOFTWARE\Microsoft\ProductConnector\"
                                    + @"Solvolia Centric Manager";

    private ResourceManager resources;
   
    /// <summary>
    /// 登録 id
    /// </summary>
    private string registrationID;

    /// <summary>
    /// MCF web サービスの URI
    /// </summary>
    private string mcfWebServiceUri;

    /// <summary>
    /// 解決状態フラグ
    /// </summary>
    private string resolutionStateFlag = "222";

    /// <summary>
    /// 接続情報
    /// </summary>
    private ForwardeeInfo connectorInfo = new ForwardeeInfo();

    /// <summary>
    /// ポーリング間隔 (ミリ秒)
    /// </summary>
    private double updateIntervalMilliseconds = 5000;

    /// <summary>
    /// 最大ログファイルサイズ
    /// </summary>
    private double logFileSize = 4000000;

    /// <summary>
    /// 最後の停止は計画された?
    /// </summary>
    private Boolean lastStopPlanned = false;

    /// <summary>
    /// 保存されていない変更がある?
    /// </summary>
    private Boolean dirty = true;

    /// <summary>
    /// 現在の接続は登録された?
    /// </summary>
    private Boolean registered = false;

    /// <summary>
    /// 現在の接続は初期化された?
    /// </summary>
    private Boolean initialized = false;

    /// <summary>
    /// これはレジストリキーを消した
    /// </summary>
    private Boolean cleaned = false;

    /// <summary>
    /// ConnectorSettings クラスの新規インスタンスを初期化する。
    /// </summary>
    public ConnectorSettings()
    {
      // 現在のアセンブリから生じるリソースを取り戻すことができる System.Resources.ResourceManager を作成
      resources = new ResourceManager("Pelvitia.Solvolia.SwMomConnector.Messages", typeof(ConnectorSettings).Assembly);
      // Field initializers mark the instance dirty; clearing the flag here means a fresh instance
      // does not save defaults or warn on finalize.
      dirty = false;
    }

    /// <summary>
    /// 保存されていない変更がある場合に警告を記録する
    /// </summary>
    ~ConnectorSettings()
    {
      if ( dirty )
        Trace.WriteLine( resources.GetString("warningUnsavedExit") );
    }

    /// <summary>
    /// ポーリング間隔 (ミリ秒)
    /// </summary>
    public double UpdateInterval
    {
      get
      {
        return updateIntervalMilliseconds;
      }
    }

    /// <summary>
    /// サポートする MCF メジャーバージョン
    /// </summary>
    public string SupportedMcfMajorVersion
    {
      get
      {
        return SupportedMajorVersion;
      }
    }

    /// <summary>
    /// サポートする MCF マイナーバージョン
    /// </summary>
    public string SupportedMcfMinorVersion
    {
      get
      {
        return SupportedMinorVersion;
      }
    }

    /// <summary>
    /// 登録済みかどうか
    /// </summary>
    public Boolean IsRegistered
    {
      get
      {
        return registered;
      }
      set
      {
        registered = value;
        dirty = true;
      }
    }

    /// <summary>
    /// レジストリキーが消去されたかどうか
    /// </summary>
    public Boolean IsCleaned
    {
      get
      {
        return cleaned;
      }
      set
      {
        cleaned = value;
      }
    }

    /// <summary>
    /// 初期化済みかどうか
    /// </summary>
    public Boolean IsInitialized
    {
      get
      {
        return initialized;
      }
      set
      {
        initialized = value;
        dirty = true;
      }
    }

    /// <summary>
    /// 最後の停止が計画されたものかどうか
    /// </summary>
    public Boolean LastStopWasExpected
    {
      get
      {
        return lastStopPlanned;
      }
      set
      {
        lastStopPlanned = value;
        dirty = true;
      }
    }

    /// <summary>
    /// MCF 登録 ID
    /// </summary>
    public string McfRegistrationID
    {
      get
      {
        return registrationID;
      }
      set
      {
        // An empty ID is ignored and the previous one kept; a null value throws on Length.
        if ( value.Length > 0 )
        {
          registrationID = value;
          dirty = true;
        }
      }
    }

    /// <summary>
    /// 接続名
    /// </summary>
    public string ConnectorName
    {
      get
      {
        return connectorInfo.ForwardeeName;
      }
    }

    /// <summary>
    /// MCF web サービスのアドレス
    /// </summary>
    public string McfWebServiceUri
    {
      get
      {
        return mcfWebServiceUri;
      }
    }

    /// <summary>
    /// 解決状態フラグ
    /// </summary>
    public string ResolutionState
    {
      get
      {
        return resolutionStateFlag;
      }
    }

    /// <summary>
    /// チケットデータファイル名
    /// </summary>
    public string DataFile
    {
      get
      {
        return DataFileName;
      }
    }

    /// <summary>
    /// スキーマファイル名
    /// </summary>
    public string SchemaFile
    {
      get
      {
        return SchemaFileName;
      }
    }

    /// <summary>
    /// 送信側情報
    /// </summary>
    public ForwardeeInfo Info
    {
      get
      {
        return connectorInfo;
      }
    }

    /// <summary>
    /// 最大ログサイズ
    /// </summary>
    public double LogFileSize
    {
      get
      {
        return logFileSize;
      }
    }

    /// <summary>
    /// 接続は構成設定を保存する
    /// </summary>
    public void Save()
    {
      if ( dirty )
      {
        Trace.WriteLine( resources.GetString("infoRegistrySave") );
        // HKEY_LOCAL_MACHINE キーを開きます。
        RegistryKey localMachine = Registry.LocalMachine;
        // RegKeyPath レジストリキーを開きます。
        RegistryKey saveKey = localMachine.CreateSubKey( RegKeyPath );
        // レジストリに名前を保存する
        saveKey.SetValue( "Name", connectorInfo.ForwardeeName );

        // No ID yet, or an ID equal to the ErrorEmptyID resource text, is stored as empty, so the
        // next Load treats the connector as unregistered.
        if ( registrationID != null && resources.GetString("ErrorEmptyID") != registrationID )
        {
          // レジストリに ID を保存する
          saveKey.SetValue( "ID", registrationID );
        }
        else
        {
          // レジストリに空の文字列として ID を保存する
          saveKey.SetValue( "ID", "" );
        }

        // Only UpdateInterval is written in the invariant culture, to match its invariant parse in
        // Load.
        saveKey.SetValue( "UpdateInterval" , updateIntervalMilliseconds.ToString(CultureInfo.InvariantCulture) );
        //初期化状態
        saveKey.SetValue( "Initialized", initialized.ToString() );
        //登録状態
        saveKey.SetValue( "Registered", registered.ToString() );
        //最後の停止は計画された
        saveKey.SetValue( "LastStopPlanned", lastStopPlanned.ToString() );

        // LogFileSize is written and parsed in the current culture, so a change of regional
        // settings between Save and Load can break the parse.
        saveKey.SetValue( "LogFileSize", logFileSize.ToString() );

        saveKey.SetValue( "Cleaned", cleaned.ToString() );

        saveKey.Close();
        localMachine.Close();
        dirty = false;
      }
      else
      {
        Trace.WriteLine( resources.GetString("infoUnchangedSettings") );
      }
    }

    /// <summary>
    /// 構成設定を消去してレジストリに保存する。
    /// </summary>
    public void Clear()
    {
      Trace.WriteLine( resources.GetString("infoClearingRegistry") );
      connectorInfo.ForwardeeName = "";
      resolutionStateFlag = "";
      registrationID = "";
      mcfWebServiceUri = "";
      dirty = true;
      Save();
    }

    /// <summary>
    /// レジストリから接続設定をロードする
    /// </summary>
    public void Load()
    {
      Trace.WriteLine( resources.GetString("infoLoadingSettings") );
      // HKEY_LOCAL_MACHINE キーを開きます。
      RegistryKey localMachine = Registry.LocalMachine;
      // RegKeyPath レジストリキーを開きます。
      RegistryKey loadKey = localMachine.CreateSubKey( RegKeyPath );

      // 接続名
      connectorInfo.ForwardeeName = loadKey.GetValue("Name",DefaultConnectorName).ToString();

      // 解決状態フラグ
      resolutionStateFlag = loadKey.GetValue("ResolutionState",resolutionStateFlag).ToString();

      // MCF web サービスの URI
      mcfWebServiceUri = loadKey.GetValue("McfUrl",mcfWebServiceUri).ToString();

      // The defaults are boxed Booleans whose ToString gives "True" or "False", which
      // Boolean.Parse accepts. Any other text stored in the registry throws here.
      initialized = Boolean.Parse( loadKey.GetValue("Initialized",initialized).ToString() );

      registered = Boolean.Parse( loadKey.GetValue("Registered",registered).ToString() );

      lastStopPlanned = Boolean.Parse( loadKey.GetValue("LastStopPlanned",false).ToString() );

      updateIntervalMilliseconds = Double.Parse(
        loadKey.GetValue("UpdateInterval", updateIntervalMilliseconds).ToString(),
        CultureInfo.InvariantCulture);

      logFileSize = Double.Parse( loadKey.GetValue("LogFileSize", logFileSize).ToString() );

      cleaned = Boolean.Parse( loadKey.GetValue("Cleaned",cleaned).ToString() );

      // 登録 ID
      string id = loadKey.GetValue("ID","").ToString();
      // A non-empty ID overrides the stored Registered flag and resets Cleaned. An empty ID forces
      // unregistered whatever the flag says.
      if (id.Length > 0)
      {
        registrationID = id;
        registered = true;
        cleaned = false;
      }
      else
      {
        registered = false;
      }
      loadKey.Close();
      localMachine.Close();
      // Values loaded from the registry count as saved state, so an immediate Save writes nothing.
      dirty = false;
    }
  }
}
