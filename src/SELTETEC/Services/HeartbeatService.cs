using System;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace SELTETEC.Services
{
    /// <summary>
    /// Once started, tells the licence service every few minutes that this licensed device is in
    /// use. Each post is signed with ApiConfig.HeartbeatSecret over the device id and time.
    /// </summary>
    public static class HeartbeatService
    {
        private static readonly TimeSpan Interval = TimeSpan.FromMinutes(5);
        private static Timer _timer;

        /// <summary>A second Start does nothing.</summary>
        public static void Start()
        {
            var timer = new Timer(_ => Beat(), null, Timeout.Infinite, Timeout.Infinite);
            if (Interlocked.CompareExchange(ref _timer, timer, null) != null)
            {
                timer.Dispose();
                return;
            }
            timer.Change(TimeSpan.Zero, Interval);
        }

        private static void Beat()
        {
            try
            {
                string device = DeviceId.GetDeviceId();
                string timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString(CultureInfo.InvariantCulture);
                var fields = new Dictionary<string, string>
                {
                    { "mac_address", device },
                    { "timestamp", timestamp },
                    { "signature", Sign(device + "|" + timestamp) },
                };
                ApiClient.PostAsync("api/license/heartbeat.php", fields).Wait();
            }
            catch (Exception)
            {
                // A missed heartbeat is tried again at the next tick.
            }
        }

        private static string Sign(string payload)
        {
            using (var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(ApiConfig.HeartbeatSecret)))
            {
                var sb = new StringBuilder();
                foreach (byte b in hmac.ComputeHash(Encoding.UTF8.GetBytes(payload))) sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }
    }
}
