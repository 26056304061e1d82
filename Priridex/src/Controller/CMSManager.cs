using System;
using Priridex.Logging;
using Priridex.FileHandling;
using Priridex.Settings;
using System.Windows.Forms;

namespace Priridex.Controller
{
    public static class CMSManager
    {
        /// <summary>
        /// Calculates the amount of time the Browser should sleep for to allow enough
        /// time for the other components of the program to access the CMS directory, if they want to
        /// </summary>
        /// <param name="sleepTime">The amount of time to sleep for</param>
        /// <param name="minTime">The minimum amount of time to sleep for</param>
        /// <returns></returns>
        public static TimeSpan CalculateCMSAccessWait(TimeSpan sleepTime, TimeSpan minTime)
        {
            // Negative inputs become one minute, while zero is kept. For example, sleep of -5 min
            // with min of 3 min gives 3 min, and sleep of 30 s with min of 2 min gives 2 min.
            if (minTime.TotalMinutes < 0)
            {
                minTime = TimeSpan.FromMinutes(1);
            }

            if (sleepTime.TotalMinutes < 0)
            {
                sleepTime = TimeSpan.FromMinutes(1);
            }

            // if sleep is less than time allocated to allow time for Updater/Info access CMS directory
            // set it to the minimum (as we have just checked if the browser was able to access it)
            if (sleepTime < minTime)
            {
                sleepTime = minTime;
            }

            return sleepTime;
        }
    }
}
