/*
 * Gives each test a driver instance loaded as the host loads it, plus a way to call that
 * instance's HTTP routes over loopback. The static constructor publishes the per-process
 * application root and CWS port as environment variables before any instance exists. Each
 * constructor then derives the instance's data directory and API base from its driver id. A full
 * load records raised events and property changes into thread-safe collections, because the driver
 * raises them from background work. WaitFor polls for such background effects, and Dispose
 * releases whichever of controller or entity was built.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using Crestron.DeviceDrivers.SDK;
using Sellevan.Chome.UiDynamic;
using Xunit;

namespace Sellevan.UiDynamic.Tests.Driver
{
    /// <summary>
    /// Loads the driver as the host does, under an application root and CWS port of the test's own.
    /// </summary>
    public sealed class DriverHost : IDisposable
    {
        /// <summary>
        /// A new GUID per process keeps each run's data, HTML and log files apart from earlier runs
        /// under the temp folder.
        /// </summary>
        public static readonly string AppRoot = Path.Combine(Path.GetTempPath(), "uidynamic-tests-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Static, so every instance in the process shares this one port and the CWS base built on
        /// it.
        /// </summary>
        public static readonly int Port = Engine.Loopback.FreePort();
        /// <summary>
        /// One client is shared by every Send rather than built per request.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient();

        static DriverHost()
        {
            // Set before any Crestron stand-in reads them: the paths are fixed once per process.
            Environment.SetEnvironmentVariable("CRESTRON_APP_ROOT", AppRoot);
            Environment.SetEnvironmentVariable("CWS_PORT", Port.ToString());
        }

        /// <summary>Loads through the entry point, or, for a test that needs the entity itself, builds it directly.</summary>
        public DriverHost(string driverId, bool entityOnly = false)
        {
            DataDirectory = Path.Combine(AppRoot, "data", driverId);
            var args = new DriverControllerCreationArgs { DriverId = driverId, DriverDataDirectoryPath = DataDirectory };
            // For driver id "load" this gives the base for that instance's routes, ending in
            // ".../R1_CHUIDYNAMIC_load/SELLEVAN.UiDynamic/2/", and Send appends a route such as
            // "version".
            Api = "http://127.0.0.1:" + Port + "/cws/R1_CHUIDYNAMIC_" + driverId + "/SELLEVAN.UiDynamic/2/";
            if (entityOnly)
            {
                // Entity-only: Controller stays null and no handlers are attached, so Events and
                // Properties stay empty for these tests.
                Entity = new UiDynamicEntity(args, DriverImplementationResources.FromCreationArgs(args, typeof(UiDynamicEntryPoint)));
                return;
            }

            Controller = new UiDynamicEntryPoint().CreateDriverControllerInstance(args);
            // The driver may raise these from background threads, hence the concurrent bag and
            // queue.
            Controller.EventRaised += (s, e) => Events.Add(e.Id);
            Controller.PropertyChanged += (s, e) => Properties.Enqueue(e.Id + "=" + e.Value);
        }

        public DriverController Controller { get; }
        public UiDynamicEntity Entity { get; }
        public string DataDirectory { get; }
        public string Api { get; }
        public ConcurrentBag<string> Events { get; } = new ConcurrentBag<string>();
        public ConcurrentQueue<string> Properties { get; } = new ConcurrentQueue<string>();

        public (HttpStatusCode Status, string Body) Send(string method, string route, string body = null)
        {
            var request = new HttpRequestMessage(new HttpMethod(method), Api + route);
            if (body != null)
            {
                request.Content = new StringContent(body, Encoding.UTF8, "application/json");
            }

            // Blocks on the async calls. HttpClient does not throw on a non-2xx status, so tests
            // get 400, 401 or 404 back as values to assert on.
            var response = Http.SendAsync(request).GetAwaiter().GetResult();
            return (response.StatusCode, response.Content.ReadAsStringAsync().GetAwaiter().GetResult());
        }

        /// <summary>Waits for work the driver starts in the background.</summary>
        public static void WaitFor(Func<bool> condition)
        {
            // Up to 100 checks 100 ms apart, about ten seconds in all, stopping as soon as the
            // condition holds.
            for (var i = 0; i < 100 && !Holds(condition); i++)
            {
                Thread.Sleep(100);
            }

            // One more check outside Holds, so a timeout fails the test and an IOException here
            // surfaces as the failure.
            Assert.True(condition());
        }

        private static bool Holds(Func<bool> condition)
        {
            try
            {
                return condition();
            }
            catch (IOException)
            {
                // An IOException counts as "not yet", for example a file the driver is still
                // writing.
                return false;
            }
        }

        public void Dispose()
        {
            // Only one of the two was built, so the other is null and skipped.
            Controller?.Dispose();
            Entity?.Dispose();
        }
    }
}
