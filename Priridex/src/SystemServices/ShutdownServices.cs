using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using Priridex.UserContent;

namespace Priridex.SystemServices
{
    public static class ShutdownServices
    {
        // Marker file whose time records the previous check
        private const string CheckMarkerFile = "ShutdownCheck.marker";

        /// <summary>
        /// Set when a cached update waits for a restart
        /// </summary>
        public static bool RestartRequired { get; set; }

        public static void RestartPC()
        {
            Process.Start("shutdown", "/r /t 10 /c \"Applying cached update and restarting\" ");
        }

        /// <summary>
        /// True when the system has started since the previous check; false where there was none
        /// </summary>
        public static bool HasSystemShutdownSinceLastCheck()
        {
            string marker = Path.Combine(Application.StartupPath, CheckMarkerFile);
            DateTime systemStart = DateTime.Now.AddMilliseconds(-unchecked((uint)Environment.TickCount));
            bool result = File.Exists(marker) && File.GetLastWriteTime(marker) < systemStart;

            Files.CreateEmptyFile(CheckMarkerFile);
            return result;
        }
    }
}
