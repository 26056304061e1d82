/*
 * Applies one setting change. ValueName must name a ConfigProperties member, which is then set to
 * ValueData, and the change is confirmed through SendConfirmation. Nothing is changed once
 * Cancelled is set.
 */
using System;
using System.Windows.Forms;

using Priridex.Logging;
using Priridex.Settings;

namespace Priridex.Actions
{
    public class ActionSetConfig : Action
    {

        public ActionSetConfig()
            : base()
        {
            this.KeyName = string.Empty;
            this.ValueName = string.Empty;
            this.ValueData = string.Empty;
        }

        public string KeyName { get; set; }
        public string ValueName { get; set; }
        public string ValueData { get; set; }

        public bool Run()
        {
            LogManager.Log(LoggingLevel.LOG_INFO, string.Format(LogMessages.SettingChangeProcessing, ValueName, ValueData));

            bool success = false;

            if (!Cancelled)
            {
                ConfigProperties key;
                // TryParse is case-sensitive and also accepts numeric text such as 999 or
                // comma-joined names. IsDefined rejects any result that is not a declared value.
                if (Enum.TryParse(ValueName, out key) && Enum.IsDefined(typeof(ConfigProperties), key))
                {
                    SettingsManager.Settings.SetProperty(key, ValueData);
                    success = true;
                }
                else
                {
                    LogManager.Log(LoggingLevel.LOG_ERROR, "Unknown setting '" + ValueName + "'");
                }

                if (success)
                {
                    // Send notification that the key has been updated
                    success = SendConfirmation(SettingsManager.Settings.GetInt(ConfigProperties.MaxCommsRetries), 1);
                }
            }

            return (success && !Cancelled);
        }
    }
}
