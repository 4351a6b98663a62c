/*
 * Keeps a local ticket table, stored as a DataSet DiffGram in the settings' data file, in step
 * with MOM alerts, and hands alerts to an external program as one process argument string.
 * ForwardNew and ForwardUpdate each load the file, change rows, save it and then acknowledge the
 * alerts through the framework service. ReturnUpdates turns the rows still marked as changed into
 * AlertUpdate objects and accepts them. Per-row AcceptChanges calls keep the connector's own edits
 * out of that changed set. The isNewAlert field carries the new-or-updated choice from the
 * forwarding methods into SendOpapost, and lang picks Japanese or English severity text once per
 * instance.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.EnterpriseManagement.Mom.Connector;
using System.ComponentModel;
using System.Resources;
using System.Diagnostics;
using System.Data;
using System.Data.SqlTypes;
using System.Globalization;

namespace Pelvitia.Solvolia.SwMomConnector
{
  /// <summary>
  /// Connector builds a new instance for each poll step, and every public call reloads the ticket
  /// file, so no ticket data is held between calls.
  /// </summary>
  public class AlertForwarder
  {
    private const uint LOCALE_USER_DEFAULT = 0x00000400;
    private const uint LOCALE_SYSTEM_DEFAULT = 0x00000800;
    /// <summary>
    /// Passed to GetLocaleInfo to ask for the country name in English, which the constructor
    /// compares with a fixed text.
    /// </summary>
    private const uint LOCALE_SENGCOUNTRY = 0x1002;
    /// <summary>
    /// These are the two values of lang; only SendOpapost reads them, to pick the language of the
    /// severity text.
    /// </summary>
    private const int  LANG_JPN = 1;
    private const int  LANG_ENG = 2;

    private int lang;

    /// <summary>
    /// With cchData 0, Win32 GetLocaleInfo returns the buffer length needed, counting the
    /// terminating null; otherwise it returns the number of characters written, and 0 on failure.
    /// </summary>
    [DllImport("kernel32.dll",EntryPoint="GetLocaleInfo",CharSet=CharSet.Unicode)]
    private static extern int GetLocaleInfo(uint Locale, uint LCType, [In, MarshalAs(UnmanagedType.LPWStr)] String lpLCData, int cchData);

    private ResourceManager resources;

    /// <summary>
    /// Parsed once from settings.McfRegistrationID; it identifies this connector in the AckData
    /// call.
    /// </summary>
    private Guid registrationID;
    private FrameworkBase connectorService;
    private ConnectorSettings settings;

    /// <summary>
    /// AlertForwarder クラスの新規インスタンスを初期化する。
    /// </summary>
    public AlertForwarder( FrameworkBase connectorServiceToUse, ConnectorSettings settingsToUse )
    {
      resources = new ResourceManager( "Pelvitia.Solvolia.SwMomConnector.Messages", typeof(AlertForwarder).Assembly );
      connectorService = connectorServiceToUse;
      settings = settingsToUse;
      // Precondition: the settings must hold an ID in GUID form, because an empty or malformed ID
      // makes new Guid throw and no instance is built.
      registrationID = new Guid( settings.McfRegistrationID );

      // 言語コード取得: only the English country name "Japan" selects Japanese.
      lang = LANG_ENG;
      // This first call passes no buffer and a length of 0, so it only asks for the needed length,
      // terminator included.
      int size = GetLocaleInfo( LOCALE_USER_DEFAULT, LOCALE_SENGCOUNTRY, null, 0 );
      // A result of 0 means the call failed, and lang stays English.
      if ( size > 0 )
      {
        // A string of that many spaces is handed to the second call as the buffer it fills.
        string country = new string( ' ', size );
        if ( GetLocaleInfo( LOCALE_USER_DEFAULT, LOCALE_SENGCOUNTRY, country, size ) > 0 && country.CompareTo( "Japan" ) == 0 )
        {
          lang = LANG_JPN;
        }
      }
    }

    /// <summary>
    /// Alert オブジェクトの配列を受け取り、新規チケットとしてデータセットに格納する。
    /// チケットデータは各チケットをデータセットに追加した後にデータファイルに保存されます。
    /// </summary>
    public void ForwardNew( Alert[] newAlerts )
    {
      // A null array throws at the foreach; an empty one still loads and rewrites the data file
      // and sends an empty acknowledgement.
      Trace.WriteLine( resources.GetString("InfoForwardingData") );
      TroubleTicketMapper ticketMapper = new TroubleTicketMapper();
      DataSet data = LoadDiffGram();
      DataTable tickets = data.Tables[0];

      // Passed on to SendOpapost, so every alert of this batch goes out with the new-message type.
      isNewAlert = true;

      foreach ( Alert newAlert in newAlerts )
      {
        // NewRow only creates a detached row with the table's columns; the row joins the table at
        // Rows.Add below.
        DataRow newTicket = tickets.NewRow();
        // ticketMapper メソッドを呼び出します
        ticketMapper.MakeNewTicketFromAlert( newAlert, newTicket );

        Trace.WriteLine( resources.GetString("SendigToSW") );
        // SendOpapost traces and swallows its own launch errors, so a failed send does not stop
        // the row from being stored.
        SendOpapost( newAlert,isNewAlert );
        tickets.Rows.Add( newTicket );
        // Only the new row is accepted, so ReturnUpdates does not report a freshly forwarded
        // ticket back, and still finds a ticket changed in the ticket system.
        newTicket.AcceptChanges();
      }

      // The file is saved once, after the loop, and only then are the alerts acknowledged, so MOM
      // hears of receipt after the tickets are written.
      SaveDiffGram( data );

      AcknowledgeAlerts( newAlerts );

      newAlerts = null;

    }

    /// <summary>
    /// 変更されたチケットから AlertUpdate の配列を作成して返す。
    /// </summary>
    public AlertUpdate[] ReturnUpdates()
    {


      // Returns one AlertUpdate for each row in the copy that GetChanges makes of the rows with
      // pending changes in the loaded DiffGram.
      AlertUpdate[] retval;

      TroubleTicketMapper ticketMapper = new TroubleTicketMapper();

      DataSet data = LoadDiffGram();
      DataTable tickets = data.Tables[0];

      // GetChanges returns null, not an empty table, when no row has pending changes, which is why
      // the null test below selects the empty result.
      DataTable changedTickets = tickets.GetChanges();

      if ( changedTickets != null )
      {
        DataRowCollection changedTicketsCollection = changedTickets.Rows;
        int changeCount = changedTicketsCollection.Count;

        // The array is sized from the change count, so index i matches row i one to one; for
        // example, 3 changed rows fill retval[0] to retval[2].
        retval = new AlertUpdate[ changeCount ];

        Trace.WriteLine( changeCount.ToString() + resources.GetString("InfoChangedTicketCount") );

        for ( int i = 0; i < changeCount; i++ )
        {
          DataRow changedTicket = changedTicketsCollection[i];

          retval[i] = ticketMapper.MakeAlertUpdateFromTicket( changedTicket );
        }

        // チケットの変更を確定する
        AcknowledgeChangesToForwardedAlerts( data );
        // Saving after AcceptChanges writes every row as unchanged, so the next call returns each
        // change only once.
        SaveDiffGram( data );
      }
      else
      {
        // An empty array rather than null lets the caller test Length directly.
        retval = new AlertUpdate[ 0 ];
      }

      return retval;
    }
 
    /// <summary>
    /// ForwardNew sets this to true and ForwardUpdate sets it to false before their loops;
    /// SendOpapost receives it and chooses the message type from it.
    /// </summary>
    private bool isNewAlert;

    /// <summary>
    /// チケットデータセットの変更を確定する。
    /// </summary>
    public void AcknowledgeChangesToForwardedAlerts( DataSet ticketsDataSet )
    {
      // Accepts every table of the set: added and modified rows become unchanged, and rows marked
      // deleted are removed.
      ticketsDataSet.AcceptChanges();
    }

    /// <summary>
    /// 更新されたアラートで対応するチケットを更新し、解決済みのものは送信して削除する。
    /// </summary>
    public void ForwardUpdate( Alert[] updatedAlerts )
    {
      // Every ticket row is tested against every updated alert, so the work grows with rows times
      // alerts; an empty ticket table still saves the file and acknowledges all the alerts given.
      Trace.WriteLine( resources.GetString("InfoForwardingUpdates") );
      DataSet data;
      DataTable tickets;
      TroubleTicketMapper ticketMapper = new TroubleTicketMapper();

      data = LoadDiffGram();
      tickets = data.Tables[0];
      // Makes SendOpapost mark the resolved alerts sent from this method as follow-up messages,
      // not new ones.
      isNewAlert = false;

      foreach (DataRow ticket in tickets.Rows)
      {
        foreach ( Alert updatedAlert in updatedAlerts )
        {
          // SourceAlert and AlertId are compared as text. One row can match several alerts of the
          // array, and each is applied in turn until one is resolved.
          if ( ticket["SourceAlert"].ToString() == updatedAlert.AlertId.ToString() )
          {
            // Two indent levels are opened here. One is closed after the row is accepted and the
            // other on either branch below, so the trace indentation returns to its level after
            // each match.
            Trace.Indent();
            Trace.WriteLine( resources.GetString("InfoUpdatingAlert") + updatedAlert.AlertId );
            Trace.Indent();
            Trace.WriteLine( resources.GetString("InfoUpdatingTicket") + ticket["ID"] );
    
            ticketMapper.MakeTicketFromAlert( updatedAlert, ticket );
            // The row now holds MOM's values, so only it is accepted; the other rows keep their
            // pending ticket changes for ReturnUpdates.
            ticket.AcceptChanges();
            Trace.Unindent();

            // 解決済みの場合解決済みのチケットを削除
            if (updatedAlert.ResolutionState == 255)
            {
                Trace.WriteLine(resources.GetString("SendigToSW"));
                // Only resolved alerts are sent from this method; other updates change the row
                // alone.
                SendOpapost(updatedAlert, isNewAlert);
                    
                Trace.WriteLine(resources.GetString("DeleteRow"));
                // Delete only marks the row; it is removed after the loop, so the enumeration over
                // Rows is not broken while the loop is still running.
                ticket.Delete();
                Trace.Unindent();
                // Stops testing further alerts against a row that is already marked deleted.
                break;
            }

            Trace.Unindent();
          }
        }
      }

      // Select with DataViewRowState.Deleted returns the rows marked by Delete. Accepting each one
      // removes it from the table, so the saved DiffGram keeps no record of it and ReturnUpdates
      // does not report it.
      foreach ( DataRow resolvedTicket in tickets.Select( "", "", DataViewRowState.Deleted ) )
        resolvedTicket.AcceptChanges();
      SaveDiffGram( data );

      // Every alert of the input is acknowledged, including those that matched no ticket row.
      AcknowledgeAlerts( updatedAlerts );

      updatedAlerts = null;
    }

    /// <summary>
    ///  MOM データベースでアラートの受信を確認する。
    /// </summary>
    public void AcknowledgeAlerts( Alert[] alerts )
    {
      // すべてのアラートの AckId の配列を作成する
      Guid[] ackIds = new Guid[alerts.Length];

      // A null array throws at Length before anything is sent; an empty one leads to an AckData
      // call with no IDs.
      Trace.WriteLine( alerts.Length.ToString() + resources.GetString("InfoAlertsAckedCount") );
      Trace.Indent();
      for ( int i = 0; i < alerts.Length; i++ )
      {
        Trace.WriteLine( "AlertId: " + alerts[i].AlertId.ToString() );
        Trace.WriteLine( "  AckId: " + alerts[i].AckId.ToString() );
        // Optional value fields are traced only when their Specified flag is set, so an unset
        // value is not printed as a default.
        if ( alerts[i].ComputerIdSpecified )
          Trace.WriteLine( "ComputerId: " + alerts[i].ComputerId.ToString() );
        // Text fields are concatenated as they are, so a null one is written as empty and the
        // batch still reaches AckData.
        Trace.WriteLine( "ComuputerDomain: " + alerts[i].ComputerDomain );
        Trace.WriteLine( "ComputerName: " + alerts[i].ComputerName );
        Trace.WriteLine( "Description: " + alerts[i].Description );
        Trace.WriteLine( "LastTimeStateModified: " + alerts[i].LastTimeStateModified.ToString() );
        Trace.WriteLine( "ModifiedBy: " + alerts[i].ModifiedBy );
        Trace.WriteLine( "Name: " + alerts[i].Name );
        if ( alerts[i].OwnerName != null )
          Trace.WriteLine( "OwnerName: " + alerts[i].OwnerName.ToString() );
        if ( alerts[i].RelatedIdSpecified )
          Trace.WriteLine( "RelatedId: " + alerts[i].RelatedId.ToString() );
        if ( alerts[i].RepeatCountSpecified )
          Trace.WriteLine( "RepeatCount: " + alerts[i].RepeatCount.ToString() );
        Trace.WriteLine( "ResolutionState: " + alerts[i].ResolutionState.ToString() );
        if ( alerts[i].ResolvedBy != null )
          Trace.WriteLine( "ResolvedBy: " + alerts[i].ResolvedBy.ToString() );
        Trace.WriteLine( "RuleId: " + alerts[i].RuleId.ToString() );
        Trace.WriteLine( "Severity: " + alerts[i].Severity.ToString() );
        Trace.WriteLine( "Source: " + alerts[i].Source );
        Trace.WriteLine( "TimeAdded: " + alerts[i].TimeAdded.ToString() );
        Trace.WriteLine( "TimeLastModified: " + alerts[i].TimeLastModified.ToString() );
        Trace.WriteLine( "TimeRaised: " + alerts[i].TimeRaised.ToString() );
        Trace.WriteLine( "URL: " + alerts[i].URL );

        // ackIds[i] lines up with alerts[i]; for example, three alerts give three AckIds in the
        // same order.
        ackIds[i] = alerts[i].AckId;
      }
      Trace.Unindent();

      // AckId を MOM に通知する
      connectorService.AckData( registrationID, ackIds );
    }

    /// <summary>
    /// The schema is read first so that the DiffGram has tables and columns to fill. The callers'
    /// Tables[0] is the first table that this schema defines.
    /// </summary>
    private DataSet LoadDiffGram()
    {
      DataSet tickets = new DataSet();
      // カルチャに依存しない設定を使用する
      tickets.Locale = System.Globalization.CultureInfo.InvariantCulture;
      // スキーマを解析します
      tickets.ReadXmlSchema( settings.SchemaFile );
      // データを読み取ります
      tickets.ReadXml( settings.DataFile, System.Data.XmlReadMode.DiffGram );
      return tickets;
    }

    private void SaveDiffGram( DataSet tickets )
    {
      // DiffGram mode writes both current and original row values, so row states such as modified
      // survive until the next load; the file is overwritten each time.
      tickets.WriteXml( settings.DataFile, System.Data.XmlWriteMode.DiffGram );
    }

    /// <summary>
    /// コマンドライン引数の引用符を崩さないように二重引用符を置き換える。
    /// </summary>
    private static string ToArgumentText( string value )
    {
      // Null passes through as null; otherwise every double quote becomes a single quote, so say
      // "hi" becomes say 'hi' and the text cannot end the quoted argument it sits in.
      return value == null ? value : value.Replace( "\"", "'" );
    }

   /// <summary>
   /// Solvolia のオペレーションマネージャ連絡ツールにデータを送信します。
   /// </summary>
    private void SendOpapost( Alert sendAlert, Boolean isNewFlag )
    {
      // Builds one argument string from the alert and the OpapostSettings fields and starts the
      // program at OpaPath with it; the fields not set here keep the values OpapostSettings
      // supplies.
      OpapostSettings opapost = new OpapostSettings();

       // 受信したデータを Solvolia のオペレーションマネージャ向け用データに変換する
      String sendString;
      // Severity codes 10 to 70, in steps of 10, map to fixed words in the language chosen by
      // lang; any other code gives empty text, so 45 leaves the segment blank.
      String sSeverity;

      // ＯＰＡＰＯＳＴ用Ｆｉｌｅオプションデータの作成を行う
      switch ( sendAlert.Severity ) 
      {
        case 10:
            if ( lang == LANG_JPN ){
                sSeverity = "成功";
            }else{
                sSeverity = "Success";
            }
            break;
        case 20:
            if ( lang == LANG_JPN ){
                sSeverity = "情報";
            }else{
                sSeverity = "Information";
            }
            break;
        case 30:
            if ( lang == LANG_JPN ){
                sSeverity = "警告";
            }else{
                sSeverity = "Warning";
            }
            break;
        case 40:
            if ( lang == LANG_JPN ){
                sSeverity = "エラー";
            }else{
                sSeverity = "Error";
            }
            break;
        case 50:
            if ( lang == LANG_JPN ){
                sSeverity = "重大なエラー";
            }else{
                sSeverity = "CriticalError";
            }
            break;
        case 60:
            if ( lang == LANG_JPN ){
                sSeverity = "セキュリティの問題";
            }else{
                sSeverity = "SecurityIssue";
            }
            break;
        case 70:
            if ( lang == LANG_JPN ){
                sSeverity = "サービス利用不可";
            }else{
                sSeverity = "ServiceUnavailable";
            }
            break;
        default : 
            sSeverity="";
            break;
      }
      // OPA重複防止のためＡｌｅｒｔＩＤの前に９９〜を付ける
      opapost.OpaDomkey = "99" + sendAlert.AlertId;

      // An empty or null description drops its segment from the message text; the other parts
      // are kept.
      if ( String.IsNullOrEmpty( sendAlert.Description ) ){
        // For example, Severity 40 in English with Source S and URL U ends the text with ": Error:
        // S: U" inside the quotes.
        opapost.OpaMsgtext = "\"AP:Solvolia MOM Connector: " + sSeverity + ": " + ToArgumentText( sendAlert.Source ) + ": " + ToArgumentText( sendAlert.URL ) + "\"";
      } else {
        // Same form, with the description placed between Source and URL; all three pass through
        // ToArgumentText so none of them can close the outer quotes.
        opapost.OpaMsgtext = "\"AP:Solvolia MOM Connector: " + sSeverity + ": " + ToArgumentText( sendAlert.Source ) + ": " + ToArgumentText( sendAlert.Description ) + ": " + ToArgumentText( sendAlert.URL ) + "\"";
      }

      //ノード名
      if ( sendAlert.ComputerName == null ){
          // A null computer name becomes a quoted space, so the node argument keeps its place in
          // the list.
          opapost.OpaNode    ="\" \"";
      }else{
          opapost.OpaNode    ="\"" + ToArgumentText( sendAlert.ComputerName ) + "\"";
      }

      // ＯＰＣ＿ＭＳＧＴＹＰＥ
      if( isNewFlag )  {
          opapost.OpaMsgtype = "0x0000";    // 新規メッセージ
      } else {
          opapost.OpaMsgtype = "0x8100";    // 注目メッセージ
      }

      // Fields are joined with single spaces in a fixed order; the quotes put around node and
      // message text keep their inner spaces within one argument.
      sendString  = opapost.OpaDatatype      + " "
                  + opapost.OpaNode          + " "
                  + opapost.OpaCategory      + " "
                  + opapost.OpaMsgtext       + " "
                  + opapost.OpaOstype        + " "
                  + opapost.OpaAttribute     + " "
                  + opapost.OpaFilflg        + " "
                  + opapost.OpaReplyid       + " "
                  + opapost.OpaDomnum        + " "
                  + opapost.OpaDomtype       + " "
                  + opapost.OpaSubmsgnum     + " "
                  + opapost.OpaMsgcolor      + " "
                  + opapost.OpaBlocknum      + " "
                  + opapost.OpaVoicenum      + " "
                  + opapost.OpaBlocknum      + " "
                  + opapost.OpaMsgtype       + " "
                  + opapost.OpaHappentime    + " "
                  + opapost.OpaDomkey        + " "
                  + opapost.OpaHostflg;

      // Errors are only traced, so the caller is not told whether the send happened.
      try {
        // The process is started and not waited on; only its handle is released. Its exit code is
        // never checked, so only a failure to launch reaches the catch.
        ProcessStartInfo psi = new System.Diagnostics.ProcessStartInfo( opapost.OpaPath, sendString );
        //ウインドウを表示しないようにする
        psi.WindowStyle = ProcessWindowStyle.Hidden;
        
        //起動する
        using ( System.Diagnostics.Process p = System.Diagnostics.Process.Start( psi ) )
        {
        }
      }
      catch ( Exception err ) {
        //Solvolia OpManager アラート転送プログラムの書き込みエラー%s
        Trace.WriteLine( resources.GetString("ErrorWhileSendingOpapost2") + err.ToString() );
      }
    }
  }
}
