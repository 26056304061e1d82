/*
 * Finds the Windows Installer product code of the running program by scanning the machine's
 * uninstall entries for one whose display name equals the program's name.
 */
using System;
using Microsoft.Win32;

namespace Priridex.SystemServices
{
    public static class Installation
    {
        private const string UninstallKeyName = "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall";

        /// <summary>
        /// The Windows Installer product code of the installed program, empty where there is none
        /// </summary>
        public static string InstalledProductGUID
        {
            get
            {
                using (RegistryKey uninstall = Registry.LocalMachine.OpenSubKey(UninstallKeyName))
                {
                    if (uninstall != null)
                    {
                        foreach (string productCode in uninstall.GetSubKeyNames())
                        {
                            using (RegistryKey product = uninstall.OpenSubKey(productCode))
                            {
                                // Equals is ordinal and case-sensitive, so only the exact name
                                // matches; a missing or non-string DisplayName becomes null and
                                // never matches. The first matching subkey name is returned.
                                if (AppController.RunningAppName.Equals(product.GetValue("DisplayName") as string))
                                    return productCode;
                            }
                        }
                    }
                }
                // Reached when the uninstall key is missing or no entry matched.
                return String.Empty;
            }
        }
    }
}
