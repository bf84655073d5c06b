/*
 * Supplies the Avalonia headless test application. The attribute points the runner at
 * BuildAvaloniaApp, per-assembly isolation keeps one App for every test, and parallel runs are off
 * because all tests share that App, its database, the stub and the UDP port. Prepare runs inside
 * BuildAvaloniaApp before App is configured, so the new database already holds its settings when
 * the App starts. The helpers let tests run the UI thread while waiting, read and queue at the
 * stub, and send UDP datagrams to the App.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Avalonia;
using Avalonia.Headless;
using Avalonia.ReactiveUI;
using Avalonia.Threading;
using Newtonsoft.Json.Linq;
using SecondScreen.Database;
using Xunit;

[assembly: AvaloniaTestApplication(typeof(SecondScreen.Tests.TestApp))]
[assembly: AvaloniaTestIsolation(AvaloniaTestIsolationLevel.PerAssembly)]
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SecondScreen.Tests
{
    /// <summary>
    /// Starts the program's own App once for all tests under the headless platform, on a new
    /// database whose settings point at the middleware stand-in, with short intervals.
    /// </summary>
    public static class TestApp
    {
        public const string DeviceName = "TestScreen";
        public static readonly string DataFolder = Path.Combine(AppContext.BaseDirectory, "Data");
        public static string PromotionsFolder { get; private set; }
        public static string StubUri { get; private set; }
        public static int UdpPort { get; private set; }
        public static string RebootLog { get; private set; }
        private static readonly HttpClient http = new HttpClient();

        public static AppBuilder BuildAvaloniaApp()
        {
            // The database and the stand-in are made once, even if the builder is asked for again.
            if (StubUri == null)
            {
                Prepare();
            }
            // Turning headless drawing off renders with Skia, so bitmaps decode with their real
            // pixel sizes, which the ad tests compare.
            return AppBuilder.Configure<App>()
                .UseSkia()
                .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false })
                .UseReactiveUI();
        }

        private static void Prepare()
        {
            // File.Delete does nothing when the file is missing, and otherwise makes the App start
            // on a new database.
            File.Delete(Path.Combine(AppContext.BaseDirectory, "SecondScreen.db"));
            // The stub serves this folder, and tests add and delete promotion files in it.
            PromotionsFolder = Directory.CreateTempSubdirectory("promotions").FullName;
            foreach (string file in new[] { "first.png", "second.png", "clip.mp4" })
            {
                File.Copy(Path.Combine(DataFolder, file), Path.Combine(PromotionsFolder, file));
            }

            // Port 0 lets the system pick a free port, and the address read from Urls after
            // StartAsync is the one actually bound.
            var stub = MiddlewareStub.Create(new[] { "--urls", "http://127.0.0.1:0", "--Folder", PromotionsFolder, "--Username", "tester", "--Password", "secret" });
            stub.StartAsync().Wait();
            StubUri = stub.Urls.First();

            // HardReboot must reach the stand-in script only.
            string stubsBin = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../stubs/bin"));
            Environment.SetEnvironmentVariable("PATH", stubsBin + ":" + Environment.GetEnvironmentVariable("PATH"));
            RebootLog = Path.Combine(PromotionsFolder, "..", "reboot-" + Guid.NewGuid() + ".log");
            Environment.SetEnvironmentVariable("REBOOT_LOG", RebootLog);

            // Binding port 0 and closing again finds a port that was free at that moment, which
            // the App is then told to listen on.
            using (var probe = new UdpClient(0))
            {
                UdpPort = ((System.Net.IPEndPoint)probe.Client.LocalEndPoint).Port;
            }
            StoreSettings(("Name", DeviceName), ("MiddlewareUri", StubUri), ("MiddlewareUsername", "tester"), ("MiddlewarePassword", "secret"),
                ("MiddlewareSendHeartbeat", "1"), ("MiddlewareSendMessages", "1"), ("MiddlewareUpdatePromotions", "2"),
                ("UDPPort", UdpPort.ToString()), ("ImageDisplayTime", "1"), ("StatusFlashDelay", "2"));
        }

        public static App App => (App)Application.Current;

        /// <summary>
        /// Only adds rows, so storing a name twice gives two rows for it.
        /// </summary>
        public static void StoreSettings(params (string Name, string Value)[] settings)
        {
            using (var db = new EFDBContext())
            {
                foreach (var (name, value) in settings)
                {
                    db.Settings.Add(new Setting { Name = name, Value = value });
                }
                db.SaveChanges();
            }
        }

        /// <summary>
        /// Runs the UI thread's jobs until the condition holds, for at most the given seconds.
        /// </summary>
        public static bool WaitFor(Func<bool> condition, double seconds)
        {
            // Tests call this from AvaloniaFact methods on the UI thread, so running its jobs here
            // lets the App's timers and posted updates go on while a test waits. Zero or fewer
            // seconds returns false without checking.
            DateTime end = DateTime.UtcNow.AddSeconds(seconds);
            while (DateTime.UtcNow < end)
            {
                Dispatcher.UIThread.RunJobs();
                if (condition())
                {
                    return true;
                }
                Thread.Sleep(20);
            }
            return false;
        }

        public static void Pause(double seconds)
        {
            // Keeps the UI thread running instead of sleeping through the pause.
            WaitFor(() => false, seconds);
        }

        /// <summary>
        /// What the stand-in has kept of a device: heartbeats, metadata and message batches.
        /// </summary>
        public static JObject Received(string name = DeviceName)
        {
            // Blocks on the request. A name the stub has not seen gets empty lists.
            return JObject.Parse(http.GetStringAsync($"{StubUri}/stub/received/{name}").Result);
        }

        public static void QueueCommand(string command)
        {
            // Throws if the stub does not answer with success.
            http.PostAsync($"{StubUri}/stub/commands/{DeviceName}/{command}", null).Result.EnsureSuccessStatusCode();
        }

        public static void SendUdp(string text)
        {
            using (var udp = new UdpClient())
            {
                byte[] bytes = Encoding.UTF8.GetBytes(text);
                // Sends the text as one datagram to the App's port on loopback.
                udp.Send(bytes, bytes.Length, "127.0.0.1", UdpPort);
            }
        }
    }
}
