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
            var epathName = System.Windows.Forms.Application.StartupPath + "\\smiFiles.list";

            try
            {
                if (File.Exists(epathName))
                    File.Delete(epathName);

                using (var writer = new StreamWriter(epathName, false))
                {
                    var fileNames = Directory.GetFiles(SettingsManager.Settings.GetString(ConfigProperties.MediaLocation), "*.smi");
                    int ixfn = fileNames.Length;
                    while (ixfn > 0)
                        writer.WriteLine(fileNames[--ixfn]);
                    writer.Flush();
                }
            }
            catch (Exception exception)
            {
                LogManager.Log(LoggingLevel.LOG_ERROR, "Exception getting list of SAMI files : " + exception.Message);
            }

            if (File.Exists(epathName))
                Unlocker.UnlockObject(epathName, true);
        }
    }
}
