/*
 * Hosts UI Dynamic as a Crestron driver entity. It loads or seeds a stored configuration of
 * elements, exposes the elements as commands, events and an extension UI, and turns every press,
 * webhook, poll or timer into a Transition that Apply carries out. Each state change first passes
 * a licence check, through WithElement or an explicit IsLicensed test. Apply then raises events,
 * starts HTTP actions in the background, updates the tile, arms reverts and spinners, regenerates
 * the UI file and saves the configuration under _saveGate. The constructor's order matters: the
 * instance id comes before the log, the config before the element set, the UI path before the
 * first refresh, and the CWS controller before the product wrapper. Licence restore, setup-app
 * deployment and boot state then run as separate background tasks, and Dispose tears everything
 * down once.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using Crestron.DeviceDrivers.SDK.EntityModel.Attributes;
using Crestron.SimplSharp;
using Sellevan.Chome.UiDynamic.Cws;
using Sellevan.Chome.UiDynamic.Dynamic;
using Sellevan.Chome.UiDynamic.Licensing;
using Sellevan.Chome.UiDynamic.Settings;
using Sellevan.Chome.UiDynamic.Startup;
using Sellevan.Chome.UiDynamic.Ui;
using Sellevan.Crestron.Cws;
using Sellevan.Logging.Abstractions;
using Sellevan.UiDynamic.Engine.Activity;
using Sellevan.UiDynamic.Engine.Http;
using Sellevan.UiDynamic.Engine.Model;
using Sellevan.UiDynamic.Engine.Polling;
using Sellevan.UiDynamic.Engine.Timing;

namespace Sellevan.Chome.UiDynamic
{
    /// <summary>
    /// UI Dynamic as a Crestron driver.
    /// </summary>
    public class UiDynamicEntity : ReflectedAttributeDriverEntity, CapabilityRegistrar.IHost, IWebhookHost, IConfigHost
    {
        /// <summary>
        /// Prepended by Log to every console line this entity writes.
        /// </summary>
        public const string LogPrefix = "[UiDynamic] ";
        /// <summary>
        /// Base of the instance id and the fallback id, and passed to the log, both stores, the
        /// licence manager and the product wrapper.
        /// </summary>
        public const string ProductId = "CHUIDYNAMIC";

        // ----- Configuration -------------------------------------------------------

        private readonly SettingsStore _store;
        /// <summary>
        /// The single configuration object held for the driver's life. Its Elements list is
        /// overwritten with a copy of _elements before every save and in CurrentConfig, so between
        /// saves the element set is the live copy.
        /// </summary>
        private readonly UiDynamicConfig _config;
        /// <summary>
        /// Wraps the loaded element list and is replaced wholesale only by ApplyConfig through
        /// ReplaceAll.
        /// </summary>
        private readonly ElementSet _elements;

        // ----- Features ------------------------------------------------------------

        private readonly CapabilityRegistrar _registrar;
        /// <summary>
        /// Created with _activity, so HTTP results can be recorded in the activity log the CWS APIs
        /// read through Activity.
        /// </summary>
        private readonly ActionRunner _runner;
        private readonly ActivityLog _activity;
        /// <summary>
        /// Fires RevertDue and CountdownTick, which HandleRevertDue and HandleCountdownTick
        /// receive; Apply arms it per element after each changed transition.
        /// </summary>
        private readonly RevertScheduler _reverts;
        /// <summary>
        /// Read by RefreshUi through Spinning; BeginSpinner starts entries and ApplyConfig clears
        /// them.
        /// </summary>
        private readonly SpinnerTracker _spinner;
        /// <summary>
        /// Reads element states and raises StateObserved, which the constructor routes to a
        /// display-only update.
        /// </summary>
        private readonly Poller _poller;
        /// <summary>
        /// Created only once InstanceCwsPath is known; Log itself writes to the console, and this
        /// logger is used for exceptions and handed to sub-components through ForContext.
        /// </summary>
        private readonly ILog _log;

        // CWS hosting - serves the webhook endpoint and the setup web application.
        private readonly CwsController _cws;

        // The hosted product's licence and navigation.
        private readonly LicenceStore _licenceStore;
        /// <summary>
        /// Its IsLicensed value gates every command, webhook, revert and config save through
        /// IsLicensed.
        /// </summary>
        private readonly LicenceManager _licence;
        /// <summary>
        /// Needs _cws and the instance path, so it is built after the CWS controller.
        /// </summary>
        private readonly ProductWrapperManager _productWrapper;

        // The licence outcome, mirrored into the setup app's Licence step.
        private string _licenceStatus;

        // The last key that validated successfully, so an unchanged key is not re-checked.
        private string _validatedLicenceKey;
        /// <summary>
        /// Resolved once in the constructor; RefreshUi rewrites this file on every change.
        /// </summary>
        private readonly string _uiFilePath;
        /// <summary>
        /// Serialises edits of _config with the store saves in Persist, ApplyConfig and
        /// RegenerateWebhookToken, so two saves never interleave.
        /// </summary>
        private readonly object _saveGate = new object();
        /// <summary>
        /// Together with _disposed, makes the teardown in Dispose run at most once even when called
        /// from several threads.
        /// </summary>
        private readonly object _teardownGate = new object();
        private bool _disposed;

        // The instance id the CWS path, the log file and the instance's routes are
        // derived from. Claimed in the constructor and released from Dispose.
        public string InstanceCwsPath { get; private set; }

        // Instance ids claimed this process but not yet released, so two
        // UI Dynamic entities cannot settle on the same id.
        private static readonly HashSet<string> ClaimedInstanceIds =
            new HashSet<string>(StringComparer.Ordinal);

        /// <summary>
        /// Builds RoomId + "_CHUIDYNAMIC", adds a sanitised driver id when one survives sanitising,
        /// and then appends _2, _3 and so on until the set accepts the name. For example, RoomId
        /// "1" and driver id "abc" give "1_CHUIDYNAMIC_abc"; if that is already claimed,
        /// "1_CHUIDYNAMIC_abc_2". The diagnostics text reports the inputs and the claimed id for
        /// the constructor's first log line.
        /// </summary>
        private static string ClaimInstanceId(
            DriverControllerCreationArgs args, out string diagnostics)
        {
            try
            {
                var legacy = InitialParametersClass.RoomId + "_" + ProductId;
                var driverId = args == null ? null : args.DriverId;
                // A null driver id, or one with no letters, digits or hyphens, falls back to the
                // legacy id alone.
                var wanted = driverId == null || SanitiseForRoute(driverId) == null
                    ? legacy
                    : legacy + "_" + SanitiseForRoute(driverId);

                lock (ClaimedInstanceIds)
                {
                    var chosen = wanted;
                    // Each suffix is appended to the wanted id, not to the previous attempt, so
                    // the candidates are wanted_2, wanted_3 and never wanted_2_3. HashSet.Add both
                    // tests and claims the name in one step under the lock.
                    for (var suffix = 2; !ClaimedInstanceIds.Add(chosen); suffix++)
                    {
                        chosen = wanted + "_" + suffix;
                    }

                    // The count already includes the id just claimed.
                    diagnostics = "driverId='" + (driverId ?? "(null)")
                        + "' legacy='" + legacy + "' claimed='" + chosen
                        + "' (" + ClaimedInstanceIds.Count + " instance(s) in this process)";
                    return chosen;
                }
            }
            catch (Exception ex)
            {
                // Failing to claim must never fail construction - fall back to a random id.
                var fallback = ProductId + "_" + Guid.NewGuid().ToString("N").Substring(0, 8);
                diagnostics = "instance id claim FAILED ("
                    + ex.GetBaseException().Message + "), using fallback '" + fallback + "'";
                // The fallback is recorded like any claimed id, so ReleaseInstanceId removes it
                // again on Dispose.
                lock (ClaimedInstanceIds)
                {
                    ClaimedInstanceIds.Add(fallback);
                }

                return fallback;
            }
        }

        /// <summary>
        /// Called from Dispose, so a later entity in the same process can settle on this id again.
        /// </summary>
        private void ReleaseInstanceId()
        {
            lock (ClaimedInstanceIds)
            {
                ClaimedInstanceIds.Remove(InstanceCwsPath);
            }
        }

        // Keeps ASCII letters, digits and hyphens only, at most 16 characters.
        private static string SanitiseForRoute(string value)
        {
            // Null and empty both give null, which ClaimInstanceId treats as having no driver id.
            if (string.IsNullOrEmpty(value))
            {
                return null;
            }

            var sb = new System.Text.StringBuilder(value.Length);
            foreach (var c in value)
            {
                if ((c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z')
                    || (c >= '0' && c <= '9') || c == '-')
                {
                    sb.Append(c);
                }

                // Checked after each character, so at most 16 are kept. For example, "Drv_12:AB"
                // becomes "Drv12AB", and a 20-character alphanumeric id is cut to its first 16.
                if (sb.Length == 16)
                {
                    break;
                }
            }

            // Null when every character was dropped, such as for "__::", so the caller keeps the
            // legacy id.
            return sb.Length == 0 ? null : sb.ToString();
        }

        public UiDynamicEntity(DriverControllerCreationArgs args, DriverImplementationResources resources) : base("$root")
        {
            // Built first because the action runner takes the activity log and RefreshUi reads the
            // spinner tracker.
            _activity = new ActivityLog();
            _spinner = new SpinnerTracker();
            // Setup-page passes come back through ApplyConfigurationItems; PushLicenceStatus and
            // PublishAppUrls later push values through this controller.
            ConfigurationController = new DelegateDataDrivenConfigurationController(
                DataDrivenConfigurationControllerArgs.FromResources(args, resources, "$root"),
                ApplyConfigurationItems,
                null,
                null);

            // The instance id is derived once here, in the constructor.
            string claimDiagnostics;
            // Must precede the log creation below, because the log file name embeds this id.
            InstanceCwsPath = ClaimInstanceId(args, out claimDiagnostics);

            // After InstanceCwsPath is settled: the log file name embeds it.
            _log = DriverLog.Create(ProductId, InstanceCwsPath);
            Log("Entity constructing. " + claimDiagnostics);

            _licenceStore = new LicenceStore(ProductId);

            // Load - and first-run seed. A brand-new driver has no config, so it gets
            // sample elements the user can reconfigure.
            _store = new SettingsStore(ProductId);
            // A stored configuration whose element list is empty is treated like no configuration
            // and replaced with samples, and the samples are saved at once so the next start loads
            // them.
            _config = _store.Load();
            if (_config.Elements.Count == 0)
            {
                _config = SampleConfig.Create();
                _store.Save(_config);
                Log("No config found - seeded sample elements.");
            }

            // A 32-character hex token is generated once and saved immediately, so the webhook URL
            // stays the same across restarts until RegenerateWebhookToken runs.
            if (string.IsNullOrEmpty(_config.WebhookToken))
            {
                _config.WebhookToken = Guid.NewGuid().ToString("N");
                _store.Save(_config);
            }

            _elements = new ElementSet(_config.Elements);
            _runner = new ActionRunner(_activity);

            _reverts = new RevertScheduler();
            // The handlers are attached before Start, so the scheduler has its listeners before it
            // can fire.
            _reverts.RevertDue += HandleRevertDue;
            _reverts.CountdownTick += HandleCountdownTick;
            _reverts.Start();

            // Polls show what a device reports without actuating it, through the same licence
            // check as the commands.
            _poller = new Poller(_runner, () => _elements.Elements);
            // A polled state is applied by element index through WithElement, so it is
            // licence-checked, and any exception is logged by Safely rather than escaping into the
            // poller.
            _poller.StateObserved += (sender, e) => Safely("apply a polled state",
                () => WithElement(e.Element.Index, el => Apply(el, ElementController.SetDisplayOnly(el, e.State))));
            _poller.Start();

            // UI.
            _uiFilePath = ResolveUiFilePath(args);
            // Needs _uiFilePath, _config and _spinner, all set above; a failure is only logged, so
            // construction continues.
            RefreshUi();
            AddProperty(this, "extension:uiDefinition",
                new UiDefinitionProperty(_uiFilePath, resources.InitLogger));

            // doCommand / setPropertyValue drive every button, switch and text field
            // of the extension UI.
            AddCommand(this, "extension:doCommand",
                new ExtensionDoCommandExecutor(GetCommand, resources.Logger));
            // Both extension commands resolve their targets through the base class's GetCommand,
            // so they reach the element commands this entity registers.
            AddCommand(this, "extension:setPropertyValue",
                new ExtensionSetPropertyValueExecutor(GetCommand, resources.Logger));

            // Capabilities.
            _registrar = new CapabilityRegistrar(this, HandlePress);
            // Reconciles the registry with the loaded elements; ApplyConfig calls Sync again after
            // each replacement.
            _registrar.Sync(_elements.Elements);

            // CWS - the webhook endpoint and setup application.
            _cws = new CwsController(InstanceCwsPath, _log.ForContext("Cws"));
            // The webhook and config APIs are constructed with this entity as host and the same
            // route prefix, and neither is stored.
            new WebhookApi(_cws, this, "SELLEVAN.UiDynamic/2/");
            new ConfigApi(_cws, this, "SELLEVAN.UiDynamic/2/");
            // Started only after both APIs were constructed against it.
            _cws.Start();
            Log("Webhooks at cws/" + InstanceCwsPath + "/SELLEVAN.UiDynamic/2/hook?token=" + _config.WebhookToken);

            // Licensing and the hosted product's navigation. None of it may throw out of
            // the constructor, so each is started in its own task below.
            _licence = new LicenceManager(ProductId, _log.ForContext("Licence"));
            // Takes _cws, so it must follow the CWS controller's creation.
            _productWrapper = new ProductWrapperManager(
                _log.ForContext("ProductWrapper"), ProductId, InstanceCwsPath, _cws);

            // These three tasks run independently and in no fixed order, so boot state may be
            // applied before the saved licence is verified. Commands stay refused until
            // RestoreLicenceAsync or a setup pass licenses the driver.
            Task.Run(() => Safely("deploy the setup app", AppDeployer.Deploy));
            Task.Run(() => SafelyAsync("restore the licence", RestoreLicenceAsync));
            Task.Run(() => Safely("apply boot state", ApplyBootState));

            // Reached even if any background task later fails, because each one is wrapped in
            // Safely or SafelyAsync.
            Log("UI Dynamic ready with " + _elements.Count + " element(s).");
        }

        /// <summary>
        /// Kept internal so the setup status can be pushed to the configuration pages.
        /// </summary>
        internal DataDrivenConfigurationController ConfigurationController { get; }

        // ----- Programmable commands -----------------------------------------------

        /// <summary>Drive an element by index and state, from any calling surface.</summary>
        [EntityCommand(Id = "SetElementState")]
        [EntityCommandMetadata(Programmable = true)]
        public void SetElementStateCommand([EntityParameter(RangeMinimum = 1, RangeMaximum = 999)] long element, string state)
        {
            // The long parameter is cast to int and looked up by WithElement, which also does the
            // licence check.
            WithElement((int)element, el =>
            {
                var n = ResolveState(el, state);
                // An unresolved state applies nothing; ResolveState has already logged why.
                if (n.HasValue)
                {
                    Apply(el, ElementController.SetState(el, n.Value));
                }
            });
        }

        [EntityCommand(Id = "SetElementDisplay")]
        [EntityCommandMetadata(Programmable = true)]
        public void SetElementDisplayCommand([EntityParameter(RangeMinimum = 1, RangeMaximum = 999)] long element, string state)
        {
            WithElement((int)element, el =>
            {
                // Resolves the state the same way as SetElementState, but passes it to
                // ElementController.SetDisplayOnly.
                var n = ResolveState(el, state);
                if (n.HasValue)
                {
                    Apply(el, ElementController.SetDisplayOnly(el, n.Value));
                }
            });
        }

        [EntityCommand(Id = "ToggleElement")]
        [EntityCommandMetadata(Programmable = true)]
        public void ToggleElementCommand([EntityParameter(RangeMinimum = 1, RangeMaximum = 999)] long element)
        {
            // No state argument; the element's own transition decides the target.
            WithElement((int)element, el => Apply(el, ElementController.Toggle(el)));
        }

        [EntityCommand(Id = "PressElement")]
        [EntityCommandMetadata(Programmable = true)]
        public void PressElementCommand([EntityParameter(RangeMinimum = 1, RangeMaximum = 999)] long element)
        {
            // Same path as a registered capability press, so the licence check happens in
            // WithElement.
            HandlePress((int)element);
        }

        [EntityCommand(Id = "SetTileText")]
        [EntityCommandMetadata(Programmable = true)]
        public void SetTileTextCommand(string text)
        {
            // Checked here because this command does not go through WithElement.
            if (!IsLicensed)
            {
                Log("Ignoring SetTileText - the driver is not licensed.");
                return;
            }

            // Null text becomes empty. It is saved to the config and pushed to the tile by the
            // TileStatus setter, without regenerating the UI file.
            _config.Tile.Text = text ?? string.Empty;
            TileStatus = _config.Tile.Text;
            Persist();
        }

        /// <summary>
        /// An element was pressed - from the tile, or from a tile press fanning out to the
        /// configured element. Runs the state machine and everything the transition caused.
        /// </summary>
        private void HandlePress(int index)
        {
            // The registrar is built with this method, so capability presses, PressElement and
            // tile forwarding all share it.
            WithElement(index, el => Apply(el, ElementController.Press(el)));
        }

        [EntityCommand(Id = ElementUi.TileCommand)]
        public void TileCommandPressed()
        {
            if (!IsLicensed)
            {
                Log("Ignoring a tile press - the driver is not licensed.");
                return;
            }

            // The tile event is raised before any forwarding, so listeners see it even when the
            // forwarded element is missing.
            TilePressed?.Invoke(this, EventArgs.Empty);

            if (_config.Tile.PressBehaviour == TilePressBehaviour.ForwardToElement)
            {
                // ButtonElement is an element index; WithElement logs and ignores one that does
                // not exist.
                HandlePress(_config.Tile.ButtonElement);
            }
        }

        [EntityEvent(Id = "tilePressed", FriendlyName = "Tile pressed")]
        [EntityEventMetadata(Programmable = true)]
        public event EventHandler TilePressed;

        /// <summary>Apply everything in a transition: events, HTTP actions, tile, persist, UI.</summary>
        private void Apply(Element element, Transition transition)
        {
            // EventId returns null for events without a matching capability, and those are
            // skipped. The events are raised before any action starts or the UI refreshes.
            foreach (var e in transition.Events)
            {
                var id = CapabilityRegistrar.EventId(element, e.Kind, e.StateIndex);
                if (id != null)
                {
                    _registrar.Raise(id);
                }
            }

            // Actions run on a background task, so Apply returns before any HTTP call completes.
            if (transition.Actions.Count > 0)
            {
                RunActions(element, transition);
            }

            // A refused transition is only logged; whether it also reports Changed depends on
            // ElementController.
            if (transition.WasRefused)
            {
                Log("Element " + element.Index + " press refused: " + transition.Refusal);
            }

            if (transition.TileUpdated)
            {
                UpdateTileFrom(element);
            }

            // Reverts and spinners start only on a real state change, not on a tile-only update.
            if (transition.Changed)
            {
                _reverts.Arm(element);
                BeginSpinner(element);
            }

            // One UI regeneration and one save cover both a change and a tile update.
            if (transition.Changed || transition.TileUpdated)
            {
                RefreshUi();
                Persist();
            }
        }

        private void BeginSpinner(Element element)
        {
            // A missing or disabled spinner section means no spinner and no later sweep.
            var spinner = _config.Spinner;
            if (spinner == null || !spinner.Enabled)
            {
                return;
            }

            // For example, DurationMs 1500 starts the spinner for 1.5 s and sweeps after 1550 ms.
            // The extra 50 ms lets the entry expire before Sweep looks at it.
            var duration = TimeSpan.FromMilliseconds(spinner.DurationMs);
            _spinner.Begin(element.Id, duration);

            // Sweep the tracker once the spinner has run its course, off the calling thread.
            Task.Run(async () =>
            {
                try
                {
                    await Task.Delay(duration + TimeSpan.FromMilliseconds(50)).ConfigureAwait(false);
                    // The UI is regenerated only when Sweep reports that something was removed.
                    if (_spinner.Sweep())
                    {
                        RefreshUi();
                    }
                }
                catch (Exception ex)
                {
                    Log("Could not settle a spinner: " + ex.GetBaseException().Message);
                }
            });
        }

        private void HandleRevertDue(object sender, RevertDueEventArgs args)
        {
            // The licence is checked inside Safely, so a failing lookup or transition is logged
            // and does not reach the scheduler.
            Safely("apply an auto-revert", () =>
            {
                if (!IsLicensed)
                {
                    Log("Ignoring an auto-revert - the driver is not licensed.");
                    return;
                }

                // Looked up by Id rather than index. An element removed since the revert was armed
                // yields null, and the revert is then dropped silently.
                var el = _elements.ById(args.ElementId);
                if (el == null)
                {
                    return;
                }

                Log("Auto-revert: element " + el.Index + " -> state " + args.ToState + ".");
                Apply(el, ElementController.SetState(el, args.ToState));
            });
        }

        private void HandleCountdownTick(object sender, CountdownTickEventArgs args)
        {
            // Only elements that update the tile show a countdown; others are ignored.
            var element = _elements.ById(args.ElementId);
            if (element == null || !element.UpdatesTile)
            {
                return;
            }

            // Sets the tile text only and leaves _config.Tile.Text unchanged, so the saved text is
            // not replaced by the countdown.
            TileStatus = Countdown.Format(args.Remaining);
        }

        private void RunActions(Element element, Transition transition)
        {
            // Element, target state, variables and a UTC timestamp are what the action templates
            // can draw on.
            var context = new TemplateContext
            {
                Element = element,
                StateIndex = transition.ToState,
                Variables = _config.Variables,
                Timestamp = DateTime.UtcNow,
            };

            // The actions are copied into a new list before the task starts, so the background run
            // does not read the transition's list.
            var actions = new List<OutboundAction>(transition.Actions);
            // Results are logged one per action; a thrown exception is logged once and ends the
            // loop.
            Task.Run(async () =>
            {
                try
                {
                    var results = await _runner.RunAllAsync(actions, context).ConfigureAwait(false);
                    foreach (var r in results)
                    {
                        if (r.Ok)
                        {
                            Log("HTTP " + r.StatusCode + " from " + r.Url + " (" + r.ElapsedMs + "ms)");
                        }
                        else
                        {
                            Log("HTTP action failed: " + (r.Error ?? "unknown") + " [" + r.Url + "]");
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log("An HTTP action failed: " + ex.GetBaseException().Message);
                }
            });
        }

        /// <summary>
        /// Boot state of every element, applied at startup.
        /// </summary>
        private void ApplyBootState()
        {
            // Mirrors Apply for each element but runs no actions, starts no spinner and logs no
            // refusal, and it makes no licence check of its own.
            foreach (var element in _elements.Elements)
            {
                var t = ElementController.ApplyBoot(element);
                foreach (var e in t.Events)
                {
                    var id = CapabilityRegistrar.EventId(element, e.Kind, e.StateIndex);
                    if (id != null)
                    {
                        _registrar.Raise(id);
                    }
                }

                if (t.TileUpdated)
                {
                    UpdateTileFrom(element);
                }

                // Boot changes arm reverts in the same way presses do.
                if (t.Changed)
                {
                    _reverts.Arm(element);
                }
            }

            // A single regeneration and save after all elements, whether or not any element
            // changed.
            RefreshUi();
            Persist();
        }

        // ----- Properties (the entity half of the capability registry) -------------

        [EntityProperty(Id = "tileStatus")]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string TileStatus
        {
            // Backing field for the tile text shown in the extension UI.
            get => _tileStatus;
            private set
            {
                // Null becomes empty, and every assignment pushes a change notification, even if
                // the text is unchanged.
                _tileStatus = value ?? string.Empty;
                NotifyPropertyChanged("tileStatus", new DriverEntityValue(_tileStatus));
            }
        }

        private string _tileStatus = string.Empty;
        /// <summary>
        /// Shown on the Licence step until PublishLicenceStatus has stored a real status.
        /// </summary>
        private const string LicenceStatusPlaceholder = "Licence claim complete - press Next.";

        /// <summary>Always true.</summary>
        [EntityProperty(Id = "onlineIndicator:isOnline")]
        public bool OnlineIndicatorIsOnline { get { return true; } }

        /// <summary>
        /// Constant, like the online indicator above.
        /// </summary>
        [EntityProperty(Id = "readyIndicator:isReady")]
        public bool ReadyIndicatorIsReady { get { return true; } }

        [EntityEvent(Id = "webhookReceived", FriendlyName = "Webhook received")]
        [EntityEventMetadata(Programmable = true)]
        public event EventHandler<WebhookArgs> WebhookReceived;

        private void RaiseWebhookReceived(string name, string value)
        {
            // Null name or value becomes empty; the Fire webhook always passes a null value.
            WebhookReceived?.Invoke(this, new WebhookArgs
            {
                Name = name ?? string.Empty,
                Value = value ?? string.Empty,
            });
            Log("Webhook fired event '" + name + "'.");
        }

        // ----- CWS: webhooks and the setup application -----------------------------

        public string WebhookToken => _config.WebhookToken;

        public ElementSet Elements => _elements;

        public ActivityLog Activity => _activity;

        /// <summary>
        /// Apply an inbound webhook through the same entry points an internal press would use.
        /// </summary>
        public void ApplyWebhook(WebhookRequest request)
        {
            // A single licence check covers every webhook action, including SetVariable and Fire.
            if (!IsLicensed)
            {
                Log("Ignoring inbound webhook - the driver is not licensed.");
                return;
            }

            try
            {
                // An action value not listed here does nothing; an exception from any case is
                // logged and not rethrown.
                switch (request.Action)
                {
                    case WebhookAction.SetState:
                        Apply(request.Element, ElementController.SetState(request.Element, request.StateIndex));
                        break;
                    case WebhookAction.SetDisplay:
                        Apply(request.Element, ElementController.SetDisplayOnly(request.Element, request.StateIndex));
                        break;
                    case WebhookAction.Toggle:
                        Apply(request.Element, ElementController.Toggle(request.Element));
                        break;
                    case WebhookAction.Press:
                        Apply(request.Element, ElementController.Press(request.Element));
                        break;
                    case WebhookAction.Fire:
                        RaiseWebhookReceived(request.EventName, null);
                        break;
                    case WebhookAction.SetVariable:
                        // Adds or overwrites the variable, which later action templates read, and
                        // saves at once.
                        _config.Variables[request.VariableName] = request.VariableValue;
                        Persist();
                        break;
                }
            }
            catch (Exception ex)
            {
                Log("A webhook could not be applied: " + ex.GetBaseException().Message);
            }
        }

        // ----- CWS: the setup application ------------------------------------------

        public string DriverVersion
        {
            get
            {
                // The executing assembly's version, or empty when it has none.
                var version = Assembly.GetExecutingAssembly().GetName().Version;
                return version == null ? string.Empty : version.ToString();
            }
        }

        /// <summary>
        /// The configuration as the driver currently holds it, with the live elements.
        /// </summary>
        public UiDynamicConfig CurrentConfig
        {
            get
            {
                // Refreshes the element list with a copy of the live elements and returns the held
                // config object itself, not a copy.
                _config.Elements = new List<Element>(_elements.Elements);
                return _config;
            }
        }

        /// <summary>
        /// Replace the configuration with one the setup app posted, then reconcile the live
        /// capability registry with it. Returns the configuration that is actually held.
        /// </summary>
        public UiDynamicConfig ApplyConfig(UiDynamicConfig incoming)
        {
            // Null input changes nothing and returns the held configuration.
            if (incoming == null)
            {
                return CurrentConfig;
            }

            if (!IsLicensed)
            {
                Log("Refusing to save config - the driver is not licensed.");
                return CurrentConfig;
            }

            // Normalised before anything is copied from it.
            incoming.Normalise();

            // Timers referencing removed or reordered element ids must be cancelled
            // before the swap.
            _reverts.CancelAll();
            _spinner.Clear();

            // Null sections are replaced with fresh defaults. An empty incoming token keeps the
            // existing one, so saving from the setup app does not invalidate webhook URLs.
            lock (_saveGate)
            {
                _config.Tile = incoming.Tile ?? new TileConfig();
                _config.Spinner = incoming.Spinner ?? new SpinnerConfig();
                _config.Variables = incoming.Variables ?? new Dictionary<string, string>();

                if (!string.IsNullOrEmpty(incoming.WebhookToken))
                {
                    _config.WebhookToken = incoming.WebhookToken;
                }

                _elements.ReplaceAll(incoming.Elements);
                _config.Elements = new List<Element>(_elements.Elements);
                _store.Save(_config);
            }

            // Outside the lock: the registry, tile text and UI follow the saved configuration.
            _registrar.Sync(_elements.Elements);
            TileStatus = _config.Tile.Text;
            RefreshUi();
            Log("Config saved from the setup app: " + _elements.Count + " element(s).");
            // Returns what is now held, with the live elements copied in.
            return CurrentConfig;
        }

        public string RegenerateWebhookToken()
        {
            lock (_saveGate)
            {
                // A fresh 32-character hex token, saved under the lock.
                _config.WebhookToken = Guid.NewGuid().ToString("N");
                _store.Save(_config);
            }

            Log("Webhook token regenerated - existing URLs are now invalid.");
            return _config.WebhookToken;
        }

        /// <summary>Run one outbound action immediately - the "Test" button next to each
        /// action in the setup app.</summary>
        public ActionResult RunTestAction(OutboundAction action)
        {
            if (!IsLicensed)
            {
                return new ActionResult { Error = "The driver is not licensed." };
            }

            // Unlike RunActions, the context has no element or state index, only variables and a
            // timestamp.
            var context = new TemplateContext
            {
                Variables = _config.Variables,
                Timestamp = DateTime.UtcNow,
            };
            // Blocks the calling thread until the action finishes, so the caller receives a
            // finished result.
            return _runner.RunAsync(action, context).GetAwaiter().GetResult();
        }

        // ----- The IHost surface the capability registry uses ----------------------

        public void AddEntityEvent(string id, DynamicEvent instance)
        {
            // These five members are the IHost surface; each hands straight to the matching
            // base-class method on this entity.
            AddEvent(this, id, instance);
        }

        public void RemoveEntityEvent(string id)
        {
            RemoveEvent(id);
        }

        public void AddEntityCommand(string id, DynamicCommand instance)
        {
            AddCommand(this, id, instance);
        }

        public void RemoveEntityCommand(string id)
        {
            RemoveCommand(id);
        }

        public void RaiseDefinitionChanged()
        {
            RaiseDefinitionChangedEvent();
        }

        private void Persist()
        {
            // The element copy and the save happen under one lock, so no other save interleaves
            // between them.
            lock (_saveGate)
            {
                _config.Elements = new List<Element>(_elements.Elements);
                _store.Save(_config);
            }
        }

        private void UpdateTileFrom(Element element)
        {
            // Label and icon are taken independently. An empty label leaves the old tile text, and
            // the icon is stored only in the config, reaching the UI at the next RefreshUi.
            var state = element.Current;
            if (state != null && !string.IsNullOrEmpty(state.Label))
            {
                _config.Tile.Text = state.Label;
                TileStatus = state.Label;
            }

            if (state != null && !string.IsNullOrEmpty(state.Icon))
            {
                _config.Tile.Icon = state.Icon;
            }
        }

        private static string ResolveUiFilePath(DriverControllerCreationArgs args)
        {
            // An empty driver data directory falls back to the fixed path below, which is created
            // when it does not exist.
            var directory = args.DriverDataDirectoryPath;
            if (string.IsNullOrEmpty(directory))
            {
                directory = "/user/Data/ThirdParty/SELLEVAN/CHUIDYNAMIC";
            }

            if (!Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }

            return Path.Combine(directory, "uidefinitions.xml");
        }

        /// <summary>
        /// The UiDefinition the driver extension serves - the element layout ElementUi.Build
        /// produces. Regenerated and re-pushed on every change.
        /// </summary>
        private void RefreshUi()
        {
            try
            {
                // The definition is written to disk and then read back, so the pushed text is
                // exactly what the file holds.
                File.WriteAllText(_uiFilePath, ElementUi.Build(_config, _spinner.Spinning));
                NotifyPropertyChanged("extension:uiDefinition",
                    new DriverEntityValue(File.ReadAllText(_uiFilePath)));
            }
            catch (Exception ex)
            {
                Log("Could not refresh the UI: " + ex.GetBaseException().Message);
            }
        }

        // ----- Guarded entry points -------------------------------------------------

        /// <summary>
        /// Applies a configuration pass; any failure is returned as an error on every step.
        /// </summary>
        private ConfigurationItemErrors ApplyConfigurationItems(
            DataDrivenConfigurationController.ApplyConfigurationAction action,
            string stepId,
            IDictionary<string, DriverEntityValue?> values)
        {
            // A null or empty step id is logged as "(none)".
            var step = string.IsNullOrEmpty(stepId) ? "(none)" : stepId;
            try
            {
                Log("Applying configuration. action=" + action + " step=" + step + ".");
                // A null result means success; anything else is a set of item errors for the setup
                // pages.
                var result = ApplyConfigurationItemsCore(action, stepId, values);
                Log("Configuration applied. action=" + action + " step=" + step
                    + " result=" + (result == null ? "ok" : "rejected") + ".");
                return result;
            }
            catch (Exception ex)
            {
                // An exception becomes an error on both licence items, so setup shows a message
                // instead of the pass failing silently.
                _log.Exception(ex, "Applying the configuration FAILED. action=" + action + " step=" + step);
                return ErrorOnEveryStep("Setup could not be completed: " + ex.GetBaseException().Message
                    + " Check the driver log (console, /user/Data/ThirdParty/SELLEVAN/CHUIDYNAMIC/Logs, or Seq).");
            }
        }

        private ConfigurationItemErrors ApplyConfigurationItemsCore(
            DataDrivenConfigurationController.ApplyConfigurationAction action,
            string stepId,
            IDictionary<string, DriverEntityValue?> values)
        {
            // Push the current licence status and app links on every pass.
            PushLicenceStatus(string.IsNullOrEmpty(_licenceStatus)
                ? LicenceStatusPlaceholder : _licenceStatus);

            // Both links are sent on every pass; before a licence is valid they are whatever the
            // wrapper builds at that point.
            PublishAppUrls(_productWrapper.BuildAppUrl(), _productWrapper.BuildSetupAppUrl());

            // The licence is validated on the Licence step for one action and on every
            // pass for the other, unless the key already validated and is unchanged.
            var onLicencePage = stepId == "Licence";
            var forward = action == DataDrivenConfigurationController.ApplyConfigurationAction.ApplyConfiguration;
            var reverse = action == DataDrivenConfigurationController.ApplyConfigurationAction.ReverseApplyConfiguration;

            // For example, if key "K1" validated earlier and the driver is licensed, a reverse
            // pass with "K1" returns null without rechecking, while "K2" or a lost licence
            // revalidates. A forward pass on any other step never validates.
            if ((forward && onLicencePage) || reverse)
            {
                var key = ReadString(values, "LicenceKey");
                // When the driver is licensed and both the read key and the cached key are null,
                // string.Equals treats them as equal, so no check runs.
                if (!_licence.IsLicensed || !string.Equals(key, _validatedLicenceKey, StringComparison.Ordinal))
                {
                    return ValidateLicence(values);
                }
            }

            return null;
        }

        private ConfigurationItemErrors ValidateLicence(
            IDictionary<string, DriverEntityValue?> values)
        {
            var key = ReadString(values, "LicenceKey");
            // Initialize decides IsLicensed, State, FailureReason and ActiveLicenceKey, all of
            // which are read below.
            _licence.Initialize(key);

            // Only a key that validated gets cached - a failed check must re-validate next time.
            _validatedLicenceKey = _licence.IsLicensed ? key : null;

            if (!_licence.IsLicensed)
            {
                PublishLicenceStatus("FAILED - " + _licence.FailureReason);

                // A Rejected state blames the key; any other failure points at connectivity.
                var message = _licence.State == LicenceState.Rejected
                    ? "Licensing failed - a valid licence is required. " + _licence.FailureReason
                    : "The licence could not be verified. Check the processor's internet access. " + _licence.FailureReason;
                return Error("LicenceKey", message);
            }

            // The active key is saved, not necessarily the key as typed; RestoreLicenceAsync
            // reloads it on the next start.
            PublishLicenceStatus(DescribeLicence(_licence.ActiveLicenceKey));
            _licenceStore.Save(_licence.ActiveLicenceKey);

            // Publish the product wrapper links once a licence is valid, then deploy
            // the wrapper, which refreshes the product link.
            PublishAppUrls(_productWrapper.BuildAppUrl(), _productWrapper.BuildSetupAppUrl());
            // The deploy callback republishes with the product URL it reports and the wrapper's
            // current setup URL.
            _productWrapper.Deploy(_licence.Client, url => PublishAppUrls(url, _productWrapper.SetupAppUrl));
            return null;
        }

        /// <summary>
        /// Loads the saved key and verifies it once the network is usable.
        /// </summary>
        private async Task RestoreLicenceAsync()
        {
            // With no saved key, the status is published and the method returns without waiting
            // for the network.
            var savedKey = _licenceStore.Load();
            if (string.IsNullOrEmpty(savedKey))
            {
                PublishLicenceStatus("No licence key entered yet.");
                return;
            }

            // Initialize runs only after DNS is usable, so verification at boot does not fail just
            // because the network is still coming up.
            await NetworkReadiness.WaitForDnsAsync(Log);
            // _validatedLicenceKey is not set here, so the first Licence-step pass after a restart
            // validates again.
            _licence.Initialize(savedKey);

            PublishLicenceStatus(_licence.IsLicensed
                ? DescribeLicence(_licence.ActiveLicenceKey)
                : "FAILED - " + _licence.FailureReason);

            // A failed restore leaves the app links and the wrapper untouched.
            if (!_licence.IsLicensed)
            {
                return;
            }

            PublishAppUrls(_productWrapper.BuildAppUrl(), _productWrapper.BuildSetupAppUrl());
            _productWrapper.Deploy(_licence.Client, url => PublishAppUrls(url, _productWrapper.SetupAppUrl));
        }

        private static string DescribeLicence(string activeKey)
        {
            // An empty active key still counts as success, with generic wording.
            if (string.IsNullOrEmpty(activeKey))
            {
                return "SUCCESS - the licence is active on this processor.";
            }

            // The prefix test ignores case, so "perp-…" reads as perpetual; any other key gets the
            // trial wording.
            if (!activeKey.StartsWith("PERP-", StringComparison.OrdinalIgnoreCase))
            {
                return "SUCCESS - licence active on this processor (30-day trial keys expire; check the store if unsure).";
            }

            return "SUCCESS - perpetual licence, active on this processor.";
        }

        /// <summary>
        /// Remembers the licence status, logs it and pushes it to the configuration pages.
        /// </summary>
        private void PublishLicenceStatus(string status)
        {
            // Stored so every later setup pass can push it again through PushLicenceStatus without
            // logging it again.
            _licenceStatus = status;
            Log("Licence status: " + status);
            PushLicenceStatus(status);
        }

        /// <summary>
        /// Pushes without storing or logging; failures are logged so a setup pass never breaks on
        /// them.
        /// </summary>
        private void PushLicenceStatus(string status)
        {
            try
            {
                ConfigurationController.NotifyValuesChanged(new Dictionary<string, DriverEntityValue?>
                {
                    { "LicenceStatus", new DriverEntityValue(status) },
                });
            }
            catch (Exception ex)
            {
                Log("Could not publish the licence status: " + ex.GetBaseException().Message);
            }
        }

        private void PublishAppUrls(string productAppUrl, string setupAppUrl)
        {
            // Both links in one push, never null.
            try
            {
                // Null links become empty strings, and both are sent in one notification.
                ConfigurationController.NotifyValuesChanged(new Dictionary<string, DriverEntityValue?>
                {
                    { "ProductAppUrl", new DriverEntityValue(productAppUrl ?? string.Empty) },
                    { "SetupAppUrl", new DriverEntityValue(setupAppUrl ?? string.Empty) },
                });
            }
            catch (Exception ex)
            {
                Log("Could not publish the app URLs: " + ex.GetBaseException().Message);
            }
        }

        private static string ReadString(
            IDictionary<string, DriverEntityValue?> values, string id)
        {
            // A null dictionary, a missing item or a null value all read as null.
            if (values == null || !values.TryGetValue(id, out var v) || v == null)
            {
                return null;
            }

            return v.Value.GetValue<string>();
        }

        private static ConfigurationItemErrors Error(string itemId, string message)
        {
            // Reports one item; the second argument is left null.
            return new ConfigurationItemErrors(
                new Dictionary<string, string> { { itemId, message } }, null);
        }

        /// <summary>
        /// Reports the same error on the licence key and the licence status items.
        /// </summary>
        private static ConfigurationItemErrors ErrorOnEveryStep(string message)
        {
            // Both licence items carry the same message, so it shows wherever the user is in
            // setup.
            return new ConfigurationItemErrors(new Dictionary<string, string>
            {
                { "LicenceKey", message },
                { "LicenceStatus", message },
            }, null);
        }

        // ----- Licence ---------------------------------------------------------------

        public bool IsLicensed => _licence != null && _licence.IsLicensed;

        /// <summary>
        /// A state by Label (case-insensitive), then by numeric index, then the On/Off
        /// aliases. Used by the text commands.
        /// </summary>
        private int? ResolveState(Element element, string state)
        {
            // A null element, one without states, or empty text resolves to nothing.
            if (element == null || !element.HasStates || string.IsNullOrEmpty(state))
            {
                return null;
            }

            // Surrounding whitespace is ignored for labels and aliases alike.
            var wanted = state.Trim();

            // A label comes first, then an index, which must be in range. For example, with 2
            // states, "2" falls through to the aliases and then fails.
            var found = element.FindState(wanted);
            if (found.HasValue)
            {
                return found;
            }

            // The aliases are matched case-insensitively. For example, "ON" gives state 1 when the
            // element has two or more states and state 0 when it has one; "off" or "false" always
            // gives 0.
            switch (wanted.ToLowerInvariant())
            {
                case "on":
                case "true":
                    return element.States.Count > 1 ? 1 : 0;
                case "off":
                case "false":
                    return 0;
            }

            // Only text matching no state and no alias reaches this log.
            Log("'" + state + "' is not a state of element " + element.Index + ".");
            return null;
        }

        private void WithElement(int index, Action<Element> action)
        {
            // IsLicensed is false until the licence manager exists and reports a licence, so calls
            // arriving early are ignored.
            if (!IsLicensed)
            {
                Log("Ignoring element " + index + " - the driver is not licensed.");
                return;
            }

            // An index with no element is logged and ignored; the action runs only with a real
            // element.
            var element = _elements.ByIndex(index);
            if (element == null)
            {
                Log("No element " + index + ".");
                return;
            }

            action(element);
        }

        /// <summary>
        /// Logs the innermost exception's message under a short description and swallows it, so
        /// callers such as event handlers and tasks never see it.
        /// </summary>
        private void Safely(string what, Action action)
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                Log("Could not " + what + ": " + ex.GetBaseException().Message);
            }
        }

        /// <summary>
        /// The async counterpart; it awaits without capturing a context and logs failures the same
        /// way.
        /// </summary>
        private async Task SafelyAsync(string what, Func<Task> action)
        {
            try
            {
                await action().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Log("Could not " + what + ": " + ex.GetBaseException().Message);
            }
        }

        // ----- Logging ---------------------------------------------------------------

        public void Log(string message)
        {
            // Writes to the processor console only; the structured log in _log is separate.
            CrestronConsole.PrintLine(LogPrefix + message);
        }

        public override void Dispose()
        {
            // The flag is checked and set under the lock, so only the first call tears down. A
            // later call returns before reaching base.Dispose.
            lock (_teardownGate)
            {
                // Dispose may run more than once; every later call is a no-op.
                if (_disposed)
                {
                    return;
                }

                _disposed = true;

                // Released first, so the id is free even if a later teardown step throws.
                ReleaseInstanceId();

                // Each component has its own try, so one failure is logged and the rest are still
                // torn down.
                try { _productWrapper?.Dispose(); }
                catch (Exception ex)
                {
                    Log("Product wrapper did not dispose cleanly: " + ex.GetBaseException().Message);
                }

                try { _licence?.Dispose(); }
                catch (Exception ex)
                {
                    Log("Licence manager did not dispose cleanly: " + ex.GetBaseException().Message);
                }

                try { _reverts?.Dispose(); }
                catch (Exception ex)
                {
                    Log("Revert scheduler did not dispose cleanly: " + ex.GetBaseException().Message);
                }

                try { _poller?.Dispose(); }
                catch (Exception ex)
                {
                    Log("Poller did not dispose cleanly: " + ex.GetBaseException().Message);
                }

                try { _cws?.Stop(); }
                catch (Exception ex)
                {
                    Log("CWS did not stop cleanly: " + ex.GetBaseException().Message);
                }
            }

            // Runs outside the lock, only on the first call.
            base.Dispose();
        }
    }
}
