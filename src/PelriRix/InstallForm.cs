/*
 * Downloads the runtime archive to a fresh temporary file while showing progress. On a worker
 * thread it then checks the file's exact size and SHA-256 against RuntimeInstaller's expected
 * values, and unpacks it into RuntimeInstaller.BaseDir through a staging folder. Each failure
 * shows its reason along with a retry button that starts the whole download again, and the
 * temporary file is deleted on every way out. On success the dialog sets DialogResult.OK and
 * closes; closing it early cancels a running download.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using FenvaNix;

namespace PelriRix
{
    // 识字运行库安装窗口：下载 → 校验大小和 SHA-256 → 解压到数据目录
    internal sealed class InstallForm : GoldForm
    {
        /// <summary>Set only once the runtime has been unpacked into BaseDir.</summary>
        public bool Success;
        private readonly Label _status;
        private readonly ProgressBar _progress;
        private readonly Button _retry;
        /// <summary>
        /// Replaced by a new client on every start or retry, and _temp gets a new path at the same
        /// time.
        /// </summary>
        private WebClient _client;
        private string _temp;

        public InstallForm()
        {
            Text = "安装识字运行库";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            AutoScaleMode = AutoScaleMode.None;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(420, 170);
            Font = Theme.FontBase;

            var title = Theme.MakeLabel("首次使用需要安装识字运行库", new Font("微软雅黑", 13f, FontStyle.Bold), Theme.Text);
            title.Location = new Point(24, 20);
            Controls.Add(title);

            _progress = new ProgressBar();
            _progress.SetBounds(26, 64, 368, 8);
            Controls.Add(_progress);

            _status = Theme.MakeLabel("正在连接下载服务器...", Theme.FontBase, Theme.Orange);
            _status.AutoSize = false;
            _status.SetBounds(26, 84, 368, 22);
            Controls.Add(_status);

            _retry = Theme.MakeButton("重新下载", Theme.Orange, Color.FromArgb(20, 18, 14));
            _retry.SetBounds(114, 120, 136, 32);
            _retry.Visible = false;
            _retry.Click += (s, e) => StartDownload();
            Controls.Add(_retry);

            var close = Theme.MakeButton("关闭", Theme.Gray, Theme.Text);
            close.SetBounds(258, 120, 136, 32);
            close.Click += (s, e) => Close();
            Controls.Add(close);

            Shown += (s, e) => StartDownload();
        }

        private void StartDownload()
        {
            _retry.Visible = false;
            _progress.Value = 0;
            _status.Text = "正在下载识字运行库...";
            // A random name for each attempt means a retry never writes into a file left behind by
            // an earlier one.
            _temp = Path.Combine(Path.GetTempPath(), "PelriRix-runtime-" + Guid.NewGuid().ToString("N") + ".zip");
            _client = new WebClient();
            _client.Headers["User-Agent"] = "PelriRix-Installer";
            _client.DownloadProgressChanged += (s, e) =>
            {
                // Progress events can still arrive after the form is gone, and touching its
                // controls then would throw.
                if (IsDisposed) return;
                // Clamped to the bar's 0–100 range. The size is shown in mebibytes, so 5,242,880
                // bytes received reads 5.0 MB.
                _progress.Value = Math.Max(0, Math.Min(100, e.ProgressPercentage));
                _status.Text = "正在下载识字运行库 " + _progress.Value + "%（" + (e.BytesReceived / 1048576.0).ToString("0.0") + " MB）";
            };
            _client.DownloadFileCompleted += async (s, e) => await Downloaded(e);
            try
            {
                _client.DownloadFileAsync(new Uri(RuntimeInstaller.ArchiveUrl), _temp);
            }
            catch (Exception ex)
            {
                Diagnostics.Write("运行库下载启动失败：" + ex.Message);
                // DownloadFileAsync can throw before any transfer starts, and then no completion
                // event follows, so the failure is shown here instead.
                Finish("下载失败，请检查网络后重试");
            }
        }

        private async Task Downloaded(AsyncCompletedEventArgs e)
        {
            // A cancel comes from OnFormClosing, so only the partial file is removed and no
            // controls are touched.
            if (IsDisposed || e.Cancelled) { DeleteTemp(); return; }
            if (e.Error != null)
            {
                Diagnostics.Write("运行库下载失败：" + e.Error.Message);
                Finish("下载失败，请检查网络后重试");
                return;
            }
            _status.Text = "正在校验并安装...";
            // The path is copied to a local so the worker thread reads a fixed value rather than
            // the field.
            string temp = _temp;
            string error = await Task.Run(() => Install(temp));
            // The window may have closed while Install ran off the UI thread. Install has still
            // finished, so only the temporary file is left to clear.
            if (IsDisposed) { DeleteTemp(); return; }
            Finish(error);
            if (error == null)
            {
                Success = true;
                DialogResult = DialogResult.OK;
                Close();
            }
        }

        /// <summary>校验安装包并解压到 BaseDir；成功返回 null，否则返回原因，BaseDir 不留半成品</summary>
        internal static string Install(string archive)
        {
            // The size is checked first because it is cheap and rules out a truncated download
            // before the whole file is hashed.
            long size = new FileInfo(archive).Length;
            if (size != RuntimeInstaller.ArchiveSize)
            {
                Diagnostics.Write("运行库大小不符：" + size + "，应为 " + RuntimeInstaller.ArchiveSize);
                return "运行库大小不符，已取消安装";
            }
            string hash;
            using (SHA256 sha = SHA256.Create())
            using (FileStream stream = File.OpenRead(archive))
            {
                var sb = new StringBuilder();
                // Produces lowercase hex, two digits per byte. The expected value must therefore
                // be lowercase for the ordinal comparison below to match.
                foreach (byte b in sha.ComputeHash(stream)) { sb.Append(b.ToString("x2")); }
                hash = sb.ToString();
            }
            if (hash != RuntimeInstaller.ArchiveSha256)
            {
                Diagnostics.Write("运行库校验失败：" + hash);
                return "运行库校验失败，已取消安装";
            }
            // Unpacked beside BaseDir first, then moved into place whole.
            string staging = RuntimeInstaller.BaseDir + ".new";
            try
            {
                // A staging folder left by an earlier run is removed first, since
                // ExtractToDirectory fails when a file it would write already exists.
                if (Directory.Exists(staging)) Directory.Delete(staging, true);
                ZipFile.ExtractToDirectory(archive, staging);
                if (Directory.Exists(RuntimeInstaller.BaseDir)) Directory.Delete(RuntimeInstaller.BaseDir, true);
                Directory.Move(staging, RuntimeInstaller.BaseDir);
                Diagnostics.Write("运行库已安装到 " + RuntimeInstaller.BaseDir);
                return null;
            }
            catch (Exception ex)
            {
                Diagnostics.Write("运行库解压失败：" + ex.GetType().Name + " " + ex.Message);
                // Cleanup errors are ignored so that the returned reason, not a second exception,
                // reaches the caller.
                try { if (Directory.Exists(staging)) Directory.Delete(staging, true); } catch { }
                return "运行库解压失败，请重试";
            }
        }

        private void Finish(string error)
        {
            DeleteTemp();
            // On success the dialog is about to close, so the progress bar and status are left as
            // they are.
            if (error == null) return;
            _progress.Value = 0;
            _status.Text = error;
            _retry.Visible = true;
        }

        private void DeleteTemp()
        {
            try { if (_temp != null && File.Exists(_temp)) File.Delete(_temp); } catch { }
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // The completion event then reports Cancelled, and Downloaded deletes the partial
            // file.
            if (_client != null && _client.IsBusy) _client.CancelAsync();
            base.OnFormClosing(e);
        }
    }
}
