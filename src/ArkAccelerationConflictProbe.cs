/*
 * Collects one user's proxy and PAC settings from their registry hive, plus each network adapter
 * with its addresses, as plain dictionaries ready for JSON. Probe validates the SID, then reads
 * the registry and then the adapters through an ISource, updating a shared stage name and timings
 * map as it goes. Any exception becomes a Failure result that names the stage it hit and gives the
 * durations so far. EncodeResult turns either shape into ASCII-only JSON.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Diagnostics;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using Microsoft.Win32;

public static class ArkAccelerationConflictProbe {
    /// <summary>
    /// Lets Probe run against prepared records instead of the machine; Probe checks for nulls in
    /// whatever a source returns.
    /// </summary>
    public interface ISource {
        ProxySettings ReadRegistry(string userSid);
        IEnumerable<AdapterRecord> ReadAdapters();
    }
    public sealed class ProxySettings {
        public object Enabled;
        public object Pac;
    }
    public sealed class AddressRecord {
        public IPAddress Address;
        public IPAddress Mask;
    }
    public sealed class AdapterRecord {
        public string Name;
        public string Description;
        public string Type;
        public string Status;
        public IEnumerable<AddressRecord> Addresses;
    }
    private sealed class SystemSource : ISource {
        public ProxySettings ReadRegistry(string userSid) {
            // A null hive means nothing is loaded under HKEY_USERS for this SID, which is reported
            // as an error rather than as "no proxy".
            using (RegistryKey hive = Registry.Users.OpenSubKey(userSid, false)) {
                if (hive == null) {
                    throw new IOException("TUN_CONFLICT_USER_HIVE_MISSING");
                }
                using (RegistryKey proxy = hive.OpenSubKey(
                    @"Software\Microsoft\Windows\CurrentVersion\Internet Settings", false)) {
                    // A missing Internet Settings key is not an error: both values stay null,
                    // which Probe later reads as proxy disabled and an empty PAC URL.
                    if (proxy == null) {
                        return new ProxySettings();
                    }
                    return new ProxySettings {
                        Enabled = proxy.GetValue("ProxyEnable", null,
                            RegistryValueOptions.DoNotExpandEnvironmentNames),
                        Pac = proxy.GetValue("AutoConfigURL", null,
                            RegistryValueOptions.DoNotExpandEnvironmentNames)
                    };
                }
            }
        }
        /// <summary>
        /// Lazy iterator: adapters are read only when Probe enumerates them, so system errors
        /// surface inside the adapters stage and count toward its timing.
        /// </summary>
        public IEnumerable<AdapterRecord> ReadAdapters() {
            foreach (NetworkInterface adapter
                     in NetworkInterface.GetAllNetworkInterfaces()) {
                List<AddressRecord> addresses = new List<AddressRecord>();
                foreach (UnicastIPAddressInformation address
                         in adapter.GetIPProperties().UnicastAddresses) {
                    // IPv6 addresses get a null mask, which FormatAddress accepts because it
                    // requires a mask only for IPv4.
                    addresses.Add(new AddressRecord {
                        Address = address.Address,
                        Mask = address.Address.AddressFamily == AddressFamily.InterNetwork
                            ? address.IPv4Mask : null
                    });
                }
                yield return new AdapterRecord {
                    Name = adapter.Name,
                    Description = adapter.Description,
                    Type = adapter.NetworkInterfaceType.ToString(),
                    Status = adapter.OperationalStatus.ToString(),
                    Addresses = addresses
                };
            }
        }
    }
    /// <summary>
    /// The keys match Probe's stage names, so timings[stage] overwrites them, and a stage that
    /// never ran reports 0.
    /// </summary>
    private static Dictionary<string, object> Timings() {
        return new Dictionary<string, object> {
            {"registry", 0L}, {"adapters", 0L}
        };
    }
    public static string EncodeResult(Dictionary<string, object> result) {
        JavaScriptSerializer serializer = new JavaScriptSerializer {
            MaxJsonLength = 131072
        };
        string json = serializer.Serialize(result);
        StringBuilder escaped = new StringBuilder(json.Length);
        foreach (char character in json) {
            if (character <= 0x7f) {
                escaped.Append(character);
            } else {
                escaped.Append("\\u");
                escaped.Append(((int)character).ToString("x4",
                    CultureInfo.InvariantCulture));
            }
        }
        return escaped.ToString();
    }
    public static Dictionary<string, object> Failure(Exception error, string stage) {
        return Failure(error, stage, Timings());
    }
    private static Dictionary<string, object> Failure(
        Exception error, string stage, Dictionary<string, object> timings) {
        // Reports the HResult as eight uppercase hex digits, so -2147024894 becomes 0x80070002;
        // the exception message is not included.
        return new Dictionary<string, object> {
            {"error", new Dictionary<string, object> {
                {"stage", stage},
                {"type", error.GetType().Name},
                {"code", "0x" + error.HResult.ToString("X8",
                    CultureInfo.InvariantCulture)}
            }},
            {"stageDurationsMs", timings}
        };
    }
    /// <summary>
    /// Accepts S-1-5-21 or S-1-12-1 followed by exactly four numeric groups, so S-1-5-21-1-2-3-1001
    /// passes and S-1-5-18 fails. The pattern keeps any backslash out of the registry subkey name,
    /// and SecurityIdentifier then parses the string as well.
    /// </summary>
    private static void ValidateSid(string userSid) {
        if (userSid == null || !Regex.IsMatch(userSid,
                "^(?:S-1-5-21|S-1-12-1)-[0-9]+-[0-9]+-[0-9]+-[0-9]+$")) {
            throw new IOException("TUN_INVALID_CALLER_SID");
        }
        new SecurityIdentifier(userSid);
    }
    /// <summary>
    /// Null or blank gives 0, and array values are rejected. Anything else goes through
    /// Convert.ToInt32, so DWORD 1 or "1" gives 1, while a non-numeric string throws.
    /// </summary>
    private static int ProxyEnabled(object value) {
        if (value == null) {
            return 0;
        }
        if (value is string && ((string)value).Trim().Length == 0) {
            return 0;
        }
        if (value is Array) {
            throw new InvalidDataException("TUN_CONFLICT_PROXY_VALUE_INVALID");
        }
        return Convert.ToInt32(value, CultureInfo.InvariantCulture);
    }
    private static string PacUrl(object value) {
        if (value == null) return "";
        if (value is Array) { throw new InvalidDataException(
            "TUN_CONFLICT_PROXY_VALUE_INVALID"); }
        return Convert.ToString(value, CultureInfo.InvariantCulture);
    }
    public static string FormatAddress(AddressRecord value) {
        if (value == null || value.Address == null) {
            throw new InvalidDataException("TUN_CONFLICT_ADDRESS_INVALID");
        }
        string text = value.Address.ToString();
        if (value.Address.AddressFamily == AddressFamily.InterNetwork) {
            if (value.Mask == null) {
                throw new InvalidDataException("TUN_CONFLICT_MASK_MISSING");
            }
            if (value.Mask.ToString() == "255.255.255.252") {
                text += "/30";
            }
        }
        return text;
    }

    public static Dictionary<string, object> Probe(string userSid) {
        return Probe(userSid, new SystemSource());
    }

    public static Dictionary<string, object> Probe(string userSid, ISource source) {
        Dictionary<string, object> timings = Timings();
        Stopwatch measurement = new Stopwatch();
        // The stage must be set before each step starts, because the catch reports whichever stage
        // is current.
        string stage = "caller";
        try {
            ValidateSid(userSid);
            stage = "registry";
            measurement.Restart();
            ProxySettings proxy = source.ReadRegistry(userSid);
            if (proxy == null) { throw new InvalidDataException("TUN_CONFLICT_PROXY_INVALID"); }
            bool proxyEnabled = ProxyEnabled(proxy.Enabled) != 0;
            string pacUrl = PacUrl(proxy.Pac);
            // Stored only after both values are parsed, so conversion errors count toward the
            // registry time.
            timings[stage] = measurement.ElapsedMilliseconds;
            stage = "adapters";
            measurement.Restart();
            List<object> adapters = new List<object>();
            foreach (AdapterRecord adapter in source.ReadAdapters()) {
                // One malformed adapter fails the whole probe rather than being skipped.
                if (adapter == null || adapter.Name == null || adapter.Description == null ||
                        adapter.Type == null || adapter.Status == null || adapter.Addresses == null) {
                    throw new InvalidDataException("TUN_CONFLICT_ADAPTER_INVALID");
                }
                List<string> addresses = new List<string>();
                foreach (AddressRecord address in adapter.Addresses) {
                    addresses.Add(FormatAddress(address));
                }
                adapters.Add(new Dictionary<string, object> {
                    {"name", adapter.Name},
                    {"description", adapter.Description},
                    {"type", adapter.Type},
                    {"status", adapter.Status},
                    {"addresses", addresses.ToArray()}
                });
            }
            timings[stage] = measurement.ElapsedMilliseconds;
            return new Dictionary<string, object> {
                {"proxyEnabled", proxyEnabled},
                {"pacUrl", pacUrl},
                {"adapters", adapters.ToArray()},
                {"stageDurationsMs", timings}
            };
        } catch (Exception error) {
            // Caller validation is never timed, while a failed registry or adapters stage keeps
            // its partial elapsed time.
            if (stage == "registry" || stage == "adapters") {
                timings[stage] = measurement.ElapsedMilliseconds;
            }
            return Failure(error, stage, timings);
        }
    }
}
