/*
 * Downloads an update file as ActionDownload does, then stores its path and the next occurrence of
 * ActionTime in the UpdateExecutable and UpdateTime settings before confirming. A failed move is
 * not fatal: the file is registered through MediaCacheManager instead.
 */
using System;
using System.IO;
using System.Windows.Forms;

using Priridex.Logging;
using Priridex.FileHandling;
using Priridex.MediaCaching;
using Priridex.Settings;

namespace Priridex.Actions
{
    public class ActionUpdate : ActionDownload
    {
        public string ActionTime { get; set; }

        /// <summary>
        /// ActionDownload.Run is not virtual, so this method hides it and runs only through an
        /// ActionUpdate reference. Unlike the base, it does not remove the temp folder.
        /// </summary>
        public bool Run()
        {
            LogManager.Log(LoggingLevel.LOG_INFO, "Processing update download for '" + Filename + "'");
            bool success = DownloadFile(SettingsManager.Settings.GetInt(ConfigProperties.MaxCommsRetries), 1);
            if (success)
            {
                success = MoveFile(3, 1);
                if (!success)
                {
                    MediaCacheManager.CreateCacheEntry(this, TempPath + Filename);
                    success = true;
                }
            }

            // Check if the file has been successfully moved
            if (success)
            {
                try
                {
                    // ActionTime is read as hours:minutes; a missing part, non-numeric text or an
                    // out-of-range value throws and fails the action. At 14:00 an ActionTime of
                    // 02:30 has already passed, so next becomes 02:30 tomorrow, with the seconds
                    // copied from now.
                    string[] timeParts = this.ActionTime.Split(':');
                    int hours = Convert.ToInt32(timeParts[0]);
                    int minutes = Convert.ToInt32(timeParts[1]);
                    DateTime setupDate = DateTime.Now;
                    DateTime next = new DateTime(setupDate.Year, setupDate.Month, setupDate.Day, hours, minutes, setupDate.Second);
                    if (DateTime.Now.CompareTo(next) >= 0)
                        next = next.AddDays(1);

                    // After the file is moved, store data indicating that an update should be checked for and applied
                    SettingsManager.Settings.SetProperty(ConfigProperties.UpdateExecutable, Path.Combine(FilePath, Filename));
                    SettingsManager.Settings.SetProperty(ConfigProperties.UpdateTime, next.ToString("s"));
                }
                catch
                {
                    success = false;
                }
            }

            // After the file is successfully moved, confirm it
            if (success && !Cancelled)
            {
                success = SendConfirmation(SettingsManager.Settings.GetInt(ConfigProperties.MaxCommsRetries), 1);

                if (success)
                {
                    LogManager.Log(LoggingLevel.LOG_INFO, "Successfully downloaded update file '" + Filename + "'");
                }
            }

            return success && !Cancelled;
        }
    }
}
