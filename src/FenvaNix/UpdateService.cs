/*
 * Checks a JSON version manifest for one tool's entry and, when it names a newer version than the
 * running program, shows a dialog that downloads and applies it. Fetch turns the manifest entry
 * into an UpdateInfo; TryAutoUpdate compares its version with the entry assembly's and opens
 * UpdateForm, whose Shown event starts the download. The form takes one of three paths: a per-file
 * delta on a background thread, a full EXE that replaces the running file, or a setup package run
 * silently. Each path ends by writing a PowerShell script to the temp folder and starting it
 * hidden, so files are swapped after this process exits.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace FenvaNix
{
    internal static class UpdateService
    {
        /// <summary>
        /// The manifest address comes from the ManifestUrl app setting; when that key is absent the
        /// built-in address is used.
        /// </summary>
        private static readonly string ManifestUrl = System.Configuration.ConfigurationManager.AppSettings["ManifestUrl"] ?? "https://updates.example/download/version.json";

        /// <summary>
        /// Returns null both when the tool has no entry and when fetching or parsing fails, with no
        /// way to tell them apart.
        /// </summary>
        public static UpdateInfo Check(string toolKey) { return Fetch(toolKey); }

        // notPublished = 清单连得上、但这个工具「不维护自动更新」（没有对应条目）。
        // 和「接口连不上 / 解析失败」（两者都是 false）区分开：一个是「没东西给你更新」，一个是坏了。
        public static UpdateInfo Check(string toolKey, out bool notPublished)
        {
            bool entryMissing = false;
            UpdateInfo info = Fetch(toolKey, out entryMissing);
            // True only when the manifest was read but had no object for toolKey; timeouts, bad
            // JSON and invalid entries leave it false.
            notPublished = info == null && entryMissing;
            return info;
        }

        /// <summary>
        /// Returns true only when a newer version was found and the dialog reports that an apply
        /// script was started; no entry, a failed fetch, or an equal or older version returns false
        /// without showing anything.
        /// </summary>
        public static bool TryAutoUpdate(string toolKey)
        {
            UpdateInfo info = Fetch(toolKey);
            if (info == null) { return false; }

            Version current = Normalize(Assembly.GetEntryAssembly().GetName().Version);
            if (info.Version <= current) { return false; }

            using (UpdateForm form = new UpdateForm(info))
            {
                // Blocks until the form closes, whether by the close timer after an apply, by the
                // auto-close after a failure, or by the user.
                form.ShowDialog();
                return form.Applied;
            }
        }

        private static UpdateInfo Fetch(string toolKey)
        {
            bool entryMissing = false;
            return Fetch(toolKey, out entryMissing);
        }

        /// <summary>
        /// Any exception (network, timeout, JSON, or Version.Parse on a missing or bad version) is
        /// caught and gives null with entryMissing false; entryMissing is set only when the
        /// manifest parsed but lacks an object for toolKey.
        /// </summary>
        private static UpdateInfo Fetch(string toolKey, out bool entryMissing)
        {
            entryMissing = false;
            try
            {
                // Requests TLS 1.2 for this process's later connections; if setting it throws, the
                // request goes ahead with whatever is configured.
                try { ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12; }
                catch { }

                // The tick count makes each request URL unique so an intermediate cache doesn't
                // serve an old manifest.
                string url = ManifestUrl + "?t=" + DateTime.Now.Ticks.ToString();
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
                // Limits of 2.5 seconds for the response and for reading keep the check from
                // hanging; exceeding them throws into the outer catch.
                req.Timeout = 2500;
                req.ReadWriteTimeout = 2500;
                req.UserAgent = "FenvaNix-Updater";

                using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                using (StreamReader reader = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                {
                    string json = reader.ReadToEnd();
                    JavaScriptSerializer ser = new JavaScriptSerializer();
                    // The top level is read as an object keyed by tool name, each value being that
                    // tool's entry.
                    Dictionary<string, object> root = ser.Deserialize<Dictionary<string, object>>(json);
                    if (root == null || !root.ContainsKey(toolKey))
                    {
                        // 连得上但没这个工具 → 它只是还没开自动更新，不是更新坏了
                        entryMissing = true;
                        return null;
                    }

                    // An entry that is not a JSON object, such as a string or array, counts as
                    // missing rather than broken.
                    Dictionary<string, object> tool = root[toolKey] as Dictionary<string, object>;
                    if (tool == null) { entryMissing = true; return null; }
                    UpdateInfo info = new UpdateInfo();
                    // A missing version reads as an empty string, which Version.Parse rejects, so
                    // the whole fetch returns null.
                    info.Version = Normalize(Version.Parse(GetString(tool, "version")));
                    info.Url = GetString(tool, "url");
                    // Lowercased so it compares equal to the lowercase hex that Verify and
                    // MatchHash build.
                    info.Sha256 = GetString(tool, "sha256").ToLowerInvariant();
                    info.Notes = GetString(tool, "notes");

                    string type = GetString(tool, "type");
                    // An empty type keeps the default "full"; anything else is lowercased so
                    // IsSetup matches any casing.
                    if (type.Length > 0) { info.Type = type.ToLowerInvariant(); }
                    info.DeltaBase = GetString(tool, "deltaBase");
                    if (tool.ContainsKey("deltaFiles"))
                    {
                        System.Collections.IEnumerable list = tool["deltaFiles"] as System.Collections.IEnumerable;
                        // A string is itself IEnumerable (of chars), so it is excluded explicitly;
                        // only a JSON array of objects is read.
                        if (list != null && !(tool["deltaFiles"] is string))
                        {
                            foreach (object item in list)
                            {
                                Dictionary<string, object> map = item as Dictionary<string, object>;
                                if (map == null) { continue; }
                                UpdateFile uf = new UpdateFile();
                                // Backslashes become forward slashes so BuildFileUrl can split on
                                // '/' and ResolveInside can map them to the local separator.
                                uf.Path = GetString(map, "path").Replace('\\', '/');
                                uf.Sha256 = GetString(map, "sha256").ToLowerInvariant();
                                long sz = 0;
                                // Accepts a number or a numeric string; anything unparsable leaves
                                // 0, which only affects progress and size text, not which files
                                // are fetched.
                                if (map.ContainsKey("size")) { long.TryParse(Convert.ToString(map["size"]), out sz); }
                                uf.Size = sz;
                                // Entries with no path or a hash that is not 64 characters are
                                // dropped one by one instead of failing the whole manifest.
                                if (uf.Path.Length > 0 && uf.Sha256.Length == 64) { info.DeltaFiles.Add(uf); }
                            }
                        }
                    }

                    // A download URL and a 64-character SHA-256 hex string are required even when
                    // a delta is listed, because StartDownload can fall back to the full package
                    // and OnFormClosing may open Url.
                    if (info.Url.Length == 0 || info.Sha256.Length != 64)
                    {
                        return null;
                    }
                    return info;
                }
            }
            catch
            {
                return null;
            }
        }

        private static string GetString(Dictionary<string, object> map, string key)
        {
            object value;
            // Missing keys and JSON nulls both read as an empty string, so callers test Length
            // instead of null.
            if (!map.TryGetValue(key, out value) || value == null) { return ""; }
            return Convert.ToString(value);
        }

        /// <summary>
        /// Keeps Major.Minor.Build and drops Revision; a Build of -1, as from a two-part version,
        /// becomes 0.
        /// </summary>
        internal static Version Normalize(Version version)
        {
            int build = version.Build < 0 ? 0 : version.Build;
            return new Version(version.Major, version.Minor, build);
        }
    }

    /// <summary>
    /// Modal dialog that runs one update attempt from its Shown event without asking first; its
    /// button appears only after a failure.
    /// </summary>
    internal sealed class UpdateForm : Form
    {
        /// <summary>
        /// Set to true only after an apply script has been started; TryAutoUpdate returns it.
        /// </summary>
        public bool Applied;
        private readonly UpdateInfo _info;
        private readonly Label _status;
        private readonly ProgressBar _progress;
        private readonly Button _close;
        /// <summary>
        /// Started by Fail so a failed update dismisses itself after 3.5 seconds.
        /// </summary>
        private readonly System.Windows.Forms.Timer _autoClose;
        /// <summary>
        /// Held only for the full-package download so OnFormClosing can cancel it; delta downloads
        /// use their own short-lived clients.
        /// </summary>
        private WebClient _client;
        /// <summary>
        /// When set, closing the dialog opens the full package Url, and Fail labels the button for
        /// downloading instead of continuing.
        /// </summary>
        private bool _openDownloadOnClose;
        /// <summary>Set when the dialog closes, so the delta worker stops and starts no apply script.</summary>
        private volatile bool _closed;

        public UpdateForm(UpdateInfo info)
        {
            _info = info;
            Text = "梦幻商人 - 自动更新";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            AutoScaleMode = AutoScaleMode.None;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(420, 162);
            BackColor = Color.FromArgb(24, 21, 19);
            ForeColor = Color.White;
            Font = new Font("微软雅黑", 9f);

            Label title = new Label();
            title.Text = "发现新版本 v" + info.Version;
            title.Font = new Font("微软雅黑", 14f, FontStyle.Bold);
            title.ForeColor = Color.White;
            title.SetBounds(24, 22, 372, 30);
            Controls.Add(title);

            _progress = new ProgressBar();
            _progress.SetBounds(26, 68, 368, 8);
            _progress.Style = ProgressBarStyle.Marquee;
            _progress.MarqueeAnimationSpeed = 24;
            Controls.Add(_progress);

            _status = new Label();
            _status.Text = "正在下载更新...";
            _status.ForeColor = Color.FromArgb(255, 176, 103);
            _status.SetBounds(26, 88, 368, 22);
            Controls.Add(_status);

            _close = new Button();
            _close.Text = "继续使用当前版本";
            _close.Enabled = false;
            _close.Visible = false;
            _close.SetBounds(258, 118, 136, 30);
            _close.FlatStyle = FlatStyle.Flat;
            _close.FlatAppearance.BorderColor = Color.FromArgb(90, 80, 72);
            _close.ForeColor = Color.FromArgb(220, 214, 208);
            _close.Click += delegate { Close(); };
            Controls.Add(_close);

            _autoClose = new System.Windows.Forms.Timer();
            _autoClose.Interval = 3500;
            _autoClose.Tick += delegate { _autoClose.Stop(); Close(); };
            // Starting on Shown rather than in the constructor means the window handle exists
            // before BeginInvokeSafe and the progress callbacks touch controls.
            Shown += delegate { StartDownload(); };
        }

        private void StartDownload()
        {
            try
            {
                // The delta path needs both a delta list and a writable program folder, because
                // its apply script copies files into that folder; otherwise the full package is
                // used.
                if (_info.HasDelta && CanWriteTarget())
                {
                    Diagnostics.Write("更新 " + _info.Version + "：使用增量方式，清单 " + _info.DeltaFiles.Count + " 个文件");
                    StartDelta();
                    return;
                }
                Diagnostics.Write("更新 " + _info.Version + "：使用完整安装包（增量清单 " + _info.DeltaFiles.Count + " 个文件，" + (_info.HasDelta ? "目录可写" : "无增量清单或目录不可写") + "）");
                string tempDir = Path.Combine(Path.GetTempPath(), "PELMETIAUpdate");
                Directory.CreateDirectory(tempDir);
                // A GUID in the name keeps repeated attempts from colliding with an earlier,
                // possibly locked or partial, download.
                string temp = Path.Combine(tempDir, "update-" + _info.Version + "-" + Guid.NewGuid().ToString("N") + ".exe");

                _client = new WebClient();
                _client.Headers["User-Agent"] = "FenvaNix-Updater";
                _client.DownloadProgressChanged += delegate(object sender, DownloadProgressChangedEventArgs e)
                {
                    // Guards against events arriving after the dialog has been disposed.
                    if (IsDisposed) { return; }
                    _progress.Style = ProgressBarStyle.Continuous;
                    // Clamped to 0–100 because ProgressBar.Value throws outside its Minimum and
                    // Maximum.
                    int percent = e.ProgressPercentage;
                    if (percent < 0) { percent = 0; }
                    if (percent > 100) { percent = 100; }
                    _progress.Value = percent;
                    _status.Text = "正在下载更新 " + percent + "%";
                };
                _client.DownloadFileCompleted += delegate(object sender, AsyncCompletedEventArgs e)
                {
                    if (IsDisposed) { return; }
                    if (e.Error != null)
                    {
                        Fail("下载失败，请检查网络后重试");
                        return;
                    }
                    // The hash is checked before either apply step, so a file that doesn't match
                    // the manifest is never run or copied.
                    if (!Verify(temp))
                    {
                        Fail("更新包校验失败，已取消更新");
                        return;
                    }
                    // Setup packages skip the write check because the installer writes the files,
                    // not this process.
                    if (_info.IsSetup)
                    {
                        ApplySetup(temp);
                        return;
                    }
                    if (!CanWriteTarget())
                    {
                        Fail("当前目录没有写入权限，请手动下载新版本");
                        return;
                    }
                    Apply(temp);
                };
                // Appends from=update with the right separator: "pkg.exe" becomes
                // "pkg.exe?from=update" and "pkg.exe?k=1" becomes "pkg.exe?k=1&from=update".
                string sep = _info.Url.IndexOf('?') >= 0 ? "&" : "?";
                _client.DownloadFileAsync(new Uri(_info.Url + sep + "from=update"), temp);
            }
            catch
            {
                // Reached when setup itself throws, for example when the temp folder can't be
                // created or the URL is not a valid Uri.
                Fail("自动更新启动失败，将使用当前版本");
            }
        }

        /// <summary>
        /// Hashes the downloaded file and compares its lowercase hex with the manifest value; an
        /// unreadable file counts as a mismatch.
        /// </summary>
        private bool Verify(string path)
        {
            try
            {
                using (SHA256 sha = SHA256.Create())
                using (FileStream stream = File.OpenRead(path))
                {
                    byte[] hash = sha.ComputeHash(stream);
                    StringBuilder sb = new StringBuilder();
                    foreach (byte b in hash) { sb.Append(b.ToString("x2")); }
                    return sb.ToString() == _info.Sha256;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Probes by creating and deleting a file next to the executable; any exception, such as
        /// access denied, means not writable.
        /// </summary>
        private bool CanWriteTarget()
        {
            try
            {
                string target = Path.GetDirectoryName(Application.ExecutablePath);
                string probe = Path.Combine(target, ".pelmetia_update_test");
                File.WriteAllText(probe, "1");
                File.Delete(probe);
                return true;
            }
            catch
            {
                return false;
            }
        }

        private void StartDelta()
        {
            _progress.Style = ProgressBarStyle.Continuous;
            _progress.Value = 0;
            _status.Text = "正在检查需要更新的文件...";
            // A background thread keeps hashing and blocking downloads off the UI thread and won't
            // keep the process alive if the program exits mid-update.
            Thread worker = new Thread(DeltaWorker);
            worker.IsBackground = true;
            worker.Start();
        }

        /// <summary>
        /// Runs off the UI thread, so every control update goes through ReportProgress or
        /// BeginInvokeSafe; any exception, including a path rejected by ResolveInside or a hash
        /// mismatch, ends in the catch that offers the full package.
        /// </summary>
        private void DeltaWorker()
        {
            try
            {
                string root = Path.GetDirectoryName(Application.ExecutablePath);
                // Each attempt gets its own folder under the shared update folder, so the apply
                // script copies only this attempt's files.
                string tempDir = Path.Combine(Path.GetTempPath(), "PELMETIAUpdate", "delta-" + _info.Version + "-" + Guid.NewGuid().ToString("N"));

                // 哪些文件变了：没有/校验不一致的才下
                List<UpdateFile> toFetch = new List<UpdateFile>();
                long totalBytes = 0;
                for (int i = 0; i < _info.DeltaFiles.Count; i++)
                {
                    UpdateFile item = _info.DeltaFiles[i];
                    string local = ResolveInside(root, item.Path);
                    // Only missing or differing files are fetched, and totalBytes sums the
                    // manifest sizes of just those.
                    if (!File.Exists(local) || !MatchHash(local, item.Sha256))
                    {
                        toFetch.Add(item);
                        totalBytes += item.Size;
                    }
                }

                if (toFetch.Count == 0)
                {
                    // 一个文件都不用下：直接重启
                    Diagnostics.Write("增量比对：本地文件已全部匹配，直接重启");
                    // ApplyDelta still runs with an empty temp folder, so the script only waits
                    // for exit, copies nothing and restarts the program.
                    ReportProgress(100, "已是最新文件，正在重新启动...");
                    ApplyDelta(tempDir);
                    return;
                }
                Diagnostics.Write("增量比对：需下载 " + toFetch.Count + " 个文件，共 " + FormatSize(totalBytes));

                long doneBytes = 0;
                for (int i = 0; i < toFetch.Count; i++)
                {
                    // Checked between files, so closing the dialog stops further downloads; a file
                    // already downloading finishes first.
                    if (_closed) { return; }
                    UpdateFile item = toFetch[i];
                    string dest = ResolveInside(tempDir, item.Path);
                    // Called for its check only: it throws when the same relative path would
                    // resolve outside the program folder, before anything is downloaded for it.
                    ResolveInside(root, item.Path);
                    string parent = Path.GetDirectoryName(dest);
                    if (!string.IsNullOrEmpty(parent)) { Directory.CreateDirectory(parent); }

                    using (WebClient client = new WebClient())
                    {
                        client.Headers["User-Agent"] = "FenvaNix-Updater";
                        client.DownloadFile(new Uri(BuildFileUrl(item.Path)), dest);
                    }
                    // Each file is verified right after download; one mismatch aborts the whole
                    // delta.
                    if (!MatchHash(dest, item.Sha256))
                    {
                        throw new Exception("文件校验失败：" + item.Path);
                    }

                    doneBytes += item.Size;
                    // Byte-weighted and capped at 99 until ApplyDelta runs; for example 3 MB done
                    // of 4 MB gives 75. With all sizes missing (total 0) it shows 99 instead of
                    // dividing by zero.
                    int percent = totalBytes <= 0 ? 99 : (int)(doneBytes * 100 / totalBytes);
                    if (percent > 99) { percent = 99; }
                    ReportProgress(percent, "正在更新 " + (i + 1) + "/" + toFetch.Count + " 个文件（" + FormatSize(doneBytes) + " / " + FormatSize(totalBytes) + "）");
                }

                ApplyDelta(tempDir);
            }
            catch
            {
                // 增量失败不卡用户：提示去下载完整安装包
                BeginInvokeSafe(delegate { _openDownloadOnClose = true; Fail("增量更新失败，请下载完整安装包"); });
            }
        }

        /// <summary>
        /// Runs on the worker thread. The script it starts waits up to 60 seconds for this process
        /// to exit, copies the downloaded tree over the program folder with robocopy (retrying
        /// locked files), restarts the executable and deletes the temp folder and itself.
        /// </summary>
        private void ApplyDelta(string sourceDir)
        {
            try
            {
                // Created here because the no-download case reaches this point before the folder
                // exists, and the script tests that Source exists.
                Directory.CreateDirectory(sourceDir);
                string parent = Path.GetDirectoryName(sourceDir);
                // The script sits in the parent update folder, not in sourceDir, because the
                // script deletes sourceDir recursively.
                string script = Path.Combine(parent, "apply-delta.ps1");
                string body =
                    "param([int]$WaitPid,[string]$Source,[string]$Target,[string]$Exe)\r\n" +
                    "$ErrorActionPreference='SilentlyContinue'\r\n" +
                    "$deadline=(Get-Date).AddSeconds(60)\r\n" +
                    "while((Get-Process -Id $WaitPid -ErrorAction SilentlyContinue) -and ((Get-Date) -lt $deadline)){Start-Sleep -Milliseconds 300}\r\n" +
                    "Start-Sleep -Milliseconds 600\r\n" +
                    "if (Test-Path -LiteralPath $Source) { robocopy $Source $Target /E /R:20 /W:1 /NFL /NDL /NJH /NJS /NP | Out-Null }\r\n" +
                    "if (Test-Path -LiteralPath $Exe) { Start-Process -FilePath $Exe }\r\n" +
                    "Remove-Item -LiteralPath $Source -Recurse -Force\r\n" +
                    "Remove-Item -LiteralPath $MyInvocation.MyCommand.Path -Force -ErrorAction SilentlyContinue\r\n";
                File.WriteAllText(script, body, new UTF8Encoding(false));

                // Each path is wrapped in double quotes so folders with spaces stay single
                // arguments.
                string args = "-NoProfile -ExecutionPolicy Bypass -WindowStyle Hidden -File \"" + script + "\" -WaitPid " + Process.GetCurrentProcess().Id + " -Source \"" + sourceDir + "\" -Target \"" + Path.GetDirectoryName(Application.ExecutablePath) + "\" -Exe \"" + Application.ExecutablePath + "\"";
                // The user closed the dialog while files were downloading: the program goes on
                // running, so nothing may be copied over it.
                if (_closed) { return; }
                ProcessStartInfo psi = new ProcessStartInfo("powershell.exe", args);
                psi.UseShellExecute = false;
                psi.CreateNoWindow = true;
                Process.Start(psi);

                // Control updates, Applied and the close timer are marshalled to the UI thread,
                // since this method runs on the worker.
                BeginInvokeSafe(delegate
                {
                    _progress.Style = ProgressBarStyle.Continuous;
                    _progress.Value = 100;
                    _status.Text = "更新完成，正在重新启动...";
                    Applied = true;
                    // The 900 ms delay lets the completion text show before the dialog closes and
                    // TryAutoUpdate returns.
                    System.Windows.Forms.Timer closeTimer = new System.Windows.Forms.Timer();
                    closeTimer.Interval = 900;
                    closeTimer.Tick += delegate { closeTimer.Stop(); Close(); };
                    closeTimer.Start();
                });
            }
            catch
            {
                BeginInvokeSafe(delegate { _openDownloadOnClose = true; Fail("增量更新失败，请下载完整安装包"); });
            }
        }

        /// <summary>
        /// Each path segment is escaped separately so '/' stays a separator: "data/my file.txt"
        /// with version 1.2.3 becomes DeltaBase + "/data/my%20file.txt?v=1.2.3".
        /// </summary>
        private string BuildFileUrl(string relative)
        {
            string[] parts = relative.Split('/');
            for (int i = 0; i < parts.Length; i++) { parts[i] = Uri.EscapeDataString(parts[i]); }
            return _info.DeltaBase.TrimEnd('/') + "/" + string.Join("/", parts) + "?v=" + _info.Version;
        }

        /// <summary>
        /// Returns the absolute path of relative under baseDir, or throws when it escapes; base
        /// C:\App with "../other.dll" resolves to C:\other.dll and is rejected. The trailing
        /// separator stops a sibling such as C:\AppX from passing the prefix test.
        /// </summary>
        private static string ResolveInside(string baseDir, string relative)
        {
            string basePath = Path.GetFullPath(baseDir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string full = Path.GetFullPath(Path.Combine(basePath, relative.Replace('/', Path.DirectorySeparatorChar)));
            if (!full.StartsWith(basePath, StringComparison.OrdinalIgnoreCase))
            {
                throw new Exception("文件路径无效：" + relative);
            }
            return full;
        }

        /// <summary>
        /// Static counterpart of Verify with an explicit expected hash, usable from the worker; a
        /// missing or locked file gives false, so that file counts as changed.
        /// </summary>
        private static bool MatchHash(string path, string expected)
        {
            try
            {
                using (SHA256 sha = SHA256.Create())
                using (FileStream stream = File.OpenRead(path))
                {
                    byte[] hash = sha.ComputeHash(stream);
                    StringBuilder sb = new StringBuilder();
                    foreach (byte b in hash) { sb.Append(b.ToString("x2")); }
                    return sb.ToString() == expected;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Binary units: 1572864 bytes shows as "1.5 MB"; below 1 MB the KB count is floored with a
        /// minimum of 1, so 0 and 500 bytes both show "1 KB".
        /// </summary>
        private static string FormatSize(long bytes)
        {
            if (bytes >= 1024 * 1024) { return (bytes / 1048576.0).ToString("0.0") + " MB"; }
            long kb = bytes / 1024;
            return (kb < 1 ? 1 : kb) + " KB";
        }

        private void ReportProgress(int percent, string text)
        {
            BeginInvokeSafe(delegate
            {
                // Clamped because ProgressBar.Value throws outside 0–100.
                if (percent < 0) { percent = 0; }
                if (percent > 100) { percent = 100; }
                _progress.Style = ProgressBarStyle.Continuous;
                _progress.Value = percent;
                _status.Text = text;
            });
        }

        /// <summary>
        /// Skips the call when the form is disposed or has no handle, and swallows the exception
        /// BeginInvoke throws if the handle goes away in between.
        /// </summary>
        private void BeginInvokeSafe(MethodInvoker action)
        {
            try
            {
                if (IsDisposed || !IsHandleCreated) { return; }
                BeginInvoke(action);
            }
            catch
            {
                // 窗口已经关闭时回调不再崩主程序
            }
        }

        /// <summary>
        /// Only for installed copies: a registry uninstall entry must point at this executable and
        /// its install folder must be the folder running now; a portable copy is sent to the manual
        /// download instead.
        /// </summary>
        private void ApplySetup(string setupFile)
        {
            try
            {
                string installDir = FindInstallDir();
                if (installDir.Length == 0 || !SamePath(installDir, Path.GetDirectoryName(Application.ExecutablePath)))
                {
                    _openDownloadOnClose = true;
                    Fail("当前为便携版，请下载安装包更新");
                    return;
                }

                string tempDir = Path.GetDirectoryName(setupFile);
                string script = Path.Combine(tempDir, "apply-setup.ps1");
                // The script pauses two seconds, runs the setup with silent switches including one
                // that closes running applications, waits for it to finish, then starts the
                // installed executable and deletes itself.
                string body =
                    "param([string]$Setup,[string]$Target)\r\n" +
                    "Start-Sleep -Seconds 2\r\n" +
                    "$p = Start-Process -FilePath $Setup -ArgumentList '/VERYSILENT','/SUPPRESSMSGBOXES','/NORESTART','/CLOSEAPPLICATIONS' -PassThru\r\n" +
                    "$p.WaitForExit()\r\n" +
                    "Start-Sleep -Milliseconds 800\r\n" +
                    "if (Test-Path -LiteralPath $Target) { Start-Process -FilePath $Target }\r\n" +
                    "Remove-Item -LiteralPath $MyInvocation.MyCommand.Path -Force -ErrorAction SilentlyContinue\r\n";
                File.WriteAllText(script, body, new UTF8Encoding(false));

                // Built from the install folder and the running file name, the folder SamePath has
                // just matched.
                string target = Path.Combine(installDir, Path.GetFileName(Application.ExecutablePath));
                string args = "-NoProfile -ExecutionPolicy Bypass -WindowStyle Hidden -File \"" + script + "\" -Setup \"" + setupFile + "\" -Target \"" + target + "\"";
                ProcessStartInfo psi = new ProcessStartInfo("powershell.exe", args);
                psi.UseShellExecute = false;
                psi.CreateNoWindow = true;
                Process.Start(psi);

                // Called from the download completion handler on the UI thread, so controls are
                // set directly.
                _progress.Style = ProgressBarStyle.Continuous;
                _progress.Value = 100;
                _status.Text = "正在安装新版本，程序将自动重启...";
                Applied = true;
                System.Windows.Forms.Timer closeTimer = new System.Windows.Forms.Timer();
                closeTimer.Interval = 900;
                closeTimer.Tick += delegate { closeTimer.Stop(); Close(); };
                closeTimer.Start();
            }
            catch
            {
                Fail("自动更新失败，将使用当前版本");
            }
        }

        /// <summary>
        /// Searches the current user's uninstall entries for the first whose DisplayIcon contains
        /// this executable's full path and returns its InstallLocation; no match, no value or any
        /// registry error gives an empty string.
        /// </summary>
        private static string FindInstallDir()
        {
            try
            {
                using (Microsoft.Win32.RegistryKey root = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall"))
                {
                    if (root == null) { return ""; }
                    foreach (string name in root.GetSubKeyNames())
                    {
                        using (Microsoft.Win32.RegistryKey key = root.OpenSubKey(name))
                        {
                            if (key == null) { continue; }
                            object icon = key.GetValue("DisplayIcon");
                            if (icon == null) { continue; }
                            string iconText = Convert.ToString(icon);
                            if (iconText.IndexOf(Application.ExecutablePath, StringComparison.OrdinalIgnoreCase) < 0) { continue; }
                            object location = key.GetValue("InstallLocation");
                            return location == null ? "" : Convert.ToString(location);
                        }
                    }
                }
            }
            catch
            {
            }
            return "";
        }

        /// <summary>
        /// Compares case-insensitively after dropping trailing backslashes, so "C:\App\" equals
        /// "c:\app".
        /// </summary>
        private static bool SamePath(string a, string b)
        {
            string x = (a ?? "").TrimEnd('\\');
            string y = (b ?? "").TrimEnd('\\');
            return string.Equals(x, y, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The script waits up to 60 seconds for this process to exit, then tries the copy up to 20
        /// times 500 ms apart, since the executable can stay locked briefly after exit, and
        /// restarts the program.
        /// </summary>
        private void Apply(string newFile)
        {
            try
            {
                string tempDir = Path.GetDirectoryName(newFile);
                string script = Path.Combine(tempDir, "apply-update.ps1");
                string body =
                    "param([int]$WaitPid,[string]$Target,[string]$NewFile)\r\n" +
                    "$ErrorActionPreference='SilentlyContinue'\r\n" +
                    "$deadline=(Get-Date).AddSeconds(60)\r\n" +
                    "while((Get-Process -Id $WaitPid -ErrorAction SilentlyContinue) -and ((Get-Date) -lt $deadline)){Start-Sleep -Milliseconds 300}\r\n" +
                    "Start-Sleep -Milliseconds 800\r\n" +
                    "for($i=0; $i -lt 20; $i++){ try { Copy-Item -LiteralPath $NewFile -Destination $Target -Force -ErrorAction Stop; break } catch { Start-Sleep -Milliseconds 500 } }\r\n" +
                    "if (Test-Path -LiteralPath $Target) { Start-Process -FilePath $Target }\r\n" +
                    "Remove-Item -LiteralPath $MyInvocation.MyCommand.Path -Force -ErrorAction SilentlyContinue\r\n";
                File.WriteAllText(script, body, new UTF8Encoding(false));

                // Target is the running executable itself, so the downloaded file replaces it
                // under the same name.
                string args = "-NoProfile -ExecutionPolicy Bypass -WindowStyle Hidden -File \"" + script + "\" -WaitPid " + Process.GetCurrentProcess().Id + " -Target \"" + Application.ExecutablePath + "\" -NewFile \"" + newFile + "\"";
                ProcessStartInfo psi = new ProcessStartInfo("powershell.exe", args);
                psi.UseShellExecute = false;
                psi.CreateNoWindow = true;
                Process.Start(psi);

                _progress.Style = ProgressBarStyle.Continuous;
                _progress.Value = 100;
                _status.Text = "更新完成，正在重新启动...";
                Applied = true;
                System.Windows.Forms.Timer closeTimer = new System.Windows.Forms.Timer();
                closeTimer.Interval = 900;
                closeTimer.Tick += delegate { closeTimer.Stop(); Close(); };
                closeTimer.Start();
            }
            catch
            {
                Fail("自动更新失败，将使用当前版本");
            }
        }

        /// <summary>
        /// Leaves the dialog open with the button shown and starts the 3.5 second auto-close.
        /// </summary>
        private void Fail(string message)
        {
            if (IsDisposed) { return; }
            _progress.Style = ProgressBarStyle.Continuous;
            _progress.Value = 0;
            _status.Text = message;
            // _openDownloadOnClose must be set before Fail is called for this label to match what
            // closing will do.
            _close.Text = _openDownloadOnClose ? "去下载安装包" : "继续使用当前版本";
            _close.Visible = true;
            _close.Enabled = true;
            _autoClose.Start();
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Set first so the delta worker and ApplyDelta see it even if a later step throws.
            _closed = true;
            try
            {
                if (_openDownloadOnClose)
                {
                    // Opens the full package Url through the shell, normally in the default
                    // browser.
                    try { Process.Start(_info.Url); } catch { }
                }
                if (_client != null)
                {
                    // Cancels the full-package download if it is still running.
                    _client.CancelAsync();
                    _client.Dispose();
                    _client = null;
                }
            }
            catch
            {
            }
            base.OnFormClosing(e);
        }
    }

    /// <summary>
    /// One tool's entry in the version manifest, as Fetch reads it.
    /// </summary>
    internal sealed class UpdateInfo
    {
        /// <summary>
        /// Null until Fetch fills it; Fetch never returns an instance without it.
        /// </summary>
        public Version Version;
        public string Url = "";
        public string Sha256 = "";
        public string Notes = "";
        // full = 直接替换 EXE；setup = 下载安装包静默安装
        public string Type = "full";
        /// <summary>
        /// Base URL for delta files; empty means no delta.
        /// </summary>
        public string DeltaBase = "";
        public List<UpdateFile> DeltaFiles = new List<UpdateFile>();

        /// <summary>
        /// A delta is usable only with both a base URL and at least one valid file entry.
        /// </summary>
        public bool HasDelta { get { return DeltaBase.Length > 0 && DeltaFiles.Count > 0; } }

        /// <summary>
        /// Fetch lowercases Type, so any casing matches; every other value takes the replace-EXE
        /// path.
        /// </summary>
        public bool IsSetup { get { return Type == "setup"; } }
    }

    /// <summary>
    /// One file of a delta update: its path inside the install folder, hash and size.
    /// </summary>
    internal sealed class UpdateFile
    {
        /// <summary>
        /// Relative path with forward slashes, as Fetch normalizes it.
        /// </summary>
        public string Path = "";
        public string Sha256 = "";
        /// <summary>
        /// 0 when the manifest gives none; used only for progress and size text.
        /// </summary>
        public long Size;
    }
}
