/*
 * Drives two service migrations and records the diagnostics around them. The legacy service
 * replacement and the flat-layout relocation each verify the old registration and deployment, then
 * either run a controlled upgrade on a running service or prove the host idle. Each writes a
 * checkpoint into the code directory before it disables the old service. Restore, Retire and
 * Commit later act on the flags and checkpoint that Prepare left behind. The remaining classes
 * collect per-stage timings and statuses for preflight checks, auxiliary helper candidates and
 * shell identity inspection, and the shell inspector lists and inspects processes by name.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.ServiceProcess;
using System.Web.Script.Serialization;

public static partial class ArkTunNativeDeployment {
    private sealed partial class NativeLegacyServiceReplacement : ILegacyServiceReplacement {
        /// <summary>
        /// Validates the legacy registration and the current service, then disables the legacy
        /// service. For a running service this goes through the controlled upgrade; otherwise it
        /// first proves a verified work root idle. Any ControlledUpgradeDeferredException thrown
        /// inside the timed stage is rethrown as InstallPreparationDeferredException carrying the
        /// upgrade diagnostic's details.
        /// </summary>
        public void Prepare() {
            var upgradeDiagnostic=new ControlledInstallUpgradeDiagnostic();
            // A null idleDiagnostic just skips the link; the upgrade diagnostic is still used for
            // the deferral details below.
            if(idleDiagnostic!=null) idleDiagnostic.ControlledUpgrade=upgradeDiagnostic;
            try { timings.Run("installationControlledUpgrade",delegate{
                if(legacyCodeDir==null) throw new ControlledUpgradeDeferredException("untrustedDeployment");
                startType=ReadTrustedServiceRegistration(legacyCodeDir,legacyServiceName,legacyServiceExe,out displayName);
                // A start type outside SERVICE_AUTO_START..SERVICE_DISABLED or a blank display
                // name is not migrated.
                if(startType<SERVICE_AUTO_START||startType>SERVICE_DISABLED||string.IsNullOrWhiteSpace(displayName)) throw new ControlledUpgradeDeferredException("untrustedDeployment");
                // Accepts either a recognised owned display name or the bare service name, which
                // is the name DisableLegacy writes, so a registration already disabled by an
                // earlier attempt still qualifies.
                if(!IsOwnedLegacyServiceDisplayName(displayName)&&!string.Equals(displayName,legacyServiceName,StringComparison.OrdinalIgnoreCase)) throw new ControlledUpgradeDeferredException("untrustedDeployment");
                hadCurrentRegistration=ServiceInstalled(ServiceName);
                var probe=new NativeInstallationIdleProbe("installationControlledUpgrade",false);
                // Defers if the current service is already registered while the legacy one can
                // still start, if the current service is not stopped, or if host candidates
                // remain.
                if((hadCurrentRegistration&&startType!=SERVICE_DISABLED)||!ServiceIsStoppedOrAbsent(ServiceName)||!probe.HostCandidatesAbsent(ServiceName)) throw new ControlledUpgradeDeferredException("serviceChanged");
                wasRunning=!ServiceIsStoppedOrAbsent(legacyServiceName);
                var expected=new Dictionary<string,string>(); string oldUserSid=upgradeDiagnostic.Run("trustedDeployment","untrustedDeployment",delegate{return ArkTunNativeSecurity.ReadTrustedManifestUserSid(legacyCodeDir,null);});
                upgradeDiagnostic.Run("hostIdleProof","proofUnavailable",delegate{AssertLegacyRecoveryComplete(legacyCodeDir);});
                // Scoped mode applies only to the shared legacy service with owned speed migration
                // on; it switches the work directory and the idle check used below.
                bool scoped=ArkTunNativePaths.OwnedSpeedMigrationEnabled&&legacyServiceName==LegacySharedServiceName;
                if(wasRunning){
                    // DisableLegacy is passed as the operations' callback; a non-null result from
                    // ControlledInstallUpgrade defers preparation.
                    using(var operations=new NativeControlledInstallUpgradeOperations(scoped?ArkTunNativePaths.LegacySharedWorkDir:workDir,legacyCodeDir,oldUserSid,protocol,expected,legacyServiceName,legacyServiceExe,DisableLegacy,scoped,false))
                        if(ControlledInstallUpgrade(operations,protocol,upgradeDiagnostic,scoped)!=null) throw new ControlledUpgradeDeferredException("serviceChanged");
                } else {
                    string legacyWorkDir=upgradeDiagnostic.Run("trustedDeployment","untrustedDeployment",delegate{
                        // Roots are tried in order and the first one that verifies and is eligible
                        // wins. For example, if LegacySharedWorkDir is null and LegacyWorkDir
                        // verifies, LegacyWorkDir is used and workDir is never checked.
                        foreach(string root in new[]{ArkTunNativePaths.LegacySharedWorkDir,ArkTunNativePaths.LegacyWorkDir,workDir}) if(root!=null&&StoppedLegacyDeploymentEligible(ArkTunNativeSecurity.Verify(legacyCodeDir,root,oldUserSid,protocol,expected),protocol)) return root;
                        throw new ControlledUpgradeDeferredException("untrustedDeployment");
                    });
                    upgradeDiagnostic.Run("hostIdleProof","proofUnavailable",delegate{
                        if(scoped) AssertOwnedSpeedStopped(legacyWorkDir,true); else if(!InstallationIdle(legacyWorkDir,probe)) throw new ControlledUpgradeDeferredException("postStopBusy");
                        // When the chosen root is not workDir, workDir must also be idle.
                        if(legacyWorkDir!=workDir&&!InstallationIdle(workDir,probe)) throw new ControlledUpgradeDeferredException("postStopBusy");
                    });
                    // DisableLegacy runs only after the idle proof succeeds, and its failures are
                    // reported under the serviceStop stage.
                    upgradeDiagnostic.Run("serviceStop","stopFailed",DisableLegacy); upgradeDiagnostic.Complete(true);
                }
                // Set only after every step succeeds; Restore uses it to decide whether the shared
                // runtime needs restoring.
                preparationComplete=true;
            }); } catch(ControlledUpgradeDeferredException) { throw new InstallPreparationDeferredException(upgradeDiagnostic.Details()); }
        }

        void DisableLegacy() {
            // The checkpoint is written before any service change, so a failure after this point
            // leaves a record for recovery.
            new LegacyMigrationCheckpoint(startType,displayName,wasRunning,hadCurrentRegistration,legacyServiceName,legacyCodeDir).Write(codeDir);
            // Rollback is armed only when the current service was not registered beforehand, so
            // Restore never removes a registration that predates this migration.
            checkpointWritten=true; rollbackArmed=!hadCurrentRegistration;
            // Already disabled under its own name: nothing changes and legacyChanged stays false,
            // so Restore will not reconfigure it.
            if(startType==SERVICE_DISABLED&&displayName==legacyServiceName) return;
            legacyChanged=true; ConfigureService(legacyServiceName,SERVICE_DISABLED,legacyServiceName,null,0,null);
        }
        public void Restore() {
            // Without a checkpoint nothing was changed, so there is nothing to undo.
            if(!checkpointWritten) return;
            // Removes the current service only if this migration could have created it, after
            // asserting that its registration matches codeDir.
            if(rollbackArmed&&ServiceInstalled(ServiceName)) { AssertServiceRegistration(codeDir); StopService(ServiceName); RemoveService(ServiceName); }
            if(rollbackArmed&&preparationComplete) RestoreLegacySharedRuntime(legacyCodeDir,workDir,userSid);
            // Puts back the start type and display name captured in Prepare, after re-asserting
            // that the registration is still the legacy one.
            if(legacyChanged) { AssertServiceRegistration(legacyCodeDir,legacyServiceName,legacyServiceExe); ConfigureService(legacyServiceName,startType,displayName,null,0,null); }
            // The legacy service is restarted only if it ran before, is not disabled and is
            // currently stopped.
            if(rollbackArmed&&wasRunning&&startType!=SERVICE_DISABLED&&ServiceIsStoppedOrAbsent(legacyServiceName)) StartRegisteredService(legacyServiceName);
            // The checkpoint is cleared last, so a failure in any step above leaves it in place.
            ArkTunNativeSecurity.ClearLegacyMigration(codeDir);
        }
        /// <summary>
        /// Passes whether the current registration was absent before, matching the rollbackArmed
        /// rule.
        /// </summary>
        public void Retire() { CompleteLegacyMigration(codeDir,!hadCurrentRegistration,legacyServiceName,legacyServiceExe,legacyCodeDir); }
    }

    /// <summary>
    /// Immutable record of a flat-layout migration, persisted as JSON in the code directory and
    /// rebuilt through the same validating constructor.
    /// </summary>
    sealed class FlatMigrationCheckpoint {
        internal readonly uint StartType;
        internal readonly int TargetProtocol;
        internal readonly string OriginalUserSid;
        internal readonly string TargetUserSid;
        internal readonly bool WasRunning;
        internal readonly bool StartNew;
        internal FlatMigrationCheckpoint(uint startType,int targetProtocol,string originalUserSid,string targetUserSid,bool wasRunning,bool startNew) {
            // Rejects out-of-range start types, a disabled service recorded as running, and target
            // protocols outside 46..50; for example, protocol 45 throws
            // TUN_FLAT_MIGRATION_INVALID.
            if(startType<SERVICE_AUTO_START||startType>SERVICE_DISABLED||(startType==SERVICE_DISABLED&&wasRunning)||targetProtocol<46||targetProtocol>50) throw new IOException("TUN_FLAT_MIGRATION_INVALID");
            ValidateSid(originalUserSid); ValidateSid(targetUserSid);
            StartType=startType; TargetProtocol=targetProtocol; OriginalUserSid=originalUserSid; TargetUserSid=targetUserSid; WasRunning=wasRunning; StartNew=startNew;
        }
        /// <summary>
        /// Small length and recursion limits fit the flat seven-field object and refuse anything
        /// larger.
        /// </summary>
        static JavaScriptSerializer Serializer() { return new JavaScriptSerializer { MaxJsonLength=4096, RecursionLimit=4 }; }
        internal void Write(string codeDir) {
            ArkTunNativeSecurity.WriteFlatMigration(codeDir,Serializer().Serialize(new Dictionary<string,object>{
                {"schema",1},{"startType",StartType},{"targetProtocol",TargetProtocol},{"originalUserSid",OriginalUserSid},
                {"targetUserSid",TargetUserSid},{"wasRunning",WasRunning},{"startNew",StartNew}}));
        }
        internal static FlatMigrationCheckpoint Read(string codeDir) {
            string json=ArkTunNativeSecurity.ReadFlatMigration(codeDir); if(json==null) return null;
            var values=Serializer().DeserializeObject(json) as Dictionary<string,object>;
            // Requires exactly the seven written keys with the expected types and schema 1, so an
            // extra, missing or mistyped field is rejected rather than defaulted.
            if(values==null||values.Count!=7||!Equals(ResultValue(values,"schema"),1)||!(ResultValue(values,"startType") is int)||
              !(ResultValue(values,"targetProtocol") is int)||!(ResultValue(values,"originalUserSid") is string)||
              !(ResultValue(values,"targetUserSid") is string)||!(ResultValue(values,"wasRunning") is bool)||
              !(ResultValue(values,"startNew") is bool)) throw new IOException("TUN_FLAT_MIGRATION_INVALID");
            // A negative stored startType cast to uint becomes a very large value and fails the
            // constructor's range check.
            return new FlatMigrationCheckpoint((uint)(int)values["startType"],(int)values["targetProtocol"],
                (string)values["originalUserSid"],(string)values["targetUserSid"],
                (bool)values["wasRunning"],(bool)values["startNew"]);
        }
    }

    sealed class NativeFlatServiceRelocation : IFlatServiceRelocation {
        readonly string workDir,codeDir,userSid; readonly int protocol; readonly bool startNew;
        readonly DeploymentTimings timings; readonly InstallationIdleDiagnostic idleDiagnostic;
        /// <summary>
        /// checkpoint stays null until persist has written it; Register, AssertStopped and Restore
        /// depend on that. attemptedStartNew is set by the Commit callback.
        /// </summary>
        FlatMigrationCheckpoint checkpoint; bool attemptedStartNew;
        internal NativeFlatServiceRelocation(string workDir,string codeDir,string userSid,int protocol,bool startNew,
            DeploymentTimings timings,InstallationIdleDiagnostic idleDiagnostic) {
            this.workDir=workDir; this.codeDir=codeDir; this.userSid=userSid; this.protocol=protocol;
            this.startNew=startNew; this.timings=timings; this.idleDiagnostic=idleDiagnostic;
        }
        public void Prepare() {
            var upgradeDiagnostic=new ControlledInstallUpgradeDiagnostic();
            if(idleDiagnostic!=null) idleDiagnostic.ControlledUpgrade=upgradeDiagnostic;
            try { timings.Run("installationControlledUpgrade",delegate{
                // The start type is read from the flat code directory's registration, and that
                // same registration is what gets disabled.
                AssertFlatMigrationExclusive(); string flat=ArkTunNativePaths.FlatCodeDir;
                uint startType=upgradeDiagnostic.Run("serviceRegistration","untrustedDeployment",
                    delegate{return AssertServiceRegistration(flat,ServiceName,ServiceExe);});
                bool wasRunning=!ServiceIsStoppedOrAbsent(ServiceName);
                string oldSid=upgradeDiagnostic.Run("trustedDeployment","untrustedDeployment",delegate{return ArkTunNativeSecurity.ReadTrustedManifestUserSid(flat,workDir);});
                var expected=new Dictionary<string,string>();
                var probe=new NativeInstallationIdleProbe("installationControlledUpgrade",false);
                // A pending conflict-recovery marker under the flat state directory defers the
                // migration.
                if(probe.MarkerExists(Path.Combine(flat,"state"),"conflict-recovery.json")) throw new ControlledUpgradeDeferredException("pendingCommand");
                upgradeDiagnostic.Run("trustedDeployment","untrustedDeployment",delegate{if(!FlatDeploymentEligible(ArkTunNativeSecurity.Verify(flat,workDir,oldSid,protocol,expected),protocol)) throw new ControlledUpgradeDeferredException("untrustedDeployment");});
                Action persist=delegate{
                    var value=new FlatMigrationCheckpoint(startType,protocol,oldSid,userSid,wasRunning,startNew);
                    // The field is assigned only after Write succeeds, so a failed write leaves
                    // Restore with nothing to undo.
                    value.Write(codeDir); checkpoint=value;
                    // An already-disabled service is left unchanged.
                    if(startType!=SERVICE_DISABLED) ConfigureService(ServiceName,SERVICE_DISABLED,null,flat,startType,null);
                };
                if(wasRunning) {
                    using(var operations=new NativeControlledInstallUpgradeOperations(workDir,flat,oldSid,protocol,expected,null,null,persist,false,false))
                        if(ControlledInstallUpgrade(operations,protocol,upgradeDiagnostic,false)!=null) throw new ControlledUpgradeDeferredException("serviceChanged");
                } else {
                    // Without a running service there is no controlled upgrade, so the workspace
                    // idle proof comes first and persist runs only if it passes.
                    upgradeDiagnostic.Run("hostIdleProof","proofUnavailable",delegate{AssertMigrationWorkspaceIdle(workDir,false);});
                    upgradeDiagnostic.Run("serviceStop","stopFailed",persist); upgradeDiagnostic.Complete(true);
                }
            }); } catch(ControlledUpgradeDeferredException) { throw new InstallPreparationDeferredException(upgradeDiagnostic.Details()); }
        }
        internal void Register(string destination) {
            // Registration may only point at the code directory this relocation was built for
            // (case-insensitive match) and only after Prepare has persisted.
            if(checkpoint==null||!string.Equals(destination,codeDir,StringComparison.OrdinalIgnoreCase)) throw new IOException("TUN_FLAT_MIGRATION_INVALID");
            AssertMigrationWorkspaceIdle(workDir,false);
            // The service stays disabled after repointing; starting it is left to Commit.
            ConfigureService(ServiceName,SERVICE_DISABLED,null,ArkTunNativePaths.FlatCodeDir,SERVICE_DISABLED,codeDir);
        }
        internal void AssertStopped() {
            // Recovery is confirmed only when the flat registration is disabled and the service is
            // stopped or absent.
            if(checkpoint==null||AssertServiceRegistration(ArkTunNativePaths.FlatCodeDir,ServiceName,ServiceExe)!=SERVICE_DISABLED||!ServiceIsStoppedOrAbsent(ServiceName)) throw new IOException("TUN_FLAT_MIGRATION_RECOVERY_UNCONFIRMED");
        }
        /// <summary>
        /// The callback records that a start of the new service was attempted, so Restore knows to
        /// account for it.
        /// </summary>
        public void Commit() { CompleteFlatMigration(codeDir,checkpoint,delegate{attemptedStartNew=true;}); }
        public void Restore() { if(checkpoint!=null) RestoreFlatMigration(workDir,codeDir,checkpoint,attemptedStartNew); }
    }

    /// <summary>
    /// Records the outcome of each preflight stage. Every stage begins as notExecuted, and the
    /// reason and stage stay at probeFailed and serviceState until a check or Complete changes
    /// them.
    /// </summary>
    internal sealed class InstallationPreflightDiagnostic {
        internal static readonly string[] Stages={"serviceState","nativeHostCandidates","legacyShellCandidates","runtimeMarkers"};
        readonly Dictionary<string,long> durations=new Dictionary<string,long>();
        readonly Dictionary<string,string> statuses=new Dictionary<string,string>();
        string serviceState,marker,reason="probeFailed",stage="serviceState"; internal Dictionary<string,object> Shells;
        internal InstallationPreflightDiagnostic() { foreach(string name in Stages) statuses[name]="notExecuted"; }
        internal void ServiceState(bool stopped) { serviceState=stopped?"stoppedOrAbsent":"runningOrPending"; }
        internal bool Check(string name,string blockedReason,Func<bool> action) {
            stage=name; var clock=Stopwatch.StartNew();
            // A false result stores the caller's blocked reason; an exception always reports
            // probeFailed. The duration is recorded either way.
            try { if(!action()) { reason=blockedReason; statuses[name]="failed"; return false; } statuses[name]="success"; return true; }
            catch(Exception) { reason="probeFailed"; statuses[name]="failed"; return false; }
            finally { durations[name]=clock.ElapsedMilliseconds; }
        }
        internal void Marker(string name) { marker=name; }
        /// <summary>
        /// Complete clears any marker, so completed details never carry a stale earlyMarker.
        /// </summary>
        internal void Complete(bool stopped) { reason=stopped?"idle":"runningServiceCandidate"; stage="completed"; marker=null; }
        internal Dictionary<string,object> Details() {
            // The duration and status maps are copied, so later checks do not change details
            // already returned.
            var details=new Dictionary<string,object> {{"earlyReason",reason},{"earlyStage",stage},
                {"earlyStageDurationsMs",new Dictionary<string,long>(durations)},{"earlyStageStatuses",new Dictionary<string,string>(statuses)}};
            if(serviceState!=null) details["earlyServiceState"]=serviceState;
            if(marker!=null) details["earlyMarker"]=marker;
            if(Shells!=null) details["shellCandidates"]=Shells;
            return details;
        }
    }

    internal sealed class ShellIdentityObservation : IDisposable {
        internal bool Excluded;
        internal Dictionary<string,object> Diagnostic;
        internal Action ConfirmIdentity;
        internal Action ReleaseIdentity;
        /// <summary>
        /// ReleaseIdentity is cleared before it is invoked, so repeated Dispose calls release at
        /// most once.
        /// </summary>
        public void Dispose() { Action release=ReleaseIdentity; ReleaseIdentity=null; if(release!=null) release(); }
    }

    internal sealed class ShellCandidateObservation {
        internal bool EnumerationComplete;
        internal bool SafeToContinue;
        internal string Verdict;
        internal string Reason;
        internal int Count;
        internal Dictionary<string,object> Report;
    }

    public sealed class OwnedReadOnlyAuxiliary {
        public int pid { get; set; }
        public string created { get; set; }
        public string image { get; set; }
        public string role { get; set; }
    }

    internal sealed class AuxiliaryDiagnostic {
        internal readonly List<Dictionary<string,object>> Candidates=new List<Dictionary<string,object>>();
        /// <summary>
        /// candidates is copied to an array, but each candidate dictionary is shared, not copied.
        /// </summary>
        internal Dictionary<string,object> Details() {
            return new Dictionary<string,object> {
                {"schema",1},{"parentStage","nativePreparation"},{"durationScope","overlappingDetail"},
                {"stageDurationScope","leaf"},{"candidates",Candidates.ToArray()},
                {"derivedMetricsScope","doNotAddToTotal"}};
        }
    }

    internal sealed class AuxiliaryCandidateDiagnostic {
        internal static readonly string[] Stages={"registration","processOpen","creationIdentity","imagePath",
            "parentIdentity","commandRole","binaryHash","liveness"};
        readonly string parentStage;
        readonly Dictionary<string,long> times=new Dictionary<string,long>();
        readonly Dictionary<string,string> statuses=new Dictionary<string,string>();
        /// <summary>
        /// clock is created by the first Step; Finish only reads it when a stage has started.
        /// </summary>
        readonly Stopwatch total=Stopwatch.StartNew(); Stopwatch clock; string stage;
        internal string Role;
        internal string Reason="probeFailed";
        internal AuxiliaryCandidateDiagnostic(string parent) {
            parentStage=parent; foreach(string name in Stages) statuses[name]="notExecuted";
        }
        internal void Step(string name) {
            // Starting a new stage closes the previous one as a success with its elapsed time.
            if(stage!=null) { times[stage]=clock.ElapsedMilliseconds; statuses[stage]="success"; }
            stage=name; clock=Stopwatch.StartNew();
        }
        internal void Finish(int id,bool success) {
            if(stage!=null) { times[stage]=clock.ElapsedMilliseconds; statuses[stage]=success?"success":"failed"; }
            if(auxiliaryDiagnostic==null) auxiliaryDiagnostic=new AuxiliaryDiagnostic();
            // At most 64 candidates are kept; later candidates are dropped silently. The times and
            // statuses maps are stored by reference.
            if(auxiliaryDiagnostic.Candidates.Count<64) auxiliaryDiagnostic.Candidates.Add(new Dictionary<string,object>{
                {"pid",id},{"role",Role??"unknown"},{"classification",success?"ownedReadOnlyHelper":Reason},
                {"observationParentStage",parentStage},
                {"status",success?"success":"failed"},{"durationMs",total.ElapsedMilliseconds},
                {"stageDurationsMs",times},{"stageStatuses",statuses}});
        }
    }

    internal sealed class ShellIdentityDiagnostic {
        internal static readonly string[] Stages={"processOpen","creationIdentity","imageIdentity","imageAcl","tokenIdentity",
            "commandLine","coreModules","identityRecheck"};
        readonly Dictionary<string,long> times=new Dictionary<string,long>();
        readonly Dictionary<string,string> statuses=new Dictionary<string,string>();
        readonly Stopwatch total=Stopwatch.StartNew();
        internal string Image="unavailable",Token="unavailable",Module="unavailable",Invocation="unavailable";
        internal string Reason="identityUnavailable";
        internal bool NoProfile,NonInteractive,LegacyDetected;
        long finalRecheckMs;
        internal ShellIdentityDiagnostic() { foreach(string stage in Stages) statuses[stage]="notExecuted"; }
        internal T Run<T>(string stage,Func<T> action) {
            // The budget is checked only before a stage starts, so one slow stage can finish past
            // 1500 ms; the next Run then throws. An already detected legacy reason is kept.
            if(total.ElapsedMilliseconds>1500) { if(!LegacyDetected) Reason="budgetExceeded"; throw new IOException("TUN_SHELL_INSPECTION_BUDGET"); }
            Stopwatch clock=Stopwatch.StartNew(); bool success=false;
            try { T value=action(); success=true; return value; }
            finally { times[stage]=clock.ElapsedMilliseconds; statuses[stage]=success?"success":"failed"; }
        }
        internal void Run(string stage,Action action) { Run<int>(stage,delegate { action(); return 0; }); }
        internal void Stop() { total.Stop(); }
        internal void FinalRecheck(Action action) {
            Stopwatch clock=Stopwatch.StartNew(); bool success=false;
            try { action(); success=true; }
            finally { long ms=clock.ElapsedMilliseconds; finalRecheckMs+=ms; long prev; times.TryGetValue("identityRecheck",out prev); times["identityRecheck"]=prev+ms; statuses["identityRecheck"]=success?"success":"failed"; }
        }
        internal Dictionary<string,object> Result(int pid,string shell,string classification) {
            // Legacy detection overrides the classification; a loaded module gives
            // legacyHostCandidate, otherwise legacyInvocation.
            if(LegacyDetected) { classification="legacyHostCandidate"; Reason=Module=="loaded"?"legacyHostCandidate":"legacyInvocation"; }
            var result=ShellIdentity(pid,shell,classification,Image,Token,Module);
            result["reason"]=Reason; result["contractScope"]=ShellContractScope;
            result["identityStatus"]=classification=="verifiedNonPrivilegedShell"?"verified":"unavailable";
            result["invocationMode"]=Invocation; result["noProfile"]=NoProfile; result["nonInteractive"]=NonInteractive;
            // Final recheck time is added on top of the total stopwatch. For example, 1200 ms plus
            // 30 ms of recheck reports 1230.
            result["durationMs"]=total.ElapsedMilliseconds+finalRecheckMs; result["stageDurationScope"]="leaf";
            result["stageDurationsMs"]=times; result["stageStatuses"]=statuses;
            return result;
        }
    }

    sealed class ShellPrimaryToken { internal string Identity,Fingerprint; internal bool NonPrivilegedUser; }
    sealed partial class NativeInstallationShellInspector : IInstallationShellProofInspector, IInstallationShellInspector {
        /// <summary>
        /// Every Process object is disposed in the finally block, even if reading an Id throws
        /// partway through the list.
        /// </summary>
        public int[] ProcessIds(string shell) { Process[] processes=Process.GetProcessesByName(shell); var ids=new List<int>(); try{foreach(Process process in processes) ids.Add(process.Id);} finally{foreach(Process process in processes) process.Dispose();} return ids.ToArray(); }
        /// <summary>
        /// Disposing the observation releases any held identity before the diagnostic is returned.
        /// </summary>
        public Dictionary<string,object> Inspect(int pid,string shell) { using(var observation=InspectWithProof(pid,shell)) return observation.Diagnostic; }
    }
}
