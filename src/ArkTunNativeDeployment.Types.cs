/*
 * Declares the shared types for the deployment code: recovery enums and interfaces for service
 * migration, install and controlled-upgrade operations, sequentially laid-out structs for native
 * calls, a per-stage timing recorder, and the native shell inspector's proof path.
 * InspectWithProof opens a shell process and runs each identity stage through a diagnostic
 * recorder. It pins the executable image, then rechecks creation time, image, token, arguments and
 * modules before it classifies the shell. Only a shell proven to run under a non-privileged
 * primary token is marked excluded. That proof keeps its process handle and file pins open and
 * gives the caller a final-recheck delegate and a release delegate.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;

public static partial class ArkTunNativeDeployment {
    internal enum FlatMigrationRecovery { Restore, Commit, Uncertain }
    internal interface IFlatServiceRelocation {
        void Prepare();
        void Commit();
        void Restore();
    }
    internal enum LegacyMigrationRecovery { Restore, Retire, Uncertain }
    internal interface ILegacyServiceReplacement {
        void Prepare();
        void Restore();
        void Retire();
    }
    /// <summary>
    /// Sequential layout keeps fields in declared order for marshalling; only one group entry is
    /// declared after Count, so a native buffer holding more entries extends past this struct.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct ShellTokenGroup {
        internal IntPtr Sid;
        internal uint Attributes;
    }
    [StructLayout(LayoutKind.Sequential)]
    private struct ShellTokenGroups {
        internal uint Count;
        internal ShellTokenGroup First;
    }
    /// <summary>
    /// Field order and widths must match the native token statistics buffer exactly, since it is
    /// marshalled by position.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct ShellTokenStatistics {
        internal long TokenId;
        internal long AuthenticationId;
        internal long ExpirationTime;
        internal int TokenType;
        internal int ImpersonationLevel;
        internal uint DynamicCharged;
        internal uint DynamicAvailable;
        internal uint GroupCount;
        internal uint PrivilegeCount;
        internal long ModifiedId;
    }
    private enum SpeedRegistration { Missing, Flat, Nested }

    /// <summary>
    /// String members are raw IntPtr values, so the text they point to must be read from native
    /// memory explicitly.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct ServiceConfig {
        public uint Type;
        public uint Start;
        public uint Error;
        public IntPtr Binary;
        public IntPtr Group;
        public uint Tag;
        public IntPtr Dependencies;
        public IntPtr Account;
        public IntPtr DisplayName;
    }
        /// <summary>
        /// Records elapsed time and a success or failure status for each preflight stage passed to
        /// Run.
        /// </summary>
        internal sealed class OrphanedCommandDiagnostic {
        internal long DurationMs;
        internal string Outcome = "notExecuted", Reason = "notRequired";
        /// <summary>
        /// The constructor seeds every name here with notExecuted, so Details reports all six
        /// stages, including those never passed to Run.
        /// </summary>
        internal static readonly string[] Stages = new string[] { "commandPresence", "initialIdleProof", "pinCommand", "readCommand", "confirmIdleProof", "deleteCommand" };
        private readonly Dictionary<string, long> times = new Dictionary<string, long>();
        private readonly Dictionary<string, string> statuses = new Dictionary<string, string>();
        internal OrphanedCommandDiagnostic() { foreach (string item in Stages) statuses[item] = "notExecuted"; }
        /// <summary>
        /// Time and status are written in finally, so a throwing stage is recorded as failed with
        /// its elapsed time while the exception still propagates; running one stage name twice
        /// keeps only the last entry.
        /// </summary>
        internal T Run<T>(string stage, Func<T> action) {
            Stopwatch timer = Stopwatch.StartNew();
            bool success = false;
            try { T result = action(); success = true; return result; }
            finally { times[stage] = timer.ElapsedMilliseconds; statuses[stage] = success ? "success" : "failed"; }
        }
        /// <summary>
        /// Returns the live times and statuses dictionaries, not copies, so stages run after this
        /// call also show up in a result already handed out.
        /// </summary>
        internal Dictionary<string, object> Details() { return new Dictionary<string, object> { { "schema", 1 }, { "parentStage", "installationPreflight" }, { "durationScope", "inclusive" }, { "stageDurationScope", "leaf" }, { "derivedMetricsScope", "doNotAddToTotal" }, { "durationMs", DurationMs }, { "status", Outcome }, { "reason", Reason }, { "stageDurationsMs", times }, { "stageStatuses", statuses } }; }
    }
    internal enum InstallationIdleReason { idle, deploymentLock, serviceNotStopped, nativeHostCandidate, legacyShellCandidate, markerPresent, probeFailed }

    internal interface IInstallationIdleProbe {
        bool ServiceStoppedOrAbsent();
        bool HostCandidatesAbsent(string processName);
        bool MarkerExists(string workDir, string name);
    }

    internal interface IInstallationShellInspector {
        int[] ProcessIds(string shell);
        Dictionary<string, object> Inspect(int pid, string shell);
    }

    internal interface IInstallationShellProofInspector : IInstallationShellInspector {
        ShellIdentityObservation InspectWithProof(int pid, string shell);
    }

    private sealed partial class NativeInstallationShellInspector : IInstallationShellProofInspector {
        /// <summary>
        /// Diagnostic is set at the end. Excluded is true only for a verified non-privileged shell,
        /// and in that case the caller owns the open handle and pins and must invoke
        /// ReleaseIdentity.
        /// </summary>
        public ShellIdentityObservation InspectWithProof(int pid, string shell) {
            ShellIdentityDiagnostic diagnostic = new ShellIdentityDiagnostic();
            List<SafeFileHandle> pins = new List<SafeFileHandle>();
            IntPtr process = IntPtr.Zero;
            // Default classification, kept when a stage throws and no legacy evidence was found.
            string classification = "unreadableShell";
            bool retainOwnedProof = false;
            ShellIdentityObservation proof = new ShellIdentityObservation();
            // Disposes pins newest first and closes the process handle even if a dispose throws;
            // used by the finally block and by a retained proof.
            Action releaseOwnedProof = delegate() {
                try { for (int i = pins.Count - 1; i >= 0; i--) pins[i].Dispose(); }
                finally {
                    if (process != IntPtr.Zero) { CloseHandle(process); process = IntPtr.Zero; }
                }
            };
            try {
                // A zero handle is turned into a native error, so the processOpen stage records a
                // failure.
                process = diagnostic.Run("processOpen", () => { IntPtr value = OpenProcess(0x101410u, false, pid); if (value == IntPtr.Zero) throw NativeError(); return value; });
                long created = 0;
                // Creation time is captured once and compared in every recheck, so a reused pid is
                // caught; an unexpected zero-timeout wait result also counts as a changed process.
                diagnostic.Run("creationIdentity", delegate() { long exit, kernel, user; if (!GetProcessTimes(process, out created, out exit, out kernel, out user) || WaitForSingleObject(process, 0) != 258u) throw new IOException("TUN_SHELL_PROCESS_CHANGED"); });
                string image = diagnostic.Run("imageIdentity", delegate() { string value = ShellImagePath(process); diagnostic.Image = ShellImageClass(value, shell); return value; });
                // An image outside the known locations is still accepted when it matches the
                // additional pwsh layout on the required drive type; its ACL is then pinned and it
                // is reclassified as protectedPwsh.
                bool additionalLayout = diagnostic.Image == "otherPath" && IsAdditionalPwshLayout(image, shell) && ShellDriveType(Path.GetPathRoot(image)) == 3u;
                bool checkImageAcl = diagnostic.Image != "otherPath" || additionalLayout;
                if (checkImageAcl) diagnostic.Run("imageAcl", delegate() { PinShellImage(image, pins); if (additionalLayout) diagnostic.Image = "protectedPwsh"; });
                ShellPrimaryToken token = diagnostic.Run("tokenIdentity", delegate() { ShellPrimaryToken value = ReadShellPrimaryToken(process); diagnostic.Token = value.Identity; return value; });
                string[] arguments = null;
                bool invocation = false;
                // The invocation result gates verification below, and the arguments are kept for
                // comparison in recheck.
                diagnostic.Run("commandLine", delegate() { arguments = ShellArguments(process); invocation = ClassifyShellInvocation(arguments, image, diagnostic); });
                diagnostic.Module = diagnostic.Run("coreModules", delegate() { return ShellModules(pid, created); });
                // A loaded module is legacy evidence and takes precedence over every later
                // classification branch.
                if (diagnostic.Module == "loaded") diagnostic.LegacyDetected = true;
                // Rereads each identity fact and throws on any difference. It runs again inside
                // ConfirmIdentity, where a module found loaded also throws because proof.Excluded
                // is true by then.
                Action recheck = delegate() {
                    string checkedModule = ShellModules(pid, created);
                    if (checkedModule == "loaded") { diagnostic.LegacyDetected = true; diagnostic.Module = "loaded"; }
                    long checkedCreated, exit, kernel, user;
                    if (!GetProcessTimes(process, out checkedCreated, out exit, out kernel, out user) || checkedCreated != created || WaitForSingleObject(process, 0) != 258u || !String.Equals(image, ShellImagePath(process), StringComparison.OrdinalIgnoreCase) || ReadShellPrimaryToken(process).Fingerprint != token.Fingerprint || (checkedModule == "loaded" && proof.Excluded) || !SameShellArguments(arguments, ShellArguments(process))) throw new IOException("TUN_SHELL_PROCESS_CHANGED");
                    // Pins are confirmed only when the image was pinned in the first place.
                    if (checkImageAcl) ConfirmShellPins(image, pins);
                };
                diagnostic.Run("identityRecheck", recheck);
                // Branches are ordered legacy evidence, then unknown invocation or image, then
                // privileged token; only the last branch produces an exclusion proof.
                if (diagnostic.LegacyDetected) {
                    classification = "legacyHostCandidate";
                    diagnostic.Reason = diagnostic.Module == "loaded" ? "legacyHostCandidate" : "legacyInvocation";
                } else if (!invocation || diagnostic.Image == "otherPath") {
                    classification = "noLegacyEvidence";
                    if (diagnostic.Reason != "unsupportedShellMode") diagnostic.Reason = "candidateUnknown";
                } else if (!token.NonPrivilegedUser) {
                    classification = "noLegacyEvidence"; diagnostic.Reason = "privilegedToken";
                } else {
                    classification = "verifiedNonPrivilegedShell"; diagnostic.Reason = "nonPrivilegedPrimaryToken"; proof.Excluded = true;
                    // A failed final recheck withdraws the exclusion and reclassifies the shell as
                    // legacyHostCandidate or unreadableShell; the diagnostic result is rebuilt
                    // either way.
                    proof.ConfirmIdentity = delegate() { try { diagnostic.FinalRecheck(recheck); } catch (Exception) { proof.Excluded = false; classification = diagnostic.LegacyDetected ? "legacyHostCandidate" : "unreadableShell"; if (!diagnostic.LegacyDetected) diagnostic.Reason = "identityUnavailable"; } finally { proof.Diagnostic = diagnostic.Result(pid, shell, classification); } };
                    proof.ReleaseIdentity = releaseOwnedProof;
                    // Ownership of the handle and pins passes to the proof, so finally must not
                    // release them.
                    retainOwnedProof = true;
                }
            } catch (ArgumentException) {
                // An ArgumentException from any stage is read as the process having exited before
                // inspection.
                classification = "exitedBeforeInspection"; diagnostic.Reason = "identityUnavailable";
            } catch (Exception) {
                // Legacy evidence gathered before the failure still wins, and an earlier
                // budgetExceeded reason is preserved.
                if (diagnostic.LegacyDetected) { classification = "legacyHostCandidate"; diagnostic.Reason = diagnostic.Module == "loaded" ? "legacyHostCandidate" : "legacyInvocation"; }
                else if (diagnostic.Reason != "budgetExceeded") diagnostic.Reason = "identityUnavailable";
            } finally {
                diagnostic.Stop();
                if (!retainOwnedProof) releaseOwnedProof();
            }
            proof.Diagnostic = diagnostic.Result(pid, shell, classification);
            return proof;
        }
    }

    internal interface IInstallOperations {
        Dictionary<string, object> Verify(string codeDir, string workDir, string userSid, int protocol, Dictionary<string, string> expected);
        void RecordVerified(string codeDir, string workDir, string userSid, int protocol, Dictionary<string, string> expected, Dictionary<string, object> verifiedResult);
        void Stop();
        void BeginDeployment(string codeDir);
        void Start();
        void PublishFile(string source, string destination);
        void DeleteFile(string codeDir, string path);
        void CodeRootAcl(string codeDir);
        void RuntimeAcl(string workDir, string userSid);
        void StateAcl(string path, string userSid);
        void DeleteTransient(string workDir, string path);
        void Register(string codeDir);
    }
    internal interface IControlledInstallUpgradeOperations : IDisposable {
        Dictionary<string, object> VerifyDeployment();
        void AssertRegistration();
        void BindIdentity(int deployedProtocol);
        string IdleProof();
        void RecheckBeforeStop();
        void Stop();
        void AssertStopped();
    }

    /// <summary>
    /// Size and index are split into 32-bit halves; field order must match the native file
    /// information buffer.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct OrphanFileInfo {
        internal uint Attributes;
        internal System.Runtime.InteropServices.ComTypes.FILETIME Created;
        internal System.Runtime.InteropServices.ComTypes.FILETIME Accessed;
        internal System.Runtime.InteropServices.ComTypes.FILETIME Written;
        internal uint Volume, SizeHigh, SizeLow, Links, IndexHigh, IndexLow;
    }
    [StructLayout(LayoutKind.Sequential)]
    private struct AuxiliaryUnicode {
        internal ushort Length, Maximum;
        internal IntPtr Buffer;
    }
    /// <summary>
    /// Every field is IntPtr, so the struct size follows the process pointer width.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct ControlledProcessBasic {
        public IntPtr Exit, Peb, Affinity, Priority, ProcessId, ParentId;
    }
    /// <summary>
    /// Nine consecutive 32-bit fields whose order must match the native service status buffer.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct ControlledServiceStatus {
        public uint Type, State, Accepted, Win32Exit, SpecificExit, Checkpoint, WaitHint, ProcessId, Flags;
    }
    internal enum ControlledUpgradePendingSource { shellCandidates, hostCommandMarker, hostIdleProof }
}
