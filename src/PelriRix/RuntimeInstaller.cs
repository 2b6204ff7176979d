/*
 * Finds and activates the separately installed OCR runtime: the PaddleOCR managed and native
 * libraries plus the inference model folder. A folder counts as installed when all three items
 * exist in it. The per-user LocalAppData folder is preferred, and the executable's own folder is
 * the fallback. Prepare points native DLL search, PATH and managed assembly resolution at the
 * chosen folder, once per run and only when that folder is complete. EnsureInstalled shows the
 * install dialog when nothing is found and then prepares again.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Windows.Forms;

namespace PelriRix
{
    /// <summary>
    /// 本地识字运行库（PaddleOCR 及其原生库）的安装管理。
    ///
    /// 运行库体积很大，不放进 EXE，由安装窗口装到本机数据目录；
    /// 安装包的下载地址、校验值和大小固定在这里。
    /// </summary>
    internal static class RuntimeInstaller
    {
        /// <summary>
        /// An ArchiveUrl entry in the application's config file overrides the built-in address.
        /// </summary>
        public static readonly string ArchiveUrl = System.Configuration.ConfigurationManager.AppSettings["ArchiveUrl"] ?? "https://downloads.example/download/receipt/runtime.zip";
        public const string ArchiveSha256 = "298a223c23403703907541be1eaf3d9a56611f749e9bdabf1e0abb76a38b3d8f";
        public const long ArchiveSize = 123908371;

        /// <summary>数据目录：LocalAppData\PelriRix\runtime</summary>
        public static string BaseDir
        {
            get
            {
                return Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PelriRix"), "runtime");
            }
        }

        /// <summary>内置版是把 DLL 直接放在 EXE 目录里，这里保留兼容</summary>
        private static string LegacyDir
        {
            get { return Path.GetDirectoryName(Application.ExecutablePath); }
        }

        /// <summary>
        /// Set only once a complete folder is found, so a call made before installation leaves
        /// Prepare free to run again later.
        /// </summary>
        private static bool _prepared;
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool SetDllDirectory(string path);

        private static bool Check(string dir)
        {
            // Checks only that the files exist, not their versions or contents.
            return File.Exists(Path.Combine(dir, "PaddleOCRSharp.dll"))
                && File.Exists(Path.Combine(dir, "PaddleOCR.dll"))
                && Directory.Exists(Path.Combine(dir, "inference"));
        }

        public static string ActiveDir
        {
            get
            {
                // When neither folder is complete, BaseDir is returned as the install target and
                // IsInstalled is false.
                if (Check(BaseDir)) return BaseDir;
                if (Check(LegacyDir)) return LegacyDir;
                return BaseDir;
            }
        }

        public static bool IsInstalled
        {
            get { return Check(ActiveDir); }
        }

        /// <summary>
        /// 把运行库目录挂到 DLL 加载路径上。
        /// 必须在加载运行库之前调用：运行库本身还依赖这个目录里的其它 DLL，
        /// 所以同时设置 DLL 搜索目录、PATH 和程序集解析。
        /// </summary>
        public static void Prepare()
        {
            if (_prepared) return;
            string dir = ActiveDir;
            if (!Check(dir)) return;
            _prepared = true;
            // Failures here are ignored, and the assembly resolver below is still registered.
            try
            {
                SetDllDirectory(dir);
                string path = Environment.GetEnvironmentVariable("PATH");
                // The folder goes first so its DLLs take precedence over same-named ones elsewhere
                // on PATH.
                Environment.SetEnvironmentVariable("PATH", dir + ";" + (path ?? ""));
            }
            catch { }
            AppDomain.CurrentDomain.AssemblyResolve += delegate(object sender, ResolveEventArgs args)
            {
                try
                {
                    // Only the simple name is used, so any requested version resolves to the DLL
                    // in the folder; names with no matching file return null.
                    string name = new AssemblyName(args.Name).Name;
                    string candidate = Path.Combine(dir, name + ".dll");
                    return File.Exists(candidate) ? Assembly.LoadFrom(candidate) : null;
                }
                catch { return null; }
            };
        }

        /// <summary>未安装就弹出安装窗口；返回 true 表示可以继续识别</summary>
        public static bool EnsureInstalled(IWin32Window owner)
        {
            // Preparing first means an already installed runtime returns true without a dialog.
            Prepare();
            if (IsInstalled) return true;
            using (var form = new InstallForm())
            {
                form.ShowDialog(owner);
                // Runs again because the first call returned early while nothing was installed.
                Prepare();
                // The dialog's Success alone is not enough; the files must also be present.
                return form.Success && IsInstalled;
            }
        }
    }
}
