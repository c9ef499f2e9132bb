/*
 * Drives MainForm end to end against a local HTTP server that a Python script runs over a
 * temporary folder. It checks the status label, the files written next to the test executable,
 * version.ini and the started client. Each test points UPDATE_BASE_URL at a loopback port,
 * optionally fills the server folder through Serve, opens the form and pumps messages until the
 * startup check ends. Dispose stops the server and removes everything a test may have written, so
 * each test starts from an empty client folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// Every test uses the same client folder (the bin folder), so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ValriRex.Tests
{
    public class MainFormTests : IDisposable
    {
        private static readonly string AppDir = Path.GetDirectoryName(Application.ExecutablePath);
        /// <summary>
        /// A random name under the temp folder, so each test instance gets its own server files.
        /// </summary>
        private readonly string serverDir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        private Process server;

        public void Dispose()
        {
            if (server != null) { server.Kill(); server.WaitForExit(); }
            // Path.Combine returns serverDir unchanged because it is rooted, so this one loop
            // removes both the server folder and the client folders. data appears in both lists
            // because a test may leave it as a folder or as a file, and File.Delete on a missing
            // file does not throw.
            foreach (string p in new[] { serverDir, "downloads", "data", "system" }.Select(p => Path.Combine(AppDir, p)))
                if (Directory.Exists(p)) Directory.Delete(p, true);
            foreach (string p in new[] { "version.ini", "a.txt", "data" })
                File.Delete(Path.Combine(AppDir, p));
        }

        private static int PointAtFreePort()
        {
            // Port 0 makes the OS pick a free port. The listener is stopped so the server can bind
            // that port; until a server does, the URL points at a closed port.
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            Environment.SetEnvironmentVariable("UPDATE_BASE_URL", "http://127.0.0.1:" + port + "/update/");
            return port;
        }

        /// <summary>
        /// Writes the server's files (pairs of relative path and text) and starts the update-server
        /// stand-in on them the first time.
        /// </summary>
        private void Serve(params string[] pathsAndTexts)
        {
            // Entries are read two at a time, so an odd count would index past the end.
            for (int i = 0; i < pathsAndTexts.Length; i += 2)
            {
                string p = Path.Combine(serverDir, pathsAndTexts[i]);
                Directory.CreateDirectory(Path.GetDirectoryName(p));
                File.WriteAllText(p, pathsAndTexts[i + 1]);
            }
            // Later calls only rewrite files, since the running server serves from the same
            // folder.
            if (server != null) return;
            int port = PointAtFreePort();
            // Goes four levels up from the bin folder to reach stubs.
            string script = Path.GetFullPath(Path.Combine(AppDir, "../../../../stubs/update-server.py"));
            server = Process.Start(new ProcessStartInfo("python3", "\"" + script + "\" \"" + serverDir + "\" " + port) { UseShellExecute = false });
            // Polls up to 100 times at 100 ms, about 10 seconds, until a connection succeeds. If
            // none does, the method still returns without error.
            for (int i = 0; i < 100; i++)
            {
                try { using (new TcpClient("127.0.0.1", port)) return; }
                catch (SocketException) { Thread.Sleep(100); }
            }
        }

        private static Button Find(Form form, string text)
        {
            // Single throws unless exactly one button has this text.
            return form.Controls.OfType<Button>().Single(b => b.Text == text);
        }

        private static string Status(Form form)
        {
            // The form must hold exactly one label, the status line, or Single throws.
            return form.Controls.OfType<Label>().Single().Text;
        }

        /// <summary>
        /// Pumps the form's messages until the check has ended and 게임 시작 is enabled again. A
        /// check started by 파일 검사 has ended once the status also differs from before.
        /// </summary>
        private static void WaitForCheck(Form form, string before = null)
        {
            Button start = Find(form, "게임 시작");
            // Runs at most 600 rounds of 50 ms, about 30 seconds. DoEvents lets the form process
            // pending messages so its button and status can change while this thread waits.
            for (int i = 0; i < 600 && (!start.Enabled || Status(form) == before); i++) { Application.DoEvents(); Thread.Sleep(50); }
            Assert.True(start.Enabled);
        }

        private static MainForm Open()
        {
            MainForm form = new MainForm();
            form.Show();
            WaitForCheck(form);
            return form;
        }

        private static void WriteLocalVersion(string version)
        {
            // Encoding.Unicode is UTF-16, matching how the assertions read version.ini back.
            File.WriteAllText(Path.Combine(AppDir, "version.ini"), version, Encoding.Unicode);
        }

        [Fact]
        public void Failure_ReportsAndLeavesVersionIni()
        {
            // Nothing listens on this port, so the check cannot connect and must not create
            // version.ini.
            PointAtFreePort();
            using (MainForm form = Open())
                Assert.StartsWith("업데이트 확인 실패:", Status(form));
            Assert.False(File.Exists(Path.Combine(AppDir, "version.ini")));

            WriteLocalVersion("1");
            // The served version is not a number, and the existing version.ini must survive the
            // failure.
            Serve("version.txt", "abc");
            using (MainForm form = Open())
                Assert.StartsWith("업데이트 확인 실패:", Status(form));
            Assert.Equal("1", File.ReadAllText(Path.Combine(AppDir, "version.ini"), Encoding.Unicode));

            // A file named data where the folder goes makes data/b.txt fail: it still shows after
            // the next file, and version.ini stays.
            File.WriteAllText(Path.Combine(AppDir, "data"), "");
            Serve("version.txt", "2", "data/b.txt", "second", "system/c.txt", "third");
            using (MainForm form = Open())
                Assert.StartsWith("실패: data", Status(form));
            Assert.Equal("1", File.ReadAllText(Path.Combine(AppDir, "version.ini"), Encoding.Unicode));
        }

        [Fact]
        public void Update_ThenRepairDownloadsOnlyChangedFile()
        {
            // With no local version.ini, both served files are downloaded, which gives the count
            // of 2 in the status.
            Serve("version.txt", "2", "a.txt", "first", "data/b.txt", "second");
            using (MainForm form = Open())
            {
                Assert.Equal("최신 상태입니다. (갱신 2개)", Status(form));
                Assert.Equal("first", File.ReadAllText(Path.Combine(AppDir, "a.txt")));
                Assert.Equal("second", File.ReadAllText(Path.Combine(AppDir, "data", "b.txt")));
                Assert.Equal("2", File.ReadAllText(Path.Combine(AppDir, "version.ini"), Encoding.Unicode));

                // 파일 검사 at the same version repairs the broken file and leaves the other alone.
                DateTime before = File.GetLastWriteTimeUtc(Path.Combine(AppDir, "data", "b.txt"));
                // Only a.txt now differs from the server, so the repair counts 1 and must leave
                // the write time of b.txt unchanged.
                File.WriteAllText(Path.Combine(AppDir, "a.txt"), "broken");
                Find(form, "파일 검사").PerformClick();
                // The check runs on a pool thread, so the click returns before the status changes.
                Assert.Equal("최신 상태입니다. (갱신 2개)", Status(form));
                WaitForCheck(form, "최신 상태입니다. (갱신 2개)");
                Assert.Equal("최신 상태입니다. (갱신 1개)", Status(form));
                Assert.Equal("first", File.ReadAllText(Path.Combine(AppDir, "a.txt")));
                Assert.Equal(before, File.GetLastWriteTimeUtc(Path.Combine(AppDir, "data", "b.txt")));
                Assert.Equal("2", File.ReadAllText(Path.Combine(AppDir, "version.ini"), Encoding.Unicode));
            }
        }

        [Fact]
        public void UpToDate_DownloadsNothing()
        {
            // The local and server versions match, so a.txt must not be fetched.
            WriteLocalVersion("2");
            Serve("version.txt", "2", "a.txt", "first");
            using (MainForm form = Open())
                Assert.Equal("최신 상태입니다.", Status(form));
            Assert.False(File.Exists(Path.Combine(AppDir, "a.txt")));
        }

        [Fact]
        public void StartGame_StartsClientAndCloses()
        {
            Directory.CreateDirectory(Path.Combine(AppDir, "system"));
            File.Copy(Path.Combine(AppDir, "l2.exe"), Path.Combine(AppDir, "system", "l2.exe"));
            // With no server the check fails quickly and re-enables 게임 시작.
            PointAtFreePort();
            MainForm form = Open();
            Find(form, "게임 시작").PerformClick();
            Assert.True(form.IsDisposed);

            string log = Path.Combine(AppDir, "system", "l2.log");
            for (int i = 0; i < 300 && !File.Exists(log); i++) Thread.Sleep(100);
            // Short pause after the log appears so that its writer can finish before it is read.
            Thread.Sleep(200);
            Assert.Equal("args: IP=l2.game-server.example\ncwd: " + Path.Combine(AppDir, "system") + "\n", File.ReadAllText(log));
        }
    }
}
