/*
 * Keeps the client's small local settings in one JSON file under the roaming application-data
 * folder: a device ID, a DPAPI-protected login token, the chosen window's title and process ID,
 * and the boot time when the token was saved. The file is read lazily on the first access to Data
 * and kept in _data for the rest of the run. Every setter changes that in-memory copy and then
 * rewrites the whole file through Save. SaveToken stamps the token with the current boot time.
 * TokenForCurrentBoot returns the token only while that stamp still matches the machine's present
 * boot, so a restart forces a new login.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace PelriRix
{
    /// <summary>
    /// 客户端本地配置：登录凭证加密存储；
    /// 每次启动按“系统开机时间”校验，只有本次开机签发的凭据才有效。
    /// </summary>
    internal static class AppConfig
    {
        /// <summary>
        /// Roaming per-user folder; Save creates it on the first write if it is missing.
        /// </summary>
        private static readonly string Dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PelriRixHelper");
        private static readonly string FilePath = Path.Combine(Dir, "config.json");

        /// <summary>
        /// Serialized as-is by JavaScriptSerializer, so the public field names are the JSON keys in
        /// config.json; empty strings and zero mean not set.
        /// </summary>
        private sealed class ConfigData
        {
            public string DeviceId = "";
            public string TokenEnc = "";     // DPAPI 加密后的 Base64
            public string WindowTitle = "";   // 选过的窗口标题
            public int WindowPid = 0;
            /// <summary>TokenEnc 签发时的系统开机时间，用于判断是否本次开机</summary>
            public long BootStamp = 0;
        }

        /// <summary>
        /// Null until the first Data access; after that it is the single copy that every property
        /// reads and writes.
        /// </summary>
        private static ConfigData _data;
        /// <summary>The file exists but could not be read: Save leaves it alone for this run.</summary>
        private static bool _readFailed;

        /// <summary>
        /// Load always returns an object, so the file is read only once per process, on first use.
        /// </summary>
        private static ConfigData Data
        {
            get { if (_data == null) _data = Load(); return _data; }
        }

        /// <summary>设备标识（本机生成，持久化）</summary>
        public static string DeviceId
        {
            get
            {
                if (string.IsNullOrEmpty(Data.DeviceId))
                {
                    // Generated once and persisted so later runs reuse it; the value is "d_"
                    // followed by the GUID's 32 hex digits with no dashes.
                    Data.DeviceId = "d_" + Guid.NewGuid().ToString("N");
                    Save();
                }
                return Data.DeviceId;
            }
        }

        /// <summary>已保存的登录凭证（无则返回空）</summary>
        public static string Token
        {
            get
            {
                if (string.IsNullOrEmpty(Data.TokenEnc)) return "";
                // The CurrentUser scope ties decryption to the Windows account that encrypted the
                // token. Bad Base64 or a failed Unprotect lands in the catch, which reports no
                // token instead of throwing.
                try
                {
                    byte[] enc = Convert.FromBase64String(Data.TokenEnc);
                    byte[] raw = ProtectedData.Unprotect(enc, null, DataProtectionScope.CurrentUser);
                    return Encoding.UTF8.GetString(raw);
                }
                catch
                {
                    return "";
                }
            }
        }

        /// <summary>保存登录凭证（本机用 DPAPI 加密）</summary>
        public static void SaveToken(string token)
        {
            try
            {
                // A null token is stored as an encrypted empty string, which Token later returns
                // as empty.
                byte[] raw = Encoding.UTF8.GetBytes(token ?? "");
                byte[] enc = ProtectedData.Protect(raw, null, DataProtectionScope.CurrentUser);
                Data.TokenEnc = Convert.ToBase64String(enc);
            }
            catch
            {
                // If encryption fails, the token is dropped and not written in plain text. The
                // boot stamp below is still set, but TokenForCurrentBoot returns empty because
                // TokenEnc is empty.
                Data.TokenEnc = "";
            }
            // This stamp is what lets TokenForCurrentBoot accept the token until the next restart.
            Data.BootStamp = BootTimeSeconds();
            Save();
        }

        /// <summary>清除登录凭证（退出登录）</summary>
        public static void ClearToken()
        {
            Data.TokenEnc = "";
            Data.BootStamp = 0;
            Save();
        }

        /// <summary>
        /// 仅当本次开机时段内签发的凭证才返回（重启电脑后需重新登录）。
        /// </summary>
        public static string TokenForCurrentBoot
        {
            get
            {
                if (string.IsNullOrEmpty(Data.TokenEnc)) return "";
                long now = BootTimeSeconds();
                // The boot time is worked out from the clock minus uptime, so it can shift by a
                // few seconds between calls; 120 seconds absorbs that. Example: stamp 1000000 and
                // now 1000090 is accepted, while after a reboot now moves by at least the downtime
                // and is rejected. A zero on either side (never stamped, or BootTimeSeconds
                // failed) is rejected.
                if (Data.BootStamp <= 0 || now <= 0 || Math.Abs(now - Data.BootStamp) > 120) return "";
                return Token;
            }
        }

        /// <summary>
        /// GetTickCount64 returns milliseconds since the system started.
        /// </summary>
        [DllImport("kernel32.dll")]
        private static extern ulong GetTickCount64();

        /// <summary>系统开机时间（秒时间戳，用系统滴答数反推），用来判断是否本次开机</summary>
        private static long BootTimeSeconds()
        {
            try
            {
                // Current UTC ticks minus uptime in ticks gives the boot moment; an uptime of
                // 3600000 ms moves it back one hour. Dividing by TicksPerSecond gives whole
                // seconds on DateTime's scale, the unit BootStamp stores.
                long bootTicks = DateTime.UtcNow.Ticks - (long)GetTickCount64() * TimeSpan.TicksPerMillisecond;
                return bootTicks / TimeSpan.TicksPerSecond;
            }
            catch
            {
                // Zero signals failure, which TokenForCurrentBoot treats as no valid boot.
                return 0;
            }
        }

        /// <summary>已选窗口的标题</summary>
        public static string WindowTitle
        {
            get { return Data.WindowTitle ?? ""; }
            // Each set writes the whole file immediately.
            set { Data.WindowTitle = value ?? ""; Save(); }
        }

        /// <summary>已选窗口所在进程 ID</summary>
        public static int WindowPid
        {
            get { return Data.WindowPid; }
            set { Data.WindowPid = value; Save(); }
        }

        #region 持久化

        private static ConfigData Load()
        {
            try
            {
                if (File.Exists(FilePath))
                {
                    string json = File.ReadAllText(FilePath, Encoding.UTF8);
                    var serializer = new JavaScriptSerializer();
                    // Keys absent from the JSON keep ConfigData's field defaults.
                    var data = serializer.Deserialize<ConfigData>(json);
                    // A file holding the JSON literal null deserializes to null and also falls
                    // back to defaults.
                    if (data != null) return data;
                }
            }
            catch (IOException) { _readFailed = true; }
            catch (UnauthorizedAccessException) { _readFailed = true; }
            catch { }
            // A missing, locked, unreadable or malformed file falls back to defaults. Save then
            // replaces only a malformed one; a locked or unreadable one keeps its token and device
            // ID for the next run.
            return new ConfigData();
        }

        private static void Save()
        {
            // Write errors are swallowed. The change then lives only in memory for this run, as
            // it does when the file could not be read.
            if (_readFailed) return;
            try
            {
                if (!Directory.Exists(Dir)) Directory.CreateDirectory(Dir);
                var serializer = new JavaScriptSerializer();
                // Serializes through Data, which forces a Load first if nothing has been read yet.
                string json = serializer.Serialize(Data);
                File.WriteAllText(FilePath, json, Encoding.UTF8);
            }
            catch { }
        }

        #endregion
    }
}
