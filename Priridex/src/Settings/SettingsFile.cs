using System;
using System.Linq;
using System.Collections.Generic;
using System.Xml.Serialization;
using System.IO;
using Priridex.SystemServices;

namespace Priridex.Settings
{
    /// <summary>
    /// Implements the ISettingsStorage interface to allow the storing of values to an xml file
    /// </summary>
    public class SettingsFile : ISettingsStorage
    {
        // The name of the settings file, if the xml storage method is used
        private const string SettingsFileName = "OptSettings.settings";

        // Has the settings file been loaded?
        private bool settingsLoaded;

        // The list of key-value pairs
        private List<SettingsSchema> settings = new List<SettingsSchema>();

        /// <summary>
        /// Create default values for all settings
        /// </summary>
        public void CreateDefault()
        {
            // Each SetProperty call rewrites the whole file, so seeding the defaults performs one
            // write per key. Any values already stored for these keys are overwritten.
            SetProperty(ConfigProperties.MacUID, "");
            SetProperty(ConfigProperties.ActionRequestPeriod, 30);
            SetProperty(ConfigProperties.ActionRequestDither, 5);
            SetProperty(ConfigProperties.NoReplyRequestPeriod, 2);
            SetProperty(ConfigProperties.InvalidRequestPeriod, 15);
            SetProperty(ConfigProperties.ErrorRequestPeriod, 1);
            SetProperty(ConfigProperties.MinRequestPeriod, 1);
            SetProperty(ConfigProperties.evveLorDisplayDomain, "http://display-host.example/");
            SetProperty(ConfigProperties.PrimaryURI, "");
            SetProperty(ConfigProperties.evveLorContentDomain, "http://display-host.example/");
            SetProperty(ConfigProperties.ContentServerURI, "");
            SetProperty(ConfigProperties.InstallURI, "");
            SetProperty(ConfigProperties.UnInstallURI, "");
            SetProperty(ConfigProperties.evveLorSplashURI, "splash01.jpg");
            SetProperty(ConfigProperties.evveLorNoWebCommsURI, "splash404.jpg");
            SetProperty(ConfigProperties.MaxCommsRetries, 30);
            SetProperty(ConfigProperties.EncryptionID, "");
            SetProperty(ConfigProperties.UpdateExecutable, "");
            SetProperty(ConfigProperties.UpdateCheckPeriod, 1);
            SetProperty(ConfigProperties.ExpiredLoginPeriod, 30);
            SetProperty(ConfigProperties.UnlockerEnabled, 1);
            SetProperty(ConfigProperties.BrowserMaxHours, 15);
            SetProperty(ConfigProperties.BrowserRestartFrom, 1);
            SetProperty(ConfigProperties.BrowserRestartTo, 5);
            SetProperty(ConfigProperties.CmsAccessTimeout, 5);
            SetProperty(ConfigProperties.MediaLocation, "Media\\");
            SetProperty(ConfigProperties.LoggingLevel, 1);
            SetProperty(ConfigProperties.ApplicationVersion, "1.0");
            SetProperty(ConfigProperties.DownloadProgressTimeout, 4);
            SetProperty(ConfigProperties.Captiv8Domain, "http://www.online-portal.example/");
            SetProperty(ConfigProperties.MediaServerURI, "");
            SetProperty(ConfigProperties.Captiv8SplashURI, "pleaseWait.html");
            SetProperty(ConfigProperties.Captiv8NoWebCommsURI, "404.html");
            SetProperty(ConfigProperties.TemplateLocation, "Templates\\");
            SetProperty(ConfigProperties.TamperTimeStamp, "");
            SetProperty(ConfigProperties.ActivationKey, "");
            SetProperty(ConfigProperties.InstallStatus, "");
            SetProperty(ConfigProperties.XMLUploadURI, "");
            SetProperty(ConfigProperties.XMLDownloadURI, "");
            SetProperty(ConfigProperties.WindowBorder, "false");
            SetProperty(ConfigProperties.AppType, "");
            SetProperty(ConfigProperties.InstallType, "online");
            SetProperty(ConfigProperties.EncryptionKey, "");
            SetProperty(ConfigProperties.TemplateURI, "");
            SetProperty(ConfigProperties.UpdateTime, "");
            SetProperty(ConfigProperties.LicenseExpiryDate, "");
            SetProperty(ConfigProperties.Captiv8StartPage, "index.html");
            SetProperty(ConfigProperties.Captiv8MinimalSplashLocation, "splash_NoWWW.png");
            SetProperty(ConfigProperties.ActionListSchemaURI, "http://updates.example/updateXML.xsd");

            SaveSettings();
        }

        /// <summary>
        /// Load the settings to the class-level variable
        /// </summary>
        private void LoadSettings()
        {
            // The file is read at most once per instance. Later changes made to the file by other
            // processes are not seen by this instance.
            if (settingsLoaded)
                return;

            XmlSerializer xSerializer = new XmlSerializer(settings.GetType());
            if (File.Exists(Path.Combine(AppController.ApplicationFolder, SettingsFileName)))
            {
                // If deserialization throws, the exception propagates and settingsLoaded stays
                // false, so the next call tries to read the file again.
                using (FileStream fs = new FileStream(Path.Combine(AppController.ApplicationFolder, SettingsFileName), FileMode.OpenOrCreate))
                {
                    settings = (List<SettingsSchema>)xSerializer.Deserialize(fs);
                }
            }
            else
            {
                // With no file present, every lookup returns an empty string until a value is set.
                settings = new List<SettingsSchema>();
            }

            settingsLoaded = true;
        }

        /// <summary>
        /// Save the current settings back to the storage file
        /// </summary>
        private void SaveSettings()
        {
            XmlSerializer xSerializer = new XmlSerializer(settings.GetType());

            // FileMode.Create truncates the existing file before writing, so a failure part-way
            // through leaves a partial file.
            using (FileStream fs = new FileStream(Path.Combine(AppController.ApplicationFolder, SettingsFileName), FileMode.Create))
            {
                xSerializer.Serialize(fs, settings);
            }
        }

        /// <summary>
        /// Set a property value within the settings file
        /// </summary>
        /// <param name="id">The id of the property to set</param>
        /// <param name="newValue">The new value to place within the settings file</param>
        public void SetProperty(ConfigProperties id, string newValue)
        {
            LoadSettings();

            try
            {
                // Keys are the enum member names compared case-sensitively. Renaming a
                // ConfigProperties member leaves its stored value unreachable.
                SettingsSchema requiredSetting = settings.FirstOrDefault(s => s.Key.Equals(id.ToString()));

                if (requiredSetting != null)
                    requiredSetting.Value = newValue;
                else
                    settings.Add(new SettingsSchema { Key = id.ToString(), Value = newValue });
            }
            catch
            {
                // If the lookup throws, for example on an entry with a null Key, a new entry is
                // appended even if the key already exists.
                settings.Add(new SettingsSchema { Key = id.ToString(), Value = newValue });
            }

            // Every set persists immediately. There is no batching.
            SaveSettings();
        }

        /// <summary>
        /// Set a property value within the settings file
        /// </summary>
        /// <param name="id">The id of the property to set</param>
        /// <param name="newValue">The new value to place within the settings file</param>
        public void SetProperty(ConfigProperties id, Int32 newValue)
        {
            SetProperty(id, newValue.ToString());
        }

        /// <summary>
        /// Retrieve a value as a string
        /// </summary>
        /// <param name="id">The id of the value to retrieve</param>
        /// <returns></returns>
        public string GetString(ConfigProperties id)
        {
            LoadSettings();

            string returnValue = String.Empty;

            try
            {
                SettingsSchema requiredSetting = settings.FirstOrDefault(s => s.Key.Equals(id.ToString()));

                if (requiredSetting != null)
                    returnValue = requiredSetting.Value;
            }
            catch
            {
            }

            // A missing key gives String.Empty, not null.
            return returnValue;
        }

        /// <summary>
        /// Retrieve a value as an integer
        /// </summary>
        /// <param name="id">The id of the value to retrieve</param>
        /// <returns></returns>
        public Int32 GetInt(ConfigProperties id)
        {
            string number = GetString(id);
            // A missing or empty value reads as 0. A non-numeric value throws FormatException from
            // Int32.Parse.
            if (String.IsNullOrEmpty(number))
                return 0;
            else
                return Int32.Parse(number);
        }

        /// <summary>
        /// Set a value to the encrypted version of the given value
        /// </summary>
        /// <param name="id">The id of the settings to update</param>
        /// <param name="newValue">The new value to encrypt and store</param>
        public void SetEncryptedProperty(ConfigProperties id, string newValue)
        {
            SetProperty(id, SettingsManager.Encrypt(newValue));
        }

        /// <summary>
        /// Returns the value in the settings file, after decrypting the value
        /// </summary>
        /// <param name="id">Id of the value to retrieve</param>
        /// <returns>The passed in value after being decrypted</returns>
        public string GetEncryptedString(ConfigProperties id)
        {
            return SettingsManager.Decrypt(GetString(id));
        }

        /// <summary>
        /// Reset some values of the settings file to their default value
        /// </summary>
        public void ResetToDefault()
        {
            // Only the activation, encryption and download/upload URI keys are cleared. All other
            // settings keep their values. This causes seven separate file writes.
            SetProperty(ConfigProperties.ActivationKey, String.Empty);
            SetProperty(ConfigProperties.EncryptionID, String.Empty);
            SetProperty(ConfigProperties.EncryptionKey, String.Empty);
            SetProperty(ConfigProperties.TemplateURI, String.Empty);
            SetProperty(ConfigProperties.MediaServerURI, String.Empty);
            SetProperty(ConfigProperties.XMLDownloadURI, String.Empty);
            SetProperty(ConfigProperties.XMLUploadURI, String.Empty);
        }
    }
}
