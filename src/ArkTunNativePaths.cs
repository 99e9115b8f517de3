/*
 * Defines the service names and protocol number, and derives every install, bootstrap and work
 * directory, for both current and older layouts, from two known folders. The folders are resolved
 * through the shell when the static fields are first initialized, so a failure there surfaces as a
 * type initialization error. Directories are only computed here; nothing in this class creates or
 * checks them.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

public static class ArkTunNativePaths {
    public const int Protocol = 50;
    public const bool IsolatedTesting = false;
    public const string ServiceName = "DortaVia";
    public const string ServiceExeName = "DortaVia.exe";
    public const string LegacySharedServiceName = "SpeedTunService";
    public const string LegacySharedServiceExeName = "SpeedTunService.exe";
    public const string LegacyServiceName = "RalnebexTunService";
    public const string LegacyServiceExeName = "RalnebexTunService.exe";

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHGetKnownFolderPath(
        ref Guid id, uint flags, IntPtr token, out IntPtr path);

    /// <summary>
    /// A negative HRESULT throws, and an empty or relative result is refused so that no directory
    /// is built on an unrooted path. The buffer the shell allocates is freed in finally even when
    /// validation throws, and the accepted path is normalized with GetFullPath.
    /// </summary>
    private static string KnownFolder(string identifier) {
        Guid id = new Guid(identifier);
        IntPtr pointer;
        int result = SHGetKnownFolderPath(ref id, 0, IntPtr.Zero, out pointer);
        if (result < 0) {
            Marshal.ThrowExceptionForHR(result);
        }
        try {
            string value = Marshal.PtrToStringUni(pointer);
            if (string.IsNullOrEmpty(value) || !Path.IsPathRooted(value)) {
                throw new IOException("TUN_SYSTEM_KNOWN_FOLDER_UNAVAILABLE");
            }
            return Path.GetFullPath(value);
        } finally {
            Marshal.FreeCoTaskMem(pointer);
        }
    }

    public static readonly bool LegacySharedMigrationEnabled = true;
    public static readonly bool OwnedSpeedMigrationEnabled = false;
    /// <summary>
    /// The three work directories share one known folder, each under its own pair of
    /// subdirectories.
    /// </summary>
    public static readonly string WorkDir = Path.Combine(
        KnownFolder("62AB5D82-FDC1-4DC3-A9DD-070D1D495D97"),
        "JaltaNix", "singbox-tun");
    public static readonly string LegacySharedWorkDir = Path.Combine(
        KnownFolder("62AB5D82-FDC1-4DC3-A9DD-070D1D495D97"),
        "speed", "singbox-tun");
    public static readonly string LegacyWorkDir = Path.Combine(
        KnownFolder("62AB5D82-FDC1-4DC3-A9DD-070D1D495D97"),
        "flutter-ark", "singbox-tun");
    /// <summary>
    /// Static initializers run in textual order, so this field must stay above the fields combined
    /// from it. If it were moved below them, they would see null and Path.Combine would throw.
    /// </summary>
    internal static readonly string ProgramFiles = KnownFolder(
        "905E63B6-C1BF-494E-B29C-65B732D3D21A");
    public static readonly string ProductDir = Path.Combine(
        ProgramFiles, "JaltaNix");
    public static readonly string CodeDir = Path.Combine(
        ProductDir, "TunService");
    public static readonly string LegacySharedProductDir = Path.Combine(
        ProgramFiles, "Speed");
    public static readonly string LegacySharedCodeDir = Path.Combine(
        LegacySharedProductDir, "TunService");
    public static readonly string FlatCodeDir = Path.Combine(
        ProgramFiles, "SpeedTunService");
    public static readonly string LegacyCodeDir = Path.Combine(
        ProgramFiles, "RalnebexTunService");
    public static readonly string BootstrapDir = Path.Combine(
        ProductDir, "TunBootstrap");
    public static readonly string LegacySharedBootstrapDir = Path.Combine(
        LegacySharedProductDir, "TunBootstrap");
    public static readonly string FlatBootstrapDir = Path.Combine(
        ProgramFiles, "SpeedTunBootstrap");
    public static readonly string LegacyBootstrapDir = Path.Combine(
        ProgramFiles, "RalnebexTunBootstrap");
}
