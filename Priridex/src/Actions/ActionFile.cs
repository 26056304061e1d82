/*
 * Base class for file actions. By default, files go to the application's startup folder and
 * temporary work goes to its tmp subfolder. The two protected helpers create and remove that
 * temporary folder, and each reports failure whenever the action has been cancelled.
 */
using System;
using System.IO;
using Priridex.Logging;

namespace Priridex.Actions
{
    public class ActionFile : Action
    {
        public ActionFile()
        {
            FilePath = System.Windows.Forms.Application.StartupPath;
            Filename = string.Empty;
            // Built with a literal backslash and a trailing separator, so file names can be
            // appended directly.
            TempPath = System.Windows.Forms.Application.StartupPath + @"\tmp\";
        }

        public string Filename { get; set; }
        public string FilePath { get; set; }
        public string TempPath { get; set; }

        /// <summary>
        /// True if the folder already exists or was created. It is false on an exception or once
        /// cancelled, even if the folder exists.
        /// </summary>
        protected bool CreateTempDirectory()
        {
            bool createSuccessful = false;

            try
            {
                createSuccessful = Directory.Exists(TempPath);
                if (!createSuccessful && !Cancelled)
                {
                    Directory.CreateDirectory(TempPath);
                    createSuccessful = true;
                }
            }
            catch (Exception exception)
            {
                LogManager.Log(LoggingLevel.LOG_ERROR, "Exception creating directory '" + TempPath + "' : " + exception.Message);
                createSuccessful = false;
            }

            return (createSuccessful && !Cancelled);
        }

        /// <summary>
        /// Deletes the folder and everything in it. A missing folder counts as success. When
        /// cancelled, it deletes nothing and returns false.
        /// </summary>
        protected bool RemoveTempDirectory()
        {
            bool removalSuccessful = true;

            try
            {
                if (Directory.Exists(TempPath) && !Cancelled)
                    Directory.Delete(TempPath, true);
            }
            catch (Exception exception)
            {
                LogManager.Log(LoggingLevel.LOG_ERROR, "Exception during tmp directory delete : " + exception.Message);
                removalSuccessful = false;
            }

            return (removalSuccessful && !Cancelled);
        }
    }
}
