/*
 * Public facade over the library's static state: each method forwards to InternalBfPlatformLibrary
 * or SystemValues, so every instance shares one configuration, permission flag, proxy and log
 * file. Logging and forced upload run as background tasks that do nothing while permission is off.
 * Values set through Initialize, SetPermission, SetProxy and SetUserValue are read when each task
 * runs, so they apply to work started after they are set.
 */
using BfLogger;
using System.Collections.Generic;
using System.Net;
using System.Threading.Tasks;

namespace BfPlatformLib
{
    public class BfPlatformLibrary : IBfPlatformLib
    {
        /// <summary>
        /// 強制送信
        /// </summary>
        /// <returns>タスク</returns>
        public Task ForceUpload()
        {
            return InternalBfPlatformLibrary.ForceUpload();
        }

        /// <summary>
        /// 初期化 (全引数)
        /// </summary>
        public void Initialize(string clientId, int rotateLines, int remainingHours, string appId, string appVersion, string logVersion, string serverBaseUrl, string logBaseDir)
        {
            InternalBfPlatformLibrary.Initialize(clientId, rotateLines, remainingHours, appId, appVersion, logVersion, serverBaseUrl, logBaseDir);
        }

        /// <summary>
        /// DeviceValue 値をセット
        /// </summary>
        /// <param name="deviceName">デバイス：機種名</param>
        /// <param name="deviceSerialNo">デバイス：シリアル番号</param>
        public void SetDeviceValue(string deviceName = "", string deviceSerialNo = "")
        {
            // Only switches the current device; launch mode and user status stay stored per
            // device, so switching back to a device restores its earlier values.
            SystemValues.SetDeviceValue(deviceName, deviceSerialNo);
        }

        /// <summary>
        /// 許可状態をセット
        /// </summary>
        /// <param name="isPermitted">許可状態。true: 許可、false: 不許可</param>
        public void SetPermission(bool isPermitted)
        {
            InternalBfPlatformLibrary.SetPermission(isPermitted);
        }

        /// <summary>
        /// プロキシを必要とする閉域網向けのインタフェイスを提供します。
        /// </summary>
        /// <param name="proxy">ログ送信時に使用する WebProxy オブジェクト</param>
        public void SetProxy(object proxy)
        {
            // An object that does not implement IWebProxy is ignored and leaves any earlier proxy
            // in place.
            if (proxy is IWebProxy objProxy)
            {
                InternalBfPlatformLibrary.SetProxy(objProxy);
            }
        }

        /// <summary>
        /// UserValue 値をセット
        /// </summary>
        /// <param name="appLaunchMode">アプリ：起動モード</param>
        /// <param name="appUserStatus">アプリ：ユーザ属性</param>
        /// <param name="deviceName">デバイス：機種名</param>
        /// <param name="deviceSerialNo">デバイス：シリアル番号</param>
        public void SetUserValue(string appLaunchMode = "normal", string appUserStatus = "--------", string deviceName = "", string deviceSerialNo = "")
        {
            // Records the launch mode and user status under the given device and also makes that
            // device the current one.
            SystemValues.SetUserValue(appLaunchMode, appUserStatus, deviceName, deviceSerialNo);
        }
        /// <summary>
        /// 機能ログ記録用インタフェイスを提供します。
        /// </summary>
        /// <param name="log">出力ログ情報</param>
        /// <returns>タスク</returns>
        public Task WriteLog(Dictionary<string, string> log)
        {
            // LogBaseDir is read at call time, so a later Initialize with a new base directory
            // redirects the writes that follow.
            return InternalBfPlatformLibrary.WriteLog(log, InternalBfPlatformLibrary.LogBaseDir);
        }

        /// <summary>
        /// 機能ログ記録用インタフェイスを提供します。
        /// </summary>
        /// <param name="log">出力ログ情報</param>
        /// <returns>タスク</returns>
        public Task WriteLog(Dictionary<string, string> log, string logDir)
        {
            return InternalBfPlatformLibrary.WriteLog(log, logDir);
        }
    }
}
