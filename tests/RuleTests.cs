/*
 * Tests in process the rules whose jobs need Windows when run for real. These cover the conflict
 * probe through a fake source, prefix handling in ArkTunStartupProfile and CoexistenceRoutes,
 * Host.SafeConfiguration, flat-migration recovery, crash-code classification and the runtime path
 * checks. The Tun constant is an unclosed inbound object that each test completes with its own
 * auto_route and route fields.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Web.Script.Serialization;
using ArkTunHostImplementation;
using ArkTunStartupImplementation;
using Xunit;

/// <summary>The rules the jobs rest on, run in-process where the job itself needs Windows.</summary>
public class RuleTests {
    private static readonly JavaScriptSerializer Json = new JavaScriptSerializer();

    /// <summary>
    /// xUnit builds a new instance for each test, so the folder root is set before every one.
    /// </summary>
    public RuleTests() { Program.UseStubFolders(); }

    /// <summary>
    /// Returns fixed proxy settings and adapters and ignores the SID, so each test chooses exactly
    /// the records the probe sees.
    /// </summary>
    private sealed class Source : ArkAccelerationConflictProbe.ISource {
        public ArkAccelerationConflictProbe.ProxySettings Proxy = new ArkAccelerationConflictProbe.ProxySettings { Enabled = 0 };
        public List<ArkAccelerationConflictProbe.AdapterRecord> Adapters = new List<ArkAccelerationConflictProbe.AdapterRecord>();
        public ArkAccelerationConflictProbe.ProxySettings ReadRegistry(string userSid) { return Proxy; }
        public IEnumerable<ArkAccelerationConflictProbe.AdapterRecord> ReadAdapters() { return Adapters; }
    }

    /// <summary>
    /// Builds an adapter with one address. A null mask leaves the mask unset.
    /// </summary>
    private static ArkAccelerationConflictProbe.AdapterRecord Adapter(string address, string mask) {
        return new ArkAccelerationConflictProbe.AdapterRecord { Name = "tun", Description = "Wintun", Type = "Unknown", Status = "Up",
            Addresses = new[] { new ArkAccelerationConflictProbe.AddressRecord { Address = IPAddress.Parse(address), Mask = mask == null ? null : IPAddress.Parse(mask) } } };
    }

    [Fact]
    public void ConflictProbeFormatsAddressesWithTheTunPrefix() {
        Source source = new Source();
        source.Adapters.Add(Adapter("172.19.0.1", "255.255.255.252"));
        source.Adapters.Add(Adapter("10.1.2.3", "255.0.0.0"));
        source.Adapters.Add(Adapter("fd00::1", null));
        var result = ArkAccelerationConflictProbe.Probe("S-1-5-21-1-2-3-1001", source);
        var adapters = (object[])result["adapters"];
        Assert.Equal(new[] { "172.19.0.1/30" }, ((Dictionary<string, object>)adapters[0])["addresses"]);
        Assert.Equal(new[] { "10.1.2.3" }, ((Dictionary<string, object>)adapters[1])["addresses"]);
        Assert.Equal(new[] { "fd00::1" }, ((Dictionary<string, object>)adapters[2])["addresses"]);
        Assert.Equal(false, result["proxyEnabled"]);
    }

    [Fact]
    public void ConflictProbeRejectsInvalidRecordsAtTheirStage() {
        Action<Source, string> failsAt = (source, stage) => {
            var error = (Dictionary<string, object>)ArkAccelerationConflictProbe.Probe("S-1-5-21-1-2-3-1001", source)["error"];
            Assert.Equal(stage, error["stage"]);
            Assert.Equal("InvalidDataException", error["type"]);
        };
        // An IPv4 address without a mask and a null description both fail at the adapters stage.
        // An array as the Enabled value fails at the registry stage.
        Source missingMask = new Source(); missingMask.Adapters.Add(Adapter("10.1.2.3", null));
        failsAt(missingMask, "adapters");
        Source arrayProxy = new Source(); arrayProxy.Proxy.Enabled = new[] { 1 };
        failsAt(arrayProxy, "registry");
        Source nullField = new Source(); nullField.Adapters.Add(Adapter("10.1.2.3", "255.0.0.0")); nullField.Adapters[0].Description = null;
        failsAt(nullField, "adapters");
    }

    private const string Tun = "{\"type\":\"tun\",\"interface_name\":\"JaltaNix-tun\",\"address\":[\"172.19.0.1/30\"],\"stack\":\"system\",";

    [Fact]
    public void StartupProfileKeepsAnOrdinaryConfigurationWithoutPendingRoutes() {
        string configuration = "{\"inbounds\":[" + Tun + "\"auto_route\":true,\"route_address\":[\"10.0.0.0/8\"]}],\"outbounds\":[{\"type\":\"direct\"}]}";
        CoexistenceRoutes pending;
        string text = ArkTunStartupProfile.Prepare(configuration, "/state", new List<IntPtr>(), out pending);
        // auto_route true leaves the routes to the core, so nothing is pending and the inbounds
        // come back identical.
        Assert.Null(pending);
        var before = (Dictionary<string, object>)Json.DeserializeObject(configuration);
        var after = (Dictionary<string, object>)Json.DeserializeObject(text);
        Assert.Equal(Json.Serialize(before["inbounds"]), Json.Serialize(after["inbounds"]));
    }

    [Fact]
    public void StartupProfileLeavesNamedRoutesToTheHostWhenAutoRouteIsOff() {
        CoexistenceRoutes pending;
        ArkTunStartupProfile.Prepare("{\"inbounds\":[" + Tun + "\"auto_route\":false,\"route_address\":[\"10.0.0.0/8\",\"192.168.0.0/16\"],\"inet6_route_address\":\"fd00::/8\"}]}", "/state", new List<IntPtr>(), out pending);
        // Two route_address entries plus the single inet6_route_address string make 3.
        Assert.Equal(3, pending.Count);
        pending.ValidateBeforeStart();
        // Prepare only collects these prefixes. Each one fails at ValidateBeforeStart: the first
        // has no length, the second a length above 32, and the third is not an address.
        foreach (string bad in new[] { "10.0.0.0", "10.0.0.0/33", "tun0/8" }) {
            ArkTunStartupProfile.Prepare("{\"inbounds\":[" + Tun + "\"auto_route\":false,\"inet4_route_address\":[\"" + bad + "\"]}]}", "/state", new List<IntPtr>(), out pending);
            Assert.StartsWith("TUN_", Assert.Throws<IOException>(() => pending.ValidateBeforeStart()).Message);
        }
    }

    [Fact]
    public void SafeConfigurationMovesStatePathsAndForcesTheLog() {
        string state = Path.Combine(Path.GetTempPath(), "state");
        string source = "{\"log\":{\"level\":\"debug\",\"disabled\":true,\"output\":\"C:\\\\box.log\"}," +
            "\"experimental\":{\"cache_file\":{\"enabled\":true,\"path\":\"C:\\\\cache.db\"}}," +
            "\"route\":{\"rule_set\":[{\"tag\":\"bypass-list\",\"type\":\"local\",\"path\":\"C:\\\\a.json\"},{\"tag\":\"geo\",\"type\":\"local\",\"path\":\"geo.srs\"}]}}";
        // Expected results: the log output is removed, disabled is forced to false, and level
        // debug is lowered to info. The cache file and the bypass-list rule set move into the
        // state folder under fixed names, while the relative geo.srs path stays. An outbound
        // log_path is rejected.
        var safe = (Dictionary<string, object>)Json.DeserializeObject(Host.SafeConfiguration(source, state));
        var log = (Dictionary<string, object>)safe["log"];
        Assert.False(log.ContainsKey("output"));
        Assert.Equal(false, log["disabled"]);
        Assert.Equal("info", log["level"]);
        Assert.Equal(Path.Combine(state, "cache.db"), ((Dictionary<string, object>)((Dictionary<string, object>)safe["experimental"])["cache_file"])["path"]);
        var ruleSets = (object[])((Dictionary<string, object>)safe["route"])["rule_set"];
        Assert.Equal(Path.Combine(state, "bypass.json"), ((Dictionary<string, object>)ruleSets[0])["path"]);
        Assert.Equal("geo.srs", ((Dictionary<string, object>)ruleSets[1])["path"]);
        Assert.StartsWith("TUN_UNTRUSTED_CONFIG_PATH", Assert.Throws<IOException>(() => Host.SafeConfiguration("{\"outbounds\":[{\"type\":\"direct\",\"log_path\":\"x\"}]}", state)).Message);
    }

    [Theory]
    [InlineData(true, true, true, true, "Uncertain")]
    [InlineData(true, false, false, false, "Restore")]
    [InlineData(false, true, true, false, "Commit")]
    [InlineData(false, true, false, true, "Restore")]
    [InlineData(false, true, false, false, "Uncertain")]
    public void FlatMigrationRecoveryFollowsTheRegistrationAndTheSeal(bool atFlat, bool atNested, bool nestedSealed, bool stopped, string expected) {
        // Reading the rows: registration at both locations is Uncertain, and flat only is Restore.
        // Nested only and sealed is Commit. Nested only and unsealed is Restore when stopped, and
        // Uncertain otherwise.
        Assert.Equal(expected, ArkTunNativeDeployment.ClassifyFlatMigration(atFlat, atNested, nestedSealed, stopped).ToString());
    }

    [Fact]
    public void OnlyCrashCodesCountAsHostCrashes() {
        // Only the two listed codes count as crashes. 0 and 1 are ordinary exits.
        Assert.True(SpeedTunService.IsHostCrashExit(unchecked((int)0xC0000005)));
        Assert.True(SpeedTunService.IsHostCrashExit(unchecked((int)0xE0434352)));
        Assert.False(SpeedTunService.IsHostCrashExit(0));
        Assert.False(SpeedTunService.IsHostCrashExit(1));
    }

    [Fact]
    public void RuntimeFilesMustLieInTheirRoot() {
        string root = Path.Combine(Path.GetTempPath(), "work");
        // A file beside the root and a file in a subfolder are both refused, since Write accepts
        // only files directly in the root.
        foreach (string outside in new[] { Path.Combine(Path.GetTempPath(), "host.status"), Path.Combine(root, "nested", "host.status") })
            Assert.Equal("TUN_UNTRUSTED_RUNTIME_PATH", Assert.Throws<IOException>(() => ArkTunRuntimeIO.Write(root, outside, "x", false)).Message);
        // A sibling folder that starts with the root's name is still refused.
        Assert.Equal("TUN_UNTRUSTED_RUNTIME_PATH", Assert.Throws<IOException>(() => ArkTunRuntimeIO.ApplyAcl(root, root + "-sibling", new byte[0])).Message);
        // A missing root reads as disabled instead of throwing.
        Assert.False(ArkTunRuntimeIO.CaptureEnabled(Path.Combine(Path.GetTempPath(), "missing-work")));
    }
}
