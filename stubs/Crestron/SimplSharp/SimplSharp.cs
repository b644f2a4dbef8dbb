// Stand-in for the Crestron SIMPL# runtime (not available here): console, environment and start-up parameters.
using System;

namespace Crestron.SimplSharp
{
    /// <summary>The processor console; here, standard output.</summary>
    public static class CrestronConsole
    {
        private static readonly object Gate = new object();

        /// <summary>Writes one line; callers log from many threads, so writes are serialised.</summary>
        public static void PrintLine(string message)
        {
            lock (Gate)
            {
                Console.WriteLine(message);
            }
        }
    }

    /// <summary>The kind of hardware the program runs on.</summary>
    public enum eDevicePlatform
    {
        /// <summary>A control processor.</summary>
        Appliance,
        /// <summary>A server, which this stand-in reports.</summary>
        Server
    }

    /// <summary>The kind of program the runtime hosts.</summary>
    public enum eRuntimeEnvironment
    {
        /// <summary>A SIMPL# Pro program.</summary>
        SimplSharpPro,
        /// <summary>A SIMPL# library.</summary>
        SimplSharp
    }

    /// <summary>Facts about the platform.</summary>
    public static class CrestronEnvironment
    {
        /// <summary>Always Server, so every driver path falls under the application root.</summary>
        public static eDevicePlatform DevicePlatform => eDevicePlatform.Server;

        /// <summary>Always SimplSharpPro.</summary>
        public static eRuntimeEnvironment RuntimeEnvironment => eRuntimeEnvironment.SimplSharpPro;
    }

    /// <summary>The parameters the program was started with.</summary>
    public static class InitialParametersClass
    {
        /// <summary>The room the program runs for.</summary>
        public static string RoomId => "R1";

        /// <summary>The processor's console prompt.</summary>
        public static string ControllerPromptName => "STAND-IN";

        /// <summary>The processor's firmware version.</summary>
        public static string FirmwareVersion => "0.0.0-stand-in";
    }
}
