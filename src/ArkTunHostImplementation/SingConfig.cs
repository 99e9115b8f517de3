/*
 * Managed mirrors of two native configuration records, passed to unmanaged code by value or by
 * pointer. Every text field is a raw IntPtr, so the caller must allocate each string and keep it
 * alive and freed.
 */
using System;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Net.Security;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace ArkTunHostImplementation {
    /// <summary>
    /// Sequential layout keeps the fields in declared order. The Ansi CharSet has no effect here
    /// because no field is a managed string.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet=CharSet.Ansi)]
    public struct SingConfig {
        public IntPtr data_path;
        public IntPtr log_level;
        public int log_max_size;
        public int log_max_backups;
        public int log_enabled;
        public int tls_insecure;
    }

    /// <summary>
    /// The same layout rules apply: each IntPtr must point to text the caller still owns while
    /// native code reads it.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet=CharSet.Ansi)]
    public struct SingNodeConfig {
        public IntPtr proxy_type;
        public IntPtr server_host;
        public IntPtr server_domain;
        public int server_port;
        public IntPtr security;
        public IntPtr password;
        public IntPtr reality_server_name;
        public IntPtr reality_public_key;
        public IntPtr reality_short_id;
        public IntPtr mode;
        public IntPtr tls_server_name;
    }
}
