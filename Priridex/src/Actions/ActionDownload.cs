/*
 * Downloads one file from AccessUrl into a temporary folder, checks it against an expected MD5 hex
 * string, copies it into FilePath and sends a confirmation. For .smi files, when requested, it
 * then re-encodes the file from UTF-8 to the system ANSI code page. Run drives these steps in
 * order and stops at the first failure. The temp folder is removed whatever the outcome. The
 * download polls two flags set by DownloadCompletedHandler and a deadline that
 * DownloadProgressChangedHandler keeps pushing forward.
 */
using System;
using System.Text;
using System.Net;
using System.ComponentModel;
using System.IO;
using System.Threading;
using System.Windows.Forms;

using Priridex.Logging;
using Priridex.FileHandling;
using Priridex.Settings;

namespace Priridex.Actions
{
    public class ActionDownload : ActionFile
    {
        /// <summary>
        /// Set by DownloadCompletedHandler and read by the polling loop in DownloadFile; it is
        /// reset before each attempt so an earlier attempt's result is not reused.
        /// </summary>
        private bool downloadSuccessful;
        /// <summary>
        /// Set only at the end of DownloadCompletedHandler, after downloadSuccessful has its final
        /// value, so the polling loop can read the outcome as soon as it sees this flag.
        /// </summary>
        private bool downloadCompleted;
        /// <summary>
        /// Deadline for the next progress event; the polling loop treats reaching it as a stalled
        /// download.
        /// </summary>
        private DateTime progressUpdateTimeout;

        public ActionDownload() : base()
        {
            AccessUrl = String.Empty;
            Conversion = String.Empty;
            Size = 0;
            // An empty checksum never equals the 32-digit hex string DownloadFile computes, so
            // MD5Checksum must be set or every attempt fails verification.
            MD5Checksum = String.Empty;
            downloadSuccessful = false;
        }

        public string Conversion { get; set; }
        public string AccessUrl { get; set; }
        public int Size { get; set; }
        public String MD5Checksum { get; set; }

        /// <summary>
        /// Returns true only when download, move and confirmation succeed, any requested conversion
        /// succeeds, and Cancelled is unset. The temp folder is removed after the move whether or
        /// not the earlier steps worked.
        /// </summary>
        public bool Run()
        {
            LogManager.Log(LoggingLevel.LOG_INFO, "Processing download of file '" + Filename + "'");
            bool success = DownloadFile(SettingsManager.Settings.GetInt(ConfigProperties.MaxCommsRetries), 1);
            if (success)
            {
                success = MoveFile(3, 1);
            }
            RemoveTempDirectory();

            if (success)
            {
                // After the file is successfully moved, confirm it
                success &= SendConfirmation(SettingsManager.Settings.GetInt(ConfigProperties.MaxCommsRetries), 1);

                if (success)
                {
                    LogManager.Log(LoggingLevel.LOG_INFO, "Successfully downloaded file '" + Filename + "'");
                }
                else
                {
                    LogManager.Log(LoggingLevel.LOG_ERROR, "Download failed for file '" + Filename + "'");
                }
            }

            // SAMI File Conversion
            if (success && Conversion.Equals("utf8_to_ansi"))
            {
                // Runs only for the exact, case-sensitive value utf8_to_ansi. It works on the file
                // at its final location, after the confirmation has already been sent.
                success = this.ConvertSamiFiles(Path.Combine(FilePath, Filename));
            }

            return success && !Cancelled;
        }

        /// <summary>
        /// A file whose extension is not exactly .smi (so .SMI too) counts as success and is left
        /// untouched.
        /// </summary>
        private bool ConvertSamiFiles(string path)
        {
            FileInfo info = new FileInfo(path);
            bool success = true;
            if (info.Extension == ".smi")
            {
                success = Utf8FileToAnsi(path); 
            }
            return success;
        }

        /// <summary>
        /// Rewrites the file in place. The whole text is read and the reader closed before the file
        /// is reopened for overwriting, since opening the writer first would truncate the content.
        /// Returns false, with a log entry, when the file is missing or any step throws.
        /// </summary>
        public static bool Utf8FileToAnsi(string filePath)
        {
            if (File.Exists(filePath))
            {
                string content;
                try
                {
                    content = "";
                    // With BOM detection on, a byte order mark overrides the UTF-8 assumption, so
                    // a UTF-16 file with a BOM is also decoded correctly.
                    using (StreamReader reader = new StreamReader(filePath, Encoding.UTF8, true))
                    {
                        content = reader.ReadToEnd();
                    }
                    // Clears attributes such as read-only that would make the overwrite below
                    // throw.
                    File.SetAttributes(filePath, FileAttributes.Normal);
                    // Encoding.Default is the machine's ANSI code page; characters it cannot
                    // represent are replaced while encoding.
                    using (StreamWriter writer = new StreamWriter(filePath, false, Encoding.Default))
                    {
                        writer.Write(content);
                    }
                }
                catch (Exception ex)
                {
                    LogManager.Log(LoggingLevel.LOG_ERROR, "Error: Conversion failed " + ex.Message + "(" + filePath + ")");
                    return false;
                }
            }
            else
            {
                LogManager.Log(LoggingLevel.LOG_ERROR, "Error: Could not find file to convert from unicode to ANSI: " + filePath);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Makes up to numTries attempts, each a download followed by an MD5 check. For numTries 3
        /// that means at most three downloads and two waits. A value below 1 still gives one
        /// attempt.
        /// </summary>
        protected bool DownloadFile(int numTries, int secondsBeforeRetry)
        {
            bool success = false;

            if (numTries < 1)
            {
                numTries = 1;
            }

            if (!Cancelled)
            {
                // The temp folder is recreated so each call starts empty. If either step fails,
                // the download is skipped.
                success = this.RemoveTempDirectory();
                if (success)
                {
                    success = this.CreateTempDirectory();
                }
            }

            // Rejects a Filename that resolves outside TempPath, such as one with ..\ segments or
            // an absolute path.
            if (success && !Cancelled && !IsInsideFolder(this.TempPath, Filename))
            {
                LogManager.Log(LoggingLevel.LOG_ERROR, "Invalid file name '" + Filename + "' for download");
                success = false;
            }

            if (success && !Cancelled)
            {
                do
                {
                    success = false;
                    try
                    {
                        LogManager.Log(LoggingLevel.LOG_DEBUG, Filename + " async download starting");

                        //// WebClient is being used asynchronously as the webclient.DownloadFile does not 
                        //// provide a method to stop the download without waiting for a response from the server,
                        //// which can take an unusually long time if the network is busy.
                        downloadSuccessful = false;
                        downloadCompleted = false;

                        // An invalid AccessUrl throws here and is caught below as a failed
                        // attempt, then retried like any other.
                        Uri accessUri = new Uri(this.AccessUrl);
                        WebClient webclient = new WebClient();
                        webclient.DownloadFileCompleted += new AsyncCompletedEventHandler(DownloadCompletedHandler);
                        webclient.DownloadProgressChanged += new DownloadProgressChangedEventHandler(DownloadProgressChangedHandler);
                        webclient.DownloadFileAsync(accessUri, Path.Combine(this.TempPath, Filename));
                        this.SetProgressUpdateTimeout();
                        // The client stops being busy before its completion event has run, so the
                        // wait is for the event itself.
                        while ((!downloadCompleted) && (!Cancelled))
                        {
                            // Wakes every 150 ms. The loop ends when the completion event has run
                            // or Cancelled is set, or breaks once the progress deadline passes.
                            Thread.Sleep(150);
                            if (progressUpdateTimeout.CompareTo(DateTime.Now) <= 0)
                            {
                                LogManager.Log(LoggingLevel.LOG_ERROR, Filename + " async download stalled");
                                break;
                            }
                        }

                        // Covers a failure or cancellation reported by the event, and also a stall
                        // or Cancelled exit before the event arrived. CancelAsync stops any
                        // transfer still running.
                        if (!downloadSuccessful)
                        {
                            LogManager.Log(LoggingLevel.LOG_ERROR, Filename + " async download aborted");
                            webclient.CancelAsync();
                        }
                        else
                        {
                            success = true;
                        }
                        //// Cleanup any unmanaged memory associated with this object
                        webclient.Dispose();
                    }
                    catch (Exception ex)
                    {
                        LogManager.Log(LoggingLevel.LOG_ERROR, "Exception downloading file '" + Filename + "' : " + ex.Message);
                        success = false;
                    }

                    if (success && !Cancelled)
                    {
                        success = false;
                        string checksum = "***** THIS IS NOT AN MD5 *****";
                        try
                        {
                            byte[] checksumBytes;

                            // This filestream is in a using statement so that it will 
                            // be automatically disposed of so the file can be moved.
                            using (FileStream fileStream = new FileStream(Path.Combine(TempPath,Filename), FileMode.Open, FileAccess.Read))
                            {
                                using (System.Security.Cryptography.MD5 md5 = new System.Security.Cryptography.MD5CryptoServiceProvider())
                                {
                                    checksumBytes = md5.ComputeHash(fileStream);
                                }
                            }

                            // BitConverter yields pairs like A1-B2-C3; removing the dashes gives
                            // the hex digits, which are compared against MD5Checksum ignoring
                            // case.
                            checksum = BitConverter.ToString(checksumBytes);
                            checksum = checksum.Replace("-", String.Empty);
                            success = true;
                        }
                        catch (Exception ex)
                        {
                            LogManager.Log(LoggingLevel.LOG_ERROR, "Exception calculating MD5 checksum for '" + Filename + "' : " + ex.Message);
                        }

                        if (success && !checksum.Equals(MD5Checksum, StringComparison.InvariantCultureIgnoreCase))
                        {
                            success = false;
                            if (File.Exists(Path.Combine(TempPath, Filename)))
                            {
                                LogManager.Log(LoggingLevel.LOG_ERROR, "MD5 mismatch for: " + Filename + "\nExpected MD5: " + MD5Checksum.ToUpper() + "\nCalculated MD5: " + checksum.ToUpper() + "\nExpected size: " + Size + "\nActual size: " + new FileInfo(Path.Combine(TempPath, Filename)).Length);
                                File.Delete(Path.Combine(TempPath, Filename));
                            }
                            else
                            {
                                LogManager.Log(LoggingLevel.LOG_ERROR, "MD5 mismatch for: " + Filename + "\nExpected MD5: " + MD5Checksum.ToUpper() + "\nCalculated MD5: " + checksum.ToUpper() + "\nFile was not created.");
                            }
                        }
                    }

                    // Decremented after the checksum step, so the wait below happens only when
                    // another attempt will follow.
                    numTries--;
                    if (!success && !Cancelled && numTries > 0)
                    {
                        WaitBeforeRetry(secondsBeforeRetry);
                    }

                } while (!success && !Cancelled && numTries > 0);
            }

            return success && !Cancelled;
        }

        /// <summary>
        /// Copies the file from TempPath to FilePath, overwriting any existing file, then deletes
        /// the temp copy. An empty FilePath is replaced by the start-up folder and stored back in
        /// the property, so the later conversion in Run uses the same folder.
        /// </summary>
        protected bool MoveFile(int numTries, int secondsBeforeRetry)
        {
            bool success = false;
            bool unlocked = false;

            String exceptionStr = String.Empty;

            if (String.IsNullOrEmpty(FilePath))
            {
                FilePath = Application.StartupPath;
            }

            if (!IsInsideFolder(FilePath, Filename))
            {
                LogManager.Log(LoggingLevel.LOG_ERROR, "Unable to move '" + Filename + "': invalid file name");
                return false;
            }

            while (!success && !Cancelled && numTries > 0)
            {
                numTries--;
                try
                {
                    //// Create the directory tree to the filepath, if it doesn't already exist
                    if (!(Directory.Exists(FilePath)))
                    {
                        Directory.CreateDirectory(FilePath);
                    }
                    //// Overwrite
                    File.Copy(Path.Combine(TempPath, Filename), Path.Combine(FilePath, Filename), true);
                    // Set before the delete, so failing to remove the temp copy still counts as a
                    // successful move.
                    success = true;
                    File.Delete(Path.Combine(TempPath, Filename));

                }
                catch (Exception ex)
                {
                    exceptionStr = "Exception : " + ex.Message;
                }

                //// If the file move failed and this is the last attempt to move the file,
                //// release the handle to the file (in case some external program has it open)
                if (!success && !Cancelled && (numTries == 1))
                {
                    // numTries was decremented at the top, so a value of 1 here means one attempt
                    // remains and the destination is unlocked before it. With 3 tries: the first
                    // failure leaves 2, the second leaves 1 and triggers the unlock, and the third
                    // runs after it.
                    Unlocker.UnlockObject(Path.Combine(FilePath, Filename));
                    unlocked = true;
                }

                if (!success && !Cancelled && numTries > 0)
                {
                    WaitBeforeRetry(secondsBeforeRetry);
                }
            }

            if (unlocked)
            {
                LogManager.Log(LoggingLevel.LOG_INFO, Filename + " unlocked");
            }

            if (!success)
            {
                // Only the last caught exception is reported, since exceptionStr is overwritten on
                // each failure.
                LogManager.Log(LoggingLevel.LOG_ERROR, "Unable to move '" + Filename + "' " + exceptionStr);
            }

            return (success && !Cancelled);
        }

        /// <summary>
        /// Resolves both paths with GetFullPath, which collapses . and .. segments, and requires
        /// the file path to start with the folder path plus a trailing separator, ignoring case.
        /// The separator stops C:\tmp2\x from matching C:\tmp. For folder C:\tmp and name ..\x the
        /// result is C:\x, which fails. Any exception, such as from invalid characters, counts as
        /// outside.
        /// </summary>
        private static bool IsInsideFolder(string folder, string fileName)
        {
            try
            {
                string basePath = Path.GetFullPath(folder);
                if (!basePath.EndsWith(Path.DirectorySeparatorChar.ToString()))
                {
                    basePath += Path.DirectorySeparatorChar;
                }
                string fullPath = Path.GetFullPath(Path.Combine(folder, fileName));
                return fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                return false;
            }
        }

        private void SetProgressUpdateTimeout()
        {
            // A DownloadProgressTimeout of 0 leaves no grace period, so the polling loop breaks
            // after its first 150 ms sleep.
            progressUpdateTimeout = DateTime.Now.AddMinutes(SettingsManager.Settings.GetInt(ConfigProperties.DownloadProgressTimeout));
        }

        /// <summary>
        /// Every progress event resets the stall deadline, even one with an unchanged percentage.
        /// </summary>
        private void DownloadProgressChangedHandler(object sender, DownloadProgressChangedEventArgs progressArgs)
        {
            LogManager.Log(LoggingLevel.LOG_DEBUG, Filename + " async download " + progressArgs.ProgressPercentage + "% completed event");
            SetProgressUpdateTimeout();
        }
 
        /// <summary>
        /// Treats both cancellation and an error as failure. downloadCompleted is set outside the
        /// try, so the polling loop is released even if logging throws.
        /// </summary>
        private void DownloadCompletedHandler(object sender, AsyncCompletedEventArgs completionEvent)
        {
            string completionMessage = "completed";
            try
            {
                if (completionEvent.Cancelled)
                {
                    downloadSuccessful = false;
                    completionMessage = "cancelled";
                }
                else if (completionEvent.Error != null)
                {
                    downloadSuccessful = false;
                    completionMessage = "error";
                }
                else
                {
                    downloadSuccessful = true;
                }
                LogManager.Log(LoggingLevel.LOG_DEBUG, Filename + " async download " + completionMessage + " event");
            }
            catch (Exception ex)
            {
                LogManager.Log(LoggingLevel.LOG_ERROR, "Exception in DownloadCompletedHandler for '" + Filename + "' : " + ex.Message);
                downloadSuccessful = false;
            }
            downloadCompleted = true;
        }
    }
}
