using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using PelriRix;
using StandIn;
using Xunit;

namespace PelriRix.Tests
{
    [CollectionDefinition("app")]
    public sealed class AppCollection : ICollectionFixture<AppFixture>
    {
    }

    /// <summary>
    /// One stand-in server for the tests, a config and data folder of their own, the
    /// powershell.exe stand-in on the PATH and a recognition runtime in BaseDir.
    /// </summary>
    public sealed class AppFixture : IDisposable
    {
        public const int Port = 18932;
        public readonly string Root = Path.Combine(Path.GetTempPath(), "pelririx-tests-" + Guid.NewGuid().ToString("N"));
        public readonly string Download;
        public readonly string PowerShellLog;
        public readonly string Output = AppDomain.CurrentDomain.BaseDirectory;
        public StandInServer Server;

        public AppFixture()
        {
            // Set before any of the program's types reads its folders.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Root, "config"));
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "data"));
            PowerShellLog = Path.Combine(Root, "powershell.log");
            Environment.SetEnvironmentVariable("POWERSHELL_STANDIN_LOG", PowerShellLog);
            string stubs = Output;
            while (!File.Exists(Path.Combine(stubs, "stubs", "powershell.exe"))) stubs = Path.GetDirectoryName(stubs);
            Environment.SetEnvironmentVariable("PATH", Path.Combine(stubs, "stubs") + ":" + Environment.GetEnvironmentVariable("PATH"));
            Download = Path.Combine(Root, "download");
            Directory.CreateDirectory(Path.Combine(Download, "receipt"));
            StartServer();

            string runtime = RuntimeInstaller.BaseDir;
            Directory.CreateDirectory(Path.Combine(runtime, "inference"));
            File.Copy(Path.Combine(Output, "PaddleOCRSharp.dll"), Path.Combine(runtime, "PaddleOCRSharp.dll"));
            File.WriteAllText(Path.Combine(runtime, "PaddleOCR.dll"), "placeholder");
            File.Copy(Path.Combine(Output, "inference", "chi_sim.traineddata"), Path.Combine(runtime, "inference", "chi_sim.traineddata"));
        }

        public void StartServer()
        {
            Server = new StandInServer(Port, Download, Path.Combine(Root, "feedback.log"), 5);
            Server.Start();
        }

        public string Url(string path)
        {
            return "http://127.0.0.1:" + Port + path;
        }

        /// <summary>Plays the phone: confirms the newest login code issued after the one given.</summary>
        public string Confirm(string after, string nickname, string phone)
        {
            for (int i = 0; i < 200 && (Server.LastUuid == null || Server.LastUuid == after); i++) Thread.Sleep(50);
            using (var client = new WebClient())
            {
                client.Encoding = System.Text.Encoding.UTF8;
                return client.UploadString(Url("/phone/confirm?uuid=" + Server.LastUuid + "&nickname=" + Uri.EscapeDataString(nickname) + "&phone=" + phone), "");
            }
        }

        /// <summary>Logs in through the API as LoginForm does and returns the token.</summary>
        public string Login(string phone)
        {
            var qr = ApiClient.CreateQrCode();
            Confirm(null, "测试", phone);
            return JsonUtil.GetString(ApiClient.PollQrCode(JsonUtil.GetString(qr.Data, "uuid")).Data, "token");
        }

        /// <summary>Runs the UI work on this thread with a WinForms context, pumping until it ends.</summary>
        public static T Ui<T>(Func<Task<T>> work)
        {
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            Task<T> task = work();
            var watch = Stopwatch.StartNew();
            while (!task.IsCompleted && watch.Elapsed < TimeSpan.FromSeconds(60)) { Application.DoEvents(); Thread.Sleep(5); }
            return task.Result;
        }

        /// <summary>Closes the next form of this title that opens (a message box or a dialog).</summary>
        public static void CloseWhenShown(string title)
        {
            var timer = new System.Windows.Forms.Timer { Interval = 100 };
            timer.Tick += delegate
            {
                foreach (Form form in Application.OpenForms)
                {
                    if (form.Text != title) continue;
                    timer.Stop();
                    form.Close();
                    return;
                }
            };
            timer.Start();
        }

        public void Dispose()
        {
            Server.Stop();
            try { Directory.Delete(Root, true); } catch { }
        }
    }
}
