/*
 * Scans a JSON configuration for the first tun inbound whose auto_route is false and that lists
 * route prefixes. It hands those prefixes back as a CoexistenceRoutes object and returns the
 * configuration text unchanged. The caller checks the prefixes with ValidateBeforeStart. Install
 * later finds the adapter and creates each route through the MSFT_NetRoute WMI class, and Release
 * deletes the created routes, newest first.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Management;
using System.Net;
using System.Net.NetworkInformation;
using System.Threading;
using System.Web.Script.Serialization;

namespace ArkTunStartupImplementation {
    /// <summary>
    /// Turns the sanitised configuration into the one the core starts, and tells whether the TUN coexists with another VPN.
    /// </summary>
    internal static class ArkTunStartupProfile {
        public static string Prepare(string configuration, string stateDir, List<IntPtr> configurationPointers, out CoexistenceRoutes pending) {
            pending = null;
            JavaScriptSerializer serializer = new JavaScriptSerializer { MaxJsonLength = 16777216, RecursionLimit = 100 };
            Dictionary<string, object> root;
            // Text that fails to parse, or whose top level is not an object (an array, for
            // example), becomes TUN_UNTRUSTED_CONFIG_JSON.
            try { root = (Dictionary<string, object>)serializer.DeserializeObject(configuration); } catch { throw new IOException("TUN_UNTRUSTED_CONFIG_JSON"); }
            object inbounds; IEnumerable values = root.TryGetValue("inbounds", out inbounds) ? inbounds as IEnumerable : null;
            // Missing or non-array inbounds leave pending null. A string is excluded explicitly
            // because it is itself enumerable.
            if (values == null || values is string) return configuration;
            foreach (object item in values) {
                Dictionary<string, object> inbound = item as Dictionary<string, object>; object value;
                // An inbound qualifies only if its type is exactly the string tun and its
                // auto_route is the boolean false. A missing key, or the string "false", skips the
                // inbound.
                if (inbound == null || !inbound.TryGetValue("type", out value) || !"tun".Equals(value)) continue;
                // auto_route false: the host, not the core, owns the routes of the TUN.
                if (!inbound.TryGetValue("auto_route", out value) || !false.Equals(value)) continue;
                List<string> prefixes = new List<string>();
                foreach (string key in new[] { "route_address", "inet4_route_address", "inet6_route_address" }) {
                    if (!inbound.TryGetValue(key, out value) || value == null) continue;
                    IEnumerable list = value as IEnumerable;
                    // Each key may hold a single value or an array. Values are converted with
                    // invariant culture, so a null array element becomes an empty string and fails
                    // validation later.
                    if (value is string || list == null) prefixes.Add(Convert.ToString(value, CultureInfo.InvariantCulture));
                    else foreach (object prefix in list) prefixes.Add(Convert.ToString(prefix, CultureInfo.InvariantCulture));
                }
                // An inbound with no prefixes is skipped, and the search moves on to the next one.
                if (prefixes.Count == 0) continue;
                object name; inbound.TryGetValue("interface_name", out name);
                // A non-string interface_name becomes a null alias, which FindAdapter will not
                // match. Only the first qualifying inbound is taken.
                pending = new CoexistenceRoutes(name as string, prefixes);
                break;
            }
            return configuration;
        }
    }

    /// <summary>
    /// Routes that the host lays on the TUN adapter itself when the TUN coexists with another VPN.
    /// </summary>
    internal sealed class CoexistenceRoutes {
        private const string Scope = @"root\StandardCimv2";
        private static readonly IPAddress Address = IPAddress.Parse("172.19.0.1");
        private static readonly IPAddress Mask = IPAddress.Parse("255.255.255.252");
        private readonly string alias;
        private readonly List<string> prefixes;
        private readonly List<string> installed = new List<string>();
        private int interfaceIndex;

        public CoexistenceRoutes(string alias, List<string> prefixes) { this.alias = alias; this.prefixes = prefixes; }

        public int Count { get { return prefixes.Count; } }

        private static bool IsIPv4Prefix(string prefix) {
            IPAddress address; string[] parts = prefix.Split('/'); int length;
            if (parts.Length != 2 || !IPAddress.TryParse(parts[0], out address) || !Int32.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out length) ||
                length > (address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork ? 32 : 128)) throw new IOException("TUN_COEXISTENCE_ROUTE_INVALID");
            return address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork;
        }

        public void ValidateBeforeStart() {
            // Runs only for its exceptions, so a bad prefix stops startup before the core starts.
            foreach (string prefix in prefixes) IsIPv4Prefix(prefix);
        }

        private int FindAdapter() {
            // Six scans with five 50 ms pauses give the adapter about a quarter second to appear
            // with its address.
            for (int attempt = 0; attempt < 6; attempt++) {
                if (attempt != 0) Thread.Sleep(50);
                foreach (NetworkInterface network in NetworkInterface.GetAllNetworkInterfaces()) {
                    if (network.OperationalStatus != OperationalStatus.Up || !String.Equals(network.Name, alias, StringComparison.OrdinalIgnoreCase)) continue;
                    IPInterfaceProperties properties = network.GetIPProperties();
                    foreach (UnicastIPAddressInformation unicast in properties.UnicastAddresses) {
                        if (!Address.Equals(unicast.Address) || !Mask.Equals(unicast.IPv4Mask)) continue;
                        IPv4InterfaceProperties ipv4 = properties.GetIPv4Properties();
                        if (ipv4 != null && ipv4.Index > 0) return ipv4.Index;
                    }
                }
            }
            throw new IOException("TUN_COEXISTENCE_ADAPTER_MISSING");
        }

        public int Install() {
            interfaceIndex = FindAdapter();
            using (ManagementClass routes = new ManagementClass(Scope, "MSFT_NetRoute", null)) {
                foreach (string prefix in prefixes) {
                    using (ManagementBaseObject input = routes.GetMethodParameters("Create")) {
                        input["DestinationPrefix"] = prefix;
                        input["InterfaceIndex"] = (uint)interfaceIndex;
                        // An unspecified next hop makes the route on-link through the TUN adapter.
                        // ActiveStore routes do not persist across restarts.
                        input["NextHop"] = IsIPv4Prefix(prefix) ? "0.0.0.0" : "::";
                        input["PolicyStore"] = "ActiveStore";
                        using (ManagementBaseObject output = routes.InvokeMethod("Create", input, null)) {
                            // A failed Create throws after the earlier prefixes were already added
                            // to installed, so Release can still undo them.
                            if (output == null || Convert.ToUInt32(output["ReturnValue"], CultureInfo.InvariantCulture) != 0) throw new IOException("TUN_COEXISTENCE_ROUTE_FAILED");
                        }
                    }
                    installed.Add(prefix);
                }
            }
            return interfaceIndex;
        }

        public void Release() {
            // Walks the list newest first and drops a prefix only after its rows are deleted. If a
            // delete throws, the remaining prefixes stay for another call. A route that is already
            // gone is skipped.
            for (int index = installed.Count - 1; index >= 0; index--) {
                string filter = " WHERE InterfaceIndex = " + interfaceIndex.ToString(CultureInfo.InvariantCulture) + " AND DestinationPrefix = '" + installed[index] + "'";
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(Scope, "SELECT * FROM MSFT_NetRoute" + filter))
                using (ManagementObjectCollection rows = searcher.Get()) {
                    foreach (ManagementObject row in rows) {
                        try { row.Delete(); }
                        catch (ManagementException ex) { if (ex.ErrorCode != ManagementStatus.NotFound) throw; }
                        finally { row.Dispose(); }
                    }
                }
                installed.RemoveAt(index);
            }
        }
    }
}
