/*
 * Sends Trace output to TraceLog.txt in the current directory by adding a listener on an
 * append-mode stream, and rotates that file. ChangeLogfile, called at each poll, checks the file
 * against the size limit from settings. Once the limit is passed, it closes the listener, moves
 * the log over TraceLog.bak and opens a fresh one, so one backup is kept. EnableLogging must run
 * before ChangeLogfile or DisableLogging, which use the stream and listener it creates.
 */
using System;
using System.Resources;
using System.Diagnostics;
using System.Reflection;
using System.IO;

namespace Pelvitia.Solvolia.SwMomConnector
{
  /// <summary>
  /// オペレーションログの記録状態を管理するログマネージャ クラス
  /// </summary>
  public class Logmgr
  {
    /// <summary>
    /// ログ情報を記録するファイル名
    /// </summary>
    private const string LogFile = "TraceLog.txt";

    /// <summary>
    /// バックアップファイル名
    /// </summary>
    private const string BakLogFile = "TraceLog.bak";

    /// <summary>
    /// ResourceManager オブジェクトのインスタンスを作成
    /// </summary>
    private ResourceManager resources;

    private FileStream logStream;
    /// <summary>
    /// Held so that DisableLogging removes exactly the listener that EnableLogging added.
    /// </summary>
    private TextWriterTraceListener textListener;

    /// <summary>
    /// システムの各モジュールの設定情報
    /// </summary>
    private ConnectorSettings settings;

    /// <summary>
    /// Logmgr クラスの新規インスタンスを初期化
    /// </summary>
    public Logmgr( ConnectorSettings settingsToUse )
    {
      // 現在のアセンブリから生じるリソースを取得することができる System.Resources.ResourceManager を
      // 新規作成します。
      resources = new ResourceManager("Pelvitia.Solvolia.SwMomConnector.Messages", typeof(Logmgr).Assembly);

      // 設定を取得
      settings = settingsToUse;
    }

    /// <summary>
    /// オペレーションログの記録を開始する
    /// </summary>
    public void EnableLogging()
    {
      // LogFile を追記モードで開く
      logStream = new FileStream( LogFile, System.IO.FileMode.Append, System.IO.FileAccess.Write );
      // トレースリスナーを作成
      textListener = new TextWriterTraceListener( logStream );
      // トレースリスナーを追加
      System.Diagnostics.Trace.Listeners.Add( textListener );
      // 自動設定される（フラッシュ）
      System.Diagnostics.Trace.AutoFlush = true;
    }

    /// <summary>
    /// オペレーションログの記録を終了する
    /// </summary>
    public void DisableLogging()
    {
      // Flushed first so that any text still buffered reaches the old file before it is closed and
      // moved.
      System.Diagnostics.Trace.Flush();
      // トレースリスナーを除去
      System.Diagnostics.Trace.Listeners.Remove( textListener );
      textListener.Close();
      logStream.Close();
    }

    /// <summary>
    /// 必要に応じて、別のファイルに切り替える
    /// </summary>
    public void ChangeLogfile()
    {
      // The test is strictly greater than: with a limit of 4000000, a 4000001-byte log rotates and
      // a 4000000-byte one does not.
      FileInfo fileInfo = new FileInfo( LogFile );
      // ログファイルが最大ファイルサイズを超えている場合
      if ( fileInfo.Length > settings.LogFileSize )
      {
        // Written before logging stops, so this line ends up in the backup file, while the line
        // after the move starts the new log.
        Trace.WriteLine( DateTime.Now.ToLongDateString() + DateTime.Now.ToLongTimeString()
                         + ":" + resources.GetString("ChangingLogFile") );
        // ログの記録を終了
        DisableLogging();
        // 以前のバックアップファイルを削除
        File.Delete( BakLogFile );
        // ログファイルをバックアップファイルに移動
        File.Move( LogFile, BakLogFile );
        // ログの記録を再開
        EnableLogging();
        Trace.WriteLine( DateTime.Now.ToLongDateString() + DateTime.Now.ToLongTimeString()
                         + ":" + resources.GetString("ChangedLogFile") );
      }
    }
  }
}
