/*
 * Holds the library's process-wide settings as public static fields and runs logging and forced
 * upload on background tasks. Initialize overrides defaults only for supplied values. WriteLog
 * adds common, terminal and user fields to the caller's dictionary and hands it to
 * CurrentLogController, while ForceUpload asks the controller to rotate and send. Both tasks check
 * IsPermitted when they run and share one lock, so log appends, rotation and uploads happen one at
 * a time.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading.Tasks;

namespace BfPlatformLib
{
    /// <summary>
    /// All settings are public static fields that any code can change; the defaults are a ten-line
    /// rotation, 72-hour retention, logging off until SetPermission(true), no proxy, a random
    /// client ID per process and the roaming application data folder as log root.
    /// </summary>
    public class InternalBfPlatformLibrary
    {
        /// <summary>
        /// クライアントID
        /// </summary>
        public static string ClientId = Guid.NewGuid().ToString();

        /// <summary>
        /// 自動送信を行うログの行数 (この行数以上たまった場合送信される)
        /// </summary>
        public static int RotateLines = 10;

        /// <summary>
        /// 送信待ちログを保持する時間
        /// </summary>
        public static int RemainingHours = 72;

        /// <summary>
        /// アプリケーションの名前 (アプリケーション毎の分析に使われる)
        /// </summary>
        public static string AppId = "iPrintScan_Default";

        /// <summary>
        /// アプリケーションのバージョン
        /// </summary>
        public static string AppVersion = "Version_Default";

        /// <summary>
        /// アプリケーションのログのバージョン
        /// </summary>
        public static string LogVersion = "B-First_Software_Log_1.00";

        /// <summary>
        /// ログ送信先のサーバー URL
        /// </summary>
        public static string ServerBaseUrl = "https://dev-app.analytics.example/Analytics/1.0/";

        /// <summary>
        /// 設定画面の値に合わせ本ライブラリの機能の ON/OFF を切り替える
        /// </summary>
        public static bool IsPermitted = false;

        /// <summary>
        /// プロキシを使用する場合の設定値
        /// </summary>
        public static IWebProxy Proxy = null;

        /// <summary>
        /// ログ保存のルートディレクトリ
        /// </summary>
        public static string LogBaseDir = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);

        /// <summary>
        /// lock object
        /// </summary>
        private static object LockObj = new object();

        /// <summary>
        /// 初期化
        /// </summary>
        public static void Initialize(string clientId, int rotateLines, int remainingHours, string appId, string appVersion, string logVersion, string serverBaseUrl, string logBaseDir)
        {
            // Each setting is replaced only by a non-empty string or a positive number; e.g.
            // rotateLines 0 or an empty appId keeps the current values.
            if (!String.IsNullOrEmpty(clientId))
            {
                ClientId = clientId;
            }

            if (rotateLines > 0)
            {
                RotateLines = rotateLines;
            }

            if (remainingHours > 0)
            {
                RemainingHours = remainingHours;
            }

            if (!String.IsNullOrEmpty(appId))
            {
                AppId = appId;
            }

            if (!String.IsNullOrEmpty(appVersion))
            {
                AppVersion = appVersion;
            }

            if (!String.IsNullOrEmpty(logVersion))
            {
                LogVersion = logVersion;
            }

            if (!String.IsNullOrEmpty(serverBaseUrl))
            {
                ServerBaseUrl = serverBaseUrl;
            }

            if (!String.IsNullOrEmpty(logBaseDir))
            {
                LogBaseDir = logBaseDir;
            }
        }

        /// <summary>
        /// 許可状態をセットします。
        /// </summary>
        /// <param name="isPermitted">許可状態。true: 許可、false: 不許可</param>
        public static void SetPermission(bool isPermitted)
        {
            IsPermitted = isPermitted;
        }

        /// <summary>
        /// プロキシを必要とする閉域網向けのインタフェイスを提供します。
        /// </summary>
        /// <param name="proxy">ログ送信時に使用する WebProxy オブジェクト</param>
        public static void SetProxy(IWebProxy proxy)
        {
            Proxy = proxy;
        }

        /// <summary>
        /// 機能ログ記録用インタフェイスを提供します。
        /// </summary>
        /// <param name="log">出力ログ情報</param>
        /// <param name="logDir">ログ保存先ディレクトリ</param>
        /// <returns>タスク</returns>
        public static Task WriteLog(Dictionary<string, string> log, string logDir)
        {
            // Permission is checked when the task runs, not when WriteLog is called; with it off
            // the task completes without writing, and exceptions from the steps below surface as a
            // faulted task.
            return Task.Factory.StartNew(() =>
            {
                if (IsPermitted)
                {
                    // The lock keeps the static directory, file path and ready-folder state in
                    // CurrentLogController and RotateManager from being used by two tasks at once.
                    lock (LockObj)
                    {
                        // These calls add fields directly into the caller's dictionary, so the
                        // caller sees them afterward; AddUserValue uses Add and throws if the
                        // caller already set app.launch.mode or app.user_status.
                        SystemValues.AddCommonValue(log);
                        SystemValues.AddTerminalValue(log);
                        SystemValues.AddUserValue(log);
                        WriteLogInternal(log, logDir);
                    }
                }
            });
        }

        /// <summary>
        /// トラックID発行
        /// </summary>
        /// <returns>トラックID</returns>
        private static string CreateTrackId()
        {
            return Guid.NewGuid().ToString();
        }

        /// <summary>
        /// ログ出力
        /// </summary>
        /// <param name="log">出力ログ情報</param>
        /// <param name="logDir">ログ保存先ディレクトリ</param>
        private static void WriteLogInternal(Dictionary<string, string> log, string logDir)
        {
            // BfLog copies the enriched entries, so later changes to the dictionary do not affect
            // the written line.
            var logInstance = new BfLog(log);   
            CurrentLogController.AddLog(logInstance, logDir);
        }

        /// <summary>
        /// 強制送信
        /// </summary>
        /// <returns>タスク</returns>
        public static Task ForceUpload()
        {
            return Task.Factory.StartNew(() =>
            {
                // Same permission check and lock as WriteLog, so a forced upload waits for any
                // append in progress.
                if (IsPermitted)
                {
                    lock (LockObj)
                    {
                        CurrentLogController.ForceUpload();
                    }
                }
            });
        }
    }
}
