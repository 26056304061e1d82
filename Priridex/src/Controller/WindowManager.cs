using System;
using System.Runtime.InteropServices;
using Priridex.Logging;
using Priridex.Settings;
using Priridex.SystemServices;
using Priridex.FileHandling;

namespace Priridex.Controller
{
    public sealed class WindowManager
    {
        #region DllImports
        [DllImport("user32.dll", SetLastError = false)]
        public static extern Boolean SystemParametersInfo(uint uiAction, uint uiParam, uint pvParam, uint fWinIni);
        [DllImport("user32.dll")]
        public static extern bool SetForegroundWindow(IntPtr hWnd);
        [DllImport("User32.dll")]
        public static extern bool ShowWindowAsync(IntPtr hWnd, int cmdShow);
        #endregion

        const int SW_SHOWNORMAL = 1;

        //evveLor singleton
        public WindowManager() { }
        //end singleton

        private static WindowManager instance = new WindowManager();
        public static WindowManager Instance { get { return instance; } }

        // bring the current application window to the front of the applications - even the current app has focus ...
        // see http://support.microsoft.com/kb/111651
        /// <summary>
        /// set window to be uppermost when it is displayed to current or elevated applications
        /// </summary>
        /// <param name="myHandle">Window Handle (of this process)</param>
        public void SetWindowUppermost(IntPtr myHandle)
        {
            // does not always work - need to send a ALT key to the process ...
            SystemParametersInfo(0x2001, 0, 0, 3);

            ShowWindowAsync(myHandle, SW_SHOWNORMAL);
            SetForegroundWindow(myHandle);

            SystemParametersInfo(0x2001, 200000, 200000, 3); 
           
        }

        public void SetWindowNormal(IntPtr myHandle)
        {
            ShowWindowAsync(myHandle, SW_SHOWNORMAL);
            SetForegroundWindow(myHandle);
        }
    }
}
