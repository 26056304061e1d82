/*
 * Carries one navigation failure's address, frame, status code and cancel choice to handlers; only
 * Cancel can change, and the raiser reads it back after the handlers run.
 */
using System;

namespace Priridex
{
    /// <summary>
    /// The data of DWebBrowserEvents2.NavigateError
    /// </summary>
    public class WebBrowserNavigateErrorEventArgs : EventArgs
    {
        public WebBrowserNavigateErrorEventArgs(string url, string frame, int statusCode, bool cancel)
        {
            Url = url;
            Frame = frame;
            StatusCode = statusCode;
            Cancel = cancel;
        }

        public string Url { get; private set; }
        public string Frame { get; private set; }
        public int StatusCode { get; private set; }
        public bool Cancel { get; set; }
    }
}
