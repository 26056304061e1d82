/*
 * Shows the player's pages in a borderless, maximised window. The form opens the splash page on
 * construction, and any thread can call ShowMedia to change page. A failed navigation is logged,
 * cancelled and replaced with the no-comms page, and a flag records it until the next ShowMedia.
 * NavigateErrorWebBrowser raises that failure event by tying a sink to the control's ActiveX
 * events while its sink is attached.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Priridex.Logging;
using Priridex.Properties;
using Priridex.Settings;
using Priridex.UserContent;

namespace Priridex.UI
{
    /// <summary>
    /// The player's full screen window: it shows the splash at start, then the CMS's display page
    /// </summary>
    public partial class Browser : Form
    {
        /// <summary>
        /// Written on the UI thread and read through IsNavErrorVisible without marshalling, so
        /// volatile keeps readers on other threads from seeing a stale value.
        /// </summary>
        private volatile bool navErrorVisible;

        public Browser()
        {
            InitializeComponent();

            Icon = Resources.evveLor;
            // Only the text "true", in any case, gives a resizable border; any other value keeps
            // the borderless window.
            if (SettingsManager.Settings.GetString(ConfigProperties.WindowBorder).Equals("true", StringComparison.InvariantCultureIgnoreCase))
            {
                FormBorderStyle = FormBorderStyle.Sizable;
            }
            // Subscribed before the first Navigate, so a failure loading the splash page is
            // handled too.
            webBrowser.NavigateError += webBrowser_NavigateError;
            webBrowser.Navigate(Files.ResolveRelativePath(SettingsManager.Settings.GetString(ConfigProperties.evveLorSplashURI)));
        }

        /// <summary>
        /// Navigates to url; may be called from any thread
        /// </summary>
        public void ShowMedia(string url)
        {
            if (InvokeRequired)
            {
                // Invoke waits until the UI thread has run ShowMedia, which then takes the other
                // branch.
                Invoke(new Action<string>(ShowMedia), url);
                return;
            }
            // Cleared before navigating, so only a failure of this new page sets it again.
            navErrorVisible = false;
            webBrowser.Navigate(url);
        }

        /// <summary>
        /// True from a navigation error until the next ShowMedia
        /// </summary>
        public bool IsNavErrorVisible()
        {
            return navErrorVisible;
        }

        private void webBrowser_NavigateError(object sender, WebBrowserNavigateErrorEventArgs e)
        {
            LogManager.Log(LoggingLevel.LOG_ERROR, "Navigation error " + e.StatusCode + " for " + e.Url);
            navErrorVisible = true;
            // Cancelling stops the control's own error page; the no-comms page loads in its place.
            e.Cancel = true;
            webBrowser.Navigate(Files.ResolveRelativePath(SettingsManager.Settings.GetString(ConfigProperties.evveLorNoWebCommsURI)));
        }
    }

    /// <summary>
    /// A WebBrowser that also raises the NavigateError event of its ActiveX control
    /// </summary>
    public class NavigateErrorWebBrowser : WebBrowser
    {
        private AxHost.ConnectionPointCookie cookie;

        public event WebBrowserNavigateErrorEventHandler NavigateError;

        protected override void CreateSink()
        {
            base.CreateSink();
            // The cookie is kept so DetachSink can disconnect this sink.
            cookie = new AxHost.ConnectionPointCookie(ActiveXInstance, new EventSink(this), typeof(DWebBrowserEvents2));
        }

        protected override void DetachSink()
        {
            if (cookie != null)
            {
                cookie.Disconnect();
                cookie = null;
            }
            base.DetachSink();
        }

        /// <summary>
        /// With no class interface, COM reaches the sink only through DWebBrowserEvents2.
        /// </summary>
        [ClassInterface(ClassInterfaceType.None)]
        private class EventSink : StandardOleMarshalObject, DWebBrowserEvents2
        {
            private readonly NavigateErrorWebBrowser browser;

            public EventSink(NavigateErrorWebBrowser browser)
            {
                this.browser = browser;
            }

            public void NavigateError(object pDisp, ref object URL, ref object frame, ref object statusCode, ref bool cancel)
            {
                if (browser.NavigateError != null)
                {
                    var e = new WebBrowserNavigateErrorEventArgs((string)URL, (string)frame, (int)statusCode, cancel);
                    browser.NavigateError(browser, e);
                    // Copies the handlers' choice back through the ref parameter, which tells the
                    // control whether to cancel.
                    cancel = e.Cancel;
                }
            }
        }
    }
}
