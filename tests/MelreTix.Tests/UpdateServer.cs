/*
 * A class fixture that starts a Python update server on a free loopback port. The server serves a
 * temporary copy of the sample client folder and a news file, and the launcher is pointed at it
 * through NORDEZO_UPDATER_URL. The stubs folder is found by walking up from the test output
 * folder. Dispose kills the server and deletes the copy. The assembly attribute turns off parallel
 * runs, so tests that share this server and the launcher folder never overlap.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MelreTix.Tests
{
    /// <summary>
    /// stubs/update_server.py on a free loopback port, serving a temporary copy
    /// of stubs/client (with the built game client stand-in) and stubs/news.json.
    /// </summary>
    public sealed class UpdateServer : IDisposable
    {
        public readonly string Served;
        public readonly string Url;
        private readonly Process process;

        public UpdateServer()
        {
            string root = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(root, "stubs", "update_server.py")))
            {
                // Moves up one parent folder per pass until stubs/update_server.py is found.
                root = Path.GetDirectoryName(root.TrimEnd(Path.DirectorySeparatorChar));
            }
            string stubs = Path.Combine(root, "stubs");
            Served = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            string sample = Path.Combine(stubs, "client");
            foreach (string file in Directory.GetFiles(sample, "*", SearchOption.AllDirectories))
            {
                // Each copy keeps its path relative to the sample folder under Served, and
                // subfolders are created first.
                string copy = Served + file.Substring(sample.Length);
                Directory.CreateDirectory(Path.GetDirectoryName(copy));
                File.Copy(file, copy);
            }
            // Binding port 0 lets the system pick a free port, which is read and then released for
            // the server to bind.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            process = Process.Start(new ProcessStartInfo("python3",
                string.Format("\"{0}\" {1} \"{2}\" \"{3}\"", Path.Combine(stubs, "update_server.py"), port,
                              Served, Path.Combine(stubs, "news.json")))
            {
                UseShellExecute = false, RedirectStandardOutput = true
            });
            process.StandardOutput.ReadLine();   // "update server on ..." once it listens
            Url = "http://127.0.0.1:" + port + "/updater.php";
            // Setting the variable in this process lets the MainForm instances the tests create
            // find the server.
            Environment.SetEnvironmentVariable("NORDEZO_UPDATER_URL", Url);
        }

        public void Dispose()
        {
            process.Kill();
            Directory.Delete(Served, true);
        }
    }
}
