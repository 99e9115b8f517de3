/*
 * Controls deployment and start-up of a Windows service whose code sits in a fixed code directory.
 * Callers first take a cross-process lock from AcquireDeploymentLock, which opens up to three
 * named global mutexes and checks their security before and after waiting. Idleness is decided by
 * an ordered chain of probe checks covering service state, host process candidates and marker
 * files. Code files are checked against expected 64-hex-digit hashes, published through a
 * temporary copy and replace, and retried briefly on sharing or lock violations. Service queries
 * go through the service control manager and only accept a registration that runs the quoted
 * executable from the code directory as LocalSystem.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Pipes;
using System.Management;
using System.Runtime.ConstrainedExecution;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using Microsoft.Win32.SafeHandles;

public static partial class ArkTunNativeDeployment
{
    const string ServiceName = "DortaVia";
    const string ServiceExe = "DortaVia.exe";
    const string CoreLibrary = "libspeed.dll";
    const string LegacyCoreLibrary = "libarknet.dll";
    const string LegacySharedServiceName = "SpeedTunService";
    const string LegacySharedServiceExe = "SpeedTunService.exe";
    const string LegacyServiceName = "RalnebexTunService";
    const string LegacyServiceExe = "RalnebexTunService.exe";
    const string DeploymentMutexName = @"Global\JaltaNixTunDeployment";
    const string LegacyBrandDeploymentMutexName = @"Global\ArkTunDeployment_synovel";
    const string LegacySharedDeploymentMutexName = @"Global\RalnebexTunDeployment";
    [ThreadStatic]
    static int deploymentLeaseDepth;
    const uint SERVICE_AUTO_START = 0x2;
    const uint SERVICE_DEMAND_START = 0x3;
    const uint SERVICE_DISABLED = 0x4;
    const uint SC_MANAGER_CONNECT = 0x0001;
    const uint SERVICE_QUERY_CONFIG = 0x0001;
    const uint SERVICE_CHANGE_CONFIG = 0x0002;
    /// <summary>
    /// Passed to ChangeServiceConfig for a numeric field, this value leaves that setting as it is.
    /// </summary>
    const uint SERVICE_NO_CHANGE = 0xFFFFFFFF;
    const uint DELETE = 0x00010000;
    const uint PROCESS_QUERY_LIMITED_INFORMATION = 0x1000;
    const int ERROR_SERVICE_MARKED_FOR_DELETE = 1072;
    static int shellHistoryCandidateCount;
    static bool shellHistoryTruncated;
    static string auxiliarySelfHash;
    static AuxiliaryDiagnostic auxiliaryDiagnostic;
    internal const string ShellContractScope = "supportedElevatedLegacyHost";
    [DllImport("advapi32.dll", EntryPoint = "OpenSCManager", SetLastError = true, CharSet = CharSet.Unicode)] static extern IntPtr OpenSCManager(string machine, string database, uint access);
    [DllImport("advapi32.dll", EntryPoint = "OpenService", SetLastError = true, CharSet = CharSet.Unicode)]
    static extern IntPtr OpenService(IntPtr manager, string name, uint access);
    [DllImport("advapi32.dll", EntryPoint = "CreateService", SetLastError = true, CharSet = CharSet.Unicode)] static extern IntPtr CreateService(IntPtr manager, string name, string displayName, uint access, uint type, uint start, uint error, string binary, string group, IntPtr tag, string dependencies, string account, string password);
    [DllImport("advapi32.dll", EntryPoint = "DeleteService", SetLastError = true)] static extern bool DeleteService(IntPtr service);
    [DllImport("advapi32.dll", EntryPoint = "CloseServiceHandle", SetLastError = true)] static extern bool CloseServiceHandle(IntPtr handle);
    [DllImport("advapi32.dll", EntryPoint = "QueryServiceConfig", SetLastError = true, CharSet = CharSet.Unicode)] static extern bool QueryServiceConfig(IntPtr service, IntPtr config, uint size, out uint needed);
    [DllImport("advapi32.dll", EntryPoint = "ChangeServiceConfig", SetLastError = true, CharSet = CharSet.Unicode)] static extern bool ChangeServiceConfig(IntPtr service, uint type, uint start, uint error, string binary, string group, IntPtr tag, string dependencies, string account, string password, string displayName);
    [DllImport("advapi32.dll", EntryPoint = "QueryServiceStatusEx", SetLastError = true)] static extern bool QueryServiceStatusEx(IntPtr service, int level, out ControlledServiceStatus status, uint size, out uint needed);
    [DllImport("kernel32.dll", EntryPoint = "OpenProcess", SetLastError = true)] static extern IntPtr OpenProcess(uint access, bool inherit, int processId);
    [DllImport("kernel32.dll", EntryPoint = "CloseHandle", SetLastError = true)] static extern bool CloseHandle(IntPtr handle);
    [DllImport("kernel32.dll", EntryPoint = "QueryFullProcessImageName", SetLastError = true, CharSet = CharSet.Unicode)] static extern bool QueryFullProcessImageName(IntPtr process, uint flags, StringBuilder image, ref uint size);
    [DllImport("kernel32.dll", EntryPoint = "GetProcessTimes", SetLastError = true)] static extern bool GetProcessTimes(IntPtr process, out long created, out long exited, out long kernel, out long user);
    [DllImport("kernel32.dll", EntryPoint = "WaitForSingleObject", SetLastError = true)] static extern uint WaitForSingleObject(IntPtr handle, uint timeout);
    [DllImport("advapi32.dll", EntryPoint = "OpenProcessToken", SetLastError = true)] static extern bool OpenProcessToken(IntPtr process, uint access, out IntPtr token);
    [DllImport("advapi32.dll", EntryPoint = "GetTokenInformation", SetLastError = true)] static extern bool GetTokenInformation(IntPtr token, int informationClass, IntPtr information, uint size, out uint needed);
    [DllImport("ntdll.dll", EntryPoint = "NtQueryInformationProcess")] static extern int NtQueryInformationProcess(IntPtr process, int informationClass, out ControlledProcessBasic information, uint size, out uint returned);
    [DllImport("kernel32.dll", EntryPoint = "GetNamedPipeServerProcessId", SetLastError = true)] static extern bool GetNamedPipeServerProcessId(SafePipeHandle pipe, out uint processId);
    /// <summary>
    /// A second binding of NtQueryInformationProcess that takes a raw buffer instead of a typed
    /// struct, so variable-length results can be read into memory the caller allocates.
    /// </summary>
    [DllImport("ntdll.dll", EntryPoint = "NtQueryInformationProcess")] static extern int AuxiliaryCommandLine(IntPtr process, int informationClass, IntPtr buffer, uint size, out uint returned);
    [DllImport("shell32.dll", EntryPoint = "CommandLineToArgvW", SetLastError = true, CharSet = CharSet.Unicode)] static extern IntPtr CommandLineToArgvW(string command, out int count);
    [DllImport("kernel32.dll", EntryPoint = "LocalFree")] static extern IntPtr LocalFree(IntPtr value);
    [DllImport("kernel32.dll", EntryPoint = "GetDriveTypeW", ExactSpelling = true, CharSet = CharSet.Unicode)] static extern uint ShellDriveType(string root);
    [DllImport("kernel32.dll", EntryPoint = "CreateFileW", SetLastError = true, CharSet = CharSet.Unicode)]
    static extern SafeFileHandle OrphanOpen(string path, uint access, uint share, IntPtr security, uint creation, uint flags, IntPtr template);
    [DllImport("kernel32.dll", EntryPoint = "GetFileInformationByHandle", SetLastError = true)]
    static extern bool OrphanInfo(SafeFileHandle handle, out OrphanFileInfo info);
    [DllImport("kernel32.dll", EntryPoint = "GetFinalPathNameByHandleW", SetLastError = true, CharSet = CharSet.Unicode)]
    static extern uint OrphanFinalPath(SafeFileHandle handle, StringBuilder path, uint length, uint flags);
    [DllImport("kernel32.dll", EntryPoint = "ReadFile", SetLastError = true)]
    static extern bool OrphanRead(SafeFileHandle handle, byte[] buffer, uint size, out uint read, IntPtr overlapped);
    /// <summary>
    /// Binds SetFileInformationByHandle with an int payload passed by reference; what it changes
    /// depends on the information class the caller passes.
    /// </summary>
    [DllImport("kernel32.dll", EntryPoint = "SetFileInformationByHandle", SetLastError = true)]
    static extern bool OrphanDispose(SafeFileHandle handle, int informationClass, ref int delete, uint size);

    /// <summary>
    /// Releases in reverse order of acquisition. Dispose sits in a finally, so each handle is
    /// closed even when ReleaseMutex throws, for example when called from a thread that does not
    /// own the mutex. Mutex ownership belongs to a thread, so this has to run on the thread that
    /// acquired them.
    /// </summary>
    static void ReleaseDeploymentMutexes(List<Mutex> mutexes)
    {
        for (var index = mutexes.Count - 1; index >= 0; index--) {
            var mutex = mutexes[index];
            try { mutex.ReleaseMutex(); }
            finally { mutex.Dispose(); }
        }
    }
    /// <summary>
    /// Accepts only the well-known LocalSystem and BUILTIN\Administrators SIDs.
    /// </summary>
    static bool TrustedMutexSid(string sid)
    {
        return sid == "S-1-5-18" || sid == "S-1-5-32-544";
    }
    /// <summary>
    /// Rejects a lock object whose owner is not LocalSystem or Administrators, or whose DACL is
    /// null, since a null DACL grants everyone access. Every ACE must be a plain CommonAce and not
    /// a callback ACE. Any allow ACE with a nonzero mask must name one of the two SIDs. Deny ACEs
    /// and zero-mask allow ACEs are tolerated. This check matters because the created flag is
    /// ignored: a mutex that already existed keeps its own ACL, not the one supplied here.
    /// </summary>
    static void AssertDeploymentMutex(Mutex mutex)
    {
        var descriptor = new RawSecurityDescriptor(mutex.GetAccessControl().GetSecurityDescriptorBinaryForm(), 0);
        if (descriptor.Owner == null || !TrustedMutexSid(descriptor.Owner.Value) || descriptor.DiscretionaryAcl == null) {
            throw new IOException("TUN_UNTRUSTED_DEPLOYMENT_LOCK");
        }
        var entries = descriptor.DiscretionaryAcl.GetEnumerator();
        while (entries.MoveNext()) {
            var common = entries.Current as CommonAce;
            if (common == null || common.IsCallback) {
                throw new IOException("TUN_UNTRUSTED_DEPLOYMENT_LOCK");
            }
            if (common.AceQualifier == AceQualifier.AccessAllowed && common.AccessMask != 0 && !TrustedMutexSid(common.SecurityIdentifier.Value)) {
                throw new IOException("TUN_UNTRUSTED_DEPLOYMENT_LOCK");
            }
        }
    }
    /// <summary>
    /// Returns null, rather than throwing, when any mutex cannot be taken within the budget. The
    /// timeout must be 0 to 15000 ms and is shared across all the mutexes. For example, with a
    /// budget of 15000 and 9000 ms spent on the first mutex, the next wait gets 6000 ms. The names
    /// are always taken in the same order: the conditional legacy shared name, then the legacy
    /// brand name, then the current name.
    /// </summary>
    internal static IDisposable AcquireDeploymentLock(int timeoutMilliseconds, bool includeOwnedSpeed = false)
    {
        if (timeoutMilliseconds < 0 || timeoutMilliseconds > 15000) {
            throw new ArgumentOutOfRangeException("timeoutMilliseconds");
        }
        var security = new MutexSecurity();
        var administrators = new SecurityIdentifier("S-1-5-32-544");
        security.SetOwner(administrators);
        // Protects the DACL and discards inherited rules, so only the two explicit full-control
        // rules below apply.
        security.SetAccessRuleProtection(true, false);
        foreach (var sid in new SecurityIdentifier[] { administrators, new SecurityIdentifier("S-1-5-18") }) {
            security.AddAccessRule(new MutexAccessRule(sid, MutexRights.FullControl, AccessControlType.Allow));
        }
        var names = new List<string>();
        if (LegacySharedMigrationEnabled || (includeOwnedSpeed && ArkTunNativePaths.OwnedSpeedMigrationEnabled)) {
            names.Add(LegacySharedDeploymentMutexName);
        }
        names.Add(LegacyBrandDeploymentMutexName);
        names.Add(DeploymentMutexName);
        var mutexes = new List<Mutex>();
        var stopwatch = Stopwatch.StartNew();
        var complete = false;
        try {
            foreach (var name in names) {
                Mutex mutex;
                bool created;
                bool owned = false;
                // The mutex is not requested as initially owned; ownership comes only from
                // WaitOne, and the created flag is ignored in favour of the ACL check.
                mutex = new Mutex(false, name, out created, security);
                try {
                    AssertDeploymentMutex(mutex);
                    // Clamped at zero, so once the budget is spent WaitOne(0) only tries the mutex
                    // without blocking.
                    var remaining = (int)Math.Max(0L, timeoutMilliseconds - stopwatch.ElapsedMilliseconds);
                    try { owned = mutex.WaitOne(remaining); }
                    catch (AbandonedMutexException) { owned = true; }
                    if (!owned) {
                        return null;
                    }
                    mutexes.Add(mutex);
                    // Checked again after ownership is taken, because the ACL could have changed
                    // between opening the mutex and acquiring it.
                    AssertDeploymentMutex(mutex);
                } finally { if (!owned) mutex.Dispose(); }
            }
            var lease = new DeploymentLease(mutexes);
            complete = true;
            return lease;
        } finally {
            // Covers both the timeout return and any exception: mutexes already acquired are
            // released unless the lease was built successfully.
            if (!complete) {
                ReleaseDeploymentMutexes(mutexes);
            }
        }
    }
    /// <summary>
    /// A native probe decides for itself; any other probe passes only when no candidates remain for
    /// either the powershell or the pwsh host.
    /// </summary>
    internal static bool InstallationShellCandidatesExcluded(IInstallationIdleProbe probe)
    {
        var native = probe as NativeInstallationIdleProbe;
        if (native == null) {
            return probe.HostCandidatesAbsent("powershell") && probe.HostCandidatesAbsent("pwsh");
        }
        return native.ShellCandidatesExcluded();
    }
    /// <summary>
    /// A legacy-speed-only native probe checks only the shared legacy service name. Otherwise the
    /// current service's candidates must be absent. A native probe then rejects a legacy service
    /// only when it is installed from the code directory and still has candidates. Any other probe
    /// checks the older legacy service name instead.
    /// </summary>
    internal static bool InstallationNativeCandidatesAbsent(IInstallationIdleProbe probe)
    {
        var native = probe as NativeInstallationIdleProbe;
        if (native != null && native.LegacySpeedOnly) {
            return probe.HostCandidatesAbsent(LegacySharedServiceName);
        }
        if (!probe.HostCandidatesAbsent(ServiceName)) return false;
        if (native != null) {
            if (OwnedLegacyServiceInstalled(LegacySharedServiceName, ArkTunNativePaths.CodeDir, false)
                && !probe.HostCandidatesAbsent(LegacySharedServiceName)) return false;
            if (OwnedLegacyServiceInstalled(LegacyServiceName, ArkTunNativePaths.CodeDir, false)
                && !probe.HostCandidatesAbsent(LegacyServiceName)) return false;
            return true;
        }
        return probe.HostCandidatesAbsent(LegacyServiceName);
    }
    internal static bool InstallationIdle(string workDir, IInstallationIdleProbe probe)
    {
        return InstallationIdle(workDir, probe, new InstallationIdleDiagnostic());
    }
    /// <summary>
    /// Stops at the first failing stage and returns false; the diagnostic records the stage and
    /// reason. Complete is reached only when every stage passes.
    /// </summary>
    internal static bool InstallationIdle(string workDir, IInstallationIdleProbe probe, InstallationIdleDiagnostic diagnostic)
    {
        if (!diagnostic.Check("serviceState", InstallationIdleReason.serviceNotStopped, null,
            () => probe.ServiceStoppedOrAbsent())) return false;
        if (!diagnostic.Check("nativeHostCandidates", InstallationIdleReason.nativeHostCandidate, null,
            () => InstallationNativeCandidatesAbsent(probe))) return false;
        if (!diagnostic.Check("legacyShellCandidates", InstallationIdleReason.legacyShellCandidate, null,
            () => InstallationShellCandidatesExcluded(probe))) return false;
        var markers = new string[] { "host.lock", "host.pid", "host.owner.pid", "host.protect",
            "JaltaNix.running", "host.command" };
        // Marker i is checked under Stages[i + 3], after the three named stages above, so Stages
        // must hold at least nine entries.
        for (var index = 0; index < markers.Length; index++) {
            var markerName = markers[index];
            if (!diagnostic.Check(InstallationIdleDiagnostic.Stages[index + 3],
                InstallationIdleReason.markerPresent, markerName,
                () => !probe.MarkerExists(workDir, markerName) &&
                    (markerName != "JaltaNix.running" || !probe.MarkerExists(workDir, "ralnebex.running")))) {
                return false;
            }
        }
        diagnostic.Complete();
        return true;
    }
    /// <summary>
    /// Optionally clears a leftover stop command first, then reports a busy workspace as a deferral
    /// rather than a failure.
    /// </summary>
    static void AssertMigrationWorkspaceIdle(string workDir, bool recoverOrphanedStopCommand = false)
    {
        var probe = new NativeInstallationIdleProbe("installationControlledUpgrade");
        if (recoverOrphanedStopCommand) {
            ClearOrphanedCommandUnderDeploymentLock(workDir, probe, new OrphanedCommandDiagnostic());
        }
        if (!InstallationIdle(workDir, probe)) {
            throw new ControlledUpgradeDeferredException("postStopBusy");
        }
    }
    /// <summary>
    /// Must be called right after the failing native call, before any other call can overwrite the
    /// thread's last error.
    /// </summary>
    static Win32Exception NativeError()
    {
        return new Win32Exception(Marshal.GetLastWin32Error());
    }
    static void RequireAdministrator()
    {
        using (var identity = WindowsIdentity.GetCurrent()) {
            if (!new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator)) {
                throw new UnauthorizedAccessException("TUN_ADMINISTRATOR_REQUIRED");
            }
        }
    }
    /// <summary>
    /// Accepts only drive-absolute paths such as "C:\dir" or "C:/dir". UNC paths, relative paths,
    /// drive-relative forms like "C:dir" and any later colon, as in stream names, are rejected.
    /// Trailing backslashes are trimmed, so "C:\dir\" and "C:\dir" compare equal.
    /// </summary>
    static string Full(string path)
    {
        if (String.IsNullOrEmpty(path) || path.Length < 3 || path[1] != ':' ||
            (path[2] != '\\' && path[2] != '/') || !Path.IsPathRooted(path) ||
            path.StartsWith(@"\\", StringComparison.Ordinal) || path.IndexOf(':', 2) >= 0) {
            throw new IOException("TUN_UNTRUSTED_DEPLOYMENT_PATH");
        }
        return Path.GetFullPath(path).TrimEnd(new[] { '\\' });
    }
    /// <summary>
    /// Both directories must resolve, case-insensitively, to the configured fixed paths; no other
    /// location is accepted.
    /// </summary>
    static void FixedPaths(string workDir, string codeDir)
    {
        if (!String.Equals(Full(workDir), Full(ArkTunNativePaths.WorkDir), StringComparison.OrdinalIgnoreCase) ||
            !String.Equals(Full(codeDir), Full(ArkTunNativePaths.CodeDir), StringComparison.OrdinalIgnoreCase)) {
            throw new IOException("TUN_UNTRUSTED_DEPLOYMENT_PATH");
        }
    }
    /// <summary>
    /// The regex requires one of two prefixes followed by exactly four numeric sub-authorities of
    /// any length. For "S-1-5-21-1-2-3-4", splitting on '-' gives eight parts, and parts 4 to 7
    /// must each fit in a UInt32. The same holds for the "S-1-12-1" prefix. Constructing a
    /// SecurityIdentifier applies the platform's own parser, which throws on anything it rejects.
    /// </summary>
    static void ValidateSid(string userSid)
    {
        if (userSid == null || !Regex.IsMatch(userSid, @"^(?:S-1-5-21|S-1-12-1)-[0-9]+-[0-9]+-[0-9]+-[0-9]+$")) {
            throw new IOException("TUN_INVALID_CALLER_SID");
        }
        var components = userSid.Split('-');
        for (var index = 4; index < components.Length; index++) {
            uint value;
            if (!UInt32.TryParse(components[index], NumberStyles.None,
                    CultureInfo.InvariantCulture, out value)) {
                throw new IOException("TUN_INVALID_CALLER_SID");
            }
        }
        new SecurityIdentifier(userSid);
    }
    /// <summary>
    /// The comparison is ordinal and case-sensitive against the Allowed list.
    /// </summary>
    static bool AllowedName(string name)
    {
        foreach (var allowed in Allowed) {
            if (String.Equals(allowed, name, StringComparison.Ordinal)) return true;
        }
        return false;
    }
    /// <summary>
    /// The extension check is case-insensitive, so "X.DLL" counts as code.
    /// </summary>
    static bool CodeFile(string name)
    {
        var extension = Path.GetExtension(name);
        return String.Equals(extension, ".exe", StringComparison.OrdinalIgnoreCase) ||
            String.Equals(extension, ".dll", StringComparison.OrdinalIgnoreCase) ||
            String.Equals(extension, ".ps1", StringComparison.OrdinalIgnoreCase);
    }
    /// <summary>
    /// Requires protocol 50, the three core entries, and for every entry a name from Allowed and a
    /// value of exactly 64 hex digits in either case.
    /// </summary>
    static void ValidateExpected(Dictionary<string, string> expected, int protocol)
    {
        if (protocol != 50 || expected == null) throw new IOException("TUN_INVALID_DEPLOYMENT_PROTOCOL");
        foreach (var required in new string[] { "tun_elevated_host.ps1", ServiceExe, CoreLibrary }) {
            if (!expected.ContainsKey(required)) throw new IOException("TUN_INSTALL_EXPECTED_HASH_REQUIRED:" + required);
        }
        foreach (var item in expected) {
            if (!AllowedName(item.Key) || item.Value == null || !Regex.IsMatch(item.Value, "^[0-9a-fA-F]{64}$")) throw new IOException("TUN_INSTALL_INVALID_EXPECTED_HASH");
        }
    }
    /// <summary>
    /// Checks for a reparse point before checking existence or hashing. A missing file is reported
    /// as a hash mismatch, and hex case is ignored in the comparison.
    /// </summary>
    static void AssertHash(string path, string expected)
    {
        ArkTunNativeSecurity.AssertNoReparse(path);
        if (!File.Exists(path) || !String.Equals(ArkTunNativeSecurity.Hash(path), expected, StringComparison.OrdinalIgnoreCase)) {
            throw new IOException("TUN_INSTALL_SOURCE_HASH_MISMATCH:" + Path.GetFileName(path));
        }
    }
    /// <summary>
    /// The source folder must be flat: any subdirectory is rejected. A code file not listed in
    /// expected is rejected, while other unlisted files are tolerated. Every expected entry must
    /// then exist and match its hash.
    /// </summary>
    static void ValidateSource(string sourceDir, Dictionary<string, string> expected)
    {
        ArkTunNativeSecurity.AssertNoReparse(sourceDir);
        if (!Directory.Exists(sourceDir)) throw new IOException("TUN_INSTALL_SOURCE_MISSING");
        foreach (var entry in Directory.GetFileSystemEntries(sourceDir)) {
            var name = Path.GetFileName(entry);
            if (Directory.Exists(entry) || (CodeFile(name) && !expected.ContainsKey(name))) throw new IOException("TUN_INSTALL_UNEXPECTED_SOURCE:" + name);
        }
        foreach (var item in expected) AssertHash(Path.Combine(sourceDir, item.Key), item.Value);
    }
    /// <summary>
    /// A code directory that does not exist passes. Otherwise the only subdirectory allowed is
    /// "state", and each file must be an allowed name, the legacy core library, or
    /// trusted-files.json.
    /// </summary>
    static void AssertNoUnexpectedCode(string codeDir)
    {
        if (!Directory.Exists(codeDir)) return;
        foreach (var entry in Directory.GetFileSystemEntries(codeDir)) {
            var name = Path.GetFileName(entry);
            if (Directory.Exists(entry)) {
                if (!String.Equals(name, "state", StringComparison.Ordinal)) {
                    throw new IOException("TUN_UNTRUSTED_CODE_TREE");
                }
            } else if (!AllowedName(name) && name != LegacyCoreLibrary && name != "trusted-files.json") {
                throw new IOException("TUN_UNTRUSTED_CODE_TREE");
            }
        }
    }
    /// <summary>
    /// Clears the read-only attribute so that File.Replace and File.Delete can act on the file.
    /// </summary>
    static void ClearReadOnly(string path)
    {
        if (File.Exists(path)) File.SetAttributes(path, File.GetAttributes(path) & ~FileAttributes.ReadOnly);
    }

    /// <summary>
    /// The existing target first gets its ACL reset and its read-only flag cleared. The new content
    /// is copied to a uniquely named temporary file in the same directory, so that the move or
    /// replace stays on one volume. The copy never overwrites. File.Replace is used when the target
    /// exists; otherwise File.Move is used.
    /// </summary>
    static void Publish(string source, string destination)
    {
        using (ArkTunDeploymentDetails.Target(Path.GetFileName(destination))) {
        var codeDir = Path.GetDirectoryName(destination);
        ArkTunDeploymentDetails.Run("destinationValidation", () => ArkTunNativeSecurity.AssertNoReparse(destination));
        ArkTunDeploymentDetails.Run("oldTargetPreparation", () => {
            if (File.Exists(destination)) { ArkTunNativeSecurity.SetCodeFileAcl(codeDir, destination); ClearReadOnly(destination); }
        });
        var temporary = Path.Combine(codeDir, ".native-publish-" + Guid.NewGuid().ToString("N"));
        try {
            ArkTunDeploymentDetails.Run("fileCopy", () => File.Copy(source, temporary, false));
            var deadline = DateTime.UtcNow.AddSeconds(5);
            while (true) {
                try {
                    ArkTunDeploymentDetails.Run("atomicReplace", () => { if (File.Exists(destination)) File.Replace(temporary, destination, null); else File.Move(temporary, destination); });
                    ArkTunDeploymentDetails.Run("newTargetAcl",
                        () => ArkTunNativeSecurity.SetCodeFileAcl(codeDir, destination));
                    break;
                } catch (IOException ex) {
                    // The low 16 bits of the HResult hold the Win32 code. Only 32 (sharing
                    // violation) and 33 (lock violation) are retried, every 25 ms, until 5 seconds
                    // have passed.
                    var code = ex.HResult & 0xffff;
                    if ((code != 32 && code != 33) || DateTime.UtcNow >= deadline) throw;
                    ArkTunDeploymentDetails.Retry();
                    ArkTunDeploymentDetails.Run("retryDelay", () => Thread.Sleep(25));
                }
            }
        } finally {
            // Removes the temporary file whenever it is still present, whether the replace
            // succeeded or not.
            ArkTunDeploymentDetails.Run("temporaryCleanup", () => { if (File.Exists(temporary)) File.Delete(temporary); });
        }
        }
    }

    /// <summary>
    /// Checks for a reparse point first; if the file is absent it returns quietly. Otherwise it
    /// uses the same 5-second retry on sharing or lock violations as Publish.
    /// </summary>
    static void DeleteCodeFile(string codeDir, string path)
    {
        using (ArkTunDeploymentDetails.Target(Path.GetFileName(path))) {
        ArkTunDeploymentDetails.Run("destinationValidation",
            () => ArkTunNativeSecurity.AssertNoReparse(path));
        if (!File.Exists(path)) return;
        ArkTunDeploymentDetails.Run("oldTargetPreparation", () => {
            ArkTunNativeSecurity.SetCodeFileAcl(codeDir, path);
            ClearReadOnly(path);
        });
        var deadline = DateTime.UtcNow.AddSeconds(5);
        while (true) {
            try {
                ArkTunDeploymentDetails.Run("fileDelete", () => File.Delete(path));
                return;
            } catch (IOException ex) {
                var code = ex.HResult & 0xffff;
                if ((code != 32 && code != 33) || DateTime.UtcNow >= deadline) throw;
                ArkTunDeploymentDetails.Retry();
                ArkTunDeploymentDetails.Run("retryDelay", () => Thread.Sleep(25));
            }
        }
        }
    }

    public static bool ServiceInstalled()
    {
        return ServiceInstalled(ServiceName);
    }
    /// <summary>
    /// Error 1060 means no such service and gives false. A service marked for deletion still counts
    /// as installed, because its name stays taken until its last handle closes.
    /// </summary>
    static bool ServiceInstalled(string serviceName)
    {
        var manager = OpenSCManager(null, null, SC_MANAGER_CONNECT);
        if (manager == IntPtr.Zero) throw NativeError();
        try {
            var service = OpenService(manager, serviceName, SERVICE_QUERY_CONFIG);
            if (service == IntPtr.Zero) {
                var error = Marshal.GetLastWin32Error();
                if (error == 1060) return false;
                if (error == ERROR_SERVICE_MARKED_FOR_DELETE) return true;
                throw new Win32Exception(error);
            }
            CloseServiceHandle(service);
            return true;
        } finally { CloseServiceHandle(manager); }
    }

    /// <summary>
    /// Refresh clears any cached status, so the comparison uses the current state.
    /// </summary>
    public static bool ServiceRunning()
    {
        if (!ServiceInstalled()) return false;
        using (var controller = new ServiceController(ServiceName)) {
            controller.Refresh();
            return controller.Status == ServiceControllerStatus.Running;
        }
    }

    static bool ServiceIsStoppedOrAbsent(string serviceName)
    {
        if (!ServiceInstalled(serviceName)) return true;
        using (var controller = new ServiceController(serviceName)) {
            controller.Refresh();
            return controller.Status == ServiceControllerStatus.Stopped;
        }
    }

    public static void StopService()
    {
        StopService(ServiceName);
    }
    /// <summary>
    /// Returns immediately if the service is absent or already stopped. A pending stop is waited on
    /// without issuing another Stop. WaitForStatus throws a timeout exception if the service has
    /// not stopped within 20 seconds.
    /// </summary>
    static void StopService(string serviceName)
    {
        RequireAdministrator();
        if (!ServiceInstalled(serviceName)) return;
        using (var controller = new ServiceController(serviceName)) {
            controller.Refresh();
            if (controller.Status == ServiceControllerStatus.Stopped) return;
            if (controller.Status != ServiceControllerStatus.StopPending) controller.Stop();
            controller.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(20));
        }
    }

    static void AssertServiceRegistration(string codeDir)
    {
        AssertServiceRegistration(codeDir, ServiceName, ServiceExe);
    }
    /// <summary>
    /// Returns the registered start type and discards the display name.
    /// </summary>
    static uint AssertServiceRegistration(string codeDir, string serviceName, string serviceExe)
    {
        string displayName;
        return ReadTrustedServiceRegistration(codeDir, serviceName, serviceExe, out displayName);
    }
    static uint ReadTrustedServiceRegistration(string codeDir, string serviceName, string serviceExe, out string displayName)
    {
        var manager = OpenSCManager(null, null, SC_MANAGER_CONNECT);
        if (manager == IntPtr.Zero) throw NativeError();
        try {
            var service = OpenService(manager, serviceName, SERVICE_QUERY_CONFIG);
            if (service == IntPtr.Zero) throw NativeError();
            try {
                return ReadTrustedServiceConfiguration(service, codeDir, serviceExe, out displayName);
            } finally { CloseServiceHandle(service); }
        } finally { CloseServiceHandle(manager); }
    }
    /// <summary>
    /// Uses the two-call pattern: the first call passes no buffer only to learn the size needed,
    /// which is capped at 64 KiB. The binary path must equal the quoted executable in the code
    /// directory exactly, with no arguments. The type must be 0x10, a service in its own process,
    /// and the account must be LocalSystem. The start type returned can be compared against the
    /// SERVICE_AUTO_START, SERVICE_DEMAND_START and SERVICE_DISABLED constants.
    /// </summary>
    static uint ReadTrustedServiceConfiguration(IntPtr service, string codeDir, string serviceExe, out string displayName)
    {
        uint needed;
        QueryServiceConfig(service, IntPtr.Zero, 0, out needed);
        if (needed == 0 || needed > 65536) throw new IOException("TUN_UNTRUSTED_SERVICE_PATH");
        var pointer = Marshal.AllocHGlobal((int)needed);
        try {
            if (!QueryServiceConfig(service, pointer, needed, out needed)) throw NativeError();
            var config = (ServiceConfig)Marshal.PtrToStructure(pointer, typeof(ServiceConfig));
            var binary = Marshal.PtrToStringUni(config.Binary);
            var account = Marshal.PtrToStringUni(config.Account);
            var expectedBinary = "\"" + Path.Combine(codeDir, serviceExe) + "\"";
            var validType = config.Type == 0x10;
            if (!validType || !String.Equals(binary, expectedBinary, StringComparison.OrdinalIgnoreCase) ||
                !String.Equals(account, "LocalSystem", StringComparison.OrdinalIgnoreCase)) {
                throw new IOException("TUN_UNTRUSTED_SERVICE_PATH");
            }
            displayName = Marshal.PtrToStringUni(config.DisplayName);
            return config.Start;
        } finally { Marshal.FreeHGlobal(pointer); }
    }

    /// <summary>
    /// Holds the deployment lock for the whole start. A null lease after the 15-second budget is
    /// reported as busy. A failure in the manifest or registration check is tagged with the
    /// operation name in the exception's Data before being rethrown. The service is started only
    /// after both checks pass.
    /// </summary>
    public static void StartService()
    {
        RequireAdministrator();
        using (var deployment = AcquireDeploymentLock(15000)) {
            if (deployment == null) throw new IOException("TUN_DEPLOYMENT_BUSY");
            var codeDir = ArkTunNativePaths.CodeDir;
            try {
                ArkTunNativeSecurity.AssertTrustedManifest(codeDir, ArkTunNativePaths.WorkDir);
                AssertServiceRegistration(codeDir);
            } catch (Exception ex) {
                ex.Data["ArkTunFailureOperation"] = "verifyService";
                throw;
            }
            StartVerifiedService();
        }
    }
}
