/*
 * Runs a single-instance Windows Forms signage client. Main first handles command-line maintenance
 * switches, then checks the license and activation. After that it keeps a browser form on its own
 * STA thread while the main thread polls a CMS for action lists. ServerRun repeatedly downloads
 * and runs the action list, picks the next wait from the result, and restarts the browser thread
 * when it aborts or when its configured lifetime and hour window are reached. A separate update
 * scheduler thread launches a copied updater at a configured time and exits the process; a later
 * start with /UPDATED clears the copy's folder. Static fields hold the browser form, its thread
 * and the process mutex, and the main, browser and update threads all read them.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Windows.Forms;
using System.Threading;
using Priridex.Settings;
using Priridex.Logging;
using Priridex.UI;
using Priridex.Controller;
using Priridex.SystemServices;
using Priridex.FileHandling;
using Priridex.MediaCaching;
using Priridex.Properties;
using ThreadState = System.Threading.ThreadState;

namespace Priridex
{
    /// <summary>
    /// Holds static entry-point state plus one instance, created in Main, whose ServerRun,
    /// UpdateScheduler and updateThreadAbort connect the main loop to the update thread.
    /// </summary>
    public class Program
    {
        #region Private Methods
        #region Init Methods
        /// <summary>
        /// Browser form created on the browser thread by BrowserRun and read from the main thread;
        /// it is null before the form exists and again after its message loop ends.
        /// </summary>
        private static Browser myBrowser = null;
        /// <summary>
        /// Current browser thread; StartBrowser replaces it, StopBrowser sets it to null on
        /// success, a failed start also nulls it, and null makes GetBrowserStatus report NONE.
        /// </summary>
        private static Thread browserThread = null;
        /// <summary>
        /// One Comm instance shared by ServerRun downloads, uninstall, reset and install
        /// registration.
        /// </summary>
        private static Comm comms = new Comm();
        private static InstallActions installActions = new InstallActions();
        #endregion
        #region Utility Methods
        /// <summary>
        /// Main shows dialogs such as NotLicensedDialogue and LoginDetails on this thread, and
        /// Windows Forms needs a single-threaded apartment for that.
        /// </summary>
        [STAThread]
        private static void Main(string[] args)
        {
            AppController.RunningAppType = AppType.evveLor;

            // A second instance logs and exits directly rather than through ExitApplication,
            // because it does not own the mutex and has nothing to release.
            if (AppIsAlreadyRunning())
            {
                LogManager.Log(LoggingLevel.LOG_ALWAYS, LogMessages.AppAlreadyRunningException);
                MessageBox.Show("You are not allowed to run more than one\r\ninstance of this program at the same time.\r\nPlease wait at least 30 seconds and try again", "i-Vue Content Driven Digital Signage", MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1);
                Environment.Exit(0);
            }

            // Writes an empty entry so each run is separated from the previous one in the log.
            LogManager.Log(LoggingLevel.LOG_ALWAYS, String.Empty);
            LogManager.Log(LoggingLevel.LOG_ALWAYS, "EvveLor v" + Application.ProductVersion + " start");
            //start with exe commands

            string cmd = string.Empty;


            // Only args[0] is upper-cased, so the switch is matched case-insensitively while later
            // arguments such as paths and tag names keep their case.
            if (args.Length > 0)
            {
                cmd = args[0].ToUpper();
            }

            // /INSTALL writes default settings, this machine's UID and the app type before
            // installing. With no further argument, or exactly /VSFILTER, it installs and exits;
            // any other extra arguments install nothing and continue into normal startup.
            if (cmd.Equals("/INSTALL"))
            {
                SettingsManager.Settings.CreateDefault();
                SettingsManager.Settings.SetProperty(ConfigProperties.MacUID, MachineUID.GetMachineUID());
                SettingsManager.Settings.SetProperty(ConfigProperties.AppType, "evveLor");

                if (args.Length == 1)
                {
                    installActions.DoInstall(false);
                    ExitApplication();
                }
                else if (args.Length == 2 && args[1].Equals("/VSFILTER", StringComparison.InvariantCultureIgnoreCase))
                {
                    installActions.DoInstall(true);
                    ExitApplication();
                }
            }
            else if (cmd.Equals("/CLEAN") && args.Length == 1)
            {
                installActions.DoUninstall(comms);
                ExitApplication();
            }
            else if (cmd.Equals("/RESET") && args.Length == 1)
            {
                // No is the default button; whether or not the reset runs, execution continues
                // into normal startup.
                DialogResult result = MessageBox.Show("Are you sure you want to reset the i-Vue installation configuration?\r\n\r\nIf you do, you must re-enter your activation code before media can be displayed.", "i-Vue Content Driven Digital Signage", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2);
                if (result == DialogResult.Yes)
                {
                    installActions.DoReset(comms);
                }
            }
            else if (cmd.Equals("/DEBUG"))
            {
                // /DEBUG only lowers the logging threshold and then starts normally.
                LogManager.MinimumLoggingLevel = LoggingLevel.LOG_DEBUG;
            }
            else if (cmd.Equals("/TAG"))
            {
                // Expected forms are /TAG + path name to tag and /TAG - path to untag; with fewer
                // than three arguments filePath stays empty and nothing is done.
                string tagParam = string.Empty, filePath = string.Empty, tagName = string.Empty;
                
                if (args.Length > 2)
                {
                    tagParam = args[1];
                    filePath = args[2];
                    if (args.Length > 3)
                    {
                        tagName = args[3];
                    }
                }
                if (!string.IsNullOrEmpty(filePath))
                {
                    // A '+' without a tag name neither tags nor exits, and an unrecognised sign
                    // does the same, so startup continues in both cases.
                    if (tagParam.Equals("+"))
                    {
                        if (!string.IsNullOrEmpty(tagName))
                        {
                            if (OptFileHandler.TagFile(filePath, tagName))
                            {
                                LogManager.Log(LoggingLevel.LOG_ALWAYS, "Tagged media file '" + filePath + "'");
                            }
                            // Exits whether or not tagging succeeded; only success is logged.
                            ExitApplication();
                        }
                    }
                    else if (tagParam.Equals("-"))
                    {
                        if (OptFileHandler.UnTagFile(filePath))
                        {
                            LogManager.Log(LoggingLevel.LOG_ALWAYS, "Untagged media file '" + filePath + "'");
                        }
                        ExitApplication();
                    }
                }
            }
            else if (cmd.Equals("/COMMAND") && args.Length > 1)
            {
                // /COMMAND app [params] runs one external command and then exits; only the third
                // argument is passed on, as a single parameter string.
                string commandAppName = args[1];
                string commandAppParams = string.Empty;
                if (args.Length > 2)
                {
                    commandAppParams = args[2];
                }
                FileHelperMethods.ExecuteCommand(commandAppName, commandAppParams, LoggingLevel.LOG_ALWAYS);
                ExitApplication();
            }
            else
            {
                // Splits switches of the form /UPDATED=code. For example /UPDATED=3 gives tokens
                // /UPDATED and 3 and logs the failure message with 3, while /UPDATED alone or
                // /UPDATED=0 logs success.
                string[] tokens = cmd.Split(new Char[] { '=' });

                if (tokens[0].Equals("/UPDATED", StringComparison.InvariantCultureIgnoreCase))
                {
                    string errMessage = "Update Succeeded";
                    if (tokens.Length > 1)
                    {
                        int returnCode = Convert.ToInt32(tokens[1]);
                        if (returnCode > 0)
                        {
                            errMessage = String.Format(LogMessages.UpdateFailedException, returnCode);
                        }
                    }
                    LogManager.Log(LoggingLevel.LOG_ALWAYS, errMessage);
                    // Migrates registry settings into the current store and clears the pending
                    // update fields, so UpdateScheduler does not launch the same update again; the
                    // stored version becomes the running one.
                    SettingsManager.MigrateSettings(new RegistryStore(), SettingsManager.Settings);
                    SettingsManager.Settings.SetProperty(ConfigProperties.UpdateExecutable, string.Empty);
                    SettingsManager.Settings.SetProperty(ConfigProperties.UpdateTime, string.Empty);
                    SettingsManager.Settings.SetProperty(ConfigProperties.ApplicationVersion, Application.ProductVersion);

                    // Ensure the evveLorUpdater app has completely ended before restarting i-Vue

                    try
                    {
                        // Waits up to one minute for each evveLorUpdater process before deleting
                        // updateTmp, the folder UpdateScheduler copies the updater into; any
                        // failure here is only logged and startup continues.
                        Process[] prcCollection = Process.GetProcessesByName("evveLorUpdater");
                        foreach (Process p in prcCollection)
                        {
                            p.WaitForExit((int)new TimeSpan(0, 1, 0).TotalMilliseconds);
                        }
                        if (Directory.Exists(Path.Combine(AppController.ApplicationFolder, "updateTmp")))
                        {
                            Directory.Delete(Path.Combine(AppController.ApplicationFolder, "updateTmp"), true);
                        }
                    }
                    catch (Exception e)
                    {
                        LogManager.Log(LoggingLevel.LOG_ERROR, "Exception waiting for updater to exit : " + e.Message);
                    }
                }
            }

            // Both calls must come before the first window is created, which here is the license
            // dialog or the browser form.
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // An invalid stored machine UID shows the dialog modally and then exits, so nothing
            // below runs without it.
            if (!MachineUID.IsValidUID(SettingsManager.Settings.GetString(ConfigProperties.MacUID)))
            {
                NotLicensedDialogue notLicensed = new NotLicensedDialogue();
                notLicensed.ShowDialog();
                ExitApplication();
            }

            // When the subtitle renderer is promoted, a reboot is scheduled 10 seconds out with a
            // message, and startup carries on until Windows restarts.
            if (SamiFileHandler.PromoteSamiRenderer())
            {
                LogManager.Log(LoggingLevel.LOG_ALWAYS, "EvveLor v" + Application.ProductVersion + " Subtitle renderer promoted. Restarting.");

                Process.Start("shutdown", "/r /t 10 /c \"Applying subtitle fix and restarting\" ");
            }

            // The single instance that owns ServerRun, UpdateScheduler and the login and abort
            // fields.
            Program myProg = new Program();

            // Outstanding media cache actions run only when ShutdownServices reports a system
            // shutdown since its last check; the number of changed files is logged only when it is
            // above zero.
            if (ShutdownServices.HasSystemShutdownSinceLastCheck())
            {
                // Having successfully connected to CMS and shutdown since last OPT file change, run outstanding handlers

                int changedFiles = MediaCacheManager.ProcessOutstandingActions();
                if (changedFiles > 0)
                {
                    LogManager.Log(LoggingLevel.LOG_ALWAYS, "Files were successfully updated on application launch : " + changedFiles);
                }
            }

            Comm.SendXmlDoc();      // Send any doc that's been queued after a known comms failure
            installActions.CreateMediaDirectory();
            OptFileHandler.InstallOptPermissions();

            // Starts the browser thread without loading media, because the activation settings
            // that form the template URL may not exist yet.
            myProg.StartBrowser(false);

            // Without a valid activation code the server loop and update scheduler are skipped and
            // the process exits.
            if (GetValidActivationCode())
            {
                // The scheduler runs on its own thread against this same instance, so it sees
                // updateThreadAbort when Main sets it below.
                updateSchedulerThread = new Thread(myProg.UpdateScheduler);
                updateSchedulerThread.Start();

                // Blocks the main thread until the browser thread is no longer RUNNING.
                myProg.ServerRun();

                myProg.updateThreadAbort = true;       // Dispose of update scheduler
                // One second matches the scheduler's one-second polling interval, giving it a
                // chance to see the flag and log its exit before ExitApplication ends the process.
                Thread.Sleep(TimeSpan.FromSeconds(1));
            }
            ExitApplication();
        }
        #endregion
        #region Instance Methods
        /// <summary>
        /// Main loop on the main thread. While the browser shows a navigation error it first
        /// retries showing media up to 20 times, 30 seconds apart (about 10 minutes). Each inner
        /// pass then downloads the action list, runs it if the login is valid, picks a wait from
        /// the result and sleeps in 2-second steps, restarting the browser when needed. It returns
        /// once the browser thread is no longer RUNNING.
        /// </summary>
        private void ServerRun()
        {
            TimeSpan testInterval = TimeSpan.FromSeconds(30);
            int testCount = 20;

            //Wait for browser to be ready then display some media
            do
            {
                // The do-while runs at least once, so media is requested even when no error page
                // is showing.
                StartBrowser(true);
                Thread.Sleep(testInterval);
                testCount--;
            } while (Browser404Visible() && testCount > 0 && GetBrowserStatus() == BrowserState.RUNNING);

            while (GetBrowserStatus() == BrowserState.RUNNING)
            {
                LogManager.Log(LoggingLevel.LOG_DEBUG, "Top of serverRun outer execution loop");

                do
                {
                    LogManager.Log(LoggingLevel.LOG_DEBUG, "Top of serverRun inner execution loop");

                    // Each pass starts as success, and any failure below overwrites it.
                    int resultType = (int)ResultValue.RESULT_SUCCESS;
                    if (Browser404Visible())
                    {
                        // StartBrowser(true) starts a new thread if needed and otherwise only
                        // reloads the media URL in the existing form.
                        StartBrowser(true);
                    }
                    try
                    {
                        // The action list URL is the content domain followed by the download URI;
                        // CmsAccessTimeout is read as seconds.
                        string strURL = SettingsManager.Settings.GetString(ConfigProperties.evveLorContentDomain);
                        strURL += SettingsManager.Settings.GetString(ConfigProperties.XMLDownloadURI);

                        TimeSpan timeout = TimeSpan.FromSeconds(SettingsManager.Settings.GetInt(ConfigProperties.CmsAccessTimeout));
                        string innerText = String.Empty;
                        Comm.CommResult gotDoc = comms.GetXmlDoc(strURL, timeout, ref innerText);
                        switch (gotDoc)
                        {
                            // Any result other than SUCCESS counts as a failed download.
                            default:
                                resultType = (int)ResultValue.RESULT_GET_LIST_ERROR;
                                break;
                            case Comm.CommResult.SUCCESS:
                                // The shared action list is cleared before parsing so actions from
                                // the previous pass are not run again; ReadActionList updates the
                                // login field by reference.
                                ActionList.myList.Clear();
                                if (!XMLReaderManager.Instance.ReadActionList(innerText, ref login))
                                {
                                    resultType = (int)ResultValue.RESULT_PROCESS_LIST_ERROR;
                                }
                                else
                                {
                                    // Actions run only on a valid login; expired and invalid
                                    // logins are handled after the try block.
                                    if (login == LoginSetting.LOGIN_VALID)
                                    {
                                        if (!ActionList.myList.Run())
                                        {
                                            resultType = (int)ResultValue.RESULT_PROCESS_LIST_ERROR;
                                        }
                                    }
                                }
                                break;
                        }
                    }
                    catch (Exception)
                    {
                        // Any exception during fetch, parse or run is treated as a processing
                        // error and so waits the error period.
                        resultType = (int)ResultValue.RESULT_PROCESS_LIST_ERROR;
                    }
                    // login keeps its value across passes and starts as LOGIN_VALID, the enum
                    // default, until the first parse sets it. Expired and invalid logins both
                    // clear TemplateURI, so the next ShowMedia gets only the display domain.
                    if (login == LoginSetting.LOGIN_EXPIRED)
                    {
                        LogManager.Log(LoggingLevel.LOG_ERROR, "Account login expired - Disabling media playback");
                        SettingsManager.Settings.SetProperty(ConfigProperties.TemplateURI, string.Empty);
                        resultType = (int)ResultValue.RESULT_ACCOUNT_EXPIRED;
                    }
                    else if (login == LoginSetting.LOGIN_INVALID)
                    {
                        LogManager.Log(LoggingLevel.LOG_ERROR, "Account login invalid - Disabling media playback");
                        SettingsManager.Settings.SetProperty(ConfigProperties.TemplateURI, string.Empty);
                        // This break leaves the inner do-while and skips the wait below; the
                        // invalid-login wait after the loop takes its place.
                        break;
                    }
                    if (GetBrowserStatus() == BrowserState.RUNNING)
                    {
                        // Both start at zero; a result with no matching case leaves newTimeout at
                        // zero when it is passed with the minimum to CalculateCMSAccessWait.
                        TimeSpan minimumTimeout = default(TimeSpan);
                        TimeSpan newTimeout = default(TimeSpan);
                        try
                        {
                            minimumTimeout = TimeSpan.FromMinutes(SettingsManager.Settings.GetInt(ConfigProperties.MinRequestPeriod));
                            switch (resultType)
                            {
                                case (int)ResultValue.RESULT_SUCCESS:          // Completed successfully
                                    Random rand = new Random();
                                    // Success waits ActionRequestPeriod plus a random 0 to
                                    // ActionRequestDither-1 minutes; for example, 15 and 5 give 15
                                    // to 19 minutes, and a dither of 0 adds nothing.
                                    TimeSpan randRangeTime = TimeSpan.FromMinutes(rand.Next(SettingsManager.Settings.GetInt(ConfigProperties.ActionRequestDither)));
                                    newTimeout = randRangeTime + TimeSpan.FromMinutes(SettingsManager.Settings.GetInt(ConfigProperties.ActionRequestPeriod));

                                    LogManager.Log(LoggingLevel.LOG_INFO, "Completed action list");
                                    // A pending restart request is acted on only after a fully
                                    // successful pass.
                                    if (ShutdownServices.RestartRequired)
                                    {
                                        ShutdownServices.RestartPC();
                                    }

                                    break;
                                case (int)ResultValue.RESULT_GET_LIST_ERROR:         // Error getting doc from CMS
                                    newTimeout = TimeSpan.FromMinutes(SettingsManager.Settings.GetInt(ConfigProperties.ErrorRequestPeriod));
                                    break;
                                case (int)ResultValue.RESULT_PROCESS_LIST_ERROR:         // Error processing actions from doc
                                    newTimeout = TimeSpan.FromMinutes(SettingsManager.Settings.GetInt(ConfigProperties.ErrorRequestPeriod));
                                    LogManager.Log(LoggingLevel.LOG_ERROR, "Error when executing action list");
                                    break;
                                case (int)ResultValue.RESULT_ACCOUNT_EXPIRED:         // Your account has expired
                                    newTimeout = TimeSpan.FromMinutes(SettingsManager.Settings.GetInt(ConfigProperties.ErrorRequestPeriod));
                                    LogManager.Log(LoggingLevel.LOG_ERROR, "Account expired");
                                    break;
                                default:
                                    LogManager.Log(LoggingLevel.LOG_ERROR, "Unknown action result " + resultType);
                                    break;
                            }
                        }
                        catch (Exception e)
                        {
                            // If a setting read or Random.Next throws, the minimum becomes 5
                            // minutes and newTimeout keeps whatever was assigned before the
                            // exception.
                            minimumTimeout = TimeSpan.FromMinutes(5);
                            LogManager.Log(LoggingLevel.LOG_ERROR, "Exception getting minimum time : " + e.Message);
                        }

                        newTimeout = CMSManager.CalculateCMSAccessWait(newTimeout, minimumTimeout);
                        
                        LogManager.Log(LoggingLevel.LOG_INFO, "Waiting " + newTimeout.TotalMinutes + " minutes before accessing CMS again");
                        // The wait is an absolute deadline, so time spent restarting the browser
                        // counts toward it.
                        DateTime cmsTimeout = DateTime.Now.Add(newTimeout);

                        BrowserState state = GetBrowserStatus();
                        // Polling continues through ABORTING and ABORTED so a dead browser is
                        // restarted within about 2 seconds. If a restart leaves the thread in any
                        // other state, this loop ends, both outer loops fail their RUNNING check,
                        // and ServerRun returns.
                        while (DateTime.Now.CompareTo(cmsTimeout) < 0 && (state == BrowserState.RUNNING || state == BrowserState.ABORTING || state == BrowserState.ABORTED))
                        {
                            TimeSpan sleepTime = TimeSpan.FromSeconds(2);
                            newTimeout -= sleepTime;
                            Thread.Sleep(sleepTime);
                            // Also restarts a healthy browser once TimeToRestartBrowser reports
                            // that its lifetime and hour window have been reached.
                            if (state == BrowserState.ABORTING || state == BrowserState.ABORTED || TimeToRestartBrowser())
                            {
                                RestartBrowser();
                            }
                            state = GetBrowserStatus();
                        }
                    }
                } while (GetBrowserStatus() == BrowserState.RUNNING && login != LoginSetting.LOGIN_INVALID);
                LogManager.Log(LoggingLevel.LOG_DEBUG, "Exited serverRun inner execution loop");

                // After an invalid login, waits the error period with a 5-minute minimum passed
                // in, then restarts the browser. The outer loop then repeats, and its inner
                // do-while fetches the list again at least once.
                if (GetBrowserStatus() == BrowserState.RUNNING && login == LoginSetting.LOGIN_INVALID)
                {
                    // Sleep for a bit then try again to CMS
                    TimeSpan newTimeout = TimeSpan.FromMinutes(SettingsManager.Settings.GetInt(ConfigProperties.ErrorRequestPeriod));
                    newTimeout = CMSManager.CalculateCMSAccessWait(newTimeout, TimeSpan.FromMinutes(5));
                    LogManager.Log(LoggingLevel.LOG_INFO, "Waiting " + newTimeout.TotalMinutes + " minutes after invalid login");
                    DateTime invalidTimeout = DateTime.Now.Add(newTimeout);
                    while (DateTime.Now.CompareTo(invalidTimeout) < 0 && GetBrowserStatus() == BrowserState.RUNNING)
                    {
                        Thread.Sleep(TimeSpan.FromSeconds(2));
                    }
                    if (GetBrowserStatus() == BrowserState.RUNNING)
                    {
                        RestartBrowser();
                    }
                }
            }
        }
        /// <summary>
        /// If the current thread is not RUNNING, starts a new STA browser thread, waits up to 15
        /// checks a third of a second apart (5 seconds) for it to become alive, and records the
        /// start time used by TimeToRestartBrowser. With showMedia it then waits up to 30 seconds
        /// for the form to exist and navigates it to the display domain plus TemplateURI. Returns
        /// false only when a needed thread could not be started; media failures are logged and
        /// leave true.
        /// </summary>
        private bool StartBrowser(bool showMedia)
        {
            bool success = true;

            BrowserState bstate = GetBrowserStatus();
            if (bstate != BrowserState.RUNNING)
            {
                success = false;

                try
                {
                    browserThread = new Thread(BrowserRun);
                    // The browser thread hosts Windows Forms, so it needs a single-threaded
                    // apartment, which must be set before Start.
                    browserThread.SetApartmentState(ApartmentState.STA);
                    browserThread.Start();

                    int retries = 15;
                    while (!browserThread.IsAlive && retries > 0)
                    {
                        retries--;
                        Thread.Sleep(TimeSpan.FromSeconds(1d / 3));
                    }
                    success = browserThread.IsAlive;

                    if (!success)
                    {
                        LogManager.Log(LoggingLevel.LOG_ERROR, "Unable to start browser thread");
                    }
                    else
                    {
                        LogManager.Log(LoggingLevel.LOG_INFO, "Started browser thread");
                        browserThreadStartTime = DateTime.Now;
                    }
                }
                catch (Exception e)
                {
                    LogManager.Log(LoggingLevel.LOG_ERROR, "Exception starting browser thread : " + e.Message);
                    // Clearing the reference makes GetBrowserStatus report NONE, so the next call
                    // tries to start a thread again.
                    browserThread = null;
                }
            }
            
            if (success)
            {
                if (showMedia)
                {
                    try
                    {
                        if (!browserThread.IsAlive)
                        {
                            LogManager.Log(LoggingLevel.LOG_DEBUG, "Show Media - Browser thread not alive");
                        }
                        else // Browser thread is up
                        {
                            // BrowserRun assigns myBrowser on the other thread, so a freshly
                            // started thread may not have created the form yet.
                            if (myBrowser == null)
                            {
                                LogManager.Log(LoggingLevel.LOG_DEBUG, "Show Media - Waiting for browser to be instanciated");
                                // 30 seconds split into 3 slices per second gives 90 sleeps of a
                                // third of a second.
                                int count = 30;
                                int slice = 3;
                                count *= slice;
                                do
                                {
                                    count--;
                                    Thread.Sleep(TimeSpan.FromSeconds(1d / slice));
                                } while (myBrowser == null && count > 0);
                            }

                            if (myBrowser == null)
                            {
                                LogManager.Log(LoggingLevel.LOG_INFO, "Show Media - Browser object not ready to use");
                            }
                            else
                            {
                                //show our content when our window is created
                                string strURL = SettingsManager.Settings.GetString(ConfigProperties.evveLorDisplayDomain);
                                strURL += SettingsManager.Settings.GetString(ConfigProperties.TemplateURI);
                                myBrowser.ShowMedia(strURL);
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        LogManager.Log(LoggingLevel.LOG_ERROR, "Exception showing CMS URI in browser : " + e.Message);
                    }
                }
            }
            return success;
        }
        /// <summary>
        /// Stops the browser thread and waits up to one minute, in 5-second checks, for it to end.
        /// NONE, NEW and STOPPED need no wait, ABORTING and ABORTED are only waited on, and RUNNING
        /// is aborted first. Other states such as BLOCKED or SUSPENDED are logged and count as
        /// success without waiting. On success browserThread is set to null so the next
        /// StartBrowser creates a fresh thread.
        /// </summary>
        private bool StopBrowser()
        {
            bool success = true;

            bool sayStopped = false;

            //quit our application
            BrowserState bstate = GetBrowserStatus();
            switch (bstate)
            {
                case BrowserState.NONE:
                case BrowserState.NEW:
                case BrowserState.STOPPED:
                    success = true;
                    break;
                case BrowserState.ABORTED:
                    sayStopped = true;
                    break;
                case BrowserState.ABORTING:
                    LogManager.Log(LoggingLevel.LOG_ALWAYS, "Waiting for browser thread to stop");
                    sayStopped = true;
                    break;
                case BrowserState.RUNNING:
                    LogManager.Log(LoggingLevel.LOG_INFO, "Stopping browser thread");
                    try
                    {
                        // Abort raises ThreadAbortException inside BrowserRun, which logs it at
                        // info level because the state is then ABORTING.
                        browserThread.Abort();
                        success = true;
                    }
                    catch (Exception e)
                    {
                        LogManager.Log(LoggingLevel.LOG_ERROR, "Exception stopping browser thread : " + e.Message);
                        success = false;
                    }
                    // Only a successful abort leads to the wait; a failed abort returns false and
                    // keeps the thread reference.
                    sayStopped = success;
                    break;
                default:
                    LogManager.Log(LoggingLevel.LOG_ERROR, "Unhandled thread status " + bstate + " in StopBrowser");
                    break;
            }
            if (sayStopped)
            {
                try
                {
                    TimeSpan maximumWait = TimeSpan.FromMinutes(1);
                    TimeSpan counter = default(TimeSpan);
                    while (browserThread.IsAlive && counter.CompareTo(maximumWait) < 0)
                    {
                        Thread.Sleep(TimeSpan.FromSeconds(5));
                        counter = counter.Add(TimeSpan.FromSeconds(5));
                    }
                    success = !browserThread.IsAlive;
                    if (!success)
                    {
                        LogManager.Log(LoggingLevel.LOG_ERROR, "Browser thread did not stop in time");
                    }
                }
                catch (Exception e)
                {
                    LogManager.Log(LoggingLevel.LOG_ERROR, "Exception waiting for browser thread to stop : " + e.Message);
                    success = false;
                }
                if (success)
                {
                    LogManager.Log(LoggingLevel.LOG_INFO, "Stopped browser thread");
                }
            }

            if (success)
            {
                browserThread = null;
            }
            return success;
        }
        /// <summary>
        /// Starts the thread again with media after a one-second pause, but only if stopping
        /// succeeded; any failure is only logged, and callers see the resulting state on their next
        /// status check.
        /// </summary>
        private void RestartBrowser()
        {
            bool success = StopBrowser();
            if (success)
            {
                Thread.Sleep(TimeSpan.FromSeconds(1));
                success = StartBrowser(true);
            }
            if (!success)
            {
                LogManager.Log(LoggingLevel.LOG_ERROR, "Unable to restart browser");
            }
            else
            {
                LogManager.Log(LoggingLevel.LOG_ALWAYS, "Browser restarted");
            }
        }
        /// <summary>
        /// True when BrowserMaxHours is above zero, that many hours have passed since the browser
        /// thread started, and the current hour lies in the BrowserRestartFrom to BrowserRestartTo
        /// window with both ends included. A negative From allows any hour. From 2 to 4 allows
        /// hours 2, 3 and 4; From 22 to 4 wraps past midnight and allows 22, 23 and 0 through 4.
        /// </summary>
        private bool TimeToRestartBrowser()
        {
            bool result = false;

            int hoursToRestart = SettingsManager.Settings.GetInt(ConfigProperties.BrowserMaxHours);
            // Zero or a negative value turns off the lifetime restart.
            if (hoursToRestart > 0)
            {
                DateTime mustRestartTime = browserThreadStartTime.AddHours(hoursToRestart);

                DateTime nowTime = DateTime.Now;
                if (nowTime.CompareTo(mustRestartTime) >= 0)
                {
                    int restartTimeStart = SettingsManager.Settings.GetInt(ConfigProperties.BrowserRestartFrom);
                    int restartTimeEnd = SettingsManager.Settings.GetInt(ConfigProperties.BrowserRestartTo);

                    // Start < end
                    // s<x<e
                    // e<s<x
                    // x<e<s
                    if (restartTimeStart < 0)
                    {
                        result = true;
                    }
                    else if (restartTimeEnd < restartTimeStart)
                    {
                        if (nowTime.Hour <= restartTimeEnd || nowTime.Hour >= restartTimeStart)
                        {
                            result = true;
                        }
                    }
                    else
                    {
                        if (nowTime.Hour >= restartTimeStart && nowTime.Hour <= restartTimeEnd)
                        {
                            result = true;
                        }
                    }
                }
            }

            return result;
        }
        #region Updater Methods
        /// <summary>
        /// Runs on its own thread. After a 30-second start delay it checks every UpdateCheckPeriod
        /// minutes whether UpdateExecutable and UpdateTime are both set and the time has passed.
        /// When they are, it copies the updater into updateTmp, starts it with five quoted
        /// arguments and exits the process. Every wait polls updateThreadAbort once a second, so
        /// Main can stop it within about a second.
        /// </summary>
        public void UpdateScheduler()
        {
            TimeSpan interval = TimeSpan.FromSeconds(1);
            DateTime wakeupTime = DateTime.Now.AddSeconds(30);
            while (updateThreadAbort == false && DateTime.Now.CompareTo(wakeupTime) < 0)
            {
                Thread.Sleep(interval);
            }
            while (updateThreadAbort == false)
            {
                string filePath = SettingsManager.Settings.GetString(ConfigProperties.UpdateExecutable);
                string updateTime = SettingsManager.Settings.GetString(ConfigProperties.UpdateTime);
                if (!String.IsNullOrEmpty(updateTime) && !String.IsNullOrEmpty(filePath))
                {
                    bool timeParsed = false;
                    DateTime utc = DateTime.Now;
                    try
                    {
                        // Parsed with the current culture and compared with local time; a parse
                        // failure is logged, the settings are left as they are, and the check
                        // repeats next period.
                        utc = DateTime.Parse(updateTime);
                        timeParsed = true;
                    }
                    catch (Exception e)
                    {
                        LogManager.Log(LoggingLevel.LOG_ERROR, String.Format(LogMessages.UpdateTimeParsingException, updateTime, e.Message));
                    }
                    if (timeParsed)
                    {
                        DateTime now = DateTime.Now;
                        LogManager.Log(LoggingLevel.LOG_DEBUG, "Comparing " + utc + " with " + now);
                        if (now.CompareTo(utc) >= 0)
                        {
                            // Both settings are cleared before launching, so a missing file or a
                            // failed launch does not retry the same update.
                            SettingsManager.Settings.SetProperty(ConfigProperties.UpdateExecutable, String.Empty);
                            SettingsManager.Settings.SetProperty(ConfigProperties.UpdateTime, String.Empty);

                            if (!File.Exists(filePath))
                            {
                                LogManager.Log(LoggingLevel.LOG_ERROR, "Cannot find update file '" + filePath + "'");
                            }
                            else
                            {
                                string tempDir = Path.Combine(AppController.ApplicationFolder, "updateTmp");
                                // The updater runs from a copy in updateTmp rather than from the
                                // application folder, and the /UPDATED startup path deletes that
                                // folder later.
                                string updaterCopyName = tempDir + "\\" + Properties.Settings.Default.UpdaterAppFileName;
                                string productID = Installation.InstalledProductGUID;
                                try
                                {
                                    LogManager.Log(LoggingLevel.LOG_ALWAYS, "Executing update file '" + filePath + "'");
                                    Directory.CreateDirectory(tempDir);
                                    File.Copy(Path.Combine(AppController.ApplicationFolder, Properties.Settings.Default.UpdaterAppFileName), updaterCopyName, true);

                                    // Arguments, each quoted and followed by a space: executable
                                    // path, executable name without extension, installed product
                                    // GUID, update file path and startup folder.
                                    string arguments = String.Empty;
                                    arguments += "\"" + Application.ExecutablePath + "\" ";
                                    arguments += "\"" + FileHelperMethods.GetFileNameNoExt(Application.ExecutablePath) + "\" ";
                                    arguments += "\"" + productID + "\" ";
                                    arguments += "\"" + filePath + "\" ";
                                    arguments += "\"" + Application.StartupPath + "\" ";
                                    
                                    Process.Start(updaterCopyName, arguments);
                                    
                                    // ExitApplication runs on this thread, which did not acquire
                                    // the mutex, so ReleaseMutex throws ApplicationException; it
                                    // is logged and the process still exits.
                                    ExitApplication();
                                }
                                catch (Exception e)
                                {
                                    LogManager.Log(LoggingLevel.LOG_ERROR, String.Format(LogMessages.UpdateFileExecutionException, filePath, e.Message));
                                }
                            }
                        }
                    }
                }
                DateTime dateNow = DateTime.Now;
                // UpdateCheckPeriod is read again each cycle, so a changed setting applies from
                // the next wait.
                wakeupTime = dateNow.AddMinutes(SettingsManager.Settings.GetInt(ConfigProperties.UpdateCheckPeriod));
                while (updateThreadAbort == false && DateTime.Now.CompareTo(wakeupTime) < 0)
                {
                    Thread.Sleep(interval);
                }
            }
            LogManager.Log(LoggingLevel.LOG_INFO, "Exiting updater thread");
        }
        #endregion
        /// <summary>
        /// Body of the browser thread. It creates the form here so the form belongs to this thread,
        /// then runs its message loop until the form closes or the thread is aborted. myBrowser is
        /// cleared on either path so the main thread stops using the form.
        /// </summary>
        private static void BrowserRun()
        {
            try
            {
                myBrowser = new Browser();
                Application.Run(myBrowser);
                myBrowser = null;
                LogManager.Log(LoggingLevel.LOG_INFO, "Browser thread exited normally");
            }
            catch (Exception e)
            {
                myBrowser = null;
                // Log that the thread terminated
                BrowserState browserThreadState = GetBrowserStatus();
                // An exception during an abort is expected and logged at info; any other is logged
                // as an error.
                LogManager.Log(browserThreadState == BrowserState.ABORTING ? LoggingLevel.LOG_INFO : LoggingLevel.LOG_ERROR,
                    "Exception running browser : " + e.Message);
            }
            // Make sure we kill any downloads
            ActionList.myList.CancelRun();
        }

        /// <summary>
        /// Coarse view of the browser thread's ThreadState produced by GetBrowserStatus. UNKNOWN
        /// means reading the state threw; NONE means there is no thread or the state maps to
        /// nothing listed.
        /// </summary>
        private enum BrowserState { UNKNOWN, NONE, NEW, RUNNING, STOPPED, ABORTING, ABORTED, BLOCKED, SUSPENDING, SUSPENDED };

        /// <summary>
        /// Creates or opens the named mutex from settings and asks for initial ownership. If
        /// createdNew is true, this process made the mutex, owns it, and false is returned;
        /// otherwise another instance already created it and true is returned.
        /// </summary>
        private static Boolean AppIsAlreadyRunning()
        {
            bool result = true;   // errs on the side of caution - stops another app 
            // running if there's a mutex issue of any sort
            bool createdNew;
            appMutex = new Mutex(result,
                Properties.Settings.Default.AppMutexName,
                out createdNew);
            if (result && createdNew)
            {
                // The current Mutex instance owns the named system mutex.
                appMutex.WaitOne();
                result = false;
            }
            return result;
        }

        /// <summary>
        /// Shared exit path: releases the instance mutex, logs, and ends the process with code 0
        /// whatever other threads are doing.
        /// </summary>
        private static void ExitApplication()
        {
            try
            {
                appMutex.ReleaseMutex();
            }
            catch (ApplicationException e)
            {
                LogManager.Log(LoggingLevel.LOG_ERROR, String.Format(LogMessages.MutexReleaseFailureException, e.Message));
            }
            LogManager.Log(LoggingLevel.LOG_ALWAYS, "EvveLor exit");
            Environment.Exit(0);
        }
        /// <summary>
        /// Returns true at once when TemplateURI and XMLDownloadURI are both set. Otherwise it
        /// shows the login dialog, exits if either value is still missing, and registers the
        /// install. Only LOGIN_VALID returns true; LOGIN_UNKNOWN and every other result reset
        /// settings to defaults, show a dialog and return false, after which Main exits.
        /// </summary>
        private static bool GetValidActivationCode()
        {
            bool gotValidDetails = true;
            // Either activation value missing means there is no code yet.
            if (IsActivationCodeMissing())
            {
                Thread.Sleep(TimeSpan.FromSeconds(2));
                Application.Run(new LoginDetails());
                if (IsActivationCodeMissing())
                { // no login details - no point going on
                    LogManager.Log(LoggingLevel.LOG_ALWAYS, "No activation code was specified");
                    ExitApplication();
                }

                LoginSetting loginSetting = installActions.RegisterInstall(comms);
                gotValidDetails = false;            // Start pessimistic, turn on if valid

                switch (loginSetting)
                {
                    case LoginSetting.LOGIN_VALID:
                        gotValidDetails = true;
                        break;

                    case LoginSetting.LOGIN_UNKNOWN:  // Error making connection; try again shortly
                        SettingsManager.Settings.ResetToDefault();
                        Application.Run(new NoActivationResponse());
                        break;

                    default:                          // Other codes are considered to be definitive - the code is not valid
                        SettingsManager.Settings.ResetToDefault();
                        Application.Run(new InvalidActivation());
                        break;
                }
            }

            return gotValidDetails;
        }
        /// <summary>
        /// Activation counts as present only when both URIs are non-empty; ServerRun clears
        /// TemplateURI on an expired or invalid login, which makes this true on the next start.
        /// </summary>
        private static bool IsActivationCodeMissing()
        {
            return String.IsNullOrEmpty(SettingsManager.Settings.GetString(ConfigProperties.TemplateURI))
                || String.IsNullOrEmpty(SettingsManager.Settings.GetString(ConfigProperties.XMLDownloadURI));
        }

        /// <summary>
        /// Maps the browser thread's ThreadState to a BrowserState and logs both at debug level on
        /// every call; ServerRun makes these calls every 2 seconds while waiting.
        /// </summary>
        private static BrowserState GetBrowserStatus()
        {
            BrowserState bstate = BrowserState.NONE;
            string strState = " Unknown ";
            if (browserThread != null)
            {
                try
                {
                    ThreadState brState = browserThread.ThreadState;
                    // Removing the Background bit lets a background thread match the single-flag
                    // cases below.
                    brState &= ~ThreadState.Background;
                    strState = " ";
                    // Running is zero in ThreadState, so it is tested by equality rather than as a
                    // flag.
                    if (brState == ThreadState.Running)
                    {
                        strState += "Running ";
                    }
                    else
                    {
                        if ((brState & ThreadState.Unstarted) != 0) { strState += "New "; }
                        if ((brState & ThreadState.Stopped) != 0) { strState += "Stopped "; }
                        if ((brState & ThreadState.Aborted) != 0) { strState += "Aborted "; }
                        if ((brState & ThreadState.AbortRequested) != 0) { strState += "Aborting "; }
                        if ((brState & ThreadState.WaitSleepJoin) != 0) { strState += "Blocked "; }
                        if ((brState & ThreadState.Suspended) != 0) { strState += "Suspended "; }
                        if ((brState & ThreadState.SuspendRequested) != 0) { strState += "Suspending "; }
                        if ((brState & ThreadState.Background) != 0) { strState += "Background "; }
                    }

                    // Single flags map directly, while StopRequested and Background leave NONE.
                    // Combined flags go to the default branch and are checked in the order
                    // Aborted, Stopped, WaitSleepJoin, Suspended, SuspendRequested; for example,
                    // AbortRequested with WaitSleepJoin gives BLOCKED, not ABORTING.
                    switch (brState)
                    {
                        case ThreadState.Running:
                            bstate = BrowserState.RUNNING;
                            break;
                        case ThreadState.StopRequested:
                            break;
                        case ThreadState.Suspended:
                            bstate = BrowserState.SUSPENDED;
                            break;
                        case ThreadState.SuspendRequested:
                            bstate = BrowserState.SUSPENDING;
                            break;
                        case ThreadState.Background:
                            break;
                        case ThreadState.Unstarted:
                            bstate = BrowserState.NEW;
                            break;
                        case ThreadState.Stopped:
                            bstate = BrowserState.STOPPED;
                            break;
                        case ThreadState.WaitSleepJoin:
                            bstate = BrowserState.BLOCKED;
                            break;
                        case ThreadState.AbortRequested:
                            bstate = BrowserState.ABORTING;
                            break;
                        case ThreadState.Aborted:
                            bstate = BrowserState.ABORTED;
                            break;
                        default:
                            if ((brState & ThreadState.Aborted) != 0)
                            {
                                bstate = BrowserState.ABORTED;
                            }
                            else if ((brState & ThreadState.Stopped) != 0)
                            {
                                bstate = BrowserState.STOPPED;
                            }
                            else if ((brState & ThreadState.WaitSleepJoin) != 0)
                            {
                                bstate = BrowserState.BLOCKED;
                            }
                            else if ((brState & ThreadState.Suspended) != 0)
                            {
                                bstate = BrowserState.SUSPENDED;
                            }
                            else if ((brState & ThreadState.SuspendRequested) != 0)
                            {
                                bstate = BrowserState.SUSPENDING;
                            }
                            break;
                    }
                }
                catch (Exception e)
                {
                    LogManager.Log(LoggingLevel.LOG_ERROR, "Exception getting browser thread state : " + e.Message);
                    bstate = BrowserState.UNKNOWN;
                }
            }
            // Readable name used only in the debug log line.
            string bsstr = "Unknown";
            switch (bstate)
            {
                case BrowserState.RUNNING:
                    bsstr = "Running";
                    break;
                case BrowserState.ABORTED:
                    bsstr = "Aborted";
                    break;
                case BrowserState.ABORTING:
                    bsstr = "Aborting";
                    break;
                case BrowserState.SUSPENDED:
                    bsstr = "Suspended";
                    break;
                case BrowserState.SUSPENDING:
                    bsstr = "Suspending";
                    break;
                case BrowserState.NEW:
                    bsstr = "New";
                    break;
                case BrowserState.STOPPED:
                    bsstr = "Stopped";
                    break;
                case BrowserState.BLOCKED:
                    bsstr = "Blocked";
                    break;
            }
            LogManager.Log(LoggingLevel.LOG_DEBUG, "Browser status = " + bsstr + " (" + strState + ")");
            return bstate;
        }

        /// <summary>
        /// Login result from parsing the action list or registering the install; LOGIN_VALID is 0,
        /// so it is also the value of an unset field.
        /// </summary>
        public enum LoginSetting
        {
            LOGIN_VALID = 0,
            LOGIN_INVALID = 1,
            LOGIN_EXPIRED = 2,
            LOGIN_UNKNOWN = 3
        };

        /// <summary>
        /// Outcome of one ServerRun pass, cast to int for the switch that picks the next wait.
        /// </summary>
        private enum ResultValue
        {
            RESULT_SUCCESS = 0,
            RESULT_GET_LIST_ERROR = 1,
            RESULT_PROCESS_LIST_ERROR = 2,
            RESULT_ACCOUNT_EXPIRED = 3
        }

        /// <summary>
        /// Returns false when the form does not exist yet or when the check throws; the exception
        /// is logged.
        /// </summary>
        private bool Browser404Visible()
        {
            bool nav404visible = false;
            try
            {
                if (myBrowser != null)
                {
                    nav404visible = myBrowser.IsNavErrorVisible();
                }
            }
            catch (Exception e)
            {
                LogManager.Log(LoggingLevel.LOG_ERROR, String.Format(LogMessages.Browser404PageException, e.Message));
            }
            return nav404visible;
        }
        #endregion
        #endregion

        #region Private Fields

        /// <summary>
        /// Held from AppIsAlreadyRunning until ExitApplication; while it exists, another instance
        /// finds it already created and refuses to start.
        /// </summary>
        private static Mutex appMutex;
        /// <summary>
        /// Set by Main after ServerRun returns; UpdateScheduler checks it every second.
        /// </summary>
        private bool updateThreadAbort;
        /// <summary>
        /// Login state written by ReadActionList and read across passes of ServerRun.
        /// </summary>
        private LoginSetting login;

        /// <summary>
        /// Set each time a browser thread starts; TimeToRestartBrowser measures BrowserMaxHours
        /// from it.
        /// </summary>
        private static DateTime browserThreadStartTime;
        /// <summary>
        /// Started only after a valid activation code is confirmed.
        /// </summary>
        private static Thread updateSchedulerThread;

        #endregion
    }
}
