/*
 * Drives the real launcher window end to end against a local update server. Each test starts
 * MainForm on its own STA thread and waits for the update check to reach a final status line. It
 * then reads private controls and fields through reflection on the UI thread. The constructor
 * clears every served file, the checksum cache and the client's log from the test folder, so each
 * test begins with no client installed. Every test shares one server and one folder, which is why
 * parallel runs are turned off for the assembly.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace MelreTix.Tests
{
    /// <summary>
    /// Each job of the launcher, through MainForm as Program runs it, against
    /// the update server stand-in. The launcher's folder is the test's own.
    /// </summary>
    public class JobTests : IClassFixture<UpdateServer>
    {
        private readonly UpdateServer server;
        private readonly string launcherDir = AppDomain.CurrentDomain.BaseDirectory;

        public JobTests(UpdateServer server)
        {
            this.server = server;
            // no client installed yet
            foreach (string file in Directory.GetFiles(server.Served, "*", SearchOption.AllDirectories))
            {
                // Installed maps each served file to the same relative path under the launcher
                // folder, so no earlier install can hide a download.
                File.Delete(Installed(file));
            }
            // Without the cache the launcher must hash local files again instead of trusting
            // remembered checksums.
            File.Delete(Installed(".launcher-checksums"));
            File.Delete(Installed("client-started.log"));
        }

        /// <summary>Where the launcher puts a file: relative, or the served copy's path.</summary>
        private string Installed(string file)
        {
            // The +1 drops the separator after the served prefix: Served/data/things.dat becomes
            // data/things.dat under the launcher folder, while a plain name like launcher.log is
            // joined as given.
            return Path.Combine(launcherDir, file.StartsWith(server.Served) ? file.Substring(server.Served.Length + 1) : file);
        }

        /// <summary>Polls every 100 ms until done or the seconds run out.</summary>
        private static void WaitFor(Func<bool> done, int seconds)
        {
            // The condition is tested before each sleep, so the loop ends at the first true result
            // or after seconds*10 polls; on timeout it just returns and leaves the failing to the
            // caller's assertion.
            for (int i = 0; i < seconds * 10 && !done(); i++)
            {
                Thread.Sleep(100);
            }
        }

        /// <summary>The window on its own message loop, as Application.Run shows it.</summary>
        private sealed class Launcher : IDisposable
        {
            public readonly MainForm Form;
            private readonly Thread thread;

            public Launcher()
            {
                // created is set from Shown, so the constructor returns only once the window is on
                // screen and has a handle that Invoke can use.
                var created = new ManualResetEvent(false);
                MainForm form = null;
                thread = new Thread(() =>
                {
                    form = new MainForm();
                    form.Shown += (s, e) => created.Set();
                    Application.Run(form);
                });
                // A WinForms message loop needs a single-threaded apartment, which Main gets from
                // STAThread.
                thread.SetApartmentState(ApartmentState.STA);
                thread.Start();
                // form is copied to Form only after this wait, when the UI thread has already
                // assigned it.
                Assert.True(created.WaitOne(20000), "the window was not shown");
                Form = form;
            }

            /// <summary>Reads a private control of the window on its UI thread.</summary>
            public T Read<T>(string field, Func<Control, T> read)
            {
                // The control is looked up by field name, so renaming a field in MainForm breaks
                // these tests at run time rather than at compile time; the control is only touched
                // inside Invoke.
                var control = (Control)typeof(MainForm).GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(Form);
                // Invoke blocks until the UI thread has run read and then returns its value.
                return (T)Form.Invoke(new Func<T>(() => read(control)));
            }

            public string Status()
            {
                return Read("statusLabel", c => c.Text);
            }

            /// <summary>Waits for the update check to end; returns the status line.</summary>
            public string Finished()
            {
                string status = Status();
                // Status is reread on every poll; success starts with "Tudo pronto" and both
                // failure lines start with "Não foi possível", and after 30 seconds whatever
                // status is current is returned.
                WaitFor(() => (status = Status()).StartsWith("Tudo pronto") || status.StartsWith("Não foi possível"), 30);
                return status;
            }

            public void Click(string button)
            {
                // PerformClick runs on the UI thread through Read; the returned 0 only satisfies
                // the generic result.
                Read(button, c => { ((Button)c).PerformClick(); return 0; });
            }

            public bool Closed(int milliseconds)
            {
                // The thread ends when Application.Run returns, that is, once the window has
                // closed, so joining it tells whether the launcher shut itself.
                return thread.Join(milliseconds);
            }

            public void Dispose()
            {
                // A window that already closed, as after Play, is left alone; otherwise Close is
                // sent to the UI thread and the loop is given ten seconds to end.
                if (!Closed(0))
                {
                    Form.Invoke(new Action(Form.Close));
                    thread.Join(10000);
                }
            }
        }

        private string Log()
        {
            return File.ReadAllText(Installed("launcher.log"));
        }

        private void Install()
        {
            // One full update, so that later starts find a complete client and a saved checksum
            // cache.
            using (var launcher = new Launcher())
            {
                Assert.Equal("Tudo pronto!", launcher.Finished());
            }
        }

        [Fact]
        public void FirstStartInstallsEveryFile()
        {
            using (var launcher = new Launcher())
            {
                Assert.Equal("Nordezo", launcher.Form.Text);
                Assert.Equal(new System.Drawing.Size(780, 520), launcher.Form.ClientSize);
                Assert.Equal("Tudo pronto!", launcher.Finished());
                Assert.Equal("4 arquivo(s) atualizado(s).", launcher.Read("detailLabel", c => c.Text));
                Assert.True(launcher.Read("playButton", c => c.Enabled));
            }
            // Every installed copy must match its served file byte for byte.
            foreach (string file in Directory.GetFiles(server.Served, "*", SearchOption.AllDirectories))
            {
                Assert.Equal(File.ReadAllBytes(file), File.ReadAllBytes(Installed(file)));
            }
            Assert.Contains("4 arquivos no servidor, 4 para baixar", Log());
        }

        [Fact]
        public void LaterStartsFetchOnlyChangedFiles()
        {
            Install();
            string changed = Installed(Path.Combine("data", "things.dat"));
            // Appending changes both size and write time, so the cached checksum no longer applies
            // and only this one file should be fetched again.
            File.AppendAllText(changed, "local change");
            using (var launcher = new Launcher())
            {
                Assert.Equal("Tudo pronto!", launcher.Finished());
                Assert.Equal("1 arquivo(s) atualizado(s).", launcher.Read("detailLabel", c => c.Text));
            }
            Assert.Equal(File.ReadAllBytes(Path.Combine(server.Served, "data", "things.dat")), File.ReadAllBytes(changed));
            // A third start finds everything current and reports that nothing was updated.
            using (var launcher = new Launcher())
            {
                Assert.Equal("Tudo pronto!", launcher.Finished());
                Assert.Equal("O cliente está atualizado.", launcher.Read("detailLabel", c => c.Text));
            }
        }

        [Fact]
        public void ServerErrorOffersRetryAndKeepsAnInstallPlayable()
        {
            string hidden = server.Served + ".off";
            // Renaming the served folder makes the running server report the client folder as
            // missing.
            Directory.Move(server.Served, hidden);
            try
            {
                using (var launcher = new Launcher())
                {
                    Assert.Equal("Não foi possível baixar o cliente.", launcher.Finished());
                    Assert.Equal("Pasta do cliente não encontrada no servidor.", launcher.Read("detailLabel", c => c.Text));
                    Assert.True(launcher.Read("retryButton", c => c.Visible));
                    Assert.False(launcher.Read("playButton", c => c.Enabled));
                    // The log joins the status and the detail with two spaces and brackets the
                    // detail.
                    Assert.Contains("Não foi possível baixar o cliente.  (Pasta do cliente não encontrada no servidor.)", Log());

                    Directory.Move(hidden, server.Served);
                    launcher.Click("retryButton");
                    // Waiting for the status to leave the failure line first stops Finished from
                    // returning the old failure at once.
                    WaitFor(() => !launcher.Status().StartsWith("Não"), 10);
                    Assert.Equal("Tudo pronto!", launcher.Finished());
                    Assert.False(launcher.Read("retryButton", c => c.Visible));
                }

                // With a client now installed, the same server failure becomes a failed update
                // check, and Play stays enabled for the existing install.
                Directory.Move(server.Served, hidden);
                using (var launcher = new Launcher())
                {
                    Assert.Equal("Não foi possível verificar atualizações.", launcher.Finished());
                    Assert.True(launcher.Read("playButton", c => c.Enabled));
                }
            }
            finally
            {
                // Restoring the folder even when an assertion fails keeps the shared fixture
                // usable for the next tests.
                if (Directory.Exists(hidden))
                {
                    Directory.Move(hidden, server.Served);
                }
            }
        }

        [Fact]
        public void FileWhoseChecksumStaysWrongIsNotKept()
        {
            // DownloadFile is private and static, so it is called directly with a URL, a
            // destination and an expected checksum; the URL swaps updater.php for
            // files/Leia-me.txt on the same server.
            MethodInfo downloadFile = typeof(MainForm).GetMethod("DownloadFile", BindingFlags.Static | BindingFlags.NonPublic);
            string destination = Installed("Leia-me.txt");
            var failure = Assert.Throws<TargetInvocationException>(() => downloadFile.Invoke(null,
                new object[] { server.Url.Replace("updater.php", "files/Leia-me.txt"), destination, "00000000" }));
            // Reflection wraps the thrown exception, so the message is read from InnerException.
            Assert.Equal("arquivo corrompido no download", failure.InnerException.Message);
            Assert.False(File.Exists(destination));
            // Neither the destination nor its .download temporary file may remain.
            Assert.False(File.Exists(destination + ".download"));
        }

        [Fact]
        public void NewsLinksReplaceTheSiteLinks()
        {
            using (var launcher = new Launcher())
            {
                launcher.Finished();
                var links = (Dictionary<string, string>)typeof(MainForm)
                    .GetField("links", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(launcher.Form);
                // The test waits for the news link to change and then reads all four entries under
                // a lock on the dictionary.
                WaitFor(() => links["news"] == "https://nordezo.example/noticias", 10);
                lock (links)
                {
                    Assert.Equal("https://nordezo.example/inicio", links["site"]);
                    Assert.Equal("https://nordezo.example/wiki", links["wiki"]);
                    Assert.Equal("https://nordezo.example/index.php/account/create", links["register"]);
                    Assert.Equal("https://nordezo.example/noticias", links["news"]);
                }
            }
            // The log must carry no news line.
            Assert.DoesNotContain("Notícias:", Log());
        }

        [Fact]
        public void NewsPaneLinksOpenOutsideThePaneAndOnlyOnTheWeb()
        {
            string program = Installed("programa-local.sh");
            string started = Installed("programa-local.log");
            File.Delete(started);
            // The script writes a marker file only if something runs it.
            File.WriteAllText(program, "#!/bin/sh\necho iniciado > \"" + started + "\"\n");
            // chmod makes the script executable, so running it would really succeed.
            Process.Start("chmod", "+x \"" + program + "\"").WaitForExit();
            using (var launcher = new Launcher())
            {
                launcher.Finished();
                foreach (string link in new[] { "https://nordezo.example/wiki", program })
                {
                    // Each link is passed to the browser's protected OnNavigating as a click would
                    // pass it; the pane must cancel both the web link and the local path.
                    var click = new WebBrowserNavigatingEventArgs(new Uri(link), "");
                    launcher.Read("newsBrowser", c => typeof(WebBrowser)
                        .GetMethod("OnNavigating", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(c, new object[] { click }));
                    Assert.True(click.Cancel, "the pane followed " + link);
                }
            }
            // Mono's shell runs a plain path, as Windows' runs a file: link
            typeof(MainForm).GetMethod("OpenUrl", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, new object[] { program });
            // After OpenUrl is given the script path directly, the marker must still be absent
            // three seconds later.
            WaitFor(() => File.Exists(started), 3);
            Assert.False(File.Exists(started), "a local program was started from a news link");
        }

        [Fact]
        public void PlayStartsTheClientAndCloses()
        {
            using (var launcher = new Launcher())
            {
                Assert.Equal("Tudo pronto!", launcher.Finished());
                launcher.Click("playButton");
                // Play must close the window, which ends its thread.
                Assert.True(launcher.Closed(10000), "the launcher stayed open");
            }
            string started = Installed("client-started.log");
            WaitFor(() => File.Exists(started), 10);
            // The client records its arguments and working folder; the folder must be the
            // launcher's, without a trailing separator.
            Assert.Equal("argumentos: --launcher | pasta: " + launcherDir.TrimEnd(Path.DirectorySeparatorChar),
                         File.ReadAllText(started).Trim());
        }

        [Fact]
        public void LauncherInTheHomeFolderInstallsIntoEvneFen()
        {
            string home = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(home);
            File.Copy(Installed("MelreTix.exe"), Path.Combine(home, "MelreTix.exe"));
            // A separate mono process runs a copy of the exe in a fresh temporary folder that is
            // also HOME, and gets the server URL from its environment.
            var start = new ProcessStartInfo("mono", "MelreTix.exe") { WorkingDirectory = home, UseShellExecute = false };
            start.EnvironmentVariables["HOME"] = home;
            start.EnvironmentVariables["NORDEZO_UPDATER_URL"] = server.Url;
            using (Process launcher = Process.Start(start))
            {
                string client = Path.Combine(home, "EvneFen", "otclient_gl_x64.exe");
                string log = Path.Combine(home, "launcher.log");
                // The process is killed once launcher.log shows the success line, or after 30
                // seconds.
                WaitFor(() => File.Exists(log) && File.ReadAllText(log).Contains("Tudo pronto!"), 30);
                launcher.Kill();
                // The client must land in the EvneFen subfolder and not next to the exe.
                Assert.True(File.Exists(client));
                Assert.False(File.Exists(Path.Combine(home, "otclient_gl_x64.exe")));
            }
            Directory.Delete(home, true);
        }
    }
}
