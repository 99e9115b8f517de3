/*
 * Builds a host from the work directory, code directory, protocol and optional firewall callback,
 * and returns the int from its Run.
 */
using System;
using System.IO.Pipes;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.ServiceProcess;
using System.Web.Script.Serialization;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;

public static class ArkTunNativeHost {
    /// <summary>
    /// The firewall callback may stay null and is passed to the host unchanged.
    /// </summary>
    public static int Run(string workDir, string codeDir, int protocol, Action ensureSystemStackFirewall = null) {
        return new ArkTunHostImplementation.Host(workDir, codeDir, protocol, ensureSystemStackFirewall).Run();
    }
}
