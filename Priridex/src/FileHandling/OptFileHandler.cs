/*
 * Writes and removes a tag in the fixed-size header at the start of .OPT media files, logging each
 * outcome and returning success as a bool. OptCheck handles a file in a temporary folder: it tags
 * only .OPT files, lets other files pass, and deletes the file when tagging fails. TagOptFile
 * takes the key from the EncryptionID setting and passes it to TagFile, which writes the key,
 * random filler and a marker over a leading run of zero bytes. UnTagFile looks for that marker at
 * the same offset and zeroes the whole header. Header size, key length and marker text all come
 * from Properties.Settings.Default.
 */
using System.IO;
using System;
using System.Text;
using System.Security.Cryptography;
using System.Diagnostics;

using Priridex.Logging;
using Priridex.Settings;
using Priridex.Properties;

namespace Priridex.FileHandling
{
    public static class OptFileHandler
    {
        /// <summary>
        /// Imports OptPermissions.reg from the application folder through regedit.exe, whose /s
        /// switch suppresses its confirmation prompt, and blocks until regedit exits; the exit code
        /// is not checked.
        /// </summary>
        public static void InstallOptPermissions()
        {
            using (Process p = Process.Start("regedit.exe", "/s \"" + Path.Combine(AppController.ApplicationFolder, "OptPermissions.reg") + "\""))
                p.WaitForExit();
        }

        /// <summary>
        /// filename is appended directly to tmpDir, so tmpDir must end with a path separator. The
        /// extension test ignores case, and a file with any other extension returns true untouched.
        /// </summary>
        public static bool OptCheck(string filename, string tmpDir)
        {
            bool result = true;

            string ext = FileHelperMethods.GetFileExtension(filename);

            if (ext.Equals(".OPT", StringComparison.InvariantCultureIgnoreCase))
            {
                result = TagOptFile(tmpDir + filename);
            }

            // When tagging fails, the temporary copy is deleted, so a caller that gets false must
            // not expect the file to still be there.
            if (result == false)
            {
                LogManager.Log(LoggingLevel.LOG_ERROR, LogMessages.OptTaggingFailureException);

                if (File.Exists(tmpDir + filename))
                {
                    File.Delete(tmpDir + filename);
                }
            }

            return result;
        }

        /// <summary>
        /// Failures inside TagFile show up here only as a false result and a log entry.
        /// </summary>
        public static bool TagOptFile(string optFile)
        {
            LogManager.Log(LoggingLevel.LOG_IMPORTANT, "Tagging '" + optFile + "'");

            bool result = false;

            string encryptionId = SettingsManager.Settings.GetString(ConfigProperties.EncryptionID);
            result = TagFile(optFile, encryptionId);
            if (String.IsNullOrEmpty(encryptionId) || !encryptionId.Equals(SettingsManager.Settings.GetString(ConfigProperties.EncryptionID)))
            {
                SettingsManager.Settings.SetProperty(ConfigProperties.EncryptionID, encryptionId);
                LogManager.Log(LoggingLevel.LOG_IMPORTANT, "File '" + optFile + "' changed ecryption ID to '" + encryptionId + "'");
            }
            return result;
        }

        /// <summary>
        /// Both checks run before any I/O, and either one yields false with its own log message.
        /// The key must have at least EncryptionLength characters, and only the first
        /// EncryptionLength of them are written.
        /// </summary>
        public static bool TagFile(string optFileName, string encryptionKey)
        {
            bool fileOK = CheckFileName(optFileName, "tag");
            if (string.IsNullOrEmpty(encryptionKey) || encryptionKey.Length < Properties.Settings.Default.EncryptionLength)
            {
                LogManager.Log(LoggingLevel.LOG_ERROR, "Media tag too short (is " + (encryptionKey == null ? 0 : encryptionKey.Length) + ", min " + Properties.Settings.Default.EncryptionLength + ")");
                fileOK = false;
            }

            if (fileOK == true)
            {
                try
                {
                    int filled = 0;
                    // The buffer is exactly one header long; a file shorter than the header gives
                    // a short read, and tagging stops.
                    byte[] encryptionData = new byte[Properties.Settings.Default.OptFileHeaderSize];

                    using (FileStream fs = File.Open(optFileName, FileMode.Open, FileAccess.ReadWrite))
                    {
                        filled = fs.Read(encryptionData, 0, Properties.Settings.Default.OptFileHeaderSize);
                        if (filled != Properties.Settings.Default.OptFileHeaderSize)
                        {
                            LogManager.Log(LoggingLevel.LOG_ERROR, "Couldn't read media header in '" + optFileName + "'. (got " + filled + ", min " + Properties.Settings.Default.OptFileHeaderSize + " bytes)");
                            fileOK = false;
                        }

                        if (fileOK == true)
                        {
                            // filled is reused to count the leading 0x00 bytes, stopping at the
                            // header size.
                            filled = 0;
                            while((filled < Properties.Settings.Default.OptFileHeaderSize) && (encryptionData[filled] == 0x00)) filled++;
                            // A blank key slot needs at least EncryptionLength zeros; otherwise
                            // the header counts as already tagged, and the logged position is the
                            // 1-based index of the first nonzero byte.
                            if (filled < Properties.Settings.Default.EncryptionLength)
                            {
                                LogManager.Log(LoggingLevel.LOG_ERROR, "Media file '" + optFileName + "' already tagged (pos " + (filled + 1) + ")");
                                fileOK = false;
                            }
                        }

                        if (fileOK == true)
                        {
                            int index = 0;
                            ASCIIEncoding asen = new ASCIIEncoding();
                            // ASCIIEncoding gives one byte per character, so after the earlier
                            // length check keybytes is at least EncryptionLength long.
                            byte[] keybytes = asen.GetBytes(encryptionKey);

                            while (index < Properties.Settings.Default.EncryptionLength)
                            {
                                encryptionData[index] = keybytes[index];
                                index++;
                            }

                            byte[] randoms = new byte[Properties.Settings.Default.OptFileHeaderSize];
                            using (RandomNumberGenerator rand = RandomNumberGenerator.Create())
                                rand.GetBytes(randoms);

                            // Random bytes fill the rest of the zero run, from EncryptionLength up
                            // to filled, and header bytes after that run stay as read. Example:
                            // with a 32-byte header, a key length of 8 and 20 leading zeros, the
                            // key goes in bytes 0 to 7, random bytes in 8 to 19, and bytes 20 to
                            // 31 are unchanged.
                            while (index < filled)
                            {
                                encryptionData[index] = randoms[index];
                                index++;
                            }

                            byte[] ocontent = asen.GetBytes(Properties.Settings.Default.PriridexMarker);

                            index = 0;
                            // The marker overwrites the start of the random region, right after
                            // the key, which is the offset UnTagFile checks. A marker that runs
                            // past the header end throws, and the catch turns that into false.
                            while (index < Properties.Settings.Default.PriridexMarker.Length)
                            {
                                // Install Marker
                                encryptionData[Properties.Settings.Default.EncryptionLength + index] = ocontent[index];

                                index++;
                            }
                        }

                        if (fileOK == true)
                        {
                            // Rewinds because the read left the position at the end of the header;
                            // writing one header length at offset 0 replaces it in place without
                            // changing the file length.
                            fs.Seek(0, SeekOrigin.Begin);

                            // Write the data back to file
                            fs.Write(encryptionData, 0, Properties.Settings.Default.OptFileHeaderSize);
                        }
                    }
                }
                catch (Exception ioe)
                {
                    // Any exception, such as a locked or inaccessible file, is logged and returns
                    // false instead of propagating.
                    LogManager.Log(LoggingLevel.LOG_ERROR, "Exception tagging media file '" + optFileName + "' : " + ioe.Message);
                    fileOK = false;
                }
            }
            if (fileOK == true)
            {
                LogManager.Log(LoggingLevel.LOG_IMPORTANT, "Tagged media file '" + optFileName + "'");
            }
            return fileOK;
        }

        /// <summary>
        /// Reverses TagFile. The header is rewritten only if the marker sits at offset
        /// EncryptionLength, and it then becomes all zeros, which TagFile's leading-zero test
        /// accepts as untagged when the header is at least EncryptionLength long. An untagged file
        /// is left unchanged and reported as false.
        /// </summary>
        public static bool UnTagFile(string optFileName)
        {
            bool result = CheckFileName(optFileName, "untag");

            if (result == true)
            {
                try
                {
                    int index = 0;
                    byte[] decryptionData = new byte[Properties.Settings.Default.OptFileHeaderSize];

                    using (FileStream filestream = File.Open(optFileName, FileMode.Open, FileAccess.ReadWrite))
                    {
                        // index first holds the number of bytes read, and a short read marks
                        // failure.
                        index = filestream.Read(decryptionData, 0, Properties.Settings.Default.OptFileHeaderSize);
                        if (index != Properties.Settings.Default.OptFileHeaderSize)
                        {
                            LogManager.Log(LoggingLevel.LOG_ERROR, string.Format("Couldn't read media header in '{0}'. (got {1}, min {2} bytes)", optFileName, index, Properties.Settings.Default.OptFileHeaderSize));
                            result = false;
                        }

                        if (result == true)
                        {
                            ASCIIEncoding asen = new ASCIIEncoding();
                            byte[] markerstuff = asen.GetBytes(Properties.Settings.Default.PriridexMarker);

                            index = 0;
                            // Stops at the first byte that differs, so index equals the marker
                            // length only when every marker byte matches.
                            while ((index < Properties.Settings.Default.PriridexMarker.Length) && (decryptionData[Properties.Settings.Default.EncryptionLength + index] == markerstuff[index]))
                            {
                                index++;
                            }

                            if (index == Properties.Settings.Default.PriridexMarker.Length)
                            {
                                // Only a header that carries the marker is cleared: the key, then
                                // the marker and the filler.
                                Array.Clear(decryptionData, 0, Properties.Settings.Default.EncryptionLength);
                                Array.Clear(decryptionData, Properties.Settings.Default.EncryptionLength, Properties.Settings.Default.OptFileHeaderSize - Properties.Settings.Default.EncryptionLength);
                            }
                            else
                            {
                                LogManager.Log(LoggingLevel.LOG_ERROR, string.Format("Media file '{0}' is not tagged", optFileName));
                                result = false;
                            }
                        }

                        if (result == true)
                        {
                            // Only a tagged header is written back.
                            filestream.Seek(0, SeekOrigin.Begin);

                            filestream.Write(decryptionData, 0, Properties.Settings.Default.OptFileHeaderSize);
                        }
                    }
                }
                catch (Exception ioe)
                {
                    LogManager.Log(LoggingLevel.LOG_ERROR, string.Format("Exception untagging media file '{0}' : {1}", optFileName, ioe.Message));
                    result = false;
                }
            }
            if (result == true)
            {
                LogManager.Log(LoggingLevel.LOG_IMPORTANT, string.Format("Untagged media file '{0}'", optFileName));
            }
            return result;
        }

        /// <summary>
        /// Shared by tagging and untagging, with modeText put into the log message. A null or empty
        /// name and a missing file each log their own error and return false.
        /// </summary>
        private static bool CheckFileName(string optFileName, string modeText)
        {
            bool result = true;

            if (string.IsNullOrEmpty(optFileName))
            {
                LogManager.Log(LoggingLevel.LOG_ERROR, string.Format("Cannot {0} media file (unknown)", modeText));
                result = false;
            }
            else if (!File.Exists(optFileName))
            {
                LogManager.Log(LoggingLevel.LOG_ERROR, string.Format("Cannot {0} media file '{1}' (not found)", modeText, optFileName));
                result = false;
            }

            return result;
        }
    }
}
