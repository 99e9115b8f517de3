/*
 * Runs a one-argument command-line helper whose argument picks an operation: LocalSystem host
 * mode, uninstall maintenance, conflict probing, deployment verification, install, service start,
 * adapter queries or process checks. Every operation except host mode and install-tree cleanup
 * first reads a JSON Request through ArkTunNativeInput. A switch then dispatches to the
 * deployment, security and uninstall classes and writes tagged lines to stdout. The whole entry
 * point and the dispatch are each timed by ArkTunNativeProgress. Failures are flattened into one
 * bounded line of exception types and HRESULTs and reported with exit code 1; the conflict probe
 * encodes its failures in its own result format.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Security.Principal;
using System.Web.Script.Serialization;

public static class ArkTunNativeEntryPoint
{
	/// <summary>
	/// Shared by request reading and all JSON output. MaxJsonLength limits any JSON it serializes
	/// to 131072 characters, and also limits JSON that ArkTunNativeInput parses with it.
	/// </summary>
	private static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = 128 * 1024 };
	/// <summary>
	/// One flat shape for every operation; each case reads only the fields it needs. Property names
	/// match the JSON keys, so they stay lowercase. Absent ints and bools keep their defaults, so a
	/// request without protocol carries 0 and fails every protocol comparison below.
	/// </summary>
	public sealed class Request
	{
		public string appDir { get; set; }
		public string exeName { get; set; }
		public string displayVersion { get; set; }
		public string installDate { get; set; }
		public int selfPid { get; set; }
		public string[] webViewDirs { get; set; }
		public string sourceDir { get; set; }
		public string userSid { get; set; }
		public string path { get; set; }
		public int protocol { get; set; }
		public int processId { get; set; }
		public string verificationMode { get; set; }
		public bool recordVerified { get; set; }
		public bool autoFullVerification { get; set; }
		public bool legacyService { get; set; }
		public bool flatService { get; set; }
		public bool sharedSpeedService { get; set; }
		public bool legacyWorkspace { get; set; }
		public string[] ids { get; set; }
		public Dictionary<string, string> expected { get; set; }
		public ArkTunNativeDeployment.OwnedReadOnlyAuxiliary[] ownedReadOnlyAuxiliaries { get; set; }
	}
	/// <summary>
	/// Whether a frame is demanded is decided in Run: only --verify, --verify-legacy and --install
	/// pass true.
	/// </summary>
	private static Request ReadRequest(bool requireFrame, ArkTunNativeProgress progress) { return ArkTunNativeInput.ReadRequest<Request>(requireFrame, Json, progress); }
	/// <summary>
	/// Throws a Win32Exception with code 740 when the current token is not in the Administrators
	/// role. The authorizeTun tag it carries becomes the FAILURE_OPERATION line for --install and
	/// --start-service.
	/// </summary>
	private static void RequireAdministrator()
	{
		using (WindowsIdentity identity = WindowsIdentity.GetCurrent())
		{
			if (!new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator))
			{
				throw new Win32Exception(740) { Data = { ["ArkTunFailureOperation"] = "authorizeTun" } };
			}
		}
	}
	/// <summary>
	/// Accepts only SIDs with prefix S-1-5-21 or S-1-12-1 followed by exactly four decimal parts.
	/// Splitting puts those four parts at indexes 4 to 7 for both prefixes, and each must fit a
	/// uint. For example, S-1-5-21-1-2-3-4294967296 matches the regex but fails TryParse.
	/// </summary>
	private static string CallerSid(Request request)
	{
		if (request.userSid == null || !System.Text.RegularExpressions.Regex.IsMatch(request.userSid, @"^(?:S-1-5-21|S-1-12-1)-[0-9]+-[0-9]+-[0-9]+-[0-9]+$"))
		{
			throw new IOException("TUN_INVALID_CALLER_SID");
		}
		string[] components = request.userSid.Split('-');
		for (int i = 4; i < components.Length; i++)
		{
			uint value;
			if (!uint.TryParse(components[i], NumberStyles.None, CultureInfo.InvariantCulture, out value))
			{
				throw new IOException("TUN_INVALID_CALLER_SID");
			}
		}
		// The SecurityIdentifier is built only so that Windows parses the SID and throws on a
		// malformed one; the object is discarded.
		new SecurityIdentifier(request.userSid);
		return request.userSid;
	}
	/// <summary>
	/// An id of zero or below is never alive. An ArgumentException means no process has that id. A
	/// Win32Exception, raised when the process's state cannot be read, counts as alive rather than
	/// gone.
	/// </summary>
	private static bool Alive(int processId)
	{
		if (processId <= 0)
		{
			return false;
		}
		try
		{
			using (System.Diagnostics.Process process = System.Diagnostics.Process.GetProcessById(processId))
			{
				return !process.HasExited;
			}
		}
		catch (ArgumentException)
		{
			return false;
		}
		catch (Win32Exception)
		{
			return true;
		}
	}
	/// <summary>
	/// Writes the encoded result to stdout and returns 0 if it has no "error" entry. Otherwise that
	/// entry must be a dictionary with stage, type and code keys; they are summarized on stderr and
	/// the method returns 1.
	/// </summary>
	private static int WriteConflictProbeResult(Dictionary<string, object> result)
	{
		Console.WriteLine(ArkAccelerationConflictProbe.EncodeResult(result));
		object error;
		if (!result.TryGetValue("error", out error))
		{
			return 0;
		}
		var reason = (Dictionary<string, object>)error;
		Console.Error.WriteLine("TUN_CONFLICT_PROBE_FAILED:stage=" + reason["stage"] + ";type=" + reason["type"] + ";code=" + reason["code"]);
		return 1;
	}
	public static int Run(string[] args)
	{
		// Install-tree cleanup is handled before progress tracking and console encoding are set
		// up.
		if (args.Length == 1 && args[0] == "--cleanup-install-tree")
		{
			return ArkUninstallCleanup.Run();
		}
		// Progress reporting is enabled only for a single argument that ArkTunNativeProgress
		// recognizes.
		ArkTunNativeProgress progress = new ArkTunNativeProgress(args.Length == 1 && ArkTunNativeProgress.SupportsOperation(args[0]));
		return progress.MeasureExitCode("entrypoint", delegate
		{
			try
			{
				// UTF-8 without a byte-order mark, so the first stdout line is not prefixed by
				// one.
				Console.InputEncoding = new System.Text.UTF8Encoding(false);
				Console.OutputEncoding = new System.Text.UTF8Encoding(false);
				if (args.Length != 1)
				{
					throw new IOException("TUN_NATIVE_INVALID_OPERATION");
				}
				string operation = args[0];
				// Host mode reads no request and demands the LocalSystem SID. Its exit code is
				// returned as is, with no RESULT line.
				if (operation == "--host")
				{
					if (WindowsIdentity.GetCurrent().User.Value != "S-1-5-18")
					{
						throw new IOException("TUN_HOST_REQUIRES_SYSTEM");
					}
					Action ensureFirewall = ArkTunFirewallImplementation.SystemStackFirewall.Ensure;
					return ArkTunNativeHost.Run(
						ArkTunNativePaths.WorkDir,
						ArkTunNativePaths.CodeDir,
						ArkTunNativePaths.Protocol,
						ensureFirewall);
				}
				bool legacyVerification = operation == "--verify-legacy";
				// The request is read even for operations that ignore it.
				var request = ReadRequest(operation == "--verify" || legacyVerification || operation == "--install", progress);
				return progress.MeasureExitCode("operationDispatch", delegate
				{
					// Set before the switch so every operation sees the same auxiliary list, which
					// may be null.
					ArkTunNativeDeployment.SetOwnedReadOnlyAuxiliaries(request.ownedReadOnlyAuxiliaries);
					switch (operation)
					{
						case "--inspect-installation-shells":
							Console.WriteLine("ARK_TUN_SHELL_INSPECTION|" + Json.Serialize(progress.Measure(
								"shellIdentityInspection",
								() => ArkTunNativeDeployment.InspectInstallationShells())));
							break;
						case "--register-uninstall":
							RequireAdministrator();
							ArkUninstallMaintenance.Register(request.appDir, request.exeName, CallerSid(request), request.displayVersion, request.installDate);
							break;
						case "--unregister-uninstall":
							RequireAdministrator();
							ArkUninstallMaintenance.Unregister(request.appDir, CallerSid(request));
							break;
						case "--uninstall-stop-service":
							RequireAdministrator();
							ArkUninstallMaintenance.StopService();
							break;
						case "--uninstall-remove-service":
							RequireAdministrator();
							ArkUninstallMaintenance.RemoveService(CallerSid(request));
							break;
						case "--uninstall-stop-processes":
							RequireAdministrator();
							ArkUninstallMaintenance.StopProcesses(request.appDir, request.exeName, request.selfPid, request.webViewDirs ?? new string[0]);
							break;
						case "--probe-conflicts":
							// Both a successful probe and a thrown exception produce an encoded
							// result. The stage "caller" separates these failures from
							// request-reading failures, which the outer catch reports as
							// "request".
							try
							{
								return WriteConflictProbeResult(ArkAccelerationConflictProbe.Probe(CallerSid(request)));
							}
							catch (Exception exception)
							{
								return WriteConflictProbeResult(ArkAccelerationConflictProbe.Failure(exception, "caller"));
							}
						case "--verify":
						case "--verify-legacy":
							// A null mode falls through to full verification below.
							if (request.verificationMode != null && request.verificationMode != "full" && request.verificationMode != "readiness")
							{
								throw new IOException("TUN_VERIFICATION_INPUT_INVALID");
							}
							// Plain --verify accepts no service flag and no legacyWorkspace;
							// --verify-legacy accepts at most one service flag. For example,
							// --verify with flatService set gives a count of 1 and throws, and
							// --verify-legacy with flatService and sharedSpeedService gives 2 and
							// throws.
							int serviceSelections = (request.legacyService ? 1 : 0) + (request.flatService ? 1 : 0) + (request.sharedSpeedService ? 1 : 0);
							if (!legacyVerification && (serviceSelections > 0 || request.legacyWorkspace) || serviceSelections > 1)
							{
								throw new IOException("TUN_VERIFICATION_INPUT_INVALID");
							}
							bool legacyServiceSelected = serviceSelections > 0;
							string verificationWorkDir;
							// legacyWorkspace picks LegacyWorkDir. No service picks
							// LegacySharedWorkDir, else LegacyWorkDir. The legacy or flat service
							// picks LegacySharedWorkDir, else WorkDir. The shared speed service
							// picks LegacySharedWorkDir with no fallback, so a null there is
							// rejected below.
							if (legacyVerification)
							{
								if (request.legacyWorkspace)
								{
									verificationWorkDir = ArkTunNativePaths.LegacyWorkDir;
								}
								else if (!legacyServiceSelected)
								{
									verificationWorkDir = ArkTunNativePaths.LegacySharedWorkDir ?? ArkTunNativePaths.LegacyWorkDir;
								}
								else if (!request.sharedSpeedService)
								{
									verificationWorkDir = ArkTunNativePaths.LegacySharedWorkDir ?? ArkTunNativePaths.WorkDir;
								}
								else
								{
									verificationWorkDir = ArkTunNativePaths.LegacySharedWorkDir;
								}
							}
							else
							{
								verificationWorkDir = ArkTunNativePaths.WorkDir;
							}
							// Checked in priority order. Plain --verify always gets CodeDir,
							// because its service flags were rejected above.
							string verificationCodeDir = request.sharedSpeedService
								? ArkTunNativePaths.LegacySharedCodeDir
								: request.flatService
									? ArkTunNativePaths.FlatCodeDir
									: request.legacyService
										? ArkTunNativePaths.LegacyCodeDir
										: ArkTunNativePaths.CodeDir;
							// Legacy verification is limited to full, unrecorded checks at the
							// current protocol with both directories resolved. With a service
							// selected, it accepts no expected hashes.
							if (legacyVerification
								&& (verificationWorkDir == null
									|| verificationCodeDir == null
									|| request.recordVerified
									|| request.verificationMode == "readiness"
									|| request.protocol != ArkTunNativePaths.Protocol
									|| legacyServiceSelected && request.expected != null && request.expected.Count != 0))
							{
								throw new IOException("TUN_VERIFICATION_INPUT_INVALID");
							}
							// Recording requires the current protocol. A readiness run may record
							// only when autoFullVerification is set.
							if (request.recordVerified
								&& (request.protocol != ArkTunNativePaths.Protocol || request.verificationMode == "readiness" && !request.autoFullVerification))
							{
								throw new IOException("TUN_VERIFICATION_INPUT_INVALID");
							}
							if (request.recordVerified)
							{
								RequireAdministrator();
							}
							string deploymentOwnerSid = CallerSid(request);
							Dictionary<string, string> verificationHashes = request.expected ?? new Dictionary<string, string>();
							IDisposable deploymentLock = null;
							try
							{
								if (request.recordVerified)
								{
									// Waits up to 15000 ms for the lock; null means it was not
									// acquired. The lock is held through recovery, verification
									// and recording, and is released only after the result is
									// printed.
									deploymentLock = ArkTunNativeDeployment.AcquireDeploymentLock(15000, true);
									if (deploymentLock == null)
									{
										throw new IOException("TUN_DEPLOYMENT_BUSY");
									}
									ArkTunNativeDeployment.RecoverInterruptedFlatMigration(
										ArkTunNativePaths.WorkDir,
										ArkTunNativePaths.CodeDir,
										deploymentOwnerSid,
										request.protocol);
								}
								// Readiness always checks the current CodeDir and WorkDir, and
								// legacy verification never reaches it because readiness was
								// rejected above.
								Dictionary<string, object> verification = request.verificationMode == "readiness"
									? ArkTunNativeSecurity.VerifyReadiness(
										ArkTunNativePaths.CodeDir,
										ArkTunNativePaths.WorkDir,
										deploymentOwnerSid,
										request.protocol,
										verificationHashes,
										request.autoFullVerification)
									: ArkTunNativeSecurity.Verify(
										verificationCodeDir,
										verificationWorkDir,
										deploymentOwnerSid,
										request.protocol,
										verificationHashes);
								// Recording also requires the result itself to report full mode,
								// so a readiness result reporting any other mode is printed
								// without being recorded.
								if (request.recordVerified && (bool)verification["trusted"] && Equals(verification["verificationMode"], "full"))
								{
									System.Diagnostics.Stopwatch recordTimer = System.Diagnostics.Stopwatch.StartNew();
									bool recorded = false;
									try
									{
										ArkTunNativeSecurity.MarkVerifiedManifest(
											ArkTunNativePaths.CodeDir,
											ArkTunNativePaths.WorkDir,
											deploymentOwnerSid,
											request.protocol,
											verificationHashes,
											verification);
										ArkTunNativeDeployment.RetireVerifiedLegacyMigration(ArkTunNativePaths.CodeDir);
										recorded = true;
									}
									catch (Exception exception)
									{
										// The failure is written into a new dictionary, and
										// trusted=false then drives exit code 1 below.
										verification = new Dictionary<string, object>(verification);
										verification["trusted"] = false;
										verification["deploymentTrusted"] = false;
										verification["action"] = "fail";
										verification["failureCode"] = "TUN_DEPLOYMENT_VERIFICATION_RECORD_FAILED";
										verification["failureStage"] = "manifest";
										verification["failureTarget"] = Path.Combine(ArkTunNativePaths.CodeDir, "trusted-files.json");
										verification["aclFailure"] = exception.Data["ArkAclFailure"];
										Console.Error.WriteLine("TUN_DEPLOYMENT_VERIFICATION_RECORD_FAILED:HRESULT=0x" + exception.HResult.ToString("X8", CultureInfo.InvariantCulture));
									}
									finally
									{
										// Attached whether or not recording succeeded, with the
										// elapsed milliseconds of the record step.
										verification["verificationRecord"] = new Dictionary<string, object>
										{
											["status"] = recorded ? "success" : "failed",
											["durationMs"] = recordTimer.ElapsedMilliseconds
										};
									}
								}
								// Skipped when recording failed, because trusted was reset to
								// false.
								if (request.recordVerified && (bool)verification["trusted"])
								{
									ArkTunNativeDeployment.TryCleanupRetiredLegacyArtifacts();
								}
								Console.WriteLine(Json.Serialize(verification));
								return (bool)verification["trusted"] ? 0 : 1;
							}
							finally
							{
								if (deploymentLock != null)
								{
									deploymentLock.Dispose();
								}
							}
						case "--prepare-install":
						case "--install":
							RequireAdministrator();
							// Checked before the try, so a mismatch is not tagged deployService.
							if (request.protocol != ArkTunNativePaths.Protocol)
							{
								throw new IOException("TUN_NATIVE_PROTOCOL_MISMATCH");
							}
							try
							{
								var verification = operation == "--prepare-install"
									? ArkTunNativeDeployment.PrepareInstall(
										request.sourceDir,
										ArkTunNativePaths.WorkDir,
										ArkTunNativePaths.CodeDir,
										CallerSid(request),
										request.protocol,
										request.expected)
									: ArkTunNativeDeployment.Install(
										request.sourceDir,
										ArkTunNativePaths.WorkDir,
										ArkTunNativePaths.CodeDir,
										CallerSid(request),
										request.protocol,
										request.expected);
								Console.WriteLine("ARK_TUN_DEPLOYMENT_VERIFIED|" + Json.Serialize(verification));
							}
							catch (ArkTunNativeDeployment.InstallPreparationDeferredException exception)
							{
								Console.WriteLine("ARK_TUN_INSTALL_PREPARATION|" + Json.Serialize(new Dictionary<string, object>
								{
									["schema"] = 1,
									["status"] = "deferred",
									["reason"] = "TUN_INSTALL_PREPARATION_BUSY",
									["details"] = exception.Details
								}));
								return 170;
							}
							catch (ArkTunNativeDeployment.PostVerificationException exception)
							{
								Console.WriteLine("ARK_TUN_DEPLOYMENT_VERIFIED|" + Json.Serialize(new Dictionary<string, object>
								{
									["schema"] = 1,
									["deploymentAction"] = exception.DeploymentAction,
									["postverified"] = false,
									["verification"] = exception.Verification,
									["postVerificationDurationMs"] = exception.PostVerificationDurationMs
								}));
								exception.Data["ArkTunFailureOperation"] = "verifyService";
								throw;
							}
							catch (Exception exception)
							{
								// Keeps any tag an inner step already set and otherwise labels the
								// failure deployService.
								if (!exception.Data.Contains("ArkTunFailureOperation"))
								{
									exception.Data["ArkTunFailureOperation"] = "deployService";
								}
								throw;
							}
							break;
						case "--prepare-state":
							RequireAdministrator();
							ArkTunNativeDeployment.PrepareStateFile(
								request.path,
								ArkTunNativePaths.CodeDir,
								CallerSid(request));
							break;
						case "--start-service":
							RequireAdministrator();
							ArkTunNativeDeployment.StartService();
							break;
						case "--start-idle-service":
							RequireAdministrator();
							// A deferred start is reported as DEFERRED and exits with 170,
							// skipping the OK line.
							if (!ArkTunNativeDeployment.TryStartIdleService())
							{
								Console.WriteLine("ARK_TUN_DEPLOYMENT_RESULT|DEFERRED|170");
								return 170;
							}
							break;
						case "--uninstall":
							RequireAdministrator();
							ArkTunNativeDeployment.Uninstall(ArkTunNativePaths.WorkDir, ArkTunNativePaths.CodeDir, null, null, null);
							break;
						case "--running-adapter":
							// Query operations return directly, so stdout holds only their answer
							// and no RESULT line.
							Console.WriteLine(ArkTunNativeAdapters.IsRunning() ? "1" : "0");
							return 0;
						case "--inspect-adapters":
							Console.WriteLine(Json.Serialize(ArkTunNativeAdapters.Inspect(request.ids ?? new string[0])));
							return 0;
						case "--capture-adapters":
							Console.WriteLine(Json.Serialize(ArkTunNativeAdapters.Capture(request.ids ?? new string[0])));
							return 0;
						case "--process-alive":
							Console.WriteLine(Alive(request.processId) ? "1" : "0");
							return 0;
						default:
							throw new IOException("TUN_NATIVE_INVALID_OPERATION");
					}
					// Reached only by cases that break out of the switch.
					Console.WriteLine("ARK_TUN_DEPLOYMENT_RESULT|OK|0");
					return 0;
				});
			}
			catch (Exception exception)
			{
				// A --probe-conflicts failure outside the probe itself, such as reading the
				// request, is still encoded in the probe's own format.
				if (args.Length == 1 && args[0] == "--probe-conflicts")
				{
					return WriteConflictProbeResult(ArkAccelerationConflictProbe.Failure(exception, "request"));
				}
				var details = new System.Text.StringBuilder();
				Exception current = exception;
				Nullable<int> nativeError = null;
				// Follows at most 8 exceptions down the InnerException chain, joined with " -> "
				// as Type[HRESULT=0x........]: message. Only the first Win32Exception's native
				// code is kept.
				for (int index = 0; current != null && index < 8; index++, current = current.InnerException)
				{
					var win32 = current as Win32Exception;
					if (!nativeError.HasValue && win32 != null)
					{
						nativeError = win32.NativeErrorCode;
					}
					if (index != 0)
					{
						details.Append(" -> ");
					}
					details.Append(current.GetType().Name)
						.Append("[HRESULT=0x")
						.Append(current.HResult.ToString("X8", CultureInfo.InvariantCulture))
						.Append("]: ")
						.Append(current.Message.Replace('\r', ' ').Replace('\n', ' '));
				}
				string message = details.ToString();
				// Caps the chain text at 4096 characters so one error line stays bounded.
				if (message.Length > 4096)
				{
					message = message.Substring(0, 4096);
				}
				Console.Error.WriteLine(message);
				// Product data attached to the exception under this key is echoed as a separate
				// stderr line.
				string productData = exception.Data["ARK_UNINSTALL_PRODUCT_DATA|"] as string;
				if (productData != null)
				{
					Console.Error.WriteLine(productData);
				}
				// Only --start-service and --install emit these lines; --prepare-install does not.
				// The code is the first native Win32 error in the chain when one exists, otherwise
				// the outer HRESULT, and the SOURCE line says which was used.
				if (args.Length == 1 && (args[0] == "--start-service" || args[0] == "--install"))
				{
					Console.WriteLine("ARK_TUN_DEPLOYMENT_FAILURE|" + (nativeError ?? exception.HResult).ToString(CultureInfo.InvariantCulture));
					Console.WriteLine("ARK_TUN_DEPLOYMENT_FAILURE_SOURCE|" + (nativeError.HasValue ? "win32" : "hresult"));
					string operation = exception.Data["ArkTunFailureOperation"] as string;
					if (operation != null)
					{
						Console.WriteLine("ARK_TUN_DEPLOYMENT_FAILURE_OPERATION|" + operation);
					}
				}
				// Carriage returns and newlines were replaced above, so the message fits on this
				// single result line.
				Console.WriteLine("ARK_TUN_DEPLOYMENT_RESULT|ERROR|1|" + message);
				return 1;
			}
		});
	}
}
