using System.IO;
using System.Reflection;

namespace Priridex
{
    /// <summary>
    /// What the running program is and where it lives: its settings file, log, media and cache
    /// sit in its own folder.
    /// </summary>
    public static class AppController
    {
        public static AppType RunningAppType { get; set; }

        public static string RunningAppName
        {
            get { return RunningAppType == AppType.Captiv8 ? "CAPTIV8" : "i-Vue"; }
        }

        public static string ApplicationFolder
        {
            get { return Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location); }
        }
    }
}
