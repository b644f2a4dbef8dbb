/*
 * Builds a starter configuration in memory: a tile that opens the page, an enabled 1500 ms
 * spinner, and three elements numbered 1 to 3. Two elements are MultiStep and one is
 * StatusAndButton. The private Sample and State helpers keep the element list short. The result is
 * normalised before it is returned, as SettingsStore.Load does for configurations read from disk.
 * Only the Gate element updates the tile.
 */
using System.Collections.Generic;
using Sellevan.UiDynamic.Engine.Model;

namespace Sellevan.Chome.UiDynamic.Settings
{
    /// <summary>
    /// The first-run configuration: a tile and three sample elements showing both element kinds,
    /// so a new driver has something to show and to edit.
    /// </summary>
    public static class SampleConfig
    {
        /// <summary>Builds a fresh, normalised sample configuration.</summary>
        public static UiDynamicConfig Create()
        {
            var config = new UiDynamicConfig
            {
                Tile = new TileConfig
                {
                    Text = "UI Dynamic",
                    Icon = "icGenericScene1",
                    PressBehaviour = TilePressBehaviour.OpenPage,
                },
                Spinner = new SpinnerConfig { Enabled = true, DurationMs = 1500 },
                Elements = new List<Element>
                {
                    Sample(1, "Scene", ElementKind.MultiStep, false,
                        State("Off", "icScenesRegular"), State("On", "icGenericScene1")),
                    Sample(2, "Gate", ElementKind.StatusAndButton, true,
                        State("Closed", "icGateClosed"), State("Open", "icGateOpen")),
                    Sample(3, "Mode", ElementKind.MultiStep, false,
                        State("Away", "icLeaveHome"), State("Home", "icArriveHome"), State("Night", "icSleep")),
                },
            };

            // The sample passes through the same Normalise step as a loaded configuration before
            // anyone uses it.
            config.Normalise();
            return config;
        }

        /// <summary>
        /// The params array is copied into a new list, so each element owns its own list of states.
        /// </summary>
        private static Element Sample(int index, string name, ElementKind kind, bool updatesTile, params ElementState[] states)
        {
            return new Element
            {
                Index = index,
                Name = name,
                Kind = kind,
                UpdatesTile = updatesTile,
                States = new List<ElementState>(states),
            };
        }

        /// <summary>
        /// Only the label and icon are set; every other state field keeps its default.
        /// </summary>
        private static ElementState State(string label, string icon)
        {
            return new ElementState { Label = label, Icon = icon };
        }
    }
}
