using System;

namespace Priridex.SystemServices
{
    /// <summary>
    /// Detection results are cached in static fields on first use.
    /// </summary>
    public static class OS
    {
        private static HostOperatingSystem hostOS = HostOperatingSystem.UNKNOWN;
        private static String hostOSName = String.Empty;

        /// <summary>
        /// Stores the operating system the application is running on
        /// </summary>
        public static HostOperatingSystem HostOS
        {
            get
            {
                // UNKNOWN doubles as the "not yet detected" marker. A host that detects as UNKNOWN
                // is therefore re-detected on every access.
                if (hostOS == HostOperatingSystem.UNKNOWN)
                    hostOS = GetOSVersion();

                return hostOS;
            }
        }

        /// <summary>
        /// Stores the name of the operating system on the host machine
        /// </summary>
        public static String HostOSName
        {
            get
            {
                // GetOSVersionName calls GetOSVersion directly, so filling this name runs
                // detection again rather than reusing HostOS.
                if (String.IsNullOrEmpty(hostOSName))
                    hostOSName = GetOSVersionName();

                return hostOSName;
            }
        }

        /// <summary>
        /// Informs the user if the host machine is an x64 machine
        /// </summary>
        public static Boolean Is64Bit
        {
            get
            {
                return (HostOS == HostOperatingSystem.XP_64 ||
                    HostOS == HostOperatingSystem.SEVEN_64 ||
                    HostOS == HostOperatingSystem.EIGHT_64 ||
                    HostOS == HostOperatingSystem.VISTA_64 ||
                    HostOS == HostOperatingSystem.UNKNOWN_64);
            }
        }

        /// <summary>
        /// Informs the user if the host operating system is Windows Vista or above
        /// </summary>
        public static Boolean VistaOrNewer
        {
            get
            {
                // UNKNOWN and UNKNOWN_64 count as Vista or newer, so any version that was not
                // matched passes this check.
                return (HostOS == HostOperatingSystem.SEVEN ||
                        HostOS == HostOperatingSystem.SEVEN_64 ||
                        HostOS == HostOperatingSystem.VISTA ||
                        HostOS == HostOperatingSystem.VISTA_64 ||
                        HostOS == HostOperatingSystem.EIGHT ||
                        HostOS == HostOperatingSystem.EIGHT_64 ||
                        HostOS == HostOperatingSystem.UNKNOWN ||
                        HostOS == HostOperatingSystem.UNKNOWN_64);
            }
        }

        /// <summary>
        /// Gets the version of the operating system
        /// </summary>
        /// <returns>HostOperatingSystem Enum</returns>
        private static HostOperatingSystem GetOSVersion()
        {
            bool isItX64 = Environment.Is64BitOperatingSystem;

            HostOperatingSystem returnValue = HostOperatingSystem.UNKNOWN;

            OperatingSystem os = Environment.OSVersion;

            switch (os.Version.Major)
            {
                case 5:
                    switch (os.Version.Minor)
                    {
                        case 1:
                            returnValue = HostOperatingSystem.XP;
                            break;
                        case 2:
                            if (isItX64)
                                returnValue = HostOperatingSystem.XP_64;
                            else
                                returnValue = HostOperatingSystem.XP;
                            break;
                    }
                    break;

                case 6:
                    switch (os.Version.Minor)
                    {
                        case 0: // Vista
                            if (isItX64)
                                returnValue = HostOperatingSystem.VISTA_64;
                            else
                                returnValue = HostOperatingSystem.VISTA;
                            break;

                        case 1: // Windows 7
                            if (isItX64)
                                returnValue = HostOperatingSystem.SEVEN_64;
                            else
                                returnValue = HostOperatingSystem.SEVEN;
                            break;

                        case 2: // Windows 8
                            if (isItX64)
                                returnValue = HostOperatingSystem.EIGHT_64;
                            else
                                returnValue = HostOperatingSystem.EIGHT;
                            break;

                        default:
                            if (isItX64)
                                returnValue = HostOperatingSystem.UNKNOWN_64;
                            break;
                    }
                    break;

                // Only major versions other than 5 and 6 reach this branch. An unmatched minor
                // version under 5 stays UNKNOWN.
                default:
                    if (isItX64)
                        returnValue = HostOperatingSystem.UNKNOWN_64;

                    break;
            }

            return returnValue;
        }

        /// <summary>
        /// Gets the version of the operating system as a string
        /// </summary>
        /// <returns>A string representing the Operating System version</returns>
        private static String GetOSVersionName()
        {
            // Also returned for plain UNKNOWN, which carries no bitness.
            String returnValue = "Unknown";

            HostOperatingSystem os = GetOSVersion();

            switch (os)
            {
                case HostOperatingSystem.XP: returnValue = "32-bit Windows XP"; break;
                case HostOperatingSystem.XP_64: returnValue = "64-bit Windows XP"; break;
                case HostOperatingSystem.VISTA: returnValue = "32-bit Windows Vista"; break;
                case HostOperatingSystem.VISTA_64: returnValue = "64-bit Windows Vista"; break;
                case HostOperatingSystem.SEVEN: returnValue = "32-bit Windows 7"; break;
                case HostOperatingSystem.SEVEN_64: returnValue = "64-bit Windows 7"; break;
                case HostOperatingSystem.EIGHT: returnValue = "32-bit Windows 8"; break;
                case HostOperatingSystem.EIGHT_64: returnValue = "64-bit Windows 8"; break;
                case HostOperatingSystem.UNKNOWN_64: returnValue = "64-bit Unknown"; break;
            }

            return returnValue;
        }
    }
}
