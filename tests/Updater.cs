/*
 * Runs the built updater as a separate mono process in a fresh temp folder that holds copies of
 * every dll and exe from the test output, so each run has its own build.txt, config, logs and
 * workspace. Run writes a config that points every server address at a StubServer on a free
 * loopback port. It then answers the updater's message boxes by finding windows titled BUDS2
 * Update with xdotool and typing the given keys into them one after another. Parallel test runs
 * are switched off for the whole assembly, since a title search sees every window on the display
 * and would answer another run's boxes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BUDS2
{
    // The built updater, copied with its stand-ins to a folder of its own and run there as its own process
    class Updater
    {
        public static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// A new Guid per instance, written as 32 hex digits, gives each Updater a folder of its
        /// own.
        /// </summary>
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "BUDS2_" + Guid.NewGuid().ToString("N"));
        public readonly int Port = FreePort();
        /// <summary>
        /// Number of boxes answered so far, which is also the index of the next key to send.
        /// </summary>
        public int Boxes;

        public Updater(string build)
        {
            Directory.CreateDirectory(Folder);
            foreach (string file in Directory.GetFiles(Bin, "*.dll").Concat(Directory.GetFiles(Bin, "*.exe")))
            {
                File.Copy(file, Path.Combine(Folder, Path.GetFileName(file)));
            }
            // With a null build no build.txt is written, and UpdaterTests then expects the updater
            // to log current build 0.
            if (build != null)
            {
                File.WriteAllText(Path.Combine(Folder, "build.txt"), build + "\n");
            }
        }

        public string Workspace => Path.Combine(Folder, "workspace");

        public string Log => File.ReadAllText(Path.Combine(Folder, "logs", "BUDS2_Update.log"));

        /// <summary>
        /// Binding to port 0 lets the OS pick a free port; the listener is stopped again so that
        /// StubServer can bind the same port.
        /// </summary>
        static int FreePort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        // Runs the updater against the stand-in server publishing that build (none: no server) and
        // answers each box that it shows with the next key; fails on a box too many
        public void Run(int? published, string argument, string download = "/download/BUDS2/BUDS2_Setup.exe", params string[] keys)
        {
            string server = "http://127.0.0.1:" + Port;
            // download_path is Workspace with a trailing slash, and the tests look in Workspace
            // for the saved and started installer.
            File.WriteAllText(Path.Combine(Folder, "BUDS2_Update.exe.config"),
                "<configuration><appSettings>" +
                "<add key=\"data_server_url\" value=\"" + server + "/app/buds2data\" />" +
                "<add key=\"license_server_url\" value=\"" + server + "/app/buds2server\" />" +
                "<add key=\"download_url\" value=\"" + server + download + "\" />" +
                "<add key=\"download_path\" value=\"" + Workspace + "/\" />" +
                "</appSettings></configuration>");
            HashSet<string> answered = new HashSet<string>();
            using (published == null ? null : new StubServer(Port, published.Value, Path.Combine(Bin, "BUDS2.exe")))
            using (Process updater = Process.Start(new ProcessStartInfo("mono", "BUDS2_Update.exe " + argument) { WorkingDirectory = Folder, UseShellExecute = false }))
            {
                try
                {
                    Stopwatch clock = Stopwatch.StartNew();
                    // Checks for the process's exit every 300 ms, looking for new boxes between
                    // checks, and fails after 60 seconds.
                    while (!updater.WaitForExit(300))
                    {
                        Assert.True(clock.Elapsed.TotalSeconds < 60, "the updater did not exit");
                        foreach (string box in Xdotool("search --name \"^BUDS2 Update$\"").Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries))
                        {
                            // Each window id is answered only once, so a box that stays open
                            // across polls gets no second key, and a box beyond the given keys
                            // fails the test.
                            if (answered.Add(box))
                            {
                                Assert.True(Boxes < keys.Length, "a box too many");
                                Thread.Sleep(500);
                                Xdotool("key --window " + box + " " + keys[Boxes++]);
                            }
                        }
                    }
                }
                finally
                {
                    // Kills the updater when an assertion throws, so the process doesn't outlive
                    // the test.
                    if (!updater.HasExited)
                    {
                        updater.Kill();
                    }
                }
            }
            // Fewer boxes than keys fails too.
            Assert.Equal(keys.Length, Boxes);
        }

        static string Xdotool(string arguments)
        {
            using (Process xdotool = Process.Start(new ProcessStartInfo("xdotool", arguments) { UseShellExecute = false, RedirectStandardOutput = true }))
            {
                // Standard output is read to its end before WaitForExit, since waiting first could
                // block forever once xdotool filled the pipe.
                string output = xdotool.StandardOutput.ReadToEnd();
                xdotool.WaitForExit();
                return output;
            }
        }
    }
}
