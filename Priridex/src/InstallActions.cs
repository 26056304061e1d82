/*
 * Performs the machine-level steps for installing, uninstalling and resetting the application, and
 * registers the install with the server. DoInstall creates the media folder, runs the codec
 * installer, widens folder permissions, installs the compatibility database, rewrites two registry
 * commands on 64-bit systems and optionally registers VSFilter. DoUninstall first probes the
 * updater's named mutex and skips all cleanup while an update holds it. Almost every step logs
 * failures instead of throwing, and the public methods return true whatever happened.
 */
using System;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;
using Priridex.FileHandling;
using Priridex.Logging;
using Priridex.Properties;
using Priridex.Settings;
using Priridex.SystemServices;

namespace Priridex
{
    public class InstallActions
    {
        /// <summary>
        /// If MediaLocation holds an absolute path, Path.Combine returns it unchanged and ignores
        /// ApplicationFolder. Failures are only logged; the result is always true.
        /// </summary>
        public bool CreateMediaDirectory()
        {
            try
            {
                var mediaFolder = new DirectoryInfo(Path.Combine(AppController.ApplicationFolder, SettingsManager.Settings.GetString(ConfigProperties.MediaLocation)));

                if (!mediaFolder.Exists)
                    mediaFolder.Create();
            }
            catch (Exception exception)
            {
                LogManager.Log(LoggingLevel.LOG_ERROR, "Exception creating media directory : " + exception.Message);
            }

            return true;
        }

        /// <summary>
        /// Removes the media folder recursively, including subfolders, and always returns true.
        /// </summary>
        public bool DeleteStoredMedia()
        {
            LogManager.Log(LoggingLevel.LOG_ALWAYS, "Deleting all media files");

            try
            {
                var mediaFolder = new DirectoryInfo(Path.Combine(AppController.ApplicationFolder, SettingsManager.Settings.GetString(ConfigProperties.MediaLocation)));

                if (mediaFolder.Exists)
                    mediaFolder.Delete(true);
            }
            catch (Exception exception)
            {
                LogManager.Log(LoggingLevel.LOG_ERROR, "Exception deleting media directory : " + exception.Message);
            }

            return true;
        }

        /// <summary>
        /// Settings are reset even when the server could not be told of the uninstall. DoUninstall
        /// does this only after a successful notice.
        /// </summary>
        public bool DoReset(Comm comms)
        {
            RegisterUnInstall(comms);

            SettingsManager.Settings.ResetToDefault();

            return true;
        }

        /// <summary>
        /// Steps run in a fixed order and none can stop the ones after it; the result is always
        /// true.
        /// </summary>
        public bool DoInstall(bool useVsFilter)
        {
            LogManager.Log(LoggingLevel.LOG_ALWAYS, "Configuring installation for " + OS.HostOSName);

            CreateMediaDirectory();
            InstallCodec();

            var permissions = "everyone:F";     //full control
            var folders = new string[2];

            folders[0] = AppController.ApplicationFolder;
            folders[1] = System.Windows.Forms.Application.StartupPath;

            // cacls flags: /e edits the existing ACL instead of replacing it, /t recurses, /c
            // continues past errors, and /p sets "everyone" to F (full control). For example, the
            // arguments are "<folder>" /e /t /c /p everyone:F.
            if (OS.VistaOrNewer)
            {
                var cmd = "cacls.exe";
                for (int n = 0; n < folders.Length; n++)
                {
                    var args = "\"" + folders[n] + "\" /e /t /c /p " + permissions;
                    FileHelperMethods.ExecuteCommand(cmd, args, LoggingLevel.LOG_ALWAYS);        //grant access to files so that we can handle media files appropriately 
                }
            }
            
            RegisterSDBFile(true);

            // On 64-bit systems, sets the default value of the opt_auto_file play and open command
            // keys to the 32-bit Windows Media Player path. A missing key is skipped. Each key has
            // its own try, so a failure on play still lets open be attempted.
            if (OS.Is64Bit)
            {
                RegistryKey subKey = null;
                string OPTplayCommand;
                try
                {
                    subKey = Registry.ClassesRoot.OpenSubKey("opt_auto_file\\shell\\play\\command", true);
                    if (subKey != null)
                    {
                        OPTplayCommand = (string)subKey.GetValue(null);
                        OPTplayCommand = @"C:\Program Files (x86)\Windows Media Player\wmplayer.exe /Play ""%L""";
                        subKey.SetValue(null, OPTplayCommand);
                        subKey.Close();
                    }
                }
                catch (Exception exception)
                {
                    LogManager.Log(LoggingLevel.LOG_ERROR, "Exception changing OPT play registry entry : " + exception.Message);
                    if (subKey != null)
                        subKey.Close();

                    // Cleared after closing so that, if the next OpenSubKey throws, the finally
                    // below does not close this handle a second time.
                    subKey = null;
                }

                try
                {
                    subKey = Registry.ClassesRoot.OpenSubKey("opt_auto_file\\shell\\open\\command", true);
                    if (subKey != null)
                    {
                        OPTplayCommand = (string) subKey.GetValue(null);
                        OPTplayCommand = @"C:\Program Files (x86)\Windows Media Player\wmplayer.exe /Open ""%L""";
                        subKey.SetValue(null, OPTplayCommand);
                    }
                }
                catch (Exception exception)
                {
                    LogManager.Log(LoggingLevel.LOG_ERROR, "Exception changing OPT open registry entry : " + exception.Message);
                }
                finally
                {
                    if (subKey != null)
                        subKey.Close();
                }
            }
            if (useVsFilter)
                RegisterVsFilter(true);

            return true;
        }

        /// <summary>
        /// Probes the updater mutex. If it opens, or if access to it is denied, an update is
        /// assumed and cleanup is skipped. A WaitHandleCannotBeOpenedException means no mutex
        /// exists, so cleanup runs. Any other exception is logged and also leads to cleanup.
        /// </summary>
        public bool DoUninstall(Comm comms)
        {
            var isUpdating = false;

            // is an EOU update in progress ?
            System.Threading.Mutex mutex = null;
            try
            {
                // if exception then not updating ...
                mutex = System.Threading.Mutex.OpenExisting(Priridex.Properties.Settings.Default.UpdaterAppMutexName);
                // if got here then another updater is already running - should not happen ...
                isUpdating = true;
            }
            catch (System.Threading.WaitHandleCannotBeOpenedException)
            { } // OK - COMException on Win7
            catch (UnauthorizedAccessException)
            {
                //on Win7 it means that a process has the mutex but with different rights to this process - we're updating not installing
                isUpdating = true;
            }
            catch (Exception e)
            {
                LogManager.Log(LoggingLevel.LOG_ALWAYS, "Mutex exception : " + e.Message);
            }

            if (mutex != null)
            {
                // The handle was opened only to test that the mutex exists, so it is closed
                // straight away.
                mutex.Close();
            }

            if (isUpdating)
            {
                LogManager.Log(LoggingLevel.LOG_ALWAYS, "Cleaning not required");
            }
            else
            {
                LogManager.Log(LoggingLevel.LOG_ALWAYS, "Cleaning installation for " + OS.HostOSName);
                RegisterVsFilter(false);
                RegisterSDBFile(false);
                DeleteStoredMedia();

                // Settings are reset only if the server was told, or if no uninstall URI is
                // configured.
                if (RegisterUnInstall(comms))
                {
                    SettingsManager.Settings.ResetToDefault();
                }
            }
            return true;
        }

        /// <summary>
        /// Requests the install document up to three times, with a one-minute timeout each. For
        /// example, three generic failures go 3→2 (sleep 2 s), 2→1 (sleep 2 s), 1→0 (no sleep). A
        /// DNS error or a site-not-found result stops after one try.
        /// </summary>
        public Program.LoginSetting RegisterInstall(Comm comms)
        {
            var maxAttempts = 3;

            var url = SettingsManager.Settings.GetString(ConfigProperties.evveLorContentDomain);
            url = url + SettingsManager.Settings.GetString(ConfigProperties.InstallURI);


            var commResult = Comm.CommResult.UNKNOWN;
            string docContent = string.Empty;
            do
            {
                docContent = string.Empty;
                commResult = comms.GetXmlDoc(url, TimeSpan.FromMinutes(1), ref docContent);
                switch (commResult)
                {
                    case Comm.CommResult.SUCCESS: maxAttempts = 0; break;
                    case Comm.CommResult.DNS_ERROR:
                    case Comm.CommResult.SITE_NOT_FOUND: maxAttempts = 0; break;    //permanent failures - no point in retrying next time
                    default:
                        {
                            maxAttempts--;
                            if (maxAttempts > 0)
                                System.Threading.Thread.Sleep(TimeSpan.FromSeconds(2));
                            break;
                        }
                }
            } while (maxAttempts > 0);
            // Stays LOGIN_UNKNOWN when no successful reply arrives.
            var login = Program.LoginSetting.LOGIN_UNKNOWN;
            var report = "CMS did not reply to activation code validation request";
            if (commResult == Comm.CommResult.SUCCESS)
            {
                // Emptied before and after reading, so the shared list is empty when this branch
                // finishes.
                ActionList.myList.Clear();

                if (!XMLReaderManager.Instance.ReadActionList(docContent, ref login))
                {
                    report = "Invalid CMS response to activation code validation request";
                }
                else
                {
                    switch (login)
                    {
                        case Program.LoginSetting.LOGIN_EXPIRED:
                            report = "New activation code has expired"; break;
                        case Program.LoginSetting.LOGIN_INVALID:
                            report = "New activation code is invalid"; break;
                        // Any other login value, including LOGIN_UNKNOWN, counts as valid once the
                        // response has been read successfully.
                        default:
                            {
                                login = Program.LoginSetting.LOGIN_VALID; 
                                report = "New activation code is valid"; 
                                break;
                            }
                    }
                }

                ActionList.myList.Clear();
            }
            // Every path sets a non-empty report, so the result is always logged.
            if (!string.IsNullOrEmpty(report))
                 LogManager.Log(LoggingLevel.LOG_ALWAYS, report);
            return login;
        }

        /// <summary>
        /// True without contacting the server when no uninstall URI is set. Otherwise it sends up
        /// to five times with six seconds between sends: five failures give five sends and four
        /// sleeps, 24 s in all. It returns whether the last send succeeded.
        /// </summary>
        private bool RegisterUnInstall(Comm comms)
        {
            var isOk = true;

            var url = SettingsManager.Settings.GetString(ConfigProperties.UnInstallURI);

            if (!string.IsNullOrEmpty(url))
            {
                LogManager.Log(LoggingLevel.LOG_ALWAYS, "Informing CMS of uninstall");

                url = SettingsManager.Settings.GetString(ConfigProperties.evveLorContentDomain) + url;
                Comm.CommResult commResult;
                int attempts = 5;
                do
                {
                    attempts--;
                    commResult = Comm.SendEmptyMessage(url, 0);
                    switch (commResult)
                    {
                        case Comm.CommResult.SUCCESS: attempts = 0; break;
                        default:
                            {
                                if (attempts > 0)
                                    System.Threading.Thread.Sleep(TimeSpan.FromSeconds(6));
                                break;
                            }
                    }
                } while (attempts > 0);
                
                isOk = (commResult == Comm.CommResult.SUCCESS);
            }

            return isOk; 
        }

        /// <summary>
        /// Only on Vista or newer, and always returns true. /s keeps regsvr32 silent and /u
        /// unregisters. Installing runs the command four times and uninstalling once, each run
        /// followed by a one-second sleep, and the exit results are not checked. For example,
        /// uninstalling on 64-bit runs regsvr32 /s /u C:\Windows\SysWoW64\VSFilter.dll.
        /// </summary>
        public bool RegisterVsFilter(bool install)
        {
            if (OS.VistaOrNewer)
            {
                var numAttempts = 1;
                var retryInterval = TimeSpan.FromSeconds(1);
                var args = " C:\\Windows\\System32\\VSFilter.dll";
                // on 64 bit use the 32 bit filter location
                if (OS.Is64Bit)
                {
                    args = " C:\\Windows\\SysWoW64\\VSFilter.dll";
                }

                if (install)
                {
                    numAttempts = 4;
                }
                else
                {
                    args = " /u"+args;
                }
                args = "/s" + args;

                for (int nAttempts = 0; nAttempts < numAttempts; nAttempts++)
                {
                    FileHelperMethods.ExecuteCommand("regsvr32", args, LoggingLevel.LOG_ALWAYS);
                    System.Threading.Thread.Sleep(retryInterval);
                }
            }

            return true;
        }

        /// <summary>
        /// Only on Vista or newer. It runs sdbinst quietly (-q), adding -u to uninstall, on
        /// evveLorUAC64.sdb or evveLorUAC32.sdb in ApplicationFolder to match the OS bitness. The
        /// command's outcome does not affect the result, which is always true.
        /// </summary>
        private bool RegisterSDBFile(bool isInstall)
        {
            if (OS.VistaOrNewer)
            {
                var action = "-q";

                if (!isInstall)
                    action = "-q -u";

                var sdbName = "evveLorUAC";

                if (OS.Is64Bit)
                    sdbName += "64";
                else
                    sdbName += "32";

                FileHelperMethods.ExecuteCommand("sdbinst", action + " \"" + Path.Combine(AppController.ApplicationFolder, sdbName + ".sdb") + "\"", LoggingLevel.LOG_ALWAYS);
            }

            return true;
        }

        /// <summary>
        /// Starts the installer in the Codec subfolder with unattended arguments and blocks until
        /// it exits. A missing file or a start failure is logged only and does not stop DoInstall.
        /// </summary>
        private void InstallCodec()
        {
            var codecName = Path.Combine(AppController.ApplicationFolder, "Codec\\Xvid.exe");

            LogManager.Log(LoggingLevel.LOG_ALWAYS, "Installing XVid Codec : " + codecName + " --mode unattended --unattendedmodeui minimal --decode_divx false --decode_3ivx false --decode_other false");
            var startInfo = new ProcessStartInfo
            {
                FileName = codecName,
                Arguments = "--mode unattended --unattendedmodeui minimal --decode_divx false --decode_3ivx false --decode_other false",
                UseShellExecute = true,
                WorkingDirectory = Path.GetDirectoryName(codecName),
                WindowStyle = ProcessWindowStyle.Normal
            };

            try
            {
                var myProcess = Process.Start(startInfo);
                myProcess.WaitForExit();
                myProcess.Close();
            }
            catch (Exception exception)
            {
                LogManager.Log(LoggingLevel.LOG_ALWAYS, "Codec installation exception : " + exception.Message);
            }
        }
    }
}
