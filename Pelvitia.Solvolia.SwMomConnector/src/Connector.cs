/*
 * Drives the connector's polling. The constructor loads settings from the registry, builds the MCF
 * web service proxy and registers the connector if needed; a timer then calls MainTimer_Elapsed at
 * each interval. Each tick rotates the log, returns ticket changes to MOM, then forwards new
 * alerts and then updated ones, each step with a fresh AlertForwarder that reloads the ticket
 * file. InitializeConnector must succeed before StartMonitoring will enable the timer. The timer
 * object also serves as the lock that keeps ticks from overlapping and lets StopMonitoring wait
 * out a running poll.
 */
using System;
using System.Resources;
using System.Diagnostics;
using System.Timers;
using Microsoft.EnterpriseManagement.Mom.Connector;
using System.Web.Services.Protocols;

namespace Pelvitia.Solvolia.SwMomConnector
{
  public class Connector
  {
    /// <summary>
    /// Connector クラスの新規インスタンスを作成する。
    /// 設定をロードし、MCF Web サービスのプロキシを作成し、未登録の場合は登録を行う。
    /// </summary>
    public Connector( ConnectorSettings settingsToUse, Logmgr logmgrToUse )
    {
      // 現在のアセンブリから生じるリソースを取得することができる System.Resources.ResourceManager を
      // 新規作成
      resources = new ResourceManager( "Pelvitia.Solvolia.SwMomConnector.Messages", typeof(Connector).Assembly );

      // 設定、Logmgr を取得する
      settings = settingsToUse;
      logmgr = logmgrToUse;

      // タイマーの初期化
      mainTimer = new Timer( settings.UpdateInterval );
      mainTimer.Elapsed += new ElapsedEventHandler( MainTimer_Elapsed );
      // The timer stays off until StartMonitoring enables it.
      mainTimer.Enabled = false;

      // 以前に保存した設定をロードしてください
      settings.Load();

      // 接続 web サービスの新規インスタンス
      connectorWebService = new FrameworkWebServiceProxy( settings.McfWebServiceUri );

      // 現在の接続が未登録の場合は、
      if ( !settings.IsRegistered )
      {
        // McfInstaller の新規インスタンスを初期化します。
        McfInstaller installer = new McfInstaller( connectorWebService, settings );

        // 現在の接続を登録します。
        installer.SetupRegistration();
      }
    }

    /// <summary>
    /// Runs on the finalizer thread when the object is collected; it stops polling and, if the
    /// connector is still initialized, uninitializes it at the web service.
    /// </summary>
    ~Connector()
    {
      // アクティブなタイマーを停止する
      StopMonitoring();

      // 本体が初期化される場合は
      if ( settings.IsInitialized )
      {
        // 操作を停止してアラート転送プログラムを解除します。
        UninitializeConnector();
      }
    }

    private ResourceManager resources;
    /// <summary>
    /// 接続構成
    /// </summary>
    private ConnectorSettings settings;

    /// <summary>
    /// MCF Web サービスのプロキシ
    /// </summary>
    private FrameworkWebServiceProxy connectorWebService;

    /// <summary>
    /// 新規アラート
    /// </summary>
    private Alert[] newAlerts;

    /// <summary>
    /// 更新されたアラート
    /// </summary>
    private Alert[] updatedAlerts;
    /// <summary>
    /// Holds the last batch returned by AlertForwarder.ReturnUpdates between that call and
    /// UpdateAlerts.
    /// </summary>
    private AlertUpdate[] alertsToUpdate;

    /// <summary>
    /// 送信データの変更フラグ
    /// </summary>
    private DataChanges changeFlags = DataChanges.Alerts | DataChanges.TicketUpdates;

    /// <summary>
    /// ポーリング用タイマー
    /// </summary>
    private System.Timers.Timer mainTimer;

    /// <summary>
    /// 接続ログマネージャ
    /// </summary>
    private Logmgr logmgr;

    /// <summary>
    /// 登録・初期化済みの場合にタイマーを起動して監視を開始する
    /// </summary>
    public void StartMonitoring()
    {
      // Each failed check only writes a trace line and nothing is thrown, so the caller cannot
      // tell from the call whether the timer started.
      Trace.WriteLine( resources.GetString("InfoMonitoringStarted") );
      if ( settings.IsRegistered )
      {
        if ( settings.IsInitialized )
        {
          if ( !mainTimer.Enabled )
          {
            // From here the Elapsed event fires on a pool thread at every interval until
            // StopMonitoring.
            mainTimer.Enabled = true;
          }
          else
          {
            Trace.WriteLine( resources.GetString("ErrorTimerEnabled") );
          }
        }
        else
        {
          Trace.WriteLine( resources.GetString("ErrorUninitialized") );
        }
      }
      else
      {
        Trace.WriteLine( resources.GetString("ErrorUnregistered") );
      }
    }

    /// <summary>
    /// モニタリングを停止する
    /// </summary>
    public void StopMonitoring()
    {
      // タイマー停止
      if ( mainTimer.Enabled )
      {
        Trace.WriteLine( resources.GetString("InfoMonitoringStopping") );
        mainTimer.Enabled = false;
        // Recorded only when the timer was running; the Save below writes it.
        settings.LastStopWasExpected = true;
      }
      // A poll that is still running is waited for, so nothing is torn down under it.
      lock ( mainTimer ) { }

      // 本体設定を保存する
      settings.Save();
    }

    /// <summary>
    /// 接続を初期化し、現在時刻でブックマークを設定する。
    /// </summary>
    public void InitializeConnector()
    {
      // 接続を初期化します。
      Trace.WriteLine( resources.GetString("InfoInitializing") );
      if ( !settings.IsInitialized )
      {
        try
        {
          connectorWebService.Initialize( new Guid( settings.McfRegistrationID ), changeFlags );

          // The bookmark is set before the initialized flag is saved. If SetBookmark throws, the
          // connector stays uninitialized here, and the next call initializes it again.
          connectorWebService.SetBookmark( new Guid( settings.McfRegistrationID ), changeFlags, DateTime.Now );
          settings.IsInitialized = true;
          settings.Save();
        }
        catch ( SoapException err )
        {
          // 既に初期化されている場合
          if ( err.Message.IndexOf( resources.GetString("ErrorAlreadyInitialized") ) >= 0 )
          {
            // 再接続を初期化します。
            connectorWebService.Uninitialize( new Guid( settings.McfRegistrationID ) );
            connectorWebService.Initialize( new Guid( settings.McfRegistrationID ), changeFlags );
            // On re-initialization the flag is set, after the bookmark, but not saved here; it is
            // saved by a later Save call.
            connectorWebService.SetBookmark( new Guid( settings.McfRegistrationID ), changeFlags, DateTime.Now );
            settings.IsInitialized = true;
          }
          else if ( err.Message.IndexOf( resources.GetString("ErrorForwardeeIDInvalid") ) >= 0 )
          {
            Trace.WriteLine( resources.GetString("ErrorInvalidIDInitializing") +  err.ToString() );
            // Rethrown after tracing; the initialized flag stays false.
            throw;
          }
          else
          {
            Trace.WriteLine( resources.GetString("ErrorDuringInitialization") + err.ToString() );

            throw;
          }
        }
      }
      else
      {
        // A second call on an initialized connector only traces; the service is not contacted.
        Trace.WriteLine( resources.GetString("ErrorAlreadyInitialized") );
      }
    }

    /// <summary>
    /// 新規アラートを取得して転送する。
    /// </summary>
    public void ForwardNewAlerts()
    {

      AlertForwarder alertForwarder = new AlertForwarder( connectorWebService, settings );

      if ( settings.IsRegistered && settings.IsInitialized )
      {
        try
        {

        // Only NewAlerts is taken from this result; ForwardUpdatedAlerts makes its own GetData
        // call for updated alerts.
        Data data = connectorWebService.GetData( new Guid( settings.McfRegistrationID ), changeFlags, 100 );

        newAlerts = data.NewAlerts;
        // An empty batch skips ForwardNew, so the ticket file is not touched and nothing is
        // acknowledged.
        if ( newAlerts.Length > 0 )
        {
          Trace.WriteLine( newAlerts.Length.ToString() + resources.GetString("InfoNewAlertCount") );

          // 新規アラートを転送する
          alertForwarder.ForwardNew( newAlerts );
        }
        }
        catch(Exception err)
        {
          Trace.WriteLine( resources.GetString("ErrorWhileCheckingNewAlerts") + err.ToString() );
          // Rethrown so MainTimer_Elapsed logs it as well and ends the tick, which skips
          // ForwardUpdatedAlerts.
          throw;
        }
      }
      else
      {
        Trace.WriteLine( resources.GetString("ErrorNotRegisteredOrInitialized") );
      }
    }
 
   /// <summary>
   /// 更新されたアラートを取得して転送する。
   /// </summary>
    public void ForwardUpdatedAlerts()
    {
      AlertForwarder alertForwarder = new AlertForwarder( connectorWebService, settings );

      if ( settings.IsRegistered && settings.IsInitialized )
      {
        try
        {
          Data data = connectorWebService.GetData( new Guid( settings.McfRegistrationID ), changeFlags,100 );

        updatedAlerts = data.UpdatedAlerts;
        // An empty batch skips ForwardUpdate, so the ticket file is not touched and nothing is
        // acknowledged.
        if ( updatedAlerts.Length > 0 )
        {
          Trace.WriteLine( updatedAlerts.Length.ToString() + resources.GetString("InfoUpdatedAlertCount") );

          // 更新されたアラートを転送する
          alertForwarder.ForwardUpdate( updatedAlerts );
        }
        }
        catch(Exception err)
        {
          Trace.WriteLine( resources.GetString("ErrorWhileCheckingUpdatedAlerts") + err.ToString() );
// Rethrown; MainTimer_Elapsed catches it, so the next tick starts normally.
throw;
        }
      }
      else
      {
        Trace.WriteLine( resources.GetString("ErrorNotRegisteredOrInitialized") );
      }
    }

    /// <summary>
    /// 変更されたチケットを MOM のアラートに反映する。
    /// </summary>
    public void ReturnTicketChanges()
    {
      // Errors here are traced and not rethrown, so a failure does not stop the tick from
      // forwarding new and updated alerts.
      AlertForwarder alertForwarder = new AlertForwarder( connectorWebService, settings );

      // 登録 ID
      Guid registrationId = new Guid( settings.McfRegistrationID );

      try
      {

        // ReturnUpdates has already accepted and saved the changes before UpdateAlerts runs, so
        // these rows are not returned again on a later poll.
        alertsToUpdate = alertForwarder.ReturnUpdates();
        if ( alertsToUpdate.Length > 0 )
        {
        // MOM のアラートを更新します。
        UpdateAlertsResults results = connectorWebService.UpdateAlerts( registrationId, alertsToUpdate );
        // Only the counts are compared; a shorter result is traced as an error, and no alert is
        // sent again.
        if ( results.UpdatedAlerts.Length == alertsToUpdate.Length )
        {
          Trace.WriteLine( results.UpdatedAlerts.Length + resources.GetString("InfoConnectorUpdatedAlertCount") );
        }
        else
        {
          Trace.WriteLine( resources.GetString("ErrorUpdatingAlerts") );
        }
        }            
      }
      catch ( Exception err )
      {
        Trace.WriteLine( resources.GetString("ErrorWhileCheckingChangedTickets") + err.ToString() );
      }
    }

    /// <summary>
    /// 監視を停止し、接続の初期化を解除する。
    /// </summary>
    public void UninitializeConnector()
    {
      // 監視を停止します。
      StopMonitoring();
      // StopMonitoring above has already saved once; the flag and LastStopWasExpected set below
      // are written by the second Save at the end.
      if ( settings.IsInitialized )
      {
        // Solvolia OpManager アラート転送プログラムは本体の初期化を解除します。
        Trace.WriteLine( resources.GetString("InfoUninitializing") );

        // 本体の初期化を解除します。
        connectorWebService.Uninitialize( new Guid( settings.McfRegistrationID ) );

        // この状態を未初期化として記録する
        settings.IsInitialized = false;
      }
      else
      {
        // Solvolia OpManager アラート転送プログラムが既に初期化を解除しました。
        Trace.WriteLine( resources.GetString("ErrorAlreadyUninitialized") );
      }

      // 最後の停止が計画されたことを記録する
      settings.LastStopWasExpected = true;

      // 設定を保存する
      settings.Save();
    }

    /// <summary>
    /// タイマー経過時にログを切り替え、チケットの変更と新規・更新アラートを処理する。
    /// </summary>
    private void MainTimer_Elapsed( object sender, ElapsedEventArgs e )
    {
      // A tick that comes while the last poll still runs is skipped, so polls never overlap.
      if ( !System.Threading.Monitor.TryEnter( mainTimer ) )
        return;
      // Ticket changes go back to MOM before new and updated alerts are fetched, and an exception
      // from any step ends the rest of this tick.
      try
      {
        // 次のログファイルへの記録
        logmgr.ChangeLogfile();

        // ポーリングをオペレーションログに記録する
        Trace.WriteLine( DateTime.Now.ToLongDateString() + DateTime.Now.ToLongTimeString()
                         + ":" + resources.GetString("InfoPolling") );

        // チケットの変更を MOM に返す
        ReturnTicketChanges();

        // 新規アラートを転送
        ForwardNewAlerts();

        // 更新されたアラートを転送
        ForwardUpdatedAlerts();
      }
      catch ( Exception err )
      {
        // Caught so that a failed poll never leaves the timer thread; the timer keeps firing.
        Trace.WriteLine( resources.GetString("ErrorWhilePolling") + err.ToString() );
      }
      finally
      {
        // Released in finally so that StopMonitoring's lock and later ticks are not blocked after
        // an error.
        System.Threading.Monitor.Exit( mainTimer );
      }
    }
  }
}
