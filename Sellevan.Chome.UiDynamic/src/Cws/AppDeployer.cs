using System.IO;
using Crestron.SimplSharp;
using Sellevan.Chome.UiDynamic.Licensing;

namespace Sellevan.Chome.UiDynamic.Cws
{
    /// <summary>
    /// Writes the embedded setup page into the processor's web folder, where the product wrapper's
    /// link points.
    /// </summary>
    public static class AppDeployer
    {
        /// <summary>The folder under the web path that holds the setup page.</summary>
        public const string FolderName = "uidynamic";

        private const string ResourceName = "Sellevan.Chome.UiDynamic.SetupApp.index.html";

        /// <summary>Writes index.html into the setup page's folder, creating it.</summary>
        public static void Deploy()
        {
            var folder = Path.Combine(CrestronFileHelperClass.BaseWebPath, FolderName);
            Directory.CreateDirectory(folder);
            var target = Path.Combine(folder, "index.html");

            using (var source = typeof(AppDeployer).Assembly.GetManifestResourceStream(ResourceName))
            using (var file = File.Create(target))
            {
                source.CopyTo(file);
            }

            CrestronConsole.PrintLine("[UiDynamic] Setup page deployed to " + target);
        }
    }
}
