/*
 * Deletes the code folder, its -Staging sibling and the bootstrap folder. It does so only for an
 * administrator, while holding the deployment lock, and after confirming the service is no longer
 * installed. The outcome is one stdout result line: OK|0 with exit code 0, or ERROR|1 with the
 * exception chain and exit code 1.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Security.Principal;
using System.Text;

namespace ArkUninstallCleanupImplementation {
    /// <summary>
    /// --cleanup-install-tree: removes the install tree that --uninstall leaves (code, staging and bootstrap folders).
    /// </summary>
    internal sealed class Cleanup {
        public int Run() {
            try {
                using (WindowsIdentity identity = WindowsIdentity.GetCurrent()) {
                    // Win32 error 740 means elevation is required.
                    if (!new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator)) throw new Win32Exception(740);
                }
                using (IDisposable deploymentLock = ArkTunNativeDeployment.AcquireDeploymentLock(15000, false)) {
                    if (deploymentLock == null) throw new IOException("TUN_DEPLOYMENT_BUSY");
                    if (ArkTunNativeDeployment.ServiceInstalled()) throw new IOException("TUN_CLEANUP_SERVICE_INSTALLED");
                    ArkUninstallProductData.Removal removal = new ArkUninstallProductData.Removal(15000, 60000);
                    removal.DeleteTree(ArkTunNativePaths.CodeDir);
                    removal.DeleteTree(ArkTunNativePaths.CodeDir + "-Staging");
                    removal.DeleteTree(ArkTunNativePaths.BootstrapDir);
                }
                Console.WriteLine("ARK_TUN_DEPLOYMENT_RESULT|OK|0");
                return 0;
            } catch (Exception exception) {
                StringBuilder details = new StringBuilder();
                Exception current = exception;
                // Joins up to eight exceptions of the inner chain with " -> ", for example
                // IOException[HRESULT=0x80131620]: x -> Win32Exception[...]. Line breaks inside
                // messages become spaces, so the result stays on one line.
                for (int index = 0; current != null && index < 8; index++, current = current.InnerException) {
                    details.Append(index == 0 ? "" : " -> ").Append(current.GetType().Name).Append("[HRESULT=0x")
                        .Append(current.HResult.ToString("X8", CultureInfo.InvariantCulture)).Append("]: ").Append(current.Message.Replace('\r', ' ').Replace('\n', ' '));
                }
                // The stderr copy and the result line carry the same capped text.
                string message = details.Length > 4096 ? details.ToString(0, 4096) : details.ToString();
                Console.Error.WriteLine(message);
                // Extra removal diagnostics attached to the exception's Data go to stderr only.
                string productData = exception.Data[ArkUninstallProductData.Removal.DiagnosticPrefix] as string;
                if (productData != null) Console.Error.WriteLine(productData);
                Console.WriteLine("ARK_TUN_DEPLOYMENT_RESULT|ERROR|1|" + message);
                return 1;
            }
        }
    }
}
