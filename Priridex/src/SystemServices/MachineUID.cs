using System;
using System.Linq;
using System.Net.NetworkInformation;

namespace Priridex.SystemServices
{
    /// <summary>
    /// This machine's id: the MAC address of its network adapter. A copy runs only on the machine
    /// whose id /INSTALL stored.
    /// </summary>
    public static class MachineUID
    {
        public static string GetMachineUID()
        {
            return AdapterAddresses().FirstOrDefault() ?? String.Empty;
        }

        public static bool IsValidUID(string uid)
        {
            return !String.IsNullOrEmpty(uid) && AdapterAddresses().Contains(uid);
        }

        private static string[] AdapterAddresses()
        {
            return NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .Select(n => n.GetPhysicalAddress().ToString())
                .Where(a => a.Length > 0 && a.Trim('0').Length > 0)
                .OrderBy(a => a)
                .ToArray();
        }
    }
}
