/*
 * Shared constants for both applications: millisecond time units, mutex names, the updater's file
 * name and a registry path, plus a singleton that exposes the current-user registry hive as the
 * parent key.
 */
using Microsoft.Win32;

namespace Solution.Common
{
    public sealed class CommonDefs
    {

        // Singleton Creation Helper
        private static readonly CommonDefs instance = new CommonDefs();
        public static CommonDefs inst
        {
            get { return instance; }
        }

        /// <summary>
        /// Durations are in milliseconds, so T_DAY is 86,400,000, which still fits in an int.
        /// </summary>
        public const int T_SECOND = 1 * 1000;
        public const int T_MINUTE = 60 * T_SECOND;
        public const int T_HOUR = 60 * T_MINUTE;
        public const int T_DAY = 24 * T_HOUR;

        public const string AppMutexName = "EVVELOR_Application_MUTEX";
        public const string AppRegKeyName = "SOFTWARE\\Priridex\\i-Vue";

        public const string UpdaterAppFileName = "evveLorUpdater.exe";
        public const string UpdaterAppMutexName = "EVVELOR_Updater_MUTEX";

        public RegistryKey AppParentRegKey
        {
            get { return Registry.CurrentUser; }
        } // AppParentRegKey


    } // CommonDefs
} // Solution.Common
