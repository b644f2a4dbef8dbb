using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace Sellevan.UiDynamic.Engine.Model
{
    /// <summary>The driver's whole saved configuration, as the setup app reads and writes it.</summary>
    public class UiDynamicConfig
    {
        /// <summary>The schema this engine writes; a higher one came from a newer driver.</summary>
        public const int CurrentSchemaVersion = 1;

        /// <summary>The schema the configuration was written with.</summary>
        public int SchemaVersion { get; set; } = CurrentSchemaVersion;

        /// <summary>The configured elements.</summary>
        public List<Element> Elements { get; set; } = new List<Element>();

        /// <summary>The home-screen tile.</summary>
        public TileConfig Tile { get; set; } = new TileConfig();

        /// <summary>The press spinner.</summary>
        public SpinnerConfig Spinner { get; set; } = new SpinnerConfig();

        /// <summary>Named values for {var.NAME} in action templates.</summary>
        public Dictionary<string, string> Variables { get; set; } = new Dictionary<string, string>();

        /// <summary>The token inbound webhooks must carry.</summary>
        public string WebhookToken { get; set; }

        /// <summary>True when a newer driver wrote this configuration, so it must not be saved over.</summary>
        [IgnoreDataMember]
        public bool IsFromTheFuture => SchemaVersion > CurrentSchemaVersion;

        /// <summary>Replaces missing parts with empty ones, drops null elements and normalises the rest.</summary>
        public void Normalise()
        {
            // Deserialising "null" for any part leaves it null, which every reader would otherwise check.
            Elements = (Elements ?? new List<Element>()).Where(element => element != null).ToList();
            foreach (var element in Elements)
            {
                element.Normalise();
            }

            Tile = Tile ?? new TileConfig();
            Spinner = Spinner ?? new SpinnerConfig();
            Variables = Variables ?? new Dictionary<string, string>();
        }
    }

    /// <summary>The home-screen tile's text, icon and press behaviour.</summary>
    public class TileConfig
    {
        /// <summary>The tile's status text.</summary>
        public string Text { get; set; }

        /// <summary>The tile's icon name.</summary>
        public string Icon { get; set; }

        /// <summary>What a tile press does.</summary>
        public TilePressBehaviour PressBehaviour { get; set; }

        /// <summary>The element index a ForwardToElement press goes to.</summary>
        public int ButtonElement { get; set; }
    }

    /// <summary>The spinner shown while a press is processed.</summary>
    public class SpinnerConfig
    {
        /// <summary>Off by default, matching a configuration with no spinner section.</summary>
        public bool Enabled { get; set; }

        /// <summary>How long the spinner shows.</summary>
        public int DurationMs { get; set; } = 1500;
    }
}
