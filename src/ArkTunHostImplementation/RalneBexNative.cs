/*
 * Wraps a native proxy core library through P/Invoke: managed strings become null-terminated UTF-8
 * buffers on the unmanaged heap, and each call's error text is copied into one shared last-error
 * string. Node switching keeps its string buffers alive until the next switch, while most other
 * wrappers free their buffers as soon as the native call returns. Kernel log lines arrive through
 * a native callback, are redacted by NativeLogSanitizer and queued under a lock with a cap of 256.
 * A 200 ms timer drains that queue into a file when capture is enabled.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace ArkTunHostImplementation
{
    public static class NativeLogSanitizer
    {
        /// <summary>
        /// Runs three regex passes in a fixed order, then truncates. First, whole URLs with the
        /// listed schemes are replaced, so a URL carrying token=... is gone before the key pass
        /// runs. Second, Bearer credentials are replaced. Third, key/value secrets are replaced:
        /// for "password": "a\"b", group 1 keeps "password": and the escaped quoted value is
        /// consumed, giving "password": [redacted]. A null input is treated as empty.
        /// </summary>
        public static string Clean(string value)
        {
            const RegexOptions options = RegexOptions.IgnoreCase;
            string redacted = System.Text.RegularExpressions.Regex.Replace(
                value ?? "",
                @"\b(?:https?|socks[45]?|ftp|vless|vmess|trojan|anytls|hysteria2|hy2)://[^\s""'<>]+",
                "[url redacted]",
                options);
            redacted = System.Text.RegularExpressions.Regex.Replace(
                redacted,
                @"\bBearer\s+[^\s,"";]+",
                "Bearer [redacted]",
                options);
            redacted = System.Text.RegularExpressions.Regex.Replace(
                redacted,
                @"([""']?(?:password|passwd|secret|access[_-]?token|refresh[_-]?token|token|authorization|cookie|api[_-]?key|private[_-]?key|public[_-]?key|short[_-]?id|uuid)[""']?\s*[:=]\s*)(?:""(?:\\.|[^""\\])*""|'[^'\r\n]*'|[^\s,;]+)",
                "$1[redacted]",
                options);
            // The 8192 limit is measured after redaction, so the result can be 8192 characters
            // plus the 14-character suffix.
            return redacted.Length <= 8192 ? redacted : redacted.Substring(0, 8192) + "...[truncated]";
        }

        /// <summary>
        /// Replaces control characters (0x00–0x1f, 0x7f) and '|' with spaces, so the result stays
        /// on one line and holds no pipe characters. It then caps the text at 2048 characters; for
        /// example, a 10000-character input becomes 8206 characters after Clean and ends as 2048
        /// characters plus the suffix.
        /// </summary>
        public static string StatusDetail(string value)
        {
            string detail = System.Text.RegularExpressions.Regex.Replace(Clean(value), @"[\x00-\x1f\x7f|]", " ");
            return detail.Length <= 2048 ? detail : detail.Substring(0, 2048) + "...[truncated]";
        }
    }

    public static class RalneBexNative
    {
        /// <summary>
        /// Native code passes pointers to null-terminated strings, which OnKernelLog reads through
        /// ReadLogUtf8.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void SingLogCallback(IntPtr level, IntPtr message);

        /// <summary>
        /// Held in a static field so the delegate stays reachable; a delegate handed to native code
        /// can otherwise be garbage-collected while native code still calls its function pointer.
        /// </summary>
        private static readonly SingLogCallback _logCb = new SingLogCallback(OnKernelLog);
        private static readonly object _logLock = new object();
        /// <summary>
        /// Shared between the native callback thread and the timer thread; every access is made
        /// under _logLock.
        /// </summary>
        private static readonly Queue<string> _logQueue = new Queue<string>();
        private static Timer _logTimer;
        /// <summary>
        /// Both flags are read by the callback without a lock. _logEnabled follows the capture flag
        /// and is refreshed on each timer tick, while _logActive is set by SubscribeLog and
        /// UnsubscribeLog.
        /// </summary>
        private static volatile bool _logEnabled;
        private static volatile bool _logActive;
        /// <summary>
        /// Set to 0 or 1 with Interlocked, so overlapping timer ticks skip their turn instead of
        /// writing at the same time.
        /// </summary>
        private static int _logWriting;
        /// <summary>
        /// Counts lines rejected while the queue is full; it is reset once the count has been
        /// reported in a batch.
        /// </summary>
        private static int _logDropped;
        private static string _logFlagPath = "";
        private static string _logStreamPath = "";

        /// <summary>
        /// SetLastError is true, so after a failure Marshal.GetLastWin32Error reports the Win32
        /// error for this call.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("kernel32", CharSet = System.Runtime.InteropServices.CharSet.Unicode, SetLastError = true)]
        public static extern bool SetDefaultDllDirectories(uint flags);

        [System.Runtime.InteropServices.DllImport("kernel32", CharSet = System.Runtime.InteropServices.CharSet.Unicode, SetLastError = true)]
        public static extern IntPtr AddDllDirectory(string path);

        [System.Runtime.InteropServices.DllImport("kernel32", CharSet = System.Runtime.InteropServices.CharSet.Unicode, SetLastError = true)]
        public static extern IntPtr LoadLibraryEx(string fileName, IntPtr file, uint flags);

        // Native DLL bindings
        [System.Runtime.InteropServices.DllImport("libspeed.dll", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        public static extern int sing_client_new(ref SingConfig config, IntPtr err, int errLen);

        /// <summary>
        /// Like the others, this export takes an error buffer and its byte length and returns an
        /// int status; SubscribeLog treats any nonzero status as failure.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("libspeed.dll", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        public static extern int sing_client_start(IntPtr configJSON, IntPtr err, int errLen);

        [System.Runtime.InteropServices.DllImport("libspeed.dll", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        public static extern int sing_client_stop(IntPtr err, int errLen);

        [System.Runtime.InteropServices.DllImport("libspeed.dll", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        public static extern int sing_client_switch_protect(IntPtr err, int errLen);

        [System.Runtime.InteropServices.DllImport("libspeed.dll", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        public static extern int sing_client_switch_mode(IntPtr mode, IntPtr err, int errLen);

        [System.Runtime.InteropServices.DllImport("libspeed.dll", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        public static extern int sing_client_update_bypass(IntPtr value, IntPtr err, int errLen);

        [System.Runtime.InteropServices.DllImport("libspeed.dll", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        public static extern int sing_client_switch_node(ref SingNodeConfig node, IntPtr nodeList, IntPtr err, int errLen);

        [System.Runtime.InteropServices.DllImport("libspeed.dll", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        public static extern int sing_client_get_traffic(out long uplink, out long downlink, IntPtr err, int errLen);

        [System.Runtime.InteropServices.DllImport("libspeed.dll", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        public static extern int sing_client_url_test(IntPtr url, out long delay, IntPtr err, int errLen);

        [System.Runtime.InteropServices.DllImport("libspeed.dll", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        public static extern int sing_client_probe(IntPtr url, IntPtr timeout, IntPtr err, int errLen);

        [System.Runtime.InteropServices.DllImport("libspeed.dll", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        public static extern int sing_client_subscribe_log(SingLogCallback callback, IntPtr err, int errLen);

        /// <summary>
        /// ReadLogUtf8 stops at this limit, so an error message with no terminator inside 1024
        /// bytes is cut off.
        /// </summary>
        private const int ErrBufSize = 1024;

        /// <summary>
        /// Overwritten by every wrapped call without synchronization, so LastError reflects only
        /// the most recent call.
        /// </summary>
        private static string LastNativeError = "";

        /// <summary>
        /// Stays null until the first SwitchNode call.
        /// </summary>
        private static List<IntPtr> _retainedNodePtrs;

        public static string LastError()
        {
            return LastNativeError ?? "";
        }

        /// <summary>
        /// Allocates a fresh error buffer for each call and frees it in finally even if fn throws,
        /// but LastNativeError is updated only when fn returns.
        /// </summary>
        private static int WithErr(Func<IntPtr, int, int> fn)
        {
            IntPtr buf = Marshal.AllocHGlobal(ErrBufSize);
            try
            {
                // Zeroing the first byte makes the read yield "" when native code writes nothing,
                // instead of leftover heap bytes.
                Marshal.WriteByte(buf, 0, 0);
                int rc = fn(buf, ErrBufSize);
                LastNativeError = ReadLogUtf8(buf, ErrBufSize);
                return rc;
            }
            finally
            {
                Marshal.FreeHGlobal(buf);
            }
        }

        /// <summary>
        /// Null or empty input gives IntPtr.Zero, so native code receives NULL rather than an empty
        /// string. Every non-zero result must be released with FreeHGlobal by the caller. For
        /// example, "ab" becomes 3 bytes: a, b and the terminator.
        /// </summary>
        public static IntPtr AllocUtf8(string s)
        {
            if (string.IsNullOrEmpty(s)) return IntPtr.Zero;
            byte[] b = Encoding.UTF8.GetBytes(s + "\0");
            IntPtr p = Marshal.AllocHGlobal(b.Length);
            Marshal.Copy(b, 0, p, b.Length);
            return p;
        }

        // ---------- Start / Stop ----------

        public static int StartJson(string json)
        {
            // AllocUtf8 is not used here, so a null or empty json still gets a one-byte buffer
            // that holds only the terminator.
            byte[] jb = Encoding.UTF8.GetBytes(json + "\0");
            IntPtr jp = Marshal.AllocHGlobal(jb.Length);
            try
            {
                Marshal.Copy(jb, 0, jp, jb.Length);
                return WithErr((err, len) => sing_client_start(jp, err, len));
            }
            finally
            {
                Marshal.FreeHGlobal(jp);
            }
        }

        /// <summary>
        /// Follows the same error-buffer steps as WithErr, written inline. Any pointer members
        /// inside cfg are allocated and freed by the caller, not here.
        /// </summary>
        public static int NewConfig(ref SingConfig cfg)
        {
            IntPtr errBuf = Marshal.AllocHGlobal(ErrBufSize);
            try
            {
                Marshal.WriteByte(errBuf, 0, 0);
                int rc = sing_client_new(ref cfg, errBuf, ErrBufSize);
                LastNativeError = ReadLogUtf8(errBuf, ErrBufSize);
                return rc;
            }
            finally
            {
                Marshal.FreeHGlobal(errBuf);
            }
        }

        public static int StopCore()
        {
            return WithErr((err, len) => sing_client_stop(err, len));
        }

        // ---------- Telemetry / probes ----------

        public static int ReadTraffic(out long uplink, out long downlink)
        {
            IntPtr errBuf = Marshal.AllocHGlobal(ErrBufSize);
            try
            {
                Marshal.WriteByte(errBuf, 0, 0);
                // Both out values are assigned by the native call and returned along with its
                // status.
                int rc = sing_client_get_traffic(out uplink, out downlink, errBuf, ErrBufSize);
                LastNativeError = ReadLogUtf8(errBuf, ErrBufSize);
                return rc;
            }
            finally
            {
                Marshal.FreeHGlobal(errBuf);
            }
        }

        public static int UrlTest(string url, out long delay)
        {
            IntPtr errBuf = Marshal.AllocHGlobal(ErrBufSize);
            IntPtr urlPtr = IntPtr.Zero;
            try
            {
                Marshal.WriteByte(errBuf, 0, 0);
                // Unlike AllocUtf8, this check also treats whitespace-only input as missing, so "
                // " is passed as NULL.
                if (!string.IsNullOrWhiteSpace(url))
                {
                    byte[] ub = Encoding.UTF8.GetBytes(url + "\0");
                    urlPtr = Marshal.AllocHGlobal(ub.Length);
                    Marshal.Copy(ub, 0, urlPtr, ub.Length);
                }
                int rc = sing_client_url_test(urlPtr, out delay, errBuf, ErrBufSize);
                LastNativeError = ReadLogUtf8(errBuf, ErrBufSize);
                return rc;
            }
            finally
            {
                if (urlPtr != IntPtr.Zero) Marshal.FreeHGlobal(urlPtr);
                Marshal.FreeHGlobal(errBuf);
            }
        }

        /// <summary>
        /// The timeout is sent as text with an ms suffix, for example 1500 becomes "1500ms".
        /// Invariant culture keeps locale separators out of the number. That string is never empty,
        /// so timeoutPtr is never zero.
        /// </summary>
        public static int Probe(string url, int timeoutMs)
        {
            IntPtr urlPtr = AllocUtf8(url);
            IntPtr timeoutPtr = AllocUtf8(timeoutMs.ToString(CultureInfo.InvariantCulture) + "ms");
            try
            {
                return WithErr((err, len) => sing_client_probe(urlPtr, timeoutPtr, err, len));
            }
            finally
            {
                if (urlPtr != IntPtr.Zero) Marshal.FreeHGlobal(urlPtr);
                if (timeoutPtr != IntPtr.Zero) Marshal.FreeHGlobal(timeoutPtr);
            }
        }

        // ---------- Hot switch ----------

        public static int SwitchNode(
            string proxyType, string host, string domain, int port,
            string security, string password, string realitySni,
            string realityPk, string realitySid, string mode,
            string tlsServerName, string nodeList)
        {
            // Frees the previous node's strings only now, so they stay valid from the last switch
            // until a new node replaces them.
            if (_retainedNodePtrs != null)
            {
                foreach (IntPtr p in _retainedNodePtrs) if (p != IntPtr.Zero) Marshal.FreeHGlobal(p);
                _retainedNodePtrs.Clear();
            }
            else
            {
                _retainedNodePtrs = new List<IntPtr>();
            }

            SingNodeConfig node = new SingNodeConfig();
            // Collects every allocation from this call, including zero entries for empty strings;
            // the free loop above skips those zeros.
            List<IntPtr> ptrs = new List<IntPtr>();

            node.proxy_type = AllocUtf8(proxyType); ptrs.Add(node.proxy_type);
            node.server_host = AllocUtf8(host); ptrs.Add(node.server_host);
            node.server_domain = AllocUtf8(domain); ptrs.Add(node.server_domain);
            // Port is a plain int copied into the struct, so nothing needs to be allocated for it.
            node.server_port = port;
            node.security = AllocUtf8(security); ptrs.Add(node.security);
            node.password = AllocUtf8(password); ptrs.Add(node.password);
            node.reality_server_name = AllocUtf8(realitySni); ptrs.Add(node.reality_server_name);
            node.reality_public_key = AllocUtf8(realityPk); ptrs.Add(node.reality_public_key);
            node.reality_short_id = AllocUtf8(realitySid); ptrs.Add(node.reality_short_id);

            // An empty mode is left as a NULL pointer and is not added to ptrs.
            if (!string.IsNullOrEmpty(mode))
            {
                node.mode = AllocUtf8(mode);
                ptrs.Add(node.mode);
            }
            else
            {
                node.mode = IntPtr.Zero;
            }

            node.tls_server_name = AllocUtf8(tlsServerName); ptrs.Add(node.tls_server_name);
            // The node list goes to native code as a separate argument, but it is retained and
            // freed together with the node fields.
            IntPtr nlPtr = AllocUtf8(nodeList); ptrs.Add(nlPtr);

            // Only the error buffer is freed per call; the node strings outlive it.
            IntPtr errBuf = Marshal.AllocHGlobal(ErrBufSize);
            try
            {
                Marshal.WriteByte(errBuf, 0, 0);
                int rc = sing_client_switch_node(ref node, nlPtr, errBuf, ErrBufSize);
                LastNativeError = ReadLogUtf8(errBuf, ErrBufSize);
                // Keep every retained node pointer alive — free only when a new node is switched.
                _retainedNodePtrs.AddRange(ptrs);
                return rc;
            }
            finally
            {
                Marshal.FreeHGlobal(errBuf);
            }
        }

        public static int SwitchProtect()
        {
            return WithErr((err, len) => sing_client_switch_protect(err, len));
        }

        public static int SwitchMode(string mode)
        {
            IntPtr ptr = AllocUtf8(mode);
            try
            {
                return WithErr((err, len) => sing_client_switch_mode(ptr, err, len));
            }
            finally
            {
                if (ptr != IntPtr.Zero) Marshal.FreeHGlobal(ptr);
            }
        }

        public static int UpdateBypass(string value)
        {
            IntPtr ptr = AllocUtf8(value);
            try
            {
                return WithErr((err, len) => sing_client_update_bypass(ptr, err, len));
            }
            finally
            {
                if (ptr != IntPtr.Zero) Marshal.FreeHGlobal(ptr);
            }
        }

        /// <summary>
        /// Steps run in a set order. The paths and the active flag are set, and the capture flag is
        /// read, before the callback is registered, so the first callbacks are already handled. The
        /// timer is created once (first tick immediately, then every 200 ms) and reused on later
        /// subscriptions. On failure the error is also queued, so the next batch writes it to the
        /// log file if capture is enabled.
        /// </summary>
        public static int SubscribeLog(string path, string logFlagPath)
        {
            _logStreamPath = path ?? "";
            _logFlagPath = logFlagPath ?? "";
            _logActive = true;
            RefreshLogEnabled();
            if (_logTimer == null) _logTimer = new Timer(WriteLogBatch, null, 0, 200);
            int result = WithErr((err, len) => sing_client_subscribe_log(_logCb, err, len));
            if (result != 0)
            {
                _logActive = false;
                string detail = NativeLogSanitizer.Clean(LastNativeError);
                Console.Error.WriteLine("kernel log subscription failed: " + detail);
                lock (_logLock) _logQueue.Enqueue("ERROR: kernel log subscription failed: " + detail);
            }
            return result;
        }

        /// <summary>
        /// The active flag is cleared first, so callbacks arriving before native deregistration are
        /// ignored. The null delegate is marshalled as a null function pointer. The timer keeps
        /// running and drains any lines already queued.
        /// </summary>
        public static int UnsubscribeLog()
        {
            _logActive = false;
            return WithErr((err, len) => sing_client_subscribe_log(null, err, len));
        }

        /// <summary>
        /// Scans at most limit bytes for the terminator. When none is found, exactly limit bytes
        /// are decoded, so a multi-byte character split at the limit decodes to U+FFFD.
        /// </summary>
        private static string ReadLogUtf8(IntPtr ptr, int limit)
        {
            if (ptr == IntPtr.Zero) return "";
            int length = 0;
            while (length < limit && Marshal.ReadByte(ptr, length) != 0) length++;
            byte[] bytes = new byte[length];
            Marshal.Copy(ptr, bytes, 0, length);
            return Encoding.UTF8.GetString(bytes);
        }

        /// <summary>
        /// Runs on the caller's native thread. The level is read up to 32 bytes and the message up
        /// to 8192; for example, level info and message x give "[info] x" before sanitizing. Once
        /// 256 lines are queued, further lines are only counted.
        /// </summary>
        private static void OnKernelLog(IntPtr level, IntPtr message)
        {
            if (!_logActive || !_logEnabled) return;
            string line = NativeLogSanitizer.Clean("[" + ReadLogUtf8(level, 32) + "] " + ReadLogUtf8(message, 8192));
            lock (_logLock)
            {
                if (_logQueue.Count >= 256) { _logDropped++; return; }
                _logQueue.Enqueue(line);
            }
        }

        /// <summary>
        /// Checks the directory that contains the flag path; any exception leaves capture disabled.
        /// </summary>
        private static void RefreshLogEnabled()
        {
            try { _logEnabled = ArkTunRuntimeIO.CaptureEnabled(Path.GetDirectoryName(_logFlagPath)); }
            catch { _logEnabled = false; }
        }

        /// <summary>
        /// Exchange returns the previous value, so a tick that finds 1 leaves at once. The queue is
        /// drained even when capture is off, which discards those lines instead of letting them
        /// pile up. Timestamps use local time at write time, not arrival time. The file write
        /// happens outside the lock, so the callback is not blocked by file I/O.
        /// </summary>
        private static void WriteLogBatch(object state)
        {
            if (Interlocked.Exchange(ref _logWriting, 1) != 0) return;
            try
            {
                RefreshLogEnabled();
                StringBuilder batch = new StringBuilder();
                lock (_logLock)
                {
                    while (_logQueue.Count > 0)
                    {
                        batch.Append(DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss.fff"));
                        batch.Append(" ").Append(_logQueue.Dequeue()).Append('\n');
                    }
                    if (_logDropped > 0)
                    {
                        // The dropped-line warning comes after the queued lines of the same batch.
                        batch.Append("[WARN] kernel log queue full: dropped ").Append(_logDropped).Append('\n');
                        _logDropped = 0;
                    }
                }
                if (_logEnabled && batch.Length > 0)
                {
                    ArkTunRuntimeIO.WriteWithPolicy(Path.GetDirectoryName(_logStreamPath), _logStreamPath, batch.ToString(), true, Path.GetDirectoryName(_logFlagPath));
                }
            }
            catch (Exception ex) { Console.Error.WriteLine("kernel log write failed: " + NativeLogSanitizer.Clean(ex.Message)); }
            finally { Interlocked.Exchange(ref _logWriting, 0); }
        }
    }
}
