/*
 * Reads the add-ins registered under one registry path in the machine hive and then the
 * current-user hive, and returns each subkey as a read-only record of its name and four string
 * values. Discover adds one entry per subkey it finds and leaves any value that is missing or not
 * a string as null.
 */
using System.Collections.Generic;
using Microsoft.Win32;

namespace Zalrevik.License
{
    /// <summary>One add-in as its installer registered it.</summary>
    public sealed class InstalledAddin
    {
        public InstalledAddin(string key, string displayName, string productCode, string version, string downloadUrl)
        {
            Key = key;
            DisplayName = displayName;
            ProductCode = productCode;
            Version = version;
            DownloadUrl = downloadUrl;
        }

        public string Key { get; }
        public string DisplayName { get; }
        public string ProductCode { get; }
        public string Version { get; }
        public string DownloadUrl { get; }
    }

    public static class InstalledAddins
    {
        private const string AddinsKey = @"Software\Dornetec Studio\Add-ins";

        /// <summary>
        /// One subkey per add-in, machine-wide entries first and then per-user ones, so a caller
        /// that keeps the later of two entries lets the per-user one win.
        /// </summary>
        public static IReadOnlyList<InstalledAddin> Discover()
        {
            var addins = new List<InstalledAddin>();
            foreach (RegistryKey hive in new[] { Registry.LocalMachine, Registry.CurrentUser })
            {
                // OpenSubKey gives null when the path is absent from a hive, and the check below
                // then skips that hive.
                using (RegistryKey root = hive.OpenSubKey(AddinsKey))
                {
                    if (root == null)
                        continue;
                    foreach (string name in root.GetSubKeyNames())
                    {
                        // OpenSubKey gives null for a subkey that no longer exists, and the ?.
                        // reads then leave every value null while the entry is still added under
                        // its name.
                        using (RegistryKey key = root.OpenSubKey(name))
                        {
                            // The as string casts turn a value stored as another registry type,
                            // such as a DWORD, into null instead of throwing.
                            addins.Add(new InstalledAddin(name,
                                key?.GetValue("DisplayName") as string,
                                key?.GetValue("ProductCode") as string,
                                key?.GetValue("Version") as string,
                                key?.GetValue("DownloadUrl") as string));
                        }
                    }
                }
            }
            // Nothing is merged here, so a name registered in both hives gives two entries.
            return addins;
        }
    }
}
