/*
 * A WinForms launcher window that compares a version number stored in version.ini beside the
 * executable with one fetched from the update server. When the server version is newer, or the
 * repair button is pressed, it walks a hash list and re-downloads as a zip any client file whose
 * SHA-256 differs, unpacking it over the client folder. RunUpdate runs on a pool thread and
 * reaches the controls only through SetStatus, SetBar and SetStartEnabled. The start button stays
 * disabled while a run is in progress and is re-enabled however the run ends. Pressing it launches
 * system\l2.exe and closes the form.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Windows.Forms;
using System.Text;
using System.Drawing;

namespace ValriRex
{
    public class MainForm : Form
    {
        /// <summary>
        /// Read once per form; the environment variable overrides the built-in URL. It needs a
        /// trailing slash, because names are appended by plain concatenation and the zip URL is
        /// resolved relative to it, which would otherwise replace the last path segment.
        /// </summary>
        private readonly string BASE_URL = Environment.GetEnvironmentVariable("UPDATE_BASE_URL") ?? "https://dl.game-server.example/update/";
        private const string DOWNLOAD_DIR = "downloads";
        private const int LOCAL_VERSION_DEFAULT = 0;

        private Label lblStatus;
        private ProgressBar bar;
        private Button btnStart;
        private Button btnRepair;

        /// <summary>
        /// Filled from version.txt by RunUpdate and written to version.ini only after a run in
        /// which no file failed.
        /// </summary>
        private int webVersion = 0;
        /// <summary>
        /// Stops a second run from starting, for example when the repair button is pressed during
        /// the load-time check; RunUpdate's finally block clears it.
        /// </summary>
        private bool updating = false;

        public MainForm()
        {
            this.Text = "QUATALOR SERVER";
            this.ClientSize = new Size(460, 180);
            this.FormBorderStyle = FormBorderStyle.FixedSingle;
            this.MaximizeBox = false;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.BackColor = Color.FromArgb(28, 30, 34);
            this.ForeColor = Color.White;

            lblStatus = new Label();
            lblStatus.SetBounds(20, 30, 420, 45);
            lblStatus.ForeColor = Color.White;
            lblStatus.Text = "업데이트 확인 중...";
            this.Controls.Add(lblStatus);

            bar = new ProgressBar();
            bar.SetBounds(20, 80, 420, 20);
            this.Controls.Add(bar);

            btnStart = new Button();
            btnStart.Text = "게임 시작";
            btnStart.SetBounds(240, 120, 200, 38);
            // Stays disabled until the first check ends, whether it succeeds or fails.
            btnStart.Enabled = false;
            btnStart.Click += delegate { StartGame(); };
            this.Controls.Add(btnStart);

            btnRepair = new Button();
            btnRepair.Text = "파일 검사";
            btnRepair.SetBounds(20, 120, 200, 38);
            btnRepair.Click += delegate { System.Threading.ThreadPool.QueueUserWorkItem(delegate { RunUpdate(true); }); };
            this.Controls.Add(btnRepair);

            // The check runs on a pool thread, here and for 파일 검사, so the form stays responsive.
            // For this reason every UI update goes through the Set* helpers.
            this.Load += delegate { System.Threading.ThreadPool.QueueUserWorkItem(delegate { RunUpdate(); }); };
        }

        /// <summary>
        /// This is the folder of the running executable, not the working directory. version.ini,
        /// the download folder and every client path are resolved against it.
        /// </summary>
        private string AppDir
        {
            get { return Path.GetDirectoryName(Application.ExecutablePath); }
        }

        /// <summary>
        /// Streams the whole file through SHA-256 and returns 64 lowercase hex characters, matching
        /// the lowercased hash taken from filelist.txt. It throws if the file cannot be opened, and
        /// RunUpdate treats that as a mismatch.
        /// </summary>
        private static string Sha256(string path)
        {
            using (SHA256 sha = SHA256.Create())
            using (FileStream fs = File.OpenRead(path))
            {
                byte[] hash = sha.ComputeHash(fs);
                StringBuilder sb = new StringBuilder();
                foreach (byte b in hash) sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }

        private static bool IsInsideFolder(string baseDir, string path)
        {
            try
            {
                // GetFullPath resolves ".." first, so "..\x" lands outside the root. The appended
                // separator keeps a sibling such as "C:\Game2" from matching the root "C:\Game".
                string root = Path.GetFullPath(baseDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
                string full = Path.GetFullPath(path);
                return full.StartsWith(root, StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                // A path that GetFullPath rejects counts as outside.
                return false;
            }
        }

        /// <summary>
        /// A missing file, an unreadable file or non-integer text all yield 0, so any positive
        /// server version triggers a full check.
        /// </summary>
        private int ReadLocalVersion()
        {
            string p = Path.Combine(AppDir, "version.ini");
            if (!File.Exists(p))
                return LOCAL_VERSION_DEFAULT;
            try
            {
                string txt = File.ReadAllText(p, Encoding.Unicode).Trim();
                int v;
                return int.TryParse(txt, out v) ? v : LOCAL_VERSION_DEFAULT;
            }
            catch
            {
                return LOCAL_VERSION_DEFAULT;
            }
        }

        private void SetStatus(string text)
        {
            if (lblStatus.InvokeRequired)
                lblStatus.BeginInvoke(new Action(() => SetStatus(text)));
            else
                lblStatus.Text = text;
        }

        private void SetBar(int value, int max)
        {
            if (bar.InvokeRequired)
                bar.BeginInvoke(new Action(() => SetBar(value, max)));
            else
            {
                // Keeps Maximum at least 1 and clamps Value, so SetBar(3, 0) gives Maximum 1 and
                // Value 1 instead of throwing.
                bar.Maximum = Math.Max(max, 1);
                bar.Value = Math.Min(value, bar.Maximum);
            }
        }

        private void SetStartEnabled(bool enabled)
        {
            if (btnStart.InvokeRequired)
                btnStart.BeginInvoke(new Action(() => SetStartEnabled(enabled)));
            else
                btnStart.Enabled = enabled;
        }

        /// <summary>
        /// Each call uses a fresh WebClient. Network and HTTP errors propagate to RunUpdate's outer
        /// catch, which ends the run.
        /// </summary>
        private string DownloadText(string url)
        {
            using (WebClient wc = new WebClient())
            {
                wc.Headers.Add("User-Agent", "ValriRex/1.0");
                return wc.DownloadString(url);
            }
        }

        private void RunUpdate(bool repair = false)
        {
            if (updating) return;
            updating = true;
            SetStartEnabled(false);
            try
            {
                int local = ReadLocalVersion();
                string verTxt = DownloadText(BASE_URL + "version.txt").Trim();
                // Non-numeric text throws here; the outer catch reports it and leaves version.ini
                // unchanged.
                webVersion = int.Parse(verTxt);

                // 파일 검사 checks every file even when the local version is already current.
                if (repair || local < webVersion)
                {
                    SetStatus("업데이트 파일 확인 중...");
                    // CRLF, CR and LF lists split alike. Blank lines are dropped so they do not
                    // inflate total.
                    string list = DownloadText(BASE_URL + "filelist.txt").Replace("\r\n", "\n").Replace('\r', '\n');
                    List<string> lines = new List<string>();
                    foreach (string l in list.Split('\n')) if (l.Trim().Length > 0) lines.Add(l);

                    int total = lines.Count;
                    int done = 0, updated = 0;
                    string failure = null;
                    string tmpRoot = Path.Combine(AppDir, DOWNLOAD_DIR);
                    // Wiped first so leftovers from an interrupted run are not mixed in.
                    if (Directory.Exists(tmpRoot)) Directory.Delete(tmpRoot, true);
                    Directory.CreateDirectory(tmpRoot);

                    foreach (string f in lines)
                    {
                        string[] part = f.Split('\t');
                        // Malformed lines still count as done so the bar can reach total.
                        if (part.Length < 2) { done++; continue; }
                        // Each line is hash TAB path. For example, "ab12…\tsystem/l2.exe" gives
                        // the lowercase hash and rel "system\l2.exe".
                        string wantHash = part[0].Trim().ToLower();
                        string rel = part[1].Trim().Replace('/', '\\');
                        string localFile = Path.Combine(AppDir, rel);
                        // An entry that resolves outside AppDir is skipped and still counted.
                        if (!IsInsideFolder(AppDir, localFile)) { done++; continue; }

                        bool need = true;
                        if (File.Exists(localFile))
                        {
                            try { need = Sha256(localFile) != wantHash; }
                            catch { need = true; }
                        }

                        if (need)
                        {
                            // For rel "system\l2.exe" this yields BASE_URL followed by
                            // "zips/system/l2.exe.zip", with characters such as spaces escaped by
                            // Uri.
                            string zipUrl = new Uri(new Uri(BASE_URL), "zips/" + rel.Replace('\\', '/') + ".zip").AbsoluteUri;
                            string tmpFile = Path.Combine(tmpRoot, Path.GetFileName(rel) + ".tmp");
                            SetStatus("다운로드: " + rel);
                            try
                            {
                                using (WebClient wc = new WebClient())
                                {
                                    wc.Headers.Add("User-Agent", "ValriRex/1.0");
                                    wc.DownloadFile(zipUrl, tmpFile);
                                }
                                // Entries carry their path relative to the client folder. The zip is
                                // unpacked into a folder of its own first and then copied over the
                                // client files, so a zip that fails to unpack leaves the old copies.
                                string unpacked = Path.Combine(tmpRoot, done.ToString());
                                // The folder name comes from the done counter, which differs for
                                // each entry, so the extraction target is new each time.
                                System.IO.Compression.ZipFile.ExtractToDirectory(tmpFile, unpacked);
                                foreach (string u in Directory.GetFiles(unpacked, "*", SearchOption.AllDirectories))
                                {
                                    // Strips the unpacked prefix and its separator, leaving the
                                    // entry's path relative to AppDir.
                                    string target = Path.Combine(AppDir, u.Substring(unpacked.Length + 1));
                                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                                    File.Copy(u, target, true);
                                }
                                File.Delete(tmpFile);
                                updated++;
                            }
                            catch (Exception ex)
                            {
                                // Only the last failure message is kept, and the loop goes on with
                                // the remaining files.
                                failure = "실패: " + rel + " (" + ex.Message + ")";
                                SetStatus(failure);
                            }
                        }
                        // Reached after a download, a match or a failure alike.
                        done++;
                        SetBar(done, total);
                    }

                    if (Directory.Exists(tmpRoot)) Directory.Delete(tmpRoot, true);
                    // Written in the same UTF-16 encoding that ReadLocalVersion reads. After a failed
                    // file it is left as it was, and the last failure is shown, so the next run
                    // checks the files again.
                    if (failure == null)
                        File.WriteAllText(Path.Combine(AppDir, "version.ini"), webVersion.ToString(), Encoding.Unicode);
                    // Shows either the last failure or the number of files replaced.
                    SetStatus(failure ?? "최신 상태입니다. (갱신 " + updated + "개)");
                }
                else
                {
                    SetStatus("최신 상태입니다.");
                }
                // Fills the bar in both branches.
                SetBar(1, 1);
            }
            catch (Exception ex)
            {
                // Catches anything outside the per-file try, such as an unreachable server, a bad
                // version.txt or a folder that cannot be deleted.
                SetStatus("업데이트 확인 실패: " + ex.Message);
            }
            finally
            {
                updating = false;
                // The game can be started even after a failed check, using whatever files are
                // present.
                SetStartEnabled(true);
            }
        }

        private void StartGame()
        {
            string exe = Path.Combine(AppDir, "system", "l2.exe");
            if (!File.Exists(exe))
            {
                MessageBox.Show("system\\l2.exe 를 찾을 수 없습니다.\n클라이언트 폴더에 런처를 넣었는지 확인하세요.");
                return;
            }
            ProcessStartInfo si = new ProcessStartInfo();
            si.FileName = exe;
            si.Arguments = "IP=l2.game-server.example";
            // Running from the system folder makes relative paths used by the game resolve there.
            si.WorkingDirectory = Path.Combine(AppDir, "system");
            si.UseShellExecute = true;
            Process.Start(si);
            // Closing the main form ends Application.Run and with it the launcher.
            Close();
        }

        [STAThread]
        public static void Main()
        {
            // TLS 1.2/1.3 명시, 실패 시 1.2 로 폴백.
            try { ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12 | SecurityProtocolType.Tls13; }
            catch {
                // Reached only if the combined protocol value is rejected. If plain TLS 1.2 is
                // rejected too, the runtime default stays in place.
                try { ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12; } catch { }
            }
            ServicePointManager.Expect100Continue = false;
            // Raises the per-host connection limit that ServicePointManager applies to WebClient
            // requests.
            ServicePointManager.DefaultConnectionLimit = 16;
            Application.EnableVisualStyles();
            // Blocks until the form closes.
            Application.Run(new MainForm());
        }
    }
}
