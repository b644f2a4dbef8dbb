using System;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Sellevan.Chome.UiDynamic.Cws;
using Sellevan.Core.Data;
using Sellevan.Core.Data.Sqlite.Mono;
using Sellevan.Core.Utils;
using Sellevan.Licencing.Common.Models;
using Sellevan.Logging.Abstractions;
using Sellevan.LicencingServer.Client;
using Newtonsoft.Json.Linq;
using Crestron.SimplSharp;
using Crestron.SimplSharp.CrestronIO;

namespace Sellevan.Chome.UiDynamic.Licensing
{
    /// <summary>
    /// This class resolves the licence state for one product id. It holds one licensing client at a
    /// time, and Dispose releases that client and clears the key it was built for.
    /// </summary>
    public class LicenceManager : IDisposable
    {
        /// <summary>
        /// The activate query string is appended directly after the trailing slash.
        /// </summary>
        private const string LicenceServerUrl = "https://licensing.example/licenceapi/";
        private const string LicenceDbFileName = "SELLEVAN_db";

        /// <remarks>
        /// Upper bound on a licence server round trip, so a server that
        /// never answers cannot hang initialisation.
        /// </remarks>
        private const int LicenceCheckTimeoutMs = 20000;

        /// <remarks>
        /// How long to wait for the client's LicensingChanged callback
        /// before reading its state.
        /// </remarks>
        private const int LicensingSettleMs = 2000;

        private readonly string _productId;
        private readonly ILog _log;

        private LicencingServerClient _client;
        /// <summary>
        /// The key is compared ordinally, so a key differing only by case rebuilds the client.
        /// </summary>
        private string _initialisedKey;

        /// <summary>
        /// The resolved licence state.
        /// </summary>
        public LicenceState State { get; private set; }

        /// <summary>
        /// Why the state is what it is, for display and for the log. Null
        /// while a check is still in progress or when licensed.
        /// </summary>
        public string FailureReason { get; private set; }

        public bool IsLicensed
        {
            get { return State == LicenceState.Licensed; }
        }

        /// <summary>
        /// The licensing client, built for the key last passed to Initialize.
        /// </summary>
        public LicencingServerClient Client
        {
            get { return _client; }
        }

        /// <summary>
        /// The key the client is live with.
        /// </summary>
        public string ActiveLicenceKey
        {
            get { return _client == null ? null : _client.ActiveLicenceKey; }
        }

        /// <remarks>
        /// Raised whenever the client reports that its licence state changed.
        /// </remarks>
        public event EventHandler LicensingChanged;

        public LicenceManager(string productId, ILog log = null)
        {
            _productId = productId;
            _log = log ?? new CrestronConsoleLog();

            // Nothing is known until a key is checked; the enum's default would read as Licensed.
            State = LicenceState.Unverified;
        }

        /// <summary>
        /// Checks the key directly against the licence server, falling back
        /// to the client's cached licence when the server cannot be reached.
        /// </summary>
        public bool Initialize(string licenceKey)
        {
            // A client already live for this key is reused rather than
            // rebuilt, since the Product Wrapper holds that instance.
            if (_client != null && string.Equals(_initialisedKey, licenceKey, StringComparison.Ordinal))
            {
                CrestronConsole.PrintLine("[UiDynamic] Licence client already live for this key — reusing it. (Disposing it would strand the Product Wrapper, which holds this instance.)");
                return IsLicensed;
            }

            if (_client != null)
            {
                CrestronConsole.PrintLine("[UiDynamic] Licence key changed — rebuilding the licensing client. The Product Wrapper still holds the previous one; restart the driver to re-seat it.");
            }

            // The old client is released before anything else, including on the empty-key path.
            // That path leaves no client, so the next call always goes through here again.
            Dispose();

            _initialisedKey = licenceKey;

            // State is reset before any return, so a Licensed result never survives into a check
            // for another key.
            State = LicenceState.Unverified;
            FailureReason = null;

            if (string.IsNullOrEmpty(licenceKey))
            {
                State = LicenceState.Rejected;
                FailureReason = "No licence key was entered.";
                CrestronConsole.PrintLine("[UiDynamic] Licence check: no key entered.");
                return false;
            }

            // The hardware id and the domain sent to the server are the same value: the MAC
            // address of adapter 0.
            var hardwareId = GetHardwareId();

            // The folder must exist before the SQLite cache file is opened inside it.
            Directory.CreateDirectory(CrestronFileHelperClass.LicenceFolder);

            var cacheDb = new SqliteLicenceClientDbFactory(new SqliteInstanceCreator(
                CrestronFileHelperClass.LicenceFolder + "/" + LicenceDbFileName));

            _client = new LicencingServerClient(
                new SellevanHttpClient(),
                LicenceServerUrl,
                _log.ForContext("SELLEVAN.Licencing"),
                cacheDb,
                hardwareId,
                _productId,
                licenceKey);

            // The first LicensingChanged sets this event and it stays set. After that, every later
            // wait on it returns at once.
            var licensingSettled = new ManualResetEvent(false);

            // This runs on the client's thread. Besides releasing any wait, it forwards the change
            // to this manager's subscribers.
            _client.LicensingChanged += (s, a) =>
            {
                licensingSettled.Set();
                RaiseLicensingChanged();
            };

            CrestronConsole.PrintLine(
                "[UiDynamic] Licence check starting. product='" + _productId + "' hardwareId='" + hardwareId + "'" +
                " keyLength=" + (licenceKey == null ? 0 : licenceKey.Length));

            // The direct check first. It reports 'Reached' whenever the server
            // answered, so an unexpected answer is not mistaken for the
            // server being unreachable.
            var direct = TryDirectLicenceCheck(licenceKey);

            // If the server rejects the key, the cache is never consulted. Only an unreached
            // server lets the cache decide between Licensed and Unverified.
            if (direct.Reached)
            {
                if (direct.Licensed)
                {
                    State = LicenceState.Licensed;
                    // Hydration is not awaited, so Initialize can return true before the client's
                    // own state is populated.
                    HydrateClientAsync(licensingSettled);
                }
                else
                {
                    State = LicenceState.Rejected;
                    FailureReason = string.IsNullOrEmpty(direct.Message)
                        ? "The licence server rejected this licence key."
                        : direct.Message;
                }
            }
            else
            {
                CrestronConsole.PrintLine("[UiDynamic] Licence server unreachable (" + direct.Message + "). Falling back to cached licence.");

                // Bounded, because the client's check has no timeout of its own.
                try
                {
                    // A timeout throws here and is caught below. The client's state is still read
                    // afterwards.
                    RunWithTimeout(() => _client.CheckLicence().GetAwaiter().GetResult(), LicenceCheckTimeoutMs);
                }
                catch (Exception exception)
                {
                    CrestronConsole.PrintLine("[UiDynamic] Cached licence check failed: " + exception.GetBaseException().Message);
                }

                // Give the client's callback a moment to land before reading
                // the result, so a cached licence is not mistaken for a miss.
                licensingSettled.WaitOne(LicensingSettleMs);

                if (_client.Iset)
                {
                    State = LicenceState.Licensed;
                    CrestronConsole.PrintLine("[UiDynamic] Using cached licence (server unreachable).");
                }
                else
                {
                    State = LicenceState.Unverified;
                    FailureReason = "The licence server could not be reached (" + direct.Message + ") and no validated licence is cached on this processor.";
                }
            }

            CrestronConsole.PrintLine(
                "[UiDynamic] Licence resolved: State=" + State +
                (FailureReason == null ? "" : " reason='" + FailureReason + "'") +
                " activeKey='" + (ActiveLicenceKey ?? "(null)") + "'");

            return IsLicensed;
        }

        /// <summary>
        /// Runs the client's own licence check in the background so its
        /// licence state is populated for the Product Wrapper, without
        /// blocking initialisation.
        /// </summary>
        private void HydrateClientAsync(ManualResetEvent licensingSettled)
        {
            // The client is captured locally so the task keeps its reference even if Dispose later
            // clears _client.
            var client = _client;

            if (client == null)
            {
                return;
            }

            Task.Run(() =>
            {
                try
                {
                    var licence = client.CheckLicence().GetAwaiter().GetResult();

                    // Wait for the client's callback so its state is current.
                    licensingSettled.WaitOne(LicensingSettleMs);

                    CrestronConsole.PrintLine("[UiDynamic] Client licence state hydrated. Iset=" + client.Iset +
                        " expires='" + (client.LicenceExpire ?? "(none)") + "'" + (licence == null ? "" : " status='" + licence.Status + "'"));
                }
                catch (Exception exception)
                {
                    CrestronConsole.PrintLine("[UiDynamic] Client licence hydration failed — the Product Wrapper will report the driver as unlicensed:");
                    CrestronConsole.PrintLine(Describe(exception));
                }
            });
        }

        /// <summary>
        /// Calls the activate endpoint directly and reports what the server
        /// actually said.
        /// </summary>
        private DirectCheckResult TryDirectLicenceCheck(string licenceKey)
        {
            try
            {
                var domain = GetLicenceDomain();

                // Every value is escaped separately, so keys containing "&" or "=" cannot split
                // the query.
                var url = LicenceServerUrl + "?woo_sl_action=activate&product_unique_id="
                    + Uri.EscapeDataString(_productId)
                    + "&licence_key=" + Uri.EscapeDataString(licenceKey)
                    + "&domain=" + Uri.EscapeDataString(domain);

                CrestronConsole.PrintLine("[UiDynamic] Direct licence check. domain='" + domain + "'");

                var watch = System.Diagnostics.Stopwatch.StartNew();
                var body = RunWithTimeout(() => HttpGet(url), LicenceCheckTimeoutMs);

                // Log the answer, with any hash value masked.
                var redacted = Regex.Replace(body, "(\"hash\"\\s*:\\s*\")[^\"]*\"", "$1***\"");
                CrestronConsole.PrintLine("[UiDynamic] Direct licence check responded in " + watch.ElapsedMilliseconds + "ms. Body: " + redacted);

                // A body that is not a JSON array, whatever its HTTP status, throws here and is
                // reported as not reached.
                var array = JArray.Parse(body);

                // An empty array counts as not reached, so the cache decides instead of the key
                // being rejected.
                if (array.Count == 0)
                {
                    return new DirectCheckResult { Reached = false, Message = "the server returned an empty response" };
                }

                var item = array[0];

                var status = (string)item["status"];
                var statusCode = (string)item["status_code"];
                var licenceStatus = (string)item["licence_status"];
                var message = (string)item["message"];

                // Any one of the three fields is enough, compared case-insensitively. For example,
                // status "error" with licence_status "active" still counts as licensed.
                var licensed = string.Equals(status, "success", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(statusCode, "s100", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(licenceStatus, "active", StringComparison.OrdinalIgnoreCase);

                CrestronConsole.PrintLine("[UiDynamic] Direct licence check parsed. status='" + status + "' status_code='" + statusCode + "' licence_status='" + licenceStatus + "' => licensed=" + licensed);

                return new DirectCheckResult
                {
                    Reached = true,
                    Licensed = licensed,
                    Message = string.IsNullOrEmpty(message)
                        ? "the licence server reported '" + (licenceStatus ?? status) + "'"
                        : message
                };
            }
            catch (Exception exception)
            {
                CrestronConsole.PrintLine("[UiDynamic] Direct licence check could not reach the server:");
                CrestronConsole.PrintLine(Describe(exception));

                return new DirectCheckResult { Reached = false, Message = exception.GetBaseException().Message };
            }
        }

        /// <summary>
        /// The whole exception chain, not just the tail, one line per level.
        /// </summary>
        private static string Describe(Exception exception)
        {
            var sb = new System.Text.StringBuilder();
            var depth = 0;

            for (var e = exception; e != null; e = e.InnerException)
            {
                // The indent grows two spaces per level. The outer exception starts at 2 spaces,
                // its inner at 4, and so on.
                sb.AppendLine("  " + new string(' ', depth * 2) + e.GetType().Name + ": " + e.Message);
                depth++;
            }

            return sb.ToString();
        }

        /// <summary>
        /// A plain HTTPS GET over HttpClient, so DNS, socket and TLS failures
        /// surface as managed exceptions.
        /// </summary>
        private static string HttpGet(string url)
        {
            // This setting is process-wide and limits every ServicePointManager connection in the
            // process to TLS 1.2.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

            // Certificate validation depends on the processor's clock, so
            // surface it in the log.
            CrestronConsole.PrintLine("[UiDynamic] Processor time is " + DateTime.Now.ToString("u") + " (a wrong clock breaks TLS).");

            using (var client = new HttpClient())
            {
                // This matches the outer 20 s bound in RunWithTimeout, so either limit can end the
                // request first.
                client.Timeout = TimeSpan.FromMilliseconds(LicenceCheckTimeoutMs);

                // The body is returned without checking the HTTP status code.
                return client.GetAsync(url).GetAwaiter().GetResult().Content.ReadAsStringAsync().GetAwaiter().GetResult();
            }
        }

        /// <summary>
        /// The value sent to the licence server as the domain, read live
        /// from the processor's first adapter.
        /// </summary>
        private static string GetLicenceDomain()
        {
            var hostname = CrestronEthernetHelper.GetEthernetParameter(
                CrestronEthernetHelper.ETHERNET_PARAMETER_TO_GET.GET_MAC_ADDRESS, (short)0);

            return hostname;
        }

        private static T RunWithTimeout<T>(Func<T> func, int timeoutMs)
        {
            var task = Task.Run(func);

            if (!task.Wait(timeoutMs))
            {
                throw new TimeoutException();
            }

            return task.Result;
        }

        private void RaiseLicensingChanged()
        {
            // The handler is copied first, so an unsubscribe between the null check and the call
            // cannot leave a null to invoke.
            var handler = LicensingChanged;

            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }

        private static string GetHardwareId()
        {
            return GetLicenceDomain();
        }

        private class DirectCheckResult
        {
            public bool Reached { get; set; }
            public bool Licensed { get; set; }
            public string Message { get; set; }
        }

        /// <summary>
        /// Once the client is gone, further calls do nothing. Clearing the key makes the next
        /// Initialize build a fresh client.
        /// </summary>
        public void Dispose()
        {
            if (_client == null)
            {
                return;
            }

            _client.Dispose();
            _client = null;
            _initialisedKey = null;
        }
    }
}
