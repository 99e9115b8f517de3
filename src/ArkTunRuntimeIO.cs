/*
 * Confines runtime file reads and writes to a root folder: Inside rejects any path outside the
 * root with TUN_UNTRUSTED_RUNTIME_PATH, and Write, WriteAtomic and Delete run their file work
 * through Guard. Write encodes the launch log through ArkEncryptedLog. WriteWithPolicy writes only
 * while the policy root's host.log_enabled flag holds 1. ApplyAcl sets a binary security
 * descriptor on a file or folder at any depth under its root.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Security.AccessControl;
using System.Text;

/// <summary>
/// Runtime files of the work folder and the state folder: flags, replies, launch and core logs.
/// </summary>
public static class ArkTunRuntimeIO {
    public static readonly bool RequiresLogGrant = true;
    private const string LaunchLog = "host.launch.log";
    private static readonly UTF8Encoding Utf8 = new UTF8Encoding(false, true);

    /// <summary>
    /// With beneath false, only a file directly in the root passes, and that file is then checked
    /// by AssertNoReparse. With beneath true, the path itself or any of its ancestors may equal the
    /// root. Whole folder names are compared, so root C:\work rejects C:\work-sibling even though
    /// the text shares the prefix.
    /// </summary>
    private static string Inside(string root, string path, bool beneath) {
        string folder = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar);
        string full = Path.GetFullPath(path);
        for (string parent = beneath ? full : Path.GetDirectoryName(full); parent != null; parent = beneath ? Path.GetDirectoryName(parent) : null)
            if (String.Equals(parent, folder, StringComparison.OrdinalIgnoreCase)) { if (!beneath) ArkTunNativeSecurity.AssertNoReparse(full); return full; }
        throw new IOException("TUN_UNTRUSTED_RUNTIME_PATH");
    }

    // Sharing violations keep their Windows code so that callers can retry exactly those.
    private static void Guard(Action action) {
        try { action(); }
        catch (UnauthorizedAccessException) { throw new Win32Exception(5); }
        catch (IOException ex) { int code = ex.HResult & 0xffff; if (code == 32 || code == 33) throw new Win32Exception(code); throw; }
    }

    public static bool CaptureEnabled(string root) {
        try {
            string flag = Inside(root, Path.Combine(root, "host.log_enabled"), false);
            // A missing flag, any other content, invalid UTF-8 or a rejected path all read as
            // disabled.
            return File.Exists(flag) && File.ReadAllText(flag, Utf8).Trim() == "1";
        } catch { return false; }
    }

    public static void Write(string root, string path, string content, bool append) {
        string full = Inside(root, path, false);
        byte[] bytes = Utf8.GetBytes(content ?? "");
        if (RequiresLogGrant && String.Equals(Path.GetFileName(full), LaunchLog, StringComparison.OrdinalIgnoreCase)) {
            // Appending continues only if the existing launch log has the encoded header and reads
            // as complete. Otherwise append turns false, and the file is re-created below with its
            // old contents dropped.
            if (append && File.Exists(full)) Guard(delegate {
                using (FileStream existing = new FileStream(full, FileMode.Open, FileAccess.Read, FileShare.Read))
                    append = ArkEncryptedLog.HasMagic(existing) && ArkEncryptedLog.IsComplete(existing);
            });
            bytes = ArkEncryptedLog.Encode(bytes);
        }
        Guard(delegate {
            using (FileStream stream = new FileStream(full, append ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.Read)) stream.Write(bytes, 0, bytes.Length);
        });
    }

    public static void WriteAtomic(string root, string path, string content) {
        string full = Inside(root, path, false);
        // The temporary file lies beside the target, so Replace or Move stays within one folder.
        // The finally block removes it if either step fails.
        string temporary = Path.Combine(Path.GetDirectoryName(full), Path.GetFileName(full) + "." + Guid.NewGuid().ToString("N") + ".tmp");
        byte[] bytes = Utf8.GetBytes(content ?? "");
        Guard(delegate {
            try {
                // Flush(true) pushes the bytes to disk before the swap.
                using (FileStream output = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { output.Write(bytes, 0, bytes.Length); output.Flush(true); }
                if (File.Exists(full)) File.Replace(temporary, full, null);
                else File.Move(temporary, full);
            } finally { if (File.Exists(temporary)) File.Delete(temporary); }
        });
    }

    public static void WriteWithPolicy(string root, string path, string content, bool append, string policyRoot) {
        // The flag comes from policyRoot, not from the root being written. When the flag is off,
        // nothing is written and no error is raised.
        if (CaptureEnabled(policyRoot)) Write(root, path, content, append);
    }

    public static void Delete(string root, string path) {
        string full = Inside(root, path, false);
        Guard(delegate { File.Delete(full); });
    }

    public static void ApplyAcl(string root, string path, byte[] descriptor) {
        // Unlike the other entries, the target here may be the root itself or lie at any depth
        // below it.
        string full = Inside(root, path, true);
        // A path that is not an existing folder is treated as a file.
        bool directory = Directory.Exists(full);
        ArkTunNativeSecurity.Tree pins = new ArkTunNativeSecurity.Tree();
        try {
            // Each step runs as a named stage, so a failure is recorded against that stage.
            // Pinning happens before the descriptor is built or applied.
            ArkTunDeploymentDetails.Run("ancestorPins", delegate {
                pins.PinAncestors(directory ? full : Path.GetDirectoryName(full));
                if (!directory) pins.Pin(full, false);
            });
            FileSystemSecurity security = ArkTunDeploymentDetails.Run("aclDescriptorRead", delegate {
                FileSystemSecurity value = directory ? (FileSystemSecurity)new DirectorySecurity() : new FileSecurity();
                value.SetSecurityDescriptorBinaryForm(descriptor, AccessControlSections.Owner | AccessControlSections.Access);
                return value;
            });
            ArkTunDeploymentDetails.Run("aclApply", delegate {
                if (directory) Directory.SetAccessControl(full, (DirectorySecurity)security);
                else File.SetAccessControl(full, (FileSecurity)security);
            });
        } finally {
            ArkTunDeploymentDetails.Run("handlesCleanup", pins.Dispose);
        }
    }

    public static void WriteHostCrash(DateTime utc, uint exitCode) {
        string workDir = ArkTunNativePaths.WorkDir;
        // An exit code of 255 prints as exitCode=0x000000FF. The line goes through Write, so it is
        // encoded like any other launch-log text.
        Write(workDir, Path.Combine(workDir, LaunchLog), utc.ToString("o") + " service-host-crash:exitCode=0x" + exitCode.ToString("X8") + Environment.NewLine, true);
    }
}
