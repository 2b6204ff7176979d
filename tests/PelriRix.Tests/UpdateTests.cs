using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using FenvaNix;
using Xunit;

namespace PelriRix.Tests
{
    [Collection("app")]
    public sealed class UpdateTests
    {
        private readonly AppFixture _app;

        public UpdateTests(AppFixture app)
        {
            _app = app;
        }

        /// <summary>
        /// Lowercase hex SHA-256: 32 bytes give the 64 characters the manifest entries carry.
        /// </summary>
        private static string Sha(byte[] data)
        {
            using (SHA256 sha = SHA256.Create())
            {
                return string.Concat(sha.ComputeHash(data).Select(b => b.ToString("x2")));
            }
        }

        private void Manifest(string tool)
        {
            // null writes "{}", a manifest with no quiz entry at all.
            File.WriteAllText(Path.Combine(_app.Download, "version.json"), tool == null ? "{}" : "{\"quiz\":" + tool + "}");
        }

        private string Package()
        {
            byte[] package = Encoding.UTF8.GetBytes("PelriRix build 99");
            File.WriteAllBytes(Path.Combine(_app.Download, "PelriRix-99.exe"), package);
            // Returns the members without braces, so callers can wrap them and append delta
            // fields.
            return "\"version\":\"99.0\",\"url\":\"" + _app.Url("/download/PelriRix-99.exe") + "\",\"sha256\":\"" + Sha(package) + "\"";
        }

        // A copy of the program with the stand-in config pointed at the tests' server, started
        // the way a user starts it, with folders of its own.
        private Process StartProgram(string dir)
        {
            File.Copy(Path.Combine(_app.Output, "PelriRix.exe"), Path.Combine(dir, "PelriRix.exe"));
            File.Copy(Path.Combine(_app.Output, "libwinstub.so"), Path.Combine(dir, "libwinstub.so"));
            string config = File.ReadAllText(Path.Combine(_app.Output, "PelriRix.exe.config"));
            // Every "18931" in the config text becomes the fixture port 18932, so the copy talks
            // to this server.
            File.WriteAllText(Path.Combine(dir, "PelriRix.exe.config"), config.Replace("18931", AppFixture.Port.ToString()));
            // UseShellExecute must be false for the EnvironmentVariables below to reach the child
            // process.
            var psi = new ProcessStartInfo("mono", "PelriRix.exe") { WorkingDirectory = dir, UseShellExecute = false };
            // Separate XDG folders keep the child away from the tests' config; its diagnostics.log
            // lands under dir/config, as the first test reads.
            psi.EnvironmentVariables["XDG_CONFIG_HOME"] = Path.Combine(dir, "config");
            psi.EnvironmentVariables["XDG_DATA_HOME"] = Path.Combine(dir, "data");
            return Process.Start(psi);
        }

        private string NewApp()
        {
            string dir = Path.Combine(_app.Root, "app-" + Guid.NewGuid().ToString("N"));
            // The data folder exists up front so delta tests can seed local files before starting
            // the program.
            Directory.CreateDirectory(Path.Combine(dir, "data"));
            return dir;
        }

        private string LastApplyStep()
        {
            string log = File.ReadAllText(_app.PowerShellLog);
            // Everything from the last "==== " marker to the end is the newest call; LastIndexOf
            // gives -1 on a log without a marker, and Substring then throws.
            return log.Substring(log.LastIndexOf("==== ", StringComparison.Ordinal));
        }

        [Fact]
        public void NewerFullPackageIsVerifiedAppliedAndTheProgramEnds()
        {
            // Version 99.0 is newer than the program's 1.0.0, so the program should download,
            // verify, hand over to the apply script and exit within 60 s.
            Manifest("{" + Package() + "}");
            string dir = NewApp();
            using (Process program = StartProgram(dir))
            {
                Assert.True(program.WaitForExit(60000));
            }
            Assert.Contains("软件启动 v1.0.0（PelriRix.exe）", File.ReadAllText(Path.Combine(dir, "config", "PelriRixHelper", "diagnostics.log")));
            string step = LastApplyStep();
            Assert.Contains("apply-update.ps1", step);
            Assert.Contains("-Target " + Path.Combine(dir, "PelriRix.exe"), step);
            string[] words = step.Split(' ', '\n');
            // The word after -NewFile is the downloaded file's path; its hash must match the bytes
            // Package wrote.
            string downloaded = words[Array.IndexOf(words, "-NewFile") + 1];
            Assert.Equal(Sha(Encoding.UTF8.GetBytes("PelriRix build 99")), Sha(File.ReadAllBytes(downloaded)));
        }

        [Fact]
        public void FetchTellsMissingFromBrokenAndKeepsOnlyGoodDeltaEntries()
        {
            bool notPublished;
            // No quiz entry counts as not published, unreadable JSON does not, and an entry with a
            // short hash and a bare url is rejected without being called unpublished.
            Manifest(null);
            Assert.Null(UpdateService.Check("quiz", out notPublished));
            Assert.True(notPublished);
            File.WriteAllText(Path.Combine(_app.Download, "version.json"), "{ not json");
            Assert.Null(UpdateService.Check("quiz", out notPublished));
            Assert.False(notPublished);
            Manifest("{\"version\":\"99.0\",\"url\":\"x\",\"sha256\":\"abc\"}");
            Assert.Null(UpdateService.Check("quiz", out notPublished));
            Assert.False(notPublished);

            // Of the four delta entries, only the first is valid; the others have an empty path, a
            // three-character hash, or no object at all.
            string good = new string('A', 64);
            Manifest("{" + Package() + ",\"deltaBase\":\"d\",\"deltaFiles\":[{\"path\":\"lib\\\\a.dll\",\"sha256\":\"" + good + "\",\"size\":12},"
                + "{\"path\":\"\",\"sha256\":\"" + good + "\"},{\"path\":\"b.dll\",\"sha256\":\"abc\"},\"c.dll\"]}");
            UpdateInfo info = UpdateService.Check("quiz", out notPublished);
            // "99.0" must come back as 99.0.0: new Version(99, 0) has build -1 and would not equal
            // this.
            Assert.Equal(new Version(99, 0, 0), info.Version);
            Assert.False(info.IsSetup);
            Assert.True(info.HasDelta);
            UpdateFile file = info.DeltaFiles.Single();
            // The backslash in "lib\\a.dll" becomes "/", and the upper-case hash is lowered.
            Assert.Equal("lib/a.dll", file.Path);
            Assert.Equal(new string('a', 64), file.Sha256);
            Assert.Equal(12, file.Size);
        }

        [Fact]
        public void DeltaFetchesOnlyMissingOrChangedFilesAndRefusesAPathOutside()
        {
            string dir = NewApp();
            File.WriteAllText(Path.Combine(dir, "data", "same.txt"), "same");
            File.WriteAllText(Path.Combine(dir, "data", "changed.txt"), "old");
            string served = Path.Combine(_app.Download, "delta", "data");
            Directory.CreateDirectory(served);
            string entries = "";
            // same.txt matches the local copy, changed.txt differs from "old", and new.txt is
            // missing locally; the size is the character count, which equals the byte count for
            // these ASCII strings.
            foreach (var pair in new[] { new[] { "same.txt", "same" }, new[] { "changed.txt", "new" }, new[] { "new.txt", "added" } })
            {
                File.WriteAllText(Path.Combine(served, pair[0]), pair[1]);
                entries += (entries.Length > 0 ? "," : "") + "{\"path\":\"data/" + pair[0] + "\",\"sha256\":\"" + Sha(Encoding.UTF8.GetBytes(pair[1])) + "\",\"size\":" + pair[1].Length + "}";
            }
            // deltaBase points at /download/delta, so "data/x" entries are served from
            // Download/delta/data/x.
            Manifest("{" + Package() + ",\"deltaBase\":\"" + _app.Url("/download/delta") + "\",\"deltaFiles\":[" + entries + "]}");
            using (Process program = StartProgram(dir))
            {
                Assert.True(program.WaitForExit(60000));
            }
            string step = LastApplyStep();
            Assert.Contains("apply-delta.ps1", step);
            Assert.Contains("/data/changed.txt", step);
            Assert.Contains("/data/new.txt", step);
            Assert.DoesNotContain("same.txt", step);
            // The server never saw a request for same.txt, so unchanged files must be matched
            // locally before any download.
            Assert.DoesNotContain(_app.Server.Requests.ToArray(), r => r.Contains("same.txt"));

            // A path that climbs out of the program folder; the test expects it to be refused and
            // never fetched.
            Manifest("{" + Package() + ",\"deltaBase\":\"" + _app.Url("/download/delta") + "\",\"deltaFiles\":[{\"path\":\"../outside.txt\",\"sha256\":\"" + new string('a', 64) + "\"}]}");
            // Later checks skip the requests made before this run.
            int seen = _app.Server.Requests.Count;
            using (Process program = StartProgram(NewApp()))
            {
                // The update fails and the program goes on to the login window.
                for (int i = 0; i < 600 && !_app.Server.Requests.Skip(seen).Any(r => r.StartsWith("POST /api/login/qrcode")); i++) Thread.Sleep(100);
                // HasExited is read before Kill, so the assertion reflects whether the program
                // ended on its own.
                bool exited = program.HasExited;
                program.Kill();
                Assert.False(exited);
            }
            Assert.Contains(_app.Server.Requests.Skip(seen), r => r.StartsWith("POST /api/login/qrcode"));
            Assert.DoesNotContain(_app.Server.Requests.Skip(seen), r => r.Contains("outside.txt"));
        }

        [Fact]
        public void ClosingTheDialogDuringADeltaDownloadStartsNoApplyScript()
        {
            byte[] body = Encoding.UTF8.GetBytes("late");
            string name = "late-" + Guid.NewGuid().ToString("N") + ".txt";
            // Port 0 lets the system pick a free port; a raw listener lets the test decide when,
            // or whether, the response arrives.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var info = new UpdateInfo { Version = new Version(99, 0, 0), Url = "x", DeltaBase = "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port };
            info.DeltaFiles.Add(new UpdateFile { Path = "data/" + name, Sha256 = Sha(body), Size = body.Length });
            // Accepting starts before the form opens, so the form's first request is caught.
            Task<TcpClient> request = listener.AcceptTcpClientAsync();
            using (var form = new UpdateForm(info))
            {
                // The user closes the dialog while the file is still on its way.
                var timer = new System.Windows.Forms.Timer { Interval = 50 };
                // Closes the dialog once the request has arrived but before any response, that is,
                // mid-download.
                timer.Tick += delegate { if (request.IsCompleted) { timer.Stop(); form.Close(); } };
                timer.Start();
                form.ShowDialog();
                Assert.False(form.Applied);
            }
            using (TcpClient client = request.Result)
            using (NetworkStream stream = client.GetStream())
            {
                // The valid response is sent only after the dialog has closed, so a download that
                // carried on anyway would complete and could reach the apply step.
                stream.Read(new byte[4096], 0, 4096);
                byte[] head = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Length: " + body.Length + "\r\nConnection: close\r\n\r\n");
                stream.Write(head, 0, head.Length);
                stream.Write(body, 0, body.Length);
            }
            listener.Stop();
            // The unique file name keeps apply calls from other tests out of the match; the wait
            // lasts up to 5 s (50 × 100 ms).
            Func<bool> applied = () => File.Exists(_app.PowerShellLog) && File.ReadAllText(_app.PowerShellLog).Contains(name);
            for (int i = 0; i < 50 && !applied(); i++) Thread.Sleep(100);
            Assert.False(applied());
        }
    }
}
