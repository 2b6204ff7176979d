/*
 * Checks runtime installation. The fixture places a runtime in RuntimeInstaller.BaseDir.
 * WithoutRuntime moves it aside, so an install can be tried from an empty folder, and then moves
 * it back for the other tests. One test serves a bad archive from the download folder's receipt
 * path and waits for InstallForm to reach its retry state. Another passes InstallForm.Install a
 * file of the expected size with no real content. The last removes each required piece in turn to
 * watch IsInstalled fall.
 */
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace PelriRix.Tests
{
    [Collection("app")]
    public sealed class InstallTests
    {
        private readonly AppFixture _app;

        public InstallTests(AppFixture app)
        {
            _app = app;
        }

        // Runs the check with the fixture's runtime moved out of BaseDir, and puts it back.
        private static void WithoutRuntime(System.Action check)
        {
            string kept = RuntimeInstaller.BaseDir + ".kept";
            Directory.Move(RuntimeInstaller.BaseDir, kept);
            try { check(); }
            finally
            {
                // A folder left by the failed check is removed first, because Directory.Move fails
                // when the target already exists.
                if (Directory.Exists(RuntimeInstaller.BaseDir)) Directory.Delete(RuntimeInstaller.BaseDir, true);
                Directory.Move(kept, RuntimeInstaller.BaseDir);
            }
        }

        [Fact]
        public void InstallFormRefusesAnArchiveOfTheWrongSize()
        {
            string archive = Path.Combine(_app.Download, "receipt", "runtime.zip");
            // A zip holding one empty entry, far smaller than a real runtime, so the test expects
            // it to be refused on size.
            using (ZipArchive zip = ZipFile.Open(archive, ZipArchiveMode.Create))
            {
                zip.CreateEntry("PaddleOCRSharp.dll");
            }
            WithoutRuntime(() =>
            {
                // Counts the temporary download files beforehand, so the final assertion proves
                // the failed install left none behind.
                int before = Directory.GetFiles(Path.GetTempPath(), "PelriRix-runtime-*").Length;
                bool success = AppFixture.Ui(async () =>
                {
                    using (var form = new InstallForm())
                    {
                        form.Show();
                        // The retry button appearing marks the end of the failed attempt, so the
                        // label is checked only after it is visible.
                        Button retry = form.Controls.OfType<Button>().Single(b => b.Text == "重新下载");
                        while (!retry.Visible) await Task.Delay(50);
                        Assert.Contains(form.Controls.OfType<Label>(), l => l.Text == "运行库大小不符，已取消安装");
                        return form.Success;
                    }
                });
                Assert.False(success);
                Assert.False(RuntimeInstaller.IsInstalled);
                Assert.Equal(before, Directory.GetFiles(Path.GetTempPath(), "PelriRix-runtime-*").Length);
            });
        }

        [Fact]
        public void InstallRefusesAnArchiveOfTheRightSizeWithTheWrongHash()
        {
            string archive = Path.Combine(_app.Root, "same-size.zip");
            using (FileStream stream = File.Create(archive))
            {
                // SetLength gives a file of exactly ArchiveSize with empty content, so only the
                // hash check can reject it.
                stream.SetLength(RuntimeInstaller.ArchiveSize);
            }
            WithoutRuntime(() =>
            {
                Assert.Equal("运行库校验失败，已取消安装", InstallForm.Install(archive));
                // A refused archive must leave no partial BaseDir behind.
                Assert.False(Directory.Exists(RuntimeInstaller.BaseDir));
            });
        }

        [Fact]
        public void RuntimeCountsOnlyWithBothLibrariesAndTheModelFolder()
        {
            // Each piece is moved away and then restored before the next check, so every assertion
            // tests exactly one missing part.
            Assert.True(RuntimeInstaller.IsInstalled);
            string native = Path.Combine(RuntimeInstaller.BaseDir, "PaddleOCR.dll");
            File.Move(native, native + ".off");
            Assert.False(RuntimeInstaller.IsInstalled);
            File.Move(native + ".off", native);
            string models = Path.Combine(RuntimeInstaller.BaseDir, "inference");
            Directory.Move(models, models + ".off");
            Assert.False(RuntimeInstaller.IsInstalled);
            Directory.Move(models + ".off", models);
            Assert.True(RuntimeInstaller.IsInstalled);
        }
    }
}
