using System;
using System.Windows.Forms;
using System.Runtime.InteropServices;

namespace Priridex
{
    [ComImport,
   Guid("34A715A0-6587-11D0-924A-0020AFC7AC4D"),
   InterfaceType(ComInterfaceType.InterfaceIsIDispatch),
   TypeLibType(TypeLibTypeFlags.FHidden)]
    public interface DWebBrowserEvents2
    {
        //
        // Summary:
        //     Occurs when an error is encountered while navigating to a resource.
        //
        [DispId(271)]
        void NavigateError(
            [In]
            [MarshalAs(UnmanagedType.IDispatch)]
            object pDisp,
            [In]
            ref object URL,
            [In]
            ref object frame,
            [In]
            ref object statusCode,
            [Out, In]
            ref bool cancel);
    }

    /// <summary>
    /// Method for handling the navigate error event.
    /// </summary>
    /// <param name="sender">
    /// The source of the event.
    /// </param>
    /// <param name="e">
    /// A WebBrowserNavigateErrorEventArgs that contains the event data.
    /// </param>
    public delegate void WebBrowserNavigateErrorEventHandler(object sender, WebBrowserNavigateErrorEventArgs e);
}
