/*
 * Native Windows operations behind installation and upgrade: checking that services and their host
 * processes are idle, applying deployment steps, and carrying deferral and post-verification
 * diagnostics in exceptions. A controlled upgrade opens handles to the running service process and
 * to its one child host. Each handle is checked against the expected image, parent and creation
 * time, and stays open from BindIdentity through AssertStopped, so later liveness checks and exit
 * waits refer to those exact processes. BindIdentity must run before IdleProof, RecheckBeforeStop
 * or AssertStopped, because those dereference both handles. VerifyDeployment fixes the working
 * directory that the later checks reuse. A legacy-migration checkpoint is written and read back as
 * small JSON, and it is validated the same way on both paths.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text;
using System.Web.Script.Serialization;

public static partial class ArkTunNativeDeployment
{
    private sealed partial class NativeInstallationIdleProbe : IInstallationIdleProbe
    {
        /// <summary>
        /// Legacy-speed-only mode checks just the shared legacy service. Otherwise the result is
        /// true only when the current service is stopped or absent and each legacy service is
        /// either not an owned install under CodeDir or is stopped or absent, checked shared first,
        /// then the older one.
        /// </summary>
        public bool ServiceStoppedOrAbsent()
        {
            if (LegacySpeedOnly)
            {
                return ArkTunNativeDeployment.ServiceIsStoppedOrAbsent(ArkTunNativeDeployment.LegacySharedServiceName);
            }
            if (ArkTunNativeDeployment.ServiceIsStoppedOrAbsent(ArkTunNativeDeployment.ServiceName))
            {
                // A legacy service that is not installed as owned under CodeDir counts as idle, so
                // only owned installs must actually be stopped.
                if (!ArkTunNativeDeployment.OwnedLegacyServiceInstalled(ArkTunNativeDeployment.LegacySharedServiceName, ArkTunNativePaths.CodeDir, false)
                    || ArkTunNativeDeployment.ServiceIsStoppedOrAbsent(ArkTunNativeDeployment.LegacySharedServiceName))
                {
                    return !ArkTunNativeDeployment.OwnedLegacyServiceInstalled(ArkTunNativeDeployment.LegacyServiceName, ArkTunNativePaths.CodeDir, false)
                        || ArkTunNativeDeployment.ServiceIsStoppedOrAbsent(ArkTunNativeDeployment.LegacyServiceName);
                }
            }
            // Reached when the current service is running, or when the owned shared legacy service
            // is still running.
            return false;
        }
        /// <summary>
        /// Returns false at the first process of that name other than this one. For the current
        /// service name only, processes that IsOwnedReadOnlyAuxiliary accepts for
        /// auxiliaryParentStage are ignored. The names "powershell" and "pwsh" go to the shell
        /// inspection instead of a name scan.
        /// </summary>
        public bool HostCandidatesAbsent(string processName)
        {
            if (processName == "powershell" || processName == "pwsh") { return ShellCandidatesExcluded(); }
            int current;
            // This process's id is excluded so an installer running under the scanned image name
            // does not count against itself.
            using (Process process = Process.GetCurrentProcess()) { current = process.Id; }
            Process[] candidates = Process.GetProcessesByName(processName);
            try
            {
                foreach (Process candidate in candidates)
                {
                    if (candidate.Id != current)
                    {
                        if (processName != ServiceName
                            || !ArkTunNativeDeployment.IsOwnedReadOnlyAuxiliary(candidate.Id, auxiliaryParentStage))
                        {
                            return false;
                        }
                    }
                }
            }
            finally
            {
                // Every Process from the scan is disposed here, including after the early false
                // return or an exception.
                foreach (Process candidate in candidates) { candidate.Dispose(); }
            }
            return true;
        }
        internal bool ShellCandidatesExcluded()
        {
            // A fresh native inspector is used on each call, and only its SafeToContinue verdict
            // is returned.
            return ArkTunNativeDeployment.ObserveInstallationShells(
                new ArkTunNativeDeployment.NativeInstallationShellInspector(),
                auxiliaryParentStage).SafeToContinue;
        }
        public bool MarkerExists(string workDir, string name)
        {
            string path = Path.Combine(workDir, name);
            // The reparse check runs before the path is probed, so any exception it throws
            // propagates instead of yielding a boolean.
            ArkTunNativeSecurity.AssertNoReparse(path);
            // GetAttributes also succeeds for a directory, so a directory with the marker name
            // counts as present. Errors other than the two not-found cases, such as access denied,
            // propagate.
            try { File.GetAttributes(path); return true; }
            catch (FileNotFoundException) { return false; }
            catch (DirectoryNotFoundException) { return false; }
        }
    }

    /// <summary>
    /// Adapts IInstallOperations onto the static deployment and security helpers. When a relocation
    /// is supplied, Stop and Register go through it instead of acting on the default service.
    /// </summary>
    private sealed class NativeInstallOperations : IInstallOperations
    {
        private readonly NativeFlatServiceRelocation relocation;
        internal NativeInstallOperations(NativeFlatServiceRelocation relocation = null) { this.relocation = relocation; }
        public Dictionary<string, object> Verify(string codeDir, string workDir, string userSid, int protocol, Dictionary<string, string> expected)
        {
            return ArkTunNativeSecurity.Verify(codeDir, workDir, userSid, protocol, expected);
        }
        public void RecordVerified(string codeDir, string workDir, string userSid, int protocol, Dictionary<string, string> expected, Dictionary<string, object> verifiedResult)
        {
            ArkTunNativeSecurity.MarkVerifiedManifest(codeDir, workDir, userSid, protocol, expected, verifiedResult);
        }
        /// <summary>
        /// With a relocation, nothing is stopped here; the relocation is only asserted to be
        /// stopped already.
        /// </summary>
        public void Stop() { if (relocation == null) { StopService(); } else { relocation.AssertStopped(); } }
        public void BeginDeployment(string codeDir) { ArkTunNativeSecurity.BeginDeployment(codeDir); }
        public void Start() { StartVerifiedService(); }
        public void PublishFile(string source, string destination) { Publish(source, destination); }
        public void DeleteFile(string codeDir, string path) { DeleteCodeFile(codeDir, path); }
        public void CodeRootAcl(string path) { ArkTunNativeSecurity.SetCodeRootAcl(path); }
        public void RuntimeAcl(string path, string sid) { ArkTunNativeSecurity.SetRuntimeAcl(path, sid); }
        public void StateAcl(string path, string sid) { ArkTunNativeSecurity.SetStateAcl(path, sid); }
        public void DeleteTransient(string root, string path) { ArkTunRuntimeIO.Delete(root, path); }
        public void Register(string codeDir)
        {
            if (relocation == null) { RegisterService(codeDir); } else { relocation.Register(codeDir); }
        }
    }

    /// <summary>
    /// Reports a failed post-deployment verification with the action taken, the verification result
    /// and its duration. Because it derives from IOException, handlers for IOException also catch
    /// it.
    /// </summary>
    public sealed class PostVerificationException : IOException
    {
        public readonly string DeploymentAction;
        public readonly Dictionary<string, object> Verification;
        public readonly long PostVerificationDurationMs;
        public PostVerificationException(string action,
            Dictionary<string, object> verification, long durationMs) : base("TUN_DEPLOYMENT_POSTVERIFY_FAILED")
        {
            DeploymentAction = action;
            Verification = verification;
            PostVerificationDurationMs = durationMs;
        }
    }

    /// <summary>
    /// Signals that an upgrade must wait. Reason is a short code, and PendingSource is supplied
    /// only by the pendingCommand deferrals shown here.
    /// </summary>
    internal sealed class ControlledUpgradeDeferredException : IOException
    {
        internal readonly string Reason;
        internal readonly ControlledUpgradePendingSource? PendingSource;
        internal ControlledUpgradeDeferredException(string reason,
            ControlledUpgradePendingSource? pendingSource = null)
            : base("TUN_INSTALL_PREPARATION_BUSY") { Reason = reason; PendingSource = pendingSource; }
    }
    /// <summary>
    /// Accumulates per-stage status and elapsed milliseconds for one controlled upgrade attempt,
    /// plus the overall reason and the last stage entered, and exports them through Details.
    /// </summary>
    internal sealed class ControlledInstallUpgradeDiagnostic
    {
        /// <summary>
        /// Every stage starts as "notExecuted" in the constructor, so Details lists all seven
        /// stages even when the run stops early.
        /// </summary>
        internal static readonly string[] Stages = new[] {
            "trustedDeployment", "serviceRegistration", "serviceIdentity", "hostIdleProof",
            "preStopRecheck", "serviceStop", "postStopRecheck"
        };
        /// <summary>
        /// Defaults reported if Details is read before any Run or Complete call.
        /// </summary>
        private string reason = "probeFailed";
        private string stage = "trustedDeployment";
        private readonly Dictionary<string, long> durations = new Dictionary<string, long>();
        private readonly Dictionary<string, string> statuses = new Dictionary<string, string>();
        private ControlledUpgradePendingSource? pendingSource;
        internal ControlledInstallUpgradeDiagnostic()
        {
            foreach (string item in Stages) { statuses[item] = "notExecuted"; }
        }
        /// <summary>
        /// Marks the stage as current, then times the operation; the duration is stored in finally
        /// on both success and failure. A deferral passes through unchanged and keeps its own
        /// reason. Any other exception is replaced by a deferral carrying the failure argument, so
        /// callers only ever see ControlledUpgradeDeferredException. For example, if an operation
        /// named "serviceStop" throws Win32Exception, its status becomes "failed" and reason
        /// becomes the failure string.
        /// </summary>
        internal T Run<T>(string name, string failure, Func<T> operation)
        {
            stage = name;
            Stopwatch timer = Stopwatch.StartNew();
            try
            {
                T result = operation();
                statuses[name] = "success";
                return result;
            }
            catch (ControlledUpgradeDeferredException error)
            {
                statuses[name] = "failed";
                reason = error.Reason;
                // The pending source is kept only when the deferral comes from the preStopRecheck
                // stage with reason pendingCommand.
                if (name == "preStopRecheck" && reason == "pendingCommand") { pendingSource = error.PendingSource; }
                throw;
            }
            catch (Exception) { statuses[name] = "failed"; reason = failure; throw new ControlledUpgradeDeferredException(failure); }
            finally { durations[name] = timer.ElapsedMilliseconds; }
        }
        /// <summary>
        /// Wraps an Action as a Func returning a dummy 0, so both overloads share the same timing
        /// and status logic.
        /// </summary>
        internal void Run(string name, string failure, Action operation) { Run<int>(name, failure, delegate { operation(); return 0; }); }
        /// <summary>
        /// Leaves durations and statuses untouched and only sets the final stage and reason.
        /// </summary>
        internal void Complete(bool required) { reason = required ? "completed" : "notRequired"; stage = "completed"; }
        internal int VerificationDurationMs
        {
            // Duration of the trustedDeployment stage, clamped to int.MaxValue; it is 0 if that
            // stage never ran.
            get { long value; return durations.TryGetValue("trustedDeployment", out value) ? (int)Math.Min(value, int.MaxValue) : 0; }
        }
        internal Dictionary<string, object> Details()
        {
            // The dictionaries are copied so that later Run calls do not change a details object
            // already handed out.
            Dictionary<string, object> details = new Dictionary<string, object>
            {
                { "controlledUpgradeAttempted", true },
                { "controlledUpgradeReason", reason },
                { "controlledUpgradeStage", stage },
                { "controlledUpgradeStageDurationsMs", new Dictionary<string, long>(durations) },
                { "controlledUpgradeStageStatuses", new Dictionary<string, string>(statuses) }
            };
            // Shell inspection history is attached only when a pending source was recorded.
            if (pendingSource.HasValue)
            {
                details["controlledUpgradePendingSource"] = pendingSource.Value.ToString();
                details["shellInspectionHistory"] = ArkTunNativeDeployment.ShellInspectionHistory();
            }
            return details;
        }
    }

    /// <summary>
    /// Pins one process's identity at open time: its full image path, its creation time and its
    /// parent id. Holding the handle lets later waits and checks refer to this exact process rather
    /// than to whatever process later gets the same id.
    /// </summary>
    private sealed class ControlledProcess : IDisposable
    {
        internal readonly int Id;
        internal readonly int ParentId;
        internal readonly long CreationTicks;
        private readonly IntPtr handle;
        internal ControlledProcess(int id, string expectedImage)
        {
            Id = id;
            // SYNCHRONIZE | PROCESS_QUERY_INFORMATION
            handle = OpenProcess(0x00100400u, false, id);
            if (handle == IntPtr.Zero) { throw NativeError(); }
            try
            {
                // A 32768-character buffer holds long image paths. On return, count holds the
                // length actually written.
                StringBuilder imageName = new StringBuilder(32768);
                uint count = (uint)imageName.Capacity;
                // Both paths are normalised with Full and compared ordinally, ignoring case; a
                // query failure is treated the same as a mismatch.
                if (!QueryFullProcessImageName(handle, 0, imageName, ref count)
                    || !StringComparer.OrdinalIgnoreCase.Equals(Full(imageName.ToString()), Full(expectedImage)))
                {
                    throw new ControlledUpgradeDeferredException("identityMismatch");
                }
                long creation, exit, kernel, user;
                if (!GetProcessTimes(handle, out creation, out exit, out kernel, out user)) { throw NativeError(); }
                // Stored as UTC ticks so BindIdentity can compare a child's creation against the
                // service's.
                CreationTicks = DateTime.FromFileTimeUtc(creation).Ticks;
                ControlledProcessBasic basic;
                uint returned;
                // A nonzero status, or a reported process id that differs from the requested one,
                // is treated as an identity mismatch.
                if (NtQueryInformationProcess(handle, 0, out basic,
                        (uint)Marshal.SizeOf(typeof(ControlledProcessBasic)), out returned) != 0
                    || basic.ProcessId.ToInt64() != id)
                {
                    throw new ControlledUpgradeDeferredException("identityMismatch");
                }
                // The checked conversion throws OverflowException if the parent id does not fit in
                // an int.
                ParentId = checked((int)basic.ParentId.ToInt64());
                ArkTunNativeDeployment.AssertSystemToken(handle);
                // Liveness is confirmed last so that a process that exited during the checks above
                // is rejected.
                AssertAlive();
            }
            catch { CloseHandle(handle); throw; }
        }
        internal void AssertAlive()
        {
            // WAIT_TIMEOUT
            if (WaitForSingleObject(handle, 0) != 258u)
            { throw new ControlledUpgradeDeferredException("serviceChanged"); }
        }
        /// <summary>
        /// Waits up to 5000 ms. Any result other than 0, the signaled result, including a timeout,
        /// defers with postStopBusy.
        /// </summary>
        internal void WaitExited() { if (WaitForSingleObject(handle, 5000u) != 0) { throw new ControlledUpgradeDeferredException("postStopBusy"); } }
        public void Dispose() { CloseHandle(handle); }
    }
    private sealed class NativeControlledInstallUpgradeOperations : IControlledInstallUpgradeOperations, IDisposable
    {
        private readonly string workDir;
        private readonly string codeDir;
        private readonly string userSid;
        private readonly string serviceName;
        private readonly string serviceExe;
        private readonly int protocol;
        /// <summary>
        /// Optional callback run by Stop just before the service is stopped.
        /// </summary>
        private readonly Action beforeStop;
        private readonly bool stopVerifiedReuse;
        private readonly bool allowCurrentRunning;
        /// <summary>
        /// Set by BindIdentity and sent with each idle-proof exchange.
        /// </summary>
        private int deployedProtocol;
        /// <summary>
        /// Null until the first VerifyDeployment call. After that it is fixed, and every later
        /// verification and marker check uses it.
        /// </summary>
        private string verifiedWorkDir;
        private readonly Dictionary<string, string> expected;
        private ControlledProcess serviceProcess;
        private ControlledProcess hostProcess;
        internal NativeControlledInstallUpgradeOperations(string work, string code, string sid,
            int version, Dictionary<string, string> hashes,
            string targetService = null, string targetExe = null, Action beforeStop = null, bool stopVerifiedReuse = false, bool allowCurrentRunning = false)
        {
            workDir = work;
            codeDir = code;
            userSid = sid;
            protocol = version;
            expected = hashes;
            serviceName = targetService ?? ArkTunNativeDeployment.ServiceName;
            serviceExe = targetExe ?? ArkTunNativeDeployment.ServiceExe;
            this.beforeStop = beforeStop;
            this.stopVerifiedReuse = stopVerifiedReuse;
            this.allowCurrentRunning = allowCurrentRunning;
        }
        /// <summary>
        /// The first call chooses the working directory; later calls only re-verify the one already
        /// chosen. When the current result needs runtime migration, the shared legacy work dir and
        /// then the older one are tried, and the first whose verification action is "update" and
        /// that is eligible for a controlled deployment wins. Otherwise the configured workDir is
        /// kept.
        /// </summary>
        public Dictionary<string, object> VerifyDeployment()
        {
            if (verifiedWorkDir != null) { return ArkTunNativeSecurity.Verify(codeDir, verifiedWorkDir, userSid, protocol, expected); }
            Dictionary<string, object> current = ArkTunNativeSecurity.Verify(codeDir, workDir, userSid, protocol, expected);
            if (ArkTunNativeDeployment.NeedsRuntimeMigration(current))
            {
                foreach (string candidate in new[] { ArkTunNativePaths.LegacySharedWorkDir, ArkTunNativePaths.LegacyWorkDir })
                {
                    // A legacy work dir path that is null on this machine is skipped.
                    if (candidate == null) { continue; }
                    Dictionary<string, object> migrated = ArkTunNativeSecurity.Verify(codeDir, candidate, userSid, protocol, expected);
                    if (object.Equals(ArkTunNativeDeployment.ResultValue(migrated, "action"), "update")
                        && ArkTunNativeDeployment.ControlledDeploymentEligible(migrated, protocol))
                    { verifiedWorkDir = candidate; return migrated; }
                }
            }
            verifiedWorkDir = workDir;
            return current;
        }
        public void AssertRegistration()
        {
            string actualDisplayName;
            // The registration is read on every call, even when stopVerifiedReuse is false and the
            // values are not inspected further.
            uint actualStartType = ArkTunNativeDeployment.ReadTrustedServiceRegistration(
                codeDir, serviceName, serviceExe, out actualDisplayName);
            if (stopVerifiedReuse)
            {
                // The explicit predecessor selects an owned runtime, but its
                // SCM registration must stay in the owned family. Missing,
                // unknown, foreign, display-name, or start-type incompatibility
                // defers before the shared service is stopped.
                if (actualStartType < SERVICE_AUTO_START || actualStartType >= SERVICE_DISABLED
                    || !ArkTunNativeDeployment.IsOwnedLegacyServiceDisplayName(actualDisplayName))
                { throw new ControlledUpgradeDeferredException("serviceChanged"); }
            }
        }
        /// <summary>
        /// Accepts installed protocols from 30 up to this build's protocol; with protocol 32, for
        /// example, 29 and 33 defer with unsupportedHost. It then binds the service process by the
        /// process id the SCM reports. Among same-name processes, this process, the service itself
        /// and, for the current service, owned read-only auxiliaries are skipped. Any other process
        /// must be a child of the service created no earlier than it, and exactly one such child
        /// becomes the host.
        /// </summary>
        public void BindIdentity(int installedProtocol)
        {
            if (installedProtocol < 30 || installedProtocol > protocol) { throw new ControlledUpgradeDeferredException("unsupportedHost"); }
            deployedProtocol = installedProtocol;
            serviceProcess = new ControlledProcess(
                ArkTunNativeDeployment.ControlledServicePid(serviceName),
                Path.Combine(codeDir, serviceExe));
            int current;
            using (Process process = Process.GetCurrentProcess()) { current = process.Id; }
            Process[] candidates = Process.GetProcessesByName(serviceName);
            try
            {
                foreach (Process candidate in candidates)
                {
                    if (candidate.Id == current || candidate.Id == serviceProcess.Id) { continue; }
                    if (serviceName == ArkTunNativeDeployment.ServiceName
                        && ArkTunNativeDeployment.IsOwnedReadOnlyAuxiliary(
                            candidate.Id, "installationControlledUpgrade"))
                    { continue; }
                    // Opening the candidate can itself throw identityMismatch, serviceChanged or a
                    // native error, for example if the candidate exits between the scan and this
                    // call.
                    ControlledProcess child = new ControlledProcess(
                        candidate.Id, Path.Combine(codeDir, serviceExe));
                    bool ownedDetachedChild = child.ParentId == serviceProcess.Id
                        && child.CreationTicks >= serviceProcess.CreationTicks;
                    // A second valid child also defers, because only one host may exist. The
                    // candidate is disposed first since it is not stored.
                    if (!ownedDetachedChild || hostProcess != null) { child.Dispose(); throw new ControlledUpgradeDeferredException("identityMismatch"); }
                    hostProcess = child;
                }
            }
            finally { foreach (Process candidate in candidates) { candidate.Dispose(); } }
            // If this throws, serviceProcess stays open until Dispose releases it.
            if (hostProcess == null) { throw new ControlledUpgradeDeferredException("proofUnavailable"); }
        }
        private static string Nonce()
        { byte[] bytes = new byte[32]; using (System.Security.Cryptography.RandomNumberGenerator random = System.Security.Cryptography.RandomNumberGenerator.Create()) { random.GetBytes(bytes); } return BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant(); }
        public string IdleProof()
        {
            // Liveness is checked before and after the exchange, so the reply can only be
            // attributed to processes that stayed alive throughout it.
            serviceProcess.AssertAlive();
            hostProcess.AssertAlive();
            string result = ArkTunNativeDeployment.ExchangeControlledIdleProof(
                hostProcess.Id, hostProcess.CreationTicks, deployedProtocol, Nonce());
            serviceProcess.AssertAlive();
            hostProcess.AssertAlive();
            return result;
        }
        public void RecheckBeforeStop()
        {
            // The checks run in order, cheapest and most structural first: deployment
            // verification, registration, liveness, unchanged SCM pid, other services, shells,
            // markers, and finally the idle proof exchange with the host.
            ArkTunNativeDeployment.AssertControlledUpgradeRecheck(VerifyDeployment(), protocol,
                deployedProtocol, stopVerifiedReuse);
            AssertRegistration();
            serviceProcess.AssertAlive(); hostProcess.AssertAlive();
            // A service restarted under a new process id since BindIdentity is rejected even if it
            // is alive.
            if (ArkTunNativeDeployment.ControlledServicePid(serviceName) != serviceProcess.Id)
            { throw new ControlledUpgradeDeferredException("serviceChanged"); }
            NativeInstallationIdleProbe probe = new NativeInstallationIdleProbe(
                "installationControlledUpgrade", false);
            // When the target is not the current service, the current service must also be stopped
            // with no host processes, unless allowCurrentRunning permits it.
            if (!allowCurrentRunning
                && serviceName != ArkTunNativeDeployment.ServiceName
                && (!ArkTunNativeDeployment.ServiceIsStoppedOrAbsent(ArkTunNativeDeployment.ServiceName)
                    || !probe.HostCandidatesAbsent(ArkTunNativeDeployment.ServiceName)))
            { throw new ControlledUpgradeDeferredException("serviceChanged"); }
            // An owned legacy service other than the target must be stopped and have no host
            // processes left.
            if (serviceName != ArkTunNativeDeployment.LegacySharedServiceName
                && ArkTunNativeDeployment.OwnedLegacyServiceInstalled(
                    ArkTunNativeDeployment.LegacySharedServiceName,
                    ArkTunNativePaths.CodeDir, false)
                && (!ArkTunNativeDeployment.ServiceIsStoppedOrAbsent(
                        ArkTunNativeDeployment.LegacySharedServiceName)
                    || !probe.HostCandidatesAbsent(
                        ArkTunNativeDeployment.LegacySharedServiceName)))
            { throw new ControlledUpgradeDeferredException("serviceChanged"); }
            if (serviceName != ArkTunNativeDeployment.LegacyServiceName
                && ArkTunNativeDeployment.OwnedLegacyServiceInstalled(
                    ArkTunNativeDeployment.LegacyServiceName,
                    ArkTunNativePaths.CodeDir, false)
                && (!ArkTunNativeDeployment.ServiceIsStoppedOrAbsent(
                        ArkTunNativeDeployment.LegacyServiceName)
                    || !probe.HostCandidatesAbsent(
                        ArkTunNativeDeployment.LegacyServiceName)))
            { throw new ControlledUpgradeDeferredException("serviceChanged"); }
            if (!ArkTunNativeDeployment.InstallationShellCandidatesExcluded(probe))
            { throw new ControlledUpgradeDeferredException(
                "pendingCommand", ControlledUpgradePendingSource.shellCandidates); }
            // The first marker found in array order decides the reason. For example, if both
            // host.owner.pid and host.command exist, the result is ownerPresent, not
            // pendingCommand. Markers are checked in the verified dir and, when it differs, in
            // workDir too.
            foreach (string marker in new[] { "host.owner.pid",
                "host.protect", "JaltaNix.running",
                "ralnebex.running",
                "host.command" })
            {
                if (probe.MarkerExists(verifiedWorkDir, marker)
                    || (verifiedWorkDir != workDir && probe.MarkerExists(workDir, marker)))
                {
                    if (marker == "host.command")
                    { throw new ControlledUpgradeDeferredException(
                        "pendingCommand", ControlledUpgradePendingSource.hostCommandMarker); }
                    throw new ControlledUpgradeDeferredException(
                        marker == "host.owner.pid" ? "ownerPresent" : "activeSession");
                }
            }
            string proof = IdleProof();
            if (proof == "pendingCommand")
            { throw new ControlledUpgradeDeferredException(
                "pendingCommand", ControlledUpgradePendingSource.hostIdleProof); }
            // Only "idle" passes. Any other reply is mapped to a reason by ControlledProofReason.
            if (proof != "idle") { throw new ControlledUpgradeDeferredException(ArkTunNativeDeployment.ControlledProofReason(proof)); }
        }
        public void Stop()
        {
            // If the callback throws, the service is not stopped.
            if (beforeStop != null) { beforeStop(); }
            ArkTunNativeDeployment.StopService(serviceName);
        }
        public void AssertStopped()
        {
            // Each wait allows up to 5 seconds, so both together can take up to about 10 seconds
            // before a postStopBusy deferral.
            serviceProcess.WaitExited();
            hostProcess.WaitExited();
            // In this mode only the owned speed stop check runs; orphaned-command cleanup and the
            // idle checks are skipped.
            if (allowCurrentRunning)
            {
                ArkTunNativeDeployment.AssertOwnedSpeedStopped(verifiedWorkDir, true);
                return;
            }
            NativeInstallationIdleProbe probe = new NativeInstallationIdleProbe();
            // An orphaned command is cleared before idleness is judged, so a leftover command from
            // the stopped host does not block the upgrade.
            ArkTunNativeDeployment.ClearOrphanedCommandUnderDeploymentLock(
                verifiedWorkDir, probe, new ArkTunNativeDeployment.OrphanedCommandDiagnostic());
            if (!ArkTunNativeDeployment.InstallationIdle(verifiedWorkDir, probe)
                || (verifiedWorkDir != workDir
                    && !ArkTunNativeDeployment.InstallationIdle(workDir, probe)))
            { throw new ControlledUpgradeDeferredException("postStopBusy"); }
        }
        /// <summary>
        /// Tolerates BindIdentity never having run or having failed partway, since each handle is
        /// released only if it was opened.
        /// </summary>
        public void Dispose() { if (hostProcess != null) { hostProcess.Dispose(); } if (serviceProcess != null) { serviceProcess.Dispose(); } }
    }

    /// <summary>
    /// Snapshot of a legacy service's registration and run state taken for migration. The
    /// constructor validates it, so a checkpoint built directly and one read back from disk pass
    /// the same rules.
    /// </summary>
    private sealed class LegacyMigrationCheckpoint
    {
        internal readonly uint StartType;
        internal readonly string DisplayName;
        internal readonly bool WasRunning;
        internal readonly bool HadCurrentRegistration;
        internal readonly string TargetLegacyServiceName;
        internal readonly string TargetLegacyServiceExe;
        internal readonly string TargetLegacyCodeDir;
        internal LegacyMigrationCheckpoint(uint startType, string displayName, bool wasRunning, bool hadCurrentRegistration,
            string legacyServiceName = null, string legacyCodeDir = null)
        {
            // A null or empty name selects the older legacy service.
            string effectiveLegacyService = string.IsNullOrEmpty(legacyServiceName)
                ? ArkTunNativeDeployment.LegacyServiceName : legacyServiceName;
            // The start type must lie in the range from SERVICE_AUTO_START to SERVICE_DISABLED
            // inclusive. The display name must be non-blank, at most 256 characters and free of
            // NUL. A disabled service cannot have been running, and only the two legacy service
            // names are accepted.
            if (startType < SERVICE_AUTO_START || startType > SERVICE_DISABLED || string.IsNullOrWhiteSpace(displayName)
                || displayName.Length > 256 || displayName.IndexOf('\0') >= 0
                || (startType == SERVICE_DISABLED && wasRunning)
                || (effectiveLegacyService != ArkTunNativeDeployment.LegacyServiceName
                    && effectiveLegacyService != ArkTunNativeDeployment.LegacySharedServiceName))
            { throw new IOException("TUN_LEGACY_MIGRATION_INVALID"); }
            StartType = startType; DisplayName = displayName; WasRunning = wasRunning; HadCurrentRegistration = hadCurrentRegistration;
            TargetLegacyServiceName = effectiveLegacyService;
            // The executable always follows from the service name. The code dir follows from it
            // too, unless a non-empty legacyCodeDir is given.
            TargetLegacyServiceExe = effectiveLegacyService == ArkTunNativeDeployment.LegacySharedServiceName
                ? ArkTunNativeDeployment.LegacySharedServiceExe : ArkTunNativeDeployment.LegacyServiceExe;
            TargetLegacyCodeDir = string.IsNullOrEmpty(legacyCodeDir)
                ? effectiveLegacyService == ArkTunNativeDeployment.LegacySharedServiceName
                    ? ArkTunNativePaths.LegacySharedCodeDir : ArkTunNativePaths.LegacyCodeDir : legacyCodeDir;
        }
        private static JavaScriptSerializer Serializer()
        { return new JavaScriptSerializer { MaxJsonLength = 4096, RecursionLimit = 4 }; }
        internal void Write(string codeDir)
        {
            Dictionary<string, object> result = new Dictionary<string, object> {
                { "schema", 1 }, { "startType", StartType }, { "displayName", DisplayName },
                { "wasRunning", WasRunning }, { "hadCurrentRegistration", HadCurrentRegistration } };
            // Five keys are written for the default target and seven when the service name or the
            // code dir, compared case-insensitively, differs. Read relies on exactly these counts.
            if (TargetLegacyServiceName != LegacyServiceName
                || !string.Equals(TargetLegacyCodeDir, ArkTunNativePaths.LegacyCodeDir,
                    StringComparison.OrdinalIgnoreCase))
            {
                result["legacyServiceName"] = TargetLegacyServiceName;
                result["legacyCodeDir"] = TargetLegacyCodeDir;
            }
            ArkTunNativeSecurity.WriteLegacyMigration(codeDir, Serializer().Serialize(result));
        }
        internal static LegacyMigrationCheckpoint Read(string codeDir)
        {
            string text = ArkTunNativeSecurity.ReadLegacyMigration(codeDir);
            // A null read means no checkpoint exists, which is not an error.
            if (text == null) { return null; }
            Dictionary<string, object> result = new JavaScriptSerializer { MaxJsonLength = 4096, RecursionLimit = 4 }.DeserializeObject(text) as Dictionary<string, object>;
            // The schema must equal the int 1, and startType must arrive as an int.
            // JavaScriptSerializer yields int for whole numbers in that range, matching how Write
            // stores the uint.
            if (result == null || (result.Count != 5 && result.Count != 7)
                || !object.Equals(ArkTunNativeDeployment.ResultValue(result, "schema"), 1)
                || !(ArkTunNativeDeployment.ResultValue(result, "startType") is int)
                || !(ArkTunNativeDeployment.ResultValue(result, "displayName") is string)
                || !(ArkTunNativeDeployment.ResultValue(result, "wasRunning") is bool)
                || !(ArkTunNativeDeployment.ResultValue(result, "hadCurrentRegistration") is bool))
            { throw new IOException("TUN_LEGACY_MIGRATION_INVALID"); }
            string legacyServiceName = null;
            string legacyCodeDir = null;
            if (result.Count == 7)
            {
                // In the seven-key form both extra values must be strings before they are indexed.
                if (!(ArkTunNativeDeployment.ResultValue(result, "legacyServiceName") is string)
                    || !(ArkTunNativeDeployment.ResultValue(result, "legacyCodeDir") is string))
                { throw new IOException("TUN_LEGACY_MIGRATION_INVALID"); }
                legacyServiceName = (string)result["legacyServiceName"];
                legacyCodeDir = (string)result["legacyCodeDir"];
            }
            // The int is reinterpreted as uint, so a stored -1 becomes 4294967295 and is then
            // rejected by the constructor's range check.
            return new LegacyMigrationCheckpoint((uint)(int)result["startType"],
                (string)result["displayName"], (bool)result["wasRunning"],
                (bool)result["hadCurrentRegistration"],
                legacyServiceName, legacyCodeDir);
        }
    }

    private sealed partial class NativeLegacyServiceReplacement : ILegacyServiceReplacement
    {
        private readonly string workDir;
        private readonly string codeDir;
        private readonly string legacyServiceName;
        private readonly string legacyServiceExe;
        private readonly string legacyCodeDir;
        private readonly string userSid;
        private readonly int protocol;
        private readonly DeploymentTimings timings;
        private readonly InstallationIdleDiagnostic idleDiagnostic;
        private bool wasRunning;
        private bool hadCurrentRegistration;
        private bool legacyChanged;
        private bool rollbackArmed;
        private bool checkpointWritten;
        private bool preparationComplete;
        private uint startType;
        private string displayName;
        internal NativeLegacyServiceReplacement(string workDir, string codeDir,
            string userSid, int protocol, DeploymentTimings timings, InstallationIdleDiagnostic idleDiagnostic,
            string legacyServiceName = null, string legacyServiceExe = null,
            string legacyCodeDir = null)
        {
            this.workDir = workDir; this.codeDir = codeDir; this.userSid = userSid;
            this.protocol = protocol; this.timings = timings; this.idleDiagnostic = idleDiagnostic;
            // Only null selects the defaults here, so an empty name or code dir is kept as given.
            // The executable and code dir default according to whether the name is the shared
            // legacy service.
            this.legacyServiceName = legacyServiceName ?? ArkTunNativeDeployment.LegacyServiceName;
            this.legacyServiceExe = legacyServiceExe
                ?? (this.legacyServiceName == ArkTunNativeDeployment.LegacySharedServiceName
                    ? ArkTunNativeDeployment.LegacySharedServiceExe
                    : ArkTunNativeDeployment.LegacyServiceExe);
            this.legacyCodeDir = legacyCodeDir ?? (this.legacyServiceName
                == ArkTunNativeDeployment.LegacySharedServiceName
                    ? ArkTunNativePaths.LegacySharedCodeDir
                    : ArkTunNativePaths.LegacyCodeDir);
        }
    }
}
