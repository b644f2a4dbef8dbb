// Stand-in for the maker's licence server client (not available here): it always refuses and sends nothing.
using System;
using System.Threading.Tasks;
using Sellevan.Core.Data;
using Sellevan.Core.Utils;
using Sellevan.Licencing.Common.Models;
using Sellevan.Logging.Abstractions;

namespace Sellevan.LicencingServer.Client
{
    /// <summary>A licence client that refuses every key: no licence can be had here.</summary>
    public class LicencingServerClient : IDisposable
    {
        private readonly ILog _log;

        /// <summary>A client for one key; it sends nothing anywhere.</summary>
        public LicencingServerClient(SellevanHttpClient httpClient, string url, ILog log, SqliteLicenceClientDbFactory cacheDbFactory,
            string hardwareId, string productId, string licenceKey)
        {
            _log = log;
            ActiveLicenceKey = licenceKey;
        }

        /// <summary>Raised when a check settles.</summary>
        public event EventHandler LicensingChanged;

        /// <summary>Whether a licence is held: never.</summary>
        public bool Iset => false;

        /// <summary>When the licence expires: there is none.</summary>
        public string LicenceExpire => null;

        /// <summary>The key the client was built for.</summary>
        public string ActiveLicenceKey { get; }

        /// <summary>Refuses, and tells subscribers the check settled.</summary>
        public Task<Licence> CheckLicence()
        {
            _log?.Event(LogEventLevel.Information, "Licence refused: this build has no licence server.");
            LicensingChanged?.Invoke(this, EventArgs.Empty);
            return Task.FromResult(new Licence { Status = "refused" });
        }

        /// <summary>Drops the subscribers.</summary>
        public void Dispose()
        {
            LicensingChanged = null;
        }
    }
}
