using System;
using System.IO;
using System.IO.Compression;
using System.Security;
using System.Diagnostics;
using Priridex.Logging;
using Priridex.SystemServices;

namespace Priridex.FileHandling
{
    public class FileHelperMethods
    {
        /// <summary>
        /// On a host that OS reports as 64-bit, this returns the 32-bit Program Files folder.
        /// Either variable can be null if it is not set.
        /// </summary>
        public static string ProgramFilesFolderName
        {
            get
            {
                if (OS.Is64Bit)
                    return Environment.GetEnvironmentVariable("ProgramFiles(x86)");
                else
                    return Environment.GetEnvironmentVariable("ProgramFiles");
            }
        }


        /// <summary>
        /// Get the name of the file from the full path
        /// </summary>
        /// <param name="fullName">Path to get name of</param>
        /// <returns>File name</returns>
        public static string GetFileName(string fullName)
        {
            // FileInfo throws on a null, empty or malformed path. None of these helpers catch
            // that.
            FileInfo file = new FileInfo(fullName);
            return file.Name;
        }

        /// <summary>
        /// Get the name of a file from the full path minus the extension
        /// </summary>
        /// <param name="fullName">Full path to use</param>
        /// <returns>File name minus extension</returns>
        public static string GetFileNameNoExt(string fullName)
        {
            FileInfo file = new FileInfo(fullName);
            // Only the last extension is removed: "a.tar.gz" gives "a.tar". A name with no dot is
            // returned whole, because Extension is empty.
            return file.Name.Substring(0, file.Name.Length - file.Extension.Length);
        }

        /// <summary>
        /// Get the extension of a file from the full path
        /// </summary>
        /// <param name="fullName">Full path for file</param>
        /// <returns>File extension</returns>
        public static string GetFileExtension(string fullName)
        {
            FileInfo file = new FileInfo(fullName);
            return file.Extension;
        }

        /// <summary>
        /// Execute a command
        /// </summary>
        /// <param name="executable">Executable path</param>
        /// <param name="args">Arguments</param>
        /// <param name="logLevel">LoggingLevel to use</param>
        public static int ExecuteCommand(string executable, string args, LoggingLevel logLevel)
        {
            // 65535 is returned when the process cannot be started. Callers cannot tell this apart
            // from a real exit code of 65535.
            int returnValue = 65535;

            try
            {
                using (Process proc = new Process())
                {
                    proc.StartInfo.FileName = executable;
                    proc.StartInfo.Arguments = args;
                    proc.Start();
                    // Blocks the calling thread with no timeout until the child process exits.
                    proc.WaitForExit();
                    returnValue = proc.ExitCode;
                    LogManager.Log(logLevel, executable + " " + args + " : Excode = " + returnValue);
                }
            }
            catch (System.Exception e)
            {
                LogManager.Log(LoggingLevel.LOG_ERROR, "Exception for " + executable + " " + args + " : " + e.Message);
            }

            return returnValue;
        }

    }
}
