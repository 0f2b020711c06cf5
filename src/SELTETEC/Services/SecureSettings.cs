using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace SELTETEC.Services
{
    /// <summary>
    /// Per-user values kept on disk, each encrypted for the current user (DPAPI), one
    /// "key=base64" line a value.
    /// </summary>
    public static class SecureSettings
    {
        private static readonly object Sync = new object();

        private static string FilePath => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SELTETEC", "settings.dat");

        public static void SetEncrypted(string key, string value)
        {
            lock (Sync)
            {
                var all = Load();
                byte[] cipher = ProtectedData.Protect(Encoding.UTF8.GetBytes(value ?? string.Empty), null, DataProtectionScope.CurrentUser);
                all[key] = Convert.ToBase64String(cipher);
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                var lines = new List<string>();
                foreach (var pair in all) lines.Add(pair.Key + "=" + pair.Value);
                File.WriteAllLines(FilePath, lines);
            }
        }

        public static string GetEncrypted(string key, string defaultValue)
        {
            lock (Sync)
            {
                try
                {
                    if (!Load().TryGetValue(key, out string stored)) return defaultValue;
                    byte[] plain = ProtectedData.Unprotect(Convert.FromBase64String(stored), null, DataProtectionScope.CurrentUser);
                    return Encoding.UTF8.GetString(plain);
                }
                catch (CryptographicException) { return defaultValue; }
                catch (FormatException) { return defaultValue; }
            }
        }

        private static Dictionary<string, string> Load()
        {
            var all = new Dictionary<string, string>();
            if (!File.Exists(FilePath)) return all;
            foreach (string line in File.ReadAllLines(FilePath))
            {
                int eq = line.IndexOf('=');
                if (eq > 0) all[line.Substring(0, eq)] = line.Substring(eq + 1);
            }
            return all;
        }
    }
}
