/*
 * Provides shared setup for the updater tests: one update server process for the "updater"
 * collection and, for each test, a temp folder, a moved-aside settings file and a local config
 * aimed at that server. UpdateServer runs first as the collection fixture and publishes its
 * address in the static Url. The UpdaterTest constructor writes that address into
 * RennoRex.local.config before tests use the library or Run the exe.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Xml.Linq;
using SOLVOFENUpdaterUtilities;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RennoRex.Tests
{
    /// <summary>
    /// The collection makes xUnit build one UpdateServer before its first test and dispose it after
    /// the last. Tests run serially because they share one settings file and one config file.
    /// </summary>
    [CollectionDefinition("updater")]
    public class UpdaterCollection : ICollectionFixture<UpdateServer>
    {
    }

    /// <summary>
    /// The stand-in update server of stubs/, on a free port of 127.0.0.1 while the tests run.
    /// </summary>
    public sealed class UpdateServer : IDisposable
    {
        public static string Url;
        private readonly Process _server;

        public UpdateServer()
        {
            // Binding to port 0 lets the OS pick a free port, which is read back and released so
            // the Python server can take it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            Url = "http://127.0.0.1:" + port + "/Updates.asmx";
            _server = Process.Start(new ProcessStartInfo("python3", "\"" + Path.Combine(UpdaterTest.Stubs, "updateserver.py") + "\" " + port)
            {
                UseShellExecute = false,
                RedirectStandardError = true
            });
            // Standard error is redirected, so it is read asynchronously to keep the pipe from
            // filling and blocking the server.
            _server.BeginErrorReadLine();
            // Polls up to 100 times at 100 ms, about 10 seconds, until a connection succeeds. If
            // none does, the constructor returns without an error.
            for (var tries = 0; tries < 100; tries++)
            {
                try
                {
                    using (new TcpClient("127.0.0.1", port))
                    {
                        return;
                    }
                }
                catch (SocketException)
                {
                    Thread.Sleep(100);
                }
            }
        }

        public void Dispose()
        {
            _server.Kill();
            _server.WaitForExit();
        }
    }

    /// <summary>
    /// Each test starts on an empty settings file, in the updater's folder of this machine; the file
    /// that was there is put back afterwards. Run() starts RennoRex.exe under Mono as the README does, against
    /// the stand-in update server.
    /// </summary>
    public abstract class UpdaterTest : IDisposable
    {
        protected static readonly string Exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "RennoRex.exe");
        internal static readonly string Stubs = FindStubs();
        private static readonly string SettingsFile = Path.Combine(UpdaterHelpers.UpdaterFolder, "ProductSettings.xml");
        protected readonly string Temp = Path.Combine(Path.GetTempPath(), "rennorex-test-" + Guid.NewGuid().ToString("N"));
        private readonly string _backup;

        protected UpdaterTest()
        {
            Directory.CreateDirectory(Temp);
            _backup = Path.Combine(Temp, "ProductSettings.xml");
            if (File.Exists(SettingsFile))
            {
                // Moving the existing file aside means each test starts with no settings file at
                // all.
                File.Move(SettingsFile, _backup);
            }
            WriteLocalConfig(UpdateServer.Url, null);
        }

        protected static KeyValuePair<string, string> Pair(string name, string version)
        {
            return new KeyValuePair<string, string>(name, version);
        }

        protected static ProductUpdateViewModel Update(string name, string version)
        {
            return new ProductUpdateViewModel(Pair(name, version));
        }

        protected static void StoreNextVersion(KeyValuePair<string, string> product, string nextVersion)
        {
            using (var update = new ProductUpdateViewModel(product))
            {
                update.NextVersion = nextVersion;
                update.SaveToSettingsFile();
            }
        }

        /// <summary>
        /// Sets ManualModeOnly of a product's entry, as a hand edit of the settings file would.
        /// </summary>
        protected static void SetManualModeOnly(KeyValuePair<string, string> product)
        {
            var document = XDocument.Load(SettingsFile);
            // Single throws unless exactly one entry matches the name and version, so the entry
            // must already exist.
            document.Root.Elements().Single(e => (string)e.Attribute("Name") == product.Key && (string)e.Attribute("Version") == product.Value)
                .SetElementValue("ManualModeOnly", true);
            document.Save(SettingsFile);
        }

        protected static void WriteLocalConfig(string webService, string updateServer)
        {
            File.WriteAllText(Path.Combine(Path.GetDirectoryName(Exe), "RennoRex.local.config"),
                "<appSettings>\n  <add key=\"tscupdater_webservice\" value=\"" + webService + "\" />\n" +
                (updateServer == null ? "" : "  <add key=\"UpdateServer\" value=\"" + updateServer + "\" />\n") +
                "</appSettings>\n");
        }

        protected int Run(params string[] args)
        {
            var info = new ProcessStartInfo("mono", "\"" + Exe + "\" " + string.Join(" ", args.Select(a => "\"" + a + "\"")))
            {
                UseShellExecute = false
            };
            // MONO_IOMAP=all makes Mono match file paths regardless of case or backslashes. The
            // other variables point the event log, XDG_DATA_HOME and SCHTASKS_DIR into Temp.
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            info.EnvironmentVariables["MONO_EVENTLOG_TYPE"] = "local:" + Path.Combine(Temp, "eventlog");
            info.EnvironmentVariables["XDG_DATA_HOME"] = Temp;
            info.EnvironmentVariables["SCHTASKS_DIR"] = Path.Combine(Temp, "tasks");
            // Putting Stubs first, with the Unix ':' separator, lets programs in that folder
            // shadow those of the same name elsewhere on PATH.
            info.EnvironmentVariables["PATH"] = Stubs + ":" + Environment.GetEnvironmentVariable("PATH");
            using (var process = Process.Start(info))
            {
                process.WaitForExit();
                return process.ExitCode;
            }
        }

        private static string FindStubs()
        {
            var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            // Walks up from the output folder to the first ancestor holding a stubs folder. If
            // there is none, dir becomes null past the root and the loop throws.
            while (!Directory.Exists(Path.Combine(dir.FullName, "stubs")))
            {
                dir = dir.Parent;
            }
            return Path.Combine(dir.FullName, "stubs");
        }

        public virtual void Dispose()
        {
            // The settings file a test wrote is deleted and the backup moved back, and only then
            // is Temp removed, since the backup lives inside it.
            File.Delete(SettingsFile);
            if (File.Exists(_backup))
            {
                File.Move(_backup, SettingsFile);
            }
            Directory.Delete(Temp, true);
        }
    }
}
