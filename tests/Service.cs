/*
 * Runs RavKavSvc.exe and RemoteSam.exe under mono in a fresh temporary root, with simulated
 * readers and cards as folders that tests create and delete. The constructor builds the readers
 * folder, optionally one reader holding the test card, starts the service and blocks until its
 * HTTP port answers; Dispose kills whatever processes are still running and deletes the root.
 * Static helpers wrap the REST routes and unwrap their JSON, and Eventually is the shared polling
 * loop for both startup and background effects. The assembly attribute runs tests one at a time,
 * since each Service instance binds the same fixed ports.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RavKav.Tests
{
    /// <summary>
    /// RavKavSvc.exe started as the README starts it, on a reader folder of its own, with one
    /// SCM reader holding the test card unless told otherwise.
    /// </summary>
    internal sealed class Service : IDisposable
    {
        /// <summary>
        /// Ends in " 0", which NewsTests replaces to name a second reader.
        /// </summary>
        public const string Scm = "SCM Microsystems Inc. SCR35xx USB Smart Card Reader 0";
        public const string CardNumber = "1234567890";
        private static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// The trailing slash on the base address makes relative routes append to the service path
        /// instead of replacing its last segment.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient { BaseAddress = new Uri("http://localhost:8733/RavKavService/") };
        /// <summary>
        /// A new GUID per instance keeps each test's readers, cards and logs apart.
        /// </summary>
        public readonly string Root = Path.Combine(Path.GetTempPath(), "ravkav-" + Guid.NewGuid().ToString("N"));
        public readonly Process Process;
        /// <summary>
        /// Stays null until StartRemoteSam; Dispose skips a null process.
        /// </summary>
        private Process remoteSam;

        /// <summary>
        /// The readers folder must exist before the service starts, since its path goes into the
        /// service environment; the constructor returns only after port 8733 accepts or Eventually
        /// fails.
        /// </summary>
        public Service(bool withScmReader = true)
        {
            Directory.CreateDirectory(Readers);
            if (withScmReader)
                AddReader(Scm, "21120345", true);
            Process = Run("RavKavSvc.exe");
            WaitForPort(8733);
        }

        public string Readers => Path.Combine(Root, "readers");
        public string Log => Path.Combine(Root, "log");

        public string Card(string reader = Scm) => Path.Combine(Readers, reader, "card");

        public string[] ApduLog(string reader = Scm) => File.ReadAllLines(Path.Combine(Card(reader), "apdu.log"));

        public void AddReader(string name, string serial, bool withCard)
        {
            // Builds the reader under a dot-prefixed name and then renames it, so the real name
            // appears only once the serial file is written.
            var folder = Path.Combine(Readers, "." + name);
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "serial"), serial);
            Directory.Move(folder, Path.Combine(Readers, name));
            if (withCard)
                InsertCard(name);
        }

        public void InsertCard(string reader = Scm)
        {
            // Same pattern as AddReader: the card folder gets its real name only after every data
            // file is in place.
            var card = Path.Combine(Readers, reader, ".card");
            Directory.CreateDirectory(card);
            File.WriteAllText(Path.Combine(card, "number"), CardNumber);
            File.WriteAllText(Path.Combine(card, "CardAndHolderData.json"), "{\"CardEnvironment\":[{\"IsEmpty\":\"false\",\"RecBytes\":\"e1\"}]}");
            File.WriteAllText(Path.Combine(card, "CardContractsData.json"), "{\"CardContractsData\":[{\"RecBytes\":\"c1\"},{\"RecBytes\":\"c2\"}]}");
            File.WriteAllText(Path.Combine(card, "CardTransactions.json"), "{\"CardTransactionsData\":[{\"RecBytes\":\"d1\"}]}");
            File.WriteAllText(Path.Combine(card, "CardSpecialTransactions.json"), "{\"CardSpecialTransactionsData\":[{\"RecBytes\":\"f1\"}]}");
            File.WriteAllText(Path.Combine(card, "SmartCardCountersValues.json"), "{\"RecBytes\":\"0a\"}");
            Directory.Move(card, Card(reader));
        }

        public void StartRemoteSam()
        {
            // Waits for port 3321 so callers never reach the SAM before it listens.
            remoteSam = Run("RemoteSam.exe");
            WaitForPort(3321);
        }

        public void StopRemoteSam()
        {
            remoteSam.Kill();
            remoteSam.WaitForExit();
        }

        /// <summary>What a web page does first: the version, the readers, then reader 0 selected.</summary>
        public static void Open(string version = "1")
        {
            Get("VersionDetailsGetRest/" + version);
            Get("SmartCardReadersGetAllRest");
            Post("SmartCardReaderSelectRest/0");
        }

        /// <summary>The string a route answers, unwrapped from {"...Result": ..} where it is wrapped.</summary>
        public static string Get(string route)
        {
            // Blocks on the task; any non-success status throws here.
            return Value(Http.GetStringAsync(route).Result);
        }

        public static string Post(string route, string json = "{}")
        {
            // Unlike Get, no status check: error bodies are unwrapped and returned like any other.
            return Value(Http.PostAsync(route, new StringContent(json, Encoding.UTF8, "application/json")).Result.Content.ReadAsStringAsync().Result);
        }

        public static JObject Contract(string route, string token)
        {
            // Parses the unwrapped text again, so a contract route must answer with a JSON object.
            return JObject.Parse(Post(route, new JObject { ["token"] = token, ["serverUrl"] = "" }.ToString()));
        }

        public string[] LogEntries()
        {
            // File names must be integers, or int.Parse throws; numeric order puts 10.log after
            // 9.log.
            return Directory.GetFiles(Log, "*.log", SearchOption.AllDirectories).OrderBy(file => int.Parse(Path.GetFileNameWithoutExtension(file))).Select(File.ReadAllText).ToArray();
        }

        /// <summary>Waits for what a background job does (hot-plug, news) to show.</summary>
        public static void Eventually(Func<bool> condition)
        {
            // Up to 100 tries 100 ms apart, about ten seconds, then one last check decides the
            // assertion.
            for (int i = 0; i < 100 && !condition(); i++)
                Thread.Sleep(100);
            Assert.True(condition());
        }

        public void Dispose()
        {
            // Kills only the processes that exist and still run, and waits for each, before the
            // root they use is deleted.
            foreach (var process in new[] { Process, remoteSam }.Where(p => p != null && !p.HasExited))
            {
                process.Kill();
                process.WaitForExit();
            }
            Directory.Delete(Root, true);
        }

        private static string Value(string json)
        {
            // An empty body becomes "".
            var token = json.Length == 0 ? null : JToken.Parse(json);
            // A one-property object such as {"GetResult":"x"} yields "x"; objects with more
            // properties come back as JSON text.
            if (token is JObject wrapped && wrapped.Count == 1)
                token = wrapped.Properties().First().Value;
            return token == null ? "" : token.ToString();
        }

        private Process Run(string exe)
        {
            // Working directory and reader folder both sit in Root, so no run touches another's
            // files.
            var info = new ProcessStartInfo("mono", Path.Combine(Bin, exe)) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = Root };
            info.EnvironmentVariables["RAVKAV_READERS"] = Readers;
            info.EnvironmentVariables["LD_LIBRARY_PATH"] = Bin;
            // Points the event log at Root's log folder, which LogEntries reads back.
            info.EnvironmentVariables["MONO_EVENTLOG_TYPE"] = "local:" + Log;
            var process = Process.Start(info);
            // Redirected output is drained with empty handlers so a full pipe cannot stall the
            // child.
            process.OutputDataReceived += (sender, e) => { };
            process.ErrorDataReceived += (sender, e) => { };
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            return process;
        }

        private static void WaitForPort(int port)
        {
            // A successful connect, closed at once, means the port listens; a refused connect only
            // retries.
            Eventually(() =>
            {
                try
                {
                    using (new TcpClient("localhost", port))
                        return true;
                }
                catch (SocketException)
                {
                    return false;
                }
            });
        }
    }
}
