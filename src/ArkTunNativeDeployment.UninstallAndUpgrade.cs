/*
 * Prepares and installs verified code snapshots, runs a staged "controlled upgrade" that stops a
 * running service only after it proves it is idle, sets the ACL on blocklist state files, and
 * uninstalls the current and legacy services along with their code and product data.
 * InstallPreparedSnapshot either reuses the running deployment or stops it through
 * ControlledInstallUpgrade, then publishes the snapshot. Each upgrade stage goes through
 * IControlledInstallUpgradeOperations and is recorded in a diagnostic under a deferral reason.
 * ControlledDeploymentEligible gates both the first verification and later rechecks. Uninstall
 * holds the deployment lock throughout. It verifies and stops services before removing the
 * firewall, migration markers, code and, optionally, product data and update caches.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text;
using System.Text.RegularExpressions;
using ArkTunFirewallImplementation;

public static partial class ArkTunNativeDeployment
{
    /// <summary>
    /// When idleOnly is set, the installation must pass an idle check first. If it is not idle
    /// because the service is still running, a controlled upgrade is tried, which may return a
    /// "reuse" result instead of installing.
    /// </summary>
    private static Dictionary<string, object> InstallPreparedSnapshot(string snapshot, string workDir, string codeDir, string userSid, int protocol, Dictionary<string, string> expected, bool idleOnly, DeploymentTimings timings, InstallationIdleDiagnostic idleDiagnostic, NativeFlatServiceRelocation flat)
    {
        if (idleOnly)
        {
            bool idle = false;
            // A not-idle result throws inside the timed block so the timing records it. Only the
            // "serviceNotStopped" reason is caught here, letting the controlled upgrade handle a
            // running service. Any other reason propagates as a deferral.
            try { timings.Run("installationIdleCheck", () => { idle = InstallationIdle(workDir, new NativeInstallationIdleProbe(), idleDiagnostic); if (!idle) { throw new InstallPreparationDeferredException(idleDiagnostic.Details()); } }); }
            catch (InstallPreparationDeferredException) when (Equals(idleDiagnostic.Details()["idleReason"], "serviceNotStopped")) { }
            if (!idle)
            {
                // A fresh diagnostic is attached so the upgrade stages appear in
                // idleDiagnostic.Details() if the upgrade defers.
                idleDiagnostic.ControlledUpgrade = new ControlledInstallUpgradeDiagnostic();
                try
                {
                    Dictionary<string,object> reusable;
                    // The operations object is disposed before the result is used. A non-null
                    // result means verification answered "reuse". Null means the service was
                    // stopped, and control falls through to publishing the snapshot.
                    using (var operations=new NativeControlledInstallUpgradeOperations(workDir,codeDir,userSid,protocol,expected)) reusable=timings.Run("installationControlledUpgrade", () => ControlledInstallUpgrade(operations,protocol,idleDiagnostic.ControlledUpgrade));
                    // On reuse no files are planned or copied. The manifest is sealed against the
                    // reused verification, and the verification time from the upgrade diagnostic
                    // is reported.
                    if (reusable != null) { ReportPlan("reuse", new string[0]); timings.Run("verificationSeal", () => ArkTunNativeSecurity.MarkVerifiedManifest(codeDir, workDir, userSid, protocol, expected, reusable)); return InstallationResult("reuse", reusable, idleDiagnostic.ControlledUpgrade.VerificationDurationMs); }
                }
                catch (ControlledUpgradeDeferredException) { throw new InstallPreparationDeferredException(idleDiagnostic.Details()); }
            }
        }
        // This exists only for idleOnly installs. It is passed on as the pre-publish recheck and
        // runs a second idle probe, so a host that became busy since the first check defers
        // instead of proceeding.
        Action prePublishRecheck = idleOnly ? () => { if (!InstallationIdle(workDir, new NativeInstallationIdleProbe("prePublishRecheck", false), idleDiagnostic)) throw new InstallPreparationDeferredException(idleDiagnostic.Details()); } : null;
        // Because && binds tighter than ||, this is null when idleOnly is set or when both legacy
        // work directories are null. Otherwise it is a callback that gets the verification result.
        Action<Dictionary<string, object>> commitControlledUpgrade = idleOnly || ArkTunNativePaths.LegacySharedWorkDir == null && ArkTunNativePaths.LegacyWorkDir == null ? null : delegate(Dictionary<string, object> verification)
        {
            // The callback acts only when verification asks for an install because of a
            // "runtimePath" mismatch.
            if (!NeedsRuntimeMigration(verification)) return;
            timings.Run("installationControlledUpgrade", delegate
            {
                var rechecker=new NativeInstallationIdleProbe("installationControlledUpgrade", false);
                // If the service is already stopped or absent, nothing needs stopping. The host
                // must still show no native candidates and have its shell candidates excluded, or
                // the callback defers with "postStopBusy".
                if(rechecker.ServiceStoppedOrAbsent()) { if(!InstallationNativeCandidatesAbsent(rechecker)||!InstallationShellCandidatesExcluded(rechecker)) throw new ControlledUpgradeDeferredException("postStopBusy"); return; }
                var diagnostic=new ControlledInstallUpgradeDiagnostic();
                using(var operations=new NativeControlledInstallUpgradeOperations(workDir,codeDir,userSid,protocol,expected))
                try
                {
                    // The caller has already chosen an install, so a "reuse" answer here means the
                    // deployment changed and is deferred. Null means the stop sequence finished.
                    if(ControlledInstallUpgrade(operations,protocol,diagnostic)!=null) throw new ControlledUpgradeDeferredException("serviceChanged");
                }
                catch(ControlledUpgradeDeferredException) { throw new InstallPreparationDeferredException(diagnostic.Details()); }
            });
        };
        // The boolean argument is true only for installs that are not idleOnly and have no flat
        // relocation.
        return InstallVerifiedSnapshotMeasured(snapshot, workDir, codeDir, userSid, protocol, expected, new NativeInstallOperations(flat), timings, !idleOnly && flat == null, prePublishRecheck, commitControlledUpgrade);
    }
    /// <summary>
    /// Each key in expected is a file name relative to both directories, and its value is the hash
    /// that AssertHash checks. The copy uses overwrite=false, so a file already present in the
    /// snapshot makes the copy throw. Hashes are checked after the ACL is set, on the snapshot
    /// copies rather than the sources.
    /// </summary>
    internal static void PrepareSnapshot(string sourceDir, string snapshot, Dictionary<string, string> expected, DeploymentTimings timings)
    {
        timings.Run("snapshotCopy", delegate
        {
            foreach (var pair in expected)
            {
                string code = Path.Combine(snapshot, pair.Key);
                File.Copy(Path.Combine(sourceDir, pair.Key), code, false);
                // File.Copy carries over file attributes, so a read-only source would otherwise
                // leave a read-only copy in the snapshot.
                ClearReadOnly(code);
            }
        });
        timings.Run("snapshotAcl", delegate { ArkTunNativeSecurity.SetCodeAcl(snapshot); });
        timings.Run("snapshotHashes", delegate
        {
            foreach (var pair in expected) AssertHash(Path.Combine(snapshot, pair.Key), pair.Value);
        });
    }
    /// <summary>
    /// The path is accepted only if it sits directly in &lt;codeDir&gt;\state and is named
    /// blocklist.json.&lt;n&gt;.&lt;m&gt;.tmp, where n starts with 1-9. For example,
    /// "blocklist.json.42.7.tmp" passes. "blocklist.json.0.7.tmp", or the same name in a subfolder,
    /// throws TUN_UNTRUSTED_STATE_PATH. The directory comparison ignores case.
    /// </summary>
    private static string StateFilePath(string path, string codeDir)
    {
        string statePrefix = Path.Combine(Full(codeDir), "state");
        path = Full(path);
        if (!string.Equals(Path.GetDirectoryName(path), statePrefix, StringComparison.OrdinalIgnoreCase) || !Regex.IsMatch(Path.GetFileName(path), "^blocklist\\.json\\.[1-9][0-9]*\\.[0-9]+\\.tmp$")) throw new IOException("TUN_UNTRUSTED_STATE_PATH");
        return path;
    }
    public static void PrepareStateFile(string path, string codeDir, string userSid)
    {
        RequireAdministrator();
        FixedPaths(ArkTunNativePaths.WorkDir, codeDir);
        ValidateSid(userSid);
        path = StateFilePath(path, codeDir);
        string stateDir = Path.Combine(Full(codeDir), "state");
        // Both the directory and the file are checked for reparse points before the existence
        // check and before the ACL is written.
        ArkTunNativeSecurity.AssertNoReparse(stateDir);
        ArkTunNativeSecurity.AssertNoReparse(path);
        if (!File.Exists(path)) throw new IOException("TUN_STATE_FILE_MISSING");
        var security = new System.Security.AccessControl.FileSecurity();
        // This turns off inheritance and discards inherited rules, so only the owner and the three
        // rules added below apply to the file.
        security.SetAccessRuleProtection(true, false);
        var admin = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);
        security.SetOwner(admin);
        foreach (var sid in new[] { admin, new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null) })
            security.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(sid, System.Security.AccessControl.FileSystemRights.FullControl, System.Security.AccessControl.AccessControlType.Allow));
        // The caller's SID gets read-and-execute only, while Administrators and LocalSystem get
        // full control. An invalid SID string was already rejected by ValidateSid.
        security.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(new SecurityIdentifier(userSid), System.Security.AccessControl.FileSystemRights.ReadAndExecute, System.Security.AccessControl.AccessControlType.Allow));
        ArkTunRuntimeIO.ApplyAcl(stateDir, path, security.GetSecurityDescriptorBinaryForm());
    }
    /// <summary>
    /// Returns false when the service is not installed. If the registration does not match codeDir
    /// with TUN_UNTRUSTED_SERVICE_PATH and a fallback is given, it is checked against
    /// fallbackCodeDir instead. The reparse check then uses the directory that matched. Any other
    /// IOException, or a fallback mismatch, propagates.
    /// </summary>
    private static bool VerifyServiceForUninstall(string serviceName, string executable, string codeDir, string fallbackCodeDir=null)
    {
        if (!ServiceInstalled(serviceName)) return false;
        try { AssertServiceRegistration(codeDir, serviceName, executable); }
        catch (IOException error)
        {
            if (fallbackCodeDir == null || error.Message != "TUN_UNTRUSTED_SERVICE_PATH") throw;
            AssertServiceRegistration(fallbackCodeDir, serviceName, executable);
            codeDir = fallbackCodeDir;
        }
        ArkTunNativeSecurity.AssertNoReparse(Path.Combine(codeDir, executable));
        return true;
    }
    private static void StopUninstallServices(bool remove, out bool ownedLegacyShared, out bool ownedLegacy)
    {
        var sharesLegacyServiceName = string.Equals(ServiceName, LegacySharedServiceName, StringComparison.OrdinalIgnoreCase);
        // The current service gets the flat code directory as its fallback only when its name
        // equals the shared legacy service name.
        bool current = VerifyServiceForUninstall(ServiceName, ServiceExe, ArkTunNativePaths.CodeDir, sharesLegacyServiceName ? ArkTunNativePaths.FlatCodeDir : null);
        // A legacy service counts as owned only when it is installed as owned, its code directory
        // is known and its registration verifies. Failed verification throws before any service
        // has been stopped.
        ownedLegacyShared = OwnedLegacyServiceInstalled(LegacySharedServiceName, ArkTunNativePaths.CodeDir, false) && ArkTunNativePaths.LegacySharedCodeDir != null && VerifyServiceForUninstall(LegacySharedServiceName, LegacySharedServiceExe, ArkTunNativePaths.LegacySharedCodeDir, ArkTunNativePaths.FlatCodeDir);
        ownedLegacy = OwnedLegacyServiceInstalled(LegacyServiceName, ArkTunNativePaths.CodeDir, false) && ArkTunNativePaths.LegacyCodeDir != null && VerifyServiceForUninstall(LegacyServiceName, LegacyServiceExe, ArkTunNativePaths.LegacyCodeDir, ArkTunNativePaths.LegacyWorkDir);
        // All stops happen before any removal. With remove=false the services are only stopped.
        if (current) StopService(ServiceName);
        if (ownedLegacyShared) StopService(LegacySharedServiceName);
        if (ownedLegacy) StopService(LegacyServiceName);
        if (remove)
        {
            if (current) RemoveService(ServiceName);
            if (ownedLegacyShared) RemoveService(LegacySharedServiceName);
            if (ownedLegacy) RemoveService(LegacyServiceName);
        }
    }
    public static void StopServiceForUninstall()
    {
        RequireAdministrator();
        // If the lock is not obtained within the given timeout, the method returns null, which is
        // reported as busy. The legacy ownership results are not needed here and are discarded.
        using (var deploymentLock = AcquireDeploymentLock(15000, false))
        {
            if (deploymentLock == null) throw new IOException("TUN_DEPLOYMENT_BUSY");
            bool ownedLegacyShared, ownedLegacy;
            StopUninstallServices(false, out ownedLegacyShared, out ownedLegacy);
        }
    }
    private static void DeleteTunCodeFiles(string codeDir, string executable, Action<string> deleteCode)
    {
        // The given executable name is used in place of ServiceExe. For example, the legacy code
        // directory passes LegacyServiceExe, so its own executable is deleted rather than the
        // current one. The manifest file trusted-files.json is deleted last.
        foreach (var component in Allowed) deleteCode(Path.Combine(codeDir, component == ServiceExe ? executable : component));
        deleteCode(Path.Combine(codeDir, "trusted-files.json"));
    }
    /// <summary>
    /// A missing directory is skipped. Without product-data removal, the root is reparse-checked
    /// and its ACL reset, then only the code files are deleted, leaving the state folder and the
    /// directory in place. With removal, deletion goes through the Removal object, which also
    /// removes the state tree and the directory if it is empty.
    /// </summary>
    private static void RemoveUninstallCode(string codeDir, string executable, ArkUninstallProductData.Removal productData)
    {
        if (!Directory.Exists(codeDir)) return;
        Action<string> deleteCode;
        if (productData == null)
        {
            ArkTunNativeSecurity.AssertNoReparse(codeDir);
            ArkTunNativeSecurity.SetCodeRootAcl(codeDir);
            deleteCode = path => DeleteCodeFile(codeDir, path);
        }
        else deleteCode = productData.DeleteFile;
        DeleteTunCodeFiles(codeDir, executable, deleteCode);
        if (productData != null)
        {
            productData.DeleteTree(Path.Combine(codeDir, "state"));
            productData.DeleteEmptyDirectory(codeDir);
        }
    }
    public static void Uninstall(string workDir, string codeDir, string updateCacheRoot=null, string userSid=null, string previousUpdateCacheRoot=null)
    {
        RequireAdministrator();
        using (var deploymentLock = AcquireDeploymentLock(15000, false))
        {
            if (deploymentLock == null) throw new IOException("TUN_DEPLOYMENT_BUSY");
            FixedPaths(workDir, codeDir);
            // A non-null updateCacheRoot switches on full product-data removal, including work
            // directories and update caches.
            bool removeProductData = updateCacheRoot != null;
            // This check runs only when the work directory is kept. With product-data removal,
            // workDir is deleted later through the Removal object.
            if (!removeProductData) ArkTunNativeSecurity.AssertNoReparse(workDir);
            bool ownedLegacyShared;
            bool ownedLegacy;
            StopUninstallServices(true, out ownedLegacyShared, out ownedLegacy);
            // A firewall cleanup failure is logged with its HRESULT as eight hex digits, and
            // uninstall continues. For example, -2147024891 prints as 0x80070005.
            try { SystemStackFirewall.Remove(); }
            catch (Exception error) { Console.Error.WriteLine("TUN_SYSTEM_STACK_FIREWALL_CLEANUP_FAILED:0x" + error.HResult.ToString("X8")); }
            try
            {
                // A failure while clearing migration markers is logged as deferred and does not
                // stop removal of the code.
                ArkTunNativeSecurity.ClearLegacyMigration(codeDir); ArkTunNativeSecurity.ClearFlatMigration(codeDir);
                if (ownedLegacyShared && ArkTunNativePaths.FlatCodeDir != null) ArkTunNativeSecurity.ClearLegacyMigration(ArkTunNativePaths.FlatCodeDir);
            }
            catch (Exception) { Console.Error.WriteLine("TUN_LEGACY_SERVICE_RETIREMENT_DEFERRED"); }
            var uninstallProductData = removeProductData ? new ArkUninstallProductData.Removal(15000, 60000) : null;
            RemoveUninstallCode(codeDir, ServiceExe, uninstallProductData);
            if (ownedLegacyShared)
            {
                if (ArkTunNativePaths.LegacySharedCodeDir != null) RemoveUninstallCode(ArkTunNativePaths.LegacySharedCodeDir, LegacySharedServiceExe, uninstallProductData);
                // The flat code directory is removed with the shared legacy executable name.
                if (ArkTunNativePaths.FlatCodeDir != null) RemoveUninstallCode(ArkTunNativePaths.FlatCodeDir, LegacySharedServiceExe, uninstallProductData);
            }
            if (ownedLegacy && ArkTunNativePaths.LegacyCodeDir != null) RemoveUninstallCode(ArkTunNativePaths.LegacyCodeDir, LegacyServiceExe, uninstallProductData);
            // Retired program files and legacy work directories are removed first, then workDir,
            // then each update cache root.
            if (removeProductData)
            {
                if (ownedLegacyShared)
                {
                    if (ArkTunNativePaths.LegacySharedCodeDir != null) RemoveRetiredProgramFiles(ArkTunNativePaths.LegacySharedCodeDir, LegacySharedServiceExe, ArkTunNativePaths.LegacySharedBootstrapDir);
                    if (ArkTunNativePaths.FlatCodeDir != null) RemoveRetiredFlatProgramFiles(ArkTunNativePaths.FlatCodeDir, ArkTunNativePaths.FlatBootstrapDir);
                    if (ArkTunNativePaths.LegacySharedWorkDir != null) uninstallProductData.DeleteTree(ArkTunNativePaths.LegacySharedWorkDir);
                    if (ArkTunNativePaths.LegacySharedProductDir != null) uninstallProductData.DeleteEmptyDirectory(ArkTunNativePaths.LegacySharedProductDir);
                }
                uninstallProductData.DeleteTree(workDir);
                if (ownedLegacy && ArkTunNativePaths.LegacyWorkDir != null) uninstallProductData.DeleteTree(ArkTunNativePaths.LegacyWorkDir);
                // Null roots are skipped, so the previous cache root is optional. A non-null
                // return from DeleteUpdateCaches describes skipped caches and goes to stderr.
                foreach(var cacheRoot in new[]{updateCacheRoot,previousUpdateCacheRoot}) if(cacheRoot!=null){var skipped=uninstallProductData.DeleteUpdateCaches(cacheRoot,userSid);if(skipped!=null)Console.Error.WriteLine(skipped);}
            }
        }
    }
    /// <summary>
    /// Stages run in a fixed order, and each is recorded under its stage name with the deferral
    /// reason given for it. Verification must pass ControlledDeploymentEligible or the upgrade
    /// defers with "untrustedDeployment". Returns the verification result for reuse, or null once
    /// the service is stopped and confirmed stopped.
    /// </summary>
    internal static Dictionary<string,object> ControlledInstallUpgrade(IControlledInstallUpgradeOperations operations,int protocol,ControlledInstallUpgradeDiagnostic diagnostic,bool stopVerifiedReuse=false)
    {
        var verified=diagnostic.Run("trustedDeployment","untrustedDeployment",delegate{var value=operations.VerifyDeployment();if(!ControlledDeploymentEligible(value,protocol)) throw new ControlledUpgradeDeferredException("untrustedDeployment");return value;});
        // Unless stopVerifiedReuse is set, a "reuse" verification ends here with Complete(false),
        // and no identity, proof or stop stage runs.
        if(!stopVerifiedReuse&&Equals(ResultValue(verified,"action"),"reuse")){diagnostic.Complete(false);return verified;}
        diagnostic.Run("serviceRegistration","untrustedDeployment",operations.AssertRegistration);
        // Identity is bound to the deployed protocol, which may be older than the target protocol
        // during a protocol upgrade.
        diagnostic.Run("serviceIdentity","identityMismatch",delegate{operations.BindIdentity((int)ResultValue(verified,"actualProtocol"));});
        // Any proof other than "idle" is turned into a deferral reason by ControlledProofReason.
        diagnostic.Run("hostIdleProof","proofUnavailable",delegate{string proof=operations.IdleProof();if(proof!="idle")throw new ControlledUpgradeDeferredException(ControlledProofReason(proof));});
        diagnostic.Run("preStopRecheck","serviceChanged",operations.RecheckBeforeStop);
        diagnostic.Run("serviceStop","stopFailed",operations.Stop);
        diagnostic.Run("postStopRecheck","postStopBusy",operations.AssertStopped);
        diagnostic.Complete(true);
        return null;
    }
    /// <summary>
    /// The three marker reasons collapse to "activeSession", four known reasons pass through, and
    /// anything else, including null, becomes "proofUnavailable". For example, "runningMarker" maps
    /// to "activeSession", and "xyz" maps to "proofUnavailable".
    /// </summary>
    private static string ControlledProofReason(string reason)
    {
        if(reason=="activeCore"||reason=="protectMarker"||reason=="runningMarker")return"activeSession";
        if(reason=="ownerPresent"||reason=="pendingCommand"||reason=="probeFailed"||reason=="unsupportedHost")return reason;
        return"proofUnavailable";
    }
    internal static string ValidateControlledIdleProof(Dictionary<string,object> value,string nonce,int processId,long creationTicks,int protocol)
    {
        // Every envelope field must match: schema 1, echoed nonce, host pid, process start ticks,
        // protocol, capability and both lock flags. Any mismatch is "unsupportedHost". Start ticks
        // accept int or long because JavaScriptSerializer returns int for numbers that fit in one.
        if(value==null||!Equals(ResultValue(value,"schema"),1)||!Equals(ResultValue(value,"nonce"),nonce)||!(ResultValue(value,"hostPid") is int)||(int)value["hostPid"]!=processId||!(ResultValue(value,"processStartedUtcTicks") is long||ResultValue(value,"processStartedUtcTicks") is int)||Convert.ToInt64(value["processStartedUtcTicks"],CultureInfo.InvariantCulture)!=creationTicks||!Equals(ResultValue(value,"protocol"),protocol)||!Equals(ResultValue(value,"capability"),"deployment-lock-v1")||!Equals(ResultValue(value,"installIdleProof"),1)||!Equals(ResultValue(value,"allMutationsDeploymentLocked"),true))throw new ControlledUpgradeDeferredException("unsupportedHost");
        if(!(ResultValue(value,"idle") is bool)||!(ResultValue(value,"reason") is string))throw new ControlledUpgradeDeferredException("proofUnavailable");
        string reason=(string)value["reason"];
        // idle=true with reason "idle" gives "idle", and idle=true with any other reason gives
        // "probeFailed". idle=false with reason "idle" is contradictory and also gives
        // "probeFailed". Otherwise the reported reason is returned.
        if((bool)value["idle"])return reason=="idle"?"idle":"probeFailed";
        return reason=="idle"?"probeFailed":reason;
    }
    private static bool ControlledDeploymentEligible(Dictionary<string,object> result,int protocol)
    {
        if(result==null||!Equals(ResultValue(result,"schema"),1)||!Equals(ResultValue(result,"expectedProtocol"),protocol)||!(ResultValue(result,"actualProtocol") is int)||!Equals(ResultValue(result,"deploymentTrusted"),true))return false;
        // The deployed protocol must lie between 30 and the target protocol. For example, with
        // target 52, deployed 50 is a protocol upgrade, 52 is not, and 53 is rejected.
        int actualProtocol=(int)result["actualProtocol"];if(actualProtocol<30||actualProtocol>protocol)return false;
        bool protocolUpgrade=actualProtocol!=protocol;
        var changed=ResultValue(result,"changedFiles") as string[];var reasons=ResultValue(result,"mismatchReasons") as string[];if(changed==null||reasons==null)return false;
        // Reuse passes the common checks above, then its own rules in VerifiedForReuse.
        if(Equals(ResultValue(result,"action"),"reuse"))return VerifiedForReuse(result,protocol);
        // An update must be marked not "trusted" and must change at least one file or the
        // protocol.
        if(!Equals(ResultValue(result,"action"),"update")||!Equals(ResultValue(result,"trusted"),false)||(changed.Length==0&&!protocolUpgrade))return false;
        // Every changed name must be an allowed component and appear only once.
        var changedSet=new HashSet<string>(StringComparer.Ordinal);foreach(string name in changed)if(!AllowedName(name)||!changedSet.Add(name))return false;
        // Reasons must pair one-to-one with changes. For example, target 52, deployed 50 and
        // changed ["a.dll"] need exactly two reasons: "protocol" and "file:a.dll".
        if(reasons.Length!=changed.Length+(protocolUpgrade?1:0))return false;
        var reasonFiles=new HashSet<string>(StringComparer.Ordinal);bool sawProtocol=false;
        foreach(string reason in reasons)if(reason=="protocol"){if(!protocolUpgrade||sawProtocol)return false;sawProtocol=true;}
        else if(reason==null||!reason.StartsWith("file:",StringComparison.Ordinal)||!changedSet.Contains(reason.Substring(5))||!reasonFiles.Add(reason.Substring(5)))return false;
        // The counts above plus these sets ensure every changed file has exactly one "file:"
        // reason and "protocol" appears only on a protocol upgrade.
        return sawProtocol==protocolUpgrade&&reasonFiles.Count==changed.Length;
    }
    internal static void AssertControlledUpgradeRecheck(Dictionary<string,object> verified,int protocol,int deployedProtocol,bool stopVerifiedReuse=false)
    {
        object action=ResultValue(verified,"action");
        // The recheck must still be eligible, still be an update (or reuse when stopVerifiedReuse
        // allows it), and report the same deployed protocol seen earlier. Otherwise the service is
        // treated as changed.
        if(!ControlledDeploymentEligible(verified,protocol)||(!Equals(action,"update")&&(!stopVerifiedReuse||!Equals(action,"reuse")))||!Equals(ResultValue(verified,"actualProtocol"),deployedProtocol))throw new ControlledUpgradeDeferredException("serviceChanged");
    }
    private static int ControlledServicePid(string serviceName)
    {
        IntPtr manager=OpenSCManager(null,null,SC_MANAGER_CONNECT);if(manager==IntPtr.Zero)throw NativeError();
        try
        {
            // 0x0004 is SERVICE_QUERY_STATUS, which is enough for QueryServiceStatusEx.
            IntPtr service=OpenService(manager,serviceName,0x0004);if(service==IntPtr.Zero)throw NativeError();
            try
            {
                ControlledServiceStatus status;uint needed;int size=Marshal.SizeOf(typeof(ControlledServiceStatus));
                if(!QueryServiceStatusEx(service,0/*SC_STATUS_PROCESS_INFO*/,out status,(uint)size,out needed))throw NativeError();
                // The service must be an own-process service (0x10) in the running state (4) with
                // a nonzero pid that fits in an int. A stopped or shared-process service defers as
                // "serviceChanged".
                if(status.Type!=0x10||status.State!=4||status.ProcessId==0||status.ProcessId>int.MaxValue)throw new ControlledUpgradeDeferredException("serviceChanged");
                return(int)status.ProcessId;
            }finally{CloseServiceHandle(service);}
        }finally{CloseServiceHandle(manager);}
    }
    private static void AssertSystemToken(IntPtr process)
    {
        // 0x0008 is TOKEN_QUERY.
        IntPtr token;if(!OpenProcessToken(process,0x0008,out token))throw NativeError();
        try
        {
            uint needed;
            // This first call only reports the required size, so its false return is expected.
            // Sizes of zero or over 64 KiB are rejected.
            GetTokenInformation(token,1/*TokenUser*/,IntPtr.Zero,0,out needed);
            if(needed==0||needed>65536)throw new ControlledUpgradeDeferredException("identityMismatch");
            IntPtr buffer=Marshal.AllocHGlobal((int)needed);
            try
            {
                if(!GetTokenInformation(token,1,buffer,needed,out needed))throw NativeError();
                // A TOKEN_USER buffer begins with a pointer to the user SID, which must be
                // LocalSystem (S-1-5-18).
                string sid=new SecurityIdentifier(Marshal.ReadIntPtr(buffer)).Value;
                if(sid!="S-1-5-18")throw new ControlledUpgradeDeferredException("identityMismatch");
            }finally{Marshal.FreeHGlobal(buffer);}
        }finally{CloseHandle(token);}
    }
    internal static string ExchangeControlledIdleProof(int processId,long creationTicks,int protocol,string nonce)
    {
        // The pipe name is a protocol-dependent prefix plus the pid. For example, pid 1234 at
        // protocol 52 gives "JaltaNixTunInstallIdle-v1-1234".
        string pipePrefix=protocol>=50?"JaltaNixTunInstallIdle-v1-":"RalnebexTunInstallIdle-v1-";
        using(var pipe=new NamedPipeClientStream(".",pipePrefix+processId.ToString(CultureInfo.InvariantCulture),PipeDirection.InOut,PipeOptions.Asynchronous,TokenImpersonationLevel.Anonymous))
        {
            // Connecting by name is not enough. The server end must belong to the expected
            // process, or the exchange defers with "identityMismatch".
            pipe.Connect(1500);uint actualPid;if(!GetNamedPipeServerProcessId(pipe.SafePipeHandle,out actualPid)||actualPid!=processId)throw new ControlledUpgradeDeferredException("identityMismatch");
            // The stopwatch starts after connecting. The write may use up to 1500 ms, and all
            // reads share whatever remains of that same 1500 ms budget.
            var stopwatch=Stopwatch.StartNew();
            byte[] request=System.Text.Encoding.ASCII.GetBytes(nonce+"\n");
            var written=pipe.BeginWrite(request,0,request.Length,null,null);
            // On timeout the pipe is disposed to abandon the pending write. EndWrite is still
            // called to close out the operation, and its error is ignored.
            try{if(!written.AsyncWaitHandle.WaitOne(1500)){pipe.Dispose();try{pipe.EndWrite(written);}catch{}throw new ControlledUpgradeDeferredException("proofUnavailable");}pipe.EndWrite(written);}
            finally{written.AsyncWaitHandle.Close();}
            var response=new List<byte>();byte[] buffer=new byte[1024];bool complete=false;
            while(!complete)
            {
                int remaining=1500-(int)stopwatch.ElapsedMilliseconds;if(remaining<=0)throw new ControlledUpgradeDeferredException("proofUnavailable");
                var read=pipe.BeginRead(buffer,0,buffer.Length,null,null);int count;
                try{if(!read.AsyncWaitHandle.WaitOne(remaining)){pipe.Dispose();try{pipe.EndRead(read);}catch{}throw new ControlledUpgradeDeferredException("proofUnavailable");}count=pipe.EndRead(read);}
                finally{read.AsyncWaitHandle.Close();}
                // A zero-byte read is end of stream before any newline, so the proof is
                // incomplete.
                if(count==0)throw new ControlledUpgradeDeferredException("proofUnavailable");
                for(int index=0;index<count;index++)
                {
                    // Byte 10 is the newline ending the reply, and it must be the last byte of its
                    // chunk. "{...}\n" completes, while "{...}\nX" defers because extra bytes
                    // follow.
                    if(buffer[index]==10){if(index!=count-1)throw new ControlledUpgradeDeferredException("proofUnavailable");complete=true;break;}
                    // At most 1023 bytes of JSON are allowed before the newline, within the
                    // serializer's 1024-character limit.
                    if(response.Count>=1023)throw new ControlledUpgradeDeferredException("proofUnavailable");
                    response.Add(buffer[index]);
                }
            }
            var serializer=new System.Web.Script.Serialization.JavaScriptSerializer{MaxJsonLength=1024,RecursionLimit=8};
            // Strict UTF-8 decoding throws on invalid bytes instead of substituting. JSON that is
            // not an object becomes null, which validation rejects as "unsupportedHost".
            var value=serializer.DeserializeObject(new UTF8Encoding(false,true).GetString(response.ToArray())) as Dictionary<string,object>;
            return ValidateControlledIdleProof(value,nonce,processId,creationTicks,protocol);
        }
    }
    private static bool NeedsRuntimeMigration(Dictionary<string, object> verification)
    {
        string[] reasons = ResultValue(verification, "mismatchReasons") as string[];
        // True only for an "install" action whose mismatch reasons include "runtimePath".
        return Equals(ResultValue(verification, "action"), "install") && reasons != null && Array.IndexOf(reasons, "runtimePath") >= 0;
    }
    internal static bool IsOwnedLegacyServiceDisplayName(string displayName)
    {
        // Blank names are never owned. Otherwise the trimmed name is compared to each owned name
        // ignoring case, so "  Name " matches "name".
        if (string.IsNullOrWhiteSpace(displayName)) return false;
        string value = displayName.Trim();
        foreach (string ownedName in OwnedServiceDisplayNames)
            if (string.Equals(value, ownedName, StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }
    private static bool TryReadServiceDisplayName(string serviceName, out string displayName)
    {
        displayName = null;
        // Returns false for an empty name, a missing service, an out-of-range size or a failed
        // second query. Other OpenService errors throw.
        if (string.IsNullOrEmpty(serviceName)) return false;
        IntPtr manager = OpenSCManager(null, null, SC_MANAGER_CONNECT);
        if (manager == IntPtr.Zero) throw NativeError();
        try
        {
            IntPtr handle = OpenService(manager, serviceName, SERVICE_QUERY_CONFIG);
            if (handle == IntPtr.Zero)
            {
                int error = Marshal.GetLastWin32Error();
                if (error == 1060) return false; // ERROR_SERVICE_DOES_NOT_EXIST
                throw new System.ComponentModel.Win32Exception(error);
            }
            try
            {
                uint needed;
                // This call only reports the buffer size needed, so its return value is ignored.
                QueryServiceConfig(handle, IntPtr.Zero, 0, out needed);
                if (needed == 0 || needed > 65536) return false;
                IntPtr buffer = Marshal.AllocHGlobal((int)needed);
                try
                {
                    if (!QueryServiceConfig(handle, buffer, needed, out needed)) return false;
                    var config = (ServiceConfig)Marshal.PtrToStructure(buffer, typeof(ServiceConfig));
                    // The display name pointer points inside the buffer, so the string is copied
                    // before the buffer is freed.
                    displayName = Marshal.PtrToStringUni(config.DisplayName);
                    return true;
                }
                finally { Marshal.FreeHGlobal(buffer); }
            }
            finally { CloseServiceHandle(handle); }
        }
        finally { CloseServiceHandle(manager); }
    }
}
