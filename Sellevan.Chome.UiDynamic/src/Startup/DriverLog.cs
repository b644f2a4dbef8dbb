/*
 * Gives every driver instance a logger that is built once per process, shared, and stamped per
 * call with that instance's identity. Create runs the first build under a lock through
 * BuildGuarded, which bounds it with a timeout, and caches the result in _shared. Build logs to
 * the console and a file, and adds Seq only when the API key passes its checks. A failure at
 * either level yields a console logger instead.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Crestron.SimplSharp;
using Sellevan.Chome.UiDynamic.Cws;
using Sellevan.Chome.UiDynamic.Licensing;
using Sellevan.Logging;
using Sellevan.Logging.Abstractions;

namespace Sellevan.Chome.UiDynamic.Startup
{
    /// <summary>
    /// The driver's logger.
    ///
    /// One logger per process, shared by every driver instance. Instances
    /// stay distinguishable through the InstanceId property added to every
    /// entry.
    ///
    /// Console + file always, and Seq when a shared API key is configured.
    ///
    /// Build failures and timeouts fall back to console: the driver must
    /// start even if logging cannot.
    /// </summary>
    public static class DriverLog
    {
        private const string SeqServerUrl = "http://logging.example:32774";
        private const string SharedSeqApiKey = "REPLACE_WITH_SEQ_API_KEY";
        private const int MinimumSeqApiKeyLength = 16;
        private const int BuildTimeoutMs = 10000;
        /// <summary>
        /// This wait is longer than BuildTimeoutMs (15 s against 10 s), so an instance waiting on
        /// the lock normally outlasts one guarded build rather than giving up first.
        /// </summary>
        private const int LockWaitMs = 15000;

        private static readonly object CreateLock = new object();
        /// <summary>
        /// Set once, by the first caller to get the lock. A console fallback is cached here too, so
        /// a failed or timed-out build is not retried for the rest of the process.
        /// </summary>
        private static ILog _shared;

        public static ILog Create(string productId, string instanceId)
        {
            // If the lock is not won in time, this instance gets its own console logger, which is
            // not cached in _shared.
            if (!Monitor.TryEnter(CreateLock, LockWaitMs))
            {
                CrestronConsole.PrintLine("[UiDynamic] Another instance is still building the logger after " + LockWaitMs + "ms; using console logging for this instance so the driver still loads.");
                return Identify(new CrestronConsoleLog(), productId, instanceId);
            }

            ILog shared;

            try
            {
                if (_shared == null)
                {
                    // The file path and the SKU baked into the shared logger come from the first
                    // caller's productId. Later callers get their own SKU only through Identify.
                    _shared = BuildGuarded(productId);
                }

                shared = _shared;
            }
            finally
            {
                Monitor.Exit(CreateLock);
            }

            return Identify(shared, productId, instanceId);
        }

        private static ILog BuildGuarded(string productId)
        {
            try
            {
                var task = Task.Run(() => Build(productId));

                // On timeout the Build task is left running and its result unused; the caller
                // caches the console logger returned below.
                if (!task.Wait(BuildTimeoutMs))
                {
                    throw new TimeoutException();
                }

                return task.Result;
            }
            catch (Exception exception)
            {
                CrestronConsole.PrintLine("[UiDynamic] Logger construction did not complete within " + BuildTimeoutMs + "ms (" + exception.GetBaseException().Message + "); falling back to console logging. Seq and file logs are UNAVAILABLE for this run.");
                return new CrestronConsoleLog();
            }
        }

        private static ILog Identify(ILog log, string productId, string instanceId)
        {
            try
            {
                // Properties are added to the logger returned here, once per Create call. If any
                // of these reads throws, the catch returns the logger without the identity.
                return log
                    .ForContext("SKU", productId)
                    .ForContext("Driver Version", DriverManifest.DriverVersion)
                    .ForContext("InstanceId", instanceId)
                    .ForContext("Platform", "CrestronHome")
                    .ForContext("Processor Type", InitialParametersClass.ControllerPromptName)
                    .ForContext("Firmware", InitialParametersClass.FirmwareVersion)
                    .ForContext("Mac Address", CrestronEthernetHelper.GetEthernetParameter(
                        CrestronEthernetHelper.ETHERNET_PARAMETER_TO_GET.GET_MAC_ADDRESS, 0));
            }
            catch (Exception exception)
            {
                CrestronConsole.PrintLine("[UiDynamic] Could not stamp the log identity: " + exception.GetBaseException().Message);
                return log;
            }
        }

        private static ILog Build(string productId)
        {
            try
            {
                // On a processor, productId "ABC" gives "/user/Data/ThirdParty/SELLEVAN/ABC/Logs".
                var path = string.Format(CrestronFileHelperClass.BaseLogPathTemplate, productId);

                // Seq needs a key that is non-empty, at least 16 characters long and not starting
                // with REPLACE. Otherwise only the Seq sink is switched off.
                var seqEnabled = !string.IsNullOrEmpty(SharedSeqApiKey)
                    && SharedSeqApiKey.Length >= MinimumSeqApiKeyLength
                    && !SharedSeqApiKey.StartsWith("REPLACE");

                if (!seqEnabled)
                {
                    CrestronConsole.PrintLine("[UiDynamic] Seq is DISABLED — the shared API key is missing or under " + MinimumSeqApiKeyLength + " characters. Console and file logging are unaffected.");
                }

                // The Seq parameters are passed even when seqEnabled is false. SinkCondition
                // decides which sinks run: Crestron console and file on, plain console and
                // Elasticsearch off.
                var log = LogFactory.GetLogger(path,
                    null,
                    new SerilogSeqParameters
                    {
                        ServerUrl = SeqServerUrl,
                        ApiKey = SharedSeqApiKey
                    },
                    new List<(string, object)>
                    {
                        ("SKU", productId),
                        ("Driver Version", DriverManifest.DriverVersion)
                    },
                    new SinkCondition
                    {
                        CrestronConsole = true,
                        File = true,
                        SeqSink = seqEnabled,
                        Console = false,
                        Elasticsearch = false
                    });

                log.LogLevel = LogEventLevel.Debug;
                log.Event(LogEventLevel.Debug, "Logger started (console + file" + (seqEnabled ? " + Seq" : "") + "). Logs at " + path);

                return log;
            }
            catch (Exception exception)
            {
                CrestronConsole.PrintLine("[UiDynamic] Full logging unavailable, falling back to console: " + exception.GetBaseException().Message);
                return new CrestronConsoleLog();
            }
        }
    }
}
