using System;
using System.Threading.Tasks;
using Crestron.SimplSharp;

namespace Sellevan.Chome.UiDynamic.Startup
{
    /// <summary>
    /// Waits for the processor's network before the driver touches it.
    ///
    /// At boot a driver can start before DHCP and DNS have come up, and the
    /// first licence check needs both.
    /// </summary>
    public static class NetworkReadiness
    {
        /// <remarks>
        /// Long enough to cover a slow network at boot without holding the
        /// driver back indefinitely.
        /// </remarks>
        private static readonly TimeSpan DnsTimeout = TimeSpan.FromMinutes(3);
        /// <summary>
        /// Polling every 3 s gives about 60 checks within the 3 minute timeout.
        /// </summary>
        private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(3);

        /// <remarks>
        /// One immediate attempt, then 5/15/30/60/120 seconds: backs off while
        /// the network is still coming up and spreads the remaining attempts
        /// across about four minutes.
        /// </remarks>
        private static readonly int[] RetryDelays = new[] { 0, 5, 15, 30, 60, 120 };

        public static bool DnsConfigured()
        {
            try
            {
                // A specified primary DNS server. 'None' and 'Invalid Value'
                // are reported while it is not set yet.
                var primary = CrestronEthernetHelper.GetEthernetParameter(
                    CrestronEthernetHelper.ETHERNET_PARAMETER_TO_GET.GET_PRIMARY_DNS_SERVER,
                    CrestronEthernetHelper.GetAdapterdIdForSpecifiedAdapterType(EthernetAdapterType.ETHERNET_LAN_ADAPTER));

                // An unset or empty value means not ready.
                if (string.IsNullOrEmpty(primary))
                {
                    return false;
                }

                return !primary.Contains("Invalid Value") && !primary.Contains("None") && primary.Trim() != "0.0.0.0";
            }
            catch
            {
                // No signal either way is treated as not ready rather than
                // blocking startup.
                return false;
            }
        }

        /// <summary>
        /// Waits for DNS, up to the timeout, and reports whether it arrived.
        /// The caller proceeds regardless: a timeout here means the connection
        /// will fail later, which is a diagnosable condition.
        /// </summary>
        public static async Task<bool> WaitForDnsAsync(Action<string> log)
        {
            if (DnsConfigured())
            {
                return true;
            }

            log("Waiting for DNS before contacting the licence server…");

            // The deadline is checked before each delay, so the last check can land up to one poll
            // interval past three minutes.
            var deadline = DateTime.UtcNow.Add(DnsTimeout);

            while (DateTime.UtcNow < deadline)
            {
                await Task.Delay(PollInterval).ConfigureAwait(false);

                if (DnsConfigured())
                {
                    log("DNS is up.");
                    return true;
                }
            }

            log("DNS has not appeared after " + ((int)DnsTimeout.TotalMinutes) + " minutes. Trying anyway — check the processor's network settings.");
            return false;
        }

        /// <summary>
        /// Runs a step with the 5/15/30/60/120 retry ladder, after waiting for DNS.
        /// Once every attempt has failed, only a driver restart retries it.
        /// </summary>
        public static async Task<bool> WithRetriesAsync(string what, Func<Task<bool>> attempt, Action<string> log)
        {
            // The DNS result is ignored, and the attempts run even after the wait times out.
            await WaitForDnsAsync(log).ConfigureAwait(false);

            // Each delay comes before its attempt. That is six attempts with 230 s of waiting in
            // total, not counting the attempts themselves or the DNS wait.
            for (var i = 0; i < RetryDelays.Length; i++)
            {
                if (RetryDelays[i] > 0)
                {
                    await Task.Delay(TimeSpan.FromSeconds(RetryDelays[i])).ConfigureAwait(false);
                }

                try
                {
                    // A false result and a thrown exception both count as a failed attempt.
                    // Exceptions are logged, never rethrown.
                    if (await attempt().ConfigureAwait(false))
                    {
                        // Success on the first attempt logs nothing.
                        if (i > 0)
                        {
                            log(what + " succeeded on attempt " + (i + 1) + ".");
                        }

                        return true;
                    }

                    log(what + " did not succeed (attempt " + (i + 1) + " of " + RetryDelays.Length + ").");
                }
                catch (Exception exception)
                {
                    log(what + " threw on attempt " + (i + 1) + ": " + exception.GetBaseException().Message);
                }
            }

            log(what + " failed after " + RetryDelays.Length + " attempts. It will not be retried again until the driver restarts.");
            return false;
        }
    }
}
