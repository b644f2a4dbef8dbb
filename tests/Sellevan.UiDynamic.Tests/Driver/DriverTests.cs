/*
 * Drives loaded driver instances end to end while no licence can be had. The tests check that
 * configuration, webhook, command and tile paths answer but change nothing, and that the licence
 * step reports its errors. They also cover disposal, the capability registrar and the tile markup.
 * The class sits in the "Driver" collection, so xUnit runs it one test at a time alongside the
 * other "Driver" classes, which share the one application root and port.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using Newtonsoft.Json.Linq;
using Sellevan.Chome.UiDynamic.Dynamic;
using Sellevan.Chome.UiDynamic.Settings;
using Sellevan.Chome.UiDynamic.Ui;
using Sellevan.UiDynamic.Engine.Model;
using Xunit;

namespace Sellevan.UiDynamic.Tests.Driver
{
    /// <summary>
    /// The driver's jobs, loaded through its entry point by the stand-in host. The licence server's
    /// stand-in always refuses, so every test runs behind the licence check.
    /// </summary>
    [Collection("Driver")]
    public class DriverTests
    {
        /// <summary>
        /// Reads alternating key and value arguments, so Values("command", "press_1") gives
        /// {command: press_1}. A repeated key keeps its last value, and an odd count throws at
        /// pairs[i + 1].
        /// </summary>
        private static Dictionary<string, string> Values(params string[] pairs)
        {
            var values = new Dictionary<string, string>();
            for (var i = 0; i < pairs.Length; i += 2)
            {
                values[pairs[i]] = pairs[i + 1];
            }

            return values;
        }

        [Fact]
        public void LoadSeedsTheSampleWritesTheUiRegistersCommandsAndServesTheApi()
        {
            using (var host = new DriverHost("load"))
            {
                // A fresh store for the product's settings shows the sample seeded on load has
                // elements.
                Assert.NotEmpty(new SettingsStore("CHUIDYNAMIC").Load().Elements);
                // The boot state rewrites the UI file in the background, so a read may meet it half written.
                DriverHost.WaitFor(() => File.ReadAllText(Path.Combine(host.DataDirectory, "uidefinitions.xml")).Contains("command:press_1"));

                // The definition lists the command ids and the per-element pressed event ids that
                // were registered.
                Assert.Contains("press_1", host.Controller.Definition);
                Assert.Contains(host.Controller.Definition, id => id.StartsWith("evt_") && id.EndsWith("_pressed"));
                // press_1 exists in the sample and runs to Completed. press_99 does not exist, so
                // it gives Failure.
                Assert.Equal("Completed", host.Controller.RunCommand("extension:doCommand", Values("command", "press_1")).ToString());
                Assert.Equal("Failure", host.Controller.RunCommand("extension:doCommand", Values("command", "press_99")).ToString());

                var version = host.Send("GET", "version");
                Assert.Equal(HttpStatusCode.OK, version.Status);
                // Replies are wrapped in a JSON object whose "status" reads "success" and whose
                // "data" carries the payload.
                Assert.Equal("success", (string)JObject.Parse(version.Body)["status"]);

                // The setup page is deployed in the background.
                DriverHost.WaitFor(() => File.Exists(Path.Combine(DriverHost.AppRoot, "html", "uidynamic", "index.html")));
            }
        }

        [Fact]
        public void TheConfigurationApiRefusesChangesWhileUnlicensed()
        {
            using (var host = new DriverHost("config"))
            {
                var before = JObject.Parse(host.Send("GET", "config").Body)["data"];
                Assert.NotEmpty(before["Elements"]);

                var emptied = (JObject)before.DeepClone();
                emptied["Elements"] = new JArray();
                // While unlicensed the PUT is still answered with 200, but the returned
                // configuration keeps every element, so the change was not applied.
                var put = host.Send("PUT", "config", emptied.ToString());
                Assert.Equal(HttpStatusCode.OK, put.Status);
                Assert.Equal(before["Elements"].Count(), JObject.Parse(put.Body)["data"]["Elements"].Count());

                // A schema version above the current one is rejected with 400, and so is an empty
                // body.
                emptied["SchemaVersion"] = UiDynamicConfig.CurrentSchemaVersion + 1;
                Assert.Equal(HttpStatusCode.BadRequest, host.Send("PUT", "config", emptied.ToString()).Status);
                Assert.Equal(HttpStatusCode.BadRequest, host.Send("PUT", "config", "").Status);

                // Regenerating the token still works unlicensed: a new token is returned and GET
                // config then reports it.
                var token = (string)JObject.Parse(host.Send("POST", "regenerate-token").Body)["data"]["token"];
                Assert.NotEqual((string)before["WebhookToken"], token);
                Assert.Equal(token, (string)JObject.Parse(host.Send("GET", "config").Body)["data"]["WebhookToken"]);

                // A test request carrying only a method is rejected with 400.
                Assert.Equal(HttpStatusCode.BadRequest, host.Send("POST", "test-request", "{\"Method\":\"GET\"}").Status);
            }
        }

        [Fact]
        public void TheWebhookChecksItsTokenRecordsTheArrivalAndIgnoresItWhileUnlicensed()
        {
            using (var host = new DriverHost("hook", true))
            {
                var token = (string)JObject.Parse(host.Send("GET", "config").Body)["data"]["WebhookToken"];
                // A wrong token is rejected with 401 before the action is looked at.
                Assert.Equal(HttpStatusCode.Unauthorized, host.Send("GET", "hook?token=wrong&action=toggle&element=1").Status);

                var good = host.Send("GET", "hook?token=" + token + "&action=setstate&element=1&state=1");
                Assert.Equal(HttpStatusCode.OK, good.Status);
                // A valid call is answered and written to the entity's activity log, even though
                // it is then ignored.
                Assert.Contains(host.Entity.Activity.Entries, line => line.Contains("action=setstate element=1"));
                // An element that does not exist gives 404. A state that is not a number gives
                // 400, and so does an unknown action.
                Assert.Equal(HttpStatusCode.NotFound, host.Send("GET", "hook?token=" + token + "&action=press&element=42").Status);
                Assert.Equal(HttpStatusCode.BadRequest, host.Send("GET", "hook?token=" + token + "&action=setstate&element=1&state=nope").Status);
                Assert.Equal(HttpStatusCode.BadRequest, host.Send("GET", "hook?token=" + token + "&action=explode").Status);

                // Unlicensed, the element keeps its state.
                var element = JObject.Parse(host.Send("GET", "config").Body)["data"]["Elements"][0];
                Assert.Equal(0, (int)element["CurrentState"]);
            }
        }

        [Fact]
        public void TheLicenceStepRejectsAnEmptyKeyAndCannotVerifyAKeyWithoutTheServer()
        {
            using (var host = new DriverHost("licence"))
            {
                // An empty key is rejected with its own message before any verification is tried.
                var empty = host.Controller.RunConfiguration("Licence", false, Values("LicenceKey", ""));
                Assert.Contains("No licence key was entered.", empty.ItemErrors["LicenceKey"]);

                var key = host.Controller.RunConfiguration("Licence", false, Values("LicenceKey", "ABC-123"));
                Assert.Contains("could not be verified", key.ItemErrors["LicenceKey"]);
                // The failed check is also published as a LicenceStatus property change, caught in
                // the host's Properties queue.
                Assert.Contains(host.Properties, p => p.StartsWith("LicenceStatus=FAILED"));

                // Another step of a forward pass does not validate.
                Assert.Null(host.Controller.RunConfiguration("Elements", false, Values("LicenceKey", "ABC-123")));
            }
        }

        [Fact]
        public void CommandsAndTilePressesAreRefusedWhileUnlicensed()
        {
            using (var host = new DriverHost("commands"))
            {
                // Each command is run while unlicensed. The assertions below check that none of
                // them changed the configuration or raised the tile event.
                host.Controller.RunCommand("SetElementState", Values("element", "1", "state", "On"));
                host.Controller.RunCommand("PressElement", Values("element", "1"));
                host.Controller.RunCommand("SetTileText", Values("text", "Hi"));
                host.Controller.RunCommand("tilecommand", Values());

                var config = JObject.Parse(host.Send("GET", "config").Body)["data"];
                Assert.Equal(0, (int)config["Elements"][0]["CurrentState"]);
                Assert.NotEqual("Hi", (string)config["Tile"]["Text"]);
                Assert.DoesNotContain("tilePressed", host.Events);
            }
        }

        [Fact]
        public void DisposeReleasesTheInstanceIdAndItsRoutes()
        {
            // Built and disposed at once, so the id should be free again.
            new DriverHost("again").Dispose();

            // Unreleased, the id would be taken and the second instance would claim "again_2".
            using (var second = new DriverHost("again"))
            {
                // The second instance answers at the same id's URL, so its routes were registered
                // under that id.
                Assert.Equal(HttpStatusCode.OK, second.Send("GET", "version").Status);
            }
        }

        [Fact]
        public void ARegistrarSyncedWithOneElementFewerRemovesItsCommand()
        {
            using (var host = new DriverHost("registrar", true))
            {
                // The callback does nothing, so only the commands the registrar adds to or removes
                // from the entity are observed.
                var registrar = new CapabilityRegistrar(host.Entity, index => { });
                // The same object is passed to both syncs, so element 501 is present both times.
                var kept = new Element { Index = 501 };
                registrar.Sync(new[] { kept, new Element { Index = 502 } });
                Assert.NotNull(host.Entity.GetCommand("press_502"));
                // Press commands are built for the programming surface.
                Assert.True(host.Entity.GetCommand("press_501").Metadata.Programmable);

                // The second sync omits 502, so its command is removed while 501's stays.
                registrar.Sync(new[] { kept });
                Assert.Null(host.Entity.GetCommand("press_502"));
                Assert.NotNull(host.Entity.GetCommand("press_501"));
            }
        }

        [Fact]
        public void AForwardingTileSendsTheTileCommand()
        {
            // Built without any host: Normalise is run on the new config before the markup is
            // generated. ForwardToElement puts the tile command in the markup, and OpenPage puts
            // navigation to the main page there instead.
            var config = new UiDynamicConfig { Tile = new TileConfig { PressBehaviour = TilePressBehaviour.ForwardToElement } };
            config.Normalise();
            Assert.Contains("action=\"command:" + ElementUi.TileCommand + "\"", ElementUi.Build(config));

            config.Tile.PressBehaviour = TilePressBehaviour.OpenPage;
            Assert.Contains("navigation=\"show:" + ElementUi.MainPageId + "\"", ElementUi.Build(config));
        }
    }
}
