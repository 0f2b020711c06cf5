using System.Linq;
using System.Net.NetworkInformation;

namespace SELTETEC.Services
{
    /// <summary>
    /// This machine's id as the licence calls send it: the hardware address of the first interface
    /// that is up, as colon-joined two-digit hex (the MAC component's format).
    /// </summary>
    public static class DeviceId
    {
        public static string GetDeviceId()
        {
            var up = NetworkInterface.GetAllNetworkInterfaces()
                .FirstOrDefault(n => n.OperationalStatus == OperationalStatus.Up);
            if (up == null) return string.Empty;
            return string.Join(":", up.GetPhysicalAddress().GetAddressBytes().Select(b => b.ToString("X2")));
        }
    }
}
