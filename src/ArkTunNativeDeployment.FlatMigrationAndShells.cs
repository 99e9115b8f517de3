/*
 * Recovers an interrupted flat-layout service migration and gathers read-only evidence for
 * installation preflight. Recovery reads the migration checkpoint, checks the current service
 * registration, start type and stop state, then commits forward or rolls back. If a commit fails,
 * it tries a rollback, and a rollback failure reports both errors together. The evidence side
 * enumerates powershell and pwsh processes with per-process identity proofs, checks runtime marker
 * files, and vets registered auxiliary processes. Each shell observation is also appended to a
 * bounded static history that later inspections return.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Management;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;
using System.Web.Script.Serialization;
public static partial class ArkTunNativeDeployment {
  /// <summary>
  /// Accepts the observed start type only if it is disabled or equals the checkpoint's recorded
  /// start type; for example, a checkpoint holding automatic and an observed demand start aborts
  /// recovery.
  /// </summary>
  static void AssertFlatMigrationStartup(uint observed,
      FlatMigrationCheckpoint checkpoint) { if (observed != SERVICE_DISABLED &&
      observed != checkpoint.StartType) throw new IOException(
      "TUN_FLAT_MIGRATION_RECOVERY_UNCONFIRMED"); }
  /// <summary>
  /// Eligible only when the stopped-legacy check passes, the actual protocol is a boxed int equal
  /// to 45 (Equals on objects does not match a long 45), and "protocol" is the one and only
  /// mismatch reason.
  /// </summary>
  static bool FlatDeploymentEligible(Dictionary<string,object> result,
      int targetProtocol) {
    string[] reasons = ResultValue(result,"mismatchReasons") as string[];
    return StoppedLegacyDeploymentEligible(result,targetProtocol) &&
        Equals(ResultValue(result,"actualProtocol"),45) &&
        reasons.Length == 1 && reasons[0] == "protocol";
  }
  /// <summary>
  /// Rolls the service back to the staged flat copy: confirm identity, neutralise a nested
  /// registration, restore the workspace ACL, verify the flat copy, then restore start type and
  /// running state.
  /// </summary>
  static void RestoreFlatMigration(string workDir,string codeDir,
      FlatMigrationCheckpoint checkpoint,bool mayStopNew) {
    AssertFlatMigrationExclusive();
    string stagedFlat = ArkTunNativePaths.FlatCodeDir;
    // The staged copy's manifest must name the pre-migration user, otherwise rollback would hand
    // the service to a different identity.
    string principal = ArkTunNativeSecurity.ReadTrustedManifestUserSid(
      stagedFlat,workDir);
    if (principal != checkpoint.OriginalUserSid) throw new IOException(
      "TUN_FLAT_MIGRATION_RECOVERY_UNCONFIRMED");
    uint startup;
    SpeedRegistration speed = ReadSpeedRegistration(out startup);
    AssertFlatMigrationStartup(startup,checkpoint);
    bool stopped = ServiceIsStoppedOrAbsent(ServiceName);
    // A nested registration is stopped only if it is already stopped or the caller allowed
    // stopping it through mayStopNew.
    if (speed == SpeedRegistration.Nested) {
      if (!stopped && !mayStopNew) throw new IOException(
        "TUN_FLAT_MIGRATION_RECOVERY_UNCONFIRMED");
      // Disabling before stopping keeps the service manager from starting the service again while
      // rollback is still under way.
      if (startup != SERVICE_DISABLED) ConfigureService(ServiceName,SERVICE_DISABLED,null,codeDir,startup,
        null);
      if (!stopped) StopService(ServiceName);
      startup = SERVICE_DISABLED;
    } else if (speed != SpeedRegistration.Flat) throw new IOException(
      "TUN_FLAT_MIGRATION_RECOVERY_UNCONFIRMED");
    // Entered for a nested registration, or for a flat one that is already stopped and disabled; a
    // flat registration that is running or enabled skips the idle wait and ACL restore.
    if (speed == SpeedRegistration.Nested || (stopped && startup == SERVICE_DISABLED)) {
      // Nested SC ownership is the first_writer_completed boundary; recovery
      // therefore waits for workers/subprocesses before restoring identity.
      AssertMigrationWorkspaceIdle(workDir,true);
      if (checkpoint.OriginalUserSid != checkpoint.TargetUserSid)
        ArkTunNativeSecurity.SetRuntimeAcl(workDir,
        checkpoint.OriginalUserSid);
      // Only the nested registration is reconfigured with stagedFlat as its final argument. The
      // service stays disabled until verification below succeeds.
      if (speed == SpeedRegistration.Nested)
        ConfigureService(ServiceName,SERVICE_DISABLED,null,codeDir,startup,stagedFlat);
      startup = SERVICE_DISABLED;
    }
    Dictionary<string,object> result = ArkTunNativeSecurity.Verify(stagedFlat,
      workDir,checkpoint.OriginalUserSid,checkpoint.TargetProtocol,
      new Dictionary<string,string>());
    if (!FlatDeploymentEligible(result,checkpoint.TargetProtocol))
      throw new IOException("TUN_FLAT_MIGRATION_RECOVERY_UNCONFIRMED");
    // The original start type comes back only after verification. For example, a checkpoint
    // holding automatic with startup now disabled reconfigures against stagedFlat.
    if (startup != checkpoint.StartType) ConfigureService(ServiceName,
      checkpoint.StartType,null,stagedFlat,startup,null);
    if (checkpoint.WasRunning) StartRegisteredService(ServiceName);
    // Cleared last, so an interruption anywhere earlier leaves the checkpoint for the next
    // recovery pass to find.
    ArkTunNativeSecurity.ClearFlatMigration(codeDir);
  }
  /// <summary>
  /// Commits forward: the registration must already point at codeDir, the start type is restored,
  /// and the service starts only when the checkpoint asks for a start and the start type is not
  /// disabled.
  /// </summary>
  static void CompleteFlatMigration(string codeDir,
      FlatMigrationCheckpoint checkpoint,Action beforeStart) {
    AssertFlatMigrationExclusive();
    uint startup = AssertServiceRegistration(codeDir,ServiceName,
      ServiceExe);
    AssertFlatMigrationStartup(startup,checkpoint);
    if (startup != checkpoint.StartType) ConfigureService(ServiceName,
      checkpoint.StartType,null,codeDir,startup,null);
    if (checkpoint.StartNew && checkpoint.StartType != SERVICE_DISABLED) {
      // The hook runs immediately before the start attempt, letting the caller learn that a start
      // was tried.
      if (beforeStart != null) beforeStart();
      StartVerifiedService();
    }
    // The migration is already in effect here, so a failed clear is only logged; the checkpoint
    // stays and the next recovery pass sees it again.
    try { ArkTunNativeSecurity.ClearFlatMigration(codeDir); }
    catch (Exception) {
      Console.Error.WriteLine("TUN_FLAT_MIGRATION_RETIREMENT_DEFERRED");
    }
  }
  /// <summary>
  /// Does nothing without a checkpoint. It refuses when the checkpoint targets a newer protocol
  /// than the caller's, or when a legacy checkpoint exists in either code directory.
  /// </summary>
  internal static void RecoverInterruptedFlatMigration(string workDir,
      string codeDir,string userSid,int protocol) {
    FlatMigrationCheckpoint checkpoint = FlatMigrationCheckpoint.Read(
      codeDir);
    if (checkpoint == null) return;
    AssertFlatMigrationExclusive();
    ValidateSid(userSid);
    if (checkpoint.TargetProtocol > protocol ||
        LegacyMigrationCheckpoint.Read(codeDir) != null ||
        LegacyMigrationCheckpoint.Read(
        ArkTunNativePaths.FlatCodeDir) != null) throw new IOException(
      "TUN_FLAT_MIGRATION_RECOVERY_UNCONFIRMED");
    uint startup;
    SpeedRegistration speed = ReadSpeedRegistration(out startup);
    AssertFlatMigrationStartup(startup,checkpoint);
    // nestedSealed is true only when both the readiness check and the full verification of codeDir
    // pass for the target user; both calls share one receipt.
    bool nestedSealed = false;
    if (speed == SpeedRegistration.Nested) {
      Dictionary<string,string> receipt = new Dictionary<string,string>();
      nestedSealed = VerifiedForReuse(
          ArkTunNativeSecurity.VerifyReadiness(codeDir,workDir,
          checkpoint.TargetUserSid,checkpoint.TargetProtocol,receipt,false),
          checkpoint.TargetProtocol) &&
        VerifiedForReuse(ArkTunNativeSecurity.Verify(codeDir,workDir,
          checkpoint.TargetUserSid,checkpoint.TargetProtocol,receipt),
          checkpoint.TargetProtocol);
    }
    bool stopped = ServiceIsStoppedOrAbsent(ServiceName);
    // Any classification other than Commit or Restore aborts recovery unconfirmed.
    FlatMigrationRecovery action = ClassifyFlatMigration(
      speed == SpeedRegistration.Flat,speed == SpeedRegistration.Nested,
      nestedSealed,stopped);
    if (action == FlatMigrationRecovery.Commit) {
      bool attemptedStart = false;
      try { CompleteFlatMigration(codeDir,checkpoint,delegate {
        attemptedStart = true;
      }); }
      catch (Exception ex) {
        // Rollback may stop the new service only if it was stopped before the commit and the
        // commit reached its start attempt, so it never stops a service it did not try to start. A
        // plain throw rethrows the commit failure with its stack intact.
        try { RestoreFlatMigration(workDir,codeDir,checkpoint,stopped &&
          attemptedStart); }
        catch (Exception rollback) { throw new IOException(
          "TUN_FLAT_MIGRATION_ROLLBACK_FAILED",
          new AggregateException(ex,rollback)); }
        throw;
      }
    } else if (action == FlatMigrationRecovery.Restore) {
      RestoreFlatMigration(workDir,codeDir,checkpoint,false);
    } else throw new IOException("TUN_FLAT_MIGRATION_RECOVERY_UNCONFIRMED");
  }
  /// <summary>
  /// Restore runs after any failure in Prepare, install or Commit, including one thrown by Prepare
  /// itself. A failed restore wraps both exceptions.
  /// </summary>
  internal static T InstallRelocatingFlat<T>(IFlatServiceRelocation relocation,
      Func<T> install) {
    try {
      relocation.Prepare();
      T value = install();
      relocation.Commit();
      return value;
    } catch (Exception ex) {
      try { relocation.Restore(); }
      catch (Exception rollback) { throw new IOException(
        "TUN_FLAT_MIGRATION_ROLLBACK_FAILED",
        new AggregateException(ex,rollback)); }
      throw;
    }
  }
  /// <summary>
  /// The observations array is a copy taken now, so later history entries do not change a result
  /// already returned.
  /// </summary>
  internal static Dictionary<string,object> ShellInspectionHistory() {
    return new Dictionary<string,object> { { "schema",1 },
      { "parentStage","nativePreparation" },
      { "durationScope","overlappingDetail" },
      { "truncated",shellHistoryTruncated },
      { "observations",shellInspectionHistory.ToArray() },
      { "derivedMetricsScope","doNotAddToTotal" } };
  }
  // Failure to enumerate any unambiguous executable family is not safety.
  // Keep powershell and pwsh distinct.
  static SortedDictionary<int,string> EnumerateInstallationShells(
      IInstallationShellInspector inspector) {
    // Merges both families' PIDs in ascending order. It throws on a non-positive PID, on more than
    // 4096 distinct PIDs, or on a PID reported under both families; for example, 812 seen as
    // powershell and then as pwsh is treated as a changed enumeration.
    SortedDictionary<int,string> processes = new SortedDictionary<int,string>();
    foreach (string family in new string[] { "powershell","pwsh" }) {
      foreach (int id in inspector.ProcessIds(family)) {
        // The 4096 cap counts only new PIDs, so a repeated known PID is still accepted at the
        // limit.
        if (id <= 0 || (processes.Count >= 4096 && !processes.ContainsKey(id)))
          throw new IOException("TUN_SHELL_ENUMERATION_UNAVAILABLE");
        if (processes.ContainsKey(id) && processes[id] != family)
          throw new IOException("TUN_SHELL_ENUMERATION_CHANGED");
        if (!processes.ContainsKey(id)) processes.Add(id,family);
      }
    }
    return processes;
  }
  internal static ShellCandidateObservation ObserveInstallationShells(
      IInstallationShellInspector inspector) {
    return ObserveInstallationShells(inspector,"installationPreflight");
  }
  internal static ShellCandidateObservation ObserveInstallationShells(
      IInstallationShellInspector inspector,string parentStage) {
    // Three flags gate the verdict: stable (readable identities and an unchanged second
    // enumeration), complete (both enumerations succeeded) and unchanged (every proof reported its
    // shell excluded).
    Stopwatch timer = Stopwatch.StartNew();
    SortedDictionary<int,string> processes =
      new SortedDictionary<int,string>();
    bool stable = true, complete = true, unchanged = true;
    string stop = "candidateUnknown";
    // On failure the process set stays empty, so nothing is inspected and the verdict can only be
    // unknown.
    try { processes = EnumerateInstallationShells(inspector); }
    catch (Exception) { stable = false; complete = false;
      stop = "enumerationUnavailable"; }
    var diagnostics = new List<Dictionary<string,object>>();
    var proofs = new List<ShellIdentityObservation>();
    var counts = new Dictionary<string,int> { { "legacyHostCandidate",0 },
      { "noLegacyEvidence",0 },{ "unreadableShell",0 },
      { "exitedBeforeInspection",0 },{ "verifiedNonPrivilegedShell",0 } };
    foreach (KeyValuePair<int,string> process in processes) {
      // Diagnostics are useful but never outweigh the start-delay budget.
      if (diagnostics.Count >= 32 ||
          timer.ElapsedMilliseconds > 2500) {
        stable = false; stop = "budgetExceeded";
        break;
      }
      bool excluded = false;
      Dictionary<string,object> item;
      try {
        // A plain inspector yields a null proof slot and leaves excluded false. With any shell
        // present, that rules out safeToContinue.
        IInstallationShellProofInspector proofInspector =
          inspector as IInstallationShellProofInspector;
        if (proofInspector == null) {
          item = inspector.Inspect(process.Key,process.Value);
          proofs.Add(null);
        } else {
          ShellIdentityObservation proof =
            proofInspector.InspectWithProof(process.Key,process.Value);
          proofs.Add(proof);
          item = proof.Diagnostic;
          excluded = proof.Excluded;
        }
      }
      catch (Exception) { if (proofs.Count == diagnostics.Count)
        proofs.Add(null);
        item = ShellIdentity(process.Key,process.Value,"unreadableShell",
        "unavailable","unavailable","unavailable"); }
      string kind = (string)item["classification"];
      // An unrecognised classification is replaced with an unreadable record, so the count key
      // always exists.
      if (!counts.ContainsKey(kind)) {
        item = ShellIdentity(process.Key,process.Value,"unreadableShell",
          "unavailable","unavailable","unavailable");
        kind = "unreadableShell";
      }
      if (kind == "unreadableShell" ||
          kind == "exitedBeforeInspection" ||
          Equals(item["imageIdentity"],"unavailable") ||
          Equals(item["tokenIdentity"],"unavailable") ||
          Equals(item["coreModule"],"unavailable")) stable = false;
      if (!excluded) unchanged = false;
      counts[kind]++;
      diagnostics.Add(item);
    }
    // Authenticate the single post-proof enumeration last; contrary or late
    // authenticated evidence wins over diagnostic availability fail-safe.
    try {
      // A second enumeration must match the first exactly; any change in count, PID or family
      // marks the enumeration changed.
      SortedDictionary<int,string> after = EnumerateInstallationShells(inspector);
      if (after.Count != processes.Count) {
        stable = false; stop = "changedEnumeration"; }
      else foreach (KeyValuePair<int,string> process in processes)
        // A replacement PID with equal venue text is a changed identity.
        if (!after.ContainsKey(process.Key) ||
            after[process.Key] != process.Value) {
          stable = false; stop = "changedEnumeration"; break;
        }
    } catch (Exception) {
      stable = false; complete = false; stop = "enumerationUnavailable";
    }
    try {
      // Confirms each proof in order under the same 2500 ms budget, then swaps in its
      // post-confirmation diagnostic. The finally block disposes every proof, including ones
      // skipped by a break.
      for (int i = 0; i < proofs.Count; i++) {
        ShellIdentityObservation proof = proofs[i];
        if (proof == null) continue;
        if (timer.ElapsedMilliseconds > 2500) {
          stable = false; unchanged = false; stop = "budgetExceeded"; break;
        }
        if (proof.ConfirmIdentity != null) proof.ConfirmIdentity();
        diagnostics[i] = proof.Diagnostic;
        if (!proof.Excluded) unchanged = false;
      }
    } catch (Exception) {
      stable = false; unchanged = false; stop = "candidateUnknown";
    } finally {
      foreach (ShellIdentityObservation proof in proofs)
        if (proof != null) proof.Dispose();
    }
    // The final proof is authoritative.
    foreach (string classification in new string[] { "legacyHostCandidate",
      "noLegacyEvidence","unreadableShell","exitedBeforeInspection",
      "verifiedNonPrivilegedShell" }) counts[classification] = 0;
    foreach (Dictionary<string,object> item in diagnostics) {
      string kind = (string)item["classification"];
      counts[kind]++;
      if (kind == "unreadableShell" || kind == "exitedBeforeInspection")
        stable = false;
    }
    // Any legacy host candidate blocks regardless of the flags. For example, zero shells with both
    // enumerations succeeding leaves all three flags true, giving safeToContinue with reason
    // noCandidates.
    string verdict = counts["legacyHostCandidate"] != 0 ? "blocked" :
      (stable && complete && unchanged ? "safeToContinue" : "unknown");
    if (verdict == "blocked") stop = "legacyHostCandidate";
    else if (verdict == "safeToContinue") stop = processes.Count == 0 ?
      "noCandidates" : "nonPrivilegedPrimaryToken";
    // The report's complete field carries stable; whether enumeration succeeded is returned
    // separately as EnumerationComplete.
    Dictionary<string,object> report = new Dictionary<string,object> { { "schema",1 },
      { "complete",stable },{ "totalCount",processes.Count },
      { "inspectedCount",diagnostics.Count },
      { "truncated",processes.Count > diagnostics.Count },
      { "classificationCounts",counts },{ "candidates",diagnostics.ToArray() },
      { "verdict",verdict },{ "reason",stop },
      { "contractScope",ShellContractScope },
      { "durationMs",timer.ElapsedMilliseconds } };
    // Retain bounded prefinal observations for offline postmortems.
    // Drop a sample rather than disabling security checks on history overflow.
    if (shellInspectionHistory.Count < 8 &&
        shellHistoryCandidateCount + diagnostics.Count <= 64) {
      Dictionary<string,object> entry = new Dictionary<string,object>(report);
      entry["observationParentStage"] = parentStage;
      shellInspectionHistory.Add(entry);
      shellHistoryCandidateCount += diagnostics.Count;
    } else shellHistoryTruncated = true;
    return new ShellCandidateObservation { EnumerationComplete = complete,
      SafeToContinue = verdict == "safeToContinue", Verdict = verdict,
      Reason = stop, Count = processes.Count, Report = report };
  }
  /// <summary>
  /// The returned history already includes this observation if it fit within the history bounds.
  /// </summary>
  public static Dictionary<string,object> InspectInstallationShells() {
    ShellCandidateObservation observation = ObserveInstallationShells(
      new NativeInstallationShellInspector(),"readOnlyShellInspection");
    return new Dictionary<string,object> { { "schema",1 },
      { "verdict",observation.Verdict },{ "reason",observation.Reason },
      { "contractScope",ShellContractScope },
      { "durationMs",observation.Report["durationMs"] },
      { "shellCandidates",observation.Report },
      { "shellInspectionHistory",ShellInspectionHistory() } };
  }
  /// <summary>
  /// The fallback calls fill all three identity fields with "unavailable", which also forces the
  /// observation to be unstable.
  /// </summary>
  static Dictionary<string,object> ShellIdentity(int pid,string shell,
      string classification,string image,string token,string module) {
    return new Dictionary<string,object> { { "pid",pid },{ "shell",shell },
      { "classification",classification },{ "imageIdentity",image },
      { "tokenIdentity",token },{ "coreModule",module } };
  }
  /// <summary>
  /// Runs the stages in order: service state, native host candidates (only when the service is
  /// stopped), shells, then markers. Each stage goes through diagnostic.Check with its failure
  /// label, and the first stage that does not pass returns false.
  /// </summary>
  internal static bool InstallationPreflight(string workDir,
      IInstallationIdleProbe probe,IInstallationShellInspector shells,
      InstallationPreflightDiagnostic diagnostic) {
    bool serviceStopped = false;
    if (!diagnostic.Check("serviceState","probeFailed",delegate {
          serviceStopped = probe.ServiceStoppedOrAbsent();
          diagnostic.ServiceState(serviceStopped);
          return true; })) return false;
    // Native-host enumeration is meaningful only before start when the native
    // service may surface a child. An already-running new release has no host.
    if (serviceStopped && !diagnostic.Check("nativeHostCandidates",
        "nativeHostCandidate",delegate {
          return InstallationNativeCandidatesAbsent(probe); })) return false;
    if (!diagnostic.Check("legacyShellCandidates","legacyShellCandidate",
        delegate {
          ShellCandidateObservation shellObservation =
            ObserveInstallationShells(shells);
          diagnostic.Shells = shellObservation.Report;
          // An incomplete enumeration is raised as an exception rather than returned as false, so
          // Check sees it as a failure, not as an unsafe verdict.
          if (!shellObservation.EnumerationComplete)
            throw new IOException("TUN_SHELL_ENUMERATION_UNAVAILABLE");
          return shellObservation.SafeToContinue; })) return false;
    bool markersIdle = diagnostic.Check("runtimeMarkers","markerPresent",
      delegate {
        // The running-service list omits host.lock and host.pid; the other five markers are
        // checked in both cases.
        string[] markers = serviceStopped ? new string[] { "host.lock",
            "host.pid","host.owner.pid","host.protect",
            "JaltaNix.running","ralnebex.running","host.command" } :
          new string[] { "host.owner.pid","host.protect",
          "JaltaNix.running","ralnebex.running","host.command" };
        // The name is recorded before each probe, so a stop names the marker that was found;
        // Marker(null) clears it once all are absent.
        foreach (string name in markers) {
          diagnostic.Marker(name);
          if (probe.MarkerExists(workDir,name)) return false;
        }
        diagnostic.Marker(null);
        return true; });
    if (!markersIdle) return false;
    diagnostic.Complete(serviceStopped);
    return true;
  }
  // Parent supplies only its registry. Consumer verifies image, pid, creation
  // time, parent binary identity, and a fixed allowlisted role independently.
  internal static void SetOwnedReadOnlyAuxiliaries(
      OwnedReadOnlyAuxiliary[] values) {
    // A null registry or one with more than 32 entries becomes empty, so no auxiliary can verify.
    ownedReadOnlyAuxiliaries = values != null && values.Length <= 32
      ? values : new OwnedReadOnlyAuxiliary[0];
  }
  static bool ReadOnlyAuxiliaryRole(string role) {
    switch (role) {
      case "--verify":
      case "--verify-legacy":
      case "--process-alive":
      case "--inspect-adapters":
      case "--running-adapter":
      case "--probe-conflicts":
      case "--inspect-installation-shells": return true;
      default: return false;
    }
  }
  /// <summary>
  /// Queries the required size first, accepting at least the header size and at most 128 KiB. It
  /// reads the target's command line, splits it into arguments, and returns them only when there
  /// are exactly two.
  /// </summary>
  static string[] AuxiliaryArguments(IntPtr process) {
    uint needed;
    AuxiliaryCommandLine(process,60,IntPtr.Zero,0,out needed);
    if (needed < Marshal.SizeOf(typeof(AuxiliaryUnicode)) ||
        needed > 128 * 1024) throw new IOException(
      "TUN_AUXILIARY_COMMAND_UNAVAILABLE");
    IntPtr buffer = Marshal.AllocHGlobal((int)needed);
    try {
      uint returned;
      if (AuxiliaryCommandLine(process,60,buffer,needed,out returned) != 0 ||
          returned > needed) throw new IOException(
        "TUN_AUXILIARY_COMMAND_UNAVAILABLE");
      AuxiliaryUnicode unicode = (AuxiliaryUnicode)Marshal.PtrToStructure(
        buffer,typeof(AuxiliaryUnicode));
      // The string's buffer must lie inside the allocated block, with an even, non-zero byte
      // length; Length counts bytes, hence the division by 2.
      long offset = unicode.Buffer.ToInt64() - buffer.ToInt64();
      if ((unicode.Length & 1) != 0 || unicode.Length == 0 || offset < 0 ||
          offset + unicode.Length > needed) throw new IOException(
        "TUN_AUXILIARY_COMMAND_UNAVAILABLE");
      string line = Marshal.PtrToStringUni(unicode.Buffer,unicode.Length / 2);
      int count;
      IntPtr argv = CommandLineToArgvW(line,out count);
      if (argv == IntPtr.Zero) throw new IOException(
        "TUN_AUXILIARY_COMMAND_UNAVAILABLE");
      try {
        return count == 2 ? new string[] {
          Marshal.PtrToStringUni(Marshal.ReadIntPtr(argv)),
          Marshal.PtrToStringUni(Marshal.ReadIntPtr(argv,IntPtr.Size)) } :
          new string[0];
      } finally { LocalFree(argv); }
    } finally { Marshal.FreeHGlobal(buffer); }
  }
  /// <summary>
  /// Rejects reparse points, then returns the SHA-256 of the file as uppercase hex without
  /// separators.
  /// </summary>
  static string AuxiliaryImageHash(string path) {
    ArkTunNativeSecurity.AssertNoReparse(path);
    using (FileStream stream = new FileStream(path,FileMode.Open,
        FileAccess.Read,FileShare.Read))
    using (SHA256 hash = SHA256.Create()) return BitConverter.ToString(
      hash.ComputeHash(stream)).Replace("-","");
  }
  internal static bool IsOwnedReadOnlyAuxiliary(int id) {
    return IsOwnedReadOnlyAuxiliary(id,"installationIdleCheck");
  }
  /// <summary>
  /// Trusts a PID only after each check passes in order: a single registry entry, an allowlisted
  /// role, creation time, image path, a shared parent, the command role, a matching binary hash and
  /// liveness. Any exception yields false, and the finally block always closes the handle and
  /// reports the result.
  /// </summary>
  internal static bool IsOwnedReadOnlyAuxiliary(int id,string parentStage) {
    AuxiliaryCandidateDiagnostic diagnostic = new AuxiliaryCandidateDiagnostic(parentStage);
    bool alive = false;
    IntPtr process = IntPtr.Zero;
    try {
    // Counted registrations may contain terminated identities. Only the exact
    // recorded identity and its unique unexpired role entry may be trusted.
    diagnostic.Step("registration");
    OwnedReadOnlyAuxiliary candidate = null;
    // Two entries with the same PID make the registration invalid instead of picking one.
    foreach (OwnedReadOnlyAuxiliary item in ownedReadOnlyAuxiliaries)
      if (item != null && item.pid == id) {
        if (candidate != null) { diagnostic.Reason = "registrationInvalid"; return false; }
        candidate = item;
      }
    if (candidate == null || !ReadOnlyAuxiliaryRole(candidate.role)) {
      diagnostic.Reason = "unregisteredCandidate"; return false; }
    diagnostic.Role = candidate.role;
    diagnostic.Step("processOpen");
    process = OpenProcess(PROCESS_QUERY_LIMITED_INFORMATION | 0x100000,false,id);
    if (process == IntPtr.Zero) return false;
    diagnostic.Step("creationIdentity");
    long expectedCreated;
    long created,exited,kernel,user;
    // The recorded creation time must be a plain decimal string, since NumberStyles.None allows no
    // sign or whitespace. The zero-timeout wait must return 258, and the same check repeats at the
    // end.
    if (!long.TryParse(candidate.created,NumberStyles.None,
        CultureInfo.InvariantCulture,out expectedCreated) ||
        !GetProcessTimes(process,out created,out exited,out kernel,out user) ||
        created != expectedCreated || WaitForSingleObject(process,0) != 258) {
      diagnostic.Reason = "creationMismatch"; return false; }
    diagnostic.Step("imagePath");
    StringBuilder image = new StringBuilder(32768);
    uint size = (uint)image.Capacity;
    if (!QueryFullProcessImageName(process,0,image,ref size)) return false;
    string actual = image.ToString(), full = Full(actual);
    if (!string.Equals(full,Full(candidate.image),
        StringComparison.OrdinalIgnoreCase)) {
      diagnostic.Reason = "imageMismatch"; return false; }
    diagnostic.Step("parentIdentity");
    Process current = Process.GetCurrentProcess();
    try {
    ControlledProcessBasic actualBasic,ownBasic;
    uint returned;
    // The candidate must share this process's non-zero parent, so it is a sibling started by the
    // same parent, not a child of it.
    if (NtQueryInformationProcess(process,0,out actualBasic,
          (uint)Marshal.SizeOf(typeof(ControlledProcessBasic)),out returned) != 0 ||
      NtQueryInformationProcess(current.Handle,0,out ownBasic,
          (uint)Marshal.SizeOf(typeof(ControlledProcessBasic)),out returned) != 0 ||
        actualBasic.ProcessId.ToInt64() != id ||
        actualBasic.ParentId != ownBasic.ParentId ||
        actualBasic.ParentId == IntPtr.Zero) {
      diagnostic.Reason = "parentMismatch"; return false; }
    // Direct execution inherits the same verified copy; an extra ancestor may
    // not own the service-host side effect even when image+cmdline match.
    diagnostic.Step("commandRole");
    string[] arguments = AuxiliaryArguments(process);
    if (arguments.Length != 2 || arguments[1] != candidate.role ||
        !string.Equals(Full(arguments[0]),full,StringComparison.OrdinalIgnoreCase)) {
      diagnostic.Reason = "roleMismatch"; return false; }
    diagnostic.Step("binaryHash");
    // This process's own image hash is computed once and cached for later calls.
    if (auxiliarySelfHash == null) auxiliarySelfHash = AuxiliaryImageHash(
      current.MainModule.FileName);
    } finally { current.Dispose(); }
    if (!string.Equals(auxiliarySelfHash,AuxiliaryImageHash(full),
        StringComparison.Ordinal)) {
      diagnostic.Reason = "imageMismatch"; return false; }
    diagnostic.Step("liveness");
    alive = WaitForSingleObject(process,0) == 258;
    return alive;
    } catch (Exception) { return false; }
    finally {
      if (process != IntPtr.Zero) CloseHandle(process);
      try { diagnostic.Finish(id,alive); }
      catch (Exception) {}
    }
  }
  /// <summary>
  /// The user must be an S-1-5-21 or S-1-12-1 SID with exactly four numeric subauthorities, with
  /// type 1, elevated 0, integrity at most 0x2000 and no enabled administrator group. For example,
  /// S-1-5-21-1-2-3-1001 passes and S-1-5-18 fails.
  /// </summary>
  internal static bool NonPrivilegedShellPrimaryToken(string user,int type,
      int elevated,uint integrity,bool enabledAdministrator = false) {
    return user != null && Regex.IsMatch(user,
      @"^(?:S-1-5-21|S-1-12-1)-[0-9]+-[0-9]+-[0-9]+-[0-9]+$") &&
      type == 1 && elevated == 0 && integrity <= 0x2000 &&
      !enabledAdministrator;
  }
  /// <summary>
  /// The first call only sizes the buffer, capped at 64 KiB. The callback must copy what it needs,
  /// because the buffer is freed as soon as it returns.
  /// </summary>
  static T ShellTokenValue<T>(IntPtr token,int informationClass,Func<IntPtr,uint,T> read) {
    uint needed; GetTokenInformation(token,informationClass,IntPtr.Zero,0,out needed);
    if (needed == 0 || needed > 65536) throw new IOException("TUN_SHELL_TOKEN_UNAVAILABLE");
    IntPtr value = Marshal.AllocHGlobal((int)needed);
    try { if (!GetTokenInformation(token,informationClass,value,needed,out needed))
        throw NativeError(); return read(value,needed); }
    finally { Marshal.FreeHGlobal(value); }
  }
  static bool ShellTokenHasEnabledAdministrator(IntPtr value,uint size) {
    int first = Marshal.OffsetOf(typeof(ShellTokenGroups),"First").ToInt32();
    int entry = Marshal.SizeOf(typeof(ShellTokenGroup));
    if (size < first) throw new IOException("TUN_SHELL_TOKEN_UNAVAILABLE");
    int count = Marshal.ReadInt32(value);
    // The group count must fit the returned size: a buffer holding first plus two entries allows
    // at most two groups.
    if (count < 0 || count > (((long)size) - first) / entry)
      throw new IOException("TUN_SHELL_TOKEN_UNAVAILABLE");
    for (int i = 0; i < count; i++) {
      ShellTokenGroup group = (ShellTokenGroup)Marshal.PtrToStructure(
        IntPtr.Add(value,first + i * entry) ,typeof(ShellTokenGroup));
      // Only an enabled group (attribute bit 0x4) whose SID equals S-1-5-32-544 counts.
      if ((group.Attributes & 0x4U) != 0 &&
          new SecurityIdentifier(group.Sid).Value == "S-1-5-32-544")
        return true;
    }
    return false;
  }
}
