// Stand-in for the Crestron SIMPL# runtime (not available here): file-system helpers, handed on to System.IO.
using System;

namespace Crestron.SimplSharp.CrestronIO
{
    /// <summary>Directory helpers.</summary>
    public static class Directory
    {
        /// <summary>CRESTRON_APP_ROOT, or a folder under the temp path; created when missing.</summary>
        public static string GetApplicationRootDirectory()
        {
            var root = Environment.GetEnvironmentVariable("CRESTRON_APP_ROOT");
            if (string.IsNullOrEmpty(root))
            {
                root = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "crestron-app-root");
            }

            System.IO.Directory.CreateDirectory(root);
            return root;
        }

        /// <summary>Creates a folder and its parents.</summary>
        public static System.IO.DirectoryInfo CreateDirectory(string path) => System.IO.Directory.CreateDirectory(path);

        /// <summary>Whether a folder exists.</summary>
        public static bool Exists(string path) => System.IO.Directory.Exists(path);
    }

    /// <summary>Path helpers.</summary>
    public static class Path
    {
        /// <summary>Joins two path parts.</summary>
        public static string Combine(string first, string second) => System.IO.Path.Combine(first, second);
    }
}
