/*
 * Works out, once per process in the static constructor, the folders and web routes the driver
 * uses. It picks them by device platform and, on a processor, by runtime environment. The values
 * are read-only afterwards. LicenceManager creates LicenceFolder and keeps its cache database
 * there, and DriverLog fills BaseLogPathTemplate's {0} with the product id.
 */
using Crestron.SimplSharp;
using Crestron.SimplSharp.CrestronIO;

namespace Sellevan.Chome.UiDynamic.Licensing
{
    public static class CrestronFileHelperClass
    {
        public static readonly string LicenceFolder;
        public static readonly string BaseWebPath;
        public static readonly string BaseWebRoute;
        public static readonly string BaseAssetPath;
        public static readonly string BaseComponentsPath;
        /// <summary>
        /// Holds a {0} placeholder, so it must go through string.Format before use.
        /// </summary>
        public static readonly string BaseLogPathTemplate;

        static CrestronFileHelperClass()
        {
            var rootPath = Directory.GetApplicationRootDirectory();

            if (CrestronEnvironment.DevicePlatform == eDevicePlatform.Server)
            {
                LicenceFolder =
                    Path.Combine(rootPath, "user/Data/ThirdParty/SELLEVAN/Licenses");
                BaseWebPath = Path.Combine(rootPath, "html/");
                // A null RoomId becomes an empty segment here, so the path stays under the
                // application root.
                BaseWebRoute = Path.Combine(rootPath, InitialParametersClass.RoomId ?? "");
                BaseAssetPath = "/opt/crestron/virtualcontrol/webui/sellevan";
                BaseComponentsPath = Path.Combine(rootPath, "html/sellevan");
                BaseLogPathTemplate = Path.Combine(rootPath, "user/Data/ThirdParty/SELLEVAN/{0}/Logs");
            }
            else
            {
                LicenceFolder =
                    "/user/Data/ThirdParty/SELLEVAN/licence/";

                BaseLogPathTemplate = "/user/Data/ThirdParty/SELLEVAN/{0}/Logs";

                // On a processor the room id is concatenated into the paths: for RoomId "R1",
                // BaseWebPath's second argument is "/html/sellevan/R1/". Other runtimes use fixed
                // lcddrivers paths with no room segment.
                if (CrestronEnvironment.RuntimeEnvironment == eRuntimeEnvironment.SimplSharpPro)
                {
                    BaseWebPath = Path.Combine(rootPath, "/html/sellevan/" + InitialParametersClass.RoomId + "/");
                    BaseWebRoute = Path.Combine(rootPath, "/sellevan/" + InitialParametersClass.RoomId + "/");
                    BaseAssetPath = Path.Combine(rootPath, "/html/VirtualControl/config/settings/sellevan");
                    BaseComponentsPath = Path.Combine(rootPath, "/html/sellevan/" + InitialParametersClass.RoomId);
                }
                else
                {
                    BaseWebPath = Path.Combine(rootPath, "/html/lcddrivers/");
                    BaseWebRoute = Path.Combine(rootPath, "/lcddrivers/");
                    BaseAssetPath = Path.Combine(rootPath, "/html/VirtualControl/config/settings/sellevan");
                    BaseComponentsPath = Path.Combine(rootPath, "/html/lcddrivers/");
                }
            }
        }
    }
}
