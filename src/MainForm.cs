/*
 * Runs a game launcher window that installs, updates and starts a client and shows server news
 * beside it. Once the form is shown, two background threads start. One fetches a JSON manifest,
 * compares each listed file's checksum against a local checksum cache, and downloads any
 * mismatching files through eight worker threads. The other fetches a news and links document and
 * renders it as HTML in an embedded browser. Worker threads never touch controls directly: they go
 * through UI, which is a no-op once the volatile closing flag is set. The links dictionary is read
 * on the UI thread and written by the news thread, so every access to it takes its lock.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace MelreTix
{
    /// <summary>
    /// Launcher window: news on the left, install/update/play on the right.
    /// Downloads run on worker threads and report back through the UI thread.
    /// </summary>
    internal class MainForm : Form
    {
        /// <summary>
        /// Stylesheet embedded in every page that Html builds, covering the loading or error
        /// message (.msg), regular news items, inline ticker items and the closing "more" link.
        /// </summary>
        private const string NewsCss =
            "body{background:#20232b;color:#d8d8d8;font-family:'Segoe UI',Arial,sans-serif;font-size:13px;margin:12px 16px;}"
            + "a{color:#78aae6;} img{max-width:100%;border:0;}"
            + ".item{border-bottom:1px solid #353945;padding:6px 0 14px 0;margin-bottom:10px;}"
            + ".title{color:#e8be5c;font-size:17px;font-weight:bold;margin:0 0 2px 0;}"
            + ".date{color:#8a8f99;font-size:11px;margin-bottom:8px;}"
            + ".ticker .date{display:inline;margin-right:8px;}"
            + ".msg{color:#8a8f99;text-align:center;margin-top:120px;font-size:14px;}"
            + ".more{text-align:center;margin:6px 0 4px 0;}";

        private static readonly Color Background = Color.FromArgb(24, 26, 32);
        private static readonly Color PanelColor = Color.FromArgb(32, 35, 43);
        private static readonly Color Gold       = Color.FromArgb(232, 190, 92);
        private static readonly Color PlayGreen  = Color.FromArgb(46, 125, 50);
        private static readonly Color DisabledGray = Color.FromArgb(60, 64, 72);

        /// <summary>
        /// Resolved once in the constructor by ResolveClientDir and never changed, with no trailing
        /// separator; LocalPath relies on that when it checks the path prefix.
        /// </summary>
        private readonly string clientDir;
        private readonly Label statusLabel;
        private readonly Label detailLabel;
        private readonly ProgressBar progress;
        private readonly Button playButton;
        private readonly Button retryButton;
        private readonly WebBrowser newsBrowser;
        /// <summary>
        /// Defaults used by the header buttons and the news "more" link. LoadLauncherInfo may
        /// overwrite entries from the server, so it is always accessed under lock (links). The
        /// "news" key is always present, so the unguarded indexer read in LoadLauncherInfo cannot
        /// miss.
        /// </summary>
        private readonly Dictionary<string, string> links =
            new Dictionary<string, string>
            {
                { "site", "https://nordezo.example/" },
                { "wiki", "https://nordezo.example/index.php/creatures" },
                { "register", "https://nordezo.example/index.php/account/create" },
                { "news", "https://nordezo.example/index.php/news" },
            };
        /// <summary>
        /// Set on FormClosing on the UI thread and polled by the scan loop, the download workers
        /// and UI; volatile so those threads see the change without locking.
        /// </summary>
        private volatile bool closing;
        /// <summary>
        /// Last status written to the log, so repeated identical statuses are logged once.
        /// </summary>
        private string lastLogged;

        /// <summary>
        /// Static so that concurrent Log calls from the download workers and the news thread never
        /// interleave appends to the same file.
        /// </summary>
        private static readonly object logLock = new object();

        public MainForm()
        {
            // Resolved before any control exists, because Play, ClientInstalled and LocalPath all
            // build on it.
            clientDir = ResolveClientDir();

            Text = "Nordezo";
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(780, 520);
            BackColor = Background;
            ForeColor = Color.Gainsboro;
            try
            {
                // A missing resource yields null and simply leaves the plain background colour.
                Stream bgStream = typeof(MainForm).Assembly
                    .GetManifestResourceStream("launcher_bg.jpg");
                if (bgStream != null)
                {
                    BackgroundImage = Image.FromStream(bgStream);
                    BackgroundImageLayout = ImageLayout.Stretch;
                }
            }
            catch { /* background is cosmetic */ }
            DoubleBuffered = true;
            Font = new Font("Segoe UI", 9.5f);
            try
            {
                Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            }
            catch { /* icon is cosmetic */ }

            // Header links
            var websiteButton = LinkButton("Site", "site", new Point(436, 20), PanelColor);
            var wikiButton = LinkButton("Wiki", "wiki", new Point(548, 20), PanelColor);
            var registerButton = LinkButton("Registrar", "register", new Point(660, 20), Color.FromArgb(176, 132, 40));

            // News panel
            var newsTitle = new Label
            {
                Text = "Notícias", AutoSize = false, TextAlign = ContentAlignment.MiddleCenter,
                Location = new Point(18, 72), Size = new Size(110, 30),
                BackColor = PanelColor, ForeColor = Gold, Font = new Font("Segoe UI Semibold", 10f)
            };
            var newsAccent = new Panel { Location = new Point(18, 72), Size = new Size(110, 3), BackColor = Gold };
            var newsFrame = new Panel
            {
                Location = new Point(18, 102), Size = new Size(744, 298),
                BackColor = Color.FromArgb(53, 57, 69), Padding = new Padding(1)
            };
            newsBrowser = new WebBrowser
            {
                Dock = DockStyle.Fill,
                ScriptErrorsSuppressed = true,
                IsWebBrowserContextMenuEnabled = false,
                AllowWebBrowserDrop = false,
                WebBrowserShortcutsEnabled = false
            };
            // open links in the browser instead of navigating the pane
            newsBrowser.Navigating += (sender, e) =>
            {
                // Setting DocumentText navigates to an about: page, so about: URLs must be let
                // through or the pane could never show anything. Every other link is cancelled and
                // handed to the system browser.
                if (e.Url != null && !e.Url.ToString().StartsWith("about:"))
                {
                    e.Cancel = true;
                    OpenUrl(e.Url.ToString());
                }
            };
            // Also blocks pop-up windows, so content can only leave the pane through OpenUrl.
            newsBrowser.NewWindow += (sender, e) => { e.Cancel = true; };
            newsFrame.Controls.Add(newsBrowser);
            // Placeholder shown until LoadLauncherInfo replaces it on the UI thread.
            newsBrowser.DocumentText = Html("<div class=\"msg\">Carregando notícias...</div>");

            // Status
            statusLabel = new Label
            {
                Text = "Verificando o cliente...", AutoSize = false,
                Location = new Point(20, 414), Size = new Size(560, 22),
                BackColor = Color.Transparent, ForeColor = Color.White
            };
            detailLabel = new Label
            {
                Text = "", AutoSize = false,
                Location = new Point(20, 436), Size = new Size(560, 20),
                ForeColor = Color.Silver, BackColor = Color.Transparent,
                AutoEllipsis = true
            };
            // Range 0–1000 gives SetProgress per-mille resolution; for example, 37% of the work
            // maps to 370.
            progress = new ProgressBar
            {
                Location = new Point(20, 460), Size = new Size(560, 20),
                Minimum = 0, Maximum = 1000
            };

            // Play / retry
            playButton = new Button
            {
                Text = "JOGAR", Enabled = false,
                Location = new Point(602, 414), Size = new Size(160, 66),
                FlatStyle = FlatStyle.Flat, BackColor = DisabledGray,
                ForeColor = Color.White, Font = new Font("Segoe UI Semibold", 14f),
                Cursor = Cursors.Hand
            };
            playButton.FlatAppearance.BorderSize = 0;
            playButton.Click += (s, e) => Play();
            // Keeps the colour in step with Enabled, because the flat button would otherwise keep
            // the same colour while disabled.
            playButton.EnabledChanged += (s, e) =>
                playButton.BackColor = playButton.Enabled ? PlayGreen : DisabledGray;

            retryButton = new Button
            {
                Text = "Tentar de novo", Visible = false,
                Location = new Point(460, 486), Size = new Size(120, 26),
                FlatStyle = FlatStyle.Flat, ForeColor = Color.Gainsboro
            };
            // Runs the full check again from scratch; the checksum cache keeps the rescan of
            // unchanged files quick.
            retryButton.Click += (s, e) => StartCheck();

            Controls.AddRange(new Control[]
            {
                websiteButton, wikiButton, registerButton,
                newsAccent, newsTitle, newsFrame,
                statusLabel, detailLabel, progress, playButton, retryButton
            });

            try
            {
                // Clears the previous run's log so it only holds this session; Log recreates the
                // file on the first append.
                File.Delete(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "launcher.log"));
            }
            catch { /* ok */ }

            // Work starts on Shown rather than in the constructor because the window handle must
            // exist before UI can BeginInvoke from worker threads.
            Shown += (s, e) =>
            {
                StartCheck();
                var thread = new Thread(LoadLauncherInfo) { IsBackground = true };
                thread.Start();
            };
            // Only sets the flag. Running downloads stop at their next queue check, and pending UI
            // updates are dropped.
            FormClosing += (s, e) => closing = true;
        }

        private Button LinkButton(string text, string linkKey, Point location, Color color)
        {
            var button = new Button
            {
                Text = text, Location = location, Size = new Size(102, 34),
                FlatStyle = FlatStyle.Flat, BackColor = color, ForeColor = Color.White,
                Font = new Font("Segoe UI Semibold", 10f), Cursor = Cursors.Hand
            };
            button.FlatAppearance.BorderColor = Color.FromArgb(70, 74, 84);
            // The URL is read at click time rather than captured at creation, so links updated
            // from the server take effect on the next click.
            button.Click += (s, e) =>
            {
                string url;
                lock (links)
                {
                    links.TryGetValue(linkKey, out url);
                }
                if (!string.IsNullOrEmpty(url))
                {
                    OpenUrl(url);
                }
            };
            return button;
        }

        private static string Html(string body)
        {
            // Wraps a fragment in a full page with the shared CSS. The X-UA-Compatible meta asks
            // the IE-based WebBrowser control for its newest rendering mode instead of legacy
            // mode.
            return "<!DOCTYPE html><html><head><meta charset=\"utf-8\">"
                 + "<meta http-equiv=\"X-UA-Compatible\" content=\"IE=edge\">"
                 + "<style>" + NewsCss + "</style></head>"
                 + "<body>" + body + "</body></html>";
        }

        private static string Escape(string text)
        {
            // Null becomes an empty string, so callers may pass missing fields directly.
            return WebUtility.HtmlEncode(text ?? "");
        }

        private void ShowNews(string html)
        {
            // Marshalled through UI because LoadLauncherInfo calls this from a background thread.
            UI(() => newsBrowser.DocumentText = Html(html));
        }

        // ----------------------------------------------------------------
        // launcher.php: news + website links
        // ----------------------------------------------------------------
        private static string LauncherInfoUrl()
        {
            int slash = Config.UpdaterUrl.LastIndexOf('/');
            return Config.UpdaterUrl.Substring(0, slash + 1) + "launcher.php";
        }

        private static string Field(Dictionary<string, object> item, string key)
        {
            object value;
            // A missing key and a JSON null both give "", so callers can test Length or StartsWith
            // without null checks.
            if (!item.TryGetValue(key, out value) || value == null)
            {
                return "";
            }
            // Non-string JSON values are turned into text, so a numeric date such as 1500 becomes
            // "1500" and can go through long.TryParse.
            return Convert.ToString(value);
        }

        /// <summary>Fetch launcher.php in the background and render it.</summary>
        private void LoadLauncherInfo()
        {
            try
            {
                var request = (HttpWebRequest)WebRequest.Create(LauncherInfoUrl());
                request.Timeout = 15000;
                request.UserAgent = "MelreTix/1.1";
                string response;
                using (var reply = (HttpWebResponse)request.GetResponse())
                using (var reader = new StreamReader(reply.GetResponseStream(), Encoding.UTF8))
                {
                    response = reader.ReadToEnd();
                }
                // Lifts the serializer's default length limit so a large response does not throw
                // during deserialisation.
                var serializer = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
                var info = serializer.Deserialize<Dictionary<string, object>>(response);

                // Each server link replaces or adds a key, but only if it is an absolute http or
                // https URL. Anything else keeps the built-in default.
                var serverLinks = info.ContainsKey("links") ? info["links"] as Dictionary<string, object> : null;
                lock (links)
                {
                    if (serverLinks != null)
                    {
                        foreach (var link in serverLinks)
                        {
                            string url = Convert.ToString(link.Value);
                            if (url.StartsWith("http://") || url.StartsWith("https://"))
                            {
                                links[link.Key] = url;
                            }
                        }
                    }
                    string newsUrl = Field(info, "newsUrl");
                    // Accepts newsUrl only when it starts with "http", so an empty or missing
                    // field leaves the default news link in place.
                    if (newsUrl.StartsWith("http"))
                    {
                        links["news"] = newsUrl;
                    }
                }

                var news = new StringBuilder();
                // When the news value is missing or not an ArrayList, nothing is rendered and the
                // empty-news message below is shown instead.
                var entries = info.ContainsKey("news") ? info["news"] as ArrayList : null;
                if (entries != null)
                {
                    var epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
                    foreach (object item in entries)
                    {
                        var entry = item as Dictionary<string, object>;
                        // Entries that are not JSON objects are skipped silently rather than
                        // failing the whole list.
                        if (entry == null)
                        {
                            continue;
                        }
                        string type = Field(entry, "type");
                        long seconds;
                        // date is Unix seconds, shown in local time as day/month/year; a missing
                        // or non-numeric date yields an empty date span rather than an error.
                        string date = long.TryParse(Field(entry, "date"), out seconds)
                            ? epoch.AddSeconds(seconds).ToLocalTime().ToString("dd/MM/yyyy")
                            : "";
                        string body = Field(entry, "body");
                        // Type "2" renders as a one-line ticker (date inline, no title). Any other
                        // type, including a missing one, renders as a full item whose title is
                        // HTML-escaped.
                        if (type == "2")
                        {
                            // inline ticker: date + body
                            news.Append("<div class=\"item ticker\"><span class=\"date\">")
                                .Append(date).Append("</span>")
                                .Append(body).Append("</div>");
                        }
                        else
                        {
                            news.Append("<div class=\"item\"><div class=\"title\">")
                                .Append(Escape(Field(entry, "title"))).Append("</div>")
                                .Append("<div class=\"date\">").Append(date).Append("</div>")
                                .Append("<div class=\"body\">").Append(body).Append("</div></div>");
                        }
                    }
                }

                // No renderable entries: shows the server's error text if present, otherwise the
                // "no news yet" message. Either text is escaped.
                if (news.Length == 0)
                {
                    string error = Field(info, "error");
                    ShowNews("<div class=\"msg\">"
                             + Escape(error.Length > 0 ? error : "Nenhuma notícia publicada ainda.")
                             + "</div>");
                    return;
                }
                string newsLink;
                lock (links)
                {
                    // Read after the links loop above, so a server-supplied newsUrl is already
                    // applied.
                    newsLink = links["news"];
                }
                // The href is escaped so quotes or ampersands in the URL cannot break the
                // attribute. Clicks on it go through the Navigating handler to OpenUrl.
                news.Append("<div class=\"more\"><a href=\"").Append(Escape(newsLink))
                    .Append("\">Ver todas as notícias no site</a></div>");
                ShowNews(news.ToString());
            }
            catch (Exception ex)
            {
                // Any failure (network, timeout, bad JSON or unexpected shapes) is logged and
                // replaces the placeholder, so the pane never stays on "loading".
                Log("Notícias: " + ex.Message);
                ShowNews("<div class=\"msg\">Não foi possível carregar as notícias.</div>");
            }
        }

        /// <summary>
        /// Install folder for the client. When the launcher sits directly in a
        /// crowded user folder (desktop, documents, downloads, the profile) or at
        /// a drive root, the client goes into its own subfolder there instead.
        /// </summary>
        private static string ResolveClientDir()
        {
            // Trailing separators are trimmed here and on every candidate below, so "C:\Users\x\"
            // and "C:\Users\x" compare equal.
            string exeDir = Path.GetFullPath(AppDomain.CurrentDomain.BaseDirectory)
                .TrimEnd(Path.DirectorySeparatorChar);

            // Folders the client must not be spread into directly.
            var locked = new List<string>();
            foreach (Environment.SpecialFolder folder in new[]
            {
                Environment.SpecialFolder.Desktop,
                Environment.SpecialFolder.DesktopDirectory,
                Environment.SpecialFolder.Personal
            })
            {
                string path = Environment.GetFolderPath(folder);
                if (!string.IsNullOrEmpty(path))
                {
                    locked.Add(Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar));
                }
            }
            string profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            if (!string.IsNullOrEmpty(profile))
            {
                // Downloads is assumed to sit under the profile because no SpecialFolder value is
                // used for it here.
                locked.Add(Path.GetFullPath(Path.Combine(profile, "Downloads"))
                    .TrimEnd(Path.DirectorySeparatorChar));
                locked.Add(Path.GetFullPath(profile).TrimEnd(Path.DirectorySeparatorChar));
            }
            // For a launcher at a drive root, GetPathRoot returns "C:\" and exeDir is "C:" after
            // trimming; trimming the root the same way makes them match.
            string driveRoot = Path.GetPathRoot(exeDir);
            if (!string.IsNullOrEmpty(driveRoot))
            {
                locked.Add(driveRoot.TrimEnd(Path.DirectorySeparatorChar));
            }

            foreach (string lockedPath in locked)
            {
                // Compared case-insensitively, as Windows paths are. Only an exact match counts; a
                // subfolder of the desktop is not a match.
                if (string.Equals(lockedPath, exeDir, StringComparison.OrdinalIgnoreCase))
                {
                    // Subfolder only: "C:\EvneFen", never C:\ itself.
                    return Path.Combine(exeDir + Path.DirectorySeparatorChar, "EvneFen");
                }
            }
            // Installed somewhere of its own already: keep it self-contained.
            return exeDir;
        }

        /// <summary>Runs UI work on the message loop; safe to call from any thread.</summary>
        private void UI(Action action)
        {
            // Work queued after closing starts or after disposal is dropped silently, so worker
            // threads can keep reporting while the form goes away.
            if (closing || IsDisposed)
            {
                return;
            }
            try
            {
                if (InvokeRequired)
                {
                    // BeginInvoke does not wait, so a worker thread never blocks on the UI thread.
                    // Updates run in the order they were queued.
                    BeginInvoke(action);
                }
                else
                {
                    action();
                }
            }
            catch (ObjectDisposedException) { /* form is closing */ }
            catch (InvalidOperationException) { /* handle not created yet */ }
        }

        private void Log(string line)
        {
            try
            {
                lock (logLock)
                {
                    // Each call opens, appends and closes the file, so the log stays readable even
                    // if the launcher is killed.
                    File.AppendAllText(
                        Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "launcher.log"),
                        DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + line + Environment.NewLine);
                }
            }
            catch { /* logging must never break the launcher */ }
        }

        private void SetStatus(string status, string detail)
        {
            // Status lines containing "/" are per-file counters ("12 / 540") and are never logged.
            // Any other status is logged only when it differs from the previous one.
            if (status != lastLogged && !status.Contains("/"))
            {
                // skip per-file progress lines ("... 12 / 540") in the log
                lastLogged = status;
                Log(status + (string.IsNullOrEmpty(detail) ? "" : "  (" + detail + ")"));
            }
            UI(() =>
            {
                statusLabel.Text = status;
                // A null detail clears the second line instead of leaving the previous text.
                detailLabel.Text = detail ?? "";
            });
        }

        private void SetProgress(double fraction)
        {
            // Scales to 0–1000 and clamps, so a slightly-over fraction such as 1.0004 (1000.4) is
            // capped at 1000 instead of throwing out of range.
            UI(() => progress.Value = Math.Max(0, Math.Min(1000, (int)(fraction * 1000))));
        }

        // ----------------------------------------------------------------
        // Update check / download
        // ----------------------------------------------------------------
        private bool ClientInstalled()
        {
            // Only the client executable's presence is checked, so a partial install counts as
            // installed once that file exists.
            return File.Exists(Path.Combine(clientDir, "otclient_gl_x64.exe"));
        }

        /// <summary>
        /// Called on the UI thread (Shown, retry click), so it touches controls directly before the
        /// worker starts.
        /// </summary>
        private void StartCheck()
        {
            playButton.Enabled = false;
            retryButton.Visible = false;
            progress.Value = 0;
            var worker = new Thread(CheckAndUpdate) { IsBackground = true };
            worker.Start();
        }

        private void CheckAndUpdate()
        {
            try
            {
                SetStatus("Conectando ao servidor de atualização...", null);
                Dictionary<string, object> manifest = FetchManifest();

                var expected = new Dictionary<string, string>();
                // The manifest must carry a "files" object mapping paths to checksums and a "url"
                // base; anything else is treated as an invalid response.
                var files = manifest.ContainsKey("files") ? manifest["files"] as Dictionary<string, object> : null;
                if (files == null || !manifest.ContainsKey("url"))
                {
                    throw new Exception("Resposta inválida do servidor de atualização.");
                }
                foreach (KeyValuePair<string, object> entry in files)
                {
                    // Keys are normalised to a single leading slash, so "data/a.png" and
                    // "/data/a.png" land on the same entry and the later one wins.
                    expected["/" + entry.Key.TrimStart('/')] = Convert.ToString(entry.Value);
                }
                // the client binary is listed separately from the other files
                var binary = manifest.ContainsKey("binary") ? manifest["binary"] as Dictionary<string, object> : null;
                if (binary != null && binary.ContainsKey("file") && binary.ContainsKey("checksum"))
                {
                    // The binary entry joins the same map, so it is scanned and downloaded like
                    // any other file; it is only added when both file and checksum exist.
                    expected["/" + Convert.ToString(binary["file"]).TrimStart('/')] = Convert.ToString(binary["checksum"]);
                }
                string baseUrl = Convert.ToString(manifest["url"]).TrimEnd('/');

                bool firstInstall = !ClientInstalled();
                SetStatus(firstInstall ? "Preparando a instalação..." : "Verificando os arquivos...", null);
                // Created before the cache is opened because the cache file lives inside the
                // client folder.
                Directory.CreateDirectory(clientDir);

                // Checksumming every file takes a while; remember results between runs.
                var cache = new ChecksumCache(Path.Combine(clientDir, ".launcher-checksums"));
                var toDownload = new List<string>();
                int scanned = 0;
                foreach (KeyValuePair<string, string> entry in expected)
                {
                    // Closing stops the scan without saving the cache or updating the UI.
                    if (closing)
                    {
                        return;
                    }
                    string relative = entry.Key.TrimStart('/');
                    string local = LocalPath(relative);
                    // The cache is asked for the file's current checksum. Any value that differs
                    // from the manifest's, including for a missing file, queues the file for
                    // download.
                    string actual = cache.Get(relative, local);
                    if (actual != entry.Value)
                    {
                        toDownload.Add(relative);
                    }
                    scanned++;
                    // Progress is reported every 200 files to avoid flooding the UI queue; for 540
                    // files that means updates at 200 and 400 only.
                    if (scanned % 200 == 0)
                    {
                        SetProgress((double)scanned / expected.Count);
                        SetStatus(firstInstall ? "Preparando a instalação..." : "Verificando os arquivos...",
                                  scanned + " / " + expected.Count);
                    }
                }
                // Saved before downloading, so scan results survive even if the download phase
                // fails.
                cache.Save();
                Log(expected.Count + " arquivos no servidor, " + toDownload.Count + " para baixar");

                if (toDownload.Count > 0)
                {
                    try
                    {
                        Download(baseUrl, toDownload, expected, cache, firstInstall);
                    }
                    finally
                    {
                        // Download records each verified file in the cache, so saving in finally
                        // keeps completed files from being checked or fetched again after a
                        // failure.
                        cache.Save();   // keep progress even if a download fails
                    }
                }

                SetProgress(1.0);
                SetStatus("Tudo pronto!", toDownload.Count > 0
                    ? toDownload.Count + " arquivo(s) atualizado(s)."
                    : "O cliente está atualizado.");
                UI(() =>
                {
                    playButton.Enabled = true;
                    playButton.Focus();
                });
            }
            catch (Exception ex)
            {
                // The message and the play button depend on whether the executable exists. An
                // existing install can still be played even if the check or update failed.
                bool installed = ClientInstalled();
                SetStatus(installed
                        ? "Não foi possível verificar atualizações."
                        : "Não foi possível baixar o cliente.",
                    ex.Message);
                UI(() =>
                {
                    retryButton.Visible = true;
                    playButton.Enabled = installed;   // an old install can still be played
                });
            }
        }

        /// <summary>Maps a manifest path to a local file, refusing path traversal.</summary>
        private string LocalPath(string relative)
        {
            // Forward slashes become local separators and GetFullPath resolves ".." segments
            // before the prefix check.
            string local = Path.GetFullPath(Path.Combine(clientDir, relative.Replace('/', Path.DirectorySeparatorChar)));
            // The prefix includes a trailing separator, so a sibling such as "C:\EvneFen2" cannot
            // pass for "C:\EvneFen". A path like "../x" resolves outside the folder and throws,
            // and the caller treats that as a failure.
            if (!local.StartsWith(clientDir + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            {
                throw new Exception("Caminho inválido no manifesto: " + relative);
            }
            return local;
        }

        private static Dictionary<string, object> FetchManifest()
        {
            var request = (HttpWebRequest)WebRequest.Create(Config.UpdaterUrl);
            request.Method = "POST";
            request.ContentType = "application/json";
            request.Timeout = 30000;
            request.UserAgent = "MelreTix/1.0";
            // Fixed request body describing this launcher's platform to the updater.
            byte[] body = Encoding.UTF8.GetBytes(
                "{\"platform\":\"WIN32-WGL\",\"version\":1,\"os\":\"windows\",\"launcher\":true}");
            request.ContentLength = body.Length;
            using (Stream requestStream = request.GetRequestStream())
            {
                requestStream.Write(body, 0, body.Length);
            }
            string json;
            using (var response = (HttpWebResponse)request.GetResponse())
            using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
            {
                json = reader.ReadToEnd();
            }
            var serializer = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
            Dictionary<string, object> manifest = serializer.Deserialize<Dictionary<string, object>>(json);
            if (manifest.ContainsKey("error"))
            {
                // A top-level "error" key turns into an exception whose text ends up in the detail
                // line through CheckAndUpdate's catch.
                throw new Exception(Convert.ToString(manifest["error"]));
            }
            return manifest;
        }

        private static string EscapePath(string relative)
        {
            // Each segment is escaped separately so slashes stay as path separators. For example,
            // "maps/my map.png" becomes "maps/my%20map.png".
            var segments = relative.Split('/');
            for (int i = 0; i < segments.Length; i++)
            {
                segments[i] = Uri.EscapeDataString(segments[i]);
            }
            return string.Join("/", segments);
        }

        /// <summary>Downloads files in parallel; each one is checksum-verified before being committed.</summary>
        private void Download(string baseUrl, List<string> files,
            Dictionary<string, string> expected, ChecksumCache cache, bool firstInstall)
        {
            // Raised so that the eight workers can hold parallel connections to the same host; the
            // default per-host limit for client applications is much lower.
            ServicePointManager.DefaultConnectionLimit = 16;
            var queue = new Queue<string>(files);
            int done = 0;
            long bytes = 0;
            // The first error is recorded under the queue lock and later ones are dropped. Once
            // set, every worker stops at its next dequeue.
            Exception failure = null;
            var watch = Stopwatch.StartNew();
            string verb = firstInstall ? "Baixando o cliente" : "Atualizando";

            ThreadStart work = () =>
            {
                while (true)
                {
                    string relative;
                    lock (queue)
                    {
                        // The queue lock guards both the dequeue and the stop conditions, so a
                        // worker never takes a new file after a failure has been recorded.
                        if (queue.Count == 0 || failure != null || closing)
                        {
                            return;
                        }
                        relative = queue.Dequeue();
                    }
                    try
                    {
                        string dest = LocalPath(relative);
                        // Every name in files came from expected in CheckAndUpdate, so the "/" key
                        // lookup always finds its checksum.
                        string crc = expected["/" + relative];
                        Interlocked.Add(ref bytes, DownloadFile(baseUrl + "/" + EscapePath(relative), dest, crc));
                        // The file is added to the cache only after DownloadFile has verified and
                        // moved it, so cached entries reflect complete files.
                        cache.Set(relative, dest, crc);
                    }
                    catch (Exception ex)
                    {
                        lock (queue)
                        {
                            if (failure == null)
                            {
                                failure = new Exception(relative + ": " + ex.Message);
                            }
                        }
                        return;
                    }
                    int n = Interlocked.Increment(ref done);
                    // Elapsed time is floored at 0.5 s so the first rate is not inflated; for
                    // example, 50 MB after 10 s shows 50.0 MB and 5.0 MB/s.
                    double elapsed = Math.Max(0.5, watch.Elapsed.TotalSeconds);
                    SetProgress((double)n / files.Count);
                    double megabytes = Interlocked.Read(ref bytes) / 1048576.0;
                    SetStatus(verb + "... " + n + " / " + files.Count,
                              string.Format("{0:0.0} MB  ({1:0.0} MB/s)  {2}",
                                            megabytes, megabytes / elapsed, relative));
                }
            };

            const int Workers = 8;
            var threads = new List<Thread>();
            for (int i = 0; i < Workers; i++)
            {
                var thread = new Thread(work) { IsBackground = true };
                thread.Start();
                threads.Add(thread);
            }
            // Waits for all workers, which means this method blocks its caller until the queue is
            // empty, a failure is recorded or the form is closing.
            foreach (Thread thread in threads)
            {
                thread.Join();
            }

            if (failure != null)
            {
                throw failure;
            }
            // Workers return quietly on closing, so this turns an early exit into an error and
            // CheckAndUpdate does not report "all done".
            if (closing)
            {
                throw new Exception("Cancelado.");
            }
        }

        /// <summary>
        /// Downloads one file to a .download file and moves it into place after
        /// checking its CRC32. Retries on errors so a network blip does not make
        /// the user rerun everything.
        /// </summary>
        private static long DownloadFile(string url, string destination, string expectedCrc)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(destination));
            // Data goes to a side file first, so a partial or corrupt download never replaces a
            // good local copy.
            string temp = destination + ".download";
            const int Attempts = 3;
            for (int attempt = 1; ; attempt++)
            {
                try
                {
                    var request = (HttpWebRequest)WebRequest.Create(url);
                    request.Timeout = 60000;
                    request.ReadWriteTimeout = 60000;
                    request.UserAgent = "MelreTix/1.0";
                    long length = 0;
                    // Starts the running checksum at all ones, as CRC32 begins, and feeds each
                    // chunk through Crc32.Update as it is written.
                    uint crc = uint.MaxValue;
                    using (var response = (HttpWebResponse)request.GetResponse())
                    using (Stream input = response.GetResponseStream())
                    using (var output = new FileStream(temp, FileMode.Create, FileAccess.Write))
                    {
                        var buffer = new byte[64 * 1024];
                        int read;
                        while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            output.Write(buffer, 0, read);
                            crc = Crc32.Update(crc, buffer, read);
                            length += read;
                        }
                    }
                    // The formatted checksum is compared as text with the manifest value, so both
                    // must use the same formatting.
                    if (Crc32.Format(crc) != expectedCrc)
                    {
                        throw new Exception("arquivo corrompido no download");
                    }
                    // File.Move will not overwrite, so the old copy is removed first.
                    if (File.Exists(destination))
                    {
                        File.Delete(destination);
                    }
                    File.Move(temp, destination);
                    return length;
                }
                catch
                {
                    // The side file is removed on every failure, including a checksum mismatch, so
                    // a retry starts from an empty file.
                    try { File.Delete(temp); } catch { /* ok */ }
                    if (attempt >= Attempts)
                    {
                        // The third failure rethrows the original exception and its message is
                        // shown in the detail line. Earlier failures sleep and loop again.
                        throw;
                    }
                    Thread.Sleep(1000 * attempt);   // back off: 1s, then 2s
                }
            }
        }

        private void Play()
        {
            try
            {
                // UseShellExecute false starts the executable directly, with clientDir as its
                // working directory so relative data paths resolve there.
                var info = new ProcessStartInfo(Path.Combine(clientDir, "otclient_gl_x64.exe"))
                {
                    WorkingDirectory = clientDir,
                    Arguments = "--launcher",
                    UseShellExecute = false
                };
                Process.Start(info);
                // The launcher closes only after a successful start. If the start fails, the form
                // stays open and shows the error.
                Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Não foi possível abrir o cliente:\n" + ex.Message,
                                "Nordezo", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Called from the UI thread by the header buttons and news links.
        /// </summary>
        private static void OpenUrl(string url)
        {
            // web links only: the shell would run a local file or any other scheme's handler
            if (!url.StartsWith("http://") && !url.StartsWith("https://"))
            {
                return;
            }
            try
            {
                // With an http or https URL, Process.Start hands the address to the system's
                // default browser.
                Process.Start(url);
            }
            catch { /* nothing on the system knows the URL scheme */ }
        }
    }
}
