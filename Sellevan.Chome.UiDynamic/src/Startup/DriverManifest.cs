/*
 * Reads the driver version from the JSON manifest embedded in the assembly, once, and caches it
 * behind a lock so concurrent first reads parse the resource only once. A missing resource, an
 * empty version or any exception yields "unknown".
 */
using Newtonsoft.Json.Linq;
using System.IO;
using System.Reflection;

namespace Sellevan.Chome.UiDynamic.Startup
{
    /// <summary>
    /// The driver's own manifest, read from the assembly.
    ///
    /// The logger stamps every event with the driver's version, read from
    /// the embedded manifest so there is one place to change it.
    /// </summary>
    public static class DriverManifest
    {
        private const string ResourceName = "Sellevan.Chome.UiDynamic.Sellevan.Chome.UiDynamic.json";

        private static readonly object Lock = new object();
        private static string _version;

        public static string DriverVersion
        {
            get
            {
                lock (Lock)
                {
                    // "unknown" is non-null too, so a failed read is cached and never retried for
                    // the process.
                    if (_version == null)
                    {
                        _version = Read();
                    }

                    return _version;
                }
            }
        }

        private static string Read()
        {
            try
            {
                var assembly = typeof(DriverManifest).Assembly;

                using (var stream = assembly.GetManifestResourceStream(ResourceName))
                {
                    if (stream == null)
                    {
                        return "unknown";
                    }

                    using (var reader = new StreamReader(stream))
                    {
                        var document = JObject.Parse(reader.ReadToEnd());

                        // If the manifest has no GeneralInformation, the first indexer returns
                        // null and the second then throws. The catch below maps that, like a parse
                        // error, to "unknown".
                        var version = (string)document["GeneralInformation"]["DriverVersion"];
                        return string.IsNullOrEmpty(version) ? "unknown" : version;
                    }
                }
            }
            catch (System.Exception)
            {
                return "unknown";
            }
        }
    }
}
