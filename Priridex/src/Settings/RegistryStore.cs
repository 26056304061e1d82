/*
 * Keeps a table of string settings and syncs it with the application's registry key; each setting
 * has a ConfigID, a registry value name, a default, a current value, and flags for blanks, dynamic
 * reads and read-only entries. Read and ReadAnyUser reset every value to its default and then
 * overlay what the LocalMachine branch holds; ReadAnyUser can fall back to a user hive.
 * ReadDynamicSettings refreshes only dynamic entries. Getters serve values from memory, SetValue
 * changes memory and marks the table changed, and write saves non-read-only entries to CurrentUser
 * and then LocalMachine; WriteValue does the same for one value. DeleteAll removes the key from
 * every hive.
 */
using System;
using Priridex.Logging;
using Forms = System.Windows.Forms;
using Microsoft.Win32;
using System.Text;
using Priridex.Properties;
namespace Priridex.Settings
{
    /// <summary>
    /// This class holds all of the configurable settings for the AWE Portal application.
    /// It stores these settings in the registry within the application's subkey of 
    /// the CurrentUser and LocalMachine registry roots
    /// To access any of the settings in this class, please use the String and Integer
    /// GET and SET methods provided by this class.
    /// </summary>
    public class RegistryStore : ISettingsStorage
    {

        /// The Configuration id is used to refer to a configurable value held in the registry class
        public enum ConfigID
        {
            /// <summary>
            /// Has no table entry: GetIDFromString returns it when no name matches, and a lookup by
            /// it finds nothing.
            /// </summary>
            E_CONFIG_UNKNOWN,
            E_CONFIG_APP_VERSION,
            E_CONFIG_ACTREQ_PERIOD,
            E_CONFIG_ACTREQ_DITHER,
            E_CONFIG_NOREPREQ_PERIOD,
            E_CONFIG_ERRREQ_PERIOD,
            E_CONFIG_MINREQ_PERIOD,
            E_CONFIG_DISPLAY_DOMAIN,
            E_CONFIG_DISPLAY_URI,
            E_CONFIG_CONTENT_DOMAIN,
            E_CONFIG_CONTENT_URI,
            E_CONFIG_CONTENT_ACCESS_TIMEOUT,
            E_CONFIG_NOWEBCOM_URI,
            E_CONFIG_MAXCOM_RETRIES,
            E_CONFIG_DOWNLOAD_PROGRESS_TIMEOUT,
            E_CONFIG_ENCRYPTION_ID,
            E_CONFIG_LOGGING_LEVEL,
            E_CONFIG_UPDATE_NAME,
            E_CONFIG_UPDATE_TIME,
            E_CONFIG_UPDATE_CHECK_PERIOD,
            E_CONFIG_EXPIRED_LOGIN_PERIOD,
            E_CONFIG_UNLOCK_ENABLED,
            E_CONFIG_BROWSER_MAX_HOURS,
            E_CONFIG_BROWSER_RESTART_FROM,
            E_CONFIG_BROWSER_RESTART_TO,
            E_CONFIG_INVREQ_PERIOD,
            E_CONFIG_INSTALL_URI,
            E_CONFIG_UNINSTALL_URI,
            E_CONFIG_MEDIA_DIRECTORY,
            E_CONFIG_SPLASH_URI,
            /// <summary>
            /// Only sizes the table: its value 30, minus one, gives 29 slots, one for each member
            /// between the two markers.
            /// </summary>
            E_CONFIG_END_OF_LIST
        }

        /// <summary>
        /// Shared instance, created when the class is first used. Its table holds names, defaults
        /// and flags but no current values until Read, ReadAnyUser or LoadDefaults fills ValueData.
        /// </summary>
        public static RegistryStore inst = new RegistryStore();

        /// This structure holds configurable setting information for an application paramater
        /// The ValueID is primarily for referencing the specific paramater and is quicker to access than
        /// the ValueName
        private struct RegistryItem
        {
            /// <summary>
            /// ValueID is what the ConfigID lookups match. ValueName is both the registry value
            /// name and the key for lookups by name. ValueData is the live value, null until a
            /// load. ValueDefault is what loads reset to, and what ReadSettings falls back to when
            /// a registry value is missing or, with BlankAllowed false, empty.
            /// </summary>
            public RegistryStore.ConfigID ValueID;
            public string ValueName;
            public string ValueData;
            public string ValueDefault;
            public bool BlankAllowed;
            /// <summary>
            /// ReadDynamicSettings refreshes only entries with this flag set.
            /// </summary>
            public bool DynamicSetting;     // True if the value can be changed while the app is running
            /// <summary>
            /// write skips entries with this flag set. WriteValue by name does not check it.
            /// </summary>
            public bool ReadOnly;           // If true, the value is cannot be edited
        }
        

        /// <summary>
        /// One slot for each ConfigID other than the two markers. Every lookup scans it from the
        /// start and uses the first match.
        /// </summary>
        private RegistryItem[] registryCollection;
        /// <summary>
        /// Set true by SetValue, by LoadDefaults when a default differs from the stored registry
        /// value, and by OpenRegistryBranch when the branch cannot be opened. Cleared by Read,
        /// ReadAnyUser and each write pass that opens its key.
        /// </summary>
        private bool dataChanged;
        
        /// <summary>
        /// Tells callers whether memory holds values that write has not yet saved.
        /// </summary>
        public bool Changed
        {
            get { return dataChanged; }
        }



        /// <summary>
        /// The registry table is effectively a matrix or array of application settings With all the default data comprised.
        /// </summary>
        public RegistryStore()
        {
            // 31 enum members minus the unknown and end markers leaves 29 slots. The blocks below
            // fill indexes 0 to 28 in an order unrelated to the enum. Adding a ConfigID grows the
            // array by one, so it also needs a block here; otherwise the new slot keeps a null
            // ValueName and the loops that call ValueName.Equals throw.
            registryCollection = new RegistryItem[(int)ConfigID.E_CONFIG_END_OF_LIST - 1];
            // regIndex advances after each block, so block order only sets table position; no
            // lookup depends on position.
            int regIndex = 0;
            registryCollection[regIndex].ValueName = "ActionRequestPeriod";
            registryCollection[regIndex].ValueID = RegistryStore.ConfigID.E_CONFIG_ACTREQ_PERIOD;
            registryCollection[regIndex].ValueDefault = "30";
            // BlankAllowed true keeps an empty registry string as the value instead of falling
            // back to "30".
            registryCollection[regIndex].BlankAllowed = true;
            registryCollection[regIndex].DynamicSetting = true;
            registryCollection[regIndex].ReadOnly = false;
            regIndex++;
            registryCollection[regIndex].ValueName = "ActionRequestDither";
            registryCollection[regIndex].ValueID = RegistryStore.ConfigID.E_CONFIG_ACTREQ_DITHER;
            registryCollection[regIndex].ValueDefault = "5";
            registryCollection[regIndex].BlankAllowed = true;
            registryCollection[regIndex].DynamicSetting = true;
            registryCollection[regIndex].ReadOnly = false;
            regIndex++;
            registryCollection[regIndex].ValueName = "NoReplyRequestPeriod";
            registryCollection[regIndex].ValueID = RegistryStore.ConfigID.E_CONFIG_NOREPREQ_PERIOD;
            registryCollection[regIndex].ValueDefault = "2";
            registryCollection[regIndex].BlankAllowed = true;
            registryCollection[regIndex].DynamicSetting = true;
            registryCollection[regIndex].ReadOnly = false;
            regIndex++;
            registryCollection[regIndex].ValueName = "InvalidRequestPeriod";
            registryCollection[regIndex].ValueID = RegistryStore.ConfigID.E_CONFIG_INVREQ_PERIOD;
            registryCollection[regIndex].ValueDefault = "15";
            registryCollection[regIndex].BlankAllowed = true;
            registryCollection[regIndex].DynamicSetting = false;
            registryCollection[regIndex].ReadOnly = false;
            regIndex++;
            registryCollection[regIndex].ValueName = "ErrorRequestPeriod";
            registryCollection[regIndex].ValueID = RegistryStore.ConfigID.E_CONFIG_ERRREQ_PERIOD;
            registryCollection[regIndex].ValueDefault = "1";
            registryCollection[regIndex].BlankAllowed = true;
            registryCollection[regIndex].DynamicSetting = true;
            registryCollection[regIndex].ReadOnly = false;
            regIndex++;
            registryCollection[regIndex].ValueName = "MinRequestPeriod";
            registryCollection[regIndex].ValueID = RegistryStore.ConfigID.E_CONFIG_MINREQ_PERIOD;
            registryCollection[regIndex].ValueDefault = "1";
            registryCollection[regIndex].BlankAllowed = true;
            registryCollection[regIndex].DynamicSetting = true;
            registryCollection[regIndex].ReadOnly = false;
            regIndex++;
            registryCollection[regIndex].ValueName = "DisplayDomain";
            registryCollection[regIndex].ValueID = RegistryStore.ConfigID.E_CONFIG_DISPLAY_DOMAIN;
            registryCollection[regIndex].ValueDefault = "http://player.example/";
            registryCollection[regIndex].BlankAllowed = false;
            registryCollection[regIndex].DynamicSetting = false;
            // Read-only entries are loaded but never saved by write.
            registryCollection[regIndex].ReadOnly = true;
            regIndex++;
            registryCollection[regIndex].ValueName = "PrimaryURI";
            registryCollection[regIndex].ValueID = RegistryStore.ConfigID.E_CONFIG_DISPLAY_URI;
            // An empty default with BlankAllowed true means a missing registry value leaves this
            // setting as an empty string.
            registryCollection[regIndex].ValueDefault = String.Empty;
            registryCollection[regIndex].BlankAllowed = true;
            registryCollection[regIndex].DynamicSetting = false;
            registryCollection[regIndex].ReadOnly = false;
            regIndex++;
            registryCollection[regIndex].ValueName = "ContentDomain";
            registryCollection[regIndex].ValueID = RegistryStore.ConfigID.E_CONFIG_CONTENT_DOMAIN;
            registryCollection[regIndex].ValueDefault = "https://player.example/";
            registryCollection[regIndex].BlankAllowed = false;
            registryCollection[regIndex].DynamicSetting = false;
            registryCollection[regIndex].ReadOnly = true;
            regIndex++;
            registryCollection[regIndex].ValueName = "ContentServerURI";
            registryCollection[regIndex].ValueID = RegistryStore.ConfigID.E_CONFIG_CONTENT_URI;
            registryCollection[regIndex].ValueDefault = String.Empty;
            registryCollection[regIndex].BlankAllowed = true;
            registryCollection[regIndex].DynamicSetting = false;
            registryCollection[regIndex].ReadOnly = false;
            regIndex++;
            registryCollection[regIndex].ValueName = "InstallURI";
            registryCollection[regIndex].ValueID = RegistryStore.ConfigID.E_CONFIG_INSTALL_URI;
            registryCollection[regIndex].ValueDefault = String.Empty;
            // BlankAllowed is false, but the default is empty, so a blank stored value is replaced
            // by another blank.
            registryCollection[regIndex].BlankAllowed = false;
            registryCollection[regIndex].DynamicSetting = false;
            registryCollection[regIndex].ReadOnly = false;
            regIndex++;
            registryCollection[regIndex].ValueName = "UnInstallURI";
            registryCollection[regIndex].ValueID = RegistryStore.ConfigID.E_CONFIG_UNINSTALL_URI;
            registryCollection[regIndex].ValueDefault = String.Empty;
            registryCollection[regIndex].BlankAllowed = false;
            registryCollection[regIndex].DynamicSetting = false;
            registryCollection[regIndex].ReadOnly = false;
            regIndex++;
            registryCollection[regIndex].ValueName = "SplashURI";
            registryCollection[regIndex].ValueID = RegistryStore.ConfigID.E_CONFIG_SPLASH_URI;
            // Built from the executable's folder when the instance is constructed, so the default
            // follows wherever the application runs from.
            registryCollection[regIndex].ValueDefault = Forms.Application.StartupPath + "\\splash01.jpg";
            registryCollection[regIndex].BlankAllowed = true;
            registryCollection[regIndex].DynamicSetting = false;
            registryCollection[regIndex].ReadOnly = true;
            regIndex++;
            registryCollection[regIndex].ValueName = "NoWebCommsURI";
            registryCollection[regIndex].ValueID = RegistryStore.ConfigID.E_CONFIG_NOWEBCOM_URI;
            registryCollection[regIndex].ValueDefault = Forms.Application.StartupPath + "\\splash404.jpg";
            registryCollection[regIndex].BlankAllowed = true;
            registryCollection[regIndex].DynamicSetting = false;
            registryCollection[regIndex].ReadOnly = true;
            regIndex++;
            registryCollection[regIndex].ValueName = "MaxCommsRetries";
            registryCollection[regIndex].ValueID = RegistryStore.ConfigID.E_CONFIG_MAXCOM_RETRIES;
            registryCollection[regIndex].ValueDefault = "30";
            registryCollection[regIndex].BlankAllowed = true;
            registryCollection[regIndex].DynamicSetting = true;
            registryCollection[regIndex].ReadOnly = false;
            regIndex++;
            registryCollection[regIndex].ValueName = "EncryptionID";
            registryCollection[regIndex].ValueID = RegistryStore.ConfigID.E_CONFIG_ENCRYPTION_ID;
            registryCollection[regIndex].ValueDefault = String.Empty;
            registryCollection[regIndex].BlankAllowed = true;
            registryCollection[regIndex].DynamicSetting = false;
            registryCollection[regIndex].ReadOnly = false;
            regIndex++;
            registryCollection[regIndex].ValueName = "UpdateExecutable";
            registryCollection[regIndex].ValueID = RegistryStore.ConfigID.E_CONFIG_UPDATE_NAME;
            registryCollection[regIndex].ValueDefault = String.Empty;
            registryCollection[regIndex].BlankAllowed = true;
            registryCollection[regIndex].DynamicSetting = true;
            registryCollection[regIndex].ReadOnly = false;
            regIndex++;
            registryCollection[regIndex].ValueName = "UpdateTime";
            registryCollection[regIndex].ValueID = RegistryStore.ConfigID.E_CONFIG_UPDATE_TIME;
            registryCollection[regIndex].ValueDefault = String.Empty;
            registryCollection[regIndex].BlankAllowed = true;
            registryCollection[regIndex].DynamicSetting = true;
            registryCollection[regIndex].ReadOnly = false;
            regIndex++;
            registryCollection[regIndex].ValueName = "UpdateCheckPeriod";
            registryCollection[regIndex].ValueID = RegistryStore.ConfigID.E_CONFIG_UPDATE_CHECK_PERIOD;
            registryCollection[regIndex].ValueDefault = "1";
            registryCollection[regIndex].BlankAllowed = true;
            registryCollection[regIndex].DynamicSetting = true;
            registryCollection[regIndex].ReadOnly = false;
            regIndex++;
            registryCollection[regIndex].ValueName = "ExpiredLoginPeriod";
            registryCollection[regIndex].ValueID = RegistryStore.ConfigID.E_CONFIG_EXPIRED_LOGIN_PERIOD;
            registryCollection[regIndex].ValueDefault = "30";
            registryCollection[regIndex].BlankAllowed = true;
            registryCollection[regIndex].DynamicSetting = false;
            registryCollection[regIndex].ReadOnly = false;
            regIndex++;
            registryCollection[regIndex].ValueName = "UnlockerEnabled";
            registryCollection[regIndex].ValueID = RegistryStore.ConfigID.E_CONFIG_UNLOCK_ENABLED;
            registryCollection[regIndex].ValueDefault = "1";
            registryCollection[regIndex].BlankAllowed = false;
            registryCollection[regIndex].DynamicSetting = true;
            registryCollection[regIndex].ReadOnly = false;
            regIndex++;
            registryCollection[regIndex].ValueName = "BrowserMaxHours";
            registryCollection[regIndex].ValueID = RegistryStore.ConfigID.E_CONFIG_BROWSER_MAX_HOURS;
            registryCollection[regIndex].ValueDefault = "16";
            registryCollection[regIndex].BlankAllowed = false;
            registryCollection[regIndex].DynamicSetting = true;
            registryCollection[regIndex].ReadOnly = false;
            regIndex++;
            registryCollection[regIndex].ValueName = "BrowserRestartFrom";
            registryCollection[regIndex].ValueID = RegistryStore.ConfigID.E_CONFIG_BROWSER_RESTART_FROM;
            registryCollection[regIndex].ValueDefault = "1";
            registryCollection[regIndex].BlankAllowed = false;
            registryCollection[regIndex].DynamicSetting = true;
            registryCollection[regIndex].ReadOnly = false;
            regIndex++;
            registryCollection[regIndex].ValueName = "BrowserRestartTo";
            registryCollection[regIndex].ValueID = RegistryStore.ConfigID.E_CONFIG_BROWSER_RESTART_TO;
            registryCollection[regIndex].ValueDefault = "5";
            registryCollection[regIndex].BlankAllowed = false;
            registryCollection[regIndex].DynamicSetting = true;
            registryCollection[regIndex].ReadOnly = false;
            regIndex++;
            registryCollection[regIndex].ValueName = "CmsAccessTimeout";
            registryCollection[regIndex].ValueID = RegistryStore.ConfigID.E_CONFIG_CONTENT_ACCESS_TIMEOUT;
            registryCollection[regIndex].ValueDefault = "0";
            registryCollection[regIndex].BlankAllowed = false;
            registryCollection[regIndex].DynamicSetting = true;
            registryCollection[regIndex].ReadOnly = false;
            regIndex++;
            registryCollection[regIndex].ValueName = "MediaLocation";
            registryCollection[regIndex].ValueID = RegistryStore.ConfigID.E_CONFIG_MEDIA_DIRECTORY;
            registryCollection[regIndex].ValueDefault = @"C:\Program Files\SignageClient\Media";
            registryCollection[regIndex].BlankAllowed = false;
            registryCollection[regIndex].DynamicSetting = false;
            registryCollection[regIndex].ReadOnly = true;
            regIndex++;
            registryCollection[regIndex].ValueName = "LoggingLevel";
            registryCollection[regIndex].ValueID = RegistryStore.ConfigID.E_CONFIG_LOGGING_LEVEL;
            registryCollection[regIndex].ValueDefault = "0";
            registryCollection[regIndex].BlankAllowed = true;
            registryCollection[regIndex].DynamicSetting = true;
            registryCollection[regIndex].ReadOnly = false;
            regIndex++;
            registryCollection[regIndex].ValueName = "ApplicationVersion";
            registryCollection[regIndex].ValueID = RegistryStore.ConfigID.E_CONFIG_APP_VERSION;
            // Taken from the product version at construction, so a missing registry value reads as
            // the running version, and write records it.
            registryCollection[regIndex].ValueDefault = Forms.Application.ProductVersion;
            registryCollection[regIndex].BlankAllowed = false;
            registryCollection[regIndex].DynamicSetting = false;
            registryCollection[regIndex].ReadOnly = false;
            regIndex++;
            // This block fills index 28, the last of the 29 slots, which is why no regIndex++
            // follows it.
            registryCollection[regIndex].ValueName = "DownloadProgressTimeout";
            registryCollection[regIndex].ValueID = RegistryStore.ConfigID.E_CONFIG_DOWNLOAD_PROGRESS_TIMEOUT;
            registryCollection[regIndex].ValueDefault = "4";
            registryCollection[regIndex].BlankAllowed = false;
            registryCollection[regIndex].DynamicSetting = true;
            registryCollection[regIndex].ReadOnly = false;
        }




        /// <summary>
        /// Read all application settings from registry.
        /// Any missing entries will have the default value inserted.
        /// </summary>
        public void Read()
        {
            // Defaults go in first, so any value the registry lacks keeps its default, as does any
            // value that fails to cast.
            LoadDefaults();
            // Re-reads every entry, dynamic or not, from the LocalMachine branch only. Values that
            // write stored under CurrentUser are not read here.
            ReadSettings(true, false);
            // Discards the flag LoadDefaults may have set, so Changed reports only edits made
            // after this load.
            dataChanged = false;
        }
        
        /// <summary>
        /// Same as Read, except that when LocalMachine lacks the application key, the first user
        /// hive under HKEY_USERS that has it is used instead.
        /// </summary>
        public void ReadAnyUser()
        {
            LoadDefaults();
            ReadSettings(true, true);
            dataChanged = false;
        }

        
        /// <summary>
        /// Reloads no defaults and leaves Changed as it is. Entries without DynamicSetting keep
        /// their values, and a dynamic value missing from the registry goes back to its default.
        /// </summary>
        public void ReadDynamicSettings()
        {
            // Read only settings that can be changed while the app is running
            ReadSettings(false, false);
        }

        /// <summary>
        /// Resets every value to its default, then compares each default with the LocalMachine
        /// registry value. For example, ActionRequestPeriod's default "30" against a stored "45",
        /// or against no stored value (null), sets Changed to true. Changed stays false only if
        /// every entry is stored as exactly its default string.
        /// </summary>
        public void LoadDefaults()
        {
            int i;
            // Load default settings before reading from registry
            for (i = 0; i < registryCollection.Length; i++)
            {
                // Applies to every entry, read-only and dynamic alike, and replaces any value
                // loaded earlier.
                registryCollection[i].ValueData = registryCollection[i].ValueDefault;
            }
            // Assume no data has changed == Used to determine if we need to perform a write, when the settings are freed
            dataChanged = false;

            // Check the default data compared to the registry to see if the registry needs updating
            RegistryKey appRoot = OpenRegistryBranch(false, false, true);
            // With no LocalMachine key, nothing is compared, and Changed stays false even though
            // nothing is stored.
            if (appRoot != null)
            {
                for (int valueCount = 0; valueCount < registryCollection.Length; valueCount++)
                {
                    try
                    {
                        // A value stored as a non-string type makes this cast throw. The catch
                        // logs it, and that entry does not count as changed.
                        String regValue = (String)appRoot.GetValue(registryCollection[valueCount].ValueName);
                        if (!registryCollection[valueCount].ValueData.Equals(regValue))
                        {
                            dataChanged = true;
                        }
                    }
                    catch (Exception ex)
                    {
                        LogManager.Log(LoggingLevel.LOG_ERROR,String.Format(LogMessages.RegistryComparisionException,
                            registryCollection[valueCount].ValueName, ex.Message));
                    }
                }
                // OpenRegistryBranch hands back an open key, and closing it is the caller's job.
                appRoot.Close();
            }
        }
        
        /// <summary>
        /// Saves to CurrentUser first; the private overload then calls itself once for
        /// LocalMachine.
        /// </summary>
        public void write()                    // writes all changed data back to registry
        {
            write(false);
        }
        
        /// <summary>
        /// localMachine picks the hive. The CurrentUser pass ends by calling itself with true, and
        /// the LocalMachine pass stops there, so one call writes at most two hives. If a hive's key
        /// cannot be opened or created, that pass writes nothing, and OpenRegistryBranch sets
        /// Changed back to true even after the first pass cleared it.
        /// </summary>
        private void write(bool localMachine)                    // writes all changed data back to registry
        {
            // canCreate is true, so a missing application key is created rather than the pass
            // being skipped.
            RegistryKey appRoot = OpenRegistryBranch(true, false, localMachine);
            if (appRoot != null)
            {
                for (int valueCount = 0; valueCount < registryCollection.Length; valueCount++)
                {
                    if (!registryCollection[valueCount].ReadOnly)
                    {
                        // Falls back to the default when nothing has been loaded, so calling write
                        // before Read still stores a full set of values.
                        String currEntry = registryCollection[valueCount].ValueDefault;
                        if (registryCollection[valueCount].ValueData != null)
                        {
                            currEntry = registryCollection[valueCount].ValueData;
                        }
                        try
                        {
                            // Each value is written as a registry string. A failure on one is
                            // logged and the loop goes on with the rest.
                            appRoot.SetValue(registryCollection[valueCount].ValueName, currEntry);
                        }
                        catch (Exception ex)
                        {
                            LogManager.Log(LoggingLevel.LOG_ERROR,"Exception writing registry value '" +
                            registryCollection[valueCount].ValueName + "', (Data = '" + currEntry + "') : " + ex.Message);
                        }
                    }
                }
                // Cleared after a pass even if some values failed to write.
                dataChanged = false;
                appRoot.Close();
            }
            if (!localMachine)
            {
                write(true);
            }
        }

        /// <summary>
        /// Returns String.Empty for an ID with no entry. A matching entry returns null if nothing
        /// has been loaded yet.
        /// </summary>
        public String GetString(ConfigID id)
        {
            String value = String.Empty;
            for (int i = 0; i < registryCollection.Length; i++)
            {
                if (registryCollection[i].ValueID == id)
                {
                    value = registryCollection[i].ValueData;
                    break;
                }
            }
            return value;
        }

        /// <summary>
        /// Same lookup as GetString, then parsed with Convert.ToInt32: "30" gives 30 and a null
        /// (unloaded) value gives 0. An empty or non-numeric string, including the one an unknown
        /// ID yields, throws FormatException to the caller.
        /// </summary>
        public int GetInt(ConfigID id)
        {
            String value = String.Empty;
            for (int i = 0; i < registryCollection.Length; i++)
            {
                if (registryCollection[i].ValueID == id)
                {
                    value = registryCollection[i].ValueData;
                    break;
                }
            }
            return Convert.ToInt32(value);
        }

        // Will only set the in memory setting. The caller must ensure that the registry is flagged as requiring updating
        public bool SetValue(ConfigID id, String newValue)
        {
            // Sets the first entry with the ID; with no match it returns false and leaves Changed
            // alone. Neither BlankAllowed nor ReadOnly is checked, so a read-only entry's memory
            // value can change, though write will still not save it.
            bool success = false;
            for (int i = 0; i < registryCollection.Length; i++)
            {
                if (registryCollection[i].ValueID == id)
                {
                    registryCollection[i].ValueData = newValue;
                    dataChanged = true;
                    success = true;
                    break;
                }
            }
            return success;
        }

        /// <summary>
        /// This method will write to the registry the setting value selected by the Id.
        /// this is the preferred method of saving a setting to the registry. It removes
        /// the need for storage classes to have knowledge of the required registry store
        /// setting. This is now handled by the registry class.
        /// 
        /// </summary>
        /// <param name="id">Registry Setting Identifier</param>
        /// <param name="newValue"> New value for the setting</param>
        /// <returns>True if the setting was written to the registry</returns>
        public bool WriteValue(ConfigID id, String newValue)
        {
            // Maps the ID to its registry value name and delegates. The result is that of the
            // CurrentUser write; the nested LocalMachine result is discarded inside the name
            // overload.
            bool success = false;    // Assume setting not found
            for (int i = 0; i < registryCollection.Length; i++)
            {
                if (registryCollection[i].ValueID == id)
                {
                    // Setting found, attempt to write to the registry
                    success = WriteValue(registryCollection[i].ValueName, newValue, false);
                    break;
                }
            }
            // Logs both an ID with no entry and a CurrentUser write that failed.
            if (!success)
            {
                LogManager.Log(LoggingLevel.LOG_ERROR, "WriteValue failed for registry id " + id);
            }
            return success;
        }

        // Will only update the registry store. Used where the current settings collection in memory are not required.
        // Cannot be used for Read-Only values
        public bool WriteValue(String valueName, String valueData, bool localMachine)
        {
            // Writes one value straight to the registry and leaves Changed untouched. With
            // localMachine false it writes CurrentUser, then calls itself once with true for
            // LocalMachine, and returns only the CurrentUser outcome.
            bool success = false;
            RegistryKey appRoot = OpenRegistryBranch(true, false, localMachine);
            if (null == appRoot)
            {
                LogManager.Log(LoggingLevel.LOG_ERROR,"WriteValue cannot access/create registry branch");
            }
            else
            {
                try
                {
                    // Memory is updated only if this write does not throw.
                    appRoot.SetValue(valueName, valueData);
                    // Only try and update the in memory setting if the value can be altered.
                    // for example, you cannot set the ReadOnly variables
                    for (int i = 0; i < registryCollection.Length; i++)
                    {
                        // Matches names ignoring case and updates the first match, whatever its
                        // ReadOnly flag. A name missing from the table is still written to the
                        // registry.
                        if (registryCollection[i].ValueName.Equals(valueName, StringComparison.InvariantCultureIgnoreCase))
                        {
                            registryCollection[i].ValueData = valueData;
                            break;
                        }
                    }
                    success = true;
                }
                catch (Exception ex)
                {
                    LogManager.Log(LoggingLevel.LOG_ERROR,String.Format(LogMessages.RegistryWriteFailureException,
                        valueName, ex.Message));
                }
                // Runs whether or not the write threw, because the catch does not rethrow.
                appRoot.Close();
            }
            // The LocalMachine call repeats the memory update with the same value.
            if (!localMachine)
            {
                WriteValue(valueName, valueData, true);
            }
            return success;
        }

        /// <summary>
        /// Exact, case-sensitive match on the registry value name, unlike WriteValue:
        /// "actionrequestperiod" returns E_CONFIG_UNKNOWN.
        /// </summary>
        public ConfigID GetIDFromString(String key)
        {
            ConfigID retVal = ConfigID.E_CONFIG_UNKNOWN;    // Assume unknown value
            for (int i = 0; i < registryCollection.Length; i++)
            {
                if (registryCollection[i].ValueName.Equals(key))
                {
                    retVal = registryCollection[i].ValueID;
                    break;
                }
            }
            return retVal;
        }

        /// <summary>
        /// Removes the application key from every loaded user hive and then from LocalMachine. The
        /// result reflects only the user-hive pass.
        /// </summary>
        public bool DeleteAll()
        {
            return DeleteAll(false);
        }

        private bool DeleteAll(bool localMachine)
        {
            bool retVal = true;
            bool deletedSomething = false;
            try
            {
                // HKEY_USERS holds one subkey for each loaded user profile, so this pass reaches
                // other users' CurrentUser branches too.
                RegistryKey mainRoot = Registry.Users;
                if (localMachine)
                {
                    mainRoot = Registry.LocalMachine;
                }

                // In the LocalMachine pass, AppRegKeyName lies directly under the root, where Read
                // finds it.
                String[] rootNames = localMachine ? new String[] { String.Empty } : mainRoot.GetSubKeyNames();
                // For LocalMachine, the single empty name makes the loop run once, with the key
                // name alone.
                foreach (String subRoot in rootNames)
                {
                    // For a user hive named S this is "S\" followed by AppRegKeyName; for
                    // LocalMachine it is AppRegKeyName itself.
                    String fullAppName = (localMachine ? String.Empty : subRoot + "\\") + Properties.Settings.Default.AppRegKeyName;
                    // Opened only to test that the key exists, then closed at once, since
                    // DeleteSubKey works from the parent.
                    RegistryKey appRoot = mainRoot.OpenSubKey(fullAppName, true);
                    if (appRoot != null)
                    {
                        appRoot.Close();
                        try
                        {
                            // DeleteSubKey removes only a key without subkeys. If the application
                            // key has children, it throws, the error is logged, and the loop moves
                            // on to the next hive.
                            mainRoot.DeleteSubKey(fullAppName);
                        }
                        catch (Exception ex)
                        {
                            LogManager.Log(LoggingLevel.LOG_ERROR,String.Format(LogMessages.DeletingConfigurationKeyException,fullAppName, ex.Message));
                        }
                        // Set even when the delete threw, so the summary message means a key was
                        // found, not necessarily removed.
                        deletedSomething = true;
                    }
                }
            }
            catch (Exception ex)
            {
                // Reached when listing or opening the hives fails. The LocalMachine pass below
                // still runs.
                LogManager.Log(LoggingLevel.LOG_ERROR,"Exception deleting configuration :" + ex.Message);
                retVal = false;
            }
            if (deletedSomething)
            {
                LogManager.Log(LoggingLevel.LOG_ALWAYS,"Deleted all configuration settings");
            }

            // Runs whether or not the user pass failed, and its return value is ignored.
            if (!localMachine)
            {
                DeleteAll(true);
            }

            return retVal;
        }

        /// <summary>
        /// This method will change the registry settings for the CLSID queried whenever Windows Media Player or Internet Explorer uses
        /// DirectShow to render media.
        /// It will have the effect of promoting the renderer with the highest merit to the front of filter queue
        /// </summary>
        /// <returns>True if the promotion has been successful</returns>
        public static bool PromoteSamiRenderer()
        {
            bool success = false;
            String[] subKeyNames;
            // Starts at 0, so if no FilterData is found, no instance counts as higher and nothing
            // is written.
            int highestMerit = 0;
            
            // find if renderer already exists
            try
            {
                RegistryKey root = Registry.ClassesRoot;
                // Opened writable though only read here. A missing key gives null, and the
                // NullReferenceException that follows lands in the catch, which returns false.
                RegistryKey basekey = root.OpenSubKey("CLSID\\{083863F1-70DE-11D0-BD40-00A0C911CE86}\\Instance", true);
                subKeyNames = basekey.GetSubKeyNames();


                foreach (String name in subKeyNames)
                {
                    // The instance updated later is itself one of these subkeys, so highestMerit
                    // never ends below its value; success needs another instance that is strictly
                    // higher.
                    RegistryKey objKey = basekey.OpenSubKey(name);
                    String[] valueNames = objKey.GetValueNames();
                    foreach (String vname in valueNames)
                    {
                        String stringValue = String.Empty;
                        switch (vname)
                        {
                            case "FriendlyName":
                                stringValue = (String)objKey.GetValue(vname);
                                break;
                            case "FilterData":
                                int merit = 0;
                                byte[] filterData = (byte[])objKey.GetValue(vname);
                                // Reads bytes 4 to 7 as one Int32 in the machine's byte order; on
                                // a little-endian machine, bytes 00 00 60 00 give 0x00600000. A
                                // FilterData that is too short or of another type throws here and
                                // makes the method return false.
                                merit = BitConverter.ToInt32(filterData, 4) ;
                                if (merit > highestMerit)
                                {
                                    highestMerit = merit;
                                    LogManager.Log(LoggingLevel.LOG_INFO,"New highest merit: " + highestMerit.ToString() + "\n");
                                }
                                break;
                        }
                    }
                    objKey.Close();
                }
                basekey.Close();
            }
            catch (Exception ex)
            {
                // Any failure in the scan returns before anything is written.
                LogManager.Log(LoggingLevel.LOG_ERROR,"Exception reading registry value: " + ex.Message + "\n Unable to apply subtitle fix");
                return false;    // No point in proceeding as we could not read the list of renderers
            }
            try
            {
                RegistryKey root = Registry.ClassesRoot;
                // Opened writable because this instance's FilterData is rewritten in place below.
                RegistryKey basekey = root.OpenSubKey("CLSID\\{083863F1-70DE-11D0-BD40-00A0C911CE86}\\Instance\\{48025243-2D39-11CE-875D-00608CB78066}", true);

                String[] valueNames = basekey.GetValueNames();
                foreach (String vname in valueNames)
                {
                    switch (vname)
                    {
                        case "FilterData":
                            int merit = 0;
                            byte[] filterData = (byte[])basekey.GetValue(vname);
                            // Uses the same offset-4 read as the scan, so both values are compared
                            // the same way.
                            merit = BitConverter.ToInt32(filterData, 4);

                            // As long as there is a renderer have a higher merit than this one, update the registry!
                            if (merit < highestMerit)
                            {
                                // Replace the 2nd index of the array.
                                byte[] replaceValue = BitConverter.GetBytes(highestMerit);
                                // Show the data as a string of hex numbers
                                String hexValue = BitConverter.ToString(filterData);
                                // Drops the dashes BitConverter.ToString puts between bytes, so
                                // "0A-1B" becomes "0A1B".
                                hexValue = hexValue.Replace("-", string.Empty);
                                LogManager.Log(LoggingLevel.LOG_IMPORTANT,"Old Value: " + hexValue + "\n-------------------------------------\n");

                                // Actually set the values
                                filterData[4] = replaceValue[0];
                                // GetBytes uses the same byte order as ToInt32, so copying its
                                // four bytes into offsets 4 to 7 stores exactly highestMerit; for
                                // example, 0x00800000 on little-endian becomes 00 00 80 00. All
                                // other bytes are kept.
                                filterData[5] = replaceValue[1];
                                filterData[6] = replaceValue[2];
                                filterData[7] = replaceValue[3];

                                // Show the revised value
                                hexValue = BitConverter.ToString(filterData);
                                hexValue = hexValue.Replace("-", string.Empty);
                                LogManager.Log(LoggingLevel.LOG_IMPORTANT,"New Value" + hexValue + "\n-------------------------------------\n");

                                // Good stuff!
                                basekey.SetValue(vname, filterData);
                                // True only when the value was actually raised. An instance
                                // already at the highest value returns false and nothing is
                                // written.
                                success = true;
                            }
                            break;
                    }
                }
                basekey.Close();
            }
            catch (Exception ex)
            {
                LogManager.Log(LoggingLevel.LOG_ERROR, "Exception writing registry value: " + ex.Message + "\n Unable to apply subtitle fix");
                // A failure opening, reading or writing the instance key also returns false.
                return false;
            }

            return success;
        }

        /// <summary>
        /// From Registry... data passed as RegistryItems
        /// </summary>
        /// <param name="forceAll">True = re-read every setting, False = update dynamic settings only</param>
        /// <param name="anyUser">If true then the branch may be in a different user branch</param>
        private bool ReadSettings(bool forceAll, bool anyUser)
        {
            // Never set true, so the method returns false on every path; Read, ReadAnyUser and
            // ReadDynamicSettings ignore it.
            bool retVal = false;
            // The third argument is true, so settings are read from LocalMachine, with anyUser
            // allowing the HKEY_USERS fallback.
            RegistryKey appRoot = OpenRegistryBranch(false, anyUser, true);
            if (appRoot != null)
            {
                for (int i = 0; i < registryCollection.Length; i++)
                {
                    // forceAll true reads every entry. False reads only DynamicSetting entries and
                    // leaves the others as they are.
                    if (registryCollection[i].DynamicSetting || forceAll)
                    {
                        try
                        {
                            // Passing the default makes GetValue return it when the value is
                            // missing, so a missing value resets to its default. The null test
                            // fails only when the default itself is null.
                            if (appRoot.GetValue(registryCollection[i].ValueName, registryCollection[i].ValueDefault) != null)
                            {
                                registryCollection[i].ValueData = (String)appRoot.GetValue(registryCollection[i].ValueName, registryCollection[i].ValueDefault);
                                // With BlankAllowed false, an empty stored string falls back to
                                // the default: BrowserMaxHours stored as "" reads as "16".
                                if (!registryCollection[i].BlankAllowed && String.IsNullOrEmpty(registryCollection[i].ValueData))
                                {
                                    registryCollection[i].ValueData = registryCollection[i].ValueDefault;
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // A non-string registry value makes the cast throw. It is logged, and
                            // the entry keeps its earlier value.
                            LogManager.Log(LoggingLevel.LOG_ERROR,String.Format(LogMessages.RegistryReadFailureException,
                                registryCollection[i].ValueName, ex.Message));
                        }
                    }
                }
                appRoot.Close();
            }
            // Runs even when the branch could not be opened, so the logging threshold is applied
            // after every read pass.
            SetErrorLogging();
            return retVal;
        }

        private void SetErrorLogging()
        {
            // The level comes from SettingsManager.Settings through ConfigProperties, not from
            // this table. LogManager raises anything below LOG_ERROR to LOG_ERROR.
            LogManager.CurrentLoggingLevel = (LoggingLevel)SettingsManager.Settings.GetInt(ConfigProperties.LoggingLevel);
        }

        /// <summary>
        /// This method will attempt to open the root directory of the application's 
        /// registry key. In the event that is does not exist, then it may be 
        /// created on demand.
        /// Located under either... CurrentUser OR LocalMachine
        /// </summary>
        /// <param name="canCreate">If true then the registry branch will be created if it does not already exist</param>
        /// <param name="anyUser">If true then the branch may be in a different user branch</param>
        /// <returns>Registry key object, or null if no application key exists</returns>
        private RegistryKey OpenRegistryBranch(bool canCreate, bool anyUser, bool localMachine)
        {
            // The caller receives the open key and must close it.
            RegistryKey appRoot = null;
            try
            {
                // Opened writable, so callers can use the same handle for SetValue.
                appRoot = GetParentRegKey(localMachine).OpenSubKey(Properties.Settings.Default.AppRegKeyName, true);
                if (appRoot == null && anyUser)
                {
                    RegistryKey mainRoot = Registry.Users;
                    String[] rootNames = mainRoot.GetSubKeyNames();
                    // Stops at the first user hive that has the application key, trying hives in
                    // the order GetSubKeyNames returns them.
                    for (int subRoot = 0; appRoot == null && subRoot < rootNames.Length; subRoot++)
                    {
                        String fullAppName = rootNames[subRoot] + "\\" + Properties.Settings.Default.AppRegKeyName;
                        appRoot = mainRoot.OpenSubKey(fullAppName, true);
                    }
                }
                // CreateSubKey opens the key if it already exists and creates it otherwise.
                if (appRoot == null && canCreate)
                {
                    appRoot = GetParentRegKey(localMachine).CreateSubKey(Properties.Settings.Default.AppRegKeyName);
                }
            }
            catch (Exception ex)
            {
                LogManager.Log(LoggingLevel.LOG_IMPORTANT,"Cannot open/create registry branch : " + ex.Message);
                // Any open or create failure returns null and marks the settings as needing a
                // rewrite.
                dataChanged = true;     // Flag the need for rewriting all the settings on exit
            }
            return appRoot;
        }

        /// <summary>
        /// true selects LocalMachine, false selects CurrentUser.
        /// </summary>
        private RegistryKey GetParentRegKey(bool localMachine)
        {
            if (localMachine)
            {
                return Registry.LocalMachine;
            }
            return Registry.CurrentUser;
        }

        #region ISettingsStorage Members


        /// <summary>
        /// Each ConfigProperties member of ISettingsStorage throws NotSupportedException here, so
        /// this store has to be used through its ConfigID methods.
        /// </summary>
        public void SetProperty(ConfigProperties id, string newValue)
        {
            throw new NotSupportedException();
        }

        public void SetProperty(ConfigProperties id, int newValue)
        {
            throw new NotSupportedException();
        }

        public void SetEncryptedProperty(ConfigProperties id, string newValue)
        {
            throw new NotSupportedException();
        }

        public string GetString(ConfigProperties id)
        {
            throw new NotSupportedException();
        }

        public int GetInt(ConfigProperties id)
        {
            throw new NotSupportedException();
        }

        public string GetEncryptedString(ConfigProperties id)
        {
            throw new NotSupportedException();
        }

        public void ResetToDefault()
        {
            throw new NotSupportedException();
        }

        public void CreateDefault()
        {
            throw new NotSupportedException();
        }

        #endregion
    }
}
