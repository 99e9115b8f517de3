/*
 * Deletes files, directory trees, empty directories and per-user update caches without following
 * links. WithParent opens the drive root with CreateFile. It then opens each ancestor with
 * NtCreateFile relative to the previous handle, refusing reparse points, and checks each one is a
 * plain directory. After that it hands the last parent handle to a removal callback. Remove marks
 * objects delete-on-close and recurses into directories, listing them with ReadNames. Transient
 * errors are retried under a per-object limit and a total limit. Failures carry a sanitized
 * diagnostic string in Exception.Data.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Win32.SafeHandles;

namespace ArkUninstallProductData {
    internal sealed class Removal {
        internal const string DiagnosticPrefix = "ARK_UNINSTALL_PRODUCT_DATA|";
        const string Win32ErrorKey = "ArkUninstallProductData.Win32Error";
        /// <summary>
        /// Opens a reparse point itself instead of its target. CreateFile uses the same value as a
        /// flag.
        /// </summary>
        const uint OpenReparsePoint = 0x00200000;
        /// <summary>
        /// Read and write sharing only. While this handle is open, other handles that ask for
        /// delete access cannot be opened.
        /// </summary>
        const uint ReadAndWriteShare = 3;
        /// <summary>
        /// Read-attributes plus traverse: enough to check an ancestor and open children relative to
        /// it.
        /// </summary>
        const uint AncestorAccess = 0xa0;
        /// <summary>
        /// Delete, list-directory, read-attributes and write-attributes. One handle can enumerate,
        /// inspect and mark the object for deletion.
        /// </summary>
        const uint RemovalAccess = 0x10181;
        const uint Directory = 0x10;
        const uint ReparsePoint = 0x400;
        /// <summary>
        /// Counted through the entries field over a whole operation, not per directory.
        /// </summary>
        const int MaximumEntries = 50000;
        /// <summary>
        /// Caps both the number of path components and the recursion depth of Remove.
        /// </summary>
        const int MaximumDepth = 128;
        /// <summary>
        /// Shorter per-object retry limit, used only for sharing conflicts while an update cache is
        /// being removed.
        /// </summary>
        const int CacheSharingRetryMilliseconds = 1000;
        readonly int retryMilliseconds;
        readonly int totalMilliseconds;
        /// <summary>
        /// Started at construction and never reset. totalMilliseconds therefore limits all calls on
        /// one instance together.
        /// </summary>
        readonly Stopwatch clock = Stopwatch.StartNew();
        bool removingUpdateCache;
        int entries;

        internal Removal(int retryMilliseconds = 15000, int totalMilliseconds = 60000) {
            this.retryMilliseconds = retryMilliseconds;
            this.totalMilliseconds = totalMilliseconds;
        }

        /// <summary>
        /// Native counted string. Lengths are in bytes and Length excludes the terminator.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        struct UnicodeString {
            public ushort Length;
            public ushort MaximumLength;
            public IntPtr Buffer;
        }

        [StructLayout(LayoutKind.Sequential)]
        struct ObjectAttributes {
            public uint Length;
            public IntPtr RootDirectory;
            public IntPtr ObjectName;
            public uint Attributes;
            public IntPtr SecurityDescriptor;
            public IntPtr SecurityQualityOfService;
        }

        [StructLayout(LayoutKind.Sequential)]
        struct IoStatusBlock {
            public IntPtr Status;
            public IntPtr Information;
        }

        /// <summary>
        /// Result of attribute-tag information class 9: attributes, then reparse tag, 8 bytes in
        /// all.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        struct AttributeTag {
            public uint Attributes;
            public uint Tag;
        }

        /// <summary>
        /// One-byte disposition record. A nonzero DeleteFile marks the open object for deletion on
        /// close.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        struct Disposition {
            public byte DeleteFile;
        }

        [DllImport("kernel32.dll", SetLastError=true, CharSet=CharSet.Unicode)]
        static extern SafeFileHandle CreateFile(string path, uint access, uint share, IntPtr security,
            uint creation, uint flags, IntPtr template);

        [DllImport("ntdll.dll")]
        static extern int NtCreateFile(out IntPtr file, uint access, ref ObjectAttributes attributes,
            out IoStatusBlock result, IntPtr allocation, uint fileAttributes, uint share, uint creation,
            uint options, IntPtr eaBuffer, uint eaLength);

        [DllImport("ntdll.dll")]
        static extern int RtlNtStatusToDosError(int status);

        [DllImport("kernel32.dll", SetLastError=true)]
        static extern bool GetFileInformationByHandleEx(SafeFileHandle file, int kind,
            out AttributeTag result, uint size);

        [DllImport("kernel32.dll", SetLastError=true)]
        static extern bool GetFileInformationByHandleEx(SafeFileHandle file, int kind, IntPtr buffer, uint size);

        [DllImport("kernel32.dll", SetLastError=true)]
        static extern bool SetFileInformationByHandle(SafeFileHandle file, int kind, ref Disposition value, uint size);

        [DllImport("kernel32.dll", SetLastError=true)]
        static extern bool SetFileInformationByHandle(SafeFileHandle file, int kind, ref uint value, uint size);

        static Exception WithDiagnostic(Exception error, string operation, string path, int? win32 = null) {
            string sanitized = Regex.Replace(path ?? "", "[\\x00-\\x1f\\x7f]",
                delegate(Match match) { return "\\u" + ((int)match.Value[0]).ToString("X4"); });
            error.Data[DiagnosticPrefix] = DiagnosticPrefix + "operation=" + operation
                + ";win32=" + (win32.HasValue ? win32.Value.ToString() : "none")
                + ";path=" + sanitized;
            // The raw code is stored separately so DeleteUpdateCacheRoot can test it without
            // parsing text.
            if (win32.HasValue) error.Data[Win32ErrorKey] = win32.Value;
            return error;
        }

        static Exception NativeError(int code, string operation, string path) {
            return WithDiagnostic(new Win32Exception(code), operation, path, code);
        }

        static void ValidateName(string name, string path) {
            // Rejects empty, over-long, dot and dot-dot names, and names with separators, a colon
            // or NUL. Each name must stay a single child of its parent.
            if (name.Length == 0 || name.Length > 255 || name == "." || name == ".." || name.IndexOfAny(new [] {'\\','/',':','\0'}) >= 0)
                throw WithDiagnostic(new IOException("UNINSTALL_UNSAFE_PATH"), "validate", path);
        }

        static uint ReadAttributes(SafeFileHandle handle, string path) {
            AttributeTag info;
            if (!GetFileInformationByHandleEx(handle, 9, out info, 8)) throw NativeError(Marshal.GetLastWin32Error(), "attributes", path);
            return info.Attributes;
        }

        static void AssertPlainDirectory(SafeFileHandle handle, string path) {
            uint attributes = ReadAttributes(handle, path);
            if ((attributes & ReparsePoint) != 0) throw WithDiagnostic(new IOException("UNINSTALL_UNSAFE_LINK"), "validate", path);
            if ((attributes & Directory) == 0) throw WithDiagnostic(new IOException("UNINSTALL_UNSAFE_OBJECT"), "validate", path);
        }

        void CheckBudget(string operation, string path, int? lastError = null, long retryStarted = -1) {
            long now = clock.ElapsedMilliseconds;
            // With the defaults, a sharing conflict during cache removal gets min(15000, 1000) =
            // 1000 ms. Every other case gets 15000 ms.
            int retryLimit = removingUpdateCache && retryStarted >= 0 && IsSharingConflict(lastError)
                ? Math.Min(retryMilliseconds, CacheSharingRetryMilliseconds) : retryMilliseconds;
            // A retryStarted of -1 means no retry is under way, so only the total budget applies.
            if (now >= totalMilliseconds || (retryStarted >= 0 && now - retryStarted >= retryLimit))
                throw WithDiagnostic(new IOException("UNINSTALL_PRODUCT_DATA_TIMEOUT"), operation, path, lastError);
        }

        void WaitToRetry(ref long retryStarted) {
            // Only the first failure sets the start time. Later waits extend the same retry
            // window.
            if (retryStarted < 0) retryStarted = clock.ElapsedMilliseconds;
            Thread.Sleep(25);
        }

        static bool IsSharingConflict(int? error) {
            // Sharing violation, lock violation or delete pending.
            return error == 32 || error == 33 || error == 303;
        }

        static bool IsTemporary(int error) {
            // Access denied is also retried, since it can clear once another handle closes.
            return error == 5 || IsSharingConflict(error);
        }

        SafeFileHandle OpenChild(SafeFileHandle parent, string name, string path, uint access) {
            ValidateName(name, path);
            IntPtr nameBuffer = Marshal.StringToHGlobalUni(name), structure = IntPtr.Zero;
            try {
                UnicodeString text = new UnicodeString();
                // Example: a 7-character name gives Length 14 and MaximumLength 16, which counts
                // the terminator that StringToHGlobalUni writes.
                text.Length = (ushort)(name.Length * 2); text.MaximumLength = (ushort)((name.Length + 1) * 2);
                text.Buffer = nameBuffer;
                structure = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(UnicodeString)));
                Marshal.StructureToPtr(text, structure, false);
                ObjectAttributes attributes = new ObjectAttributes();
                attributes.Length = (uint)Marshal.SizeOf(typeof(ObjectAttributes));
                // The name resolves relative to the parent handle, so ancestors cannot be swapped
                // by path.
                attributes.RootDirectory = parent.DangerousGetHandle(); attributes.ObjectName = structure;
                // Case-insensitive lookup, and refuse to traverse reparse points.
                attributes.Attributes = 0x40 | 0x1000;
                int? lastError = null;
                long retryStarted = -1;
                while (true) {
                    CheckBudget("open", path, lastError, retryStarted);
                    IntPtr raw; IoStatusBlock result;
                    // SYNCHRONIZE is added because the options ask for synchronous I/O.
                    // Disposition 1 opens an existing object only and never creates one.
                    int status = NtCreateFile(out raw, access | 0x00100000, ref attributes, out result,
                        IntPtr.Zero, 0, ReadAndWriteShare, 1, OpenReparsePoint | 0x20,
                        IntPtr.Zero, 0);
                    // Keeps the parent SafeFileHandle from being finalized while its raw value is
                    // in use inside attributes.
                    GC.KeepAlive(parent);
                    if (status >= 0) return new SafeFileHandle(raw, true);
                    int error = RtlNtStatusToDosError(status);
                    // File or path not found returns null. Callers treat that as already removed.
                    if (error == 2 || error == 3) return null;
                    if (!IsTemporary(error)) throw NativeError(error, "open", path);
                    lastError = error;
                    WaitToRetry(ref retryStarted);
                }
            } finally {
                Marshal.FreeHGlobal(structure);
                Marshal.FreeHGlobal(nameBuffer);
            }
        }

        void WithParent(string path, Action<SafeFileHandle, string> remove) {
            // Only an absolute drive path such as C:\... is accepted.
            if (string.IsNullOrEmpty(path) || !Regex.IsMatch(path, "\\A[A-Za-z]:\\\\") || path.Length > 32760)
                throw WithDiagnostic(new IOException("UNINSTALL_UNSAFE_PATH"), "validate", path);
            // Example: "C:\Data\App" gives components Data and App, with current "C:\". A bare
            // "C:\" or a trailing backslash gives an empty component, which ValidateName rejects.
            string[] components = path.Substring(3).Split('\\');
            if (components.Length > MaximumDepth) throw WithDiagnostic(new IOException("UNINSTALL_TREE_LIMIT"), "validate", path);
            foreach (string component in components) ValidateName(component, path);
            string current = path.Substring(0, 3);
            var handles = new List<SafeFileHandle>();
            try {
                CheckBudget("open", current);
                // OPEN_EXISTING with backup semantics so a directory can be opened, and the
                // reparse-point flag so a link is opened as itself.
                SafeFileHandle parent = CreateFile(current, AncestorAccess,
                    ReadAndWriteShare, IntPtr.Zero, 3, 0x02000000 | OpenReparsePoint, IntPtr.Zero);
                // Read immediately, before any other call can overwrite the last error.
                int lastError = Marshal.GetLastWin32Error();
                // Added before the validity check so even an invalid handle is disposed in
                // finally.
                handles.Add(parent);
                if (parent.IsInvalid) throw NativeError(lastError, "open", current);
                AssertPlainDirectory(parent, current);
                // Opens every component except the last. The last one is passed to the callback by
                // name, together with its parent's handle.
                for (int index = 0; index < components.Length - 1; ++index) {
                    current = Path.Combine(current, components[index]);
                    parent = OpenChild(parent, components[index], current, AncestorAccess);
                    // A missing ancestor means there is nothing to remove, so the operation ends
                    // quietly.
                    if (parent == null) return;
                    handles.Add(parent);
                    AssertPlainDirectory(parent, current);
                }
                remove(parent, components[components.Length - 1]);
            } finally {
                // Closes handles in reverse order of opening.
                for (int index = handles.Count - 1; index >= 0; --index) handles[index].Dispose();
            }
        }

        List<string> ReadNames(SafeFileHandle handle, string path, int? lastError) {
            IntPtr buffer = Marshal.AllocHGlobal(65536);
            var names = new List<string>();
            try {
                // The first call uses the restart class 15. Later calls use class 14 to continue
                // the listing.
                int kind = 15;
                while (true) {
                    CheckBudget("enumerate", path, lastError);
                    if (!GetFileInformationByHandleEx(handle, kind, buffer, 65536)) {
                        int error = Marshal.GetLastWin32Error();
                        // No more files ends the listing normally.
                        if (error == 18) return names;
                        throw NativeError(error, "enumerate", path);
                    }
                    kind = 14;
                    int offset = 0;
                    do {
                        // 65468 = 65536 - 68. The fixed entry header must fit in the buffer.
                        if (offset > 65468) throw WithDiagnostic(new IOException("UNINSTALL_INVALID_DIRECTORY_ENTRY"), "enumerate", path);
                        int next = Marshal.ReadInt32(buffer, offset);
                        // In this entry layout, the next-entry offset is at 0, the name length in
                        // bytes at 60 and the name at 68.
                        int length = Marshal.ReadInt32(buffer, offset + 60);
                        int span = next == 0 ? 65536 - offset : next;
                        // Bounds and alignment checks: the entry and its UTF-16 name must fit the
                        // span, and the name length must be even and nonzero.
                        if (span < 68 || span > 65536 - offset || length < 2 || length > span - 68 || (length & 1) != 0)
                            throw WithDiagnostic(new IOException("UNINSTALL_INVALID_DIRECTORY_ENTRY"), "enumerate", path);
                        string name = Marshal.PtrToStringUni(new IntPtr(buffer.ToInt64() + offset + 68), length / 2);
                        if (name != "." && name != "..") {
                            if (++entries > MaximumEntries) throw WithDiagnostic(new IOException("UNINSTALL_TREE_LIMIT"), "enumerate", path);
                            names.Add(name);
                        }
                        if (next == 0) break;
                        offset += next;
                    } while (true);
                }
            } finally {
                Marshal.FreeHGlobal(buffer);
            }
        }

        static int MarkDeleted(SafeFileHandle handle, uint attributes) {
            // Read-only objects use class 21 with delete and ignore-read-only flags. Others use
            // plain disposition class 4.
            if ((attributes & 1) != 0) {
                uint flags = 0x1 | 0x10;
                if (SetFileInformationByHandle(handle, 21, ref flags, 4)) return 0;
            } else {
                Disposition disposition = new Disposition();
                disposition.DeleteFile = 1;
                if (SetFileInformationByHandle(handle, 4, ref disposition, 1)) return 0;
            }
            // Returns 0 on success or the Win32 error. It never throws.
            return Marshal.GetLastWin32Error();
        }

        /// <summary>
        /// Returns false if the object does not exist and true once it is marked. A null
        /// expectedDirectory accepts either type. The object disappears when the using block closes
        /// the handle.
        /// </summary>
        bool Remove(SafeFileHandle parent, string name, string path, int depth, bool? expectedDirectory) {
            if (depth > MaximumDepth) throw WithDiagnostic(new IOException("UNINSTALL_TREE_LIMIT"), "validate", path);
            using (SafeFileHandle handle = OpenChild(parent, name, path, RemovalAccess)) {
                if (handle == null) return false;
                bool emptyDirectory = true;
                int? lastError = null;
                long retryStarted = -1;
                // Snapshot of the counter. A retry that lists the directory again first restores
                // it, so those names are not counted twice.
                int counted = entries;
                while (true) {
                    CheckBudget("delete", path, lastError, retryStarted);
                    uint attributes = ReadAttributes(handle, path);
                    bool linked = (attributes & ReparsePoint) != 0;
                    bool directory = (attributes & Directory) != 0;
                    // Reparse points skip the type check. They are deleted as links and never
                    // entered.
                    if (!linked && expectedDirectory.HasValue && expectedDirectory.Value != directory)
                        throw WithDiagnostic(new IOException("UNINSTALL_UNSAFE_OBJECT"), "validate", path);
                    if (emptyDirectory && directory && !linked) {
                        entries = counted;
                        foreach (string child in ReadNames(handle, path, lastError))
                            if (Remove(handle, child, path + "\\" + child, depth + 1, null)) retryStarted = -1;
                    }
                    CheckBudget("delete", path, lastError, retryStarted);
                    int error = MarkDeleted(handle, attributes);
                    if (error == 0) return true;
                    // Directory-not-empty (145) triggers a fresh listing on the next pass, because
                    // entries may have appeared or still be pending deletion.
                    emptyDirectory = directory && !linked && error == 145;
                    if (!IsTemporary(error) && !emptyDirectory) throw NativeError(error, "delete", path);
                    lastError = error;
                    WaitToRetry(ref retryStarted);
                }
            }
        }

        void RemoveTarget(string path, bool directory) {
            // The entry limit applies anew to each top-level operation.
            entries = 0;
            WithParent(path, delegate(SafeFileHandle parent, string name) { Remove(parent, name, path, 0, directory); });
        }

        internal void DeleteTree(string path) { RemoveTarget(path, true); }
        internal void DeleteFile(string path) { RemoveTarget(path, false); }

        void MarkDirectoryDeletedIfEmpty(SafeFileHandle directory, string path) {
            CheckBudget("delete", path);
            int error = MarkDeleted(directory, ReadAttributes(directory, path));
            // A non-empty directory (145) is left in place without retrying.
            if (error != 0 && error != 145) throw NativeError(error, "delete", path);
        }

        internal void DeleteEmptyDirectory(string path) {
            WithParent(path, delegate(SafeFileHandle parent, string name) {
                using (SafeFileHandle directory = OpenChild(parent, name, path, RemovalAccess)) {
                    if (directory == null) return;
                    AssertPlainDirectory(directory, path);
                    MarkDirectoryDeletedIfEmpty(directory, path);
                }
            });
        }

        /// <summary>
        /// Removes only the children whose names match. Each must be a directory or a reparse
        /// point, otherwise UNINSTALL_UNSAFE_OBJECT is thrown. The parent is then removed if it
        /// ended up empty.
        /// </summary>
        internal void DeleteMatchingDirectories(string path, Regex names) {
            entries = 0;
            WithParent(path, delegate(SafeFileHandle parent, string name) {
                using (SafeFileHandle directory = OpenChild(parent, name, path, RemovalAccess)) {
                    if (directory == null) return;
                    AssertPlainDirectory(directory, path);
                    foreach (string child in ReadNames(directory, path, null))
                        if (names.IsMatch(child))
                            Remove(directory, child, Path.Combine(path, child), 1, true);
                    MarkDirectoryDeletedIfEmpty(directory, path);
                }
            });
        }

        internal string DeleteUpdateCaches(string root, string userSid) {
            // Accepts only S-1-5-21 or S-1-12-1 followed by exactly four numeric subauthorities.
            if (userSid == null || !Regex.IsMatch(userSid, "\\AS-1-(?:5-21|12-1)(?:-[0-9]{1,10}){4}\\z"))
                throw WithDiagnostic(new IOException("UNINSTALL_INVALID_USER"), "validate", root);
            SecurityIdentifier sid = new SecurityIdentifier(userSid);
            // The round trip through SecurityIdentifier rejects any text whose canonical form
            // differs.
            if (!string.Equals(sid.Value, userSid, StringComparison.Ordinal))
                throw WithDiagnostic(new IOException("UNINSTALL_INVALID_USER"), "validate", root);
            return DeleteUpdateCacheRoot(root, sid);
        }

        string DeleteUpdateCacheRoot(string root, SecurityIdentifier sid) {
            entries = 0;
            // Enables the shorter sharing-conflict retry limit in CheckBudget for this call.
            removingUpdateCache = true;
            try {
                WithParent(root, delegate(SafeFileHandle parent, string name) {
                    using (SafeFileHandle directory = OpenChild(parent, name, root, RemovalAccess)) {
                        if (directory == null) return;
                        AssertPlainDirectory(directory, root);
                        // Example: user S-1-5-21-1-2-3-4 gives the name
                        // "update-cache-S-1-5-21-1-2-3-4" under root.
                        string cacheName = "update-cache-" + sid.Value;
                        Remove(directory, cacheName, Path.Combine(root, cacheName), 0, true);
                        CheckBudget("delete", root);
                        // Then removes root itself if nothing else remains in it.
                        int error = MarkDeleted(directory, ReadAttributes(directory, root));
                        if (error != 0 && error != 145) throw NativeError(error, "delete", root);
                    }
                });
                return null;
            } catch (Exception error) {
                // Only sharing conflicts are turned into a result. Any other failure propagates.
                // WithDiagnostic always sets the diagnostic entry together with the code, so
                // detail is not null here.
                if (!IsSharingConflict(error.Data[Win32ErrorKey] as int?)) throw;
                string detail = (string)error.Data[DiagnosticPrefix];
                // Example:
                // "ARK_UNINSTALL_PRODUCT_DATA|outcome=retained;operation=delete;win32=32;path=...".
                return DiagnosticPrefix + "outcome=retained;" + detail.Substring(DiagnosticPrefix.Length);
            } finally {
                // Cleared on every exit so later operations use the normal retry limit.
                removingUpdateCache = false;
            }
        }
    }
}
