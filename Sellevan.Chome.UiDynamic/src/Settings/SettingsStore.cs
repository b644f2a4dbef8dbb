using System.IO;
using Newtonsoft.Json;
using Sellevan.Chome.UiDynamic.Licensing;
using Sellevan.UiDynamic.Engine.Model;

namespace Sellevan.Chome.UiDynamic.Settings
{
    /// <summary>
    /// Keeps the driver's configuration as indented JSON in the product's folder, the parent of
    /// its log folder.
    /// </summary>
    public class SettingsStore
    {
        private const string FileName = "UiDynamic.json";

        private readonly string _folder;

        /// <summary>Creates a store for the given product id.</summary>
        public SettingsStore(string productId)
        {
            _folder = Path.GetDirectoryName(string.Format(CrestronFileHelperClass.BaseLogPathTemplate, productId));
        }

        private string FilePath => Path.Combine(_folder, FileName);

        /// <summary>
        /// Reads the saved configuration, or gives an empty one when nothing is saved yet. Either
        /// way the result is normalised.
        /// </summary>
        public UiDynamicConfig Load()
        {
            var config = File.Exists(FilePath)
                ? JsonConvert.DeserializeObject<UiDynamicConfig>(File.ReadAllText(FilePath))
                : null;

            // An empty file deserialises to null, which counts as nothing saved.
            config = config ?? new UiDynamicConfig();
            config.Normalise();
            return config;
        }

        /// <summary>Writes the configuration, creating the folder first.</summary>
        public void Save(UiDynamicConfig config)
        {
            Directory.CreateDirectory(_folder);
            File.WriteAllText(FilePath, JsonConvert.SerializeObject(config, Formatting.Indented));
        }
    }
}
