/*
 * Runs a one-shot update of another application from its command line. It takes a single-instance
 * mutex, reads and checks the arguments, waits for the running application's processes to exit,
 * copies the update file to a fixed name in its own folder, optionally uninstalls the current MSI
 * product, and then runs the update. Each step runs only while a shared success flag is still
 * true, and the first step that fails records a numeric code. Both update files are then deleted,
 * and the target executable is restarted with that code, with progress logged to the console.
 */
using System;
using System.Threading;
using System.Windows.Forms;
using System.Diagnostics;
using System.IO;
using Solution.Common;

namespace evveLorUpdater
{
    static class Program
    {
        /// <summary>
        /// Static, so the mutex stays referenced until the process ends; a second updater started
        /// meanwhile gets createdNew false.
        /// </summary>
        static private Mutex appMutex;

        // Update methods
        enum UpdateType
        {
            /// <summary>
            /// Only MSI, EXE, CMD and BAT are ever assigned, and an unrecognised extension also
            /// maps to MSI.
            /// </summary>
            UPDATE_TYPE_UNKNOWN = 0,
            UPDATE_TYPE_MSI = 1,
            UPDATE_TYPE_EXE = 2,
            UPDATE_TYPE_CMD = 3,
            UPDATE_TYPE_BAT = 4
        }; // UpdateType


        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            // @ARGUMENTS

            //  Argument 0  Exec to run after updating (including parameters)	i-Vue.exe
            //  Argument 1  Executable name, not folderpath, for the current i-Vue to shutdown	i-Vue
            //  Argument 2  UnInstall GUID String for current i-Vue to legacy deployment system use	{12345356-45A0-4404-924C-FCE8DA7302}
            //  Argument 3  Update File Path	newDLs.msi
            //  Argument 4  Optional Argument Parameters for the Update File	/VERBOSE
            //  Argument 5  Optional Parent Process ID (PPID), For example when run by i-Arm (i-Vue.exe), this will be its process id.

            bool success = false;
            // Every value defaults to an empty string, so the log and the later empty checks still
            // work when too few arguments were passed.
            string RunExecutable = "";
            string ExecutableName = "";
            string UnInstallGUID = "";
            string UpdateFile = "";
            string UpdateParameters = "";
            string ActionFileName = "";
            UpdateType updateMethod = UpdateType.UPDATE_TYPE_UNKNOWN;

            // Ensure only one Updater is running
            success = false;
            try
            {
                bool createdNew;

                // Getting named Mutex to check for only one instance being active
                appMutex = new Mutex(true, CommonDefs.UpdaterAppMutexName, out createdNew);
                // createdNew is false when another process already holds the named mutex; success
                // then stays false, so no step runs and nothing is restarted.
                if (!createdNew)
                {
                    // App already running.
                    ShowUserMessage("Another instance of the updater is running.");
                }
                else
                {
                    // wait for Mutex
                    appMutex.WaitOne();
                    success = true;
                }
            }
            catch (Exception ex)
            {
                // An exception here leaves success false, so every later step is skipped and the
                // final error box is shown.
                LogInfo("ERROR: Exception getting application Mutex : " + ex.Message);
            }

            if (success)
            {
                // Parse input arguments
                success = (args.Length > 3);
                // At least four arguments are required; with fewer, success is false, nothing is
                // validated or run, and the error box appears without any restart.
                if (success)
                {
                    RunExecutable = args[0];
                    ExecutableName = args[1];
                    UnInstallGUID = args[2];
                    UpdateFile = args[3];
                    // The fifth argument is optional: for MSI it becomes TARGETDIR, for EXE it is
                    // the whole argument string, and for CMD or BAT it is not passed on.
                    if (args.Length > 4)
                    {
                        UpdateParameters = args[4];
                    } // if
                } // if


            } // if

            // The configuration is logged even when parsing failed, in which case it shows empty
            // values.
            LogInfo("");
            LogInfo(" ========================================================================");
            LogInfo("  UPDATER CONFIGURATION");
            LogInfo(" ------------------------------------------------------------------------");
            LogInfo("  UnInstall GUID ...: " + UnInstallGUID);
            LogInfo("  Update File ......: " + UpdateFile);
            LogInfo("  Update Parameters : " + UpdateParameters);
            LogInfo("  Run Executable ...: " + RunExecutable);
            LogInfo(" ========================================================================");
            LogInfo("");


            bool runExec = false;
            // updateCode is passed to the restarted executable: 0 success, 1 bad arguments, 2
            // process still running, 3 uninstall failed, 4 copy or update failed, 5 cleanup
            // failed.
            int updateCode = 0;


            // validate arguments
            runExec = false;
            // Both checks run even after one fails, so every missing item is logged; runExec is
            // set only when the run executable exists, and it alone decides the restart later.
            if (success)
            {
                if (RunExecutable.Equals(""))
                {
                    success = false;
                    LogInfo("ERROR: No Run Executable defined");
                    updateCode = 1;
                }
                else
                {
                    if (!File.Exists(RunExecutable))
                    {
                        success = false;
                        LogInfo("  ERROR: Could not find '" + RunExecutable + "'");
                        updateCode = 1;
                    }
                    else
                    {
                        runExec = true;
                    } // else
                } // else

                if (UpdateFile.Equals(""))
                {
                    success = false;
                    LogInfo("ERROR: No Update File defined");
                    updateCode = 1;
                }
                else
                {
                    if (!File.Exists(UpdateFile))
                    {
                        success = false;
                        LogInfo("  ERROR: Could not find '" + UpdateFile + "'");
                        updateCode = 1;
                    } // if
                } // if
            } // if


            // Check Update File extension
            if (success)
            {
                // The extension is the text after the last dot: "newDLs.msi" splits into
                // ["newDLs", "msi"] and gives "MSI", while a name with no dot gives an empty
                // extension.
                string[] fileNameParts = UpdateFile.Split('.');
                string fileExtension = "";

                if (fileNameParts.Length > 1)
                {
                    fileExtension = fileNameParts[(fileNameParts.Length - 1)];
                    fileExtension = fileExtension.ToUpper();
                } // if


                // Each method gets a fixed copy name in the updater's startup folder, with the
                // matching extension.
                if (fileExtension.Equals("MSI"))
                {
                    updateMethod = UpdateType.UPDATE_TYPE_MSI;
                    ActionFileName = Application.StartupPath + "\\update.msi";
                }
                else if (fileExtension.Equals("EXE"))
                {
                    updateMethod = UpdateType.UPDATE_TYPE_EXE;
                    ActionFileName = Application.StartupPath + "\\update.exe";
                }
                else if (fileExtension.Equals("CMD"))
                {
                    updateMethod = UpdateType.UPDATE_TYPE_CMD;
                    ActionFileName = Application.StartupPath + "\\update.cmd";
                }
                else if (fileExtension.Equals("BAT"))
                {
                    updateMethod = UpdateType.UPDATE_TYPE_BAT;
                    ActionFileName = Application.StartupPath + "\\update.bat";
                }
                else
                {
                    // Any other extension, including none, is treated as an MSI package.
                    updateMethod = UpdateType.UPDATE_TYPE_MSI;
                    ActionFileName = Application.StartupPath + "\\update.msi";
                } // else
            } // if


            if (success)
            {
                // Waits up to 60 seconds for each running process with the given name before
                // anything is copied or uninstalled.
                success = WaitForEvvelorToExit(ExecutableName, 60);
                if (!success)
                {
                    updateCode = 2;
                }
            } // if

            // Copy the update file to the action file name
            if (success)
            {
                // The copy comes before the uninstall, so a failed copy leaves the current
                // installation in place.
                success = CopyUpdateFile(updateMethod, UpdateFile, ActionFileName);
                if (!success)
                {
                    updateCode = 4;
                }
            } // if

            // Kick out XI Registration
            if (success)
            {
                // Only MSI updates with a GUID uninstall anything; other methods return true here.
                success = RunUninstaller(updateMethod, UnInstallGUID);
                if (!success)
                {
                    updateCode = 3;
                }
            } // if

            // Perform the update
            if (success)
            {
                // A failed update reports code 4, the same code as a failed copy.
                success = PerformUpdate(updateMethod, ActionFileName, UpdateParameters);
                if (!success)
                {
                    updateCode = 4;
                }
            } // if

            // Delete the incoming update file
            try
            {
                // Cleanup runs whatever the earlier outcome, deleting both the incoming file and
                // its copy.
                if (!UpdateFile.Equals(""))
                {
                    if (File.Exists(UpdateFile))
                    {
                        File.Delete(UpdateFile);
                    } // if
                } // if


                if (!ActionFileName.Equals(""))
                {
                    if (File.Exists(ActionFileName))
                    {
                        File.Delete(ActionFileName);
                    } // if
                } // if
            }
            catch
            {
                // A delete failure sets code 5 only if every earlier step succeeded, so an earlier
                // code is kept; success itself is not changed, so this alone shows no error box.
                if (success)
                {
                    updateCode = 5;
                } // if
            } // catch


            // Restart the i - Vue application
            if (runExec)
            {
                // The restart depends only on runExec, so it also happens after failed steps and
                // carries their code; for example, a failed copy starts the executable with
                // "/UPDATED=4".
                LogInfo("Restarting the i-Vue application ...");
                // The executable is checked again because the update has run since validation.
                if (!File.Exists(RunExecutable))
                {
                    LogInfo("  ERROR: Could not find '" + RunExecutable + "'");
                    success = false;
                }
                else
                {
                    try
                    {
                        Process.Start(RunExecutable, "/UPDATED=" + updateCode);
                        LogInfo("  Done");
                    }
                    catch (Exception ex)
                    {
                        LogInfo("  ERROR: Exception executing '" + RunExecutable + "' : " + ex.Message);
                        success = false;
                    } // catch
                } // else
            } // if


            // Any failure, including a failed restart, ends with the modal error box.
            if (!success)
            {
                ShowUserMessage("A problem occurred while performing the update.");
            } // if
        } // Main


        /// <summary>
        /// Returns true at once for an empty name. Otherwise each process with that name is waited
        /// on in turn for up to MaxSeconds, so two instances can take up to twice as long. Any
        /// timeout or exception makes it return false.
        /// </summary>
        static private bool WaitForEvvelorToExit(string ProcessName, Int32 MaxSeconds)
        {
            bool operationSuccessful = true;

            if (!ProcessName.Equals(""))
            {
                bool processFound = false;

                LogInfo("Checking for running '" + ProcessName + "' processes...");

                try
                {
                    Process[] shutdownProcesses;

                    // Limits below one second fall back to 5 seconds.
                    if (MaxSeconds < 1)
                    {
                        MaxSeconds = 5;
                    } // if

                    // GetProcessesByName expects the process name without the .exe extension or
                    // folder path.
                    shutdownProcesses = Process.GetProcessesByName(ProcessName);
                    foreach (Process process in shutdownProcesses)
                    {
                        processFound = true;
                        LogInfo("  Waiting up to " + MaxSeconds + " seconds for '" + ProcessName + "' to close...");
                        if (!process.WaitForExit(MaxSeconds * CommonDefs.T_SECOND))
                        {
                            LogInfo("  ERROR: " + ProcessName + " did not close in time");
                            operationSuccessful = false;
                        } // if
                    } // foreach
                }
                catch (Exception ex)
                {
                    LogInfo("  ERROR: Exception waiting for '" + ProcessName + "' to close : " + ex.Message);
                    operationSuccessful = false;
                } // catch

                // It's taking to long for the program to exit, sleeping
                if (!processFound)
                {
                    // When no matching process was found, a fixed 10-second pause still follows
                    // before returning true.
                    Thread.Sleep(10000);
                } // if

                if (operationSuccessful)
                {
                    LogInfo("  Done");
                } // if

                LogInfo("");
            } // if

            return operationSuccessful;
        } // WaitForEvvelorToExit


        /// <summary>
        /// Copies the update file over any existing file at ActionFileName. It returns false
        /// without copying if either name is empty, and false after logging if the copy throws.
        /// </summary>
        static private bool CopyUpdateFile(UpdateType UpdateMethod, string UpdateFileName, string ActionFileName)
        {
            bool operationSuccessful = false;

            // if update file exists copy it with action file name and execute it
            if ( (!UpdateFileName.Equals("")) && 
                 (!ActionFileName.Equals("")) )
            {
                LogInfo("Copying application updater ...");
                try
                {
                    File.Copy(UpdateFileName, ActionFileName, true);

                    operationSuccessful = true;

                } // try
                catch (Exception ex)
                {
                    LogInfo("  ERROR: Update file '" + UpdateFileName + "' copy failed : " + ex.Message);
                } // catch

                if (operationSuccessful)
                {
                    LogInfo("  Done");
                } // if
                LogInfo("");

            } // if

            return operationSuccessful;
        } // CopyUpdateFile


        /// <summary>
        /// Silently uninstalls the product identified by targetGUID through msiexec, with any
        /// quotes stripped from the GUID, and only for MSI updates.
        /// </summary>
        static private bool RunUninstaller(UpdateType UpdateMethod, string targetGUID)
        {
            bool operationSuccessful = true;

            // Kickout current installation
            if ( (UpdateMethod == UpdateType.UPDATE_TYPE_MSI) && 
                 (!targetGUID.Equals("")) )
            {
                LogInfo("Un-Installing current application ...");

                // This may kick out on version mismatch!, but we will continue
                int exCode = ExecuteCommand("MSIexec.exe", "/qn /uninstall \"" + targetGUID.Replace("\"", "") + "\"");
                // Too soliciate some hand-holding, give the previous msi a little time to clear up its mess
                Thread.Sleep(3000);

                // The 3-second pause happens whatever the exit code. A non-zero code, including
                // the 65535 that ExecuteCommand returns when msiexec cannot start, stops the whole
                // update with code 3.
                operationSuccessful = (exCode == 0);
                if (!operationSuccessful)
                {
                    LogInfo("  ERROR: Excode = " + exCode);
                }
                else
                {
                    LogInfo("  Done");
                } // else
                LogInfo("");

            } // if

            return operationSuccessful;
        } // RunUninstaller


        /// <summary>
        /// Builds a command line from the method, runs it synchronously through ExecuteCommand, and
        /// treats exit code 0 as success.
        /// </summary>
        static private bool PerformUpdate(UpdateType UpdateMethod, string UpdateFileName, string OptionText)
        {
            bool operationSuccessful = true;

            Int32 waitSeconds = 5;

            // Perform the final update, the synchronousity of this operation is important,
            // and at the moment is handled by the 'ExecuteCommand' function
            if (!UpdateFileName.Equals(""))
            {
                string executableName;
                string executableArguments;

                LogInfo("Performing application update ...");

                switch (UpdateMethod)
                {
                    case UpdateType.UPDATE_TYPE_EXE:
                        {
                            // An EXE update runs itself, with the optional parameters as its whole
                            // argument string.
                            executableName = UpdateFileName;
                            executableArguments = OptionText;
                            break;
                        } // UPDATE_TYPE_EXE

                    case UpdateType.UPDATE_TYPE_CMD:
                    case UpdateType.UPDATE_TYPE_BAT:
                        {
                            executableName = "cmd.exe";
                            // /C makes cmd.exe run the script and then exit, so the wait in
                            // ExecuteCommand ends when the script ends.
                            executableArguments = "/C \"" + UpdateFileName + "\"";
                            break;
                        } // UPDATE_TYPE_CMD, UPDATE_TYPE_BAT

                    // The default case shares the MSI branch, so an unknown method is installed as
                    // a package.
                    default:
                    case UpdateType.UPDATE_TYPE_MSI:
                        {
                            executableName = "MSIexec.exe";
                            // /qn installs with no user interface; the optional parameter,
                            // stripped of quotes, becomes the TARGETDIR property, so C:\App gives
                            // TARGETDIR="C:\App".
                            executableArguments = "/qn /i \"" + UpdateFileName + "\"";
                            // Insert update parameters
                            if (!OptionText.Equals(""))
                            {
                                executableArguments += " TARGETDIR=\"" + OptionText.Replace("\"", "") + "\"";
                            } // if

                            break;
                        } // UPDATE_TYPE_MSI

                } // switch

                
                // Complete the final update process
                int exCode = ExecuteCommand(executableName, executableArguments);

                operationSuccessful = (exCode == 0);

                // Give it some relaxation
                Thread.Sleep(waitSeconds * CommonDefs.T_SECOND);
                // The 5-second pause comes before the result is logged, on success and on failure
                // alike.
                if (!operationSuccessful)
                {
                    LogInfo("  ERROR: Problem performing update : Excode = " + exCode);
                }
                else
                {
                        LogInfo("  Done");
                } // else
                LogInfo("");
            } // if

            return operationSuccessful;
        } // PerformUpdate


        /// <summary>
        /// Appends two fixed help lines, logs the result, and shows it in a modal error box that
        /// blocks until the user presses OK.
        /// </summary>
        static private void ShowUserMessage(string Text)
        {
            string captionString = "i-Vue Content Driven Digital Signage Updater";
            Text = Text +
                         "\r\nBefore closing this message, please review the console action log." +
                         "\r\nThen contact your i-Vue representative for a solution.";

            LogInfo("");
            LogInfo(Text);

            // Show message
            MessageBox.Show(Text, captionString,
                MessageBoxButtons.OK,
                MessageBoxIcon.Error,
                MessageBoxDefaultButton.Button1);
        } // ShowUserMessage


        /// <summary>
        /// Starts the program, blocks until it exits and returns its exit code. If starting or
        /// waiting throws, it logs the error and returns 65535, which callers count as failure
        /// because it is non-zero.
        /// </summary>
        static private int ExecuteCommand(string Executable, string Arguments)
        {
            int exitCode = 65535;

            try
            {
                Process shellProcess = new Process();
                shellProcess.StartInfo.FileName = Executable;
                shellProcess.StartInfo.Arguments = Arguments;
                shellProcess.Start();
                // Wait for process to end
                shellProcess.WaitForExit();

                exitCode = shellProcess.ExitCode;
                shellProcess.Close();
            }
            catch (Exception ex)
            {
                LogInfo("  ERROR: Problem running " + Executable + " " + Arguments + " : " + ex.Message);
            } // catch

            return exitCode;
        } // ExecuteCommand


        /// <summary>
        /// Writes to the console and swallows any exception, so logging never stops an update step.
        /// </summary>
        static private void LogInfo(string infoText)
        {
            try
            {
                Console.WriteLine(infoText);
            }
            catch
            {
            } // catch
        } // LogInfo
    } // class
} // namespace
