/*
 * Deletes one file, named by Filename, inside the FilePath folder. It retries locked files with an
 * unlock step and a pause in between, then confirms the deletion to the server through the base
 * class's SendConfirmation. ResolveTargetPath limits the target to the folder, and a path it
 * rejects fails at once without any delete attempt. The Cancelled flag is checked before work
 * starts, between retries and in the result.
 */
using System;
using System.IO;
using System.Threading;
using Priridex.FileHandling;
using Priridex.Logging;
using Priridex.Settings;

namespace Priridex.Actions
{
    public class ActionDelete : ActionFile
    {
        /// <summary>
        /// True only when the file is gone, the confirmation succeeded and the action was not
        /// cancelled. File.Delete does not throw for a file that does not exist, so a missing file
        /// counts as deleted.
        /// </summary>
        public bool Run()
        {
            var deletionComplete = false;
            var deletionUnsuccessful = false;
            var attemptsAtDeletion = 0;
            // Allows four delete attempts in all. Failures 1 to 3 each bring an unlock and a
            // one-second sleep. On the fourth failure attemptsAtDeletion becomes 4, which is
            // greater than 3, so the loop gives up.
            var maxAttempts = 3;
            var sleepDuration = new TimeSpan(0, 0, 1);

            LogManager.Log(LoggingLevel.LOG_IMPORTANT, "Processing delete of file '" + Filename + "'");
            if (!Cancelled)
            {
                // A null path sets deletionUnsuccessful on the first pass, so the loop ends
                // without an exception or retry.
                var targetPath = ResolveTargetPath();
                do
                {
                    try
                    {
                        if (targetPath == null)
                        {
                            deletionUnsuccessful = true;
                        }
                        else
                        {
                            File.Delete(targetPath);
                            deletionComplete = true;
                        }
                    }
                    catch (Exception exception)
                    {
                        // Only the first exception is logged, so retries do not flood the log.
                        if (attemptsAtDeletion == 0)
                            LogManager.Log(LoggingLevel.LOG_ERROR, "Exception deleting '" + Filename + "' : reason: " + exception.Message);

                        attemptsAtDeletion++;
                        if (attemptsAtDeletion > maxAttempts)
                            deletionUnsuccessful = true;
                        else
                        {
                            // Calls Unlocker.UnlockObject on the resolved path before pausing and
                            // trying again.
                            Unlocker.UnlockObject(targetPath);
                            Thread.Sleep(sleepDuration);
                        }
                    }

                } while (!Cancelled && (!deletionComplete && !deletionUnsuccessful));

                if (!deletionComplete)
                {
                    LogManager.Log(LoggingLevel.LOG_ERROR, "Unable to delete file '" + Filename + "'");
                }
                else
                {
                    // A success that needed at least one retry is logged at the ERROR level.
                    if (attemptsAtDeletion > 0)
                        LogManager.Log(LoggingLevel.LOG_ERROR, "Unlocked file '" + Filename + "'");
                }

                // Makes up to MaxCommsRetries attempts (raised to at least 1) with one second
                // between them. A failed confirmation makes Run return false even though the file
                // is already deleted.
                if (deletionComplete)
                    deletionComplete = SendConfirmation(SettingsManager.Settings.GetInt(ConfigProperties.MaxCommsRetries), 1);

                if (deletionComplete) // mark as normal ...
                    LogManager.Log(LoggingLevel.LOG_IMPORTANT, "Deleted file '" + Filename + "'");
            }
            return deletionComplete && !Cancelled;
        }

        /// <summary>
        /// Returns the absolute target path, or null if it lies outside the base folder or is
        /// invalid. An empty FilePath means the current directory. For example, with base C:\app,
        /// the filename sub\a.txt gives C:\app\sub\a.txt and is accepted, while ..\x.txt gives
        /// C:\x.txt and is rejected. An empty Filename resolves to C:\app itself, which lacks the
        /// trailing separator and is rejected.
        /// </summary>
        private string ResolveTargetPath()
        {
            try
            {
                var basePath = Path.GetFullPath(string.IsNullOrEmpty(FilePath) ? "." : FilePath);
                var fullPath = Path.GetFullPath(Path.Combine(basePath, Filename ?? string.Empty));
                // The trailing separator keeps C:\app2\x from matching base C:\app. The comparison
                // ignores case, matching Windows paths.
                var prefix = basePath.EndsWith(Path.DirectorySeparatorChar.ToString()) ? basePath : basePath + Path.DirectorySeparatorChar;

                if (fullPath.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                    return fullPath;

                LogManager.Log(LoggingLevel.LOG_ERROR, "File '" + Filename + "' is outside folder '" + basePath + "'");
            }
            catch (Exception exception)
            {
                LogManager.Log(LoggingLevel.LOG_ERROR, "Invalid path for '" + Filename + "' : reason: " + exception.Message);
            }

            return null;
        }
    }
}
