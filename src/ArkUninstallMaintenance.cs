/*
 * Installs, removes and checks the per-user uninstall registration for one product directory, and
 * stops that product's leftover processes before removal. Every public entry point first requires
 * administrator membership, then validates its arguments: user SIDs go through Sid, and
 * directories go through Full and ValidateDirectory. ProductDirectory adds a check of the install
 * stamp file for operations that need the product to be present. RegisterCore and UnregisterCore
 * reach the registry only through IRegistry, and StopProcessesCore reaches processes only through
 * IProcessSystem, so tests can pass in fakes. The real UserRegistry, ProcessSystem and
 * ProcessHandle classes are nested at the end.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Management;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.ServiceProcess;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;
using ComTypes = System.Runtime.InteropServices.ComTypes;

public static class ArkUninstallMaintenance {
    const string CurrentKey = "AnXinJiaSuQi";
    /// <summary>
    /// Older registration key names, which are removed only when MatchesOwnedLegacyEntry confirms
    /// they point at the same install location.
    /// </summary>
    static readonly string[] LegacyKeys = new string[] { "ShadowAccelerator", "FangzhouARK" };
    /// <summary>
    /// The one legacy key that another product may also use, so it additionally needs a matching or
    /// blank DisplayName before it is deleted.
    /// </summary>
    const string LegacySharedKey = "ShadowAccelerator";
    static readonly string[] OwnedDisplayNames = new string[] { "安心加速器", "abc测试" };
    const string StampName = "AnXinJiaSuQi.install.ok";
    const string LegacyStampName = "fangzhou.install.ok";
    const string ExeName = "安心加速器.exe";
    const string DisplayName = "安心加速器";
    static readonly string[] MainNames = new string[] { "安心加速器.exe", "abc测试.exe" };
    /// <summary>
    /// Subdirectories of the product root that are never treated as the app directory, never
    /// checked for reparse points, and whose processes are never stopped when the root itself is
    /// the target.
    /// </summary>
    static readonly string[] ProductChildren = new string[] { "TunService", "TunService-Staging", "TunBootstrap" };
    const string UninstallRoot = @"Software\Microsoft\Windows\CurrentVersion\Uninstall";

    [DllImport("shell32.dll", CharSet=CharSet.Unicode)] static extern int SHGetKnownFolderPath(ref Guid id, uint flags, IntPtr token, out IntPtr path);
    [DllImport("kernel32.dll", CharSet=CharSet.Unicode)] static extern uint GetWindowsDirectory(StringBuilder buffer, uint size);
    [DllImport("kernel32.dll", SetLastError=true)] static extern IntPtr OpenProcess(uint access, bool inherit, uint id);
    [DllImport("kernel32.dll", SetLastError=true)] static extern bool CloseHandle(IntPtr handle);
    [DllImport("kernel32.dll", SetLastError=true)] static extern bool ProcessIdToSessionId(uint id, out uint session);
    [DllImport("kernel32.dll", SetLastError=true)] static extern bool GetProcessTimes(IntPtr process, out ComTypes.FILETIME created, out ComTypes.FILETIME exited, out ComTypes.FILETIME kernel, out ComTypes.FILETIME user);
    [DllImport("kernel32.dll", CharSet=CharSet.Unicode, SetLastError=true)] static extern bool QueryFullProcessImageName(IntPtr process, uint flags, StringBuilder image, ref uint size);
    [DllImport("kernel32.dll", SetLastError=true)] static extern uint WaitForSingleObject(IntPtr process, uint milliseconds);
    [DllImport("kernel32.dll", SetLastError=true)] static extern bool TerminateProcess(IntPtr process, uint exitCode);
    /// <summary>
    /// The returned argv block must be released with LocalFree, as WebViewData does in its finally
    /// block.
    /// </summary>
    [DllImport("shell32.dll", CharSet=CharSet.Unicode, SetLastError=true)] static extern IntPtr CommandLineToArgv(string commandLine, out int count);
    [DllImport("kernel32.dll")] static extern IntPtr LocalFree(IntPtr memory);

    /// <summary>
    /// Throws Win32Exception(740) unless the current token is in the built-in Administrators role;
    /// it is called before every public operation.
    /// </summary>
    static void RequireAdministrator() {
        using (WindowsIdentity identity = WindowsIdentity.GetCurrent()) {
            if (!new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator))
                throw new Win32Exception(740);
        }
    }

    /// <summary>
    /// Accepts only SIDs that start with S-1-5-21 or S-1-12-1 and are followed by exactly four
    /// numeric subauthorities, then returns the form that SecurityIdentifier produces. UserRegistry
    /// calls it again for every hive access.
    /// </summary>
    static string Sid(string sid) {
        if (sid == null || !Regex.IsMatch(sid, @"^(?:S-1-5-21|S-1-12-1)-[0-9]+-[0-9]+-[0-9]+-[0-9]+$"))
            throw new IOException("UNINSTALL_INVALID_USER_SID");
        string[] parts = sid.Split('-');
        // After a split on '-', both accepted prefixes put the four subauthorities at indices 4 to
        // 7. The regex allows any number of digits, so each one is also checked to fit in a uint,
        // which rejects a value such as 4294967296.
        for (int i = 4; i < parts.Length; i++) {
            uint value;
            if (!uint.TryParse(parts[i], NumberStyles.None, CultureInfo.InvariantCulture, out value))
                throw new IOException("UNINSTALL_INVALID_USER_SID");
        }
        // Round-tripping through SecurityIdentifier gives the text that is used both as the
        // HKEY_USERS subkey name and as the argument passed to the service uninstall.
        return new SecurityIdentifier(sid).Value;
    }

    static bool Same(string a, string b) {
        return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Normalizes an absolute drive or UNC path, or throws UNINSTALL_UNSAFE_DIRECTORY. Callers
    /// compare its results with ordinal case-insensitive equality, so every path must pass through
    /// here first.
    /// </summary>
    static string Full(string path) {
        // Rejects device and long-path prefixes, any colon at index 2 or later (for example an
        // alternate stream "C:\a:b"), control characters and quotes. A non-UNC path must begin
        // with a drive letter, a colon and a separator.
        if (string.IsNullOrEmpty(path) || !Path.IsPathRooted(path) || path.StartsWith(@"\\?\", StringComparison.Ordinal) || path.StartsWith(@"\\.\", StringComparison.Ordinal) || path.IndexOf(':', 2) >= 0 || Regex.IsMatch(path, @"[\x00-\x1f\""]") || (!path.StartsWith(@"\\", StringComparison.Ordinal) && (path.Length < 3 || path[1] != ':' || (path[2] != '\\' && path[2] != '/'))))
            throw new IOException("UNINSTALL_UNSAFE_DIRECTORY");
        // Trailing separators are trimmed so that "C:\App\" and "C:\App" compare equal. A drive
        // root such as "C:\" becomes "C:", which is the form that ValidateDirectory tests against.
        try { return Path.GetFullPath(path).TrimEnd(new char[] { '\\', '/' }); }
        catch (ArgumentException) { throw new IOException("UNINSTALL_UNSAFE_DIRECTORY"); }
        catch (NotSupportedException) { throw new IOException("UNINSTALL_UNSAFE_DIRECTORY"); }
    }

    /// <summary>
    /// Resolves a known-folder GUID to a normalized path and frees the shell-allocated string after
    /// copying it.
    /// </summary>
    static string KnownFolder(string identifier) {
        Guid id = new Guid(identifier);
        IntPtr raw = IntPtr.Zero;
        int result = SHGetKnownFolderPath(ref id, 0, IntPtr.Zero, out raw);
        // A negative HRESULT means failure, and it is thrown as the matching exception.
        if (result < 0) Marshal.ThrowExceptionForHR(result);
        try { return Full(Marshal.PtrToStringUni(raw)); }
        finally { Marshal.FreeCoTaskMem(raw); }
    }

    static string ProductRoot() {
        // The product root is the known folder with this identifier plus CurrentKey. Both
        // ValidateDirectory and StopProcessesCore compare against it.
        return Path.Combine(KnownFolder("905E63B6-C1BF-494E-B29C-65B732D3D21A"), CurrentKey);
    }

    /// <summary>
    /// True when path is one of the ProductChildren directories under root or lies anywhere inside
    /// one.
    /// </summary>
    static bool InProtectedProductChild(string path, string root) {
        if (string.IsNullOrEmpty(path)) return false;
        foreach (string name in ProductChildren) {
            string child = Path.Combine(root, name);
            // The appended backslash keeps a sibling such as root\TunServiceOld from matching
            // root\TunService.
            if (Same(path, child) || path.StartsWith(child + @"\", StringComparison.OrdinalIgnoreCase)) return true;
        }
        return false;
    }

    /// <summary>
    /// Returns the normalized app directory, or throws if it is a drive root, one of six known
    /// folders, the Windows directory, or a protected product child. It also throws if it or its
    /// contents are reparse points.
    /// </summary>
    internal static string ValidateDirectory(string appDir) {
        appDir = Full(appDir);
        // After Full, "D:\" becomes "D:", and GetPathRoot gives "D:\", which trims to "D:". The
        // two are equal, so a bare drive is refused.
        if (Same(appDir, Path.GetPathRoot(appDir).TrimEnd(new char[] { '\\', '/' })))
            throw new IOException("UNINSTALL_UNSAFE_DIRECTORY");
        string[] unsafeIds = new string[] {
            "5E6C858F-0E22-4760-9AFE-EA3317B67173", "F1B32785-6FBA-4FCF-9D55-7B8E7F157091",
            "3EB685DB-65F9-4CF6-A03A-E3EF65729F3D", "62AB5D82-FDC1-4DC3-A9DD-070D1D495D97",
            "905E63B6-C1BF-494E-B29C-65B732D3D21A", "7C5A40EF-A0FB-4BFC-874A-C0F2E0B9FA8E"
        };
        // Only an exact match with one of these folders is refused; a subdirectory of one is
        // allowed.
        foreach (string id in unsafeIds) if (Same(appDir, KnownFolder(id))) throw new IOException("UNINSTALL_UNSAFE_DIRECTORY");
        StringBuilder sb = new StringBuilder(32768);
        uint written = GetWindowsDirectory(sb, (uint)sb.Capacity);
        // The call returns the length without the terminator; zero means failure, and a value at
        // or above the capacity means the buffer was too small.
        if (written == 0 || written >= sb.Capacity) throw new IOException("UNINSTALL_SYSTEM_DIRECTORY_UNAVAILABLE");
        if (Same(appDir, Full(sb.ToString()))) throw new IOException("UNINSTALL_UNSAFE_DIRECTORY");
        string product = ProductRoot();
        if (InProtectedProductChild(appDir, product))
            throw new IOException("UNINSTALL_UNSAFE_DIRECTORY");
        // When the target is the shared product root itself, the root must be a plain directory
        // and each entry in it is checked, except the protected children, which are left to their
        // own owners.
        if (Same(appDir, product)) {
            ArkTunNativeSecurity.AssertPlainDirectory(appDir);
            foreach (string child in Directory.GetFileSystemEntries(appDir))
                if (!InProtectedProductChild(child, product)) ArkTunNativeSecurity.AssertNoReparse(child);
        } else {
            ArkTunNativeSecurity.AssertNoReparse(appDir);
        }
        return appDir;
    }

    static void ValidateExeName(string name) {
        if (!string.Equals(name, ExeName, StringComparison.Ordinal))
            throw new IOException("UNINSTALL_INVALID_EXECUTABLE_NAME");
    }

    /// <summary>
    /// Combines the name and directory checks with proof of a real installation: the exe and a
    /// stamp file both exist, neither is a reparse point, and the stamp holds "1".
    /// </summary>
    static string ProductDirectory(string appDir, string exeName) {
        ValidateExeName(exeName);
        appDir = ValidateDirectory(appDir);
        string exe = Path.Combine(appDir, ExeName);
        string stamp = Path.Combine(appDir, StampName);
        ArkTunNativeSecurity.AssertNoReparse(exe);
        ArkTunNativeSecurity.AssertNoReparse(stamp);
        // The current stamp name wins. The legacy stamp name is consulted only when the current
        // one is absent, and it gets its own reparse check.
        if (!File.Exists(stamp)) {
            stamp = Path.Combine(appDir, LegacyStampName);
            ArkTunNativeSecurity.AssertNoReparse(stamp);
        }
        if (!File.Exists(exe) || !File.Exists(stamp))
            throw new IOException("UNINSTALL_PRODUCT_IDENTITY_MISSING");
        FileInfo info = new FileInfo(stamp);
        // The length limit stops an oversized file from being read. Trimming allows whitespace or
        // a newline around the "1".
        if (info.Length > 128 || File.ReadAllText(stamp, Encoding.UTF8).Trim() != "1")
            throw new IOException("UNINSTALL_INVALID_PRODUCT_MARKER");
        return appDir;
    }

    /// <summary>
    /// False for a null entry, for a missing or non-string InstallLocation, or for a location that
    /// Full rejects. A rejected location counts as not ours rather than as an error.
    /// </summary>
    static bool MatchesLocation(Dictionary<string, object> entry, string appDir) {
        object value;
        if (entry == null || !entry.TryGetValue("InstallLocation", out value) || !(value is string)) return false;
        try { return Same(Full((string)value), appDir); } catch (IOException) { return false; }
    }

    static bool MatchesOwnedLegacyEntry(Dictionary<string, object> entry, string key, string appDir) {
        if (!MatchesLocation(entry, appDir)) return false;
        // Legacy keys other than the shared one are owned as soon as their location matches.
        if (!Same(key, LegacySharedKey)) return true;
        object value;
        // For the shared key, a missing or blank DisplayName counts as owned; otherwise the name
        // must be one of OwnedDisplayNames.
        if (!entry.TryGetValue("DisplayName", out value) || !(value is string) || string.IsNullOrWhiteSpace((string)value)) return true;
        foreach (string name in OwnedDisplayNames) if (Same((string)value, name)) return true;
        return false;
    }

    /// <summary>
    /// Writes the current uninstall entry and reads it back. Legacy entries for the same directory
    /// are deleted only after every written value has been confirmed.
    /// </summary>
    internal static void RegisterCore(string appDir, string exeName, string userSid, string displayVersion, string installDate, IRegistry registry) {
        userSid = Sid(userSid);
        appDir = ProductDirectory(appDir, exeName);
        DateTime ignored;
        // displayVersion must be non-blank, at most 128 characters and free of control characters.
        // installDate must parse exactly as yyyyMMdd.
        if (string.IsNullOrWhiteSpace(displayVersion) || displayVersion.Length > 128 || Regex.IsMatch(displayVersion, @"[\x00-\x1f]") || !DateTime.TryParseExact(installDate, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out ignored))
            throw new IOException("UNINSTALL_INVALID_REGISTRATION_METADATA");
        string installed = Path.Combine(appDir, ExeName);
        string uninstall = "\"" + installed + "\" --uninstall";
        Dictionary<string, object> values = new Dictionary<string, object> {
            { "DisplayName", DisplayName }, { "Publisher", DisplayName }, { "DisplayVersion", displayVersion },
            { "InstallLocation", appDir }, { "DisplayIcon", "\"" + installed + "\",0" }, { "UninstallString", uninstall },
            { "QuietUninstallString", uninstall + " --silent" }, { "InstallDate", installDate }, { "NoModify", 1 }, { "NoRepair", 1 }, { "EstimatedSize", 120000 }
        };
        registry.Write(userSid, CurrentKey, values);
        // Read-back guards against a write that did not persist. Values in the key that are not in
        // the dictionary are not checked.
        Dictionary<string, object> verified = registry.Read(userSid, CurrentKey);
        foreach (KeyValuePair<string, object> expected in values) {
            object actual;
            // object.Equals compares boxed ints with the DWORDs read back, and strings with
            // strings, so a type change also counts as a mismatch.
            if (verified == null || !verified.TryGetValue(expected.Key, out actual) || !object.Equals(expected.Value, actual))
                throw new IOException("UNINSTALL_REGISTRY_READBACK_MISMATCH:" + expected.Key);
        }
        // Legacy keys are deleted only when their location matches this install, so a legacy entry
        // for another directory is left alone.
        foreach (string key in LegacyKeys)
            if (MatchesOwnedLegacyEntry(registry.Read(userSid, key), key, appDir)) registry.Delete(userSid, key);
    }

    /// <summary>
    /// Registration errors propagate. Removing the legacy bundled service files is best effort, and
    /// a failure there is only reported on stderr, after registration has already succeeded.
    /// </summary>
    public static void Register(string appDir, string exeName, string userSid, string displayVersion, string installDate) {
        RequireAdministrator();
        RegisterCore(appDir, exeName, userSid, displayVersion, installDate, new UserRegistry());
        try { RemoveLegacyBundledTunService(appDir, exeName); }
        catch (Exception) { Console.Error.WriteLine("UNINSTALL_LEGACY_TUN_BUNDLE_RETAINED"); }
    }

    /// <summary>
    /// For each architecture folder that holds the current service exe together with its
    /// .build.json, deletes the two older service executables and their .build.json files through
    /// the removal helper.
    /// </summary>
    internal static void RemoveLegacyBundledTunService(string appDir, string exeName) {
        appDir = ProductDirectory(appDir, exeName);
        ArkUninstallProductData.Removal removal = new ArkUninstallProductData.Removal(0, 60000);
        foreach (string arch in new string[] { "amd64", "arm64" }) {
            string vendor = Path.Combine(appDir, "vendor", "windows", arch);
            string service = Path.Combine(vendor, "AnXinJiaSuQiTunService.exe");
            string build = Path.ChangeExtension(service, ".build.json");
            // An architecture without both current files is skipped, so the older binaries stay
            // wherever the current one is not confirmed present.
            if (!File.Exists(service) || !File.Exists(build)) continue;
            // A failure in one architecture is logged, and the loop goes on to the next one.
            try {
                ArkTunNativeSecurity.AssertNoReparse(service);
                ArkTunNativeSecurity.AssertNoReparse(build);
                foreach (string name in new string[] { "RalnebexTunService.exe", "SpeedTunService.exe" }) {
                    if (string.IsNullOrEmpty(name) || Same(name, "AnXinJiaSuQiTunService.exe")) continue;
                    string path = Path.Combine(vendor, name);
                    removal.DeleteFile(path);
                    removal.DeleteFile(Path.ChangeExtension(path, ".build.json"));
                }
            } catch (Exception) { Console.Error.WriteLine("UNINSTALL_LEGACY_TUN_BUNDLE_RETAINED"); }
        }
    }

    /// <summary>
    /// Uses ValidateDirectory instead of ProductDirectory, so unregistering still works after the
    /// exe or stamp has been deleted.
    /// </summary>
    internal static void UnregisterCore(string appDir, string userSid, IRegistry registry) {
        userSid = Sid(userSid);
        appDir = ValidateDirectory(appDir);
        // The current key is deleted only when its InstallLocation is this directory, which leaves
        // an entry for another install in place.
        if (MatchesLocation(registry.Read(userSid, CurrentKey), appDir)) registry.Delete(userSid, CurrentKey);
        foreach (string key in LegacyKeys) if (MatchesOwnedLegacyEntry(registry.Read(userSid, key), key, appDir)) registry.Delete(userSid, key);
    }

    public static void Unregister(string appDir, string userSid) { RequireAdministrator(); UnregisterCore(appDir, userSid, new UserRegistry()); }

    public static void StopService() {
        RequireAdministrator();
        ArkTunNativeDeployment.StopServiceForUninstall();
    }

    /// <summary>
    /// Passes the known-folder subdirectories for elevated work, both current and legacy, together
    /// with the validated SID to the service uninstall.
    /// </summary>
    public static void RemoveService(string userSid) {
        RequireAdministrator();
        string programData = KnownFolder("62AB5D82-FDC1-4DC3-A9DD-070D1D495D97");
        string elevatedWork = Path.Combine(programData, "AnXinJiaSuQiElevatedWork");
        string legacyElevatedWork = Path.Combine(programData, "SpeedElevatedWork_anxin");
        ArkTunNativeDeployment.Uninstall(ArkTunNativePaths.WorkDir, ArkTunNativePaths.CodeDir, elevatedWork, Sid(userSid), legacyElevatedWork);
    }

    static Win32Exception ProcessError() { return new Win32Exception(Marshal.GetLastWin32Error()); }
    static bool MainName(string name) { foreach (string expected in MainNames) if (Same(name, expected)) return true; return false; }

    /// <summary>
    /// Returns the single normalized --user-data-dir value from a command line. It returns null
    /// when there is none, when the line is empty or over 32768 characters, when a value fails
    /// Full, or when two different values appear.
    /// </summary>
    static string WebViewData(string commandLine) {
        if (string.IsNullOrEmpty(commandLine) || commandLine.Length > 32768) return null;
        int count; IntPtr argv = CommandLineToArgv(commandLine, out count);
        if (argv == IntPtr.Zero) throw ProcessError();
        try {
            string data = null;
            // Index 0 is the executable. Both "--user-data-dir=X" and the two-token form
            // "--user-data-dir X" are accepted; the second form consumes the next argument by
            // advancing i.
            for (int i = 1; i < count; i++) {
                string arg = Marshal.PtrToStringUni(Marshal.ReadIntPtr(argv, i * IntPtr.Size));
                string candidate = null;
                if (arg.StartsWith("--user-data-dir=", StringComparison.OrdinalIgnoreCase)) candidate = arg.Substring(16);
                else if (Same(arg, "--user-data-dir") && i + 1 < count) candidate = Marshal.PtrToStringUni(Marshal.ReadIntPtr(argv, ++i * IntPtr.Size));
                if (candidate == null) continue;
                try { candidate = Full(candidate); } catch (IOException) { return null; }
                // A repeated identical value is allowed, but conflicting values make the directory
                // ambiguous, so null is returned.
                if (data != null && !Same(data, candidate)) return null;
                data = candidate;
            }
            return data;
        } finally { LocalFree(argv); }
    }

    /// <summary>
    /// Builds the case-insensitive set of allowed WebView data directories; null input gives an
    /// empty set.
    /// </summary>
    static HashSet<string> WebViewDirectories(string[] paths) {
        HashSet<string> directories = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (paths == null) return directories;
        // At most 16 directories are accepted.
        if (paths.Length > 16) throw new IOException("UNINSTALL_INVALID_WEBVIEW_DIRECTORY");
        foreach (string value in paths) {
            string path = Full(value), expected = Path.GetFileName(path);
            // Each path must sit directly in a folder named webview_all_windows, and its own name
            // plus ".exe" must be one of MainNames.
            if (!Same(Path.GetFileName(Path.GetDirectoryName(path)), "webview_all_windows") || !MainName(expected + ".exe"))
                throw new IOException("UNINSTALL_INVALID_WEBVIEW_DIRECTORY");
            directories.Add(path);
        }
        return directories;
    }

    /// <summary>
    /// Stops the processes of one install in the caller's session. Main executables must already
    /// have exited; only their helpers and WebView processes are terminated. productRootForTesting
    /// replaces ProductRoot for the primary check.
    /// </summary>
    internal static void StopProcessesCore(string appDir, string exeName, int selfPid, string[] webViewDirs, IProcessSystem system, string productRootForTesting = null) {
        appDir = ValidateDirectory(appDir); ValidateExeName(exeName);
        // primary is true when the target is the product root; only then are processes running
        // from the protected child directories excluded.
        bool primary = Same(appDir, productRootForTesting ?? ProductRoot());
        HashSet<string> webViews = WebViewDirectories(webViewDirs);
        int maintenanceId = system.CurrentId;
        using (IProcessHandle caller = system.Open(selfPid, false), maintenance = system.Open(maintenanceId, false)) {
            // The caller must be a different process from this one, run ExeName and share this
            // process's session. Otherwise nothing is stopped.
            if (caller == null || maintenance == null || selfPid == maintenanceId || !Same(Path.GetFileName(caller.Image), ExeName) || caller.Session != maintenance.Session)
                throw new IOException("UNINSTALL_INVALID_CALLER_PROCESS");
            List<ProcessRecord> snapshot = system.Snapshot(caller.Session);
            Dictionary<int, ProcessRecord> victims = new Dictionary<int, ProcessRecord>();
            string root = appDir + @"\";
            foreach (ProcessRecord record in snapshot) {
                // The caller, this process and, for the primary root, protected children are never
                // candidates. Only processes in the caller's session are considered.
                if (record.Session != caller.Session || record.Id == selfPid || record.Id == maintenanceId || (primary && InProtectedProductChild(record.Image, appDir))) continue;
                bool mainProcess = !string.IsNullOrEmpty(record.Image) && record.Image.StartsWith(root, StringComparison.OrdinalIgnoreCase);
                // WebViewData returns null for an unusable command line, and null is never in the
                // set, so such a process is not a first-pass victim.
                bool webView = Same(record.Name, "msedgewebview2.exe") && webViews.Contains(WebViewData(record.CommandLine));
                if (mainProcess || webView) victims[record.Id] = record;
            }
            bool added;
            // Repeats until a pass adds nothing, so msedgewebview2.exe descendants at any depth of
            // a victim are collected, even when the snapshot lists children before their parents.
            do {
                added = false;
                foreach (ProcessRecord record in snapshot) {
                    if (record.Session != caller.Session || record.Id == selfPid || record.Id == maintenanceId || victims.ContainsKey(record.Id) || (primary && InProtectedProductChild(record.Image, appDir))) continue;
                    ProcessRecord parent;
                    if (!Same(record.Name, "msedgewebview2.exe") || !victims.TryGetValue(record.ParentId, out parent)) continue;
                    // A child created before its recorded parent, or with an unknown time,
                    // suggests the parent ID has been reused, so the whole operation stops.
                    if (record.Created <= 0 || parent.Created <= 0 || record.Created < parent.Created) throw new IOException("UNINSTALL_PROCESS_IDENTITY_CHANGED");
                    victims[record.Id] = record; added = true;
                }
            } while (added);
            List<IProcessHandle> opened = new List<IProcessHandle>();
            try {
                foreach (ProcessRecord record in victims.Values) {
                    bool terminate = MainName(record.Name);
                    // Terminate access is requested only for processes that are not main
                    // executables, because main executables are never terminated here.
                    IProcessHandle handle = system.Open(record.Id, !terminate);
                    if (handle == null) continue;
                    opened.Add(handle);
                    // A process that has already exited stays in the list for disposal and needs
                    // no identity check.
                    if (handle.Wait(0)) continue;
                    // Creation times are compared after integer division by 10, that is in whole
                    // microseconds of the 100-nanosecond count. Together with the session, image
                    // path and name, this confirms that the handle still refers to the snapshot's
                    // process.
                    if (record.Created <= 0 || record.Created / 10 != handle.Created / 10 || handle.Session != caller.Session || !Same(Full(record.Image), handle.Image) || !Same(Path.GetFileName(handle.Image), record.Name))
                        throw new IOException("UNINSTALL_PROCESS_IDENTITY_CHANGED:" + record.Id.ToString());
                    // A live main executable aborts the operation before anything is terminated.
                    if (terminate) throw new IOException("UNINSTALL_MAIN_PROCESS_STILL_RUNNING:" + record.Id.ToString());
                }
                // Termination starts only after every victim has passed its checks, so a failure
                // above leaves all processes running.
                Stopwatch gracePeriod = Stopwatch.StartNew();
                foreach (IProcessHandle handle in opened) if (!handle.Wait(0)) handle.Terminate();
                foreach (IProcessHandle handle in opened) {
                    // All waits share one 5-second budget. If the first wait used 3200 ms, the
                    // next one gets 1800, and once the budget is spent each later check uses 0 and
                    // fails at once if that process is still alive.
                    int remaining = (int)Math.Max(0, 5000 - gracePeriod.ElapsedMilliseconds);
                    if (!handle.Wait(remaining)) throw new IOException("UNINSTALL_PROCESS_STILL_RUNNING:" + handle.Id.ToString());
                }
            } finally { for (int i = opened.Count - 1; i >= 0; i--) opened[i].Dispose(); }
        }
    }

    public static void StopProcesses(string appDir, string exeName, int selfPid, string[] webViewDirs) {
        RequireAdministrator(); StopProcessesCore(appDir, exeName, selfPid, webViewDirs, new ProcessSystem(), null);
    }

    /// <summary>
    /// Registry access scoped to one user SID and one uninstall key name. Read returns null when
    /// the key is absent.
    /// </summary>
    internal interface IRegistry {
        Dictionary<string, object> Read(string sid, string key); void Write(string sid, string key, Dictionary<string, object> values); void Delete(string sid, string key);
    }
    /// <summary>
    /// Snapshot data for one process. Created is a UTC FILETIME, or 0 when unknown, and Image and
    /// CommandLine may be null.
    /// </summary>
    internal sealed class ProcessRecord { public int Id; public int ParentId; public int Session; public long Created; public string Name, Image, CommandLine; }
    internal interface IProcessHandle : IDisposable { int Id { get; } int Session { get; } long Created { get; } string Image { get; } bool Wait(int milliseconds); void Terminate(); }
    /// <summary>
    /// Open returns null when the process no longer exists. Snapshot lists the processes of the
    /// given session.
    /// </summary>
    internal interface IProcessSystem { int CurrentId { get; } IProcessHandle Open(int id, bool terminate); List<ProcessRecord> Snapshot(int session); }

    sealed class UserRegistry : IRegistry {
        /// <summary>
        /// Opens HKEY_USERS\&lt;sid&gt; for writing after validating the SID again, and throws when
        /// that user's hive is not loaded.
        /// </summary>
        static RegistryKey UserHive(string sid) {
            RegistryKey hive = Registry.Users.OpenSubKey(Sid(sid), true);
            if (hive == null) throw new IOException("UNINSTALL_USER_HIVE_UNAVAILABLE");
            return hive;
        }

        /// <summary>
        /// Only CurrentKey and LegacyKeys map to a path, so no other uninstall entry can be read,
        /// written or deleted through this class.
        /// </summary>
        static string Key(string key) {
            if (key != CurrentKey && Array.IndexOf(LegacyKeys, key) < 0)
                throw new IOException("UNINSTALL_INVALID_REGISTRY_KEY");
            return UninstallRoot + @"\" + key;
        }

        public Dictionary<string, object> Read(string sid, string key) {
            using (RegistryKey hive = UserHive(sid)) {
                using (RegistryKey entry = hive.OpenSubKey(Key(key), false)) {
                    if (entry == null) return null;
                    Dictionary<string, object> result = new Dictionary<string, object>(StringComparer.Ordinal);
                    // Values are read without expanding environment names, so strings compare
                    // exactly with what Write stored.
                    foreach (string name in entry.GetValueNames()) result[name] = entry.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
                    return result;
                }
            }
        }

        public void Write(string sid, string key, Dictionary<string, object> values) {
            using (RegistryKey hive = UserHive(sid)) {
                using (RegistryKey entry = hive.CreateSubKey(Key(key), RegistryKeyPermissionCheck.ReadWriteSubTree)) {
                    if (entry == null) throw new IOException("UNINSTALL_REGISTRY_CREATE_FAILED");
                    // int values become DWORDs and all other values strings, which matches the
                    // types that RegisterCore writes and later compares.
                    foreach (KeyValuePair<string, object> value in values)
                        entry.SetValue(value.Key, value.Value, value.Value is int ? RegistryValueKind.DWord : RegistryValueKind.String);
                    entry.Flush();
                }
            }
        }

        /// <summary>
        /// A missing key is not an error, so deleting twice is harmless.
        /// </summary>
        public void Delete(string sid, string key) { using (RegistryKey hive = UserHive(sid)) hive.DeleteSubKeyTree(Key(key), false); }
    }

    sealed class ProcessHandle : IProcessHandle {
        IntPtr handle;
        public int Id { get; private set; }
        public int Session { get; private set; }
        public long Created { get; private set; }
        public string Image { get; private set; }

        /// <summary>
        /// Opens the process and captures its ID, session, creation time and normalized image path.
        /// Any failure after opening closes the handle before rethrowing.
        /// </summary>
        public ProcessHandle(int id, bool terminate) {
            if (id <= 0) throw new IOException("UNINSTALL_INVALID_PROCESS_ID");
            // The base access mask is always requested; the lowest bit is added only when
            // termination is needed.
            uint access = 0x00101000 | (terminate ? 1u : 0);
            handle = OpenProcess(access, false, (uint)id);
            if (handle == IntPtr.Zero) {
                int error = Marshal.GetLastWin32Error();
                // Error 87 is turned into FileNotFoundException, which ProcessSystem.Open maps to
                // a null result.
                if (error == 87) throw new FileNotFoundException("UNINSTALL_PROCESS_EXITED");
                throw new Win32Exception(error);
            }
            try {
                uint session;
                if (!ProcessIdToSessionId((uint)id, out session)) throw ProcessError();
                ComTypes.FILETIME created, exited, kernel, user;
                if (!GetProcessTimes(handle, out created, out exited, out kernel, out user)) throw ProcessError();
                StringBuilder image = new StringBuilder(32768);
                uint size = (uint)image.Capacity;
                if (!QueryFullProcessImageName(handle, 0, image, ref size)) throw ProcessError();
                Id = id; Session = (int)session; Image = Full(image.ToString());
                // The low word is cast to uint so that its sign does not spread into the high 32
                // bits when the two halves are combined into the 64-bit FILETIME.
                Created = ((long)created.dwHighDateTime << 32) | (uint)created.dwLowDateTime;
            } catch { Dispose(); throw; }
        }

        /// <summary>
        /// True when the wait result is 0, meaning the process handle is signaled, and false on
        /// 0x102, where the wait ran out with the process still alive. Any other result throws, and
        /// negative timeouts are clamped to 0.
        /// </summary>
        public bool Wait(int milliseconds) {
            uint result = WaitForSingleObject(handle, (uint)Math.Max(0, milliseconds));
            if (result == 0) return true;
            if (result == 0x102) return false;
            throw ProcessError();
        }

        /// <summary>
        /// A failed TerminateProcess is ignored if the process has exited anyway. Otherwise the
        /// original error is thrown.
        /// </summary>
        public void Terminate() {
            if (TerminateProcess(handle, 0)) return;
            // The error is captured before Wait, because Wait makes its own system call that can
            // change the last-error value.
            int error = Marshal.GetLastWin32Error();
            if (!Wait(0)) throw new Win32Exception(error);
        }

        /// <summary>
        /// Closes the handle at most once, because the field is cleared after closing.
        /// </summary>
        public void Dispose() { if (handle != IntPtr.Zero) { CloseHandle(handle); handle = IntPtr.Zero; } }
    }

    sealed class ProcessSystem : IProcessSystem {
        public int CurrentId { get { using (Process process = Process.GetCurrentProcess()) return process.Id; } }
        /// <summary>
        /// A process that exits before it can be opened gives null instead of an exception.
        /// </summary>
        public IProcessHandle Open(int id, bool terminate) {
            try { return new ProcessHandle(id, terminate); }
            catch (FileNotFoundException) { return null; }
        }
        /// <summary>
        /// Queries Win32_Process for one session through WMI with a 5-second timeout and copies
        /// each row into a ProcessRecord, disposing each management object.
        /// </summary>
        public List<ProcessRecord> Snapshot(int session) {
            List<ProcessRecord> records = new List<ProcessRecord>();
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT ProcessId,ParentProcessId,SessionId,Name,ExecutablePath,CommandLine,CreationDate FROM Win32_Process WHERE SessionId=" + session.ToString(CultureInfo.InvariantCulture))) {
                searcher.Options.Timeout = TimeSpan.FromSeconds(5);
                using (ManagementObjectCollection collection = searcher.Get()) foreach (ManagementObject item in collection) using (item) {
                    long created = 0; string creationDate = item["CreationDate"] as string;
                    // CreationDate is converted to a UTC FILETIME so that it can be compared with
                    // GetProcessTimes. A missing or unparsable date leaves 0, which
                    // StopProcessesCore treats as an identity failure.
                    if (!string.IsNullOrEmpty(creationDate)) { try { created = ManagementDateTimeConverter.ToDateTime(creationDate).ToUniversalTime().ToFileTimeUtc(); } catch (ArgumentException) { } }
                    records.Add(new ProcessRecord { Id = Convert.ToInt32(item["ProcessId"]), ParentId = Convert.ToInt32(item["ParentProcessId"]), Session = Convert.ToInt32(item["SessionId"]), Name = item["Name"] as string, Image = item["ExecutablePath"] as string, CommandLine = item["CommandLine"] as string, Created = created });
                }
            }
            return records;
        }
    }
}
