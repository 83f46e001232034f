/*
 * Builds the surroundings the services read, once for the whole "services" collection: a registry
 * kept under a temp folder, a PATH entry for the batch-file runner, a copy of the data files, an
 * API server on a free loopback port and a freshly built sqlite database. Tests use the helpers to
 * write registry values, read and replace the JSON queue files the server serves, read the calls
 * log and fire a service's timer by reflection. Dispose stops the server.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;

using Microsoft.Win32;
using Newtonsoft.Json.Linq;

namespace BackEnd.Tests
{
    /// <summary>
    /// What the services find on a pharmacy's PC: the registry values that setup writes (in a registry of the test's own),
    /// the company API (the stand-in server on a free port, with the queues copied from stubs/data) and the Kroll database.
    /// </summary>
    public sealed class TestEnvironment : IDisposable
    {
        /// <summary>
        /// The "N" format gives 32 hex digits with no hyphens, so each instance gets its own
        /// folder.
        /// </summary>
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "backend-tests-" + Guid.NewGuid().ToString("N"));
        public readonly string ApiUrl;
        public static readonly string Data = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data");
        private readonly ApiServer.Server server;

        public TestEnvironment()
        {
            // Mono keeps its Registry class's values under this path, so registry writes land
            // inside the temp folder.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Folder, "registry"));
            // the Windows shell stand-in that runs the services' batch files
            Environment.SetEnvironmentVariable("PATH", Path.GetFullPath(Path.Combine(Data, "../../../../../../stubs/windows")) + ":" + Environment.GetEnvironmentVariable("PATH"));
            Directory.CreateDirectory(Path.Combine(Folder, "files"));
            foreach (string file in Directory.GetFiles(Data, "*", SearchOption.AllDirectories))
                File.Copy(file, Path.Combine(Folder, file.Substring(Data.Length + 1)));

            // Port 0 makes the OS pick a free port, and the listener is stopped so the server can
            // bind it.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            ApiUrl = "http://localhost:" + port;
            server = new ApiServer.Server(port, Folder);
            server.Start();

            // Runs in the current working directory and rebuilds kroll.db from kroll.sql, so each
            // run starts from the same rows.
            Run("sh", "-c \"rm -f kroll.db && sqlite3 kroll.db < kroll.sql\"");
            Directory.CreateDirectory("c:/logs");
        }

        public void SetRegistry(string app, params string[] pairs)
        {
            // Removing the whole key first drops values a previous test set; false means a missing
            // key is not an error.
            Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\SmartPaper\" + app, false);
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\SmartPaper\" + app))
            {
                key.SetValue("company_code", "C1");
                key.SetValue("company_api_url", ApiUrl);
                key.SetValue("company_licensekey", "KEY1");
                // Names and values alternate, so "store_code", "S100" sets store_code to S100; the
                // array must have an even length.
                for (int i = 0; i < pairs.Length; i += 2)
                    key.SetValue(pairs[i], pairs[i + 1]);
            }
        }

        public JArray Queue(string file)
        {
            // Reads from disk on every call, so it shows what the server has written since.
            return JArray.Parse(File.ReadAllText(Path.Combine(Folder, file)));
        }

        public void SetQueue(string file, JArray rows)
        {
            File.WriteAllText(Path.Combine(Folder, file), rows.ToString());
        }

        public string Calls()
        {
            string path = Path.Combine(Folder, "calls.log");
            // Gives an empty string when no call has been logged yet.
            return File.Exists(path) ? File.ReadAllText(path) : "";
        }

        public static void Run(string file, string arguments)
        {
            Process process = Process.Start(new ProcessStartInfo(file, arguments) { UseShellExecute = false });
            process.WaitForExit();
        }

        /// <summary>Runs one tick of a service's own timer</summary>
        public static void Tick(object service)
        {
            // The lookup includes non-public methods, and null is passed as the timer callback's
            // single argument.
            service.GetType().GetMethod("objtimer_Elapsed", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .Invoke(service, new object[] { null });
        }

        public void Dispose()
        {
            server.Stop();
        }
    }

    /// <summary>
    /// xUnit creates one TestEnvironment for every class in the "services" collection and disposes
    /// it after the last of them.
    /// </summary>
    [Xunit.CollectionDefinition("services")]
    public class ServicesCollection : Xunit.ICollectionFixture<TestEnvironment> { }
}
