using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Management;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;

public static class ArkTunNativeAdapters {
    private const string Scope = @"root\StandardCimv2";
    /// <summary>
    /// Matched case-insensitively against InterfaceDescription; every alternative but the last is
    /// unanchored, so a substring anywhere in the description is enough.
    /// </summary>
    private const string OwnDescription = @"Wintun|sing-box|singbox|ralnebex|Xray Tunnel|^JaltaNix-tun Tunnel(?: #\d+)?$";
    /// <summary>
    /// Anchored pattern: the whole description must be this name, optionally followed by a numbered
    /// " #n" suffix.
    /// </summary>
    private const string SharedDescription = @"^speed-tun Tunnel(?: #\d+)?$";
    private const string SharedAlias = "speed-tun";
    /// <summary>
    /// Used only by DisableConflicts, as a fallback when InterfaceType is not 131; substring
    /// matches, with word boundaries on the two short tokens.
    /// </summary>
    private const string ConflictDescription = @"wintun|wireguard|tunnel|\btap\b|\btun\b|vpn|clash|mihomo|sing[- ]?box|stun|surge|tailscale|zerotier|outline|hysteria|nekoray|v2ray";
    /// <summary>
    /// Snapshot of one selected adapter row; Instance stays live and must be disposed by whoever
    /// holds the list.
    /// </summary>
    private sealed class Adapter { public string Id; public uint Index; public bool Up, Shared, HasOwnAddress; public ManagementObject Instance; }
    /// <summary>
    /// Identity of an adapter disabled by DisableConflicts (GUID, exact description, WMI relative
    /// path) plus the capture routes it had beforehand, all of which must reappear for a restore to
    /// count.
    /// </summary>
    public sealed class DisabledAdapter {
        public readonly Guid Id;
        private readonly string description;
        private readonly string instancePath;
        private readonly HashSet<string> routes;
        public int ExpectedRouteCount { get { return routes.Count; } }

        /// <summary>
        /// Reads the description and relative path from the live row; the caller's route set is
        /// stored as is.
        /// </summary>
        public DisabledAdapter(Guid id, ManagementObject adapter, HashSet<string> captureRoutes)
            : this(id, Value(adapter, "InterfaceDescription"), adapter.Path.RelativePath, captureRoutes) {
        }

        private DisabledAdapter(Guid id, string description, string instancePath, HashSet<string> captureRoutes) {
            Id = id;
            this.description = description;
            this.instancePath = instancePath;
            routes = captureRoutes;
        }

        /// <summary>
        /// Keys and shapes here are exactly what FromJournal reads back; the route set becomes a
        /// string array.
        /// </summary>
        public Dictionary<string, object> ToJournal() {
            return new Dictionary<string, object> {
                { "id", Id.ToString("D") },
                { "description", description },
                { "instance", instancePath },
                { "routes", new List<string>(routes).ToArray() }
            };
        }

        /// <summary>
        /// Any bad GUID, Guid.Empty, empty description or path, a routes value that is not an
        /// object[], or more than 16 routes throws IOException.
        /// </summary>
        public static DisabledAdapter FromJournal(Dictionary<string, object> value) {
            Guid id;
            string description = value["description"] as string;
            string instancePath = value["instance"] as string;
            object[] routeValues = value["routes"] as object[];
            if (!Guid.TryParseExact(value["id"] as string, "D", out id) || id == Guid.Empty ||
                String.IsNullOrEmpty(description) || String.IsNullOrEmpty(instancePath) ||
                routeValues == null || routeValues.Length > 16) {
                throw new IOException("CONFLICT_JOURNAL_INVALID");
            }
            HashSet<string> routes = new HashSet<string>();
            // Duplicate routes collapse in the set, so ExpectedRouteCount can be lower than the
            // journal's array length.
            foreach (object routeValue in routeValues) {
                string route = routeValue as string;
                if (String.IsNullOrEmpty(route)) throw new IOException("CONFLICT_JOURNAL_INVALID");
                routes.Add(route);
            }
            return new DisabledAdapter(id, description, instancePath, routes);
        }

        /// <summary>
        /// Accepts null; the description must match exactly and the path case-insensitively, and
        /// the row must still report HardwareInterface false.
        /// </summary>
        public bool MatchesIdentity(ManagementObject adapter) {
            return adapter != null && ArkTunNativeAdapters.IsVirtual(adapter) &&
                String.Equals(Value(adapter, "InterfaceDescription"), description, StringComparison.Ordinal) &&
                String.Equals(adapter.Path.RelativePath, instancePath, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns null on success, or the first failing check in this order; for example, admin up
        /// with operational status 2 yields "oper-not-up" without any route query. Routes are
        /// recaptured with a usable address required, so a route only counts if its family also has
        /// a usable address.
        /// </summary>
        public string RestoreFailure(ManagementObject adapter, RollbackAdapterState state) {
            if (!MatchesIdentity(adapter)) return "identity-mismatch";
            if (Number(adapter, "InterfaceAdminStatus") != 1) return "admin-not-up";
            if (Number(adapter, "InterfaceOperationalStatus") != 1) return "oper-not-up";
            bool ownAddress;
            HashSet<string> current = CaptureRoutes(adapter, out ownAddress);
            if (state != null) {
                int matched = 0;
                // The matched count is recorded even when the subset check fails; for example, 2
                // of 3 expected routes gives 2 and "address-or-routes-missing".
                foreach (string route in routes) { if (current.Contains(route)) matched++; }
                state.MatchedRouteCount = matched;
            }
            return routes.IsSubsetOf(current) ? null : "address-or-routes-missing";
        }
    }
    /// <summary>
    /// Per-adapter diagnostics filled by RestoreDisabled, matched to its DisabledAdapter by
    /// reference; a null field means the value was not observed in the latest pass.
    /// </summary>
    public sealed class RollbackAdapterState {
        public readonly DisabledAdapter Target;
        public uint? InterfaceIndex;
        public uint? AdminStatus;
        public uint? OperStatus;
        public uint? MediaConnectState;
        public bool? MediaDisconnected;
        public int? MatchedRouteCount;
        public string Result = "not-inspected";

        public RollbackAdapterState(DisabledAdapter target) {
            Target = target;
        }

        /// <summary>
        /// Clears observations at the start of each pass so values from an earlier pass are not
        /// reported; Result is left alone.
        /// </summary>
        public void BeginInspection() {
            InterfaceIndex = null;
            AdminStatus = null;
            OperStatus = null;
            MediaConnectState = null;
            MediaDisconnected = null;
            MatchedRouteCount = null;
        }

        /// <summary>
        /// Zero means "not read", because Number returns 0 for a missing or unparseable property;
        /// any exception is swallowed, so a partly read row keeps the fields already set.
        /// </summary>
        public void Observe(ManagementObject adapter, uint admin) {
            if (admin != 0) AdminStatus = admin;
            try {
                uint index = Number(adapter, "InterfaceIndex");
                uint oper = Number(adapter, "InterfaceOperationalStatus");
                if (index != 0) InterfaceIndex = index;
                if (oper != 0) OperStatus = oper;
                uint mediaState;
                if (UInt32.TryParse(Value(adapter, "MediaConnectState"), out mediaState)) MediaConnectState = mediaState;
                if (adapter["OperationalStatusDownMediaDisconnected"] is bool) MediaDisconnected = (bool)adapter["OperationalStatusDownMediaDisconnected"];
            } catch {
            }
        }
    }

    /// <summary>
    /// The WQL text is concatenated, so a non-empty filter must start with a space, as in " WHERE
    /// ...". Returned rows are not disposed here.
    /// </summary>
    private static List<ManagementObject> Query(string name, string filter = "") {
        List<ManagementObject> result = new List<ManagementObject>();
        using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(Scope, "SELECT * FROM " + name + filter))
        using (ManagementObjectCollection rows = searcher.Get())
            foreach (ManagementObject row in rows) result.Add(row);
        return result;
    }
    /// <summary>
    /// A null property becomes "", so comparisons and parsing fail softly instead of throwing.
    /// </summary>
    private static string Value(ManagementObject row, string name) { object value = row[name]; return value == null ? "" : value.ToString(); }
    /// <summary>
    /// Returns 0 for missing or non-numeric values, and callers treat 0 as unknown; an
    /// InterfaceIndex of 0, for example, makes CaptureRoutes return nothing.
    /// </summary>
    private static uint Number(ManagementObject row, string name) { uint value; return UInt32.TryParse(Value(row, name), out value) ? value : 0; }
    private static bool IsSharedTun(ManagementObject row) {
        return Matches(Value(row, "InterfaceDescription"), SharedDescription) || String.Equals(Value(row, "Name"), SharedAlias, StringComparison.OrdinalIgnoreCase);
    }
    private static void DisposeRows(List<ManagementObject> rows) { foreach (ManagementObject row in rows) row.Dispose(); }
    private static List<Adapter> Targets(string[] knownIds, bool running) {
        HashSet<Guid> ids = new HashSet<Guid>();
        foreach (string value in knownIds) { Guid id; if (Guid.TryParse(value, out id)) ids.Add(id); }
        HashSet<uint> ownAdapters = new HashSet<uint>();
        List<ManagementObject> addresses = Query("MSFT_NetIPAddress", "");
        try {
            foreach (ManagementObject address in addresses)
                if (Value(address, "IPAddress") == "172.19.0.1" && Number(address, "PrefixLength") == 30) ownAdapters.Add(Number(address, "InterfaceIndex"));
        }
        finally { DisposeRows(addresses); }
        List<Adapter> targets = new List<Adapter>();
        foreach (ManagementObject row in Query("MSFT_NetAdapter", "")) {
            string id = Value(row, "InterfaceGuid");
            uint index = Number(row, "InterfaceIndex");
            Guid parsedId;
            bool own = Matches(Value(row, "InterfaceDescription"), OwnDescription);
            bool shared = IsSharedTun(row);
            bool up = Number(row, "InterfaceOperationalStatus") == 1;
            // Remembered GUIDs only count outside running mode; IsRunning passes none anyway.
            bool known = !running && Guid.TryParse(id, out parsedId) && ids.Contains(parsedId);
            bool hasAddress = ownAdapters.Contains(index);
            // Example: running, shared, holds the address and is up gives a target; running,
            // own-described, holds the address but is down is disposed by the next check.
            bool target = shared ? known || (running && hasAddress) : own && (hasAddress || known);
            if (target && (!running || up))
                targets.Add(new Adapter { Id = id, Index = index, Up = up, Shared = shared, HasOwnAddress = hasAddress, Instance = row });
            else row.Dispose();
        }
        return targets;
    }
    public static bool IsRunning() {
        List<Adapter> targets = Targets(new string[0], true);
        try { return targets.Count > 0; }
        finally { foreach (Adapter target in targets) target.Instance.Dispose(); }
    }
    /// <summary>
    /// Unparseable entries in ids are ignored; only the GUID strings of selected adapters are
    /// returned.
    /// </summary>
    public static Dictionary<string, object> Capture(string[] ids) {
        List<Adapter> targets = Targets(ids ?? new string[0], false);
        List<string> result = new List<string>();
        try { foreach (Adapter target in targets) result.Add(target.Id); }
        finally { foreach (Adapter target in targets) target.Instance.Dispose(); }
        return new Dictionary<string, object> { { "ids", result.ToArray() } };
    }
    public static Dictionary<string, object> Inspect(string[] ids) {
        List<Adapter> targets = Targets(ids ?? new string[0], false);
        HashSet<uint> indexes = new HashSet<uint>();
        List<string> result = new List<string>();
        bool residue = false;
        foreach (Adapter target in targets) { indexes.Add(target.Index); result.Add(target.Id); if (target.HasOwnAddress) residue = true; target.Instance.Dispose(); }
        List<ManagementObject> routes = Query("MSFT_NetRoute", "");
        try {
            foreach (ManagementObject route in routes) {
                string destination = Value(route, "DestinationPrefix");
                if (indexes.Contains(Number(route, "InterfaceIndex")) && Number(route, "AddressFamily") == 2 &&
                    destination != "224.0.0.0/4" && destination != "255.255.255.255/32")
                    residue = true;
            }
        }
        finally { DisposeRows(routes); }
        return new Dictionary<string, object> { { "ids", result.ToArray() }, { "hasResidue", residue } };
    }
    public static bool Repair(string[] ids, bool preserveActiveRoute) {
        List<Adapter> targets = Targets(ids ?? new string[0], false);
        List<ManagementObject> routes = null, addresses = null;
        try {
            // All checks finish before any deletion, so a refusal leaves every target unchanged; a
            // TUN_RESIDUE_CHANGED IOException from the check propagates to the caller.
            foreach (Adapter target in targets) if ((preserveActiveRoute || target.Shared) && HasActiveResidueRoute(target)) return false;
            routes = Query("MSFT_NetRoute", "");
            addresses = Query("MSFT_NetIPAddress", "");
            foreach (Adapter target in targets) {
                // Each deletion is best-effort, so one failing row does not stop the rest.
                foreach (ManagementObject route in routes) if (Number(route, "InterfaceIndex") == target.Index && Number(route, "AddressFamily") == 2) { try { route.Delete(); } catch { } }
                foreach (ManagementObject address in addresses) if (Number(address, "InterfaceIndex") == target.Index && Value(address, "IPAddress") == "172.19.0.1" && Number(address, "PrefixLength") == 30) { try { address.Delete(); } catch { } }
                // The Disable call's return value is not examined.
                try { target.Instance.InvokeMethod("Disable", null); } catch { }
            }
            return true;
        }
        finally {
            if (routes != null) DisposeRows(routes);
            if (addresses != null) DisposeRows(addresses);
            foreach (Adapter target in targets) target.Instance.Dispose();
        }
    }
    private static bool Matches(string value, string pattern) { return Regex.IsMatch(value, pattern, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant); }
    /// <summary>
    /// Returns the first row whose GUID matches, disposing all others, or null when none matches;
    /// the caller disposes the returned row.
    /// </summary>
    private static ManagementObject FindAdapter(Guid id) {
        List<ManagementObject> rows = Query("MSFT_NetAdapter", "");
        ManagementObject match = null;
        foreach (ManagementObject row in rows) {
            Guid rowId;
            if (match == null && Guid.TryParse(Value(row, "InterfaceGuid"), out rowId) && rowId == id) match = row;
            else row.Dispose();
        }
        return match;
    }
    /// <summary>
    /// Only an explicit false counts as virtual; a missing property is treated as hardware.
    /// </summary>
    private static bool IsVirtual(ManagementObject row) { return row["HardwareInterface"] is bool && !(bool)row["HardwareInterface"]; }
    private static bool HasUsableAddress(string value, uint family) {
        IPAddress address;
        if (!IPAddress.TryParse(value, out address) || IPAddress.IsLoopback(address)) return false;
        byte[] octets = address.GetAddressBytes();
        if (family == 2 && address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork) return !address.Equals(IPAddress.Any) && octets[0] < 224 && (octets[0] != 169 || octets[1] != 254);
        return family == 23 && address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6 &&
            !address.Equals(IPAddress.IPv6Any) && !address.IsIPv6LinkLocal && octets[0] != 255;
    }
    /// <summary>
    /// Default routes, or the halves that together cover the default route, plus 2000::/3 for IPv6;
    /// callers pass lowercased destinations.
    /// </summary>
    private static bool IsCaptureRoute(uint family, string destination) {
        return family == 2 && (destination == "0.0.0.0/0" || destination == "0.0.0.0/1" || destination == "128.0.0.0/1") ||
            family == 23 && (destination == "::/0" || destination == "::/1" || destination == "8000::/1" || destination == "2000::/3");
    }
    /// <summary>
    /// Refreshes the row and throws TUN_RESIDUE_CHANGED if it is no longer the same virtual adapter
    /// with the same GUID and index. Otherwise it is active when operationally up and either shared
    /// or holding any capture route, with no usable address required.
    /// </summary>
    private static bool HasActiveResidueRoute(Adapter target) {
        ManagementObject adapter = target.Instance;
        adapter.Get();
        Guid parsedId, rowId;
        if (!IsVirtual(adapter) || !Guid.TryParse(target.Id, out parsedId) ||
            !Guid.TryParse(Value(adapter, "InterfaceGuid"), out rowId) || parsedId != rowId ||
            Number(adapter, "InterfaceIndex") != target.Index)
            throw new IOException("TUN_RESIDUE_CHANGED");
        bool ownAddress;
        return Number(adapter, "InterfaceOperationalStatus") == 1 &&
            (target.Shared || CaptureRoutes(adapter, out ownAddress, false).Count > 0);
    }
    private static HashSet<string> CaptureRoutes(ManagementObject adapter, out bool own, bool requireUsableAddress = true) {
        uint index = Number(adapter, "InterfaceIndex");
        HashSet<string> result = new HashSet<string>();
        own = false;
        if (index == 0) return result;
        string filter = " WHERE InterfaceIndex = " + index.ToString(CultureInfo.InvariantCulture) + " AND Store = 1";
        HashSet<uint> hostFamilies = new HashSet<uint>();
        if (requireUsableAddress) {
            List<ManagementObject> addresses = Query("MSFT_NetIPAddress", filter);
            try {
                foreach (ManagementObject address in addresses) {
                    string value = Value(address, "IPAddress");
                    uint family = Number(address, "AddressFamily");
                    if (HasUsableAddress(value, family)) hostFamilies.Add(family);
                    if (value == "172.19.0.1" && Number(address, "PrefixLength") == 30 && !IsSharedTun(adapter) &&
                        Matches(Value(adapter, "InterfaceDescription"), OwnDescription)) own = true;
                }
            }
            finally { DisposeRows(addresses); }
            // With no usable address in either family, returns empty without querying routes.
            if (hostFamilies.Count == 0) return result;
        }
        List<ManagementObject> routes = Query("MSFT_NetRoute", filter);
        try {
            foreach (ManagementObject route in routes) {
                uint family = Number(route, "AddressFamily");
                string destination = Value(route, "DestinationPrefix").ToLowerInvariant();
                if ((!requireUsableAddress || hostFamilies.Contains(family)) && IsCaptureRoute(family, destination)) result.Add(destination);
            }
            return result;
        }
        finally { DisposeRows(routes); }
    }
    /// <summary>
    /// Returns the method's ReturnValue, where 0 means success for the callers; a missing result
    /// object or value throws IOException.
    /// </summary>
    private static uint ChangeAdminState(ManagementObject row, string method) {
        using (ManagementBaseObject output = row.InvokeMethod(method, null, null)) {
            if (output == null || output["ReturnValue"] == null) throw new IOException("TUN_ADAPTER_RESULT_MISSING");
            return Convert.ToUInt32(output["ReturnValue"], CultureInfo.InvariantCulture);
        }
    }
    /// <summary>
    /// Polls every 100 ms until the earlier of expires and 1500 ms from now, always checking at
    /// least once. Success is the same identity reporting admin-down; without requireAdminDown, a
    /// vanished adapter or operational status above 1 also counts.
    /// </summary>
    private static bool ConfirmDisabled(DisabledAdapter target, long expires, bool requireAdminDown) {
        long verificationDeadline = Math.Min(expires, NowMilliseconds() + 1500);
        do {
            using (ManagementObject row = FindAdapter(target.Id)) {
                if ((target.MatchesIdentity(row) && Number(row, "InterfaceAdminStatus") == 2) || (!requireAdminDown && (row == null || Number(row, "InterfaceOperationalStatus") > 1))) return true;
            }
            if (NowMilliseconds() >= verificationDeadline) break;
            Thread.Sleep(100);
        }
        while (NowMilliseconds() < verificationDeadline);
        return false;
    }
    /// <summary>
    /// Per-adapter gate for Enable calls: at most 3 attempts, at least 250 ms apart on the restore
    /// stopwatch, stopping once a result is not one of the listed transient codes.
    /// </summary>
    private sealed class ConflictEnableRetry {
        private const int maxAttempts = 3;
        private const int retryDelayMs = 250;
        private const uint errorNotReady = 21;
        private const uint errorBusy = 170;
        private const uint errorNotFound = 1168;
        private const uint errorRetry = 1237;
        private const uint wmiNotFound = 0x80041002;
        private int attempts;
        private long retryAtMs;
        public bool Settled;

        public void TryEnable(long elapsedMs, Func<uint> enable) {
            if (Settled || attempts >= maxAttempts || elapsedMs < retryAtMs) return;
            attempts++;
            retryAtMs = elapsedMs + retryDelayMs;
            uint code;
            try { code = enable(); }
            catch (ManagementException exception) { code = (uint)exception.ErrorCode; }
            catch (Win32Exception exception) { code = (uint)exception.NativeErrorCode; }
            catch { Settled = true; throw; }
            // Unwraps Win32-facility HRESULTs; for example, 0x80070490 becomes 1168, which stays
            // unsettled and is retried.
            if ((code & 0xffff0000u) == 0x80070000u) code &= 0xffffu;
            // Zero and every code outside the transient list settle the gate, so no further Enable
            // is attempted.
            Settled = code != errorNotReady && code != errorBusy && code != errorNotFound && code != errorRetry &&
                code != wmiNotFound;
        }
    }
    /// <summary>
    /// Polls the pending adapters for up to 8000 ms. A missing adapter keeps waiting; an identity
    /// mismatch fails permanently; admin-down triggers gated Enable calls; admin-up must pass
    /// RestoreFailure. Returns true only when nothing mismatched and nothing is still pending.
    /// </summary>
    public static bool RestoreDisabled(List<DisabledAdapter> changed, Action<string> diagnostic = null, List<RollbackAdapterState> states = null) {
        Stopwatch restoreTimer = Stopwatch.StartNew();
        bool restored = true;
        List<DisabledAdapter> pending = new List<DisabledAdapter>(changed);
        Dictionary<Guid, ConflictEnableRetry> retries = new Dictionary<Guid, ConflictEnableRetry>();
        foreach (DisabledAdapter target in changed) retries[target.Id] = new ConflictEnableRetry();
        Dictionary<Guid, string> lastReason = new Dictionary<Guid, string>();
        while (pending.Count > 0) {
            // Walks backwards so RemoveAt does not skip the next entry.
            for (int index = pending.Count - 1; index >= 0; index--) {
                DisabledAdapter target = pending[index];
                RollbackAdapterState state = states == null ? null : states.Find(value => ReferenceEquals(value.Target, target));
                if (state != null) state.BeginInspection();
                // Set before anything that can throw, so an exception swallowed below is reported
                // as this reason.
                lastReason[target.Id] = "inspection-failed";
                try {
                    using (ManagementObject adapter = FindAdapter(target.Id)) {
                        if (adapter == null) { lastReason[target.Id] = "adapter-not-found"; continue; }
                        // Removed from pending so it is not retried, but the overall result
                        // becomes false.
                        if (!target.MatchesIdentity(adapter)) { lastReason[target.Id] = "identity-mismatch"; restored = false; pending.RemoveAt(index); continue; }
                        uint admin = Number(adapter, "InterfaceAdminStatus");
                        if (state != null) state.Observe(adapter, admin);
                        ConflictEnableRetry retry = retries[target.Id];
                        if (admin == 2) {
                            lastReason[target.Id] = "admin-down";
                            if (restoreTimer.ElapsedMilliseconds < 8000)
                                retry.TryEnable(restoreTimer.ElapsedMilliseconds, () => ChangeAdminState(adapter, "Enable"));
                        }
                        else if (admin == 1) {
                            // Once admin is up, Enable is never called again, even if routes are
                            // still missing.
                            retry.Settled = true;
                            string failure = target.RestoreFailure(adapter, state);
                            if (failure == null) { lastReason.Remove(target.Id); pending.RemoveAt(index); }
                            else lastReason[target.Id] = failure;
                        }
                        else lastReason[target.Id] = "admin-not-up";
                    }
                }
                catch { }
            }
            long remaining = 8000 - restoreTimer.ElapsedMilliseconds;
            if (pending.Count == 0 || remaining <= 0) break;
            Thread.Sleep((int)Math.Min(100, remaining));
        }
        // Only distinct reason tokens are reported, without adapter ids.
        if (diagnostic != null && lastReason.Count > 0) {
            HashSet<string> reasons = new HashSet<string>(lastReason.Values);
            foreach (string reason in reasons) diagnostic("conflict-tun:restore-unconfirmed reason=" + reason);
        }
        // States whose adapter has no remaining reason are marked "restored".
        if (states != null) foreach (RollbackAdapterState state in states) { string reason; state.Result = lastReason.TryGetValue(state.Target.Id, out reason) ? reason : "restored"; }
        return restored && pending.Count == 0;
    }
    /// <summary>
    /// Accepts Win32 code 5, its HRESULT form and the WMI access-denied status, since codes arrive
    /// from return values and from both exception types.
    /// </summary>
    private static bool AccessDenied(uint code) { return code == 5 || code == 0x80070005 || code == 0x80041003; }
    /// <summary>
    /// Unix-epoch milliseconds in UTC; the expires arguments use the same scale.
    /// </summary>
    private static long NowMilliseconds() { return (DateTime.UtcNow.Ticks - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).Ticks) / TimeSpan.TicksPerMillisecond; }
    /// <summary>
    /// Accepts 1 to 16 "D"-format GUIDs and an absolute deadline no more than 15 s ahead. Adapters
    /// that are absent, not up or without usable capture routes are skipped. The first failure
    /// rolls back everything changed so far and returns "ERROR|CONFLICT_TUN|reason|id|code";
    /// otherwise it returns "OK" with changed holding the disabled adapters.
    /// </summary>
    public static string DisableConflicts(string[] values, long expires, bool requireAdminDown, out List<DisabledAdapter> changed,
                                          Action<List<DisabledAdapter>> beforeDisable = null) {
        changed = new List<DisabledAdapter>();
        List<Guid> ids = new List<Guid>();
        HashSet<Guid> seen = new HashSet<Guid>();
        long start = NowMilliseconds();
        // Example: start 1000 with expires 17000 exceeds 16000 and is rejected as timeout before
        // any adapter is touched.
        if (expires < start || expires > start + 15000) return "ERROR|CONFLICT_TUN|timeout||";
        if (values.Length == 0 || values.Length > 16) return "ERROR|CONFLICT_TUN|invalidTarget||";
        foreach (string value in values) {
            Guid id;
            if (!Guid.TryParseExact(value, "D", out id) || id == Guid.Empty) return "ERROR|CONFLICT_TUN|invalidTarget||";
            // Duplicates are dropped, keeping first-seen order.
            if (seen.Add(id)) ids.Add(id);
        }
        foreach (Guid id in ids) {
            // This reason is reported if a generic exception is swallowed before any other reason
            // is assigned.
            string reason = "verificationFailed";
            uint code = 0;
            try {
                using (ManagementObject row = FindAdapter(id)) {
                    if (row == null || Number(row, "InterfaceOperationalStatus") != 1) continue;
                    uint index = Number(row, "InterfaceIndex");
                    bool ownAddress;
                    HashSet<string> expected = CaptureRoutes(row, out ownAddress);
                    if (expected.Count == 0) continue;
                    // Re-reads the row after the route queries so changes made meanwhile are
                    // caught; NotFound means the adapter vanished and is skipped.
                    try { row.Get(); }
                    catch (ManagementException exception) {
                        if (exception.ErrorCode == ManagementStatus.NotFound) continue;
                        throw;
                    }
                    if (Number(row, "InterfaceOperationalStatus") != 1) continue;
                    string description = Value(row, "InterfaceDescription");
                    Guid rowId;
                    // Refuses anything that changed identity, holds the program's own address, is
                    // hardware, is not admin-up, matches teredo, isatap or 6to4, or fails both the
                    // type and description tests.
                    if (ownAddress || Number(row, "InterfaceIndex") != index ||
                        !Guid.TryParse(Value(row, "InterfaceGuid"), out rowId) || rowId != id ||
                        !IsVirtual(row) || Number(row, "InterfaceAdminStatus") != 1 ||
                        Matches(description, "teredo|isatap|6to4") ||
                        (Number(row, "InterfaceType") != 131 && !Matches(description, ConflictDescription))) {
                        reason = "stateChanged";
                    }
                    else if (expires < NowMilliseconds()) { reason = "timeout"; }
                    else {
                        reason = "disableFailed";
                        // The record is added and beforeDisable runs before the Disable call, so a
                        // callback that persists the list, for example through ToJournal, already
                        // includes this adapter.
                        DisabledAdapter disabled = new DisabledAdapter(id, row, expected);
                        changed.Add(disabled);
                        if (beforeDisable != null) beforeDisable(changed);
                        code = ChangeAdminState(row, "Disable");
                        if (code == 0) {
                            reason = "verificationFailed";
                            // Expiry is checked after confirmation, so even a confirmed disable
                            // that finishes late is reported as timeout and rolled back.
                            bool disabledBeforeExpiry = ConfirmDisabled(disabled, expires, requireAdminDown);
                            if (expires < NowMilliseconds()) { reason = "timeout"; }
                            else {
                                // Success leaves this adapter disabled in changed and moves on to
                                // the next id.
                                if (disabledBeforeExpiry) continue;
                                reason = "disableFailed";
                            }
                        }
                        else if (AccessDenied(code)) { reason = "accessDenied"; }
                    }
                }
            }
            catch (UnauthorizedAccessException) { reason = "accessDenied"; }
            catch (ManagementException exception) { code = (uint)exception.ErrorCode; if (AccessDenied(code)) reason = "accessDenied"; }
            catch (Win32Exception exception) { code = (uint)exception.NativeErrorCode; if (AccessDenied(code)) reason = "accessDenied"; }
            catch (Exception) { }
            // Every failure rolls back all adapters disabled in this call, including earlier
            // successes; a failed rollback overrides the reason.
            if (!RestoreDisabled(changed, null, null)) reason = "rollbackFailed";
            // code is the Disable return value or the exception's error code, and 0 when neither
            // was obtained.
            return "ERROR|CONFLICT_TUN|" + reason + "|" + id.ToString("D") + "|" + code.ToString(CultureInfo.InvariantCulture);
        }
        // Adapters left in changed stay disabled until the caller passes them to RestoreDisabled.
        return "OK";
    }
}
