/*
 * Checks the driver's start-up pieces. One test loads an instance to confirm the manifest version
 * and the log directory under the application root. The other runs the retry helper with a step
 * that throws once and checks the lines it logs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Sellevan.Chome.UiDynamic.Startup;
using Xunit;

namespace Sellevan.UiDynamic.Tests.Driver
{
    /// <summary>The driver's start-up parts: the manifest's version, the log and the retry ladder.</summary>
    [Collection("Driver")]
    public class StartupTests
    {
        [Fact]
        public void TheLogFileIsWrittenUnderTheProductAndStampedFromTheManifest()
        {
            using (new DriverHost("startup"))
            {
                Assert.Equal("1.0.0", DriverManifest.DriverVersion);
                // The log directory is resolved under the per-process application root.
                var logs = Path.Combine(DriverHost.AppRoot, "user/Data/ThirdParty/SELLEVAN/CHUIDYNAMIC/Logs");
                DriverHost.WaitFor(() => Directory.Exists(logs) && Directory.GetFiles(logs).Length > 0);
            }
        }

        [Fact]
        public async Task ARetriedStepGoesOnUpTheLadderUntilItSucceeds()
        {
            var log = new List<string>();
            var attempts = 0;
            var done = await NetworkReadiness.WithRetriesAsync("Step", () =>
            {
                // The first attempt throws and the second returns true, so the retry stops at
                // attempt 2.
                if (++attempts == 1)
                {
                    throw new InvalidOperationException("not yet");
                }

                return Task.FromResult(true);
            }, log.Add);

            Assert.True(done);
            // Both the failure and the success are reported, in order, with the exception's
            // message.
            Assert.Equal(new[] { "Step threw on attempt 1: not yet", "Step succeeded on attempt 2." }, log);
        }
    }
}
