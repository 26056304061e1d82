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
        public bool Run()
        {
            var deletionComplete = false;
            var deletionUnsuccessful = false;
            var attemptsAtDeletion = 0;
            var maxAttempts = 3;
            var sleepDuration = new TimeSpan(0, 0, 1);

            LogManager.Log(LoggingLevel.NOTICE, "Processing delete of file '" + Filename + "'");
            if (!Cancelled)
            {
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
                        if (attemptsAtDeletion == 0)
                            LogManager.Log(LoggingLevel.REQUIRED, "Exception deleting '" + Filename + "' : reason: " + exception.Message);

                        attemptsAtDeletion++;
                        if (attemptsAtDeletion > maxAttempts)
                            deletionUnsuccessful = true;
                        else
                        {
                            Unlocker.UnlockObject(targetPath);
                            Thread.Sleep(sleepDuration);
                        }
                    }

                } while (!Cancelled && (!deletionComplete && !deletionUnsuccessful));

                if (!deletionComplete)
                {
                    LogManager.Log(LoggingLevel.REQUIRED, "Unable to delete file '" + Filename + "'");
                }
                else
                {
                    if (attemptsAtDeletion > 0)
                        LogManager.Log(LoggingLevel.REQUIRED, "Unlocked file '" + Filename + "'");
                }

                deletionComplete = SendConfirmation(SettingsManager.Settings.GetInt(ConfigProperties.APP_DELETE_RETRY_COUNT), 1);

                if (deletionComplete) // mark as normal ...
                    LogManager.Log(LoggingLevel.NOTICE, "Deleted file '" + Filename + "'");
            }
            return deletionComplete && !Cancelled;
        }

        private string ResolveTargetPath()
        {
            try
            {
                var basePath = Path.GetFullPath(string.IsNullOrEmpty(FilePath) ? "." : FilePath);
                var fullPath = Path.GetFullPath(Path.Combine(basePath, Filename ?? string.Empty));
                var prefix = basePath.EndsWith(Path.DirectorySeparatorChar.ToString()) ? basePath : basePath + Path.DirectorySeparatorChar;

                if (fullPath.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                    return fullPath;

                LogManager.Log(LoggingLevel.REQUIRED, "File '" + Filename + "' is outside folder '" + basePath + "'");
            }
            catch (Exception exception)
            {
                LogManager.Log(LoggingLevel.REQUIRED, "Invalid path for '" + Filename + "' : reason: " + exception.Message);
            }

            return null;
        }
    }
}
