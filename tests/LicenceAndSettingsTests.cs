/*
 * Checks that only the machine's own id passes the licence check, and that settings migration
 * copies values from a registry branch into the settings file without changing it when the branch
 * is absent. The branch is deleted before and after use, so runs start from no branch.
 */
using System.IO;
using Microsoft.Win32;
using Priridex;
using Priridex.Settings;
using Priridex.SystemServices;
using Xunit;

namespace Priridex.Tests
{
    public class LicenceAndSettingsTests
    {
        [Fact]
        public void OnlyThisMachinesIdIsLicensed()
        {
            string id = MachineUID.GetMachineUID();

            Assert.True(MachineUID.IsValidUID(id));
            Assert.False(MachineUID.IsValidUID(""));
            // The candidate is chosen so that it always differs from this machine's id.
            Assert.False(MachineUID.IsValidUID(id == "0A0B0C0D0E0F" ? "0A0B0C0D0E10" : "0A0B0C0D0E0F"));
        }

        [Fact]
        public void MigrationCopiesTheRegistryBranchIntoTheSettingsFile()
        {
            string settingsFile = Path.Combine(AppController.ApplicationFolder, "OptSettings.settings");
            string branchName = Properties.Settings.Default.AppRegKeyName;
            Registry.LocalMachine.DeleteSubKeyTree(branchName, false);
            SettingsManager.Settings.SetProperty(ConfigProperties.evveLorContentDomain, "http://unchanged/");
            byte[] before = File.ReadAllBytes(settingsFile);

            // With no branch to read, migration must leave the settings file byte for byte as it
            // was.
            SettingsManager.MigrateSettings(new RegistryStore(), SettingsManager.Settings);
            Assert.Equal(before, File.ReadAllBytes(settingsFile));

            using (RegistryKey branch = Registry.LocalMachine.CreateSubKey(branchName))
            {
                // The registry names differ from the settings names: ContentDomain becomes
                // evveLorContentDomain, and the string "42" becomes the integer 42.
                branch.SetValue("ContentDomain", "http://old-cms/");
                branch.SetValue("ActionRequestPeriod", "42");
            }
            try
            {
                SettingsManager.MigrateSettings(new RegistryStore(), SettingsManager.Settings);
            }
            finally
            {
                // The branch is removed even when migration throws, so later runs start without
                // it.
                Registry.LocalMachine.DeleteSubKeyTree(branchName, false);
            }
            Assert.Equal("http://old-cms/", SettingsManager.Settings.GetString(ConfigProperties.evveLorContentDomain));
            Assert.Equal(42, SettingsManager.Settings.GetInt(ConfigProperties.ActionRequestPeriod));

            Registry.LocalMachine.CreateSubKey(branchName).Close();
            // DeleteAll removes the whole branch, not just its values.
            new RegistryStore().DeleteAll();
            Assert.Null(Registry.LocalMachine.OpenSubKey(branchName));
        }
    }
}
