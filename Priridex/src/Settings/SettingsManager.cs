using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace Priridex.Settings
{
    /// <summary>
    /// Holds the one settings file that the program reads and writes.
    /// </summary>
    public static class SettingsManager
    {
        private static readonly SettingsFile settings = new SettingsFile();

        // Registry value names whose settings file key has another name
        private static readonly Dictionary<string, string> renamedKeys = new Dictionary<string, string>
        {
            { "DisplayDomain", "evveLorDisplayDomain" },
            { "ContentDomain", "evveLorContentDomain" },
            { "SplashURI", "evveLorSplashURI" },
            { "NoWebCommsURI", "evveLorNoWebCommsURI" }
        };

        public static SettingsFile Settings
        {
            get { return settings; }
        }

        /// <summary>
        /// Encrypts a value for this Windows user, as Base64 text
        /// </summary>
        public static string Encrypt(string value)
        {
            byte[] data = ProtectedData.Protect(Encoding.UTF8.GetBytes(value ?? String.Empty), null, DataProtectionScope.CurrentUser);
            return Convert.ToBase64String(data);
        }

        /// <summary>
        /// Reverses Encrypt; an empty value stays empty
        /// </summary>
        public static string Decrypt(string value)
        {
            if (String.IsNullOrEmpty(value))
                return String.Empty;

            byte[] data = ProtectedData.Unprotect(Convert.FromBase64String(value), null, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(data);
        }

        /// <summary>
        /// Copies the values of the old registry branch, where there is one, into the settings file
        /// </summary>
        public static void MigrateSettings(RegistryStore registry, ISettingsStorage target)
        {
            using (RegistryKey branch = Registry.LocalMachine.OpenSubKey(Properties.Settings.Default.AppRegKeyName))
            {
                if (branch == null)
                    return;

                registry.Read();
                foreach (string name in branch.GetValueNames())
                {
                    RegistryStore.ConfigID id = registry.GetIDFromString(name);
                    string key = renamedKeys.ContainsKey(name) ? renamedKeys[name] : name;
                    if (id != RegistryStore.ConfigID.E_CONFIG_UNKNOWN && Enum.IsDefined(typeof(ConfigProperties), key))
                    {
                        target.SetProperty((ConfigProperties)Enum.Parse(typeof(ConfigProperties), key), registry.GetString(id));
                    }
                }
            }
        }
    }
}
