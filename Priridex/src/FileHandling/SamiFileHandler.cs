/*
 * Raises one registry filter entry's merit to match the highest merit among its sibling entries
 * under one CLSID Instance key. A first pass reads every sibling's FilterData and keeps the
 * largest 32-bit value found at byte offset 4. A second pass reads the target entry's FilterData
 * and, if its value is lower, overwrites those four bytes and writes the blob back. A failure in
 * either pass logs an error and returns false, so true means a write happened.
 */
using System;
using Microsoft.Win32;
using Priridex.Logging;

namespace Priridex.FileHandling
{
    public static class SamiFileHandler
    {
        /// <summary>
        /// Promote the priority of the SAMI renderer to correct some issues
        /// that arise with covert windows running full screen
        /// </summary>
        /// <returns></returns>
        public static bool PromoteSamiRenderer()
        {
            // Stays false unless the second pass writes a value, so a target that is already high
            // enough also returns false.
            bool returnValue = false;
            // Because this starts at zero, a negative value never becomes the highest.
            int highestMeritValue = 0;
            RegistryKey classesRoot = Registry.ClassesRoot;

            try
            {
                // A missing key makes OpenSubKey return null, so the next call throws and the
                // catch returns false.
                RegistryKey instanceKey = classesRoot.OpenSubKey(
                    @"CLSID\{083863F1-70DE-11D0-BD40-00A0C911CE86}\Instance", true);
                string[] filterList = instanceKey.GetSubKeyNames();

                foreach (string filter in filterList)
                {
                    // The target entry is itself one of these subkeys, so the highest value found
                    // is never below its own, and the second pass can at most bring it level.
                    RegistryKey filterKey = instanceKey.OpenSubKey(filter);
                    string[] instanceParamList = filterKey.GetValueNames();

                    foreach (string param in instanceParamList)
                    {
                        string paramValue = string.Empty;
                        switch (param)
                        {
                            case "FilterData":
                                int merit = 0;
                                byte[] data = (byte[])filterKey.GetValue(param);

                                // A blob shorter than 8 bytes throws here and aborts the method.
                                // Example: sibling values 0x200000 and 0x600000 leave 0x600000 as
                                // the highest.
                                merit = BitConverter.ToInt32(data, 4);

                                if (merit > highestMeritValue)
                                {
                                    highestMeritValue = merit;

                                    LogManager.Log(LoggingLevel.LOG_INFO,
                                        "New highest merit: " +
                                        highestMeritValue.ToString() + "\n");
                                }
                                break;

                            case "FriendlyName":
                                paramValue = (string)filterKey.GetValue(param);
                                break;
                        }
                    }
                    filterKey.Close();
                }
                instanceKey.Close();
            }
            catch (Exception ex)
            {
                LogManager.Log(LoggingLevel.LOG_ERROR,
                    "Exception reading registry value: " + ex.Message +
                    "\n Unable to apply subtitle fix (pt1)");
                return false;
            }

            try
            {
                // The target entry is opened with write access because its FilterData may be
                // replaced.
                RegistryKey instanceKey = classesRoot.OpenSubKey(
                        @"CLSID\{083863F1-70DE-11D0-BD40-00A0C911CE86}\Instance\{48025243-2D39-11CE-875D-00608CB78066}", true);
                string[] instanceParamList = instanceKey.GetValueNames();

                foreach (string param in instanceParamList)
                {
                    switch (param)
                    {
                        case "FilterData":
                            int merit = 0;
                            byte[] data = (byte[])instanceKey.GetValue(param);

                            merit = BitConverter.ToInt32(data, 4);
                            // Equal values are left alone, so running this again after a
                            // successful raise writes nothing and returns false.
                            if (merit < highestMeritValue)
                            {
                                // GetBytes uses the same byte order as ToInt32, so these four
                                // bytes store the highest value exactly. In the example, a target
                                // of 0x400000 becomes 0x600000 and the rest of the blob is kept.
                                byte[] meritBytes = BitConverter.GetBytes(highestMeritValue);
                                string hexValue = BitConverter.ToString(data);
                                hexValue = hexValue.Replace("-", string.Empty);
                                LogManager.Log(LoggingLevel.LOG_IMPORTANT,
                                    "Old Value: " + hexValue +
                                    "\n-------------------------------------\n");

                                data[4] = meritBytes[0];
                                data[5] = meritBytes[1];
                                data[6] = meritBytes[2];
                                data[7] = meritBytes[3];

                                hexValue = BitConverter.ToString(data);
                                hexValue = hexValue.Replace("-", string.Empty);
                                LogManager.Log(LoggingLevel.LOG_IMPORTANT,
                                    "New Value" + hexValue +
                                    "\n-------------------------------------\n");

                                // The whole blob, with only bytes 4 to 7 changed, replaces the old
                                // value.
                                instanceKey.SetValue(param, data);
                                returnValue = true;
                            }
                            break;
                    }
                }
                instanceKey.Close();
            }
            catch (Exception ex)
            {
                LogManager.Log(LoggingLevel.LOG_ERROR,
                    "Exception writing registry value: " + ex.Message +
                    "\n Unable to apply subtitle fix (pt2)");
                return false;
            }

            return returnValue;
        }
    }
}
