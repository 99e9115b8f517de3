/*
 * Moves a machine from older service registrations (a plain legacy service, a shared legacy
 * service and a flat code directory layout) to the current service. It decides whether an older
 * service counts as owned, proves it cannot start, and uses a checkpoint read from the code dir to
 * retire or restore it after an interrupted migration. Recovery gathers service and process state,
 * maps it through ClassifyLegacyMigration to Retire, Restore or Uncertain, and then acts. Leftover
 * workspaces and program files are deleted only once no service or host process remains. Cleanup
 * and retirement catch their own exceptions and write TUN_..._DEFERRED codes to stderr, and
 * several entry points return early unless deploymentLeaseDepth is positive.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Diagnostics;

public static partial class ArkTunNativeDeployment
{
    /// <summary>
    /// Returns true when migration is enabled for this name, the service's display name can be
    /// read, and the display name is either recognised as owned, or equals the service name while a
    /// checkpoint in currentCodeDir targets this same service. The second case covers a service
    /// already disabled and renamed to its own name, the state that recovery calls legacyDisabled.
    /// </summary>
    internal static bool OwnedLegacyServiceInstalled(string legacyServiceName, string currentCodeDir = null,
        bool includeOwnedSpeed = false)
    {
        // Gate: the global LegacySharedMigrationEnabled switch admits any name. Without it, only
        // the shared service name passes, and only when the caller set includeOwnedSpeed and
        // owned-speed migration is on.
        if (!LegacySharedMigrationEnabled &&
            (!includeOwnedSpeed || !ArkTunNativePaths.OwnedSpeedMigrationEnabled ||
             legacyServiceName != LegacySharedServiceName))
        {
            return false;
        }
        string displayName;
        // A display name that cannot be read means the service is treated as not owned, not as an
        // error.
        if (!TryReadServiceDisplayName(legacyServiceName, out displayName))
        {
            return false;
        }
        if (IsOwnedLegacyServiceDisplayName(displayName))
        {
            return true;
        }
        // Without a currentCodeDir a service renamed to its own name is never recognised, because
        // no checkpoint can be consulted.
        if (currentCodeDir != null && string.Equals(displayName, legacyServiceName, StringComparison.OrdinalIgnoreCase))
        {
            var checkpoint = LegacyMigrationCheckpoint.Read(currentCodeDir);
            return checkpoint != null && string.Equals(checkpoint.TargetLegacyServiceName, legacyServiceName, StringComparison.OrdinalIgnoreCase);
        }
        return false;
    }
    /// <summary>
    /// Returns the first of the shared and flat code dirs whose registration matches the shared
    /// service. Only the untrusted-path failure of the shared dir is swallowed, so any other error
    /// from the first check reaches the caller. When neither dir is configured it throws
    /// TUN_UNTRUSTED_SERVICE_PATH.
    /// </summary>
    private static string ResolveOwnedLegacySharedCodeDir()
    {
        if (ArkTunNativePaths.LegacySharedCodeDir != null)
        {
            try
            {
                AssertServiceRegistration(ArkTunNativePaths.LegacySharedCodeDir, LegacySharedServiceName, LegacySharedServiceExe);
                return ArkTunNativePaths.LegacySharedCodeDir;
            }
            catch (IOException ex) when (ex.Message == "TUN_UNTRUSTED_SERVICE_PATH")
            {
            }
        }
        if (ArkTunNativePaths.FlatCodeDir != null)
        {
            // The flat check is not wrapped, so its own failure is what the caller sees.
            AssertServiceRegistration(ArkTunNativePaths.FlatCodeDir, LegacySharedServiceName, LegacySharedServiceExe);
            return ArkTunNativePaths.FlatCodeDir;
        }
        throw new IOException("TUN_UNTRUSTED_SERVICE_PATH");
    }
    /// <summary>
    /// For an owned legacy service, requires a known code dir, a registration whose start type is
    /// SERVICE_DISABLED, a stopped or absent service, and no host candidate processes. Any failure
    /// throws TUN_LEGACY_SERVICE_BUSY. A service that is not owned is not checked at all.
    /// </summary>
    private static void AssertOwnedLegacyCannotStart(string legacyServiceName, string legacyServiceExe, string legacyCodeDir,
        bool includeOwnedSpeed = false)
    {
        if (OwnedLegacyServiceInstalled(legacyServiceName, ArkTunNativePaths.CodeDir, includeOwnedSpeed))
        {
            // Short-circuit order matters: with a null code dir the registration is never queried
            // and the call fails straight away.
            if (legacyCodeDir == null ||
                AssertServiceRegistration(legacyCodeDir, legacyServiceName, legacyServiceExe) != SERVICE_DISABLED ||
                !ServiceIsStoppedOrAbsent(legacyServiceName))
            {
                throw new IOException("TUN_LEGACY_SERVICE_BUSY");
            }
            // Service Control Manager state alone is not accepted; the probe also looks for
            // running host candidates under the legacy name.
            var legacyProbe = new NativeInstallationIdleProbe();
            if (!legacyProbe.HostCandidatesAbsent(legacyServiceName))
            {
                throw new IOException("TUN_LEGACY_SERVICE_BUSY");
            }
        }
    }

    /// <summary>
    /// Checks both the shared and the plain legacy service. includeOwnedSpeed is true only when
    /// owned-speed migration is enabled and the checkpoint targets the shared service. Under that
    /// checkpoint, a shared service renamed to its own name still counts as owned.
    /// </summary>
    private static void AssertLegacyCannotStart()
    {
        string currentCodeDir = ArkTunNativePaths.CodeDir;
        LegacyMigrationCheckpoint checkpoint = ArkTunNativePaths.OwnedSpeedMigrationEnabled
            ? LegacyMigrationCheckpoint.Read(currentCodeDir)
            : null;
        var includeOwnedSpeed = checkpoint != null && checkpoint.TargetLegacyServiceName == LegacySharedServiceName;
        if (OwnedLegacyServiceInstalled(LegacySharedServiceName, currentCodeDir, includeOwnedSpeed))
        {
            // The shared code dir is resolved only after ownership is established, because
            // resolution throws when neither candidate dir matches.
            var sharedCodeDir = ResolveOwnedLegacySharedCodeDir();
            AssertOwnedLegacyCannotStart(LegacySharedServiceName, LegacySharedServiceExe, sharedCodeDir, includeOwnedSpeed);
        }
        AssertOwnedLegacyCannotStart(LegacyServiceName, LegacyServiceExe, ArkTunNativePaths.LegacyCodeDir);
    }

    /// <summary>
    /// Accepts a verification result with schema 1, an expectedProtocol equal to protocol,
    /// deploymentTrusted true, an int actualProtocol in 1..protocol, and a non-null string[] of
    /// mismatch reasons containing only "protocol" or "userSid". Example: protocol 3, actual 2,
    /// reasons {"protocol"} passes; actual 4 fails. An empty reasons array also passes, because
    /// TrueForAll on an empty array is true.
    /// </summary>
    private static bool StoppedLegacyDeploymentEligible(Dictionary<string, object> result, int protocol)
    {
        // Equals(object, object) compares boxed values by type and value, so a stored long 1 or a
        // string "1" does not match the int 1.
        if (!Equals(ResultValue(result, "schema"), 1) ||
            !Equals(ResultValue(result, "expectedProtocol"), protocol) ||
            !Equals(ResultValue(result, "deploymentTrusted"), true) ||
            !(ResultValue(result, "actualProtocol") is int))
        {
            return false;
        }
        var actualProtocol = (int)ResultValue(result, "actualProtocol");
        var reasons = ResultValue(result, "mismatchReasons") as string[];
        return actualProtocol > 0 && actualProtocol <= protocol && reasons != null &&
            Array.TrueForAll(reasons, reason => reason == "protocol" || reason == "userSid");
    }

    /// <summary>
    /// Changes a service's start type, display name and, when newCodeDir is given, its binary path.
    /// When expectedCodeDir is given, the service's trusted configuration under that dir must first
    /// report expectedStartType, otherwise it throws TUN_FLAT_MIGRATION_RECOVERY_UNCONFIRMED. Query
    /// access is requested only when that check is needed.
    /// </summary>
    private static void ConfigureService(string serviceName, uint startType, string displayName,
        string expectedCodeDir = null, uint expectedStartType = 0, string newCodeDir = null)
    {
        IntPtr manager = OpenSCManager(null, null, SC_MANAGER_CONNECT);
        if (manager == IntPtr.Zero) throw NativeError();
        try
        {
            IntPtr handle = OpenService(manager, serviceName, expectedCodeDir == null ? SERVICE_CHANGE_CONFIG : SERVICE_QUERY_CONFIG | SERVICE_CHANGE_CONFIG);
            if (handle == IntPtr.Zero) throw NativeError();
            try
            {
                if (expectedCodeDir != null &&
                    ReadTrustedServiceConfiguration(handle, expectedCodeDir, ServiceExe, out _) != expectedStartType)
                {
                    throw new IOException("TUN_FLAT_MIGRATION_RECOVERY_UNCONFIRMED");
                }
                // The binary path is quoted so that a directory containing spaces is parsed as one
                // executable path. A null path or display name leaves that setting unchanged in
                // ChangeServiceConfig.
                string path = newCodeDir == null ? null : "\"" + Path.Combine(newCodeDir, ServiceExe) + "\"";
                if (!ChangeServiceConfig(handle, SERVICE_NO_CHANGE, startType, SERVICE_NO_CHANGE, path, null,
                    IntPtr.Zero, null, null, null, displayName))
                {
                    throw NativeError();
                }
            }
            finally { CloseServiceHandle(handle); }
        }
        finally { CloseServiceHandle(manager); }
    }

    /// <summary>
    /// Pure decision table. If the legacy service is neither in its original state nor disabled,
    /// the result is Uncertain. A verified current service gives Retire only when the legacy
    /// service is disabled and stopped. With no current service the result is Restore. Example:
    /// original true, disabled false, currentExists false gives Restore.
    /// </summary>
    internal static LegacyMigrationRecovery ClassifyLegacyMigration(bool legacyOriginal, bool legacyDisabled,
        bool legacyStopped, bool currentExists, bool currentVerified, bool currentStopped, bool hadCurrentRegistration)
    {
        if (!legacyOriginal && !legacyDisabled) return LegacyMigrationRecovery.Uncertain;
        if (currentExists && currentVerified)
        {
            if (!legacyDisabled || !legacyStopped) return LegacyMigrationRecovery.Uncertain;
            return LegacyMigrationRecovery.Retire;
        }
        if (currentExists)
        {
            // An unverified current service is rolled back only if the migration created it, it is
            // stopped and the legacy service is disabled. Restore deletes the current service, so
            // a registration that existed before the migration is never removed.
            if (hadCurrentRegistration || !currentStopped || !legacyDisabled) return LegacyMigrationRecovery.Uncertain;
        }
        return LegacyMigrationRecovery.Restore;
    }

    /// <summary>
    /// Accepts full reuse verification, or a result whose only mismatch is userSid at exactly the
    /// expected protocol. Example: protocol 3, actual 3, reasons {"userSid"} gives true; reasons
    /// {"protocol"} or actual 2 gives false.
    /// </summary>
    private static bool CurrentMigrationDeploymentVerified(Dictionary<string, object> result, int protocol)
    {
        if (VerifiedForReuse(result, protocol)) return true;
        var reasons = ResultValue(result, "mismatchReasons") as string[];
        return StoppedLegacyDeploymentEligible(result, protocol) &&
            Equals(ResultValue(result, "actualProtocol"), protocol) && reasons != null &&
            reasons.Length == 1 && reasons[0] == "userSid";
    }

    /// <summary>
    /// Gives the workspace runtime ACL back to the SID in the legacy manifest. If the manifest
    /// reports TUN_DEPLOYMENT_MIGRATION_REQUIRED, nothing is changed. With the default null
    /// targetUserSid, any non-null legacy SID triggers the ACL reset.
    /// </summary>
    private static void RestoreLegacySharedRuntime(string legacyCodeDir, string workDir, string targetUserSid = null)
    {
        string legacyUserSid;
        try { legacyUserSid = ArkTunNativeSecurity.ReadTrustedManifestUserSid(legacyCodeDir, workDir); }
        catch (IOException ex) when (ex.Message == "TUN_DEPLOYMENT_MIGRATION_REQUIRED") { return; }
        AssertMigrationWorkspaceIdle(workDir, true);
        if (legacyUserSid != targetUserSid) ArkTunNativeSecurity.SetRuntimeAcl(workDir, legacyUserSid);
    }

    /// <summary>
    /// Finishes or rolls back a migration that a checkpoint shows was interrupted. Order: read the
    /// checkpoint, inspect the legacy and current services, classify, then either retire the legacy
    /// service or restore it. The checkpoint is cleared only at the end of a successful path.
    /// </summary>
    private static void RecoverInterruptedLegacyMigration(string workDir, string codeDir,
        string userSid, int protocol)
    {
        LegacyMigrationCheckpoint checkpoint = LegacyMigrationCheckpoint.Read(codeDir);
        if (checkpoint == null) return;
        string legacyServiceName = checkpoint.TargetLegacyServiceName;
        string legacyServiceExe = checkpoint.TargetLegacyServiceExe;
        string legacyCodeDir = checkpoint.TargetLegacyCodeDir;
        // With the legacy service gone there is nothing to restore, so only the checkpoint is
        // dropped.
        if (!ServiceInstalled(legacyServiceName)) { ArkTunNativeSecurity.ClearLegacyMigration(codeDir); return; }
        if (legacyCodeDir == null) throw new IOException("TUN_LEGACY_MIGRATION_RECOVERY_UNCONFIRMED");
        ArkTunNativeSecurity.AssertTrustedManifest(legacyCodeDir, null);
        string displayName;
        // The registration is read once here and compared with the checkpoint. "Original" means
        // the saved start type and display name. "Disabled" means SERVICE_DISABLED with the
        // display name reset to the service name.
        uint startType = ReadTrustedServiceRegistration(legacyCodeDir, legacyServiceName, legacyServiceExe, out displayName);
        bool legacyOriginal = startType == checkpoint.StartType && displayName == checkpoint.DisplayName;
        bool legacyDisabled = startType == SERVICE_DISABLED && displayName == legacyServiceName;
        bool currentExists = ServiceInstalled(ServiceName);
        var probe = new ArkTunNativeDeployment.NativeInstallationIdleProbe("installationControlledUpgrade", false);
        // Verification runs only when the current service exists, with an empty value dictionary.
        bool currentVerified = currentExists && CurrentMigrationDeploymentVerified(ArkTunNativeSecurity.Verify(
            codeDir, workDir, userSid, protocol, new Dictionary<string, string>()), protocol);
        bool legacyStopped = ServiceIsStoppedOrAbsent(legacyServiceName) && probe.HostCandidatesAbsent(legacyServiceName);
        // The currentStopped argument is computed inline: SCM stopped or absent, and no host
        // candidates for the current service.
        LegacyMigrationRecovery decision = ClassifyLegacyMigration(legacyOriginal, legacyDisabled,
            legacyStopped, currentExists, currentVerified, ServiceIsStoppedOrAbsent(ServiceName) &&
            probe.HostCandidatesAbsent(ServiceName), checkpoint.HadCurrentRegistration);
        if (decision == LegacyMigrationRecovery.Retire)
        {
            // Retire promotes the current service to auto start only if the migration created it.
            CompleteLegacyMigration(codeDir, !checkpoint.HadCurrentRegistration, legacyServiceName, legacyServiceExe, legacyCodeDir);
            return;
        }
        if (decision != LegacyMigrationRecovery.Restore)
            throw new IOException("TUN_LEGACY_MIGRATION_RECOVERY_UNCONFIRMED");
        string rereadDisplayName;
        // Registration is re-read so that a change made while classifying aborts the restore
        // instead of acting on stale state.
        uint reread = ReadTrustedServiceRegistration(legacyCodeDir, legacyServiceName, legacyServiceExe, out rereadDisplayName);
        if (reread != startType || rereadDisplayName != displayName) throw new IOException("TUN_LEGACY_MIGRATION_RECOVERY_UNCONFIRMED");
        // The current service is deleted only after its registration is confirmed for codeDir and
        // no host for it runs.
        if (currentExists)
        {
            AssertServiceRegistration(codeDir);
            if (!ServiceIsStoppedOrAbsent(ServiceName) || !probe.HostCandidatesAbsent(ServiceName))
                throw new IOException("TUN_LEGACY_MIGRATION_RECOVERY_UNCONFIRMED");
            RemoveService(ServiceName);
        }
        // The runtime ACL is handed back only when the migration had got as far as disabling and
        // stopping the legacy service, and the current service was newly created.
        if (legacyDisabled && legacyStopped && !checkpoint.HadCurrentRegistration)
            RestoreLegacySharedRuntime(legacyCodeDir, workDir);
        // Reapplies the start type and display name saved in the checkpoint unless the service
        // still has them.
        if (!legacyOriginal) ConfigureService(legacyServiceName, checkpoint.StartType, checkpoint.DisplayName);
        // Restarts the legacy service only if it was running when the checkpoint was taken.
        if (checkpoint.WasRunning && ServiceIsStoppedOrAbsent(legacyServiceName)) StartRegisteredService(legacyServiceName);
        // Cleared last, so a failure at any earlier step leaves the checkpoint for a later retry.
        ArkTunNativeSecurity.ClearLegacyMigration(codeDir);
    }

    /// <summary>
    /// Target defaults follow the service name. Example: with all three null the target is
    /// LegacyServiceName, LegacyServiceExe and LegacyCodeDir; with LegacySharedServiceName alone,
    /// the shared exe and shared code dir. Any exception is reduced to a deferral message, and
    /// because the checkpoint is cleared last, a failure keeps it for a later attempt.
    /// </summary>
    private static void CompleteLegacyMigration(string codeDir, bool promoteCurrent,
        string legacyServiceName = null, string legacyServiceExe = null, string legacyCodeDir = null)
    {
        try
        {
            string targetServiceName = legacyServiceName ?? LegacyServiceName;
            string targetServiceExe = legacyServiceExe ?? (targetServiceName == LegacySharedServiceName
                ? LegacySharedServiceExe : LegacyServiceExe);
            string targetCodeDir = legacyCodeDir ?? (targetServiceName == LegacySharedServiceName
                ? ArkTunNativePaths.LegacySharedCodeDir : ArkTunNativePaths.LegacyCodeDir);
            AssertLegacyCannotStart();
            uint registered = AssertServiceRegistration(codeDir, ServiceName, ServiceExe);
            // Example: demand start with promoteCurrent false is left as is; demand start with
            // promoteCurrent true becomes auto start; disabled throws, and that is caught below.
            if (registered == SERVICE_DEMAND_START && promoteCurrent) ConfigureService(ServiceName, SERVICE_AUTO_START, null);
            else if (registered != SERVICE_AUTO_START && registered != SERVICE_DEMAND_START)
                throw new IOException("TUN_UNTRUSTED_SERVICE_START");
            // The legacy service is removed only after its registration and manifest are confirmed
            // under the target code dir.
            if (OwnedLegacyServiceInstalled(targetServiceName, codeDir, true))
            {
                if (targetCodeDir == null) throw new IOException("TUN_UNTRUSTED_SERVICE_PATH");
                AssertServiceRegistration(targetCodeDir, targetServiceName, targetServiceExe);
                ArkTunNativeSecurity.AssertTrustedManifest(targetCodeDir, null);
                RemoveService(targetServiceName);
            }
            ArkTunNativeSecurity.ClearLegacyMigration(codeDir);
        }
        catch (Exception) { Console.Error.WriteLine("TUN_LEGACY_SERVICE_RETIREMENT_DEFERRED"); }
    }

    /// <summary>
    /// Optionally clears an orphaned command under the deployment lock, then requires the
    /// installation to be idle. Otherwise it throws a deferral with reason "postStopBusy".
    /// </summary>
    private static void AssertOwnedSpeedStopped(string workDir, bool recoverOrphanedStopCommand)
    {
        var probe = new NativeInstallationIdleProbe(
            "installationControlledUpgrade", true);
        if (recoverOrphanedStopCommand)
        {
            ClearOrphanedCommandUnderDeploymentLock(workDir, probe,
                new OrphanedCommandDiagnostic());
        }
        if (!InstallationIdle(workDir, probe))
            throw new ControlledUpgradeDeferredException("postStopBusy", null);
    }

    /// <summary>
    /// A conflict-recovery.json marker under codeDir\state means recovery is still pending, so the
    /// caller defers with "pendingCommand".
    /// </summary>
    private static void AssertLegacyRecoveryComplete(string codeDir)
    {
        var probe = new NativeInstallationIdleProbe("installationControlledUpgrade", false);
        if (probe.MarkerExists(Path.Combine(codeDir, "state"), "conflict-recovery.json"))
            throw new ControlledUpgradeDeferredException("pendingCommand", null);
    }

    /// <summary>
    /// Runs only under a deployment lease and when the current installation is verified for reuse.
    /// A running owned shared service goes through ControlledInstallUpgrade against its own dirs. A
    /// stopped one must pass the stopped-deployment eligibility check. Both paths then call
    /// RetireStoppedOwnedSpeed. Deferral reasons are appended to the stderr code.
    /// </summary>
    private static void TryRetireCoexistingOwnedSpeed(Dictionary<string, object> installation, int protocol)
    {
        if (deploymentLeaseDepth <= 0 || !VerifiedForReuse(
            ResultValue(installation, "verification") as Dictionary<string, object>, protocol)) return;
        try
        {
            // With no currentCodeDir passed, only display-name ownership counts here.
            if (!OwnedLegacyServiceInstalled(LegacySharedServiceName, includeOwnedSpeed: true)) return;
            var codeDir = ArkTunNativePaths.LegacySharedCodeDir;
            var workDir = ArkTunNativePaths.LegacySharedWorkDir;
            uint startType = AssertServiceRegistration(codeDir, LegacySharedServiceName, LegacySharedServiceExe);
            string userSid = ArkTunNativeSecurity.ReadTrustedManifestUserSid(codeDir, workDir);
            AssertLegacyRecoveryComplete(codeDir);
            var values = new Dictionary<string, string>();
            if (!ServiceIsStoppedOrAbsent(LegacySharedServiceName))
            {
                using (var operations = new NativeControlledInstallUpgradeOperations(workDir,
                    codeDir, userSid, protocol, values, LegacySharedServiceName,
                    LegacySharedServiceExe, null, true, true))
                {
                    ControlledInstallUpgrade(operations, protocol,
                        new ControlledInstallUpgradeDiagnostic(), true);
                }
            }
            else
            {
                var stoppedProof = ArkTunNativeSecurity.Verify(codeDir,
                    workDir, userSid, protocol, values);
                if (!StoppedLegacyDeploymentEligible(stoppedProof, protocol))
                    throw new ControlledUpgradeDeferredException("untrustedDeployment", null);
            }
            // The start type read earlier is passed on so that retirement can detect a
            // registration changed in the meantime.
            RetireStoppedOwnedSpeed(codeDir, workDir, startType);
        }
        catch (ControlledUpgradeDeferredException deferred)
        {
            Console.Error.WriteLine("TUN_LEGACY_SERVICE_RETIREMENT_DEFERRED:" + deferred.Reason);
        }
        catch (Exception)
        {
            Console.Error.WriteLine("TUN_LEGACY_SERVICE_RETIREMENT_DEFERRED");
        }
    }

    /// <summary>
    /// Order: idle check with orphan recovery, recovery-marker check, manifest check, then open the
    /// service with query, change and delete rights. The configuration must be unchanged before the
    /// service is disabled, idleness is checked again, and the service is deleted.
    /// </summary>
    private static void RetireStoppedOwnedSpeed(string codeDir, string workDir, uint startType)
    {
        AssertOwnedSpeedStopped(workDir, true);
        AssertLegacyRecoveryComplete(codeDir);
        ArkTunNativeSecurity.AssertTrustedManifest(codeDir, workDir);
        IntPtr manager = OpenSCManager(null, null, SC_MANAGER_CONNECT);
        if (manager == IntPtr.Zero) throw NativeError();
        try
        {
            IntPtr handle = OpenService(manager, LegacySharedServiceName,
                SERVICE_QUERY_CONFIG | SERVICE_CHANGE_CONFIG | DELETE);
            if (handle == IntPtr.Zero) throw NativeError();
            try
            {
                string displayName;
                // The start type must still equal the captured value and lie between
                // SERVICE_AUTO_START and SERVICE_DISABLED, so boot and system start types are
                // rejected. The display name must still be an owned one.
                if (ReadTrustedServiceConfiguration(handle, codeDir,
                    LegacySharedServiceExe, out displayName) != startType ||
                    startType < SERVICE_AUTO_START || startType > SERVICE_DISABLED ||
                    !IsOwnedLegacyServiceDisplayName(displayName))
                {
                    throw new ControlledUpgradeDeferredException("serviceChanged", null);
                }
                // Disabling first keeps the SCM from starting the service between the second idle
                // check and DeleteService.
                if (startType != SERVICE_DISABLED && !ChangeServiceConfig(handle,
                    SERVICE_NO_CHANGE, SERVICE_DISABLED, SERVICE_NO_CHANGE,
                    null, null, IntPtr.Zero, null, null, null, null))
                {
                    throw NativeError();
                }
                AssertOwnedSpeedStopped(workDir, false);
                // ERROR_SERVICE_MARKED_FOR_DELETE counts as success, because deletion is already
                // pending.
                if (!DeleteService(handle) && Marshal.GetLastWin32Error() !=
                    ERROR_SERVICE_MARKED_FOR_DELETE)
                {
                    throw NativeError();
                }
            }
            finally { CloseServiceHandle(handle); }
        }
        finally { CloseServiceHandle(manager); }
    }
    /// <summary>
    /// With a checkpoint, completes that checkpoint's target only, promoting the current service if
    /// the migration created it. Without one, retires any owned shared and plain legacy services
    /// without promotion. Failures outside CompleteLegacyMigration, such as resolving the shared
    /// code dir, are caught here.
    /// </summary>
    internal static void RetireVerifiedLegacyMigration(string codeDir)
    {
        try
        {
            var checkpoint = LegacyMigrationCheckpoint.Read(codeDir);
            if (checkpoint != null)
            {
                CompleteLegacyMigration(codeDir, !checkpoint.HadCurrentRegistration,
                    checkpoint.TargetLegacyServiceName, checkpoint.TargetLegacyServiceExe,
                    checkpoint.TargetLegacyCodeDir);
                return;
            }
            if (OwnedLegacyServiceInstalled(LegacySharedServiceName, codeDir))
            {
                CompleteLegacyMigration(codeDir, false, LegacySharedServiceName,
                    LegacySharedServiceExe, ResolveOwnedLegacySharedCodeDir());
            }
            if (OwnedLegacyServiceInstalled(LegacyServiceName, codeDir))
            {
                CompleteLegacyMigration(codeDir, false, LegacyServiceName, LegacyServiceExe,
                    ArkTunNativePaths.LegacyCodeDir);
            }
        }
        catch (Exception)
        {
            Console.Error.WriteLine("TUN_LEGACY_SERVICE_RETIREMENT_DEFERRED");
        }
    }

    /// <summary>
    /// Requires a deployment lease and the shared-migration switch. The three cleanups run in
    /// sequence and each catches its own errors.
    /// </summary>
    internal static void TryCleanupRetiredLegacyArtifacts()
    {
        if (deploymentLeaseDepth <= 0) return;
        if (!LegacySharedMigrationEnabled)
        {
            return;
        }
        TryCleanupRetiredRalnebexArtifacts();
        TryCleanupRetiredLegacySharedArtifacts();
        TryCleanupRetiredFlatArtifacts();
    }

    private static void TryCleanupRetiredRalnebexArtifacts()
    {
        string legacyWorkDir = ArkTunNativePaths.LegacyWorkDir;
        string legacyCodeDir = ArkTunNativePaths.LegacyCodeDir;
        string legacyBootstrapDir = ArkTunNativePaths.LegacyBootstrapDir;
        try
        {
            // The parent of the work dir is tested because RemoveLegacyWorkspace also deletes that
            // parent when empty, so an empty leftover parent still triggers cleanup.
            bool workExists = legacyWorkDir != null &&
                Directory.Exists(Path.GetDirectoryName(legacyWorkDir));
            bool programExists = RetiredProgramFilesExist(legacyCodeDir, legacyBootstrapDir);
            // Nothing is deleted while the legacy service is still installed.
            if ((!workExists && !programExists) || ServiceInstalled(LegacyServiceName))
                return;
            var probe = new NativeInstallationIdleProbe(
                "legacyArtifactCleanup", false);
            // Idle means no host candidates, shell candidates excluded, and no host markers in the
            // legacy work dir.
            if (!LegacyArtifactsIdle(legacyWorkDir, probe)) return;
            if (workExists)
            {
                TryRemoveLegacyArtifact("workspace", removal => RemoveLegacyWorkspace(
                    ArkTunNativePaths.WorkDir, legacyWorkDir, probe, removal));
            }
            if (programExists) RemoveLegacyProgramFiles(legacyCodeDir, legacyBootstrapDir);
        }
        catch (Exception)
        {
            Console.Error.WriteLine("TUN_LEGACY_ARTIFACT_CLEANUP_DEFERRED:idleProof");
        }
    }

    /// <summary>
    /// Same pattern as the plain legacy cleanup, but it is also blocked while the plain legacy
    /// service is installed. The product dir is removed last, and only if empty.
    /// </summary>
    private static void TryCleanupRetiredLegacySharedArtifacts()
    {
        string legacyWorkDir = ArkTunNativePaths.LegacySharedWorkDir;
        string legacyCodeDir = ArkTunNativePaths.LegacySharedCodeDir;
        string legacyBootstrapDir = ArkTunNativePaths.LegacySharedBootstrapDir;
        string legacyProductDir = ArkTunNativePaths.LegacySharedProductDir;
        try
        {
            bool workExists = legacyWorkDir != null &&
                Directory.Exists(Path.GetDirectoryName(legacyWorkDir));
            bool programExists = RetiredProgramFilesExist(legacyCodeDir, legacyBootstrapDir);
            if ((!workExists && !programExists) ||
                ServiceInstalled(LegacySharedServiceName) ||
                ServiceInstalled(LegacyServiceName))
                return;
            var probe = new NativeInstallationIdleProbe(
                "legacySharedArtifactCleanup", false);
            if (!LegacyServiceArtifactsIdle(legacyWorkDir,
                LegacySharedServiceName, probe)) return;
            if (workExists)
            {
                TryRemoveLegacyArtifact("legacySharedWorkspace", removal =>
                    RemoveLegacyWorkspace(ArkTunNativePaths.WorkDir, legacyWorkDir,
                        probe, removal));
            }

            if (programExists)
            {
                RemoveRetiredProgramFiles(legacyCodeDir, LegacySharedServiceExe,
                    legacyBootstrapDir);
            }
            if (legacyProductDir != null)
            {
                TryRemoveLegacyArtifact("legacySharedProductDir",
                    removal => removal.DeleteEmptyDirectory(legacyProductDir));
            }
        }
        catch (Exception)
        {
            Console.Error.WriteLine("TUN_LEGACY_ARTIFACT_CLEANUP_DEFERRED:sharedIdleProof");
        }
    }

    /// <summary>
    /// A null code dir counts as absent. Directory.Exists returns false for null, so a null
    /// bootstrap dir is also absent.
    /// </summary>
    private static bool RetiredProgramFilesExist(string codeDir, string bootstrapDir)
    {
        return (codeDir != null && (Directory.Exists(codeDir) || Directory.Exists(codeDir + "-Staging")))
            || Directory.Exists(bootstrapDir);
    }

    /// <summary>
    /// Skips when nothing exists, the shared service is installed, a flat migration is pending for
    /// the nested code dir, or the flat dir still carries a legacy migration record. The nested
    /// registration must verify before any deletion; a failure there is caught and deferred.
    /// </summary>
    private static void TryCleanupRetiredFlatArtifacts()
    {
        string flatCodeDir = ArkTunNativePaths.FlatCodeDir;
        string flatBootstrapDir = ArkTunNativePaths.FlatBootstrapDir;
        string nestedCodeDir = ArkTunNativePaths.CodeDir;
        try
        {
            if (flatCodeDir == null || !RetiredProgramFilesExist(flatCodeDir, flatBootstrapDir))
            {
                return;
            }
            if (ServiceInstalled(LegacySharedServiceName) ||
                HasPendingFlatMigration(nestedCodeDir) || ArkTunNativeSecurity.ReadLegacyMigration(flatCodeDir) != null)
            {
                return;
            }
            AssertServiceRegistration(nestedCodeDir);
            var probe = new NativeInstallationIdleProbe(
                "flatArtifactCleanup", false);
            if (!FlatNativeCandidatesAbsent(flatCodeDir, flatBootstrapDir) ||
                !InstallationShellCandidatesExcluded(probe)) return;
            RemoveRetiredFlatProgramFiles(flatCodeDir, flatBootstrapDir);
        }
        catch (Exception)
        {
            Console.Error.WriteLine("TUN_LEGACY_ARTIFACT_CLEANUP_DEFERRED:flatIdleProof");
        }
    }

    /// <summary>
    /// Builds path prefixes ending in a separator, so "...\Flat\" does not match an image under
    /// "...\Flat-Staging\". Each process named after the shared service has its image path checked
    /// against them. Any match returns false. A process that cannot be opened throws, which the
    /// caller turns into a deferral.
    /// </summary>
    private static bool FlatNativeCandidatesAbsent(string flatCodeDir, string flatBootstrapDir)
    {
        var prefixes = new List<string>();
        foreach (string path in new string[] { flatCodeDir, flatCodeDir + "-Staging",
            flatBootstrapDir })
        {
            if (path != null) prefixes.Add(Full(path) + Path.DirectorySeparatorChar);
        }
        Process[] processes = Process.GetProcessesByName(LegacySharedServiceName);
        try
        {
            foreach (Process process in processes)
            {
                IntPtr handle = OpenProcess(PROCESS_QUERY_LIMITED_INFORMATION, false, process.Id);
                if (handle == IntPtr.Zero) throw NativeError();
                try
                {
                    string image = ShellImagePath(handle);
                    foreach (string prefix in prefixes)
                    {
                        if (image.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) return false;
                    }
                }
                finally { CloseHandle(handle); }
            }
            return true;
        }
        finally
        {
            // Every Process from GetProcessesByName is disposed, including on the early return.
            foreach (Process process in processes) process.Dispose();
        }
    }

    /// <summary>
    /// Busy if host candidates run, shell candidates are not excluded, or any listed marker exists
    /// in the work dir. A null work dir skips the marker check.
    /// </summary>
    private static bool LegacyServiceArtifactsIdle(string legacyWorkDir, string processName,
        IInstallationIdleProbe probe)
    {
        if (!probe.HostCandidatesAbsent(processName) || !InstallationShellCandidatesExcluded(probe)) return false;
        if (legacyWorkDir == null) return true;
        foreach (string marker in new string[] { "host.lock", "host.pid", "host.owner.pid",
            "host.protect", "JaltaNix.running",
            "ralnebex.running",
            "host.command" })
        {
            if (probe.MarkerExists(legacyWorkDir, marker)) return false;
        }
        return true;
    }

    internal static bool LegacyArtifactsIdle(string legacyWorkDir, IInstallationIdleProbe probe)
    {
        return LegacyServiceArtifactsIdle(legacyWorkDir, LegacyServiceName, probe);
    }

    internal static void RemoveLegacyWorkspace(string workDir, string legacyWorkDir,
        IInstallationIdleProbe probe, ArkUninstallProductData.Removal removal = null)
    {
        // Keeps a legacy workspace holding cache.db until the current work dir carries the
        // migration marker.
        if (probe.MarkerExists(legacyWorkDir, "cache.db") &&
            !probe.MarkerExists(workDir, ".work-directory-migrated")) return;
        if (removal == null) removal = new ArkUninstallProductData.Removal(0, 1000);
        removal.DeleteTree(legacyWorkDir);
        // After the tree is deleted, the parent is removed only if empty.
        removal.DeleteEmptyDirectory(Path.GetDirectoryName(legacyWorkDir));
    }

    /// <summary>
    /// Each artifact gets its own Removal, and a failure only logs a target-specific deferral, so
    /// later artifacts are still attempted.
    /// </summary>
    private static void TryRemoveLegacyArtifact(string target, Action<ArkUninstallProductData.Removal> remove)
    {
        try { remove(new ArkUninstallProductData.Removal(0, 1000)); }
        catch (Exception) { Console.Error.WriteLine("TUN_LEGACY_ARTIFACT_CLEANUP_DEFERRED:" + target); }
    }

    internal static void RemoveLegacyProgramFiles(string legacyCodeDir, string legacyBootstrapDir)
    {
        RemoveRetiredProgramFiles(legacyCodeDir, LegacyServiceExe, legacyBootstrapDir);
    }

    internal static void RemoveRetiredFlatProgramFiles(string flatCodeDir, string flatBootstrapDir)
    {
        RemoveRetiredProgramFiles(flatCodeDir, LegacySharedServiceExe, flatBootstrapDir);
    }

    /// <summary>
    /// Three independent steps: service files, staging, and bootstrap.
    /// </summary>
    private static void RemoveRetiredProgramFiles(string codeDir, string serviceExe, string bootstrapDir)
    {
        if (codeDir != null) TryRemoveLegacyArtifact("service", removal =>
        {
            string stateDir = Path.Combine(codeDir, "state");
            var probe = new NativeInstallationIdleProbe();
            // Returning here skips only this step; the staging and bootstrap steps still run.
            if (probe.MarkerExists(stateDir, "conflict-recovery.json")) return;
            // After the code files, the known state files go, then the state and code dirs, each
            // only if empty.
            DeleteTunCodeFiles(codeDir, serviceExe, removal.DeleteFile);
            foreach (string state in new string[] { "ralnebex.log", "ralnebex-callback.log",
                "blocklist.json", "bypass.json", "nodelist.json", "cache.db" })
            {
                removal.DeleteFile(Path.Combine(stateDir, state));
            }
            removal.DeleteEmptyDirectory(stateDir);
            removal.DeleteEmptyDirectory(codeDir);
        });
        if (codeDir != null) TryRemoveLegacyArtifact("staging", removal =>
        {
            string stagingDir = codeDir + "-Staging";
            removal.DeleteFile(Path.Combine(stagingDir, "deployment.pending"));
            // The anchors require the whole name to be exactly 32 hex digits; a 33-character name
            // is left alone.
            removal.DeleteMatchingDirectories(stagingDir, new Regex("\\A[0-9a-fA-F]{32}\\z"));
        });
        if (bootstrapDir != null) TryRemoveLegacyArtifact("bootstrap", removal =>
            removal.DeleteMatchingDirectories(bootstrapDir, new Regex(
            "\\A(?:\\.bootstrap-)?[0-9a-fA-F]{32}\\z")));
    }

    /// <summary>
    /// A null replacement simply runs install. Otherwise Prepare and install run together, and a
    /// failure in either triggers Restore. If Restore also fails, both exceptions are wrapped in
    /// TUN_LEGACY_SERVICE_ROLLBACK_FAILED; otherwise the original is rethrown with its stack.
    /// </summary>
    internal static T InstallReplacingLegacy<T>(ILegacyServiceReplacement legacy,
        Func<T> install)
    {
        if (legacy == null) return install();
        T result;
        try
        {
            legacy.Prepare();
            result = install();
        }
        catch (Exception failure)
        {
            try { legacy.Restore(); }
            catch (Exception rollbackFailure)
            {
                throw new IOException("TUN_LEGACY_SERVICE_ROLLBACK_FAILED",
                    new AggregateException(failure, rollbackFailure));
            }
            throw;
        }
        // Retire runs outside the try, so its failure propagates without Restore and the install
        // result is not returned.
        legacy.Retire();
        return result;
    }
    /// <summary>
    /// Returns Missing with startType 0 when the service is absent, and Nested when it matches
    /// CodeDir. Flat is returned only after an untrusted-path failure, when FlatCodeDir is set and
    /// ServiceName equals the shared name case-insensitively; other errors are rethrown.
    /// </summary>
    private static SpeedRegistration ReadSpeedRegistration(out uint startType)
    {
        startType = 0;
        if (!ServiceInstalled(ServiceName)) return SpeedRegistration.Missing;
        try
        {
            startType = AssertServiceRegistration(ArkTunNativePaths.CodeDir, ServiceName, ServiceExe);
            return SpeedRegistration.Nested;
        }
        catch (IOException ex)
        {
            if (ArkTunNativePaths.FlatCodeDir == null || ex.Message != "TUN_UNTRUSTED_SERVICE_PATH" ||
                !string.Equals(ServiceName, LegacySharedServiceName, StringComparison.OrdinalIgnoreCase)) throw;
            startType = AssertServiceRegistration(ArkTunNativePaths.FlatCodeDir, ServiceName, ServiceExe);
            return SpeedRegistration.Flat;
        }
    }

    internal static bool HasPendingFlatMigration(string codeDir)
    {
        return FlatMigrationCheckpoint.Read(codeDir) != null;
    }

    /// <summary>
    /// If both locations or neither hold the service, the result is Uncertain. Flat only gives
    /// Restore. Nested and sealed gives Commit. Nested and unsealed gives Restore when stopped,
    /// otherwise Uncertain.
    /// </summary>
    internal static FlatMigrationRecovery ClassifyFlatMigration(bool atFlat, bool atNested,
        bool nestedSealed, bool serviceStopped)
    {
        if (atFlat == atNested) return FlatMigrationRecovery.Uncertain;
        if (atFlat) return FlatMigrationRecovery.Restore;
        if (nestedSealed) return FlatMigrationRecovery.Commit;
        return serviceStopped ? FlatMigrationRecovery.Restore : FlatMigrationRecovery.Uncertain;
    }
    /// <summary>
    /// Requires a deployment lease, a configured flat dir and no plain legacy service, then proves
    /// the legacy services cannot start.
    /// </summary>
    private static void AssertFlatMigrationExclusive()
    {
        if (deploymentLeaseDepth <= 0 || ArkTunNativePaths.FlatCodeDir == null ||
            ServiceInstalled(LegacyServiceName)) throw new IOException("TUN_FLAT_MIGRATION_RECOVERY_UNCONFIRMED");
        AssertLegacyCannotStart();
    }
}
