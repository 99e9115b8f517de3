/// <summary>
/// Entry point that runs a fresh Cleanup and returns its integer result.
/// </summary>
public static class ArkUninstallCleanup {
    public static int Run() {
        return new ArkUninstallCleanupImplementation.Cleanup().Run();
    }
}
