using System.IO;
using Sellevan.Chome.UiDynamic.Licensing;

namespace Sellevan.Chome.UiDynamic.Settings
{
    /// <summary>
    /// Keeps the product's licence key in a file named after the product id in the licence folder,
    /// so it can be restored at load.
    /// </summary>
    public class LicenceStore
    {
        private readonly string _path;

        /// <summary>Creates a store for the given product id.</summary>
        public LicenceStore(string productId)
        {
            _path = Path.Combine(CrestronFileHelperClass.LicenceFolder, productId + ".key");
        }

        /// <summary>The saved key, or null when none is saved.</summary>
        public string Load()
        {
            return File.Exists(_path) ? File.ReadAllText(_path).Trim() : null;
        }

        /// <summary>Saves the key, replacing any earlier one.</summary>
        public void Save(string key)
        {
            Directory.CreateDirectory(CrestronFileHelperClass.LicenceFolder);
            File.WriteAllText(_path, key ?? string.Empty);
        }
    }
}
