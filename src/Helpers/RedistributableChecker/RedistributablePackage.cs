/*
 * Decides whether a Visual C++ runtime version is installed by looking up its registry key in the
 * Entries table and opening it under HKEY_LOCAL_MACHINE in the 32-bit view. The older versions
 * count as installed when the key exists. Newer ones also need an Installed value of 1, and the
 * versions that share the 14.0 key also need a Minor value at or above their threshold.
 */
using System.Collections.Generic;
using Microsoft.Win32;

namespace EasyPDF.Helpers.RedistributableChecker
{
    /// <summary>
    /// Finds a Visual C++ runtime by the registry entries its installer writes. They are read in
    /// the 32-bit view, where the installers write them on 64-bit Windows.
    /// </summary>
    public static class RedistributablePackage
    {
        /// <summary>
        /// Keys under this path are only checked for existence.
        /// </summary>
        private const string Products = @"SOFTWARE\Classes\Installer\Products\";
        /// <summary>
        /// Keys under this path carry the Installed and Minor values that are read below.
        /// </summary>
        private const string VisualStudio = @"SOFTWARE\Microsoft\VisualStudio\";

        /// <summary>
        /// Key and the lowest "Minor" value it must hold: -1 means the key only has to exist, 0
        /// that its "Installed" value is 1. The 2015, 2017 and 2015-2019 runtimes share one key
        /// (version 14.x), told apart by their minor version.
        /// </summary>
        private static readonly Dictionary<RedistributablePackageVersion, KeyValuePair<string, int>> Entries = new Dictionary<RedistributablePackageVersion, KeyValuePair<string, int>>
        {
            { RedistributablePackageVersion.VC2005x86, new KeyValuePair<string, int>(Products + "c1c4f01781cc94c4c8fb1542c0981a2a", -1) },
            { RedistributablePackageVersion.VC2005x64, new KeyValuePair<string, int>(Products + "1af2a8da7e60d0b429d7e6453b3d0182", -1) },
            { RedistributablePackageVersion.VC2008x86, new KeyValuePair<string, int>(Products + "6E815EB96CCE9A53884E7857C57002F0", -1) },
            { RedistributablePackageVersion.VC2008x64, new KeyValuePair<string, int>(Products + "67D6ECF5CD5FBA732B8B22BAC8DE1B4D", -1) },
            { RedistributablePackageVersion.VC2010x86, new KeyValuePair<string, int>(VisualStudio + @"10.0\VC\VCRedist\x86", 0) },
            { RedistributablePackageVersion.VC2010x64, new KeyValuePair<string, int>(VisualStudio + @"10.0\VC\VCRedist\x64", 0) },
            { RedistributablePackageVersion.VC2012x86, new KeyValuePair<string, int>(VisualStudio + @"11.0\VC\Runtimes\x86", 0) },
            { RedistributablePackageVersion.VC2012x64, new KeyValuePair<string, int>(VisualStudio + @"11.0\VC\Runtimes\x64", 0) },
            { RedistributablePackageVersion.VC2013x86, new KeyValuePair<string, int>(VisualStudio + @"12.0\VC\Runtimes\x86", 0) },
            { RedistributablePackageVersion.VC2013x64, new KeyValuePair<string, int>(VisualStudio + @"12.0\VC\Runtimes\x64", 0) },
            { RedistributablePackageVersion.VC2015x86, new KeyValuePair<string, int>(VisualStudio + @"14.0\VC\Runtimes\x86", 0) },
            { RedistributablePackageVersion.VC2015x64, new KeyValuePair<string, int>(VisualStudio + @"14.0\VC\Runtimes\x64", 0) },
            { RedistributablePackageVersion.VC2017x86, new KeyValuePair<string, int>(VisualStudio + @"14.0\VC\Runtimes\x86", 10) },
            { RedistributablePackageVersion.VC2017x64, new KeyValuePair<string, int>(VisualStudio + @"14.0\VC\Runtimes\x64", 10) },
            { RedistributablePackageVersion.VC2015to2019x86, new KeyValuePair<string, int>(VisualStudio + @"14.0\VC\Runtimes\x86", 20) },
            { RedistributablePackageVersion.VC2015to2019x64, new KeyValuePair<string, int>(VisualStudio + @"14.0\VC\Runtimes\x64", 20) }
        };

        public static bool IsInstalled(RedistributablePackageVersion version)
        {
            // A version that is missing from Entries makes the indexer throw KeyNotFoundException.
            var entry = Entries[version];
            // On 32-bit Windows the 32-bit view is the only view, so the same paths work there.
            using (var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
            using (var key = baseKey.OpenSubKey(entry.Key))
            {
                // A missing key gives false for every entry, and an entry of -1 stops here with
                // true.
                if (key == null || entry.Value < 0)
                    return key != null;
                // Both values must be DWORDs, which GetValue returns as int, so a string value
                // fails the test. Example: the 14.0 x86 key with Installed 1 and Minor 15 passes
                // VC2015x86 (0) and VC2017x86 (10) but not VC2015to2019x86 (20).
                return key.GetValue("Installed") is int installed && installed == 1
                    && (entry.Value == 0 || key.GetValue("Minor") is int minor && minor >= entry.Value);
            }
        }
    }
}
