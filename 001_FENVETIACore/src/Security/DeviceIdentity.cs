using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Runtime.InteropServices;
using System.Management;
using System.Net.NetworkInformation;
using Microsoft.Win32;
using FENVETIA.Core.Config;

namespace FENVETIA.Core.Security
{
    public static partial class DeviceIdentity
    {
        // Shape of a valid cached equipment id: five groups of five base-36 characters.
        private static readonly Regex IdShape = new Regex(
            @"^[0-9A-Z]{5}(-[0-9A-Z]{5}){4}$", RegexOptions.Compiled);

        /// <summary>
        /// The key lives under HKEY_CURRENT_USER, after passing through AppPaths.RegistryKey, so
        /// each Windows user keeps their own cached id.
        /// </summary>
        private const string IdentityKeyPath = @"Software\FENVETIA\Identity";
        private const string IdentityValueName = "EquipmentId";

        // The id is cached per user in the registry; a value of the wrong shape is ignored.
        private static string? TryLoadCachedId()
        {
            try
            {
                using var key = Registry.CurrentUser.OpenSubKey(AppPaths.RegistryKey(IdentityKeyPath), false);
                var fromRegistry = key?.GetValue(IdentityValueName)?.ToString();
                return fromRegistry != null && IdShape.IsMatch(fromRegistry) ? fromRegistry : null;
            }
            catch { /* unreadable or doesn't exist yet — recompute */ }
            return null;
        }

        private static void TryStoreCachedId(string id)
        {
            try
            {
                using var key = Registry.CurrentUser.CreateSubKey(AppPaths.RegistryKey(IdentityKeyPath));
                key!.SetValue(IdentityValueName, id, RegistryValueKind.String);
            }
            catch { /* best effort */ }
        }

        /// <summary>
        /// Returns the cached id when a well-shaped one exists; otherwise it computes and caches a
        /// new one. Every result matches IdShape: five base-36 segments of width 5 joined by
        /// hyphens.
        /// </summary>
        public static string GenerateEquipmentPass()
        {
            string SegmentFromSource(string source, int segmentIndex)
            {
                using var sha = SHA256.Create();
                // The segment index is part of the hashed input, so a source reused for several
                // segments still gives a different segment each time.
                var input = Encoding.UTF8.GetBytes(source + "|" + segmentIndex);
                var hash = sha.ComputeHash(input);
                // SHA-256 gives 32 bytes, so the offset stays within 0..23 and 8 bytes can always
                // be read. For segments 0 to 4 the offsets are 0, 7, 14, 21 and 28 % 24 = 4.
                var offset = (segmentIndex * 7) % (hash.Length - 8);
                var number = BitConverter.ToUInt64(hash, offset);
                // Only the low five base-36 digits of the 64-bit number are kept, 36^5 =
                // 60,466,176 values; higher digits are dropped.
                return ToBase36(number, 5);
            }

            string ToBase36(ulong value, int width)
            {
                const string chars = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ";
                var result = new char[width];
                for (int i = width - 1; i >= 0; i--)
                {
                    result[i] = chars[(int)(value % 36)];
                    value /= 36;
                }
                return new string(result);
            }

            // A cached id is reused only when it has the valid shape.
            var cached = TryLoadCachedId();
            if (cached != null) return cached;

            // Hardware serials and UUIDs from WMI and the registry; a probe that
            // fails yields an empty value and is skipped.
            var candidates = new System.Collections.Generic.List<string?>
            {
                ia("SELECT UUID FROM Win32_ComputerSystemProduct", "UUID"),
                ia("SELECT SerialNumber FROM Win32_BaseBoard", "SerialNumber"),
                ia("SELECT SerialNumber FROM Win32_BIOS", "SerialNumber"),
                ia("SELECT SerialNumber FROM Win32_DiskDrive", "SerialNumber"),
                ReadMachineGuid(),
                ia("SELECT ProcessorId FROM Win32_Processor", "ProcessorId"),
                ia("SELECT MACAddress FROM Win32_NetworkAdapter WHERE PhysicalAdapter = True AND MACAddress IS NOT NULL", "MACAddress"),
            };

            // A host with no readable source falls back to one host-derived value.
            var sources = candidates.Where(s => !string.IsNullOrWhiteSpace(s)).Select(s => s!).Distinct(StringComparer.Ordinal).Take(5).ToList();
            if (sources.Count == 0)
            {
                var seed = System.Environment.MachineName + "_" + System.Environment.UserDomainName;
                // Sanitize upper-cases the text and strips everything except A-Z and 0-9. If
                // nothing is left, a fixed seed keeps the list from staying empty.
                var fallback = Sanitize(seed);
                if (string.IsNullOrWhiteSpace(fallback)) fallback = "CIMADEVICE";
                sources.Add(fallback);
            }

            // Fewer than five sources are reused across the five segments; the
            // segment index keeps the segments distinct.
            int[] indices;
            // For example, 3 sources give segments built from sources 0,0,1,1,2. The probe order
            // above therefore decides which readings shape the id.
            switch (sources.Count)
            {
                case >= 5: indices = new[] { 0, 1, 2, 3, 4 }; break;
                case 4: indices = new[] { 0, 0, 1, 2, 3 }; break;
                case 3: indices = new[] { 0, 0, 1, 1, 2 }; break;
                case 2: indices = new[] { 0, 0, 0, 1, 1 }; break;
                default: indices = new[] { 0, 0, 0, 0, 0 }; break;
            }

            var segments = new string[5];
            for (int i = 0; i < 5; i++)
                segments[i] = SegmentFromSource(sources[indices[i]], i);

            var result = string.Join("-", segments);
            // The id is stored even when it came from the fallback seed. Later calls return it
            // unchanged while the registry value survives.
            TryStoreCachedId(result);
            return result;
        }

        internal static string Sanitize(string? s) => string.IsNullOrWhiteSpace(s) ? "" : Regex.Replace(s.ToUpperInvariant(), @"[^A-Z0-9]", "");

        internal static string? ReadMachineGuid()
        {
            try
            {
                // The 64-bit view is opened explicitly, so a 32-bit process reads the same
                // MachineGuid as a 64-bit one.
                using var key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
                    .OpenSubKey(@"SOFTWARE\Microsoft\Cryptography", false);
                var raw = Sanitize(key?.GetValue("MachineGuid")?.ToString());
                return string.IsNullOrWhiteSpace(raw) ? null : raw;
            }
            catch { return null; }
        }

        // The first non-empty value of one WMI property, sanitized like the MachineGuid; null
        // when the query fails or finds nothing.
        internal static string? ia(string query, string prop)
        {
            try
            {
                using var searcher = new ManagementObjectSearcher(query);
                using var results = searcher.Get();
                foreach (ManagementBaseObject mo in results)
                {
                    using (mo)
                    {
                        var raw = Sanitize(mo[prop]?.ToString());
                        if (!string.IsNullOrWhiteSpace(raw)) return raw;
                    }
                }
            }
            catch { /* WMI unavailable or the query failed */ }
            return null;
        }
    }
}
