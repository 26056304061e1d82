using System.IO;
using Priridex.Logging;
using Priridex.Settings;

namespace Priridex.FileHandling
{
    /// <summary>
    /// Releases the handles that other programs hold on a file, with the outside unlock tool
    /// </summary>
    public static class Unlocker
    {
        private const string UnlockTool = "Unlocker.exe";

        public static void UnlockObject(string path)
        {
            UnlockObject(path, false);
        }

        /// <summary>
        /// With isList, path is a file that names one file to unlock a line
        /// </summary>
        public static void UnlockObject(string path, bool isList)
        {
            if (SettingsManager.Settings.GetInt(ConfigProperties.UnlockerEnabled) == 0)
                return;

            string[] targets = isList ? File.ReadAllLines(path) : new string[] { path };
            foreach (string target in targets)
            {
                FileHelperMethods.ExecuteCommand(UnlockTool, "\"" + target + "\"", LoggingLevel.LOG_INFO);
            }
        }
    }
}
