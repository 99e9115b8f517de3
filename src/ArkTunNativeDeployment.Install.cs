/*
 * Installs, updates or reuses the TUN service's deployed code from a staged copy of the source
 * files, and manages the matching Windows service through the Service Control Manager. InstallCore
 * checks inputs, takes the deployment lock, recovers interrupted migrations, copies the source
 * into a fresh staging snapshot, and passes the install step as a delegate to a flat-relocation or
 * legacy-replacement helper. The snapshot install here asks IInstallOperations.Verify for a plan
 * and then either reuses the deployment, publishes only the changed files, or reinstalls
 * everything. Each publishing path ends with a second verification, a recorded seal and an
 * optional start. Results and failures share one schema-1 dictionary shape.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

public static partial class ArkTunNativeDeployment {
    /// <summary>
    /// Returns false instead of waiting when another deployment holds the lock or the installation
    /// under WorkDir is not idle. The service is started only after the manifest for CodeDir and
    /// the service registration pass their assertions. Those assertions throw rather than return
    /// false.
    /// </summary>
    public static bool TryStartIdleService() {
        RequireAdministrator();
        // A timeout of 0 makes the lock attempt immediate, and a null result means the lock is
        // held elsewhere. A using block accepts a null resource, and it keeps the lock until the
        // start has finished.
        using (IDisposable deploymentLock = AcquireDeploymentLock(0, false)) {
            if (deploymentLock == null) {
                return false;
            }
            if (!InstallationIdle(ArkTunNativePaths.WorkDir, new NativeInstallationIdleProbe())) {
                return false;
            }
            string expectedCodeDir = ArkTunNativePaths.CodeDir;
            ArkTunNativeSecurity.AssertTrustedManifest(expectedCodeDir, ArkTunNativePaths.WorkDir);
            AssertServiceRegistration(expectedCodeDir);
            StartVerifiedService();
            return true;
        }
    }

    /// <summary>
    /// The legacy check runs first, so if it throws, the current service is never asked to start.
    /// </summary>
    private static void StartVerifiedService() {
        RequireAdministrator();
        AssertLegacyCannotStart();
        StartRegisteredService(ServiceName);
    }

    /// <summary>
    /// Brings the named service to Running. It waits up to 20 seconds for a pending stop and
    /// another 20 seconds for the start. Each step runs under its own label through
    /// ArkTunDeploymentDetails.Run. Any exception is tagged with ArkTunFailureOperation =
    /// startService and then rethrown. Once the controller is opened, it is disposed in every case.
    /// </summary>
    private static void StartRegisteredService(string serviceName) {
        ServiceController service = ArkTunDeploymentDetails.Run("controllerOpen",
            delegate { return new ServiceController(serviceName); });
        try {
            // Refresh is needed because ServiceController caches Status. A service that is already
            // running is left alone, and Start is never called.
            bool alreadyRunning = ArkTunDeploymentDetails.Run("initialStatus", delegate {
                service.Refresh();
                return service.Status == ServiceControllerStatus.Running;
            });
            if (alreadyRunning) {
                return;
            }
            // This reads the status cached by the refresh above. A service that is still stopping
            // is first awaited until Stopped. WaitForStatus throws a timeout exception after 20
            // seconds, which reaches the catch below.
            if (service.Status == ServiceControllerStatus.StopPending) {
                ArkTunDeploymentDetails.Run("waitStopped", delegate {
                    service.WaitForStatus(
                        ServiceControllerStatus.Stopped,
                        TimeSpan.FromSeconds(20)
                    );
                });
            }
            // The status is read again after the wait. If the service is already StartPending by
            // then, Start is skipped and only the wait for Running below applies.
            bool notStarting = ArkTunDeploymentDetails.Run("statusRefresh", delegate {
                service.Refresh();
                return service.Status != ServiceControllerStatus.StartPending;
            });
            if (notStarting) {
                ArkTunDeploymentDetails.Run("startCall", delegate {
                    service.Start();
                });
            }
            ArkTunDeploymentDetails.Run("waitRunning", delegate {
                service.WaitForStatus(
                    ServiceControllerStatus.Running,
                    TimeSpan.FromSeconds(20)
                );
            });
        } catch (Exception exception) {
            // The tag lets callers tell a service-start failure apart from other failures. The
            // bare throw keeps the original exception and its stack trace.
            exception.Data["ArkTunFailureOperation"] = "startService";
            throw;
        } finally {
            // This runs on success, on the early return for a running service, and on failure.
            ArkTunDeploymentDetails.Run("controllerCleanup", delegate {
                service.Dispose();
            });
        }
    }

    private static void RemoveService() {
        RemoveService(ServiceName);
    }

    /// <summary>
    /// Deletes the named service and then waits until the SCM no longer reports it as installed. A
    /// missing service counts as already removed. A service already marked for deletion is not an
    /// error, because the polling loop below settles the outcome.
    /// </summary>
    private static void RemoveService(string serviceName) {
        IntPtr manager = OpenSCManager(null, null, SC_MANAGER_CONNECT);
        if (manager == IntPtr.Zero) throw NativeError();
        try {
            IntPtr handle = OpenService(manager, serviceName, DELETE);
            if (handle == IntPtr.Zero) {
                int error = Marshal.GetLastWin32Error();
                // 1060 is the Win32 code for a service that does not exist. In that case there is
                // nothing to delete, and the polling wait is skipped as well.
                if (error == 1060) {
                    return;
                }
                throw new Win32Exception(error);
            }
            try {
                // DeleteService only marks the service for deletion. The SCM removes it after all
                // handles to it are closed, which is why both handles are closed before the
                // polling starts.
                if (!DeleteService(handle)) {
                    int error = Marshal.GetLastWin32Error();
                    if (error != ERROR_SERVICE_MARKED_FOR_DELETE) {
                        throw new Win32Exception(error);
                    }
                }
            } finally {
                CloseServiceHandle(handle);
            }
        } finally {
            CloseServiceHandle(manager);
        }
        // Polls every 100 ms for up to 10 seconds. If other handles to the service stay open, it
        // stays registered and the loop ends in TUN_SERVICE_REMOVAL_TIMEOUT.
        DateTime deadline = DateTime.UtcNow.AddSeconds(10);
        while (ServiceInstalled(serviceName)) {
            if (DateTime.UtcNow >= deadline) {
                throw new System.TimeoutException("TUN_SERVICE_REMOVAL_TIMEOUT");
            }
            Thread.Sleep(100);
        }
    }

    /// <summary>
    /// Recreates the registration from scratch. The old entry is removed and awaited first, so
    /// CreateService does not meet an existing name. The image path points at ServiceExe in codeDir
    /// and is quoted so that spaces do not split it. The service runs as LocalSystem with no
    /// dependencies.
    /// </summary>
    private static void RegisterService(string codeDir) {
        RemoveService();
        // 0x0002 is the SCM access right for creating services, which CreateService needs. The
        // connect-only access used by RemoveService would not be enough.
        IntPtr manager=OpenSCManager(null,null,0x0002);
        if(manager==IntPtr.Zero) throw NativeError();
        try {
            // The service is set to start automatically when no legacy migration record is read
            // for codeDir. While such a record exists, it is set to demand start.
            uint serviceStart = ArkTunNativeSecurity.ReadLegacyMigration(codeDir) == null ? SERVICE_AUTO_START : SERVICE_DEMAND_START;
            const uint serviceWin32OwnProcess = 0x00000010;
            const uint serviceError = 1;
            IntPtr handle=CreateService(manager,ServiceName,"安心加速器 TUN 服务",SERVICE_QUERY_CONFIG,
                serviceWin32OwnProcess,serviceStart,serviceError,"\"" + Path.Combine(codeDir, ServiceExe) + "\"",
                null,IntPtr.Zero,null,"LocalSystem",null);
            // The handle is only needed to confirm the creation, so it is closed at once. It was
            // requested with query-config access only.
            if(handle==IntPtr.Zero) throw NativeError();
            CloseServiceHandle(handle);
        } finally {
            CloseServiceHandle(manager);
        }
    }

    /// <summary>
    /// This lookup is used for every result field. A null dictionary, a missing key and a key
    /// stored with a null value all return null, so callers cannot tell these cases apart.
    /// </summary>
    private static object ResultValue(
        Dictionary<string, object> result,
        string key
    ) {
        object value;
        return result == null || !result.TryGetValue(key, out value)
            ? null
            : value;
    }

    /// <summary>
    /// Strict acceptance test for a verification result, in which every condition must hold. Schema
    /// and both protocol fields must be boxed ints: schema 1, and both protocols equal to protocol.
    /// trusted and deploymentTrusted must be boxed true, and action must be reuse. changedFiles and
    /// mismatchReasons must be empty string arrays, and no failure field may be set. A value of
    /// another type, such as a long 1 or a List of strings, fails.
    /// </summary>
    private static bool VerifiedForReuse(
        Dictionary<string, object> result,
        int protocol
    ) {
        string[] changedFiles = ResultValue(result, "changedFiles") as string[];
        string[] mismatches = ResultValue(result, "mismatchReasons")
            as string[];
        // Each 'is int' test comes before its cast, and && short-circuits. So a missing or
        // differently typed value yields false instead of an InvalidCastException.
        return ResultValue(result, "schema") is int &&
            (int)ResultValue(result, "schema") == 1 &&
            ResultValue(result, "expectedProtocol") is int &&
            (int)ResultValue(result, "expectedProtocol") == protocol &&
            ResultValue(result, "actualProtocol") is int &&
            (int)ResultValue(result, "actualProtocol") == protocol &&
            Equals(ResultValue(result, "trusted"), true) &&
            Equals(ResultValue(result, "deploymentTrusted"), true) &&
            Equals(ResultValue(result, "action"), "reuse") &&
            changedFiles != null && changedFiles.Length == 0 &&
            mismatches != null && mismatches.Length == 0 &&
            ResultValue(result, "failureCode") == null &&
            ResultValue(result, "failureStage") == null &&
            ResultValue(result, "failureTarget") == null;
    }

    /// <summary>
    /// Builds a failure with the same keys as a verification result, so callers read both shapes
    /// the same way. It can never pass VerifiedForReuse, because trusted is false and action is
    /// fail.
    /// </summary>
    private static Dictionary<string, object> PostVerificationFailure(
        string codeDir,
        int protocol,
        string code
    ) {
        Dictionary<string, object> zeroDurations =
            new Dictionary<string, object>();
        // The seven stage timings are all set to 0L, matching the long durations reported
        // elsewhere.
        foreach (string field in new string[] {
            "codeTree", "codeAcl", "manifest", "fileHashes", "runtimeTree",
            "runtimeAcl", "scm"
        }) {
            zeroDurations[field] = 0L;
        }
        return new Dictionary<string, object> {
            { "schema", 1 },
            { "trusted", false },
            { "action", "fail" },
            { "deploymentTrusted", false },
            { "changedFiles", new string[0] },
            { "mismatchReasons", new string[0] },
            { "actualProtocol", null },
            { "expectedProtocol", protocol },
            { "failureCode", code },
            { "failureStage", "postVerification" },
            { "failureTarget", codeDir },
            { "stageDurationsMs", zeroDurations }
        };
    }

    /// <summary>
    /// Runs the second verification after publishing. If Verify throws, a PostVerificationException
    /// is raised carrying a TUN_DEPLOYMENT_POSTVERIFY_ERROR result and the time elapsed up to the
    /// throw. A result that fails VerifiedForReuse is also thrown. Only a passing result is
    /// returned, with its duration in durationMs.
    /// </summary>
    private static Dictionary<string, object> VerifyPublishedDeployment(
        string action,
        string codeDir,
        string workDir,
        string userSid,
        int protocol,
        Dictionary<string, string> expected,
        IInstallOperations operations,
        out long durationMs
    ) {
        Stopwatch verificationTimer = Stopwatch.StartNew();
        Dictionary<string, object> verification;
        try {
            verification = operations.Verify(
                codeDir,
                workDir,
                userSid,
                protocol,
                expected
            );
        } catch (Exception) {
            throw new PostVerificationException(
                action,
                PostVerificationFailure(
                    codeDir,
                    protocol,
                    "TUN_DEPLOYMENT_POSTVERIFY_ERROR"
                ),
                verificationTimer.ElapsedMilliseconds
            );
        }
        durationMs = verificationTimer.ElapsedMilliseconds;
        if (!VerifiedForReuse(verification, protocol)) {
            object trustedValue = ResultValue(verification, "trusted");
            object failureCodeValue = ResultValue(verification, "failureCode");
            // A rejected result is passed on unchanged only when trusted is boolean false and
            // failureCode is a non-empty string. Anything else, for example trusted true with
            // changed files left, or no failureCode, is replaced by a
            // TUN_DEPLOYMENT_POSTVERIFY_PROTOCOL failure. Either way, the exception carries a
            // named failure code.
            if (!(trustedValue is bool) || (bool)trustedValue ||
                !(failureCodeValue is string) ||
                string.IsNullOrEmpty((string)failureCodeValue)) {
                verification = PostVerificationFailure(
                    codeDir,
                    protocol,
                    "TUN_DEPLOYMENT_POSTVERIFY_PROTOCOL"
                );
            }
            throw new PostVerificationException(
                action,
                verification,
                durationMs
            );
        }
        return verification;
    }

    /// <summary>
    /// Persists the accepted verification through operations.RecordVerified. Any exception there is
    /// replaced by a PostVerificationException whose result names the manifest stage and
    /// trusted-files.json under codeDir as the target.
    /// </summary>
    private static void RecordVerifiedDeployment(
        string action,
        string codeDir,
        string workDir,
        string userSid,
        int protocol,
        Dictionary<string, string> expected,
        Dictionary<string, object> verification,
        IInstallOperations operations,
        long durationMs
    ) {
        try {
            operations.RecordVerified(
                codeDir,
                workDir,
                userSid,
                protocol,
                expected,
                verification
            );
        } catch (Exception) {
            Dictionary<string, object> failure = PostVerificationFailure(
                codeDir,
                protocol,
                "TUN_DEPLOYMENT_VERIFICATION_RECORD_FAILED"
            );
            failure["failureStage"] = "manifest";
            failure["failureTarget"] = Path.Combine(
                codeDir,
                "trusted-files.json"
            );
            throw new PostVerificationException(
                action,
                failure,
                durationMs
            );
        }
    }

    /// <summary>
    /// Success shape returned by every completed path. On reuse, postverified is true and the
    /// verification is the pre-install check that passed VerifiedForReuse.
    /// </summary>
    private static Dictionary<string, object> InstallationResult(
        string action,
        Dictionary<string, object> verification,
        long durationMs
    ) {
        return new Dictionary<string, object> {
            { "schema", 1 },
            { "deploymentAction", action },
            { "postverified", true },
            { "postVerificationDurationMs", durationMs },
            { "verification", verification }
        };
    }

    /// <summary>
    /// Writes one stdout line: the ARK_TUN_DEPLOYMENT_PLAN| prefix followed by JSON with action and
    /// changedFiles. The callers here print it before stopping the service or publishing anything.
    /// </summary>
    private static void ReportPlan(string action, string[] changed) {
        Dictionary<string, object> plan = new Dictionary<string, object> {
            { "action", action },
            { "changedFiles", changed }
        };
        Console.WriteLine(
            "ARK_TUN_DEPLOYMENT_PLAN|" +
            new JavaScriptSerializer().Serialize(plan)
        );
    }

    /// <summary>
    /// Seals a publication by writing the manifest last. Every expected file already in codeDir
    /// must match its hash, and an unlisted wintun.dll and any legacy core library must be gone.
    /// Only then is trusted-files.json written to the snapshot and published. A throw from any
    /// check leaves the manifest already in codeDir untouched.
    /// </summary>
    private static void PublishManifest(
        string snapshot, string codeDir, string workDir, string userSid,
        int protocol, Dictionary<string,string> expected,
        IInstallOperations operations
    ) {
        // Each hash check runs inside a Target scope named after the file's key.
        foreach(KeyValuePair<string,string> entry in expected) using(ArkTunDeploymentDetails.Target(entry.Key)) ArkTunDeploymentDetails.Run("publishedHashes", delegate{
            AssertHash(Path.Combine(codeDir,entry.Key),entry.Value);
        });
        // wintun.dll is optional, and a copy may remain in codeDir only when expected lists it.
        if(!expected.ContainsKey("wintun.dll") && File.Exists(Path.Combine(codeDir,"wintun.dll"))) throw new IOException("TUN_UPDATE_OPTIONAL_LIBRARY_REMAINS");
        if(File.Exists(Path.Combine(codeDir,LegacyCoreLibrary))) throw new IOException("TUN_UPDATE_LEGACY_LIBRARY_REMAINS");
        using(ArkTunDeploymentDetails.Target("trusted-files.json")) {
            ArkTunDeploymentDetails.Run("manifestWrite", delegate {
                // The manifest records the user SID, runtime path, protocol and the expected
                // name-to-hash map. UTF8Encoding(false) keeps a byte-order mark out of the JSON
                // file.
                Dictionary<string,object> manifest=new Dictionary<string,object>();
                manifest["schema"]=1;
                manifest["userSid"]=userSid;
                manifest["runtimePath"]=workDir;
                manifest["protocol"]=protocol;
                manifest["files"]=expected;
                File.WriteAllText(Path.Combine(snapshot,"trusted-files.json"),
                    new JavaScriptSerializer().Serialize(manifest),new UTF8Encoding(false));
            });
            string manifestDestination=Path.Combine(codeDir,"trusted-files.json");
            // The manifest is staged in the snapshot and then reaches codeDir through the same
            // PublishFile operation as the code files.
            operations.PublishFile(Path.Combine(snapshot,"trusted-files.json"),manifestDestination);
        }
    }

    /// <summary>
    /// Writes the timings whether the measured install returns or throws. The beforeReinstall hook
    /// is not passed here, so it stays null.
    /// </summary>
    internal static Dictionary<string, object> InstallVerifiedSnapshot(
        string snapshot, string workDir, string codeDir, string userSid,
        int protocol, Dictionary<string,string> expected,
        IInstallOperations operations, bool startService = true,
        Action prePublishGuard = null
    ) {
        DeploymentTimings timings=new DeploymentTimings();
        try {
            return InstallVerifiedSnapshotMeasured(snapshot, workDir, codeDir, userSid,
                protocol, expected, operations, timings, startService, prePublishGuard);
        } finally { timings.Write(); }
    }

    /// <summary>
    /// Chooses the action from the pre-install verification of codeDir and carries it out. reuse
    /// seals the deployment and optionally starts it without touching files. update stops the
    /// service, publishes only changedFiles and reseals. install requires an untrusted deployment,
    /// sets ACLs, republishes every allowed name, registers the service and reseals. Each step is
    /// timed under its own stage name.
    /// </summary>
    private static Dictionary<string, object> InstallVerifiedSnapshotMeasured(
        string snapshot, string workDir, string codeDir, string userSid,
        int protocol, Dictionary<string,string> expected,
        IInstallOperations operations, DeploymentTimings timings,
        bool startService, Action prePublishGuard = null,
        Action<Dictionary<string, object>> beforeReinstall = null
    ) {
        Stopwatch verificationTimer = Stopwatch.StartNew();
        Dictionary<string,object> result = timings.Run("existingVerification", delegate {
            return operations.Verify(codeDir, workDir, userSid, protocol, expected);
        });
        // The reuse path reports this first check's duration. The publishing paths overwrite it
        // with the post-verification time.
        long verificationDurationMs = verificationTimer.ElapsedMilliseconds;
        string action = ResultValue(result, "action") as string;
        object trustedValue = ResultValue(result, "trusted");
        object deploymentTrustedValue = ResultValue(result, "deploymentTrusted");
        string[] changed = ResultValue(result, "changedFiles") as string[];
        string[] mismatches = ResultValue(result, "mismatchReasons") as string[];
        // Malformed results are rejected before any action. Schema must be int 1, expectedProtocol
        // must equal protocol, both trust flags must be booleans, and both lists must be string
        // arrays. action is not checked here: an unknown value falls through to the install check
        // at the end and fails there.
        if (!(ResultValue(result, "schema") is int) ||
            (int)ResultValue(result, "schema") != 1 ||
            !(ResultValue(result, "expectedProtocol") is int) ||
            (int)ResultValue(result, "expectedProtocol") != protocol ||
            !(trustedValue is bool) || !(deploymentTrustedValue is bool) ||
            changed == null || mismatches == null) {
            throw new IOException("TUN_INSTALL_VERIFICATION_PROTOCOL");
        }
        bool trusted = (bool)trustedValue;
        bool deploymentTrusted = (bool)deploymentTrustedValue;
        // A fail result is thrown with its failureCode as the message. Convert.ToString turns a
        // missing code into an empty message.
        if(action=="fail") throw new IOException(System.Convert.ToString(ResultValue(result, "failureCode")));
        if(action=="reuse") {
            // reuse also has to pass the full reuse test, which additionally requires a matching
            // actualProtocol, empty lists and no failure fields.
            if(!VerifiedForReuse(result, protocol)) throw new IOException("TUN_INSTALL_VERIFICATION_PROTOCOL");
            ReportPlan(action, changed);
            timings.Run("verificationSeal", delegate {
                RecordVerifiedDeployment(action, codeDir, workDir, userSid,
                    protocol, expected, result, operations,
                    verificationDurationMs);
            });
            if(startService) timings.Run("serviceStart", delegate { operations.Start(); });
            return InstallationResult(action, result, verificationDurationMs);
        }
        if(action=="update") {
            // An update requires trusted false and deploymentTrusted true. It is refused when the
            // recorded user SID or runtime path is among the mismatches.
            if(trusted || !deploymentTrusted || Array.IndexOf(mismatches,"userSid")>=0 || Array.IndexOf(mismatches,"runtimePath")>=0)
                throw new IOException("TUN_UPDATE_REQUIRES_TRUSTED_DEPLOYMENT");
            timings.Run("updateValidation", delegate {
                // Each changed name must be unique under ordinal comparison. It must also be
                // either an allowed name that is listed in expected or is wintun.dll, or the
                // legacy core library when expected lists the current core library but not the
                // legacy one. Example: [wintun.dll], absent from expected, passes and is later
                // deleted. The same name listed twice fails with TUN_UPDATE_INVALID_CHANGED_FILE.
                HashSet<string> seen=new HashSet<string>(StringComparer.Ordinal);
                foreach(string item in changed) {
                    bool legacyCorePublication = item==LegacyCoreLibrary &&
                        expected.ContainsKey(CoreLibrary) &&
                        !expected.ContainsKey(item);
                    if(!seen.Add(item) || (!legacyCorePublication && (!AllowedName(item) ||
                        (!expected.ContainsKey(item) && item!="wintun.dll"))))
                        throw new IOException("TUN_UPDATE_INVALID_CHANGED_FILE");
                    // The snapshot copies of files that will be published are hash-checked here,
                    // before the service is stopped.
                    if(expected.ContainsKey(item))AssertHash(Path.Combine(snapshot,item),expected[item]);
                }
            });
            ReportPlan(action, changed);
            // The order is: stop the service, run the caller's guard, mark the deployment pending,
            // then publish. If the guard throws, no file has been touched, but the service is left
            // stopped.
            timings.Run("serviceStop", delegate { operations.Stop(); });
            if (prePublishGuard != null) {
                timings.Run("prePublishRecheck", prePublishGuard);
            }
            timings.Run("deploymentPending", delegate {
                operations.BeginDeployment(codeDir);
            });
            timings.Run("publishFiles", delegate {
                // Names listed in expected are copied from the snapshot. The rest, wintun.dll or
                // the legacy core library, are deleted from codeDir.
                foreach(string name in changed) {
                    string destination=Path.Combine(codeDir,name);
                    if(expected.ContainsKey(name)) operations.PublishFile(Path.Combine(snapshot,name),destination);
                    else operations.DeleteFile(codeDir,destination);
                }
            });
            timings.Run("manifest", delegate {
                PublishManifest(snapshot,codeDir,workDir,userSid,protocol,expected,operations);
            });
            timings.Run("transientCleanup", delegate {
                foreach(string item in Transient) operations.DeleteTransient(workDir,Path.Combine(workDir,item));
            });
            // verificationDurationMs is reassigned through the out argument, so the seal and the
            // result report the post-verification time.
            Dictionary<string,object> postverified=timings.Run("postVerification", delegate {
                return VerifyPublishedDeployment(action,codeDir,workDir,userSid,
                    protocol,expected,operations,out verificationDurationMs);
            });
            timings.Run("verificationSeal", delegate {
                RecordVerifiedDeployment(action,codeDir,workDir,userSid,protocol,
                    expected,postverified,operations,verificationDurationMs);
            });
            if(startService) timings.Run("serviceStart", delegate { operations.Start(); });
            return InstallationResult(action,postverified,verificationDurationMs);
        }
        // Any action other than install, or install on a deployment reported as trusted, is a
        // protocol error.
        if(action!="install" || trusted) throw new IOException("TUN_INSTALL_VERIFICATION_PROTOCOL");
        // This runs before the stop, so if it throws, the current service has not been stopped.
        AssertNoUnexpectedCode(codeDir);
        // Optional hook that receives the pre-install verification result.
        if (beforeReinstall != null) {
            beforeReinstall(result);
        }
        ReportPlan(action,changed);
        timings.Run("serviceStop", delegate { operations.Stop(); });
        if (prePublishGuard != null) {
            timings.Run("prePublishRecheck", prePublishGuard);
        }
        timings.Run("deploymentPending", delegate {
            operations.BeginDeployment(codeDir);
        });
        // ACLs on the code root and on workDir are set before any file is published.
        timings.Run("codeAcl", delegate{operations.CodeRootAcl(codeDir);});
        timings.Run("runtimeAcl", delegate{operations.RuntimeAcl(workDir,userSid);});
        timings.Run("publishFiles", delegate {
            // Walks every allowed name rather than changedFiles, so a reinstall also deletes
            // allowed files that expected no longer lists. A leftover legacy core library is
            // deleted as well.
            foreach(string name in Allowed) {
                string destination=Path.Combine(codeDir,name);
                if(expected.ContainsKey(name)) operations.PublishFile(Path.Combine(snapshot,name),destination);
                else operations.DeleteFile(codeDir,destination);
            }
            string retiredCoreLibrary=Path.Combine(codeDir,LegacyCoreLibrary);
            if(File.Exists(retiredCoreLibrary)) operations.DeleteFile(codeDir,retiredCoreLibrary);
        });
        timings.Run("manifest", delegate {
            PublishManifest(snapshot,codeDir,workDir,userSid,protocol,expected,operations);
        });
        timings.Run("stateAcl", delegate{operations.StateAcl(Path.Combine(codeDir,"state"),userSid);});
        timings.Run("transientCleanup", delegate {
            foreach(string item in Transient) operations.DeleteTransient(workDir,Path.Combine(workDir,item));
        });
        // Only this install path registers the service; update and reuse keep the existing
        // registration. Registration comes after publishing and before post-verification.
        timings.Run("scmRegister", delegate{operations.Register(codeDir);});
        Dictionary<string,object> installed=timings.Run("postVerification", delegate {
            return VerifyPublishedDeployment(action,codeDir,workDir,userSid,
                protocol,expected,operations,out verificationDurationMs);
        });
        timings.Run("verificationSeal", delegate {
            RecordVerifiedDeployment(action,codeDir,workDir,userSid,protocol,expected,
                installed,operations,verificationDurationMs);
        });
        if(startService) timings.Run("serviceStart", delegate { operations.Start(); });
        return InstallationResult(action,installed,verificationDurationMs);
    }

    /// <summary>
    /// Blocking variant: it waits up to 15 seconds for the deployment lock and reports a busy lock
    /// or lock errors as failures.
    /// </summary>
    public static Dictionary<string, object> Install(
        string sourceDir,
        string workDir,
        string codeDir,
        string userSid,
        int protocol,
        Dictionary<string, string> expected
    ) {
        return InstallCore(
            sourceDir,
            workDir,
            codeDir,
            userSid,
            protocol,
            expected,
            false
        );
    }

    /// <summary>
    /// Idle-only variant: it tries the lock once without waiting. A busy lock, a lock error or a
    /// failed preflight ends in InstallPreparationDeferredException carrying the idle diagnostic
    /// details.
    /// </summary>
    public static Dictionary<string, object> PrepareInstall(
        string sourceDir,
        string workDir,
        string codeDir,
        string userSid,
        int protocol,
        Dictionary<string, string> expected
    ) {
        return InstallCore(
            sourceDir,
            workDir,
            codeDir,
            userSid,
            protocol,
            expected,
            true
        );
    }

    /// <summary>
    /// Runs a full deployment: input checks, lock, migration recovery, an optional idle preflight,
    /// snapshot staging, detection of flat or legacy services, the install itself, and cleanup. The
    /// finally block then deletes the snapshot, releases the lock, and writes the timings and
    /// diagnostic, in that order, whatever the outcome.
    /// </summary>
    private static Dictionary<string, object> InstallCore(
        string sourceDir,
        string workDir,
        string codeDir,
        string userSid,
        int protocol,
        Dictionary<string, string> expected,
        bool idleOnly
    ) {
        DeploymentTimings timings=new DeploymentTimings();
        string snapshot = null;
        IDisposable deploymentLock = null;
        InstallationIdleDiagnostic idleDiagnostic = null;
        try {
            timings.Run("inputValidation", delegate {
                RequireAdministrator();
                FixedPaths(workDir,codeDir);
                ValidateSid(userSid);
                ValidateExpected(expected,protocol);
                sourceDir=Full(sourceDir);
                workDir=Full(workDir);
                codeDir=Full(codeDir);
                // sourceDir and codeDir must not overlap in either direction. The appended
                // separator keeps C:\X\Code2 from counting as inside C:\X\Code, while
                // C:\X\Code\src is rejected with TUN_UNTRUSTED_DEPLOYMENT_PATH.
                if(string.Equals(sourceDir,codeDir,StringComparison.OrdinalIgnoreCase) ||
                    sourceDir.StartsWith(codeDir + "\\",StringComparison.OrdinalIgnoreCase) ||
                    codeDir.StartsWith(sourceDir + "\\",StringComparison.OrdinalIgnoreCase)) throw new IOException("TUN_UNTRUSTED_DEPLOYMENT_PATH");
            });
            // The diagnostic stays null for a blocking install and is passed on as null.
            if (idleOnly) {
                idleDiagnostic = new InstallationIdleDiagnostic();
            }
            try {
                // The timeout is 0 for idle-only and 15000 ms otherwise. A null lock becomes a
                // deferral with reason deploymentLock in idle-only mode, and TUN_DEPLOYMENT_BUSY
                // otherwise.
                deploymentLock = timings.Run("deploymentLock", delegate {
                    IDisposable acquiredLock = AcquireDeploymentLock(
                        idleOnly ? 0 : 15000,
                        true
                    );
                    if (acquiredLock == null) {
                        if (idleOnly) {
                            idleDiagnostic.Block(
                                InstallationIdleReason.deploymentLock,
                                "deploymentLock",
                                null
                            );
                            throw new InstallPreparationDeferredException(
                                idleDiagnostic.Details()
                            );
                        }
                        throw new IOException("TUN_DEPLOYMENT_BUSY");
                    }
                    return acquiredLock;
                });
            } catch (InstallPreparationDeferredException) {
                throw;
            } catch (Exception) {
                if (!idleOnly) {
                    throw;
                }
                idleDiagnostic.Block(
                    InstallationIdleReason.probeFailed,
                    "deploymentLock",
                    null
                );
                throw new InstallPreparationDeferredException(
                    idleDiagnostic.Details()
                );
            }
            // An interrupted flat migration is recovered first and must be fully retired. If it is
            // still pending afterwards, the install stops with
            // TUN_FLAT_MIGRATION_RETIREMENT_DEFERRED. Otherwise any interrupted legacy migration
            // is recovered.
            if (HasPendingFlatMigration(codeDir)) {
                RecoverInterruptedFlatMigration(
                    workDir,
                    codeDir,
                    userSid,
                    protocol
                );
                if (HasPendingFlatMigration(codeDir)) {
                    throw new IOException(
                        "TUN_FLAT_MIGRATION_RETIREMENT_DEFERRED"
                    );
                }
            } else {
                RecoverInterruptedLegacyMigration(
                    workDir,
                    codeDir,
                    userSid,
                    protocol
                );
            }
            // Idle-only preflight, run while the deployment lock is held: orphaned commands for
            // workDir are cleared, then InstallationPreflight decides. A false result becomes a
            // deferral with the collected details.
            if (idleOnly) {
                idleDiagnostic.Preflight = new InstallationPreflightDiagnostic();
                timings.Run("installationPreflight", delegate {
                    idleDiagnostic.OrphanedCommand =
                        new OrphanedCommandDiagnostic();
                    ClearOrphanedCommandUnderDeploymentLock(
                        workDir,
                        new NativeInstallationIdleProbe(
                            "orphanedCommand",
                            false
                        ),
                        idleDiagnostic.OrphanedCommand
                    );
                    if (!InstallationPreflight(
                        workDir,
                        new NativeInstallationIdleProbe(
                            "installationPreflight",
                            false
                        ),
                        new NativeInstallationShellInspector(),
                        idleDiagnostic.Preflight
                    )) {
                        throw new InstallPreparationDeferredException(
                            idleDiagnostic.Details()
                        );
                    }
                });
            }
            // Source contents are validated against expected, and codeDir and workDir are checked
            // for reparse points before anything is staged.
            timings.Run("sourceValidation", delegate {
                ValidateSource(sourceDir,expected);
                ArkTunNativeSecurity.AssertNoReparse(codeDir);
                ArkTunNativeSecurity.AssertNoReparse(workDir);
            });
            timings.Run("snapshotRoot", delegate {
                // Snapshots live beside codeDir in a -Staging directory that receives the code
                // root ACL. Each run uses a new 32-character GUID folder, so leftover snapshots
                // from earlier runs do not collide with it.
                string stagingRoot=codeDir + "-Staging";
                ArkTunNativeSecurity.AssertNoReparse(stagingRoot);
                ArkTunNativeSecurity.SetCodeRootAcl(stagingRoot);
                snapshot=Path.Combine(stagingRoot,Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(snapshot);
            });
            PrepareSnapshot(sourceDir,snapshot,expected,timings);
            uint speedStart;
            // When ReadSpeedRegistration reports Flat, the install runs through a
            // NativeFlatServiceRelocation built with the same paths, timings and diagnostic.
            bool flatSpeedInstalled =
                ReadSpeedRegistration(out speedStart) ==
                SpeedRegistration.Flat;
            NativeFlatServiceRelocation flatRelocation =
                flatSpeedInstalled
                    ? new NativeFlatServiceRelocation(
                        workDir,
                        codeDir,
                        userSid,
                        protocol,
                        !idleOnly,
                        timings,
                        idleDiagnostic
                    )
                    : null;
            // The speed migration applies only when the owned-speed option is on and the current
            // service is already installed. Its negation is passed to the shared legacy service
            // lookup.
            bool speedMigrationEnabled =
                ArkTunNativePaths.OwnedSpeedMigrationEnabled &&
                ServiceInstalled(ServiceName);
            bool speedServiceInstalled =
                OwnedLegacyServiceInstalled(
                    LegacySharedServiceName,
                    codeDir,
                    !speedMigrationEnabled
                );
            bool ralnebexServiceInstalled =
                OwnedLegacyServiceInstalled(
                    LegacyServiceName,
                    codeDir,
                    false
                );
            // At most one owned legacy service may be present. Both at once, or a legacy service
            // together with a flat relocation, stops the install with TUN_LEGACY_SERVICE_BUSY.
            if (speedServiceInstalled && ralnebexServiceInstalled) {
                throw new IOException("TUN_LEGACY_SERVICE_BUSY");
            }
            NativeLegacyServiceReplacement legacyServiceReplacement = null;
            // Each replacement is built with that legacy service's own name, executable and code
            // directory.
            if (speedServiceInstalled) {
                legacyServiceReplacement =
                    new NativeLegacyServiceReplacement(
                        workDir,
                        codeDir,
                        userSid,
                        protocol,
                        timings,
                        idleDiagnostic,
                        LegacySharedServiceName,
                        LegacySharedServiceExe,
                        ResolveOwnedLegacySharedCodeDir()
                    );
            } else if (ralnebexServiceInstalled) {
                legacyServiceReplacement =
                    new NativeLegacyServiceReplacement(
                        workDir,
                        codeDir,
                        userSid,
                        protocol,
                        timings,
                        idleDiagnostic,
                        LegacyServiceName,
                        LegacyServiceExe,
                        ArkTunNativePaths.LegacyCodeDir
                    );
            }
            if (flatRelocation != null && legacyServiceReplacement != null) {
                throw new IOException("TUN_LEGACY_SERVICE_BUSY");
            }
            // The install step is handed to the chosen helper as a delegate.
            // legacyServiceReplacement may be null here when no legacy service was found.
            Func<Dictionary<string, object>> install = delegate {
                return InstallPreparedSnapshot(
                    snapshot,
                    workDir,
                    codeDir,
                    userSid,
                    protocol,
                    expected,
                    idleOnly,
                    timings,
                    idleDiagnostic,
                    flatRelocation
                );
            };
            Dictionary<string, object> result = flatRelocation == null
                ? InstallReplacingLegacy(legacyServiceReplacement, install)
                : InstallRelocatingFlat(flatRelocation, install);
            // These follow-up steps run only after the install has returned a result.
            if (speedMigrationEnabled) {
                TryRetireCoexistingOwnedSpeed(result, protocol);
            }
            TryCleanupRetiredLegacyArtifacts();
            return result;
        } finally {
            try {
                // A failed snapshot deletion is reported on stderr as
                // TUN_DEPLOYMENT_SNAPSHOT_CLEANUP_DEFERRED and does not replace the install's
                // outcome. The reparse check runs before the recursive delete.
                if(snapshot!=null) timings.Run("snapshotCleanup", delegate {
                    ArkTunNativeSecurity.AssertNoReparse(snapshot);
                    if(Directory.Exists(snapshot)) Directory.Delete(snapshot,true);
                }); }
            catch(Exception) { Console.Error.WriteLine("TUN_DEPLOYMENT_SNAPSHOT_CLEANUP_DEFERRED"); }
            finally {
                // The nested finally blocks release the lock and write the timings and idle
                // diagnostic even if snapshot cleanup or Dispose throws.
                try { if(deploymentLock!=null) deploymentLock.Dispose();
                } finally {
                    timings.Write();
                    if (idleDiagnostic != null) {
                        idleDiagnostic.Write();
                    }
                }
            }
        }
    }
}
