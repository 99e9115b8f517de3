/*
 * Verifies and hardens a Windows deployment made of a code directory, its sibling "-Staging"
 * directory and a per-user runtime directory before the privileged service built from them is
 * trusted. Paths are normalized by FullPath, then each ancestor and entry is opened by handle and
 * held in a Tree, so reparse points, extra hard links and paths that resolve elsewhere are
 * rejected while checks run. AssertAcl requires owners and allow rules from trusted SIDs,
 * trusted-files.json is matched against SHA-256 hashes, and AssertService checks the SCM
 * configuration. VerifyCore runs these stages in order, timing them in a Verification and turning
 * exceptions into TUN_ codes. MarkVerifiedManifest accepts only a FullVerifiedResult from a
 * successful full pass, and the Set*Acl methods build protected ACLs and hand them to
 * ArkTunRuntimeIO.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Win32.SafeHandles;
using System.Runtime.InteropServices.ComTypes;
using System.Web.Script.Serialization;

public static class ArkTunNativeSecurity {
  // 唯一可接受的服务端核心库名。路径一致但文件名不是该库时必须拒绝。
  private const string CoreLibrary = "libspeed.dll";
  /// <summary>
  /// Accepted as the core library only when the manifest lists it instead of libspeed.dll;
  /// VerifyCore rejects it as an expected key and reports it as changed when libspeed.dll is
  /// expected.
  /// </summary>
  private const string LegacyCoreLibrary = "libarknet.dll";
  /// <summary>
  /// Well-known SIDs of the local Administrators group and LocalSystem; with TrustedInstaller and
  /// the resolved built-in Administrator account they form the set Trusted accepts, and the ACLs
  /// built here give both full control.
  /// </summary>
  private const string Administrators = "S-1-5-32-544";
  private const string SystemSid = "S-1-5-18";
  // TrustedInstaller 拥有 System32 组件；仅这些 SID 可被视为 Administrators 的受信 owner 替身。
  private const string TrustedInstaller = "S-1-5-80-956008885-3418522649-1831038044-1853292631-2271478464";
  // 迁移检查点是 staging 内部的非保密控制文件；它不授予进程提权，只是恢复同一路径的幂等状态机。
  private const string LegacyMigrationFile = "legacy-service.pending";
  /// <summary>
  /// Reads try this name first and fall back to the previous flat name; writes use only this name,
  /// and clearing removes both.
  /// </summary>
  private const string FlatMigrationFile = "JaltaNix.flat-service.pending";
  private const string PreviousFlatMigrationFile = "flat-speed-service.pending";
  /// <summary>
  /// The LSA calls report success as a zero status; the calls declared with SetLastError let
  /// callers read Marshal.GetLastWin32Error right after a failure.
  /// </summary>
  [DllImport("advapi32.dll")] private static extern int LsaOpenPolicy(IntPtr system, ref LsaObjectAttributes attributes, uint access, out IntPtr handle);
  [DllImport("advapi32.dll")] private static extern int LsaQueryInformationPolicy(IntPtr handle, int infoClass, out IntPtr buffer);
  [DllImport("advapi32.dll")] private static extern int LsaFreeMemory(IntPtr buffer);
  [DllImport("advapi32.dll")] private static extern int LsaClose(IntPtr handle);
  [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
  private static extern SafeFileHandle CreateFile(string path, uint access, uint share, IntPtr security, uint disposition, uint flags, IntPtr template);
  [DllImport("kernel32.dll", SetLastError = true)] private static extern bool GetFileInformationByHandle(SafeFileHandle handle, out FileInfo info);
  [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
  private static extern uint GetFinalPathNameByHandle(SafeFileHandle handle, StringBuilder name, uint length, uint flags);
  [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)] private static extern IntPtr OpenSCManager(string machine, string database, uint access);
  [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)] private static extern IntPtr OpenService(IntPtr manager, string name, uint access);
  [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)] private static extern bool QueryServiceConfig(IntPtr service, IntPtr config, uint size, out uint needed);
  [DllImport("advapi32.dll", SetLastError = true)] private static extern bool CloseServiceHandle(IntPtr handle);
  [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
  private static extern bool MoveFileEx(string source, string destination, uint flags);
  private static bool IsLegacyCodeDir(string codeDir) {
    return ArkTunNativePaths.LegacyCodeDir != null && Same(codeDir, ArkTunNativePaths.LegacyCodeDir);
  }
  private static bool IsLegacySharedCodeDir(string codeDir) {
    return (ArkTunNativePaths.LegacySharedCodeDir != null && Same(codeDir, ArkTunNativePaths.LegacySharedCodeDir)) ||
      (ArkTunNativePaths.FlatCodeDir != null && Same(codeDir, ArkTunNativePaths.FlatCodeDir));
  }
  /// <summary>
  /// Picks the service binary by which layout codeDir equals: legacy, legacy shared or flat, else
  /// the current one. Allowed, AssertManifestFiles and AssertServiceConfiguration all depend on
  /// this choice, so it must stay in step with RegisteredServiceName.
  /// </summary>
  private static string ServiceExecutable(string codeDir) {
    if (IsLegacyCodeDir(codeDir)) return "RalnebexTunService.exe";
    if (IsLegacySharedCodeDir(codeDir)) return "SpeedTunService.exe";
    return "DortaVia.exe";
  }
  /// <summary>
  /// Name opened in the SCM, chosen by the same layout test as ServiceExecutable.
  /// </summary>
  private static string RegisteredServiceName(string codeDir) {
    if (IsLegacyCodeDir(codeDir)) return "RalnebexTunService";
    if (IsLegacySharedCodeDir(codeDir)) return "SpeedTunService";
    return "DortaVia";
  }
  /// <summary>
  /// Builds this machine's built-in Administrator account SID by reading the account-domain SID
  /// from LSA policy and combining it with WellKnownSidType.AccountAdministratorSid. Any nonzero
  /// status, zero pointer or exception yields null, which Trusted treats as no extra SID.
  /// </summary>
  internal static string ResolveLocalBuiltInAdminSid() {
    IntPtr policy = IntPtr.Zero, domainInfo = IntPtr.Zero;
    try {
      // Only Length is set; every other field stays zero as LsaOpenPolicy expects.
      LsaObjectAttributes attributes = new LsaObjectAttributes { Length = (uint)Marshal.SizeOf(typeof(LsaObjectAttributes)) };
      if (LsaOpenPolicy(IntPtr.Zero, ref attributes, 1, out policy) != 0 || policy == IntPtr.Zero) return null;
      if (LsaQueryInformationPolicy(policy, 5, out domainInfo) != 0 || domainInfo == IntPtr.Zero) return null;
      PolicyAccountDomainInfo info = (PolicyAccountDomainInfo)Marshal.PtrToStructure(domainInfo, typeof(PolicyAccountDomainInfo));
      if (info.DomainSid == IntPtr.Zero) return null;
      SecurityIdentifier domain = new SecurityIdentifier(info.DomainSid);
      return new SecurityIdentifier(WellKnownSidType.AccountAdministratorSid, domain).Value;
    } catch { return null; } finally {
      if (domainInfo != IntPtr.Zero) LsaFreeMemory(domainInfo);
      if (policy != IntPtr.Zero) LsaClose(policy);
    }
  }
  /// <summary>
  /// Collects per-stage timing and status for one verification run plus the outcome fields Result
  /// serializes. Start closes the previous stage as success, so only the stage active (or named)
  /// when Result reports a failure ends up failed.
  /// </summary>
  internal sealed class Verification {
    public bool DeploymentTrusted;
    public int? ActualProtocol;
    public object AclDiagnostic;
    public string Stage = "", Target = "", Action = "install", Mode = "full";
    public readonly List<string> Changed = new List<string>(), Mismatches = new List<string>();
    public readonly Dictionary<string, object> Durations = new Dictionary<string, object>(), Statuses = new Dictionary<string, object>();
    private readonly Stopwatch clock = new Stopwatch();
    /// <summary>
    /// Each of the seven stages starts at 0 ms and notExecuted, so every result lists all of them
    /// even when a run stops early.
    /// </summary>
    public Verification() { foreach (string stage in Stages) { Durations[stage] = 0L; Statuses[stage] = "notExecuted"; } }
    /// <summary>
    /// Elapsed time is added rather than stored because a readiness run enters manifest twice
    /// (pending check, then manifest read): 3 ms then 5 ms records 8 ms. An empty Stage means
    /// nothing is open.
    /// </summary>
    private void Finish(string status) { if (Stage.Length == 0) return; Durations[Stage] = (long)Durations[Stage] + clock.ElapsedMilliseconds; Statuses[Stage] = status; clock.Stop(); }
    public void Start(string stage, string target) { Finish("success"); Stage = stage; Target = target; clock.Restart(); }
    /// <summary>
    /// Closes the open stage and clears Stage so a later Finish does nothing; used before handing
    /// off to full Verify so readiness time is not counted twice.
    /// </summary>
    public void CompletePrefix() { Finish("success"); Stage = ""; }
    public Dictionary<string, object> Phase() { return new Dictionary<string, object> { { "stageDurationsMs", new Dictionary<string, object>(Durations) }, { "stageStatuses", new Dictionary<string, object>(Statuses) } }; }
    /// <summary>
    /// Merges this readiness run into a full result: the full figures and the readiness figures are
    /// kept apart under verificationPhases, then each stage's readiness milliseconds are added to
    /// the top-level totals and a full status still notExecuted takes the readiness status.
    /// Example: readiness manifest 3 ms plus full manifest 12 ms gives 15 ms.
    /// </summary>
    public Dictionary<string, object> IncludePrefix(Dictionary<string, object> result, string reason) {
      Dictionary<string, object> durations = (Dictionary<string, object>)result["stageDurationsMs"], statuses = (Dictionary<string, object>)result["stageStatuses"];
      result["fallbackReason"] = reason;
      // The full copies are taken here, before the loop below edits the same dictionaries, so the
      // full phase keeps its own figures.
      result["verificationPhases"] = new Dictionary<string, object> {
        { "readiness", Phase() }, { "full", new Dictionary<string, object> { { "stageDurationsMs", new Dictionary<string, object>(durations) }, { "stageStatuses", new Dictionary<string, object>(statuses) } } } };
      foreach (string stage in Stages) { durations[stage] = Convert.ToInt64(durations[stage]) + (long)Durations[stage]; if ((string)statuses[stage] == "notExecuted") statuses[stage] = Statuses[stage]; }
      return result;
    }
    /// <summary>
    /// The failure stage is mismatchStage when given, else the open stage. The open stage closes as
    /// failed only if it is that stage, otherwise as success, and the named stage is then forced to
    /// failed. Example: a migration result passes manifest while scm is open, so scm closes as
    /// success and manifest becomes failed. On success both failure fields are null.
    /// </summary>
    public Dictionary<string, object> Result(bool trusted, string failure, int protocol, string mismatchStage = null, string mismatchTarget = null) {
      string stage = trusted ? null : (mismatchStage ?? Stage);
      Finish(Stage == stage ? "failed" : "success");
      if (!string.IsNullOrEmpty(stage) && Statuses.ContainsKey(stage)) Statuses[stage] = "failed";
      // Durations and Statuses go out as the live dictionaries, not copies, which is what lets
      // IncludePrefix update a full result in place.
      return new Dictionary<string, object> {
        { "schema", 1 }, { "trusted", trusted }, { "action", Action }, { "deploymentTrusted", DeploymentTrusted }, { "changedFiles", Changed.ToArray() }, { "actualProtocol", ActualProtocol },
        { "expectedProtocol", protocol }, { "mismatchReasons", Mismatches.ToArray() }, { "failureCode", trusted ? null : failure }, { "failureStage", trusted ? null : (mismatchStage ?? Stage) },
        { "failureTarget", trusted ? null : (mismatchTarget ?? Target) }, { "stageDurationsMs", Durations }, { "stageStatuses", Statuses }, { "aclFailure", AclDiagnostic }, { "verificationMode", Mode } };
    }
  }
  /// <summary>
  /// Reasons travel as IOException messages; VerifyCore parses messages of the form TUN_CODE or
  /// TUN_CODE:detail back into failure codes, so reason strings must keep that shape.
  /// </summary>
  private static IOException Untrusted(string reason) { return new IOException(reason); }
  private static bool Same(string left, string right) { return string.Equals(left, right, StringComparison.OrdinalIgnoreCase); }
  /// <summary>
  /// Accepts only rooted paths that are not \\?\ or \\.\ forms and have no colon from the third
  /// character on, then normalizes and trims trailing backslashes except on a root. Example:
  /// C:\App\ becomes C:\App, C:\ stays C:\, and C:\a:b is rejected. Errors from GetFullPath become
  /// the same TUN_UNTRUSTED_RUNTIME_PATH reason.
  /// </summary>
  private static string FullPath(string path) {
    if (string.IsNullOrEmpty(path) || !Path.IsPathRooted(path) || path.StartsWith("\\\\?\\", StringComparison.Ordinal) || path.StartsWith("\\\\.\\", StringComparison.Ordinal) || path.IndexOf(':', 2) >= 0) throw Untrusted("TUN_UNTRUSTED_RUNTIME_PATH");
    try { string full = Path.GetFullPath(path); if (full.Length > Path.GetPathRoot(full).Length) full = full.TrimEnd('\\'); return full; } catch (ArgumentException) { throw Untrusted("TUN_UNTRUSTED_RUNTIME_PATH"); } catch (NotSupportedException) { throw Untrusted("TUN_UNTRUSTED_RUNTIME_PATH"); }
  }
  /// <summary>
  /// Checks the opened object itself: rejects reparse points, rejects a non-directory whose link
  /// count is not 1, then requires the kernel's final path for the handle to equal the requested
  /// path. This catches hard links and any path component that resolves somewhere else.
  /// </summary>
  private static FileInfo ValidateHandle(SafeFileHandle handle, string path) {
    FileInfo info;
    if (!GetFileInformationByHandle(handle, out info)) throw new Win32Exception(Marshal.GetLastWin32Error());
    if ((info.Attributes & 0x400u) != 0) throw Untrusted("TUN_UNTRUSTED_REPARSE_POINT");
    if ((info.Attributes & 0x10u) == 0 && info.Links != 1) throw Untrusted("TUN_UNTRUSTED_RUNTIME_LINK");
    // A result of 0 means failure and a result not below the capacity means the name did not fit;
    // both are rejected rather than trusted.
    StringBuilder actual = new StringBuilder(32768); uint used = GetFinalPathNameByHandle(handle, actual, (uint)actual.Capacity, 0);
    if (used == 0 || used >= actual.Capacity) throw Untrusted("TUN_UNTRUSTED_RUNTIME_HANDLE");
    string value = actual.ToString();
    // \\?\UNC\server\share becomes \\server\share: Substring(8) drops the eight-character \\?\UNC\
    // prefix and the UNC \\ is put back; a plain \\?\C:\x becomes C:\x.
    if (value.StartsWith("\\\\?\\UNC\\", StringComparison.OrdinalIgnoreCase)) value = "\\\\" + value.Substring(8);
    else if (value.StartsWith("\\\\?\\", StringComparison.Ordinal)) value = value.Substring(4);
    // Comparison is case-insensitive on both sides with trailing backslashes removed, matching how
    // FullPath trims.
    if (!Same(value.TrimEnd('\\'), path.TrimEnd('\\'))) throw Untrusted("TUN_UNTRUSTED_RUNTIME_PATH");
    return info;
  }
  /// <summary>
  /// Opens the path by handle and then validates it, each step timed under an
  /// ArkTunDeploymentDetails.Run label. With allowMissing, errors 2 and 3 return null after
  /// ExpectedMissing; otherwise 2 and 3 throw TUN_DEPLOYMENT_MISSING file or directory exceptions
  /// and any other error a Win32Exception. A validation failure disposes the handle before
  /// rethrowing.
  /// </summary>
  private static SafeFileHandle Open(string path, uint access, uint share, out FileInfo info, bool allowMissing = false) {
    SafeFileHandle handle = ArkTunDeploymentDetails.Run("identityOpen", delegate {
      SafeFileHandle opened = CreateFile(path, access, share, IntPtr.Zero, 3, 0x02200080, IntPtr.Zero);
      if (opened.IsInvalid) {
        int error = Marshal.GetLastWin32Error(); opened.Dispose(); if (allowMissing && (error == 2 || error == 3)) { ArkTunDeploymentDetails.ExpectedMissing(); return (SafeFileHandle)null; }
        if (error == 2) throw new FileNotFoundException("TUN_DEPLOYMENT_MISSING", path); if (error == 3) throw new DirectoryNotFoundException("TUN_DEPLOYMENT_MISSING"); throw new Win32Exception(error);
      }
      return opened; });
    // Only the allowMissing path returns null; callers must test for it, and info is then default.
    if (handle == null) { info = default(FileInfo); return null; }
    try { info = ArkTunDeploymentDetails.Run("identityValidate", delegate { return ValidateHandle(handle, path); }); return handle; }
    catch { handle.Dispose(); throw; }
  }
  /// <summary>
  /// Keeps every validated object open for the life of a check, so later steps work on what was
  /// opened rather than on a fresh path lookup. Entries records the walked items; CreatedParents
  /// lists directories EnsureDirectory made above its target.
  /// </summary>
  internal sealed class Tree : IDisposable {
    public readonly List<FileSystemInfo> Entries = new List<FileSystemInfo>();
    public readonly List<string> CreatedParents = new List<string>();
    private readonly List<SafeFileHandle> handles = new List<SafeFileHandle>();
    public void Pin(string path, bool directory) {
      // The opened object's directory attribute must agree with the kind the caller expects; on
      // mismatch the handle is closed and TUN_UNTRUSTED_DIRECTORY thrown, and only matching
      // handles are kept.
      FileInfo info; SafeFileHandle handle = Open(path, 0x80, 3, out info);
      if (((info.Attributes & 0x10u) != 0) != directory) { handle.Dispose(); throw Untrusted("TUN_UNTRUSTED_DIRECTORY"); }
      handles.Add(handle);
    }
    /// <summary>
    /// Pins each directory from the volume root down to path inclusive, root first, because the
    /// stack reverses the upward walk: C:\A\B pins C:\, C:\A, C:\A\B. context.Target is set before
    /// each pin so a failure names the exact ancestor, and path must itself be a directory.
    /// </summary>
    public void PinAncestors(string path, Verification context = null) {
      Stack<string> ancestors = new Stack<string>();
      for (DirectoryInfo parent = new DirectoryInfo(path); parent != null; parent = parent.Parent) ancestors.Push(parent.FullName);
      while (ancestors.Count != 0) { string ancestor = ancestors.Pop(); if (context != null) context.Target = ancestor; Pin(ancestor, true); }
    }
    /// <summary>
    /// Handles are closed in reverse order, deepest first.
    /// </summary>
    public void Dispose() { for (int i = handles.Count - 1; i >= 0; i--) handles[i].Dispose(); }
  }
  /// <summary>
  /// Fixed stage names used for timing and status; VerifyCore enters them in this order.
  /// </summary>
  private static readonly string[] Stages = new[] { "codeTree", "codeAcl", "manifest", "fileHashes", "runtimeTree", "runtimeAcl", "scm" };
  /// <summary>
  /// Resolved once when the class initializes; a null value makes Trusted ignore it.
  /// </summary>
  internal static readonly string LocalBuiltInAdminSid = ResolveLocalBuiltInAdminSid();
  /// <summary>
  /// Pins the ancestors of path, then walks depth-first and pins every file and directory below it,
  /// adding each to Entries. The kind seen during enumeration is checked against the opened object
  /// by Pin, so a swapped entry or any reparse point anywhere fails the walk. On failure all
  /// handles taken so far are released before rethrowing.
  /// </summary>
  private static Tree ReadTree(string path, Verification context) {
    Tree tree = new Tree();
    try {
      if (context != null) context.Target = path; tree.PinAncestors(path, context);
      DirectoryInfo root = new DirectoryInfo(path); tree.Entries.Add(root);
      Stack<DirectoryInfo> directories = new Stack<DirectoryInfo>(); directories.Push(root);
      while (directories.Count != 0) {
        DirectoryInfo directory = directories.Pop(); if (context != null) context.Target = directory.FullName;
        foreach (FileSystemInfo entry in directory.GetFileSystemInfos()) {
          if (context != null) context.Target = entry.FullName;
          bool isDirectory = (entry.Attributes & FileAttributes.Directory) != 0;
          tree.Pin(entry.FullName, isDirectory); tree.Entries.Add(entry);
          if (isDirectory) directories.Push(new DirectoryInfo(entry.FullName));
        }
      }
      return tree;
    } catch { tree.Dispose(); throw; }
  }
  /// <summary>
  /// Lighter readiness walk: pins the ancestors and root, and for the runtime directory (code
  /// false) stops there. For the code directory it pins only the direct children, allowing one
  /// subdirectory named exactly state plus Allowed files and trusted-files.json, and requires state
  /// to exist; nothing inside state is visited. Unlike ReadTree, context must not be null here.
  /// </summary>
  private static Tree ReadBoundary(string path, Verification context, bool code) {
    Tree tree = new Tree();
    try {
      context.Target = path; tree.PinAncestors(path, context);
      DirectoryInfo root = new DirectoryInfo(path); tree.Entries.Add(root);
      if (!code) return tree;
      bool stateFound = false;
      foreach (FileSystemInfo entry in root.GetFileSystemInfos()) {
        context.Target = entry.FullName; bool isDirectory = (entry.Attributes & FileAttributes.Directory) != 0;
        tree.Pin(entry.FullName, isDirectory);
        if (isDirectory) {
          // The comparison is ordinal, so a directory named State is rejected.
          if (entry.Name != "state") throw Untrusted("TUN_UNTRUSTED_CODE_TREE");
          stateFound = true;
        } else if (!Allowed(entry.Name, path) && entry.Name != "trusted-files.json") throw Untrusted("TUN_UNTRUSTED_CODE_TREE");
        tree.Entries.Add(entry);
      }
      if (!stateFound) throw new DirectoryNotFoundException("TUN_DEPLOYMENT_MISSING");
      return tree;
    } catch { tree.Dispose(); throw; }
  }
  /// <summary>
  /// Returns false only when the open fails with not-found or path-not-found; any other open error
  /// or failed validation throws, so a reparse point at path is an error, not missing.
  /// </summary>
  private static bool Exists(string path, out bool directory) {
    directory = false; FileInfo info; using (SafeFileHandle handle = Open(path, 0x80, 3, out info, true)) { if (handle == null) return false; directory = (info.Attributes & 0x10u) != 0; return true; }
  }
  /// <summary>
  /// Walks up to the nearest existing path, then: if that is path itself and a directory, validates
  /// the whole tree below it; if it is an ancestor directory, validates only the chain down to it;
  /// if it is a file, validates its parents and the file. Example: for C:\A\B\new.txt where only
  /// C:\A exists, C:\ and C:\A are pinned.
  /// </summary>
  public static void AssertNoReparse(string path) {
    path = FullPath(path); string existing = path; bool directory;
    while (!Exists(existing, out directory)) { string parent = Path.GetDirectoryName(existing); if (string.IsNullOrEmpty(parent) || Same(parent, existing)) break; existing = parent; }
    if (directory) { if (existing == path) using (ReadTree(path, null)) { } else using (Tree ancestors = new Tree()) ancestors.PinAncestors(existing, null); }
    else using (Tree missing = new Tree()) { missing.PinAncestors(Path.GetDirectoryName(existing), null); missing.Pin(existing, false); }
  }
  /// <summary>
  /// Every component of the path must exist as a directory with no reparse point, or this throws.
  /// </summary>
  internal static void AssertPlainDirectory(string path) { using (Tree tree = new Tree()) tree.PinAncestors(FullPath(path), null); }
  /// <summary>
  /// Pins the parent chain, opens the file by handle for reading, rejects directories and hashes
  /// the bytes through that same handle, returning 64 lowercase hex characters, the form ValidHash
  /// accepts.
  /// </summary>
  public static string Hash(string path) {
    path = FullPath(path); using (Tree tree = new Tree()) { tree.PinAncestors(Path.GetDirectoryName(path), null); FileInfo info; using (SafeFileHandle handle = Open(path, 0x80000000u, 1, out info))
    { if ((info.Attributes & 0x10u) != 0) throw Untrusted("TUN_UNTRUSTED_DIRECTORY"); using (FileStream stream = new FileStream(handle, FileAccess.Read)) using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant(); } }
  }
  /// <summary>
  /// Reads through a validated handle but pins no ancestors itself. Directories and files whose
  /// combined high and low size words exceed 1048576 bytes are rejected as TUN_UNTRUSTED_MANIFEST;
  /// UTF-8 is assumed with BOM detection.
  /// </summary>
  private static string ReadText(string path) {
    FileInfo info; using (SafeFileHandle handle = Open(path, 0x80000000u, 1, out info)) { if ((info.Attributes & 0x10u) != 0 || (((ulong)info.SizeHigh << 32) | info.SizeLow) > 1048576) throw Untrusted("TUN_UNTRUSTED_MANIFEST"); using (FileStream stream = new FileStream(handle, FileAccess.Read)) using (StreamReader reader = new StreamReader(stream, Encoding.UTF8, true)) return reader.ReadToEnd(); }
  }
  /// <summary>
  /// Accepts only SIDs of the forms S-1-5-21-a-b-c-d or S-1-12-1-a-b-c-d with exactly four numeric
  /// parts after the prefix, each fitting a uint, that SecurityIdentifier also parses. Example:
  /// S-1-5-21-1-2-3-1001 passes, while S-1-5-18 and a part of 4294967296 fail.
  /// </summary>
  private static bool ValidSid(string sid) { if (sid == null || !Regex.IsMatch(sid, "^(S-1-5-21-[0-9]+-[0-9]+-[0-9]+-[0-9]+|S-1-12-1-[0-9]+-[0-9]+-[0-9]+-[0-9]+)$")) return false;
    string[] parts = sid.Split('-'); for (int i = 4; i < parts.Length; i++) { uint ignore; if (!uint.TryParse(parts[i], NumberStyles.None, CultureInfo.InvariantCulture, out ignore)) return false; }
    try { new SecurityIdentifier(sid); return true; } catch (ArgumentException) { return false; }
  }
  /// <summary>
  /// Exactly five names qualify, compared case-sensitively, and the service binary among them
  /// depends on the layout of codeDir.
  /// </summary>
  private static bool Allowed(string name, string codeDir) { return name == "tun_elevated_host.ps1" || name == ServiceExecutable(codeDir) || name == CoreLibrary || name == LegacyCoreLibrary || name == "wintun.dll"; }
  private static bool ValidHash(string hash) { return hash != null && Regex.IsMatch(hash, "^[0-9a-fA-F]{64}$"); }
  /// <summary>
  /// Any read, size or JSON error, or a top-level value that is not an object, becomes
  /// TUN_UNTRUSTED_MANIFEST.
  /// </summary>
  private static Dictionary<string, object> ReadManifest(string codeDir) {
    Dictionary<string, object> manifest;
    try { manifest = new JavaScriptSerializer().DeserializeObject(ReadText(Path.Combine(codeDir, "trusted-files.json"))) as Dictionary<string, object>; } catch { throw Untrusted("TUN_UNTRUSTED_MANIFEST"); }
    if (manifest == null) throw Untrusted("TUN_UNTRUSTED_MANIFEST");
    return manifest;
  }
  /// <summary>
  /// Exactly one of the two core library names must be listed; both or neither is rejected.
  /// </summary>
  private static string ManifestCoreLibrary(Dictionary<string, object> files) {
    bool current = files.ContainsKey(CoreLibrary), legacy = files.ContainsKey(LegacyCoreLibrary);
    if (current == legacy) throw Untrusted("TUN_UNTRUSTED_MANIFEST"); if (!current) return LegacyCoreLibrary; return CoreLibrary;
  }
  /// <summary>
  /// Requires schema 1 and a non-empty files map that names the host script, the service binary and
  /// the one core library. Every listed name must be Allowed with a valid hash equal to the file's
  /// current SHA-256; a listed but absent file becomes TUN_UNTRUSTED_FILE_HASH:name. Every .dll,
  /// .exe or .ps1 in entries must be listed, matched by file name.
  /// </summary>
  private static void AssertManifestFiles(string codeDir, Dictionary<string, object> manifest, List<FileSystemInfo> entries) {
    object schema = Value(manifest, "schema"); Dictionary<string, object> files = Value(manifest, "files") as Dictionary<string, object>;
    // JavaScriptSerializer gives int for small whole numbers, so only an integer 1 passes here.
    if (!(schema is int) || (int)schema != 1 || files == null || files.Count == 0) throw Untrusted("TUN_UNTRUSTED_MANIFEST");
    foreach (string required in new[] { "tun_elevated_host.ps1", ServiceExecutable(codeDir), ManifestCoreLibrary(files) }) if (!files.ContainsKey(required)) throw Untrusted("TUN_UNTRUSTED_MANIFEST");
    foreach (KeyValuePair<string, object> item in files) {
      if (!Allowed(item.Key, codeDir) || !ValidHash(item.Value as string)) throw Untrusted("TUN_UNTRUSTED_MANIFEST");
      string actual; try { actual = Hash(Path.Combine(codeDir, item.Key)); } catch (FileNotFoundException) { throw Untrusted("TUN_UNTRUSTED_FILE_HASH:" + item.Key); }
      if (!Same(actual, (string)item.Value)) throw Untrusted("TUN_UNTRUSTED_FILE_HASH:" + item.Key);
    }
    foreach (FileSystemInfo entry in entries) { string extension = entry.Extension; if (!(entry is DirectoryInfo) && (Same(extension, ".dll") || Same(extension, ".exe") || Same(extension, ".ps1")) && !files.ContainsKey(entry.Name)) throw Untrusted("TUN_UNTRUSTED_MANIFEST"); }
  }
  /// <summary>
  /// Runs the full manifest check and discards the manifest, throwing on any failure.
  /// </summary>
  public static void AssertTrustedManifest(string codeDir, string expectedWorkDir = null) { ReadTrustedManifest(codeDir, expectedWorkDir); }
  internal static string ReadTrustedManifestUserSid(string codeDir, string workDir) {
    string sid = Value(ReadTrustedManifest(codeDir, workDir), "userSid") as string;
    if (!ValidSid(sid)) throw Untrusted("TUN_UNTRUSTED_MANIFEST");
    return sid;
  }
  /// <summary>
  /// Full check without the SCM stage: walks and pins the code tree, checks every entry's ACL with
  /// no extra writer and every ancestor with ancestor rules, then validates the manifest and file
  /// hashes. With expectedWorkDir, the manifest's runtimePath must normalize to it, else
  /// TUN_DEPLOYMENT_MIGRATION_REQUIRED. The tree stays pinned until the manifest is returned.
  /// </summary>
  private static Dictionary<string, object> ReadTrustedManifest(string codeDir, string expectedWorkDir) {
    codeDir = FullPath(codeDir); using (Tree tree = ReadTree(codeDir, null)) { foreach (FileSystemInfo entry in tree.Entries) AssertAcl(entry.FullName, false, null); for (DirectoryInfo parent = new DirectoryInfo(codeDir).Parent; parent != null; parent = parent.Parent) AssertAcl(parent.FullName, true, null); Dictionary<string, object> manifest = ReadManifest(codeDir); AssertManifestFiles(codeDir, manifest, tree.Entries); if (expectedWorkDir != null) { string manifestRuntime = Value(manifest, "runtimePath") as string; if (manifestRuntime == null || !Same(FullPath(manifestRuntime), FullPath(expectedWorkDir))) throw Untrusted("TUN_DEPLOYMENT_MIGRATION_REQUIRED"); } return manifest; }
  }
  /// <summary>
  /// The requested path must normalize to exactly codeDir\libspeed.dll, and the manifest must list
  /// that name, so a deployment still on the legacy core library is refused.
  /// </summary>
  public static string ResolveTrustedLibrary(string requestedPath, string codeDir) {
    codeDir = FullPath(codeDir); string expected = Path.Combine(codeDir, CoreLibrary);
    if (!Same(FullPath(requestedPath), expected)) throw Untrusted("TUN_UNTRUSTED_LIBRARY_PATH");
    Dictionary<string, object> files = Value(ReadTrustedManifest(codeDir, null), "files") as Dictionary<string, object>; if (!files.ContainsKey(CoreLibrary)) throw Untrusted("TUN_UNTRUSTED_MANIFEST"); return expected;
  }
  /// <summary>
  /// A null SID matches nothing, so an ownerless object is never trusted; writerSid widens the set
  /// only for runtime checks.
  /// </summary>
  private static bool Trusted(string sid, string writerSid) { return sid == SystemSid || sid == Administrators || sid == TrustedInstaller || (!string.IsNullOrEmpty(LocalBuiltInAdminSid) && sid == LocalBuiltInAdminSid) || (!string.IsNullOrEmpty(writerSid) && sid == writerSid); }
  private static bool IsVolumeRoot(string path) { return new DirectoryInfo(FullPath(path)).Parent == null; }
  /// <summary>
  /// Attaches a diagnostic under the ArkAclFailure data key, which VerifyCore copies into
  /// aclFailure. The mask goes through uint before long so it stays non-negative: an int mask of -1
  /// is reported as 4294967295.
  /// </summary>
  private static IOException AclFailure(string reason, string path, string owner, bool ancestor, CommonAce rule) {
    IOException exception = Untrusted(reason);
    exception.Data["ArkAclFailure"] = new Dictionary<string, object> { { "path", path }, { "ownerSid", owner }, { "ancestor", ancestor }, { "aceSid", rule == null ? null : rule.SecurityIdentifier.Value }, { "rightsMask", rule == null ? 0L : (long)(uint)rule.AccessMask }, { "inherited", rule != null && rule.IsInherited }, { "inheritanceFlags", (int)(rule == null ? InheritanceFlags.None : rule.InheritanceFlags) }, { "propagationFlags", (int)(rule == null ? PropagationFlags.None : rule.PropagationFlags) } };
    return exception;
  }
  /// <summary>
  /// Reads owner and DACL; the owner must pass Trusted and a null DACL is rejected. Inherit-only
  /// ACEs are skipped as they do not apply to this object, deny ACEs are skipped, any ACE other
  /// than plain or callback allow is rejected, and an allow ACE for an untrusted SID fails if it
  /// carries any bit of the mask below. The OWNER RIGHTS SID S-1-3-4 is judged as the owner.
  /// </summary>
  internal static void AssertAcl(string path, bool ancestor, string writerSid) {
    AccessControlSections accessSections = AccessControlSections.Access | AccessControlSections.Owner; ObjectSecurity security = Directory.Exists(path) ? (ObjectSecurity)Directory.GetAccessControl(path, accessSections) : File.GetAccessControl(path, accessSections);
    RawSecurityDescriptor descriptor = new RawSecurityDescriptor(security.GetSecurityDescriptorBinaryForm(), 0); string owner = descriptor.Owner == null ? null : descriptor.Owner.Value;
    if (!Trusted(owner, writerSid)) throw AclFailure("TUN_UNTRUSTED_OWNER", path, owner, ancestor, null); if (descriptor.DiscretionaryAcl == null) throw AclFailure("TUN_UNTRUSTED_PERMISSIONS", path, owner, ancestor, null);
    // Entries are tested with the widest mask and ancestors with a narrower one; a volume root's
    // mask leaves out one further bit (0x10000) that other ancestors are tested for.
    uint dangerous = ancestor ? (IsVolumeRoot(path) ? 0x100C0040u : 0x100D0040u) : 0x500D0156u;
    AceEnumerator rules = descriptor.DiscretionaryAcl.GetEnumerator();
    for (; rules.MoveNext(); ) { GenericAce generic = rules.Current; if ((generic.AceFlags & AceFlags.InheritOnly) != 0) continue; switch (generic.AceType) { case AceType.AccessDenied: case AceType.AccessDeniedCallback: continue; default: CommonAce ace = generic as CommonAce; if ((generic.AceType != AceType.AccessAllowed && generic.AceType != AceType.AccessAllowedCallback) || ace == null) throw AclFailure("TUN_UNTRUSTED_PERMISSIONS", path, owner, ancestor, null); string sid = ace.SecurityIdentifier.Value; if (!Trusted(sid == "S-1-3-4" ? owner : sid, writerSid) && (ace.AccessMask & (int)dangerous) != 0) throw AclFailure("TUN_UNTRUSTED_PERMISSIONS", path, owner, ancestor, ace); break; } }
  }
  /// <summary>
  /// The type must be exactly 0x10, the binary path must be codeDir plus the service executable
  /// with or without surrounding quotes and no arguments, and the account must be LocalSystem in
  /// either spelling.
  /// </summary>
  private static void AssertServiceConfiguration(string codeDir, uint type, string configured, string account) {
    string executable = Path.Combine(codeDir, ServiceExecutable(codeDir)); if (type != 0x10 || (!Same(configured, executable) && !Same(configured, "\"" + executable + "\"")) || (!Same(account, "LocalSystem") && !Same(account, "NT AUTHORITY\\SYSTEM"))) throw Untrusted("TUN_UNTRUSTED_SERVICE");
  }
  /// <summary>
  /// Opens the SCM and the service, sizes the configuration with a first QueryServiceConfig call
  /// that is expected to fail with 122, then reads it into unmanaged memory and checks it. A
  /// missing service (1060) is untrusted; other errors become Win32Exception. The buffer and both
  /// handles are freed in finally blocks.
  /// </summary>
  public static void AssertService(string codeDir) {
    IntPtr manager = OpenSCManager(null, null, 1u); if (manager == IntPtr.Zero) throw new Win32Exception(Marshal.GetLastWin32Error()); try {
      IntPtr service = OpenService(manager, RegisteredServiceName(codeDir), 1u); if (service == IntPtr.Zero) { int error = Marshal.GetLastWin32Error(); if (error == 1060) throw Untrusted("TUN_UNTRUSTED_SERVICE"); throw new Win32Exception(error); } try {
        uint needed; if (!QueryServiceConfig(service, IntPtr.Zero, 0, out needed)) { int error = Marshal.GetLastWin32Error(); if (error != 122) throw new Win32Exception(error); }
        // A zero or over-65536 size is rejected before allocation, which also keeps the int cast
        // in range; the string pointers point into the buffer, so they are read before it is
        // freed.
        if (needed == 0 || needed > 65536) throw Untrusted("TUN_UNTRUSTED_SERVICE"); IntPtr buffer = Marshal.AllocHGlobal((int)needed); try { if (!QueryServiceConfig(service, buffer, needed, out needed)) throw new Win32Exception(Marshal.GetLastWin32Error()); ScmConfig config = (ScmConfig)Marshal.PtrToStructure(buffer, typeof(ScmConfig)); AssertServiceConfiguration(codeDir, config.Type, Marshal.PtrToStringUni(config.Binary), Marshal.PtrToStringUni(config.Account)); } finally { Marshal.FreeHGlobal(buffer); }
      } finally { CloseServiceHandle(service); }
    } finally { CloseServiceHandle(manager); }
  }
  /// <summary>
  /// Returns null both for a missing key and for a stored null; callers cannot tell them apart.
  /// </summary>
  private static object Value(Dictionary<string, object> source, string key) { object value; return source.TryGetValue(key, out value) ? value : null; }
  /// <summary>
  /// Staging is the sibling codeDir plus -Staging, e.g. C:\App\Code gives C:\App\Code-Staging. Pins
  /// its chain, checks staging's ACL as an entry and each ancestor's as an ancestor; the caller
  /// must dispose the returned Tree.
  /// </summary>
  private static Tree PinDeploymentRoot(string codeDir) {
    string staging = FullPath(codeDir) + "-Staging";
    Tree tree = new Tree();
    try {
      tree.PinAncestors(staging);
      AssertAcl(staging, false, null);
      for (DirectoryInfo parent = new DirectoryInfo(staging).Parent; parent != null; parent = parent.Parent) AssertAcl(parent.FullName, true, null);
      return tree;
    } catch {
      tree.Dispose();
      throw;
    }
  }
  /// <summary>
  /// True only when staging is a directory and deployment.pending exists in it as a file with a
  /// trusted ACL; missing staging or checkpoint gives false, wrong kinds throw.
  /// </summary>
  private static bool DeploymentPending(string codeDir) {
    string staging = FullPath(codeDir) + "-Staging"; bool directory; if (!Exists(staging, out directory)) return false; if (!directory) throw Untrusted("TUN_UNTRUSTED_DIRECTORY");
    using (Tree rootTree = PinDeploymentRoot(codeDir)) { string checkpoint = Path.Combine(staging, "deployment.pending"); if (!Exists(checkpoint, out directory)) return false; if (directory) throw Untrusted("TUN_UNTRUSTED_DIRECTORY"); rootTree.Pin(checkpoint, false); AssertAcl(checkpoint, false, null); return true; }
  }
  /// <summary>
  /// Does nothing further when the checkpoint already exists beyond an ACL check. Otherwise creates
  /// it with CreateNew and a protected DACL owned by Administrators, full control for
  /// Administrators and SYSTEM and read/execute for the Users SID S-1-5-32-545, writes one byte
  /// with write-through and rechecks the ACL. Staging must already exist, since PinDeploymentRoot
  /// pins it.
  /// </summary>
  internal static void BeginDeployment(string codeDir) {
    string staging = FullPath(codeDir) + "-Staging";
    using (PinDeploymentRoot(codeDir)) {
    string checkpoint = Path.Combine(staging, "deployment.pending"); bool directory;
    if (Exists(checkpoint, out directory)) { if (directory) throw Untrusted("TUN_UNTRUSTED_DIRECTORY"); AssertAcl(checkpoint, false, null); return; }
    FileSecurity security = new FileSecurity(); security.SetAccessRuleProtection(true, false); security.SetOwner(new SecurityIdentifier(Administrators));
    foreach (string sid in new[] { Administrators, SystemSid }) security.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(sid), FileSystemRights.FullControl, AccessControlType.Allow));
    security.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier("S-1-5-32-545"), FileSystemRights.ReadAndExecute, AccessControlType.Allow));
    using (FileStream stream = new FileStream(checkpoint, FileMode.CreateNew, FileSystemRights.Write, FileShare.Read, 4096, FileOptions.WriteThrough, security)) { stream.WriteByte(1); stream.Flush(true); }
    AssertAcl(checkpoint, false, null);
    }
  }
  /// <summary>
  /// Missing staging or a missing checkpoint is a no-op; the checkpoint's ACL is checked before it
  /// is deleted.
  /// </summary>
  private static void ClearDeploymentPending(string codeDir) {
    string staging = FullPath(codeDir) + "-Staging"; bool directory; if (!Exists(staging, out directory)) return; if (!directory) throw Untrusted("TUN_UNTRUSTED_DIRECTORY");
    using (PinDeploymentRoot(codeDir)) { string checkpoint = Path.Combine(staging, "deployment.pending"); if (!Exists(checkpoint, out directory)) return; if (directory) throw Untrusted("TUN_UNTRUSTED_DIRECTORY"); AssertAcl(checkpoint, false, null); File.Delete(checkpoint); }
  }
  internal static string ReadLegacyMigration(string codeDir) {
    return ReadMigrationCheckpoint(codeDir, LegacyMigrationFile);
  }
  internal static string ReadFlatMigration(string codeDir) {
    return ReadMigrationCheckpoint(codeDir, FlatMigrationFile) ?? ReadMigrationCheckpoint(codeDir, PreviousFlatMigrationFile);
  }
  /// <summary>
  /// Returns null when staging or the checkpoint is absent; otherwise the checkpoint is pinned
  /// under the staging chain, ACL-checked and read whole, limited to 1 MiB by ReadText.
  /// </summary>
  private static string ReadMigrationCheckpoint(string codeDir, string name) {
    string staging = FullPath(codeDir) + "-Staging"; bool directory; if (!Exists(staging, out directory)) return null; if (!directory) throw Untrusted("TUN_UNTRUSTED_DIRECTORY");
    using (Tree root = PinDeploymentRoot(codeDir)) { string checkpoint = Path.Combine(staging, name); if (!Exists(checkpoint, out directory)) return null; if (directory) throw Untrusted("TUN_UNTRUSTED_DIRECTORY"); root.Pin(checkpoint, false); AssertAcl(checkpoint, false, null); return ReadText(checkpoint); }
  }
  internal static void WriteLegacyMigration(string codeDir, string value) {
    WriteMigrationCheckpoint(codeDir, LegacyMigrationFile, value);
  }
  internal static void WriteFlatMigration(string codeDir, string value) {
    WriteMigrationCheckpoint(codeDir, FlatMigrationFile, value);
  }
  /// <summary>
  /// Writes UTF-8 without BOM to a uniquely named temporary in staging with write-through, gives it
  /// the read-only protected ACL, then moves it over the checkpoint with replace and write-through
  /// flags, so the checkpoint is swapped in one move. The finally block removes the temporary only
  /// if it was not moved.
  /// </summary>
  private static void WriteMigrationCheckpoint(string codeDir, string name, string value) {
    string staging = FullPath(codeDir) + "-Staging";
    using (PinDeploymentRoot(codeDir)) {
      string checkpoint = Path.Combine(staging, name);
      string temporary = checkpoint + "." + Guid.NewGuid().ToString("N") + ".tmp";
      try {
        using (FileStream stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough)) {
          byte[] bytes = new UTF8Encoding(false).GetBytes(value); stream.Write(bytes, 0, bytes.Length); stream.Flush(true);
        }
        SetOneAcl(staging, new System.IO.FileInfo(temporary), null, true);
        if (!MoveFileEx(temporary, checkpoint, 0x1 | 0x8)) throw new Win32Exception(Marshal.GetLastWin32Error());
      } finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }
  }
  internal static void ClearLegacyMigration(string codeDir) {
    ClearMigrationCheckpoint(codeDir, LegacyMigrationFile);
  }
  /// <summary>
  /// Both the previous and current flat names are removed, so either one left behind stops counting
  /// as pending.
  /// </summary>
  internal static void ClearFlatMigration(string codeDir) {
    ClearMigrationCheckpoint(codeDir, PreviousFlatMigrationFile);
    ClearMigrationCheckpoint(codeDir, FlatMigrationFile);
  }
  private static void ClearMigrationCheckpoint(string codeDir, string name) {
    string staging = FullPath(codeDir) + "-Staging"; bool directory; if (!Exists(staging, out directory)) return; if (!directory) throw Untrusted("TUN_UNTRUSTED_DIRECTORY");
    using (PinDeploymentRoot(codeDir)) { string checkpoint = Path.Combine(staging, name); if (!Exists(checkpoint, out directory)) return; if (directory) throw Untrusted("TUN_UNTRUSTED_DIRECTORY"); AssertAcl(checkpoint, false, null); File.Delete(checkpoint); }
  }
  // 完整验证仍是管理员安装路径的权威边界；readiness 只负责安全的状态自愈。
  public static Dictionary<string, object> Verify(string codeDir, string workDir, string userSid, int protocol, Dictionary<string, string> expected) {
    // Full mode walks both trees completely and also hashes the manifest so MarkVerifiedManifest
    // can detect a later change.
    return VerifyCore(codeDir, workDir, userSid, protocol, expected, false, false);
  }
  /// <summary>
  /// With autoFullVerification, cases that need a full run continue into Verify instead of
  /// returning TUN_FULL_VERIFICATION_REQUIRED.
  /// </summary>
  public static Dictionary<string, object> VerifyReadiness(string codeDir, string workDir, string userSid, int protocol, Dictionary<string, string> expected, bool autoFullVerification = false) {
    return VerifyCore(codeDir, workDir, userSid, protocol, expected, true, autoFullVerification);
  }
  /// <summary>
  /// Runs the stages in a fixed order and returns a result dictionary instead of throwing. Field
  /// mismatches are collected rather than thrown, so the deployment's own trust can still be
  /// established; at the end a userSid or runtimePath mismatch asks for install, other mismatches
  /// for update, and none for reuse. Any exception is mapped to a TUN_ code and an action in the
  /// catch block.
  /// </summary>
  private static Dictionary<string, object> VerifyCore(string codeDir, string workDir, string userSid, int protocol, Dictionary<string, string> expected, bool readiness, bool autoFullVerification) {
    Verification context = new Verification();
    context.Mode = readiness ? "readiness" : "full";
    try {
      // protocol must be positive; expected must be non-null but may be empty.
      codeDir = FullPath(codeDir); workDir = FullPath(workDir); if (!ValidSid(userSid) || protocol <= 0 || expected == null) throw Untrusted("TUN_VERIFICATION_INPUT_INVALID");
      // Expected keys must be Allowed names other than the legacy core library, each with a
      // 64-digit hex hash.
      foreach (KeyValuePair<string, string> item in expected) if (item.Key == LegacyCoreLibrary || !Allowed(item.Key, codeDir) || !ValidHash(item.Value)) throw Untrusted("TUN_VERIFICATION_INPUT_INVALID");
      if (readiness) {
        // Readiness first times the pending check under the manifest stage, targeting the
        // checkpoint path.
        context.Start("manifest", Path.Combine(codeDir + "-Staging", "deployment.pending"));
        if (DeploymentPending(codeDir)) {
          if (autoFullVerification) {
            context.CompletePrefix();
            // The nested full result is returned with this readiness run merged in by
            // IncludePrefix.
            return context.IncludePrefix(Verify(codeDir, workDir, userSid, protocol, expected), "pendingDeployment");
          }
          context.Action = "fail";
          return context.Result(false, "TUN_FULL_VERIFICATION_REQUIRED", protocol);
        }
      }
      context.Start("codeTree", codeDir);
      // Readiness uses the shallow boundary walk; full mode pins the entire tree.
      using (Tree code = readiness ? ReadBoundary(codeDir, context, true) : ReadTree(codeDir, context)) {
        context.Start("codeAcl", codeDir);
        foreach (FileSystemInfo entry in code.Entries) { context.Target = entry.FullName; AssertAcl(entry.FullName, false, null); }
        for (DirectoryInfo parent = new DirectoryInfo(codeDir).Parent; parent != null; parent = parent.Parent) { context.Target = parent.FullName; AssertAcl(parent.FullName, true, null); }
        string manifestPath = Path.Combine(codeDir, "trusted-files.json"); context.Start("manifest", manifestPath);
        Dictionary<string, object> manifest = ReadManifest(codeDir);
        // Captured while the tree is pinned, right after the manifest is parsed; readiness leaves
        // it null.
        string manifestHash = readiness ? null : Hash(manifestPath);
        object schema = Value(manifest, "schema"); if (!(schema is int) || (int)schema != 1) { context.Mismatches.Add("schema"); throw Untrusted("TUN_UNTRUSTED_MANIFEST"); }
        Dictionary<string, object> files = Value(manifest, "files") as Dictionary<string, object>;
        string trustedSid = Value(manifest, "userSid") as string;
        object rawProtocol = Value(manifest, "protocol");
        // protocol may arrive as int or long and must lie in 1..int.MaxValue, so 2147483648 is
        // rejected as an untrusted manifest.
        if (files == null || files.Count == 0 || !ValidSid(trustedSid) || (!(rawProtocol is int) && !(rawProtocol is long) || (Convert.ToInt64(rawProtocol) <= 0 || Convert.ToInt64(rawProtocol) > int.MaxValue))) throw Untrusted("TUN_UNTRUSTED_MANIFEST");
        context.ActualProtocol = Convert.ToInt32(rawProtocol);
        // Readiness trusts only a manifest carrying verificationPolicy 1, which
        // MarkVerifiedManifest writes; otherwise it goes to full verification or fails.
        if (readiness && (!(Value(manifest, "verificationPolicy") is int) || (int)Value(manifest, "verificationPolicy") != 1)) {
          if (autoFullVerification) {
            context.CompletePrefix();
            return context.IncludePrefix(Verify(codeDir, workDir, userSid, protocol, expected), "missingVerificationPolicy");
          }
          context.Action = "fail";
          return context.Result(false, "TUN_FULL_VERIFICATION_REQUIRED", protocol);
        }
        if (trustedSid != userSid) context.Mismatches.Add("userSid");
        if (context.ActualProtocol != protocol) context.Mismatches.Add("protocol");
        // A missing or malformed runtimePath makes the manifest itself untrusted rather than a
        // mismatch.
        string manifestRuntime; try { manifestRuntime = FullPath(Value(manifest, "runtimePath") as string); } catch { throw Untrusted("TUN_UNTRUSTED_MANIFEST"); }
        if (!Same(manifestRuntime, workDir)) context.Mismatches.Add("runtimePath");
        // Throws here when the manifest lists both core libraries or neither.
        string serviceExecutable = ServiceExecutable(codeDir); string manifestCore = ManifestCoreLibrary(files);
        foreach (string required in new[] { "tun_elevated_host.ps1", serviceExecutable }) if (!files.ContainsKey(required)) throw Untrusted("TUN_UNTRUSTED_MANIFEST");
        // An expected file whose manifest hash differs or is absent is marked changed; manifest
        // files not in expected are not reported here.
        foreach (KeyValuePair<string, string> item in expected) {
          string actual = Value(files, item.Key) as string;
          if (actual == null || !Same(actual, item.Value)) { context.Changed.Add(item.Key); context.Mismatches.Add("file:" + item.Key); }
        }
        // A manifest still on the legacy core library while libspeed.dll is expected reports the
        // legacy file as changed.
        if (expected.ContainsKey(CoreLibrary) && manifestCore == LegacyCoreLibrary) { context.Changed.Add(LegacyCoreLibrary); context.Mismatches.Add("file:" + LegacyCoreLibrary); }
        // When the full set of three is expected without wintun.dll but the manifest lists it,
        // wintun.dll is reported as changed so the deployment is updated.
        if (expected.ContainsKey("tun_elevated_host.ps1") && expected.ContainsKey(serviceExecutable) && expected.ContainsKey(CoreLibrary) && files.ContainsKey("wintun.dll") && !expected.ContainsKey("wintun.dll")) { context.Changed.Add("wintun.dll"); context.Mismatches.Add("file:wintun.dll"); }
        // Any mismatch in readiness hands off to full verification whether or not
        // autoFullVerification is set.
        if (readiness && context.Mismatches.Count != 0) {
          context.CompletePrefix();
          return context.IncludePrefix(Verify(codeDir, workDir, userSid, protocol, expected), "deploymentMismatch");
        }
        context.Start("fileHashes", codeDir);
        // Hash checks cover the entries walked above, so readiness checks only top-level files.
        AssertManifestFiles(codeDir, manifest, code.Entries);
        context.Start("runtimeTree", manifestRuntime);
        // The runtime tree is read from the manifest's runtimePath, not workDir, so the directory
        // actually in use is checked even when the two differ.
        using (Tree runtime = readiness ? ReadBoundary(manifestRuntime, context, false) : ReadTree(manifestRuntime, context)) {
          context.Start("runtimeAcl", manifestRuntime);
          // The manifest's user SID is accepted as an owner or writer in the runtime tree and its
          // ancestors.
          foreach (FileSystemInfo entry in runtime.Entries) { context.Target = entry.FullName; AssertAcl(entry.FullName, false, trustedSid); }
          for (DirectoryInfo parent = new DirectoryInfo(manifestRuntime).Parent; parent != null; parent = parent.Parent) { context.Target = parent.FullName; AssertAcl(parent.FullName, true, trustedSid); }
          context.Start("scm", RegisteredServiceName(codeDir));
          AssertService(codeDir);
        }
        // Set only after every stage passed; mismatches found earlier still decide the action
        // below.
        context.DeploymentTrusted = true;
        // The failure is attributed to the manifest stage and path even though scm is the open
        // stage, which Result handles.
        if (context.Mismatches.Contains("userSid") || context.Mismatches.Contains("runtimePath")) {
          context.Action = "install"; return context.Result(false, "TUN_DEPLOYMENT_MIGRATION_REQUIRED", protocol, "manifest", manifestPath);
        }
        if (context.Mismatches.Count != 0) {
          context.Action = "update"; return context.Result(false, "TUN_OUTDATED_DEPLOYMENT", protocol, "manifest", manifestPath);
        }
        context.Action = "reuse";
        Dictionary<string, object> result = context.Result(true, null, protocol);
        // Only a successful full run is wrapped in FullVerifiedResult, the object
        // MarkVerifiedManifest requires.
        return readiness ? result : new FullVerifiedResult(result, codeDir, workDir, userSid, protocol, expected, manifestHash);
      }
    } catch (Exception exception) {
      // Null unless the exception came from AclFailure.
      context.AclDiagnostic = exception.Data["ArkAclFailure"];
      // Messages like TUN_UNTRUSTED_FILE_HASH:wintun.dll give code TUN_UNTRUSTED_FILE_HASH and
      // target codeDir\wintun.dll; other messages fall back to the type-based codes below.
      string code = "TUN_VERIFICATION_ERROR"; Match typed = Regex.Match(exception.Message, "^(TUN_[A-Z_]+)(?::([a-zA-Z0-9_.-]+))?$");
      if (typed.Success) { code = typed.Groups[1].Value; if (code == "TUN_UNTRUSTED_FILE_HASH" && typed.Groups[2].Success) context.Target = Path.Combine(codeDir, typed.Groups[2].Value); }
      else if (exception is FileNotFoundException || exception is DirectoryNotFoundException) code = "TUN_DEPLOYMENT_MISSING";
      else if ((exception is UnauthorizedAccessException) || (exception.InnerException is UnauthorizedAccessException) || (exception is Win32Exception && ((Win32Exception)exception).NativeErrorCode == 5)) code = "TUN_VERIFICATION_ACCESS_DENIED";
      context.DeploymentTrusted = false;
      // Untrusted or missing deployments call for install; access and other errors only fail.
      context.Action = code.StartsWith("TUN_UNTRUSTED_", StringComparison.Ordinal) || code == "TUN_DEPLOYMENT_MISSING" ? "install" : "fail";
      return context.Result(false, code, protocol);
    }
  }
  // 指纹不是提权事实源；只有当前调用重新通过 SCM、ACL、全树 hash 和 SID 边界后，
  // 才签发受控验证页把它持久化为 v1。旧 v0、被篡改或内存结果都会回到 full。
  internal static void MarkVerifiedManifest(
    string codeDir,
    string workDir,
    string userSid,
    int protocol,
    Dictionary<string, string> expected,
    Dictionary<string, object> verifiedResult
  ) {
    // Requires the FullVerifiedResult object itself from a successful full run (trusted,
    // deploymentTrusted, reuse) whose stored paths, SID, protocol and expected hashes equal the
    // arguments; a plain dictionary with the same keys fails the type test.
    FullVerifiedResult result = verifiedResult as FullVerifiedResult;
    codeDir = FullPath(codeDir);
    workDir = FullPath(workDir);
    if (
      result == null ||
      !Same(result.CodeDir, codeDir) ||
      !Same(result.WorkDir, workDir) ||
      result.UserSid != userSid ||
      result.Protocol != protocol ||
      expected == null ||
      result.Expected.Count != expected.Count ||
      !Equals(Value(result, "trusted"), true) ||
      !Equals(Value(result, "deploymentTrusted"), true) ||
      !Equals(Value(result, "action"), "reuse")
    ) throw Untrusted("TUN_FULL_VERIFICATION_REQUIRED");
    // The expected set must include the host script, the service binary and the current core
    // library.
    foreach (string required in new[] { "tun_elevated_host.ps1", ServiceExecutable(codeDir), CoreLibrary }) {
      if (!expected.ContainsKey(required)) throw Untrusted("TUN_FULL_VERIFICATION_REQUIRED");
    }
    // With equal counts checked above, matching every key and hash makes the two expected maps
    // equal.
    foreach (KeyValuePair<string, string> item in expected) {
      string verified;
      if (!result.Expected.TryGetValue(item.Key, out verified) || !Same(verified, item.Value)) {
        throw Untrusted("TUN_FULL_VERIFICATION_REQUIRED");
      }
    }
    // 写前再做一次无 AV / junction 的快速身份、父目录和 ACL 复查，避免把整树 hash 当作第二次 full verify。
    using (Tree codeRoot = new Tree()) {
      // Pins the code directory chain and rechecks its ACLs without walking or hashing the tree
      // again.
      codeRoot.PinAncestors(codeDir); AssertAcl(codeDir, false, null);
      for (DirectoryInfo parent = new DirectoryInfo(codeDir).Parent; parent != null; parent = parent.Parent) AssertAcl(parent.FullName, true, null);
      string manifestPath = Path.Combine(codeDir, "trusted-files.json");
      AssertAcl(manifestPath, false, null);
      // The manifest must hash to the value captured during the full run; any change since then
      // stops the write.
      if (!Same(Hash(manifestPath), result.ManifestHash)) throw Untrusted("TUN_VERIFIED_MANIFEST_CHANGED");
      Dictionary<string, object> proven = ReadManifest(codeDir);
      Dictionary<string, object> provenFiles = Value(proven, "files") as Dictionary<string, object>;
      // The files map must have exactly as many entries as expected, and schema and protocol are
      // compared as boxed ints, so a value the serializer read as long would not match.
      if (
        provenFiles == null ||
        provenFiles.Count != expected.Count ||
        !Equals(Value(proven, "schema"), 1) ||
        !Equals(Value(proven, "protocol"), protocol) ||
        !Equals(Value(proven, "userSid"), userSid) ||
        !Same(FullPath(Value(proven, "runtimePath") as string), workDir)
      ) throw Untrusted("TUN_VERIFIED_MANIFEST_CHANGED");
      foreach (KeyValuePair<string, string> item in expected) {
        string actual = Value(provenFiles, item.Key) as string;
        if (!Same(actual, item.Value)) throw Untrusted("TUN_VERIFIED_MANIFEST_CHANGED");
      }
      // Already marked: only the pending checkpoint is cleared and the manifest is left untouched.
      if (Equals(Value(proven, "verificationPolicy"), 1)) {
        ClearDeploymentPending(codeDir);
        return;
      }
      // Reserializing rewrites the whole manifest, so its new hash is computed from content below,
      // not from the old file.
      proven["verificationPolicy"] = 1;
      string content = new JavaScriptSerializer().Serialize(proven);
      // The temporary sits in codeDir so File.Replace stays on the same volume; the finally block
      // removes it if the replace did not happen.
      string temporary = Path.Combine(codeDir, ".verify-policy-" + Guid.NewGuid().ToString("N") + ".tmp");
      try {
        using (FileStream stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
        using (StreamWriter writer = new StreamWriter(stream, new UTF8Encoding(false))) writer.Write(content);
        // WriteThrough 会产生额外同步写；临时元数据在下一步原子替换前是自愈空闲态，稍后统一刷新有效目录。
        SetOneAcl(codeDir, new System.IO.FileInfo(temporary), null, true);
        // AVG/文件系统元数据刷新可能短暂占用 manifest；替换失败暂存文件，不会把旧宽权限内容暴露给运行时。
        DateTime deadline = DateTime.UtcNow.AddSeconds(5);
        for (;;) {
          try { File.Replace(temporary, manifestPath, null); break; }
          catch (IOException exception) {
            // The low 16 bits of HResult hold the Win32 code; only 32 and 33 are retried, and any
            // other error is rethrown at once.
            int code = exception.HResult & 0xffff;
            if ((code != 32 && code != 33) || DateTime.UtcNow >= deadline) throw;
            Thread.Sleep(25);
          }
        }
        AssertAcl(manifestPath, false, null);
        using (SHA256 sha = SHA256.Create()) {
          // The file was written as UTF-8 without BOM, the same bytes Encoding.UTF8.GetBytes
          // gives, so the hashes agree only if nothing altered the file after the swap.
          string written = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(content))).Replace("-", "").ToLowerInvariant();
          if (!Same(Hash(manifestPath), written)) throw Untrusted("TUN_VERIFIED_MANIFEST_CHANGED");
        }
        // The pending checkpoint is cleared only after the new manifest is confirmed on disk.
        ClearDeploymentPending(codeDir);
      } finally {
        if (File.Exists(temporary)) File.Delete(temporary);
      }
    }
  }
  /// <summary>
  /// Private, so only VerifyCore can create one; the expected map is copied so later edits by the
  /// caller cannot change what was verified.
  /// </summary>
  private sealed class FullVerifiedResult : Dictionary<string, object> {
    public readonly string CodeDir, WorkDir, UserSid, ManifestHash;
    public readonly int Protocol;
    public readonly Dictionary<string, string> Expected;
    public FullVerifiedResult(Dictionary<string, object> result, string codeDir, string workDir, string userSid, int protocol, Dictionary<string, string> expected, string manifestHash) : base(result) {
      CodeDir = codeDir; WorkDir = workDir; UserSid = userSid; Protocol = protocol; Expected = new Dictionary<string, string>(expected); ManifestHash = manifestHash;
    }
  }
  /// <summary>
  /// Walks up to the nearest existing ancestor, which must be a directory, pins its chain, then
  /// creates missing levels top-down and pins each. Each created level except the target goes into
  /// CreatedParents. Example: with C:\A existing and target C:\A\B\C, B then C are created and
  /// CreatedParents holds only C:\A\B.
  /// </summary>
  private static Tree EnsureDirectory(string path) {
    Tree result = new Tree();
    try {
      Stack<string> missing = new Stack<string>(); string existing = path; bool directory;
      while (!Exists(existing, out directory)) { missing.Push(existing); existing = Path.GetDirectoryName(existing); if (string.IsNullOrEmpty(existing)) throw Untrusted("TUN_UNTRUSTED_DIRECTORY"); }
      if (!directory) throw Untrusted("TUN_UNTRUSTED_DIRECTORY");
      result.PinAncestors(existing);
      while (missing.Count != 0) { string created = missing.Pop(); Directory.CreateDirectory(created); result.Pin(created, true); if (missing.Count != 0) result.CreatedParents.Add(created); }
      return result;
    } catch { result.Dispose(); throw; }
  }
  /// <summary>
  /// Builds a protected descriptor owned by Administrators, with full control for Administrators
  /// and SYSTEM and one rule for writerSid or, when null, Users. The writer gets Modify only when
  /// writerSid is set and readOnly is false, otherwise ReadAndExecute; directory rules inherit to
  /// children and file rules do not. The descriptor is applied through ArkTunRuntimeIO.ApplyAcl
  /// with root.
  /// </summary>
  private static void SetOneAcl(string root, FileSystemInfo entry, string writerSid, bool readOnly) {
    byte[] descriptor = ArkTunDeploymentDetails.Run("aclBuild", delegate {
    SecurityIdentifier admins = new SecurityIdentifier(Administrators), system = new SecurityIdentifier(SystemSid);
    SecurityIdentifier writer = new SecurityIdentifier(writerSid ?? "S-1-5-32-545"); bool directory = entry is DirectoryInfo;
    FileSystemSecurity security = directory ? (FileSystemSecurity)new DirectorySecurity() : new FileSecurity(); security.SetAccessRuleProtection(true, false); security.SetOwner(admins);
    // 深层文件不继承宽容器 ACL。
    InheritanceFlags inheritance = directory ? InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit : InheritanceFlags.None;
    foreach (SecurityIdentifier sid in new[] { admins, system }) security.AddAccessRule(new FileSystemAccessRule(sid, FileSystemRights.FullControl, inheritance, PropagationFlags.None, AccessControlType.Allow));
    FileSystemRights writeRights = writerSid == null || readOnly ? FileSystemRights.ReadAndExecute : FileSystemRights.Modify;
    security.AddAccessRule(new FileSystemAccessRule(writer, writeRights, inheritance, PropagationFlags.None, AccessControlType.Allow));
    return security.GetSecurityDescriptorBinaryForm(); });
    ArkTunRuntimeIO.ApplyAcl(root, entry.FullName, descriptor);
  }
  /// <summary>
  /// Ensures the directory exists, walks the tree below it, then applies the ACL to every entry
  /// while both trees stay pinned; created parents are made read-only only when
  /// hardenCreatedParents is set.
  /// </summary>
  private static void SetDirectoryAcl(string path, string writerSid, bool readOnly, bool hardenCreatedParents = false) {
    path = FullPath(path);
    using (Tree directories = ArkTunDeploymentDetails.Run("directoryEnsure", delegate { return EnsureDirectory(path); })) using (Tree tree = ArkTunDeploymentDetails.Run("treeTraversal", delegate { return ReadTree(path, null); })) {
      if (hardenCreatedParents) foreach (string parent in directories.CreatedParents) SetOneAcl(parent, new DirectoryInfo(parent), null, true);
      foreach (FileSystemInfo entry in tree.Entries) SetOneAcl(path, entry, writerSid, readOnly);
    }
  }
  /// <summary>
  /// Code trees are read-only for Users, and any parent directories created for them are hardened
  /// too.
  /// </summary>
  public static void SetCodeAcl(string path) { SetDirectoryAcl(path, null, true, true); }
  /// <summary>
  /// Applies the read-only ACL to the root and created parents only, leaving existing contents
  /// unchanged.
  /// </summary>
  public static void SetCodeRootAcl(string path) {
    path = FullPath(path);
    using (Tree created = EnsureDirectory(path)) { foreach (string parent in created.CreatedParents) SetOneAcl(parent, new DirectoryInfo(parent), null, true); SetOneAcl(path, new DirectoryInfo(path), null, true); }
  }
  public static void SetCodeFileAcl(string codeDir, string path) {
    // The file must be a direct child of codeDir with an Allowed name or trusted-files.json.
    codeDir = FullPath(codeDir); path = FullPath(path); if (!Same(Path.GetDirectoryName(path), codeDir) || (!Allowed(Path.GetFileName(path), codeDir) && Path.GetFileName(path) != "trusted-files.json")) throw Untrusted("TUN_UNTRUSTED_RUNTIME_PATH"); SetOneAcl(codeDir, new System.IO.FileInfo(path), null, true);
  }
  /// <summary>
  /// Runtime entries give the user Modify; the SID must pass ValidSid first.
  /// </summary>
  public static void SetRuntimeAcl(string path, string userSid) { if (!ValidSid(userSid)) throw Untrusted("TUN_INVALID_CALLER_SID"); SetDirectoryAcl(path, userSid, false); }
  /// <summary>
  /// State entries give the user read and execute only.
  /// </summary>
  public static void SetStateAcl(string path, string userSid) { if (!ValidSid(userSid)) throw Untrusted("TUN_INVALID_CALLER_SID"); SetDirectoryAcl(path, userSid, true); }
  /// <summary>
  /// Layout of BY_HANDLE_FILE_INFORMATION; it hides System.IO.FileInfo inside this class, which is
  /// why other code spells that type out in full.
  /// </summary>
  private struct FileInfo {
    public uint Attributes;
    public System.Runtime.InteropServices.ComTypes.FILETIME Created, Accessed, Written;
    public uint Volume, SizeHigh, SizeLow, Links, IndexHigh, IndexLow;
  }
  private struct LsaObjectAttributes {
    public uint Length;
    public IntPtr RootDirectory, ObjectName;
    public uint Attributes;
    public IntPtr SecurityDescriptor, SecurityQualityOfService;
  }
  private struct LsaUnicodeString {
    public ushort Length, MaximumLength;
    public IntPtr Buffer;
  }
  private struct PolicyAccountDomainInfo {
    public LsaUnicodeString DomainName;
    public IntPtr DomainSid;
  }
  /// <summary>
  /// Mirrors QUERY_SERVICE_CONFIG; the IntPtr fields point into the caller's buffer and are valid
  /// only until it is freed.
  /// </summary>
  private struct ScmConfig {
    public uint Type, Start, Error;
    public IntPtr Binary, Group;
    public uint Tag;
    public IntPtr Dependencies, Account, DisplayName;
  }
}
