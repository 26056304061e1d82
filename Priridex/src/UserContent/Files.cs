using System;
using System.Collections.Generic;
using System.IO;
using System.ComponentModel;
using System.Windows.Forms;

namespace Priridex.UserContent
{
    /// <summary>
    /// Contains static methods for file handling.
    /// </summary>
    public static class Files
    {
        public static string ResolveRelativePath(string relativePath)
        {
            return Path.GetFullPath(Path.Combine(AppController.ApplicationFolder, relativePath));
        }

        /// <summary>
        /// Copy use ful for copying whole directories. E.g. you want to copy a c:\a\b\* into d:\x which will create d:\x\* as a copy of c:\a\b\*
        /// </summary>
        /// <param name="source">the location to copy from</param>
        /// <param name="target">the destination location. If it does not exists it will be created.</param>
        /// <param name="numFiles">number of files to be copied.</param>
        /// <param name="bgWorker">background worker instance to report progress</param>
        /// <param name="filesDone">number of files already done; to keep progress report space</param>
        /// <returns>number of processed files.</returns>
        public static int CopyAll(DirectoryInfo source, DirectoryInfo target, int numFiles, BackgroundWorker bgWorker, int filesDone)
        {
            if ((null == source) || (null == target) || (null == bgWorker)) { return 0; }
            int progress = -1;

            try
            {
                if (!Directory.Exists(target.FullName))
                {
                    Directory.CreateDirectory(target.FullName);
                }

                foreach (FileInfo fi in source.GetFiles())
                {
                    try
                    {
                        // Overwrite files
                        fi.CopyTo(Path.Combine(target.ToString(), fi.Name), true);
                    }
                    catch (Exception)
                    {
                        Priridex.Logging.LogManager.Log(Logging.LoggingLevel.LOG_ERROR, "Copying file failed: " + fi.Name);
                    }

                    // report progress
                    int p = (int)((100.0 / numFiles) * filesDone);
                    if (p > progress)
                    {
                        progress = System.Math.Min(p, 100);
                        progress = System.Math.Max(progress, 0);
                        bgWorker.ReportProgress(progress);
                    }

                    filesDone++;
                }

                //Now Find all the subdirectories under this directory.
                foreach (DirectoryInfo diSourceSubDir in source.GetDirectories())
                {
                    // Recurse
                    DirectoryInfo nextTargetSubDir = target.CreateSubdirectory(diSourceSubDir.Name);
                    filesDone = Files.CopyAll(diSourceSubDir, nextTargetSubDir, numFiles, bgWorker, filesDone); 
                }            
            }
            catch (IOException e)
            {
                Priridex.Logging.LogManager.Log(Logging.LoggingLevel.LOG_ERROR, "Coping file " + source.FullName + " to " + target.FullName + " failed: " + e.Message);
            }
            
            return filesDone;
        }

        /// <summary>
        /// Counts all files in the given directory (recursively)
        /// </summary>
        /// <param name="dir">the directory to count files in</param>
        /// <returns>number of files in the directory or 0 if dir does not exist.</returns>
        public static int CountAll(DirectoryInfo dir)
        {
            if (!dir.Exists) { return 0; }

            return dir.GetFiles("*.*", System.IO.SearchOption.AllDirectories).Length;
        }

        public static void CreateEmptyFile(string fileName)
        {
            try
            {
                using (File.Create(Path.Combine(Application.StartupPath, fileName)))
                {
                }
            }
            catch
            {
            }
        }
    }
}
