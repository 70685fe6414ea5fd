/*
 * Supplies the fields added to each log entry: application and log settings, a UTC timestamp and
 * track ID, terminal facts such as region, language, OS and client ID, and the launch mode and
 * user status remembered for the current device. SetUserValue stores those two values per device
 * name and serial number, while SetDeviceValue only selects which stored pair AddUserValue reads.
 * The OS version comes from RtlGetVersion in ntdll, with Environment.OSVersion as fallback when
 * that call does not succeed. The device selection and the per-device table are static and shared
 * by all callers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices;

namespace BfPlatformLib
{
    public class SystemValues
    {
        // System.Environment.OSVersion のリターンは wine(Linux) でバージョン取得が 6.2.9200.0 と誤認をするため,
        // winbase.h を元に作成した構造体を RtlGetVersion で取得することとした
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct OSVERSIONINFOEX
        {
            /// <summary>
            /// Must hold the structure size before the call, as AddTerminalValue sets it.
            /// </summary>
            public uint dwOSVersionInfoSize;
            public readonly uint dwMajorVersion;
            public readonly uint dwMinorVersion;
            public readonly uint dwBuildNumber;
            public readonly uint dwPlatformId;
            /// <summary>
            /// Fixed 128-character inline buffer, matching the native structure's service pack
            /// string under Unicode marshaling.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            public readonly string szCSDVersion;
            public readonly short wServicePackMajor;
            public readonly short wServicePackMinor;
            public readonly short wSuiteMask;
            public readonly byte ProductType;
            public readonly byte Reserved;
        }

        /// <summary>
        /// Returns an NTSTATUS code, where 0 means success, and fills the structure passed by
        /// reference.
        /// </summary>
        [DllImport("ntdll.dll", SetLastError = true)]
        static extern int RtlGetVersion(ref OSVERSIONINFOEX versionInfo);

        /// <summary>
        /// Maps device name concatenated with serial number to the launch mode and user status;
        /// e.g. name A and serial 1 give key A1.
        /// </summary>
        private static readonly Dictionary<string, (string, string)> UserValueDic = new Dictionary<string, (string, string)>();

        /// <summary>
        /// 現在の地域の国コードを取得
        /// </summary>
        /// <returns>国コード (取得できない場合は空文字)</returns>
        private static string GetCurrentRegionTwoLetterISORegionName(CultureInfo cultureInfo = null)
        {
            try
            {
                // Any exception while reading the current region yields an empty string instead of
                // failing the log write.
                return RegionInfo.CurrentRegion.TwoLetterISORegionName.ToUpper();
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// UserValueの値をセット
        /// </summary>
        /// <param name="appLaunchMode">アプリケーション起動モード</param>
        /// <param name="appUserStatus">アプリケーションユーザ属性</param>
        /// <param name="deviceName">デバイス名</param>
        /// <param name="deviceSerialNo">デバイスシリアル番号</param>
        public static void SetUserValue(string appLaunchMode = "normal", string appUserStatus = "--------", string deviceName = "", string deviceSerialNo = "")
        {
            DeviceName = deviceName;
            DeviceSerialNo = deviceSerialNo;
            string key = DeviceName + DeviceSerialNo;
            // Setting values again for the same device replaces the stored pair instead of adding
            // a second one.
            if (UserValueDic.ContainsKey(key))
            {
                UserValueDic[key] = (appLaunchMode, appUserStatus);
            }
            else
            {
                UserValueDic.Add(key, (appLaunchMode, appUserStatus));
            }
        }

        /// <summary>
        /// UserValueの値を追加
        /// </summary>
        /// <param name="log">出力ログの辞書型</param>
        public static void AddUserValue(Dictionary<string, string> log)
        {
            var key = DeviceName + DeviceSerialNo;
            if (UserValueDic.ContainsKey(key))
            {
                var item = UserValueDic[key];
                var appLaunchMode = item.Item1;
                var appUserStatus = item.Item2;
                // Null or empty values are left out of the entry; Add throws if the key is already
                // in the log.
                if (!string.IsNullOrEmpty(appLaunchMode))
                {
                    log.Add("app.launch.mode", appLaunchMode);
                }

                if (!string.IsNullOrEmpty(appUserStatus))
                {
                    log.Add("app.user_status", appUserStatus);
                }
            }
        }

        /// <summary>
        /// Deviceの値をセット
        /// </summary>
        /// <param name="deviceName">機種名</param>
        /// <param name="deviceSerialNo">シリアル番号</param>
        public static void SetDeviceValue(string deviceName = "", string deviceSerialNo = "")
        {
            DeviceName = deviceName;
            DeviceSerialNo = deviceSerialNo;
        }

        /// <summary>
        /// Current device selection, written by both SetUserValue and SetDeviceValue and read by
        /// AddUserValue.
        /// </summary>
        private static string DeviceName { get; set; }
        private static string DeviceSerialNo { get; set; }

        /// <summary>
        /// Terminalの値を追加
        /// </summary>
        /// <param name="log">出力ログの辞書型</param>
        public static void AddTerminalValue(Dictionary<string, string> log)
        {
            // 国コード
            log["common.terminal.country"] = GetCurrentRegionTwoLetterISORegionName(null);
            // システム言語(ユーザ)
            log["common.terminal.language"] = CultureInfo.CurrentCulture.TwoLetterISOLanguageName;
            // グローバルIP
            // サーバー側でremote_addrを追加するため仮置き(実際の値はuploadの方で置換)
            log["common.terminal.ipAddress"] = "___IPADDRESS_FOR_REPLACE___";

            // OS名称 APIでOS name を取得する方法は無さそうなので、OS名称に仮置きしておく
            log["common.terminal.os"] = Environment.OSVersion.Platform.ToString();
            // OSバージョン
            // System.Environment.OSVersion のリターンは wine(Linux) でバージョン取得が 6.2.9200.0 と誤認をするため,
            // winbase.h を元に作成した構造体を RtlGetVersion で取得することとした
            OSVERSIONINFOEX versionInfo = new OSVERSIONINFOEX { dwOSVersionInfoSize = (uint)Marshal.SizeOf(typeof(OSVERSIONINFOEX)) };
            // A zero return means the structure was filled, giving e.g. 10.0.19045 from major,
            // minor and build; otherwise the version comes from Environment.OSVersion.
            if (RtlGetVersion(ref versionInfo) == 0)
            {
                log["common.terminal.osVersion"] = string.Format("{0}.{1}.{2}", versionInfo.dwMajorVersion, versionInfo.dwMinorVersion, versionInfo.dwBuildNumber);
            }
            else
            {
                log["common.terminal.osVersion"] = Environment.OSVersion.Version.ToString();
            }

            // クライアントID
            log["common.terminal.clientId"] = InternalBfPlatformLibrary.ClientId;
        }

        /// <summary>
        /// Commonの値を追加
        /// </summary>
        /// <param name="log">出力ログの辞書型</param>
        public static void AddCommonValue(Dictionary<string, string> log)
        {
            // 分析対象テーブルを特定するためのテーブル名
            log["common.appId"] = InternalBfPlatformLibrary.AppId;

            // アプリケーションのバージョン
            log["common.appVersion"] = InternalBfPlatformLibrary.AppVersion;

            // トラッキング開始日時
            CultureInfo ci = CultureInfo.InvariantCulture;
            // The timestamp is UTC formatted with the invariant culture, so it reads the same on
            // every machine, with slashes and 24-hour time.
            log["common.loggedAt"] = DateTime.UtcNow.ToString("yyyy/MM/dd HH:mm:ss", ci);

            // ログのバージョン パーサが切り替わる場合はここを見て処理を分ける
            log["common.logVersion"] = InternalBfPlatformLibrary.LogVersion;

            // トラックIDが未設定の場合のみ発行する
            if (!log.ContainsKey("common.trackId"))
            {
                // A caller-supplied track ID is kept; otherwise each entry gets a new GUID.
                log["common.trackId"] = Guid.NewGuid().ToString();
            }
        }
    }
}
