/*
 * Records deployment stages and installation-idle checks, then prints each record as one JSON line
 * on standard output after a fixed prefix. It also inspects running shell processes and an
 * orphaned host.command file before an install may proceed. DeploymentTimings wraps each stage
 * with a stopwatch. InstallationIdleDiagnostic keeps a status and a duration for each probe, plus
 * the latest blocking reason. The shell helpers read a process's token, image path and command
 * line and classify its arguments. They also pin the image and every ancestor directory by handle,
 * so that path and ACL checks can be repeated later on the same files.
 * ClearOrphanedCommandUnderDeploymentLock needs deploymentLeaseDepth above zero, proves the
 * install idle, pins and reads the command file, proves idleness again, and only then asks for
 * deletion through the pinned handle.
 */
using Microsoft.Win32.SafeHandles;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;

public static partial class ArkTunNativeDeployment {
    /// <summary>
    /// Keeps one entry per Run call in the order the calls finish. A nested Run therefore appears
    /// before the stage that encloses it. Failed stages are recorded as well.
    /// </summary>
    internal sealed class DeploymentTimings {
        readonly ArkTunDeploymentDetails details = new ArkTunDeploymentDetails();
        readonly List<Dictionary<string, object>> stages = new List<Dictionary<string, object>>();
        /// <summary>
        /// The finally block records the stage even when the operation throws. In that case success
        /// is still false and the exception keeps propagating to the caller. The details scope is
        /// disposed before the entry is added.
        /// </summary>
        internal T Run<T>(string stage, Func<T> operation) {
            var watch = Stopwatch.StartNew();
            var success = false;
            try {
                using (details.Begin(stage)) {
                    var result = operation();
                    // Set only after the operation returns, so a throwing operation is recorded as
                    // unsuccessful.
                    success = true;
                    return result;
                }
            } finally {
                stages.Add(new Dictionary<string, object> {
                    { "stage", stage },
                    { "durationMs", watch.ElapsedMilliseconds },
                    { "success", success }
                });
            }
        }
        /// <summary>
        /// Lets void stages share the same timing and recording path. The dummy 0 is thrown away.
        /// </summary>
        internal void Run(string stage, Action operation) {
            Run(stage, () => {
                operation();
                return 0;
            });
        }
        /// <summary>
        /// Printing the timings line is best effort: a serializer or console failure is swallowed,
        /// so details.Write still runs afterwards.
        /// </summary>
        internal void Write() {
            try {
                Console.WriteLine("ARK_TUN_DEPLOYMENT_TIMINGS|" +
                    new JavaScriptSerializer().Serialize(new Dictionary<string, object> {
                        { "schema", 1 },
                        { "stages", stages.ToArray() }
                    }));
            } catch (Exception) {
            }
            details.Write();
        }
    }

    static readonly bool LegacySharedMigrationEnabled = ArkTunNativePaths.LegacySharedMigrationEnabled;
    static readonly string[] Allowed = new string[] { "tun_elevated_host.ps1", "DortaVia.exe", "libspeed.dll", "wintun.dll" };
    static readonly string[] OwnedServiceDisplayNames = new string[] { "obneto TUN 服务", "abc测试 TUN 服务" };
    static readonly string[] Transient = new string[] {
        "host.status","host.command","host.core-state.command","host.core-state.status",
        "host.lock","host.pid","host.logs.out","host.owner.pid","host.protocol",
        "JaltaNix.running","ralnebex.running","host.warmup.json","host.rollback.json"
    };
    /// <summary>
    /// Because it derives from IOException, any handler that catches IOException also catches it.
    /// The Details dictionary travels with the exception, and the message is always the same fixed
    /// code.
    /// </summary>
    public sealed class InstallPreparationDeferredException : IOException {
        public readonly Dictionary<string, object> Details;

        public InstallPreparationDeferredException(Dictionary<string, object> details)
            : base("TUN_INSTALL_PREPARATION_BUSY") {
            Details = details;
        }
    }

    /// <summary>
    /// The constructor raises the static lease depth and Dispose lowers it exactly once.
    /// ClearOrphanedCommandUnderDeploymentLock refuses to act while that depth is zero or below.
    /// </summary>
    sealed class DeploymentLease : IDisposable {
        readonly List<Mutex> mutexes;
        bool disposed;
        internal DeploymentLease(List<Mutex> mutexes) {
            this.mutexes = mutexes;
            deploymentLeaseDepth++;
        }
        public void Dispose() {
            // A second Dispose returns here, so the mutexes are not released twice and the depth
            // is not decremented twice.
            if (disposed) {
                return;
            }
            disposed = true;
            // The depth is decremented in finally, so it still drops when releasing the mutexes
            // throws.
            try {
                ReleaseDeploymentMutexes(mutexes);
            } finally {
                deploymentLeaseDepth--;
            }
        }
    }

    /// <summary>
    /// Starts as probeFailed at stage deploymentLock. The last Block or Check failure overwrites
    /// that state, and Complete switches it to idle. The idle fields appear in Details only after
    /// Check or Block has run, because Complete alone does not set observed.
    /// </summary>
    internal sealed class InstallationIdleDiagnostic {
        /// <summary>
        /// Every stage is preset to notExecuted in the constructor, so the output also shows stages
        /// the guard never reached.
        /// </summary>
        internal static readonly string[] Stages = new string[] {
            "serviceState",
            "nativeHostCandidates",
            "legacyShellCandidates",
            "markerHostLock",
            "markerHostPid",
            "markerHostOwnerPid",
            "markerHostProtect",
            "markerRunning",
            "markerHostCommand"
        };
        readonly Dictionary<string, long> durations = new Dictionary<string, long>();
        readonly Dictionary<string, string> statuses = new Dictionary<string, string>();
        InstallationIdleReason reason = InstallationIdleReason.probeFailed;
        string stage = "deploymentLock";
        string marker;
        bool observed;
        internal ControlledInstallUpgradeDiagnostic ControlledUpgrade;
        internal InstallationPreflightDiagnostic Preflight;
        internal OrphanedCommandDiagnostic OrphanedCommand;
        internal InstallationIdleDiagnostic() {
            foreach (var name in Stages) {
                statuses[name] = "notExecuted";
            }
        }
        /// <summary>
        /// Overwrites any earlier block, so the latest call wins rather than the first.
        /// </summary>
        internal void Block(InstallationIdleReason blockedReason, string failedStage, string markerName) {
            observed = true;
            reason = blockedReason;
            stage = failedStage;
            marker = markerName;
        }
        /// <summary>
        /// Example: a probe that returns false marks the stage failed, records blockedReason and
        /// returns false. A probe that throws also marks it failed, but records probeFailed,
        /// swallows the exception and returns false. The duration is stored in every case, and
        /// calling again with the same name overwrites both status and duration.
        /// </summary>
        internal bool Check(string name, InstallationIdleReason blockedReason, string markerName, Func<bool> probe) {
            observed = true;
            var watch = Stopwatch.StartNew();
            try {
                if (!probe()) {
                    statuses[name] = "failed";
                    Block(blockedReason, name, markerName);
                    return false;
                }
                statuses[name] = "success";
                return true;
            } catch (Exception) {
                statuses[name] = "failed";
                // An exception replaces the caller's blockedReason, so a crashing probe is
                // reported apart from a probe that saw activity.
                Block(InstallationIdleReason.probeFailed, name, markerName);
                return false;
            } finally {
                durations[name] = watch.ElapsedMilliseconds;
            }
        }
        /// <summary>
        /// observed is not set here, so a diagnostic that only completes produces no idle fields.
        /// </summary>
        internal void Complete() {
            reason = InstallationIdleReason.idle;
            stage = "completed";
            marker = null;
        }
        /// <summary>
        /// Keys are written in order: idle fields, then ControlledUpgrade, then Preflight. A later
        /// source overwrites an equal key from an earlier one. shellInspectionHistory is added in
        /// every case.
        /// </summary>
        internal Dictionary<string, object> Details() {
            var result = new Dictionary<string, object>();
            if (observed) {
                // The durations and statuses are copied, so later Check calls do not change a
                // Details result that was already returned.
                result = new Dictionary<string, object> {
                    { "idleReason", reason.ToString() },
                    { "idleStage", stage },
                    { "idleParentStage", "installationIdleCheck" },
                    { "idleDurationScope", "leaf" },
                    { "idleStageDurationsMs", new Dictionary<string, long>(durations) },
                    { "idleStageStatuses", new Dictionary<string, string>(statuses) }
                };
                if (marker != null) {
                    result["idleMarker"] = marker;
                }
            }
            if (ControlledUpgrade != null) {
                foreach (var entry in ControlledUpgrade.Details()) {
                    result[entry.Key] = entry.Value;
                }
            }
            if (Preflight != null) {
                foreach (var entry in Preflight.Details()) {
                    result[entry.Key] = entry.Value;
                }
            }
            if (OrphanedCommand != null) {
                result["orphanedCommand"] = OrphanedCommand.Details();
            }
            // auxiliaryDiagnostic has no instance qualifier here, so it is a static member of the
            // enclosing class shared by every diagnostic.
            if (auxiliaryDiagnostic != null) {
                result["ownedAuxiliaries"] = auxiliaryDiagnostic.Details();
            }
            result["shellInspectionHistory"] = ShellInspectionHistory();
            return result;
        }
        internal void Write() {
            try {
                Console.WriteLine("ARK_TUN_INSTALL_IDLE|" +
                    new JavaScriptSerializer().Serialize(new Dictionary<string, object> {
                        { "schema", 1 },
                        { "details", Details() }
                    }));
            } catch (Exception) {
                // Diagnostics are never a safety dependency of the guard.
            }
        }
    }

    /// <summary>
    /// A single static list that every diagnostic instance shares.
    /// </summary>
    static readonly List<Dictionary<string, object>> shellInspectionHistory = new List<Dictionary<string, object>>();
    /// <summary>
    /// Starts as an empty array rather than null.
    /// </summary>
    static OwnedReadOnlyAuxiliary[] ownedReadOnlyAuxiliaries = new OwnedReadOnlyAuxiliary[0];

    sealed partial class NativeInstallationIdleProbe : IInstallationIdleProbe {
        readonly string auxiliaryParentStage;
        internal readonly bool LegacySpeedOnly;

        /// <summary>
        /// Defaults to the same parent stage name that InstallationIdleDiagnostic reports as
        /// idleParentStage, with legacySpeedOnly off.
        /// </summary>
        internal NativeInstallationIdleProbe()
            : this("installationIdleCheck", false) {
        }

        internal NativeInstallationIdleProbe(string parentStage, bool legacySpeedOnly = false) {
            auxiliaryParentStage = parentStage;
            LegacySpeedOnly = legacySpeedOnly;
        }
    }

    /// <summary>
    /// Reads user SID, administrator flag, statistics, elevation and integrity through
    /// ShellTokenValue. The token is closed in finally. Example: with integrity S-1-16-12288, the
    /// RID 12288 exceeds 8192, so the token is elevated even when elevation is 0. With S-1-16-8192,
    /// elevation 0 and no administrator, it is standard.
    /// </summary>
    static ShellPrimaryToken ReadShellPrimaryToken(IntPtr process) {
        IntPtr token;
        if (!OpenProcessToken(process, 8, out token)) {
            throw NativeError();
        }
        try {
            var sid = ShellTokenValue(token, 1, (value, size) => new SecurityIdentifier(Marshal.ReadIntPtr(value)).Value);
            var administrator = ShellTokenValue(token, 2, ShellTokenHasEnabledAdministrator);
            var statistics = ShellTokenValue(token, 10, (value, size) => {
                // Checked before PtrToStructure so that a short buffer is not read as a whole
                // statistics structure.
                if (size < Marshal.SizeOf(typeof(ShellTokenStatistics))) {
                    throw new IOException("TUN_SHELL_TOKEN_UNAVAILABLE");
                }
                return (ShellTokenStatistics)Marshal.PtrToStructure(value, typeof(ShellTokenStatistics));
            });
            var elevation = ShellTokenValue(token, 20, (value, size) => Marshal.ReadInt32(value));
            var integrity = ShellTokenValue(token, 25, (value, size) => new SecurityIdentifier(Marshal.ReadIntPtr(value)).Value);
            var parts = integrity.Split('-');
            uint integritySub;
            // The integrity SID must start with S-1-16- and end in a numeric RID. Anything else
            // stops classification.
            if (!integrity.StartsWith("S-1-16-", StringComparison.Ordinal) ||
                !uint.TryParse(parts[parts.Length - 1], out integritySub)) {
                throw new IOException("TUN_SHELL_TOKEN_UNAVAILABLE");
            }
            // The fingerprint joins token ids, SID, elevation, integrity and administrator flag
            // with colons, so a change to any of them changes the fingerprint.
            return new ShellPrimaryToken {
                Identity = sid == "S-1-5-18" ? "system"
                    : (elevation != 0 || integritySub > 8192 || administrator ? "elevated" : "standard"),
                NonPrivilegedUser = NonPrivilegedShellPrimaryToken(sid, statistics.TokenType, elevation, integritySub, administrator),
                Fingerprint = statistics.TokenId + ":" + statistics.ModifiedId + ":" + sid + ":" + elevation + ":" + integrity + ":" + administrator
            };
        } finally {
            CloseHandle(token);
        }
    }

    /// <summary>
    /// Maps every IOException from the ACL check to a single code. Other exception types pass
    /// through unchanged.
    /// </summary>
    static void AssertShellAcl(string path, bool ancestor) {
        try {
            ArkTunNativeSecurity.AssertAcl(path, ancestor, null);
        } catch (IOException) {
            throw new IOException("TUN_SHELL_IMAGE_UNTRUSTED");
        }
    }
    /// <summary>
    /// Ancestors are pushed from leaf to root and popped from root down. Example: C:\A\b.exe yields
    /// pins C:\, C:\A, then C:\A\b.exe. ConfirmShellPins depends on this order and count. When a
    /// step fails, only that handle is disposed here, and pins already added stay in the list for
    /// the caller to dispose.
    /// </summary>
    static void PinShellImage(string path, List<SafeFileHandle> pins) {
        var ancestors = new Stack<string>();
        for (var directory = new DirectoryInfo(Path.GetDirectoryName(path)); directory != null; directory = directory.Parent) {
            ancestors.Push(directory.FullName);
        }
        while (ancestors.Count != 0) {
            var ancestor = ancestors.Pop();
            var handle = OrphanOpen(ancestor, 0x80, 3, IntPtr.Zero, 3,
                0x02200080, IntPtr.Zero);
            try {
                // Each handle must pass the kind and final-path check and the ACL check before it
                // is kept.
                AssertShellHandle(handle, ancestor, true);
                AssertShellAcl(ancestor, true);
                pins.Add(handle);
            } catch {
                handle.Dispose();
                throw;
            }
        }
        var leaf = OrphanOpen(path, 0x80000080, 1, IntPtr.Zero,
            3, 0x02200080, IntPtr.Zero);
        try {
            AssertShellHandle(leaf, path, false);
            AssertShellAcl(path, false);
            pins.Add(leaf);
        } catch {
            leaf.Dispose();
            throw;
        }
    }
    /// <summary>
    /// Rejects a handle that is invalid, whose info query fails, whose attributes contain 0x400,
    /// whose 0x10 bit disagrees with the expected kind, or that is a file with zero links. It then
    /// compares the final path case-insensitively with the \\?\ prefix and trailing backslashes
    /// removed, so \\?\C:\Windows\ matches C:\Windows.
    /// </summary>
    static void AssertShellHandle(SafeFileHandle handle, string expected, bool directory) {
        OrphanFileInfo info;
        if (handle.IsInvalid || !OrphanInfo(handle, out info) ||
            (info.Attributes & 0x400) != 0 ||
            ((info.Attributes & 0x10) != 0) != directory ||
            (!directory && info.Links == 0)) {
            throw new IOException("TUN_SHELL_IMAGE_UNTRUSTED");
        }
        var buffer = new StringBuilder(32768);
        uint length = OrphanFinalPath(handle, buffer, (uint)buffer.Capacity, 0);
        var actual = buffer.ToString();
        if (actual.StartsWith(@"\\?\", StringComparison.Ordinal)) {
            actual = actual.Substring(4);
        }
        // A length equal to or above the capacity means the path was truncated, so it is rejected
        // along with a zero length.
        if (length == 0 || length >= buffer.Capacity ||
            !string.Equals(actual.TrimEnd('\\'), expected.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)) {
            throw new IOException("TUN_SHELL_IMAGE_UNTRUSTED");
        }
    }
    /// <summary>
    /// Matches exact path strings without further normalization. The PowerShell check also requires
    /// the shell name to agree.
    /// </summary>
    static string ShellImageClass(string actual, string shell) {
        var windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        var legacy = Path.Combine(windows, "System32", "WindowsPowerShell", "v1.0", "powershell.exe");
        var legacyWow = Path.Combine(windows, "SysWOW64", "WindowsPowerShell", "v1.0", "powershell.exe");
        if (shell == "powershell" && (
            string.Equals(actual, legacy, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(actual, legacyWow, StringComparison.OrdinalIgnoreCase))) {
            return "systemPowerShell";
        }
        var pwshRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "PowerShell");
        var parent = Path.GetDirectoryName(actual);
        // Requires exactly one folder between the root and the exe. Example: C:\Program
        // Files\PowerShell\7\pwsh.exe is programFilesPwsh, while C:\Program
        // Files\PowerShell\pwsh.exe is otherPath.
        if (shell == "pwsh" && string.Equals(Path.GetFileName(actual), "pwsh.exe", StringComparison.OrdinalIgnoreCase) &&
            string.Equals(Path.GetDirectoryName(parent), pwshRoot, StringComparison.OrdinalIgnoreCase)) {
            return "programFilesPwsh";
        }
        return "otherPath";
    }

    /// <summary>
    /// Example: c:/x and C:\x return true, while C:x, \\server\x and null return false.
    /// </summary>
    static bool HasDriveAbsoluteShellPath(string path) {
        return path != null && path.Length >= 3 &&
            ((path[0] >= 'A' && path[0] <= 'Z') || (path[0] >= 'a' && path[0] <= 'z')) &&
            path[1] == ':' && (path[2] == '\\' || path[2] == '/');
    }

    /// <summary>
    /// Accepts pwsh.exe from any drive-absolute folder, unlike the Program Files check in
    /// ShellImageClass.
    /// </summary>
    internal static bool IsAdditionalPwshLayout(string image, string shell) {
        return shell == "pwsh" && HasDriveAbsoluteShellPath(image) &&
            string.Equals(Path.GetFileName(image), "pwsh.exe", StringComparison.OrdinalIgnoreCase);
    }

    static string ShellImagePath(IntPtr process) {
        var buffer = new StringBuilder(32768);
        var length = (uint)buffer.Capacity;
        // A length at or above the capacity counts as truncation.
        if (!QueryFullProcessImageName(process, 0, buffer, ref length) || length == 0 || length >= buffer.Capacity) {
            throw new IOException("TUN_SHELL_IMAGE_UNAVAILABLE");
        }
        return Full(buffer.ToString());
    }

    /// <summary>
    /// The first call only learns the required size, and its return value is ignored. A size
    /// outside the structure size to 131072 bytes is rejected before any memory is allocated. Both
    /// the argv block and the buffer are freed in finally.
    /// </summary>
    static string[] ShellArguments(IntPtr process) {
        uint required;
        AuxiliaryCommandLine(process, 60, IntPtr.Zero, 0, out required);
        if (required < Marshal.SizeOf(typeof(AuxiliaryUnicode)) || required > 131072) {
            throw new IOException("TUN_SHELL_COMMAND_UNAVAILABLE");
        }
        var buffer = Marshal.AllocHGlobal((int)required);
        try {
            uint written;
            if (AuxiliaryCommandLine(process, 60, buffer, required, out written) != 0 || written > required) {
                throw new IOException("TUN_SHELL_COMMAND_UNAVAILABLE");
            }
            var raw = (AuxiliaryUnicode)Marshal.PtrToStructure(buffer, typeof(AuxiliaryUnicode));
            // The string pointer must lie inside the block just allocated. Example: with required
            // 200, offset 16 and length 100, 116 is at most 200, so it passes.
            var offset = raw.Buffer.ToInt64() - buffer.ToInt64();
            // The length is in bytes and must be even and nonzero, so length / 2 UTF-16 characters
            // are read.
            if ((raw.Length & 1) != 0 || raw.Length == 0 || offset < 0 || offset + raw.Length > required) {
                throw new IOException("TUN_SHELL_COMMAND_UNAVAILABLE");
            }
            int count;
            // Splits the text by Windows command-line rules. An argument count from 1 to 4096 is
            // accepted.
            var argv = CommandLineToArgvW(Marshal.PtrToStringUni(raw.Buffer, raw.Length / 2), out count);
            if (argv == IntPtr.Zero || count < 1 || count > 4096) {
                throw new IOException("TUN_SHELL_COMMAND_UNAVAILABLE");
            }
            try {
                var values = new string[count];
                for (var index = 0; index < count; index++) {
                    values[index] = Marshal.PtrToStringUni(Marshal.ReadIntPtr(argv, index * IntPtr.Size));
                }
                return values;
            } finally {
                LocalFree(argv);
            }
        } finally {
            Marshal.FreeHGlobal(buffer);
        }
    }

        /// <summary>
        /// A case-insensitive substring match, so a value such as C:\x\HOST.LOCK.bak counts as an
        /// indicator. The array is rebuilt on each call.
        /// </summary>
        static bool LegacyShellIndicator(string value) {
            var indicators = new string[] {
                "tun_elevated_host.ps1", ServiceName, LegacySharedServiceName, LegacyServiceName, CoreLibrary,
                "libarknet", "RalneBexNative", "host.command", "host.lock", "host.protect",
                "JaltaNix.running", "ralnebex.running"
            };
            foreach (var indicator in indicators) {
                if (value.IndexOf(indicator, StringComparison.OrdinalIgnoreCase) >= 0) {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns true only when argv[0] names the actual image and every argument is recognized
        /// without an indicator. Example: pwsh.exe -NoProfile -Command Get-Date sets NoProfile and
        /// invocation command, and returns true. pwsh -s -c x returns false because a command
        /// follows server mode.
        /// </summary>
        internal static bool ClassifyShellInvocation(string[] arguments, string actualImage, ShellIdentityDiagnostic diagnostic) {
            if (arguments == null || arguments.Length == 0) {
                return false;
            }
            var image = arguments[0];
            // argv[0] may be the image's file name, the name without extension, or a
            // drive-absolute path that resolves to the actual image.
            if (!string.Equals(image, Path.GetFileName(actualImage), StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(image, Path.GetFileNameWithoutExtension(actualImage), StringComparison.OrdinalIgnoreCase) &&
                (!HasDriveAbsoluteShellPath(image) || !string.Equals(Full(image), actualImage, StringComparison.OrdinalIgnoreCase))) {
                return false;
            }
            // Stays interactive when only plain switches follow.
            diagnostic.Invocation = "interactive";
            for (var index = 1; index < arguments.Length; index++) {
                var argument = arguments[index];
                // An empty argument rejects the whole invocation.
                if (string.IsNullOrEmpty(argument)) {
                    return false;
                }
                if (LegacyShellIndicator(argument)) {
                    diagnostic.LegacyDetected = true;
                    diagnostic.Reason = "legacyInvocation";
                    return false;
                }
                var normalized = argument.ToLowerInvariant();
                // The version value must have one to three dotted numeric parts, such as 7 or
                // 7.4.1.
                if (normalized == "-version" || normalized == "-v") {
                    if (++index >= arguments.Length ||
                        !Regex.IsMatch(arguments[index], @"^[0-9]+(?:\.[0-9]+){0,2}$")) {
                        return false;
                    }
                } else if (normalized == "-s" || normalized == "-servermode") {
                    diagnostic.Invocation = "server";
                } else if (normalized == "-noprofile" || normalized == "-nop") {
                    diagnostic.NoProfile = true;
                } else if (normalized == "-noninteractive" || normalized == "-noni") {
                    diagnostic.NonInteractive = true;
                } else if (normalized == "-nologo" || normalized == "-nol" || normalized == "-noexit" ||
                    normalized == "-noe" || normalized == "-sta" || normalized == "-mta") {
                } else if (normalized == "-executionpolicy" || normalized == "-ep" ||
                    normalized == "-windowstyle" || normalized == "-w" || normalized == "-inputformat" ||
                    normalized == "-outputformat" || normalized == "-workingdirectory" || normalized == "-wd") {
                    // Consumes the next argument as the switch's value and screens it for
                    // indicators.
                    if (++index >= arguments.Length || string.IsNullOrEmpty(arguments[index])) {
                        return false;
                    }
                    if (LegacyShellIndicator(arguments[index])) {
                        diagnostic.LegacyDetected = true;
                        diagnostic.Reason = "legacyInvocation";
                        return false;
                    }
                } else if (normalized == "-file" || normalized == "-f" || normalized == "-command" ||
                    normalized == "-c" || normalized == "-encodedcommand" || normalized == "-enc" ||
                    normalized == "-ec" || normalized == "-e") {
                    // A file, command or encoded command after -s or -servermode is not accepted.
                    if (diagnostic.Invocation == "server") {
                        return false;
                    }
                    diagnostic.Invocation = normalized == "-file" || normalized == "-f" ? "file"
                        : normalized == "-command" || normalized == "-c" ? "command" : "encodedCommand";
                    if (++index >= arguments.Length || string.IsNullOrEmpty(arguments[index])) {
                        return false;
                    }
                    if (diagnostic.Invocation == "encodedCommand") {
                        // An encoded command must be the last argument.
                        if (index != arguments.Length - 1) {
                            return false;
                        }
                        string decoded;
                        try {
                            // Decodes Base64 and then strict UTF-16 little-endian. Bad Base64 or
                            // invalid UTF-16 throws, and that yields false.
                            decoded = new UnicodeEncoding(false, false, true)
                                .GetString(Convert.FromBase64String(arguments[index]));
                        } catch (Exception) {
                            return false;
                        }
                        if (LegacyShellIndicator(decoded)) {
                            diagnostic.LegacyDetected = true;
                            diagnostic.Reason = "legacyInvocation";
                            return false;
                        }
                    }
                    // The script path or command text and every argument after it are screened,
                    // then the scan ends with true.
                    for (; index < arguments.Length; index++) {
                        if (LegacyShellIndicator(arguments[index])) {
                            diagnostic.LegacyDetected = true;
                            diagnostic.Reason = "legacyInvocation";
                            return false;
                        }
                    }
                    return true;
                } else {
                    // An unknown switch fails. In server mode the reason is recorded, otherwise
                    // the invocation is marked unavailable.
                    if (diagnostic.Invocation == "server") {
                        diagnostic.Reason = "unsupportedShellMode";
                    } else {
                        diagnostic.Invocation = "unavailable";
                    }
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Comparing the start time, as a UTC file time, with the expected creation value throws if
        /// the pid now belongs to another process. The result is loaded if either library name
        /// appears among the modules.
        /// </summary>
        static string ShellModules(int pid, long creation) {
            using (var process = Process.GetProcessById(pid)) {
                if (process.HasExited || process.StartTime.ToUniversalTime().ToFileTimeUtc() != creation) {
                    throw new IOException("TUN_SHELL_PROCESS_CHANGED");
                }
                foreach (ProcessModule module in process.Modules) {
                    var name = Path.GetFileName(module.FileName);
                    if (string.Equals(name, CoreLibrary, StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(name, LegacyCoreLibrary, StringComparison.OrdinalIgnoreCase)) {
                        return "loaded";
                    }
                }
                return "notObserved";
            }
        }
        /// <summary>
        /// Ordinal and case-sensitive. Null on either side returns false, even when both are null.
        /// </summary>
        static bool SameShellArguments(string[] left, string[] right) {
            if (left == null || right == null || left.Length != right.Length) {
                return false;
            }
            for (var index = 0; index < left.Length; index++) {
                if (left[index] != right[index]) {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Rebuilds the ancestor list the same way PinShellImage did and requires exactly one more
        /// pin than ancestors. It then rechecks each handle's final path and ACL in root-first
        /// order, so any change since pinning throws.
        /// </summary>
        static void ConfirmShellPins(string image, List<SafeFileHandle> pins) {
            var ancestors = new Stack<string>();
            for (var directory = new DirectoryInfo(Path.GetDirectoryName(image)); directory != null; directory = directory.Parent) {
                ancestors.Push(directory.FullName);
            }
            if (pins.Count != ancestors.Count + 1) {
                throw new IOException("TUN_SHELL_IMAGE_CHANGED");
            }
            var index = 0;
            while (ancestors.Count != 0) {
                var ancestor = ancestors.Pop();
                AssertShellHandle(pins[index++], ancestor, true);
                AssertShellAcl(ancestor, true);
            }
            AssertShellHandle(pins[index], image, false);
            AssertShellAcl(image, false);
        }

        /// <summary>
        /// Stricter than AssertShellHandle: the file must have exactly one link and at most 64
        /// bytes, with a zero high size part, and a different error code is used.
        /// </summary>
        static void AssertOrphanHandle(SafeFileHandle handle, string expected, bool directory) {
        OrphanFileInfo info;
        if (handle.IsInvalid || !OrphanInfo(handle, out info) ||
            (info.Attributes & 0x400) != 0 ||
            ((info.Attributes & 0x10) != 0) != directory ||
            (!directory && (info.Links != 1 || info.SizeHigh != 0 || info.SizeLow > 64))) {
            throw new IOException("TUN_ORPHAN_COMMAND_IDENTITY_UNAVAILABLE");
        }
        var buffer = new StringBuilder(32768);
        uint length = OrphanFinalPath(handle, buffer, (uint)buffer.Capacity, 0);
        var actual = buffer.ToString();
        if (actual.StartsWith(@"\\?\", StringComparison.Ordinal)) {
            actual = actual.Substring(4);
        }
        if (length == 0 || length >= buffer.Capacity ||
            !string.Equals(actual.TrimEnd('\\'), expected.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)) {
            throw new IOException("TUN_ORPHAN_COMMAND_IDENTITY_UNAVAILABLE");
        }
    }

    /// <summary>
    /// Throws BUSY unless the service is stopped or absent, no native or shell candidates remain,
    /// and none of the six markers exist. host.command is left out of the marker list because it is
    /// the file being cleared.
    /// </summary>
    static void OrphanCommandIdleProof(string workDir, IInstallationIdleProbe probe) {
        if (!probe.ServiceStoppedOrAbsent() ||
            !InstallationNativeCandidatesAbsent(probe) || !InstallationShellCandidatesExcluded(probe)) {
            throw new IOException("TUN_ORPHAN_COMMAND_BUSY");
        }
        foreach (var marker in new string[] { "host.lock", "host.pid", "host.owner.pid", "host.protect", "JaltaNix.running", "ralnebex.running" }) {
            if (probe.MarkerExists(workDir, marker)) {
                throw new IOException("TUN_ORPHAN_COMMAND_BUSY");
            }
        }
    }

    /// <summary>
    /// Outcome and Reason are set before each step, so the reason of the step that failed is left
    /// behind, and the catch swallows the exception. Example: if readCommand throws, the result
    /// stays failed with commandNotSafeToDiscard.
    /// </summary>
    internal static void ClearOrphanedCommandUnderDeploymentLock(string workDir, IInstallationIdleProbe probe, OrphanedCommandDiagnostic diagnostic) {
        var total = Stopwatch.StartNew();
        var pins = new List<SafeFileHandle>();
        try {
            // Without an active lease it returns at once and reports deploymentLockMissing.
            if (deploymentLeaseDepth <= 0) {
                diagnostic.Outcome = "failed";
                diagnostic.Reason = "deploymentLockMissing";
                return;
            }
            diagnostic.Outcome = "failed";
            diagnostic.Reason = "presenceUnavailable";
            // A missing command file ends the run as notExecuted and notRequired.
            if (!diagnostic.Run("commandPresence", () => probe.MarkerExists(workDir, "host.command"))) {
                diagnostic.Outcome = "notExecuted";
                diagnostic.Reason = "notRequired";
                return;
            }
            diagnostic.Outcome = "failed";
            diagnostic.Reason = "idleUnconfirmed";
            diagnostic.Run("initialIdleProof", () => {
                OrphanCommandIdleProof(workDir, probe);
                return 0;
            });
            // Each handle is added to pins before it is checked, so the finally block disposes it
            // even when the check throws.
            var leaf = diagnostic.Run("pinCommand", () => {
                var ancestors = new Stack<string>();
                for (var directory = new DirectoryInfo(workDir); directory != null; directory = directory.Parent) {
                    ancestors.Push(directory.FullName);
                }
                while (ancestors.Count != 0) {
                    var ancestor = ancestors.Pop();
                    pins.Add(OrphanOpen(ancestor, 0x80, 3, IntPtr.Zero, 3,
                        0x02200000, IntPtr.Zero));
                    AssertOrphanHandle(pins[pins.Count - 1], ancestor, true);
                }
                var path = Path.Combine(workDir, "host.command");
                var handle = OrphanOpen(path, 0x80010080, 0, IntPtr.Zero,
                    3, 0x00200080, IntPtr.Zero);
                pins.Add(handle);
                AssertOrphanHandle(handle, path, false);
                return handle;
            });
            diagnostic.Reason = "commandNotSafeToDiscard";
            diagnostic.Run("readCommand", () => {
                // The 65-byte buffer reveals content longer than 64 bytes, and that content is
                // rejected.
                var bytes = new byte[65];
                uint actual;
                if (!OrphanRead(leaf, bytes, (uint)bytes.Length, out actual, IntPtr.Zero) || actual > 64) {
                    throw new IOException("TUN_ORPHAN_COMMAND_UNREADABLE");
                }
                // Strict UTF-8 throws on invalid bytes. A leading BOM and surrounding whitespace
                // are removed.
                var command = new UTF8Encoding(false, true).GetString(bytes, 0, (int)actual).TrimStart('\uFEFF').Trim();
                if (command.StartsWith("REQUEST|", StringComparison.Ordinal)) {
                    // Example: REQUEST|12-345-6|STOP reduces to STOP. Any other request shape
                    // counts as pending intent.
                    var request = Regex.Match(command, @"^REQUEST\|[1-9][0-9]{0,9}-[0-9]{1,20}-[0-9]{1,10}\|(EXIT|STOP|PING|TRAFFIC)$");
                    if (!request.Success) {
                        throw new IOException("TUN_ORPHAN_COMMAND_PENDING_INTENT");
                    }
                    command = request.Groups[1].Value;
                }
                // Only these four commands count as safe to discard.
                if (command != "EXIT" && command != "STOP" && command != "PING" && command != "TRAFFIC") {
                    throw new IOException("TUN_ORPHAN_COMMAND_PENDING_INTENT");
                }
                return 0;
            });
            diagnostic.Reason = "idleChanged";
            // Idleness is proved again after the read, so a host that started in the meantime
            // blocks the deletion.
            diagnostic.Run("confirmIdleProof", () => {
                OrphanCommandIdleProof(workDir, probe);
                return 0;
            });
            diagnostic.Reason = "deleteUnavailable";
            diagnostic.Run("deleteCommand", () => {
                var deleteFile = 1;
                // Deletion is requested through the same pinned handle that was checked and read.
                if (!OrphanDispose(leaf, 4, ref deleteFile, 4)) {
                    throw new IOException("TUN_ORPHAN_COMMAND_DELETE_UNAVAILABLE");
                }
                return 0;
            });
            diagnostic.Outcome = "success";
            diagnostic.Reason = "orphanedStopOrReadOnlyCommandCleared";
        } catch (Exception) {
        } finally {
            try {
                // Handles are disposed in reverse order, command file first and then the
                // directories from the innermost out.
                for (var index = pins.Count - 1; index >= 0; index--) {
                    pins[index].Dispose();
                }
            } finally {
                // The total duration is recorded on every path, early returns included.
                diagnostic.DurationMs = total.ElapsedMilliseconds;
            }
        }
    }
}
