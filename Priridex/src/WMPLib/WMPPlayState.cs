/*
 * Windows Media Player play states for COM interop; TypeIdentifier marks it as equivalent to the
 * type with that library GUID and name.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
namespace WMPLib
{
    [TypeIdentifier("6bf52a50-394a-11d3-b153-00c04f79faa6", "WMPLib.WMPPlayState")]
    public enum WMPPlayState
    {
        wmppsUndefined,
        wmppsStopped, //1
        wmppsPaused,
        wmppsPlaying,
        wmppsScanForward,
        wmppsScanReverse,
        wmppsBuffering, //6
        wmppsWaiting, //7
        wmppsMediaEnded,
        wmppsTransitioning,
        wmppsReady,
        wmppsReconnecting, //11
        /// <summary>
        /// Set explicitly to 12, one past wmppsReconnecting's implicit 11.
        /// </summary>
        wmppsLast = 12
    }
} 
