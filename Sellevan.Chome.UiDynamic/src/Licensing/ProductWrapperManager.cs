using System;
using Sellevan.Chome.UiDynamic.Cws;
using Sellevan.Crestron.Cws;
using Sellevan.Cws;
using Sellevan.Cws.Interfaces;
using Sellevan.LicencingServer.Client;
using Sellevan.Logging.Abstractions;

namespace Sellevan.Chome.UiDynamic.Licensing
{
    /// <summary>
    /// The product wrapper: builds the links the configuration pages show, and serves a route that
    /// reports the held licence client's state.
    /// </summary>
    public class ProductWrapperManager : IDisposable
    {
        private const string ProductRoute = "SELLEVAN.UiDynamic/2/product";

        private readonly ILog _log;
        private readonly string _productId;
        private readonly string _instanceCwsPath;
        private readonly CwsController _cws;
        private readonly object _gate = new object();

        // Read by the route's handler on the CWS thread, swapped by Deploy and Dispose.
        private volatile LicencingServerClient _client;
        private bool _registered;

        /// <summary>Creates the wrapper for one driver instance.</summary>
        public ProductWrapperManager(ILog log, string productId, string instanceCwsPath, CwsController cws)
        {
            _log = log;
            _productId = productId;
            _instanceCwsPath = instanceCwsPath;
            _cws = cws;
        }

        /// <summary>The link to the deployed setup page, set by <see cref="BuildSetupAppUrl"/>.</summary>
        public string SetupAppUrl { get; private set; }

        /// <summary>Builds, keeps and returns the setup page link carrying this instance's API base.</summary>
        public string BuildSetupAppUrl()
        {
            SetupAppUrl = "/" + AppDeployer.FolderName + "/index.html?api="
                + Uri.EscapeDataString("/cws/" + _instanceCwsPath + "/SELLEVAN.UiDynamic/2/");
            return SetupAppUrl;
        }

        /// <summary>The product route's link once deployed, else an empty string.</summary>
        public string BuildAppUrl()
        {
            return _registered ? ProductLink : string.Empty;
        }

        private string ProductLink => "/cws/" + _instanceCwsPath + "/" + ProductRoute;

        /// <summary>
        /// Holds the client and registers the product route once; a later call only swaps the
        /// client. Hands the route's link to <paramref name="onAppUrl"/>.
        /// </summary>
        public void Deploy(LicencingServerClient client, Action<string> onAppUrl)
        {
            _client = client;

            lock (_gate)
            {
                if (!_registered)
                {
                    _cws.RegisterHandler(ProductRoute, HandleProduct);
                    _registered = true;
                    _log.Event(LogEventLevel.Information, "Product route registered at " + ProductLink);
                }
            }

            onAppUrl?.Invoke(ProductLink);
        }

        private void HandleProduct(IHttpCwsRequest request, IHttpCwsResponse response)
        {
            // The client is read once, so a concurrent swap cannot mix two clients in one reply.
            var client = _client;
            var data = new
            {
                productId = _productId,
                licensed = client?.Iset ?? false,
                licenceExpire = client?.LicenceExpire,
                setupAppUrl = SetupAppUrl,
            };

            ConfigApi.Respond(response, 200, ApiStatus.Success, data);
        }

        /// <summary>Drops the held client, so the route reports the driver as unlicensed.</summary>
        public void Dispose()
        {
            _client = null;
        }
    }
}
