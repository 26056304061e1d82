/*
 * Writes the full path of every .smi file in the MediaLocation folder to smiFiles.list in the
 * startup folder, replacing any earlier list. It then passes that list file, with true, to
 * Unlocker.UnlockObject.
 */
using System;
using System.Text;
using System.IO;
using Priridex.FileHandling;
using Priridex.Logging;
using Priridex.Settings;

namespace Priridex.Controller
{
    public static class SamiHandler
    {
        public static void UnlockSamiFiles()
        {
            var listFile = System.Windows.Forms.Application.StartupPath + "\\smiFiles.list";

            try
            {
                if (File.Exists(listFile))
                    File.Delete(listFile);

                using (var writer = new StreamWriter(listFile, false))
                {
                    var fileNames = Directory.GetFiles(SettingsManager.Settings.GetString(ConfigProperties.MediaLocation), "*.smi");
                    // Writes the paths from last to first, so the list is the reverse of the order
                    // GetFiles returned.
                    int index = fileNames.Length;
                    while (index > 0)
                        writer.WriteLine(fileNames[--index]);
                    writer.Flush();
                }
            }
            catch (Exception exception)
            {
                LogManager.Log(LoggingLevel.LOG_ERROR, "Exception getting list of SAMI files : " + exception.Message);
            }

            // Runs even after an exception, as long as the file exists, so a list left partial by
            // a failure is still passed on.
            if (File.Exists(listFile))
                Unlocker.UnlockObject(listFile, true);
        }
    }
}
