/*
 * Runs a long-lived host that drives a native core library through files in a work directory. The
 * Run loop polls host.command, passes each command to Execute under a CommandDeadline, and
 * publishes REPLY-tagged results to host.status. Two side channels read the same core flags under
 * installationStateGate: core-state queries arrive through a separate command file, and
 * installation-idle probes arrive over a per-process named pipe. Disabling conflicting adapters is
 * held as a time-limited lease with an on-disk journal, so the adapters can be rolled back after a
 * commit, a rollback, expiry or a host restart. Diagnostics are queued in memory and flushed by a
 * background writer only while capture is enabled.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Collections;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Pipes;
using System.Net;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using Microsoft.Win32.SafeHandles;
using ArkTunStartupImplementation;

namespace ArkTunHostImplementation {
    /// <summary>
    /// The lifecycle flags loaded, ready, clientCreated and coreStarted, together with the two
    /// uncertainty flags and the coexistence routes, are what CoreState, InstallationIdleReason and
    /// the conflict commands read. They are changed on paths that hold installationStateGate:
    /// ExecuteCore, StopCore and RollbackPendingConflictDisable.
    /// </summary>
    internal sealed class Host {
        private readonly string workDir;
        private readonly string codeDir;
        private readonly string stateDir;
        private readonly int protocol;
        private readonly Action ensureSystemStackFirewall;
        /// <summary>
        /// Shared serializer for the conflict journal, the status and metrics JSON, and
        /// configuration parsing. It accepts up to 16 MiB of JSON nested at most 100 levels deep.
        /// </summary>
        private readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = 16 * 1024 * 1024, RecursionLimit = 100 };
        /// <summary>
        /// Restarted on every received command. The poll sleep at the end of the Run loop is 25 ms
        /// within the first second after a command and 200 ms after that.
        /// </summary>
        private readonly Stopwatch activity = Stopwatch.StartNew();
        /// <summary>
        /// Rate-limits the owner-process liveness check in Run to at most once every 200 ms.
        /// </summary>
        private readonly Stopwatch ownerProbe = Stopwatch.StartNew();
        /// <summary>
        /// Serializes status publication and the startup metrics fields. The timeout path of a
        /// read-only CommandDeadline also takes it, so its timeout reply cannot interleave with a
        /// normal reply.
        /// </summary>
        private readonly object statusLock = new object();
        private readonly object diagnosticGate = new object();
        /// <summary>
        /// Guards core and lease state. The sideband and idle probes only TryEnter it, so they
        /// answer busy instead of waiting behind a long command.
        /// </summary>
        private readonly object installationStateGate = new object();
        /// <summary>
        /// Guards installationPipe so StopInstallationListener can cancel whichever pipe instance
        /// the listener thread is currently using.
        /// </summary>
        private readonly object installationPipeGate = new object();
        /// <summary>
        /// The live conflict-disable lease. It is non-null from a successful BEGIN_CONFLICT_TUN, or
        /// from a restored journal, until commit or rollback.
        /// </summary>
        private PendingConflictDisable pendingConflictDisable;
        /// <summary>
        /// Token and outcome of the most recently finished lease. A repeated COMMIT or ROLLBACK for
        /// that token gets the same answer instead of stateChanged.
        /// </summary>
        private Guid completedConflictToken = Guid.Empty;
        private string completedConflictOutcome;
        private ConflictRollbackReport completedConflictRollback;
        /// <summary>
        /// Two-minute lease. Run, START_WITH_CONFLICT and COMMIT_CONFLICT_TUN all roll back a lease
        /// older than this.
        /// </summary>
        private const int ConflictDisableLeaseMs = 120000;
        /// <summary>
        /// Protocol thresholds: from 41 the core-state sideband listener runs; from 47
        /// CORE_STATE_ADAPTER is accepted and StartCore captures the adapter identity even without
        /// a request id.
        /// </summary>
        private const int CoreStateSidebandProtocol = 41;
        private const int ProtectionAdapterIdentityProtocol = 47;
        private const string CoreStateCommandFile = "host.core-state.command";
        private const string CoreStateStatusFile = "host.core-state.status";
        /// <summary>
        /// Unmanaged strings handed to the native configuration. StopCoreLocked frees and clears
        /// them only in its clientCreated branch.
        /// </summary>
        private readonly List<IntPtr> configurationPointers = new List<IntPtr>();
        /// <summary>
        /// coreStateUncertain makes CoreState report unknown. Both uncertainty flags block
        /// conflict, repair-safe and start-with-conflict commands.
        /// </summary>
        private bool loaded, ready, clientCreated, coreStarted, coreStateUncertain;
        private bool installationCoreUncertain;
        /// <summary>
        /// These flags are read from the listener threads without taking a lock, so they are
        /// volatile.
        /// </summary>
        private volatile bool coreMutationPending, installationListenerStopping, primaryCommandInProgress, coreStateListenerStopping;
        private Thread installationListener, coreStateListener;
        private NamedPipeServerStream installationPipe;
        /// <summary>
        /// Captured once in the constructor and echoed in identity replies and idle proofs, so a
        /// reply can be tied to this host process and not to a later process that reuses the PID.
        /// </summary>
        private readonly long processStartedUtcTicks;
        /// <summary>
        /// Handles to the codeDir ancestors and libspeed.dll, held from verification until the
        /// library is loaded or verification fails.
        /// </summary>
        private List<SafeFileHandle> libraryPins;
        /// <summary>
        /// Set by Run only while Execute runs. WriteStatus, the timeout handler and
        /// FinishConflictDisable consult it.
        /// </summary>
        private volatile CommandDeadline activeCommand;
        /// <summary>
        /// Request id of the current primary command. When it is empty, replies are written without
        /// the REPLY| prefix and some metrics are skipped.
        /// </summary>
        private string request = "", loadError = "LOAD_FAILED", appliedBypass, lastCoreStateDiagnostic = "";
        private ArkTunStartupImplementation.CoexistenceRoutes coexistenceRoutes;
        /// <summary>
        /// Per-stage startup metrics. The field is non-null only from BeginStartup until the first
        /// WriteStatusFor for the same request, which consumes it.
        /// </summary>
        private Dictionary<string, object> startup;
        private TunAdapterIdentity activeTunAdapter;
        private Dictionary<string, object> cleanup;
        /// <summary>
        /// diagnosticQueue feeds the writer thread and is capped at 128 lines. diagnosticRecent
        /// always keeps the last 16 lines for status snapshots, even when the queue is full.
        /// </summary>
        private readonly Queue<string> diagnosticQueue = new Queue<string>();
        private readonly Queue<string> diagnosticRecent = new Queue<string>();
        private readonly object kernelStderrGate = new object();
        /// <summary>
        /// Accumulates one stderr line at a time. Dirty means it holds characters that no
        /// Diagnostic entry has reported yet.
        /// </summary>
        private readonly StringBuilder kernelStderrLine = new StringBuilder();
        private bool kernelStderrTruncated, kernelStderrDirty;
        private volatile bool diagnosticsEnabled;
        /// <summary>
        /// Cumulative count of lines lost to a full queue. The writer reports only the difference
        /// since its last report.
        /// </summary>
        private long diagnosticDropped;
        private Thread diagnosticWriter;
        private AnonymousPipeServerStream kernelStderrPipe;
        private Thread kernelStderrReader;
        private Stopwatch startupTimer, startupStageTimer;
        private string startupRequest, startupStage;
        /// <summary>
        /// Every command gets 90 s. An idle DLL warm-up shortens this to 10 s, and PROBE caps its
        /// own timeout at the same 10 s.
        /// </summary>
        internal const int CommandTimeoutMs = 90000;
        internal const int WarmupTimeoutMs = 10000;
        /// <summary>
        /// Total budget for reading one installation-idle request, and separately for writing its
        /// response.
        /// </summary>
        private const int InstallationIoTimeoutMs = 1000;
        [DllImport("kernel32.dll", SetLastError = true)] private static extern bool SetStdHandle(int kind, IntPtr handle);
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern SafePipeHandle CreateNamedPipe(string name, uint openMode, uint pipeMode, uint maxInstances, uint outputSize, uint inputSize, uint timeout, ref PipeSecurityAttributes attributes);
        [DllImport("kernel32.dll", SetLastError = true)] private static extern bool CancelIoEx(SafePipeHandle handle, IntPtr overlapped);
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern SafeFileHandle CreateFile(string path, uint access, uint share, IntPtr security, uint creation, uint flags, IntPtr template);
        [DllImport("kernel32.dll", SetLastError = true)] private static extern bool GetFileInformationByHandle(SafeFileHandle file, out FileInformation info);
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)] private static extern uint GetFinalPathNameByHandle(SafeFileHandle file, StringBuilder name, uint length, uint flags);
        /// <summary>
        /// Receives the handle information that ValidateReadHandle inspects, namely the attribute
        /// bits and the link count.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct FileInformation { public uint Attributes; public System.Runtime.InteropServices.ComTypes.FILETIME Created, Accessed, Written; public uint Volume, SizeHigh, SizeLow, Links, IndexHigh, IndexLow; }
        /// <summary>
        /// Passed by reference to CreateNamedPipe so the pipe is created with the descriptor built
        /// in CreateInstallationPipe, and the handle is not inherited.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct PipeSecurityAttributes { public int Length; public IntPtr Descriptor; [MarshalAs(UnmanagedType.Bool)] public bool Inherit; }

        /// <summary>
        /// A lease: the disabled adapters plus a token. Age starts at construction. StartAttempted
        /// tells rollback that it must stop the core before restoring adapters.
        /// </summary>
        private sealed class PendingConflictDisable {
            public readonly Guid Token;
            public readonly List<ArkTunNativeAdapters.DisabledAdapter> Adapters;
            public readonly Stopwatch Age = Stopwatch.StartNew();
            public bool StartAttempted;
            public PendingConflictDisable(Guid token, List<ArkTunNativeAdapters.DisabledAdapter> adapters) { Token = token; Adapters = adapters; }
        }
        /// <summary>
        /// Per-adapter rollback detail that RestoreDisabled fills in. Duration runs from
        /// construction until Complete.
        /// </summary>
        private sealed class ConflictRollbackReport {
            public readonly List<ArkTunNativeAdapters.RollbackAdapterState> Adapters = new List<ArkTunNativeAdapters.RollbackAdapterState>();
            public readonly Stopwatch Duration = Stopwatch.StartNew();
            public string Outcome;
            public long ObservedAtUnixMs;
            public ConflictRollbackReport(List<ArkTunNativeAdapters.DisabledAdapter> adapters) { foreach (var adapter in adapters) Adapters.Add(new ArkTunNativeAdapters.RollbackAdapterState(adapter)); }
            /// <summary>
            /// Converts to Unix milliseconds: 621355968000000000 is the tick count at the Unix
            /// epoch, and there are 10000 ticks per millisecond, so a time exactly one second after
            /// the epoch yields 1000.
            /// </summary>
            public void Complete(string outcome) { Duration.Stop(); Outcome = outcome; ObservedAtUnixMs = (DateTime.UtcNow.Ticks - 621355968000000000L) / 10000; }
        }
        /// <summary>
        /// The journal lives under codeDir\state, not workDir, so it survives cleanup of the
        /// runtime files.
        /// </summary>
        private string ConflictJournalPath { get { return Path.Combine(stateDir, "conflict-recovery.json"); } }
        /// <summary>
        /// True when routes are still held while coreStarted is false. This happens when StartJson
        /// succeeded but a later start step failed, or when a stop could not release the routes.
        /// CoreState then reports unknown.
        /// </summary>
        private bool CoexistenceCleanupPending { get { return coexistenceRoutes != null && !coreStarted; } }

        /// <summary>
        /// Marks a failure to publish host.status. Handlers rethrow it past their generic catch
        /// blocks instead of reporting the failure through the same channel that just failed.
        /// </summary>
        private sealed class StatusPublicationException : Exception { public StatusPublicationException(Exception cause) : base("TUN_STATUS_PUBLICATION_FAILED", cause) { } }
        /// <summary>
        /// Arms a one-shot timer per command. Settle and Expired both check and clear the active
        /// flag under gate, so exactly one of them takes effect.
        /// </summary>
        private sealed class CommandDeadline : IDisposable {
            private readonly Host host;
            private readonly string request, verb;
            private readonly Timer timer;
            private readonly object gate = new object();
            private readonly Stopwatch watch = Stopwatch.StartNew();
            private bool active = true, idleWarm;
            public readonly bool ReadOnly;
            public volatile bool TimedOut;
            public CommandDeadline(Host owner, string id, bool readOnly = false, string commandVerb = "") {
                host = owner; request = id; ReadOnly = readOnly; verb = commandVerb;
                timer = new Timer(Expired, null, Host.CommandTimeoutMs, Timeout.Infinite);
            }
            public void Trace(string stage, string outcome = "") { host.DiagnosticCommand(verb, request, stage, watch, outcome); }
            public bool Matches(string id) { return String.Equals(request, id, StringComparison.Ordinal); }
            /// <summary>
            /// Runs the commit only while the deadline is still live. After it returns, a late
            /// Expired call does nothing. If Expired already ran, the commit and its reply are
            /// skipped.
            /// </summary>
            public void Settle(Action publishAndCommit) {
                lock (gate) {
                    if (!active) return;
                    publishAndCommit();
                    active = false;
                }
            }
            /// <summary>
            /// Switches the deadline to the 10 s warm-up budget. Once it is set, expiry exits the
            /// process immediately. It throws if the deadline has already expired, which aborts the
            /// warm-up.
            /// </summary>
            public void ArmIdleWarm() {
                lock (gate) {
                    if (!active) throw new IOException("TUN_COMMAND_TIMEOUT");
                    idleWarm = true;
                    timer.Change(Host.WarmupTimeoutMs, Timeout.Infinite);
                }
            }
            /// <summary>
            /// The timer callback. An idle warm-up exits with code 2. A read-only command only gets
            /// a timeout reply and the host keeps running. A mutating command gets a timeout reply
            /// with metrics, loses its running marker and lock, and exits with code 2.
            /// </summary>
            private void Expired(object unused) {
                lock (gate) {
                    if (!active) return;
                    active = false; TimedOut = true; Trace("deadline", "timeout");
                    if (idleWarm) {
                        try { host.WriteStatusFor("ERROR|COMMAND_TIMEOUT", request, false); } catch { }
                        try { host.Delete("host.lock"); } catch { }
                        Environment.Exit(2);
                        return;
                    }
                }
                // The reply is written only if this deadline is still the active command, so a
                // command that finished just before the timer fired gets no late timeout reply.
                // WriteStatus then suppresses this command's own later reply because TimedOut is
                // set.
                if (ReadOnly) {
                    lock (host.statusLock) {
                        if (ReferenceEquals(host.activeCommand, this)) {
                            try { host.WriteStatusFor("ERROR|COMMAND_TIMEOUT", request, false); } catch { }
                        }
                    }
                    return;
                }
                // A mutating command that overruns leaves the core in an unknown state. Deleting
                // host.lock and exiting hands recovery to whatever restarts the host.
                try { host.WriteStatusFor("ERROR|COMMAND_TIMEOUT", request, true); } catch { }
                try { host.Delete("JaltaNix.running"); host.Delete("host.lock"); } catch { }
                Environment.Exit(2);
            }
            public void Dispose() { lock (gate) active = false; timer.Dispose(); }
        }
        private sealed class TunAdapterIdentity {
            public readonly Guid Id;
            public readonly int Index;
            public TunAdapterIdentity(Guid id, int index) { Id = id; Index = index; }
        }
        private sealed class TunAdapterCapture {
            private const string AddressWithPrefix = "172.19.0.1/30";
            private static readonly IPAddress Address = IPAddress.Parse("172.19.0.1");
            private static readonly IPAddress Mask = IPAddress.Parse("255.255.255.252");
            private readonly string alias;
            private readonly HashSet<Guid> excludedIds;
            public bool SharedAliasAlreadyActive { get; private set; }
            private TunAdapterCapture(string alias, HashSet<Guid> excludedIds) { this.alias = alias; this.excludedIds = excludedIds; }
            /// <summary>
            /// Matches address or inet4_address, given either as one string or as a list, against
            /// the owned prefix using an exact ordinal comparison.
            /// </summary>
            private static bool ConfiguresOwnedAddress(Dictionary<string, object> inbound) {
                object value;
                if (!inbound.TryGetValue("address", out value) && !inbound.TryGetValue("inet4_address", out value)) return false;
                if (value is string) return String.Equals((string)value, AddressWithPrefix, StringComparison.Ordinal);
                IEnumerable values = value as IEnumerable; if (values == null) return false;
                foreach (object item in values) if (String.Equals(item as string, AddressWithPrefix, StringComparison.Ordinal)) return true;
                return false;
            }
            /// <summary>
            /// Returns null unless the configuration has exactly one tun inbound that uses the
            /// owned address and a non-blank interface_name. A second tun inbound also yields null.
            /// The excluded set is the lease's disabled adapters plus every adapter already up
            /// under that alias.
            /// </summary>
            public static TunAdapterCapture Begin(Dictionary<string, object> config, PendingConflictDisable pending) {
                object inbounds; if (!config.TryGetValue("inbounds", out inbounds)) return null;
                IEnumerable values = inbounds as IEnumerable; if (values == null || values is string) return null;
                string name = null;
                foreach (object inbound in values) {
                    Dictionary<string, object> value = inbound as Dictionary<string, object>;
                    if (value == null || Text(value, "type") != "tun") continue;
                    if (name != null || !ConfiguresOwnedAddress(value)) return null;
                    object interfaceName; if (!value.TryGetValue("interface_name", out interfaceName)) return null;
                    name = interfaceName as string; if (String.IsNullOrWhiteSpace(name)) return null;
                }
                if (name == null) return null;
                HashSet<Guid> excluded = new HashSet<Guid>();
                if (pending != null) foreach (ArkTunNativeAdapters.DisabledAdapter disabled in pending.Adapters) excluded.Add(disabled.Id);
                TunAdapterCapture capture = new TunAdapterCapture(name, excluded);
                foreach (NetworkInterface network in NetworkInterface.GetAllNetworkInterfaces()) {
                    if (!capture.IsActiveAlias(network)) continue;
                    // Only the alias speed-tun is flagged as already active. StartCore refuses to
                    // start with TUN_SHARED_ALIAS_ACTIVE in that case.
                    if (String.Equals(name, "speed-tun", StringComparison.OrdinalIgnoreCase)) capture.SharedAliasAlreadyActive = true;
                    Guid id; if (Guid.TryParse(network.Id, out id)) excluded.Add(id);
                }
                return capture;
            }
            private bool IsActiveAlias(NetworkInterface adapter) { return adapter.OperationalStatus == OperationalStatus.Up && String.Equals(adapter.Name, alias, StringComparison.OrdinalIgnoreCase); }
            /// <summary>
            /// Polls up to 6 times, 50 ms apart, so it waits about 250 ms in all. Any ambiguous
            /// match returns null at once without retrying.
            /// </summary>
            public TunAdapterIdentity Confirm(int? installedIndex) {
                for (int attempt = 0; attempt < 6; attempt++) {
                    if (attempt != 0) Thread.Sleep(50);
                    TunAdapterIdentity found = null;
                    foreach (NetworkInterface network in NetworkInterface.GetAllNetworkInterfaces()) {
                        Guid id;
                        if (!IsActiveAlias(network) || !Guid.TryParse(network.Id, out id) || id == Guid.Empty) continue;
                        IPInterfaceProperties properties = network.GetIPProperties();
                        bool owned = false;
                        foreach (UnicastIPAddressInformation unicast in properties.UnicastAddresses) {
                            if (Address.Equals(unicast.Address) && Mask.Equals(unicast.IPv4Mask)) { owned = true; break; }
                        }
                        if (!owned) continue;
                        IPv4InterfaceProperties ipv4 = properties.GetIPv4Properties();
                        // Fails when the match was excluded before start, when a second adapter
                        // matches, when the index is unusable, or when the index differs from the
                        // one the coexistence routes were installed on.
                        if (excludedIds.Contains(id) || found != null || ipv4 == null || ipv4.Index <= 0 || (installedIndex.HasValue && ipv4.Index != installedIndex.Value)) return null;
                        found = new TunAdapterIdentity(id, ipv4.Index);
                    }
                    if (found != null) return found;
                }
                return null;
            }
        }
        /// <summary>
        /// Trailing backslashes are trimmed so workDir compares equal to Path.GetDirectoryName
        /// results in RuntimeRead and to the directories pinned by PinInstallationRuntime.
        /// </summary>
        public Host(string work, string code, int version, Action ensureSystemStackFirewall) {
            workDir = Path.GetFullPath(work).TrimEnd('\\');
            codeDir = Path.GetFullPath(code).TrimEnd('\\');
            stateDir = Path.Combine(codeDir, "state");
            protocol = version;
            this.ensureSystemStackFirewall = ensureSystemStackFirewall;
            using (Process current = Process.GetCurrentProcess()) { processStartedUtcTicks = current.StartTime.ToUniversalTime().Ticks; }
        }
        private string PathFor(string name) { return Path.Combine(workDir, name); }
        private static bool SharingConflict(int error) { return error == 5 || error == 32 || error == 33; }
        /// <summary>
        /// Returns false when the file is missing or held by its writer, and the caller retries on
        /// the next poll. Other errors propagate to Run.
        /// </summary>
        private bool TryReadCommand(string file, int limit, out string value) {
            value = "";
            try { value = Read(file, limit); return true; }
            catch (FileNotFoundException) { return false; }
            catch (System.ComponentModel.Win32Exception ex) { if (!SharingConflict(ex.NativeErrorCode)) throw; return false; }
        }
        /// <summary>
        /// A present file is also passed to ArkTunNativeSecurity.AssertNoReparse before true is
        /// returned, so a failing check throws instead of answering.
        /// </summary>
        private bool Exists(string name) { string path = PathFor(name); if (!File.Exists(path)) return false; ArkTunNativeSecurity.AssertNoReparse(path); return true; }
        private string Read(string name, int limit) { return RuntimeRead(PathFor(name), limit); }
        /// <summary>
        /// Reads at most 128 bytes and trims them. A missing file or directory yields an empty
        /// string.
        /// </summary>
        private string ReadOptional(string name) { try { return Read(name, 128).Trim(); } catch (FileNotFoundException) { return ""; } catch (DirectoryNotFoundException) { return ""; } }
        private bool Logging { get { return ArkTunRuntimeIO.CaptureEnabled(workDir); } }
        private void Write(string name, string value) { ArkTunRuntimeIO.Write(workDir, PathFor(name), value, false); }
        private void Delete(string name) { ArkTunRuntimeIO.Delete(workDir, PathFor(name)); }
        // Bounded publication: diagnostics shed overload rather than perturb RalneBex.
        private void Diagnostic(string message) {
            // Every Diagnostic call returns immediately while capture is disabled.
            if (!diagnosticsEnabled) return;
            string clean = message ?? "";
            // Messages are cut at 8192 characters. For example, a 10000-character message keeps
            // its first 8192 characters and gets ...[truncated] appended.
            if (clean.Length > 8192) clean = clean.Substring(0, 8192) + "...[truncated]";
            string line = DateTime.UtcNow.ToString("o") + " " + clean;
            lock (diagnosticGate) {
                while (diagnosticRecent.Count >= 16) diagnosticRecent.Dequeue();
                diagnosticRecent.Enqueue(line);
                // When the queue is full the line is counted as dropped, yet it still sits in
                // diagnosticRecent for the next status snapshot.
                if (diagnosticQueue.Count >= 128) { diagnosticDropped++; return; }
                diagnosticQueue.Enqueue(line);
            }
        }
        /// <summary>
        /// Logs the lifecycle flags and marker files, but only when they differ from the last
        /// logged state, so repeated polls do not flood the queue. Any failure while probing
        /// markers is swallowed.
        /// </summary>
        private void DiagnosticCoreState(string stage, string command) {
            if (!diagnosticsEnabled) return;
            try {
                string state = "stage=" + stage + " command=" + command + " ready=" + ready
                    + " loaded=" + loaded + " clientCreated=" + clientCreated + " coreStarted=" + coreStarted
                    + " runningMarker=" + Exists("JaltaNix.running") + " protectMarker=" + Exists("host.protect");
                if (String.Equals(state, lastCoreStateDiagnostic, StringComparison.Ordinal)) return;
                lastCoreStateDiagnostic = state;
                Diagnostic("native-core-state " + state + " hostPid=" + Process.GetCurrentProcess().Id + " processStartedUtcTicks=" + processStartedUtcTicks + " protocol=" + protocol + " requestId=" + request);
            } catch { }
        }
        private void DiagnosticCommand(string verb, string id, string stage, Stopwatch watch, string outcome) {
            // Commands without a verb are not traced. Run gives a verb only to BYPASS and
            // CORE_STATE.
            if (!diagnosticsEnabled || verb.Length == 0) { return; }
            Diagnostic("native-host-command verb=" + verb + " requestId=" + id + " stage=" + stage
                + " elapsedMs=" + watch.ElapsedMilliseconds + (outcome.Length == 0 ? "" : " outcome=" + outcome));
        }
        /// <summary>
        /// Before the writer starts, the rollback report from a journal restore is queued so it
        /// reaches the log. Every 200 ms the writer re-checks the setting, loads the existing log
        /// once, appends sanitized entries and drop notices, keeps the tail and rewrites the whole
        /// file.
        /// </summary>
        private void StartDiagnosticWriter() {
            RefreshDiagnosticSetting();
            RecordConflictRollback(completedConflictRollback, false);
            diagnosticWriter = new Thread(delegate() {
                StringBuilder file = new StringBuilder(); bool loadedFile = false; bool changed = false; long reportedDropped = 0;
                while (true) {
                    Thread.Sleep(200); RefreshDiagnosticSetting();
                    if (!diagnosticsEnabled) {
                        lock (diagnosticGate) { diagnosticQueue.Clear(); diagnosticRecent.Clear(); }
                        // Disabling capture discards the in-memory copy, so re-enabling it reloads
                        // whatever host.launch.log then contains.
                        file.Length = 0; loadedFile = false; changed = false; continue;
                    }
                    if (!loadedFile) {
                        loadedFile = true;
                        try { file.Append(Read("host.launch.log", 262144)); } catch { }
                    }
                    List<string> dequeued = new List<string>();
                    long dropped = 0;
                    lock (diagnosticGate) {
                        while (diagnosticQueue.Count > 0) dequeued.Add(diagnosticQueue.Dequeue());
                        dropped = diagnosticDropped;
                    }
                    foreach (string entry in dequeued) { file.AppendLine(NativeLogSanitizer.Clean(entry)); changed = true; }
                    // Reports only new drops. For example, a cumulative count of 5 after a
                    // previous report of 2 writes dropped 3.
                    if (dropped != reportedDropped) { file.AppendLine(DateTime.UtcNow.ToString("o") + " diagnostic queue full: dropped " + (dropped - reportedDropped)); reportedDropped = dropped; changed = true; }
                    // Keeps the last 65536 characters and then discards up to the first newline,
                    // so the file never starts with a partial line.
                    if (file.Length > 65536) {
                        string text = file.ToString(file.Length - 65536, 65536);
                        int first = text.IndexOf('\n');
                        file.Length = 0; if (first >= 0) file.Append(text.Substring(first + 1));
                        changed = true;
                    }
                    if (changed) {
                        // On a write failure changed stays true, so the same content is retried on
                        // the next tick.
                        try { WriteDiagnosticBatch(file.ToString()); changed = false; }
                        catch { }
                    }
                }
            });
            diagnosticWriter.IsBackground = true; diagnosticWriter.Start();
        }
        private void WriteDiagnosticBatch(string value) {
            // Rechecks Logging at write time, so a file is not recreated after capture is turned
            // off.
            if (Logging) ArkTunRuntimeIO.Write(workDir, PathFor("host.launch.log"), value, false);
        }
        /// <summary>
        /// Clears buffered stderr and queued lines whenever capture is off, so nothing collected
        /// earlier survives a disable and re-enable cycle.
        /// </summary>
        private void RefreshDiagnosticSetting() {
            diagnosticsEnabled = Logging;
            if (!diagnosticsEnabled) {
                lock (kernelStderrGate) { kernelStderrLine.Length = 0; kernelStderrDirty = false; kernelStderrTruncated = false; }
                lock (diagnosticGate) { diagnosticQueue.Clear(); diagnosticRecent.Clear(); }
            }
        }
        /// <summary>
        /// Emits an unfinished stderr line tagged partial or truncated. Clearing dirty stops the
        /// same fragment from being reported twice, but the buffer keeps it so the full line is
        /// still logged when its newline arrives.
        /// </summary>
        private void SnapshotPendingKernelStderr() {
            lock (kernelStderrGate) {
                if (!kernelStderrDirty || kernelStderrLine.Length == 0) return;
                Diagnostic("kernel-stderr: " + kernelStderrLine + (kernelStderrTruncated ? "...[truncated]" : "...[partial]"));
                kernelStderrDirty = false;
            }
        }
        /// <summary>
        /// Supplies the diagnostics block of host.startup.json: up to 16 sanitized recent lines
        /// plus the cumulative drop count.
        /// </summary>
        private Dictionary<string, object> DiagnosticSnapshot() {
            RefreshDiagnosticSetting();
            if (!diagnosticsEnabled) return new Dictionary<string, object> { { "lines", new List<string>() }, { "dropped", 0 } };
            SnapshotPendingKernelStderr();
            List<string> lines = new List<string>();
            long dropped;
            lock (diagnosticGate) { foreach (string line in diagnosticRecent) lines.Add(NativeLogSanitizer.Clean(line)); dropped = diagnosticDropped; }
            return new Dictionary<string, object> { { "lines", lines }, { "dropped", dropped } };
        }
        /// <summary>
        /// Redirects a standard handle of this process to the write end of an anonymous pipe, so
        /// native output written there is read by a background thread. That thread splits the
        /// output into lines of up to 8192 characters, and a failure to set it up is only logged.
        /// </summary>
        private void CaptureKernelStderr() {
            try {
                kernelStderrPipe = new AnonymousPipeServerStream(PipeDirection.In, HandleInheritability.None);
                if (!SetStdHandle(-12, kernelStderrPipe.ClientSafePipeHandle.DangerousGetHandle()))
                    throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
                kernelStderrReader = new Thread(delegate() {
                    try {
                        using (StreamReader reader = new StreamReader(kernelStderrPipe, new UTF8Encoding(false, false), true, 4096)) {
                            char[] chunk = new char[4096]; int count;
                            while ((count = reader.Read(chunk, 0, chunk.Length)) > 0) {
                                lock (kernelStderrGate) {
                                    // Chunks arriving while capture is off are discarded together
                                    // with any partial line.
                                    if (!diagnosticsEnabled) { kernelStderrLine.Length = 0; kernelStderrDirty = false; kernelStderrTruncated = false; continue; }
                                    for (int index = 0; index < count; index++) {
                                        char ch = chunk[index];
                                        if (ch == '\n') {
                                            Diagnostic("kernel-stderr: " + kernelStderrLine.ToString().TrimEnd('\r') + (kernelStderrTruncated ? "...[truncated]" : ""));
                                            kernelStderrLine.Length = 0; kernelStderrTruncated = false; kernelStderrDirty = false;
                                        } else if (kernelStderrLine.Length < 8192) {
                                            kernelStderrLine.Append(ch); kernelStderrDirty = true;
                                        } else if (!kernelStderrTruncated) { kernelStderrTruncated = true; kernelStderrDirty = true; }
                                    }
                                }
                            }
                            // When the pipe closes, whatever partial line remains is flushed once.
                            SnapshotPendingKernelStderr();
                        }
                    } catch (Exception ex) { Diagnostic("kernel-stderr-capture-failed:" + ex.Message); }
                });
                kernelStderrReader.IsBackground = true; kernelStderrReader.Start();
            } catch (Exception ex) { Diagnostic("kernel-stderr-capture-failed:" + ex.Message); }
        }
        /// <summary>
        /// Startup order: directory checks, restoring and rolling back any journaled lease, the
        /// lock and protocol files, READY, diagnostics, the listeners, then stderr capture. The
        /// loop runs until host.lock disappears, EXIT arrives, or the owner process dies.
        /// </summary>
        public int Run() {
            try {
                ArkTunNativeSecurity.AssertNoReparse(workDir); ArkTunNativeSecurity.AssertNoReparse(codeDir); ArkTunNativeSecurity.AssertNoReparse(stateDir);
                RestoreConflictJournal();
                Write("host.lock", Process.GetCurrentProcess().Id.ToString());
                Write("host.protocol", protocol.ToString());
                // A failed READY publication is logged and does not stop the host.
                try { WriteStatus("READY"); } catch (StatusPublicationException ex) { Diagnostic("status-publication-failed:" + ex.InnerException.Message); }
                StartDiagnosticWriter();
                StartInstallationListener();
                if (protocol >= CoreStateSidebandProtocol) { coreStateListener = new Thread(CoreStateListenLoop) { IsBackground = true }; coreStateListener.Start(); }
                CaptureKernelStderr();
                Diagnostic("native-host-started"); DiagnosticCoreState("host-started", "NONE");
                while (Exists("host.lock")) {
                    // An expired lease is rolled back here even while no command is arriving.
                    if (pendingConflictDisable != null && pendingConflictDisable.Age.ElapsedMilliseconds >= ConflictDisableLeaseMs) { RollbackPendingConflictDisable(); }
                    string command;
                    if (Exists("host.command") && TryReadCommand("host.command", 1048576, out command)) {
                        primaryCommandInProgress = true;
                        try {
                        command = command.Trim().TrimStart('\uFEFF');
                        // The command file is deleted before execution, so each written command
                        // runs at most once even if it fails or times out.
                        Delete("host.command");
                        activity.Restart(); request = "";
                        // REQUEST|id|body is split into at most 3 parts so the body may itself
                        // contain '|'. A malformed id drops the command without a reply, and
                        // continue skips the owner probe and sleep for this pass.
                        if (command.StartsWith("REQUEST|", StringComparison.Ordinal)) { string[] values = command.Split(new[] { '|' }, 3); if (values.Length != 3 || !IsRequestId(values[1])) continue; request = values[1]; command = values[2]; }
                        // EXIT rolls back any lease, stops the core and removes the lock under its
                        // own deadline before leaving the loop.
                        if (command == "EXIT") { using (new CommandDeadline(this, request)) { RollbackPendingConflictDisable(); ResetAfterFailure(false); Delete("host.lock"); } break; }
                        bool bypass = command.StartsWith("BYPASS|", StringComparison.Ordinal);
                        // Commands that do not mutate the core, and BYPASS, get a read-only
                        // deadline that replies with a timeout instead of exiting the process. A
                        // status publication failure is logged and the loop continues.
                        using (CommandDeadline deadline = new CommandDeadline(this, request, !MutatesCore(command) || bypass, bypass ? "BYPASS" : command == "CORE_STATE" ? "CORE_STATE" : "")) { activeCommand = deadline; try { try { Execute(command); } catch (StatusPublicationException ex) { Diagnostic("status-publication-failed:" + ex.InnerException.Message); } } finally { activeCommand = null; } }
                        } finally { primaryCommandInProgress = false; }
                    }
                    if (ownerProbe.ElapsedMilliseconds >= 200) {
                        ownerProbe.Restart(); int pid;
                        // When the process named in host.owner.pid is gone, the host shuts down
                        // unless host.protect exists. With protect present, only the pid file is
                        // removed and the host keeps running.
                        if (int.TryParse(ReadOptional("host.owner.pid"), out pid) && pid > 0 && !IsAlive(pid)) { Diagnostic("owner-exited:" + pid); if (!Exists("host.protect")) { using (new CommandDeadline(this, "")) { RollbackPendingConflictDisable(); ResetAfterFailure(false); Delete("host.owner.pid"); Delete("host.lock"); break; } } Delete("host.owner.pid"); }
                    }
                    // Keep command/protect polling low while bounding startup/stop MTTR.
                    System.Threading.Thread.Sleep(activity.ElapsedMilliseconds < 1000 ? 25 : 200);
                }
                return 0;
            } catch (Exception ex) { Diagnostic("native-host-failed:" + ex.Message); try { WriteStatus("ERROR|" + ex.Message); } catch { } return 1; }
            finally { coreStateListenerStopping = true; if (coreStateListener != null) coreStateListener.Join(250); StopInstallationListener(); RollbackPendingConflictDisable(); using (new CommandDeadline(this, "")) { ResetAfterFailure(false); } ReleaseLibraryPins(); try { Delete("host.lock"); } catch { } }
        }
        /// <summary>
        /// Accepts 1 to 64 characters, each a digit or a hyphen, such as 1712-3.
        /// </summary>
        private static bool IsRequestId(string value) { return Regex.IsMatch(value, @"^[0-9-]{1,64}$"); }
        /// <summary>
        /// Polls every 50 ms for REQUEST|id|CORE_STATE, or CORE_STATE_ADAPTER from protocol 47.
        /// Other content is deleted without a reply. Errors are traced only once a valid id has
        /// been parsed.
        /// </summary>
        private void CoreStateListenLoop() {
            while (!coreStateListenerStopping) {
                string id = ""; string verb = ""; Stopwatch watch = null;
                try {
                    string value;
                    if (Exists(CoreStateCommandFile) && TryReadCommand(CoreStateCommandFile, 128, out value)) {
                        Delete(CoreStateCommandFile);
                        string[] parts = value.Trim().TrimStart('\uFEFF').Split(new[] { '|' }, 3);
                        if (parts.Length == 3 && parts[0] == "REQUEST" && IsRequestId(parts[1]) && (parts[2] == "CORE_STATE" || (protocol >= ProtectionAdapterIdentityProtocol && parts[2] == "CORE_STATE_ADAPTER"))) {
                            watch = Stopwatch.StartNew(); id = parts[1]; verb = parts[2];
                            DiagnosticCommand(verb, id, "received-sideband", watch, "");
                            string outcome = ReplyCoreStateSideband(id, verb);
                            DiagnosticCommand(verb, id, "reply-published", watch, outcome);
                        }
                    }
                } catch (Exception ex) { if (id.Length > 0) DiagnosticCommand(verb, id, "reply-failed", watch, ex.GetType().Name); }
                System.Threading.Thread.Sleep(50);
            }
        }
        /// <summary>
        /// Answers busy unless the gate is free and no primary command, core mutation, lease or
        /// queued host.command exists. An adapter reply looks like
        /// OK|CORE_STATE_ADAPTER|pid|ticks|protocol|running|guid|index, and it requires a running
        /// core with a confirmed adapter.
        /// </summary>
        private string ReplyCoreStateSideband(string id, string verb) {
            string status = "ERROR|CORE_STATE_BUSY"; string outcome = "busy";
            if (Monitor.TryEnter(installationStateGate)) {
                try {
                    if (!coreStateListenerStopping && !primaryCommandInProgress && !coreMutationPending && pendingConflictDisable == null && Exists("host.lock") && !Exists("host.command")) {
                        string state = CoreState(); outcome = state;
                        if (verb == "CORE_STATE") { status = CoreStateIdentity(verb) + state; }
                        else if (state == "empty") { status = "ERROR|NOT_STARTED"; }
                        else if (state != "running" || activeTunAdapter == null) { status = "ERROR|ADAPTER_UNCONFIRMED"; outcome = "unconfirmed"; }
                        else status = CoreStateIdentity(verb) + state + "|" + activeTunAdapter.Id.ToString("D") + "|" + activeTunAdapter.Index.ToString(CultureInfo.InvariantCulture);
                    }
                } finally { Monitor.Exit(installationStateGate); }
            }
            WriteReply(CoreStateStatusFile, id, status);
            return outcome;
        }
        /// <summary>
        /// running needs all three of coreStarted, ready and clientCreated; empty needs none of
        /// them. Any mix, uncertainty or leftover routes gives unknown.
        /// </summary>
        private string CoreState() {
            if (coreStateUncertain || CoexistenceCleanupPending) return "unknown";
            if (coreStarted && ready && clientCreated) return "running";
            return coreStarted || ready || clientCreated ? "unknown" : "empty";
        }
        private string CoreStateIdentity(string verb) {
            return "OK|" + verb + "|" + Process.GetCurrentProcess().Id + "|" + processStartedUtcTicks + "|" + protocol + "|";
        }
        private string CoreStateStatus() {
            return CoreStateIdentity("CORE_STATE") + CoreState();
        }
        /// <summary>
        /// A process that exists but cannot be inspected counts as alive. ArgumentException means
        /// no such process.
        /// </summary>
        private static bool IsAlive(int pid) { try { using (Process p = Process.GetProcessById(pid)) return !p.HasExited; } catch (ArgumentException) { return false; } catch (System.ComponentModel.Win32Exception) { return true; } }
        /// <summary>
        /// Anything not listed here, such as CORE_STATE, PROBE, TRAFFIC or the conflict commit,
        /// runs under a read-only deadline.
        /// </summary>
        private static bool MutatesCore(string command) { return command == "STOP" || command.StartsWith("STOP|", StringComparison.Ordinal) || command == "PROTECT" || command == "EXIT" || IsStart(command) || command.StartsWith("NODE|", StringComparison.Ordinal) || command.StartsWith("MODE|", StringComparison.Ordinal) || command.StartsWith("BYPASS|", StringComparison.Ordinal) || command.StartsWith("REPAIR_TUN|", StringComparison.Ordinal); }
        private static bool IsStart(string command) { return command.StartsWith("START|", StringComparison.Ordinal) || command.StartsWith("START_WITH_CONFLICT|", StringComparison.Ordinal); }
        /// <summary>
        /// STOP and EXIT are not listed, so they run even while the deployment lock is held
        /// elsewhere.
        /// </summary>
        private static bool RequiresDeploymentLock(string command) { return command == "PROTECT" || IsStart(command) || command.StartsWith("NODE|", StringComparison.Ordinal) || command.StartsWith("MODE|", StringComparison.Ordinal) || command.StartsWith("BYPASS|", StringComparison.Ordinal) || command.StartsWith("REPAIR_TUN|", StringComparison.Ordinal) || command.StartsWith("DISABLE_CONFLICT_TUN|", StringComparison.Ordinal) || command.StartsWith("BEGIN_CONFLICT_TUN|", StringComparison.Ordinal) || command.StartsWith("ROLLBACK_CONFLICT_TUN|", StringComparison.Ordinal); }
        /// <summary>
        /// Writes the token and adapters to a uniquely named temporary file, flushes it to disk,
        /// then replaces the journal or moves the file into place. The temporary file is deleted in
        /// finally if it is still there.
        /// </summary>
        private void SaveConflictJournal(Guid token, List<ArkTunNativeAdapters.DisabledAdapter> adapters) {
            ArkTunNativeSecurity.AssertNoReparse(stateDir);
            string final = ConflictJournalPath;
            string temporary = Path.Combine(stateDir, "conflict-recovery." + Guid.NewGuid().ToString("N") + ".tmp");
            List<object> items = new List<object>(); foreach (ArkTunNativeAdapters.DisabledAdapter item in adapters) items.Add(item.ToJournal());
            byte[] bytes = new UTF8Encoding(false, true).GetBytes(json.Serialize(new Dictionary<string, object> { { "token", token.ToString("N") }, { "adapters", items } }));
            try {
                using (FileStream output = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { output.Write(bytes, 0, bytes.Length); output.Flush(true); }
                if (File.Exists(final)) { ArkTunNativeSecurity.AssertNoReparse(final); File.Replace(temporary, final, null); }
                else File.Move(temporary, final);
            } finally { if (File.Exists(temporary)) File.Delete(temporary); }
        }
        private void ClearConflictJournal() {
            string file = ConflictJournalPath; if (!File.Exists(file)) return; ArkTunNativeSecurity.AssertNoReparse(file); File.Delete(file);
        }
        /// <summary>
        /// Accepts a journal of at most 256 KiB with a non-empty N-format token and 1 to 16
        /// adapters. Anything else throws, which makes Run fail. A valid lease is rolled back at
        /// once, because the host that created it is gone.
        /// </summary>
        private void RestoreConflictJournal() {
            string file = ConflictJournalPath; if (!File.Exists(file)) return; ArkTunNativeSecurity.AssertNoReparse(file);
            Dictionary<string, object> value;
            using (FileStream stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read)) { if (stream.Length > 262144) throw new IOException("CONFLICT_JOURNAL_INVALID"); using (StreamReader reader = new StreamReader(stream, new UTF8Encoding(false, true))) value = Object(json.DeserializeObject(reader.ReadToEnd())); }
            object[] values = value["adapters"] as object[]; Guid token;
            if (!Guid.TryParseExact(Text(value, "token"), "N", out token) || token == Guid.Empty || values == null || values.Length == 0 || values.Length > 16) throw new IOException("CONFLICT_JOURNAL_INVALID");
            List<ArkTunNativeAdapters.DisabledAdapter> adapters = new List<ArkTunNativeAdapters.DisabledAdapter>(); foreach (object item in values) adapters.Add(ArkTunNativeAdapters.DisabledAdapter.FromJournal(Object(item)));
            pendingConflictDisable = new PendingConflictDisable(token, adapters); RollbackPendingConflictDisable();
        }
        /// <summary>
        /// With publish set, writes host.rollback.json tagged with the request id, but only when
        /// there is a request and Logging is on. Otherwise the report goes to diagnostics when
        /// capture is enabled. Slots are numbered from 1 in adapter order.
        /// </summary>
        private void RecordConflictRollback(ConflictRollbackReport report, bool publish) {
            if (report == null || (publish ? request.Length == 0 : !diagnosticsEnabled)) return;
            try {
                if (publish && !Logging) return;
                List<object> adapters = new List<object>();
                foreach (ArkTunNativeAdapters.RollbackAdapterState adapter in report.Adapters) adapters.Add(new Dictionary<string, object> {
                    { "slot", adapters.Count + 1 }, { "result", adapter.Result }, { "interfaceIndex", adapter.InterfaceIndex },
                    { "adminStatus", adapter.AdminStatus }, { "operStatus", adapter.OperStatus }, { "mediaConnectState", adapter.MediaConnectState }, { "mediaDisconnected", adapter.MediaDisconnected },
                    { "expectedRouteCount", adapter.Target.ExpectedRouteCount }, { "matchedRouteCount", adapter.MatchedRouteCount }
                });
                Dictionary<string, object> result = new Dictionary<string, object> { { "schemaVersion", 1 }, { "hostPid", Process.GetCurrentProcess().Id },
                    { "result", report.Outcome }, { "observedAtUnixMs", report.ObservedAtUnixMs }, { "durationMs", report.Duration.ElapsedMilliseconds }, { "adapters", adapters } };
                if (publish) { result.Add("requestId", request); Write("host.rollback.json", json.Serialize(result)); }
                else Diagnostic("conflict-tun:automatic-rollback-state " + json.Serialize(result));
            } catch { }
        }
        /// <summary>
        /// Returns the status text for the caller to publish. If a start was attempted and the core
        /// may be live, it stops the core first. When the stop cannot be confirmed, the lease and
        /// journal are kept and rollbackFailed is returned.
        /// </summary>
        private string RollbackPendingConflictDisable(bool publish = false) { lock (installationStateGate) {
            if (pendingConflictDisable == null) return "ERROR|CONFLICT_TUN|stateChanged||";
            PendingConflictDisable pending = pendingConflictDisable;
            ConflictRollbackReport report = Logging ? new ConflictRollbackReport(pending.Adapters) : null;
            if (pending.StartAttempted && (clientCreated || coreStarted || installationCoreUncertain || coreStateUncertain || CoexistenceCleanupPending)) {
                try {
                    StopCoreLocked(false);
                    if (clientCreated || coreStarted || installationCoreUncertain || coreStateUncertain || CoexistenceCleanupPending) throw new IOException("CONFLICT_CORE_STOP_UNCONFIRMED");
                } catch (Exception ex) { Diagnostic("conflict-tun:core-stop-unconfirmed:" + ex.GetType().Name); if (report != null) report.Complete("core-stop-unconfirmed"); RecordConflictRollback(report, publish); return "ERROR|CONFLICT_TUN|rollbackFailed||"; }
            }
            // The lease is cleared before the adapters are restored. A failed restore is recorded
            // as a rollbackFailed outcome, not as a pending lease.
            pendingConflictDisable = null; completedConflictToken = pending.Token;
            completedConflictOutcome = ArkTunNativeAdapters.RestoreDisabled(pending.Adapters, Diagnostic, report == null ? null : report.Adapters) ? "rolledBack" : "rollbackFailed";
            if (report != null) report.Complete(completedConflictOutcome); completedConflictRollback = report;
            // The rollback report is recorded even if deleting the journal throws.
            try { ClearConflictJournal(); } finally { RecordConflictRollback(report, publish); }
            Diagnostic("conflict-tun:" + completedConflictOutcome); return completedConflictOutcome == "rolledBack" ? "OK" : "ERROR|CONFLICT_TUN|rollbackFailed||";
        } }
        /// <summary>
        /// Resolves a COMMIT or ROLLBACK for the token after the first '|'. The checks run in
        /// order: replay of the finished token, a mismatch, an explicit rollback, an expired lease,
        /// an attempted start whose core is not cleanly running, and finally the commit.
        /// </summary>
        private void FinishConflictDisable(string command, bool commit) {
            Guid token;
            if (!Guid.TryParseExact(command.Substring(command.IndexOf('|') + 1), "N", out token) || token == Guid.Empty) {
                WriteStatus("ERROR|CONFLICT_TUN|invalidTarget||"); return;
            }
            string requestedOutcome = commit ? "committed" : "rolledBack";
            if (token == completedConflictToken) {
                if (!commit) RecordConflictRollback(completedConflictRollback, true);
                // For example, a rollback request for a token whose completed outcome is committed
                // gets stateChanged, and a token recorded as rollbackFailed gets rollbackFailed.
                WriteStatus(completedConflictOutcome == requestedOutcome ? "OK" : completedConflictOutcome == "rollbackFailed" ? "ERROR|CONFLICT_TUN|rollbackFailed||" : "ERROR|CONFLICT_TUN|stateChanged||");
                return;
            }
            if (pendingConflictDisable == null || token != pendingConflictDisable.Token) { WriteStatus("ERROR|CONFLICT_TUN|stateChanged||"); return; }
            if (!commit) { WriteStatus(RollbackPendingConflictDisable(true)); return; }
            if (pendingConflictDisable.Age.ElapsedMilliseconds >= ConflictDisableLeaseMs) {
                string rollbackStatus = RollbackPendingConflictDisable();
                WriteStatus(rollbackStatus == "OK" ? "ERROR|CONFLICT_TUN|timeout||" : rollbackStatus); return;
            }
            // If the start under this lease did not leave a clean running core, the commit is
            // refused and the lease is left for rollback or expiry.
            if (pendingConflictDisable.StartAttempted && (!coreStarted || installationCoreUncertain || coreStateUncertain)) {
                WriteStatus("ERROR|CONFLICT_TUN|stateChanged||"); return;
            }
            // Committing under Settle means that, if the deadline already expired, the lease and
            // journal stay in place and RestoreConflictJournal rolls them back on the next host
            // run.
            activeCommand.Settle(delegate() {
                ClearConflictJournal(); pendingConflictDisable = null; completedConflictToken = token; completedConflictOutcome = requestedOutcome; completedConflictRollback = null;
                Diagnostic("conflict-tun:committed"); WriteStatus("OK");
            });
        }
        /// <summary>
        /// Builds a pipe named with this PID that allows one instance, must be the first instance
        /// of that name, rejects remote clients and uses overlapped I/O. Its access list is
        /// protected from inheritance and grants full control to two fixed SIDs.
        /// </summary>
        private NamedPipeServerStream CreateInstallationPipe() {
            PipeSecurity security = new PipeSecurity(); security.SetAccessRuleProtection(true, false);
            foreach (string sid in new[] { "S-1-5-32-544", "S-1-5-18" }) security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(sid), PipeAccessRights.FullControl, AccessControlType.Allow));
            // The descriptor is copied into unmanaged memory for the call and freed in finally
            // once CreateNamedPipe returns.
            byte[] descriptorBytes = security.GetSecurityDescriptorBinaryForm(); IntPtr descriptor = Marshal.AllocHGlobal(descriptorBytes.Length);
            try {
                Marshal.Copy(descriptorBytes, 0, descriptor, descriptorBytes.Length);
                PipeSecurityAttributes attributes = new PipeSecurityAttributes { Length = Marshal.SizeOf(typeof(PipeSecurityAttributes)), Descriptor = descriptor, Inherit = false };
                const uint PipeAccessDuplex = 0x00000003, FirstPipeInstance = 0x00080000, FileFlagOverlapped = 0x40000000;
                const uint PipeRejectRemoteClients = 0x00000008;
                string name = @"\\.\pipe\JaltaNixTunInstallIdle-v1-" + Process.GetCurrentProcess().Id;
                SafePipeHandle handle = CreateNamedPipe(name, PipeAccessDuplex | FirstPipeInstance | FileFlagOverlapped, PipeRejectRemoteClients, 1, 1024, 1024, 1000, ref attributes);
                if (handle.IsInvalid) { int error = Marshal.GetLastWin32Error(); handle.Dispose(); throw new System.ComponentModel.Win32Exception(error); }
                try { return new NamedPipeServerStream(PipeDirection.InOut, true, false, handle); }
                catch { handle.Dispose(); throw; }
            } finally { Marshal.FreeHGlobal(descriptor); }
        }
        private void StartInstallationListener() { installationListener = new Thread(InstallationListenLoop) { IsBackground = true }; installationListener.Start(); }
        /// <summary>
        /// Cancels any pending I/O on the handle before disposing it. Both steps ignore errors, so
        /// calling it twice on the same pipe is harmless.
        /// </summary>
        private static void CancelInstallationPipe(NamedPipeServerStream pipe) {
            if (pipe == null) return;
            try { CancelIoEx(pipe.SafePipeHandle, IntPtr.Zero); } catch { }
            try { pipe.Dispose(); } catch { }
        }
        /// <summary>
        /// Sets the flag, cancels the current pipe under the gate, and waits at most 250 ms for the
        /// thread.
        /// </summary>
        private void StopInstallationListener() {
            installationListenerStopping = true;
            lock (installationPipeGate) CancelInstallationPipe(installationPipe);
            try { if (installationListener != null) installationListener.Join(250); } catch { }
        }
        /// <summary>
        /// Succeeds only if the operation finished within the time left and no stop was requested.
        /// A negative remaining time is clamped to zero. On failure the pipe is cancelled, so the
        /// caller's EndRead or EndWrite completes.
        /// </summary>
        private bool WaitInstallationIo(NamedPipeServerStream pipe, IAsyncResult operation, int timeout) {
            if (operation.AsyncWaitHandle.WaitOne(Math.Max(0, timeout)) && !installationListenerStopping) return true;
            // A hung client must not prevent the nevertheless responsive control loop from discovering shutdown/uncertainty.
            CancelInstallationPipe(pipe);
            return false;
        }
        /// <summary>
        /// Serves one client per pipe instance. The connection wait checks the stop flag every 100
        /// ms. The pipe is always disposed afterwards, and a new one is created after a 25 ms
        /// pause.
        /// </summary>
        private void InstallationListenLoop() {
            while (!installationListenerStopping) {
                NamedPipeServerStream pipe = null;
                try {
                    pipe = CreateInstallationPipe();
                    lock (installationPipeGate) { if (installationListenerStopping) { pipe.Dispose(); break; } installationPipe = pipe; }
                    IAsyncResult connection = pipe.BeginWaitForConnection(null, null);
                    // When stopping, the pipe is cancelled and the method returns directly. The
                    // finally block still clears installationPipe.
                    using (connection.AsyncWaitHandle) { while (!connection.AsyncWaitHandle.WaitOne(100)) { if (installationListenerStopping) { CancelInstallationPipe(pipe); return; } } pipe.EndWaitForConnection(connection); }
                    if (!installationListenerStopping) AnswerInstallationIdle(pipe);
                } catch (Exception) {
                } finally { lock (installationPipeGate) { if (ReferenceEquals(installationPipe, pipe)) installationPipe = null; } CancelInstallationPipe(pipe); }
                if (!installationListenerStopping) System.Threading.Thread.Sleep(25);
            }
        }
        /// <summary>
        /// Expects exactly 65 bytes, read in as many pieces as needed within one shared 1 s budget.
        /// It answers with a single line of JSON that echoes the nonce. Any malformed request gets
        /// no response.
        /// </summary>
        private void AnswerInstallationIdle(NamedPipeServerStream pipe) {
            byte[] request = new byte[65]; int received = 0; Stopwatch ioTimer = Stopwatch.StartNew();
            while (received < request.Length) {
                IAsyncResult operation = pipe.BeginRead(request, received, request.Length - received, null, null);
                using (operation.AsyncWaitHandle) {
                    if (!WaitInstallationIo(pipe, operation, InstallationIoTimeoutMs - (int)ioTimer.ElapsedMilliseconds)) { try { pipe.EndRead(operation); } catch { } return; }
                    int count = pipe.EndRead(operation); if (count == 0) return; received += count;
                }
            }
            // The 65th byte must be a newline, byte 10.
            if (request[64] != 10) return;
            for (int index = 0; index < 64; index++) {
                // Accepts only 0-9, A-F and a-f in the first 64 bytes.
                if (request[index] < 48 || (request[index] > 57 && (request[index] < 65 || request[index] > 70)) && (request[index] < 97 || request[index] > 102)) return;
            }
            string nonce = Encoding.ASCII.GetString(request, 0, 64);
            string reason = InstallationIdleReason();
            string response = new JavaScriptSerializer { MaxJsonLength = 1024, RecursionLimit = 8 }.Serialize(new Dictionary<string, object> {
                { "schema", 1 }, { "nonce", nonce }, { "hostPid", Process.GetCurrentProcess().Id }, { "processStartedUtcTicks", processStartedUtcTicks },
                { "protocol", protocol }, { "capability", "deployment-lock-v1" }, { "installIdleProof", 1 }, { "allMutationsDeploymentLocked", true },
                { "idle", reason == "idle" }, { "reason", reason }
            }) + "\n";
            // A response over 1024 bytes is not sent at all.
            byte[] bytes = Encoding.UTF8.GetBytes(response); if (bytes.Length > 1024) return;
            IAsyncResult writeOperation = pipe.BeginWrite(bytes, 0, bytes.Length, null, null);
            using (writeOperation.AsyncWaitHandle) {
                if (!WaitInstallationIo(pipe, writeOperation, InstallationIoTimeoutMs)) { try { pipe.EndWrite(writeOperation); } catch { } return; }
                pipe.EndWrite(writeOperation);
            }
        }
        /// <summary>
        /// Opens and validates every directory from the root down to workDir. The handles are held
        /// while the marker files are checked and disposed afterwards.
        /// </summary>
        private List<SafeFileHandle> PinInstallationRuntime() {
            List<SafeFileHandle> handles = new List<SafeFileHandle>(); try {
                Stack<string> directories = new Stack<string>();
                for (DirectoryInfo directory = new DirectoryInfo(workDir); directory != null; directory = directory.Parent) directories.Push(directory.FullName);
                foreach (string directory in directories) {
                    // Uses the same access, share and flag values as the directory pinning in
                    // RuntimeRead and PinLibrary.
                    SafeFileHandle handle = CreateFile(directory, 0x80, 3, IntPtr.Zero, 3, 0x02200000, IntPtr.Zero);
                    handles.Add(handle); ValidateReadHandle(handle, directory, true);
                }
                return handles;
            } catch { for (int index = handles.Count - 1; index >= 0; index--) handles[index].Dispose(); throw; }
        }
        /// <summary>
        /// The first matching reason wins. A busy gate means pendingCommand, uncertainty means
        /// probeFailed, a live core means activeCore, then pending work, then marker files. Only
        /// when nothing matches does it report idle. Any exception reports probeFailed.
        /// </summary>
        private string InstallationIdleReason() {
            if (!Monitor.TryEnter(installationStateGate)) return "pendingCommand";
            try {
                if (installationListenerStopping) return "probeFailed";
                if (installationCoreUncertain || coreStateUncertain || CoexistenceCleanupPending) return "probeFailed";
                if (ready || clientCreated) return "activeCore";
                if (activeCommand != null || coreMutationPending || pendingConflictDisable != null) return "pendingCommand";
                List<SafeFileHandle> pins = PinInstallationRuntime();
                try {
                    string[] markers = { "host.protect", "JaltaNix.running", "ralnebex.running", "host.owner.pid", "host.command" };
                    string[] reasons = { "protectMarker", "runningMarker", "runningMarker", "ownerPresent", "pendingCommand" };
                    for (int index = 0; index < markers.Length; index++) {
                        // GetAttributes succeeding means the marker exists. Both ralnebex.running
                        // and JaltaNix.running map to runningMarker.
                        try { File.GetAttributes(PathFor(markers[index])); return reasons[index]; }
                        catch (FileNotFoundException) { }
                        catch (DirectoryNotFoundException) { }
                    }
                } finally { for (int index = pins.Count - 1; index >= 0; index--) pins[index].Dispose(); }
                return "idle";
            } catch { return "probeFailed"; } finally { Monitor.Exit(installationStateGate); }
        }
        /// <summary>
        /// Drops the reply of a read-only command that has already timed out, because its timeout
        /// reply was published instead.
        /// </summary>
        private void WriteStatus(string value) {
            CommandDeadline deadline = activeCommand;
            if (deadline != null && deadline.ReadOnly && deadline.TimedOut) return;
            WriteStatusFor(value, request, true);
        }
        /// <summary>
        /// The first reply for the startup request also writes host.startup.json. A stage still in
        /// progress is marked failed, oldest diagnostic lines are trimmed to fit 60000 bytes, and
        /// the startup fields are cleared so later replies carry no metrics.
        /// </summary>
        private void WriteStatusFor(string value, string id, bool includeMetrics) {
            lock (statusLock) {
                if (includeMetrics && startup != null && String.Equals(startupRequest, id, StringComparison.Ordinal)) {
                    if (startupStage != null) startup[startupStage] = new Dictionary<string, object>{{ "status", "failed" },{ "durationMs", startupStageTimer.ElapsedMilliseconds },{ "success", false }};
                    try {
                        Dictionary<string, object> diagnostics = DiagnosticSnapshot();
                        string clean = NativeLogSanitizer.Clean(value); if (clean.Length > 2048) clean = clean.Substring(0, 2048) + "...[truncated]";
                        Dictionary<string, object> result = new Dictionary<string, object> {{ "schemaVersion", 2 },{ "requestId", id },{ "hostPid", Process.GetCurrentProcess().Id },{ "success", value == "OK" },{ "durationMs", startupTimer.ElapsedMilliseconds },{ "stages", startup },{ "result", clean },{ "cleanup", cleanup },{ "diagnostics", diagnostics }};
                        // The adapter identity is added only to a successful reply that has a
                        // request id and a confirmed adapter.
                        if (value == "OK" && !String.IsNullOrEmpty(id) && activeTunAdapter != null) {
                            result["tunAdapter"] = new Dictionary<string, object>{{"id", activeTunAdapter.Id.ToString("D")},{"interfaceIndex", activeTunAdapter.Index}};
                        }
                        string encoded = json.Serialize(result); List<string> lines = (List<string>)diagnostics["lines"];
                        // Drops diagnostic lines from the front and re-serializes until the JSON
                        // fits. If it is still too large with no lines left, it is written as is.
                        while (Encoding.UTF8.GetByteCount(encoded) > 60000 && lines.Count > 0) { lines.RemoveAt(0); encoded = json.Serialize(result); }
                        Write("host.startup.json", encoded);
                    } catch { }
                    startup = null; startupTimer = null; startupStageTimer = null; startupRequest = null; startupStage = null;
                }
                CommandDeadline deadline = activeCommand;
                // Reply tracing applies only to the deadline of the request being answered, not to
                // a different command that happens to be active.
                if (deadline != null && !deadline.Matches(id)) deadline = null;
                try { WriteReply("host.status", id, value); if (deadline != null) deadline.Trace("reply-published", value.StartsWith("OK", StringComparison.Ordinal) ? "ok" : "error"); }
                catch (StatusPublicationException ex) { if (deadline != null) deadline.Trace("reply-failed", ex.InnerException.GetType().Name); throw; }
            }
        }
        /// <summary>
        /// Prefixes the value with REPLY|id| when an id is present. Sharing conflicts are retried
        /// every 5 ms up to 100 times, about half a second. Any remaining failure becomes a
        /// StatusPublicationException.
        /// </summary>
        private void WriteReply(string file, string id, string value) {
            value = NativeLogSanitizer.Clean(value); string content = String.IsNullOrEmpty(id) ? value : "REPLY|" + id + "|" + value;
            try { for (int attempt = 0; ; attempt++) {
                try { ArkTunRuntimeIO.WriteAtomic(workDir, PathFor(file), content); return; }
                catch (System.ComponentModel.Win32Exception ex) { if (!SharingConflict(ex.NativeErrorCode) || attempt >= 100) throw; Thread.Sleep(5); }
            } } catch (Exception ex) { throw new StatusPublicationException(ex); }
        }
        /// <summary>
        /// Records a stage only while startup metrics are active. A bool result counts as success
        /// when true, an int when 0, any other type as success, and a thrown exception as failure.
        /// </summary>
        private T Measure<T>(string name, Func<T> action) { Stopwatch watch = Stopwatch.StartNew(); bool success = false; lock (statusLock) { if (startup != null) { startupStage = name; startupStageTimer = watch; } } try { T result = action(); success = result is bool ? (bool)(object)result : result is int ? (int)(object)result == 0 : true; return result; } finally { lock (statusLock) { if (startup != null) { startup[name] = new Dictionary<string, object> { { "status", success ? "success" : "failed" }, { "durationMs", watch.ElapsedMilliseconds }, { "success", success } }; startupStage = null; startupStageTimer = null; } } } }
        private void StopCore(bool allowAlreadyClosedStartFailureStop = false) { lock (installationStateGate) StopCoreLocked(allowAlreadyClosedStartFailureStop); }
        /// <summary>
        /// Releases the coexistence routes, then stops the native client, frees the configuration
        /// strings and marks uncertainty on a nonzero result. It always clears ready and deletes
        /// the running marker, and it records a cleanup block for the startup report.
        /// </summary>
        private void StopCoreLocked(bool allowAlreadyClosedStartFailureStop = false) {
            appliedBypass = null; activeTunAdapter = null;
            Stopwatch watch = Stopwatch.StartNew(); int? code = null; string message = ""; bool hadCoexistenceRoutes = coexistenceRoutes != null;
            try {
                if (coexistenceRoutes != null) { try { ReleaseCoexistenceRoutes(); } catch (Exception ex) { Diagnostic("coexistence-routes-release:" + ex.Message); } }
                if (clientCreated) {
                    try { try { RalneBexNative.UnsubscribeLog(); } catch (Exception ex) { Diagnostic("kernel-log-unsubscribe-failed:" + ex.Message); }
                        // wasStarted is read before the flags are reset, so the already-closed
                        // check can tell whether a start ever completed.
                        bool wasStarted = coreStarted; int result = RalneBexNative.StopCore(); code = result; if (result != 0) message = RalneBexNative.LastError();
                        clientCreated = false; coreStarted = false;
                        // Any nonzero stop sets installationCoreUncertain. coreStateUncertain is
                        // also set except in the expected already-closed case. Nothing in this
                        // class clears either flag, so they persist for the life of the process.
                        if (result != 0) { installationCoreUncertain = true; if (!IsExpectedAlreadyClosedStartFailureStop(allowAlreadyClosedStartFailureStop, wasStarted, hadCoexistenceRoutes, result, message)) coreStateUncertain = true; }
                        foreach (IntPtr pointer in configurationPointers) if (pointer != IntPtr.Zero) Marshal.FreeHGlobal(pointer); configurationPointers.Clear();
                        if (result != 0) Diagnostic("stop code=" + result + ": " + message);
                    } catch { installationCoreUncertain = true; coreStateUncertain = true; throw; }
                }
                // Partial StartJson may retain this owner even when clientCreated was not committed.
                if (coexistenceRoutes != null) ReleaseCoexistenceRoutes();
                // Reaching here means every held resource was released. nativeCode stays null when
                // no native client existed.
                cleanup = new Dictionary<string, object> { { "resourcesReleased", true }, { "nativeCode", code }, { "durationMs", watch.ElapsedMilliseconds }, { "error", NativeLogSanitizer.StatusDetail(message) } };
                if (!clientCreated) coreStarted = false; Diagnostic("core-cleanup:resourcesReleased=true nativeCode=" + code);
            } catch (Exception ex) { bool releasedAll = !clientCreated && coexistenceRoutes == null; cleanup = new Dictionary<string, object> { { "resourcesReleased", releasedAll }, { "nativeCode", code }, { "durationMs", watch.ElapsedMilliseconds }, { "error", NativeLogSanitizer.StatusDetail(ex.Message) } }; Diagnostic("core-cleanup:resourcesReleased=" + releasedAll + " error=" + ex.Message); throw; } finally { ready = false; try { Delete("JaltaNix.running"); } catch { installationCoreUncertain = true; coreStateUncertain = true; throw; } }
        }
        /// <summary>
        /// True only when the tolerance was requested, the core never started, no routes were held,
        /// and the stop returned -1 with the message file already closed, compared after trimming
        /// and ignoring case.
        /// </summary>
        private static bool IsExpectedAlreadyClosedStartFailureStop(bool allowAlreadyClosedStartFailureStop, bool wasStarted, bool hadCoexistenceRoutes, int code, string stopError) {
            return allowAlreadyClosedStartFailureStop && !wasStarted && !hadCoexistenceRoutes && code == -1 && String.Equals((stopError ?? "").Trim(), "file already closed", StringComparison.OrdinalIgnoreCase);
        }
        /// <summary>
        /// The field is cleared only after Release succeeds. If Release throws, the routes stay
        /// recorded and CoexistenceCleanupPending remains true.
        /// </summary>
        private void ReleaseCoexistenceRoutes() {
            coexistenceRoutes.Release(); coexistenceRoutes = null; Diagnostic("coexistence-routes-released");
        }
        /// <summary>
        /// Cleanup used on failure paths. It logs an exception instead of throwing, so the caller
        /// can still publish its own error.
        /// </summary>
        private void ResetAfterFailure(bool allowAlreadyClosedStartFailureStop = false) { try { StopCore(allowAlreadyClosedStartFailureStop); } catch (Exception ex) { Diagnostic("cleanup exception:" + ex.Message); } }
        private void ReleaseLibraryPins() { List<SafeFileHandle> pins = libraryPins; libraryPins = null; if (pins != null) for (int index = pins.Count - 1; index >= 0; index--) pins[index].Dispose(); }
        /// <summary>
        /// Pins the codeDir ancestors from the root down and then libspeed.dll itself. If
        /// validating any handle fails, the handles opened so far are disposed in reverse order.
        /// </summary>
        private List<SafeFileHandle> PinLibrary(string dll) {
            List<SafeFileHandle> handles = new List<SafeFileHandle>();
            try {
                Stack<string> directories = new Stack<string>(); for (DirectoryInfo directory = new DirectoryInfo(codeDir); directory != null; directory = directory.Parent) directories.Push(directory.FullName);
                foreach (string directory in directories) { SafeFileHandle handle = CreateFile(directory, 0x80, 3, IntPtr.Zero, 3, 0x02200000, IntPtr.Zero); handles.Add(handle); ValidateReadHandle(handle, directory, true); }
                SafeFileHandle leaf = OpenReadLeaf(dll); handles.Add(leaf); ValidateReadHandle(leaf, dll, false); return handles;
            } catch { for (int index = handles.Count - 1; index >= 0; index--) handles[index].Dispose(); throw; }
        }
        /// <summary>
        /// Only codeDir\libspeed.dll is accepted, compared ignoring case. Pins are taken once and
        /// reused. A failed trust check releases the pins unless the library is already loaded.
        /// </summary>
        private string VerifyLibrary(string requested) {
            string expected = Path.Combine(codeDir, "libspeed.dll");
            if (!String.Equals(Path.GetFullPath(requested), expected, StringComparison.OrdinalIgnoreCase)) throw new IOException("TUN_UNTRUSTED_LIBRARY_PATH");
            if (libraryPins == null) libraryPins = PinLibrary(expected);
            try { return ArkTunNativeSecurity.ResolveTrustedLibrary(requested, codeDir); }
            catch { if (!loaded) ReleaseLibraryPins(); throw; }
        }
        /// <summary>
        /// Requires pins from VerifyLibrary. It limits the DLL search to user-added directories and
        /// System32, adds codeDir, and loads the library. A load failure stores the Win32 code and
        /// message in loadError and returns false.
        /// </summary>
        private bool LoadValidatedLibrary(string dll) {
            if (loaded) return true; if (libraryPins == null) throw new IOException("TUN_UNTRUSTED_LIBRARY_IDENTITY");
            const uint SearchDllLoadDir = 0x00000100, SearchUserDirs = 0x00000400, SearchSystem32 = 0x00000800;
            if (!RalneBexNative.SetDefaultDllDirectories(SearchUserDirs | SearchSystem32)) throw new IOException("TUN_UNTRUSTED_DLL_SEARCH");
            if (RalneBexNative.AddDllDirectory(codeDir) == IntPtr.Zero) throw new IOException("TUN_UNTRUSTED_DLL_DIRECTORY");
            if (RalneBexNative.LoadLibraryEx(dll, IntPtr.Zero, SearchDllLoadDir | SearchUserDirs | SearchSystem32) == IntPtr.Zero) { int error = Marshal.GetLastWin32Error(); loadError = "DLL_LOAD_FAILED:" + error + "|" + new Win32Exception(error).Message; return false; }
            loaded = true; return true;
        }
        /// <summary>
        /// Warm-up is deferred while a core exists or any of host.protect, JaltaNix.running or
        /// ralnebex.running is present.
        /// </summary>
        private bool WarmBlocked() {
            if (ready || clientCreated) return true;
            foreach (string name in new[] { "host.protect", "JaltaNix.running", "ralnebex.running" }) {
                string path = PathFor(name);
                try { File.GetAttributes(path); ArkTunNativeSecurity.AssertNoReparse(path); return true; }
                catch (FileNotFoundException) { continue; }
                catch (DirectoryNotFoundException) { continue; }
            }
            return false;
        }
        /// <summary>
        /// A non-bool result always counts as success here.
        /// </summary>
        private T MeasureWarm<T>(Dictionary<string, object> stages, string name, Func<T> action) { Stopwatch watch = Stopwatch.StartNew(); bool success = false; try { T result = action(); success = !(result is bool) || (bool)(object)result; return result; } finally { stages[name] = new Dictionary<string, object> { { "durationMs", watch.ElapsedMilliseconds }, { "success", success } }; } }
        /// <summary>
        /// Runs only when nothing blocks it and the deployment lock can be taken. The blocking
        /// check is repeated after the lock and after verification, because a start may begin
        /// meanwhile. Arming the idle deadline caps the whole warm-up at 10 s.
        /// </summary>
        private string WarmDllResult(Dictionary<string, object> stages) {
            if (WarmBlocked()) return "OK|DEFERRED";
            using (IDisposable deployment = ArkTunNativeDeployment.AcquireDeploymentLock(0, false)) {
                if (deployment == null || WarmBlocked()) return "OK|DEFERRED";
                if (activeCommand == null) throw new IOException("TUN_COMMAND_CONTEXT_REQUIRED");
                activeCommand.ArmIdleWarm();
                string dll = MeasureWarm(stages, "fullVerification", delegate() { return VerifyLibrary(Path.Combine(codeDir, "libspeed.dll")); });
                if (WarmBlocked()) return "OK|DEFERRED";
                if (!MeasureWarm(stages, "dllLoad", delegate() { return LoadValidatedLibrary(dll); })) throw new IOException("TUN_DLL_LOAD_FAILED");
                return "OK|WARMED";
            }
        }
        /// <summary>
        /// Any exception becomes ERROR|TUN_DLL_WARMUP_FAILED. host.warmup.json is written whatever
        /// the outcome, and pins are released if nothing was loaded.
        /// </summary>
        private void WarmDll() {
            Stopwatch watch = Stopwatch.StartNew(); Dictionary<string, object> stages = new Dictionary<string, object>(); string result = "ERROR|TUN_DLL_WARMUP_FAILED";
            try { result = WarmDllResult(stages); }
            catch (Exception ex) { Diagnostic("dll-warmup-failed:" + ex.Message); }
            finally { if (!loaded) ReleaseLibraryPins(); }
            string status = result == "OK|WARMED" ? "warmed" : result == "OK|DEFERRED" ? "deferred" : "failed";
            try { Write("host.warmup.json", json.Serialize(new Dictionary<string, object> { { "requestId", request }, { "hostPid", Process.GetCurrentProcess().Id }, { "result", status }, { "success", status == "warmed" }, { "durationMs", watch.ElapsedMilliseconds }, { "stages", stages } })); } catch { }
            WriteStatus(result);
        }
        /// <summary>
        /// clientCreated is set before NewConfig, so a failed init still lets ResetAfterFailure run
        /// the native stop. Failure to subscribe to the log is logged but does not stop startup.
        /// </summary>
        private bool InitializeValidatedLibrary(string dll) {
            if (ready) return true; loadError = "DLL_NOT_FOUND";
            if (!File.Exists(dll)) return false; if (!Measure("dllLoad", delegate() { return LoadValidatedLibrary(dll); })) return false;
            SingConfig cfg = new SingConfig(); cfg.data_path = RalneBexNative.AllocUtf8(stateDir); cfg.log_level = RalneBexNative.AllocUtf8("info"); configurationPointers.Add(cfg.data_path); configurationPointers.Add(cfg.log_level);
            // Only the exact content 1 in host.tls_insecure enables tls_insecure.
            cfg.log_max_size = 2; cfg.log_max_backups = 3; cfg.log_enabled = 0; cfg.tls_insecure = ((ReadOptional("host.tls_insecure") == "1") ? 1 : 0);
            try { clientCreated = true; int result = Measure("clientInit", delegate() { return RalneBexNative.NewConfig(ref cfg); }); if (result != 0) { loadError = "INIT_FAILED:" + result + "|" + RalneBexNative.LastError(); ResetAfterFailure(); return false; } }
            catch (Exception ex) { loadError = "INIT_FAILED:|" + ex.Message; ResetAfterFailure(); return false; }
            try { RalneBexNative.SubscribeLog(Path.Combine(stateDir, "JaltaNix-callback.log"), PathFor("host.log_enabled")); }
            catch (Exception ex) { Diagnostic("kernel log subscription failed:" + ex.Message); }
            ready = true; return true;
        }
        /// <summary>
        /// When the native error text is blank, the code is used instead. For example, result 3
        /// with no text publishes ERROR|SING:3|3.
        /// </summary>
        private void NativeResult(int result, bool reset, bool allowAlreadyClosedStartFailureStop = false) { if (result == 0) { WriteStatus("OK"); return; } string raw = RalneBexNative.LastError(); if (String.IsNullOrWhiteSpace(raw)) raw = result.ToString(); Diagnostic("native-command-failed:SING:" + result + "|" + raw); if (reset) ResetAfterFailure(allowAlreadyClosedStartFailureStop); WriteStatus("ERROR|SING:" + result + "|" + raw); }
        /// <summary>
        /// Commands that need the deployment lock set coreMutationPending, so the probes answer
        /// busy. If the lock cannot be taken the reply is TUN_DEPLOYMENT_BUSY and nothing runs.
        /// </summary>
        private void Execute(string command) {
            RefreshDiagnosticSetting();
            if (activeCommand != null) activeCommand.Trace("received", "");
            // Measure request-local time from native lifecycle command receipt, not Host construction or idle queuing.
            if (IsStart(command)) BeginStartup();
            if (RequiresDeploymentLock(command)) {
                coreMutationPending = true;
                try {
                    IDisposable deploymentLock;
                    try { deploymentLock = ArkTunNativeDeployment.AcquireDeploymentLock(0, false); }
                    catch (Exception) { WriteStatus("ERROR|TUN_DEPLOYMENT_BUSY"); return; }
                    using (deploymentLock) { if (deploymentLock == null) { WriteStatus("ERROR|TUN_DEPLOYMENT_BUSY"); return; } lock (installationStateGate) ExecuteCore(command); }
                }
                finally { coreMutationPending = false; }
                return;
            }
            lock (installationStateGate) ExecuteCore(command);
        }
        /// <summary>
        /// The order matters: commit, rollback and start-with-conflict are dispatched before the
        /// commandBusy check, so they can act on a pending lease.
        /// </summary>
        private void ExecuteCore(string command) {
            if (command.StartsWith("COMMIT_CONFLICT_TUN|", StringComparison.Ordinal)) { FinishConflictDisable(command, true); return; }
            if (command.StartsWith("ROLLBACK_CONFLICT_TUN|", StringComparison.Ordinal)) { FinishConflictDisable(command, false); return; }
            if (command.StartsWith("START_WITH_CONFLICT|", StringComparison.Ordinal)) {
                string[] values = command.Split(new[] { '|' }, 3); Guid token; PendingConflictDisable pending = pendingConflictDisable;
                // The token must match the live lease, and the core must be fully stopped with no
                // uncertainty or leftover routes.
                if (values.Length != 3 || !Guid.TryParseExact(values[1], "N", out token) || pending == null || token != pending.Token || coreStarted || installationCoreUncertain || coreStateUncertain || CoexistenceCleanupPending) { WriteStatus("ERROR|CONFLICT_TUN|stateChanged||"); return; }
                if (pending.Age.ElapsedMilliseconds >= ConflictDisableLeaseMs) { string rollbackStatus = RollbackPendingConflictDisable(); WriteStatus(rollbackStatus == "OK" ? "ERROR|CONFLICT_TUN|timeout||" : rollbackStatus); return; }
                // StartAttempted is set before starting, so a later rollback stops whatever
                // partial core the start left behind.
                pending.StartAttempted = true; Start("START|" + values[2]); return;
            }
            // While a lease is pending, every other locked command and WARM_DLL is refused.
            // Read-only queries still run.
            if (pendingConflictDisable != null && (RequiresDeploymentLock(command) || command == "WARM_DLL")) { WriteStatus("ERROR|CONFLICT_TUN|commandBusy||"); return; }
            if (command == "CORE_STATE") { WriteStatus(CoreStateStatus()); return; }
            if (command == "WARM_DLL") { WarmDll(); return; }
            if (command == "STOP" || command.StartsWith("STOP|", StringComparison.Ordinal)) { try { StopCore(); WriteStatus("OK"); } catch (StatusPublicationException) { throw; } catch (Exception ex) { WriteStatus("ERROR|STOP_FAILED:" + ex.Message); } return; }
            if (command.StartsWith("REPAIR_TUN|", StringComparison.Ordinal)) {
                // Accepts REPAIR_TUN|id|list or REPAIR_TUN|id|list|SAFE with a numeric id. The
                // SAFE form refuses while a core may be active or protected. Every reply echoes
                // the id.
                string[] parts = command.Split('|'); string id = parts.Length > 1 ? parts[1] : ""; bool safe = parts.Length == 4 && parts[3] == "SAFE";
                try { if (!((parts.Length == 3 || safe) && Regex.IsMatch(id, "^[0-9]+$"))) throw new IOException("BAD_COMMAND"); if (safe && (coreStarted || installationCoreUncertain || coreStateUncertain || CoexistenceCleanupPending || Exists("host.protect"))) throw new IOException("TUN_RESIDUE_BUSY"); bool ok = ArkTunNativeAdapters.Repair(parts[2].Split(','), safe); WriteStatus((ok ? "OK|" : "ERROR|TUN_RESIDUE_ACTIVE_ROUTE|") + id); }
                catch (StatusPublicationException) { throw; }
                catch { WriteStatus("ERROR|REPAIR_FAILED|" + id); }
                return;
            }
            // BEGIN_CONFLICT_TUN|fingerprint|token|list or DISABLE_CONFLICT_TUN|fingerprint|list.
            // The list is the last field, and the begin form needs a fresh token that differs from
            // the last finished one.
            bool beginConflict = command.StartsWith("BEGIN_CONFLICT_TUN|", StringComparison.Ordinal);
            if (beginConflict || command.StartsWith("DISABLE_CONFLICT_TUN|", StringComparison.Ordinal)) {
                if (coreStarted || installationCoreUncertain || coreStateUncertain || CoexistenceCleanupPending || Exists("host.protect")) { WriteStatus("ERROR|CONFLICT_TUN|stateChanged||"); return; }
                string[] values = command.Split(new[] { '|' }, beginConflict ? 4 : 3);
                Guid token = Guid.Empty; long fingerprint;
                if (values.Length != (beginConflict ? 4 : 3) || !Int64.TryParse(values[1], out fingerprint) || beginConflict && (!Guid.TryParseExact(values[2], "N", out token) || token == Guid.Empty || token == completedConflictToken)) { WriteStatus("ERROR|CONFLICT_TUN|invalidTarget||"); return; }
                // Only the begin form passes a callback, which DisableConflicts can use to journal
                // the detected adapters through SaveConflictJournal.
                List<ArkTunNativeAdapters.DisabledAdapter> adapters; Action<List<ArkTunNativeAdapters.DisabledAdapter>> durable = beginConflict ? new Action<List<ArkTunNativeAdapters.DisabledAdapter>>(delegate(List<ArkTunNativeAdapters.DisabledAdapter> detected) { SaveConflictJournal(token, detected); }) : null;
                string result = ArkTunNativeAdapters.DisableConflicts(values[values.Length - 1].Split(','), fingerprint, beginConflict, out adapters, durable);
                // A lease is opened only when adapters were actually disabled. Otherwise the token
                // is recorded as finished at once, and the journal is cleared only if the outcome
                // is rolledBack.
                if (beginConflict && result == "OK" && adapters.Count > 0) { pendingConflictDisable = new PendingConflictDisable(token, adapters); Diagnostic("conflict-tun:pending count=" + adapters.Count); result = "OK|PENDING"; }
                else if (beginConflict) { completedConflictToken = token; completedConflictRollback = null; completedConflictOutcome = result.StartsWith("ERROR|CONFLICT_TUN|rollbackFailed|", StringComparison.Ordinal) ? "rollbackFailed" : "rolledBack"; if (completedConflictOutcome == "rolledBack") ClearConflictJournal(); }
                WriteStatus(result); return;
            }
            if (command == "LOGS") { WriteStatus("OK"); return; }
            if (command.StartsWith("START|", StringComparison.Ordinal)) { Start(command); return; }
            // Invalid base64 or text gives BAD_COMMAND. Reapplying the same bypass to a cleanly
            // running core is skipped. Bypass changes are refused while coexistence routes are
            // held.
            if (command.StartsWith("BYPASS|", StringComparison.Ordinal)) {
                string bypass; try { bypass = DecodeBypass(command.Substring(7)); }
                catch { WriteStatus("ERROR|BAD_COMMAND"); return; }
                if (!ready) { DiagnosticCoreState("not-started", "BYPASS"); WriteStatus("ERROR|NOT_STARTED"); return; }
                if (coreStarted && !coreStateUncertain && String.Equals(appliedBypass, bypass, StringComparison.Ordinal)) { activeCommand.Trace("native-skipped", "already-applied"); WriteStatus("OK"); return; }
                if (coexistenceRoutes != null) { WriteStatus("ERROR|TUN_COEXISTENCE_ACTIVE"); return; }
                appliedBypass = null;
                // appliedBypass is recorded only when the native call succeeded on a cleanly
                // started core, so a bypass applied before start is not treated as already
                // applied.
                try { activeCommand.Trace("native-enter", ""); int code; try { code = RalneBexNative.UpdateBypass(bypass); } catch { activeCommand.Trace("native-return", "exception"); throw; } activeCommand.Trace("native-return", code == 0 ? "ok" : "error"); if (code == 0 && coreStarted && !coreStateUncertain) appliedBypass = bypass; NativeResult(code, false); }
                catch (EntryPointNotFoundException) { WriteStatus("ERROR|BYPASS_UNSUPPORTED"); }
                catch (StatusPublicationException) { throw; }
                catch (Exception ex) { WriteStatus("ERROR|BYPASS_FAILED:" + NativeLogSanitizer.StatusDetail(ex.Message)); }
                return;
            }
            if (command.StartsWith("PROBE|", StringComparison.Ordinal)) {
                string[] parts = command.Split(new[] { '|' }, 3); int timeout; Uri target;
                // Requires PROBE|timeout|url with a timeout of 1 to 10000 ms and an absolute http
                // or https URL that has a host and no '|', carriage return or newline.
                if (parts.Length != 3 || !Int32.TryParse(parts[1], out timeout) || timeout <= 0 || timeout > WarmupTimeoutMs || !Uri.TryCreate(parts[2], UriKind.Absolute, out target) || (target.Scheme != Uri.UriSchemeHttp && target.Scheme != Uri.UriSchemeHttps) || String.IsNullOrEmpty(target.Host) || parts[2].IndexOfAny(new char[] { '|', '\r', '\n' }) >= 0) { WriteStatus("ERROR|BAD_COMMAND"); return; }
                if (!ready) { WriteStatus("ERROR|NOT_STARTED"); return; }
                // Code 0 becomes OK|PROBE_204, -1 becomes PROBE_FAILED, and any other code becomes
                // PROBE_UNAVAILABLE, each followed by SING:code and the sanitized detail.
                try { int code = RalneBexNative.Probe(parts[2], timeout); string detail = code == 0 ? "" : NativeLogSanitizer.StatusDetail(RalneBexNative.LastError()); WriteStatus(code == 0 ? "OK|PROBE_204" : (code == -1 ? "ERROR|PROBE_FAILED" : "ERROR|PROBE_UNAVAILABLE") + "|SING:" + code + "|" + detail); }
                catch (EntryPointNotFoundException) { WriteStatus("ERROR|PROBE_UNSUPPORTED"); }
                catch (StatusPublicationException) { throw; }
                catch (Exception ex) { string detail = NativeLogSanitizer.StatusDetail(ex.Message); Diagnostic("probe-unavailable:" + detail); WriteStatus("ERROR|PROBE_UNAVAILABLE|EXCEPTION|" + detail); }
                return;
            }
            if (command == "PROTECT" || command.StartsWith("MODE|", StringComparison.Ordinal) || command.StartsWith("NODE|", StringComparison.Ordinal) || command == "TRAFFIC" || command == "URLTEST" || command.StartsWith("URLTEST|", StringComparison.Ordinal)) {
                if (!ready) { if (command == "PROTECT") DiagnosticCoreState("not-started", "PROTECT"); WriteStatus("ERROR|NOT_STARTED"); return; }
                // Only PROTECT, MODE and NODE count as mutations. Their failures reset the core
                // and clear the recorded bypass. TRAFFIC and URLTEST failures leave the core
                // running.
                bool mutates = command == "PROTECT" || command.StartsWith("MODE|", StringComparison.Ordinal) || command.StartsWith("NODE|", StringComparison.Ordinal);
                if (mutates && coexistenceRoutes != null) { WriteStatus("ERROR|TUN_COEXISTENCE_ACTIVE"); return; }
                if (mutates) appliedBypass = null;
                try {
                    if (command == "PROTECT") NativeResult(RalneBexNative.SwitchProtect(), true);
                    else if (command.StartsWith("MODE|", StringComparison.Ordinal)) NativeResult(RalneBexNative.SwitchMode(command.Substring(5).Trim()), true);
                    else if (command.StartsWith("NODE|", StringComparison.Ordinal)) { string nodePath = ConfigurationPath(command.Substring(5).Trim(), "switch-node.json"); if (!File.Exists(nodePath)) { WriteStatus("ERROR|CONFIG_NOT_FOUND"); return; } Dictionary<string, object> node; try { node = Object(json.DeserializeObject(RuntimeRead(nodePath, 1048576))); } catch { throw new IOException("TUN_UNTRUSTED_CONFIG_JSON"); } int port; if (!Int32.TryParse(Text(node, "server_port"), out port) || port < 1 || port > 65535) throw new IOException("BAD_COMMAND"); NativeResult(RalneBexNative.SwitchNode(Text(node, "proxy_type"), Text(node, "server_host"), Text(node, "server_domain"), port, Text(node, "security"), Text(node, "password"), Text(node, "reality_server_name"), Text(node, "reality_public_key"), Text(node, "reality_short_id"), Text(node, "mode"), Text(node, "tls_server_name"), Text(node, "node_list")), true); }
                    else if (command == "TRAFFIC") { long up, down; int code = RalneBexNative.ReadTraffic(out up, out down); if (code != 0) NativeResult(code, false); else WriteStatus("OK|" + up + "|" + down); }
                    else { long milliseconds; string target = command.Length > 7 ? command.Substring(8).Trim() : ""; int code = RalneBexNative.UrlTest(target, out milliseconds); if (code != 0) NativeResult(code, false); else WriteStatus("OK|" + milliseconds); }
                } catch (StatusPublicationException) { throw;
                } catch (Exception ex) { Diagnostic("native-command-failed:" + ex.Message); if (mutates) ResetAfterFailure(); WriteStatus("ERROR|START_FAILED:" + ex.Message); }
                return;
            }
            // An empty command gets no reply.
            if (command.Length > 0) WriteStatus("ERROR|BAD_COMMAND");
        }
        /// <summary>
        /// Every stage is preset to notExecuted, so the report lists all stages even when startup
        /// stops early. The metrics are bound to the current request id.
        /// </summary>
        private void BeginStartup() { lock (statusLock) { startupTimer = Stopwatch.StartNew(); startupRequest = request; startupStage = null; startupStageTimer = null; startup = new Dictionary<string, object>(); cleanup = null; foreach (string name in new[] { "commandValidation", "fullVerification", "configurationPath", "priorCoreStop", "dllLoad", "clientInit", "configurationRead", "coreStart", "runningPublication" }) startup[name] = new Dictionary<string, object> { { "status", "notExecuted" } }; } }
        private void Start(string command) { try { StartCore(command); } finally { if (!loaded) ReleaseLibraryPins(); } }
        /// <summary>
        /// Calls the firewall callback once, for the first tun inbound whose stack is system, mixed
        /// or unset. A failure is logged with its HResult only.
        /// </summary>
        private void EnsureSystemStackFirewall(Dictionary<string, object> configuration) {
            object inbounds;
            if (ensureSystemStackFirewall == null || !configuration.TryGetValue("inbounds", out inbounds)) return;
            IEnumerable values = inbounds as IEnumerable;
            if (values == null || values is string) return;
            foreach (object inbound in values) {
                Dictionary<string, object> value = inbound as Dictionary<string, object>;
                if (value == null || Text(value, "type") != "tun") continue;
                string stack = Text(value, "stack");
                if (stack != "system" && stack != "mixed" && stack != "") continue;
                try { ensureSystemStackFirewall(); }
                catch (Exception ex) { Diagnostic("system-stack-firewall-failed:0x" + ex.HResult.ToString("X8")); }
                return;
            }
        }
        /// <summary>
        /// Expects START|dll|config, optionally followed by |bypass and then |0 or |1. Each step is
        /// measured as a stage, and a failure publishes an error and returns before later stages
        /// run.
        /// </summary>
        private void StartCore(string command) {
            string[] parts; try {
                parts = Measure("commandValidation", delegate() { string[] checkedParts = command.Split('|'); if (checkedParts.Length < 3 || checkedParts.Length > 5) throw new IOException("BAD_COMMAND"); if (checkedParts.Length >= 4) DecodeBypass(checkedParts[3]); if (checkedParts.Length == 5 && checkedParts[4] != "0" && checkedParts[4] != "1") throw new IOException("BAD_COMMAND"); return checkedParts; });
            } catch (Exception ex) { WriteStatus("ERROR|" + ex.Message); return; }
            string dll, config;
            try {
                dll = Measure("fullVerification", delegate() { return VerifyLibrary(parts[1]); });
                config = Measure("configurationPath", delegate() { string path = ConfigurationPath(parts[2], "config.json"); if (!File.Exists(path)) throw new IOException("CONFIG_NOT_FOUND"); return path; });
            } catch (Exception ex) { WriteStatus("ERROR|" + ex.Message); return; }
            // Any existing core is stopped before a new one is initialised. A stop failure aborts
            // the start.
            try { Measure("priorCoreStop", delegate() { StopCore(); return 0; }); }
            catch (Exception ex) { WriteStatus("ERROR|STOP_FAILED:" + ex.Message); return; }
            try {
                if (!InitializeValidatedLibrary(dll)) { Diagnostic("native-init-failed:" + loadError); WriteStatus("ERROR|" + loadError); return; }
                string safe = Measure("configurationRead", delegate() { return SafeConfiguration(RuntimeRead(config, 16777216), stateDir); });
                // The bypass is applied before the core starts. A missing native entry point is
                // tolerated unless the fifth field is 1 or the configuration mentions the
                // bypass-list tag.
                string startupBypass = null; if (parts.Length >= 4) { try { string bypass = DecodeBypass(parts[3]); int bypassCode = RalneBexNative.UpdateBypass(bypass); if (bypassCode != 0) { NativeResult(bypassCode, true); return; } startupBypass = bypass; } catch (EntryPointNotFoundException) { if ((parts.Length == 5 && parts[4] == "1") || safe.IndexOf("\"bypass-list\"", StringComparison.Ordinal) >= 0) { ResetAfterFailure(); WriteStatus("ERROR|BYPASS_UNSUPPORTED"); return; } } }
                // Prepare may return coexistence routes. These are refused while a conflict lease
                // is pending and validated before anything starts.
                int code = Measure("coreStart", delegate() { CoexistenceRoutes pending; string text = ArkTunStartupProfile.Prepare(safe, stateDir, configurationPointers, out pending); if (pending != null) { if (pendingConflictDisable != null) throw new IOException("TUN_COEXISTENCE_CONFLICT_LEASE"); pending.ValidateBeforeStart(); }
                    // Adapter identity is captured when the command carries a request id or the
                    // protocol is at least 47. Parse errors here are ignored, so startup continues
                    // without identity or the firewall step.
                    TunAdapterCapture capture = null; bool startupIdentity = !String.IsNullOrEmpty(request) || protocol >= ProtectionAdapterIdentityProtocol;
                    if (startupIdentity || ensureSystemStackFirewall != null) { try { Dictionary<string, object> configuration = Object(json.DeserializeObject(text)); EnsureSystemStackFirewall(configuration); if (startupIdentity) capture = TunAdapterCapture.Begin(configuration, pendingConflictDisable); } catch { } }
                    if (capture != null && capture.SharedAliasAlreadyActive) throw new IOException("TUN_SHARED_ALIAS_ACTIVE");
                    // Routes are installed only after a successful StartJson, and their interface
                    // index becomes the index Confirm must match.
                    int native = RalneBexNative.StartJson(text); int? installedIndex = null; if (native == 0 && pending != null) { coexistenceRoutes = pending; int actual = coexistenceRoutes.Install(); installedIndex = actual; appliedBypass = startupBypass; Diagnostic("coexistence-routes-installed:interfaceIndex=" + actual + " count=" + coexistenceRoutes.Count); }
                    // A failed confirmation leaves activeTunAdapter null, so CORE_STATE_ADAPTER
                    // answers ADAPTER_UNCONFIRMED while the core runs.
                    if (native == 0 && capture != null) { try { activeTunAdapter = capture.Confirm(installedIndex); } catch { } }
                    return native; });
                // The already-closed stop result is tolerated only when no conflict lease is
                // pending.
                if (code != 0) { NativeResult(code, true, pendingConflictDisable == null); return; }
                // coreStarted is set before the running marker is written, so a failed marker
                // write ends in the catch below and stops the core.
                coreStarted = true; Measure("runningPublication", delegate() { Write("JaltaNix.running", "1"); return 0; });
                WriteStatus("OK");
                DiagnosticCoreState("start-completed", "START");
            } catch (StatusPublicationException) { throw; }
            catch (Exception ex) { Diagnostic("native-start-failed:" + ex.Message); ResetAfterFailure(); WriteStatus("ERROR|START_FAILED:" + ex.Message); }
        }
        /// <summary>
        /// The request must be a rooted path that, after resolution, equals workDir joined with the
        /// expected name.
        /// </summary>
        private string ConfigurationPath(string requested, string expectedName) {
            ArkTunNativeSecurity.AssertNoReparse(workDir);
            // Rejects any ':' at index 2 or later. For example, C:\w\config.json passes this
            // check, while C:\w\config.json:s is rejected.
            if (String.IsNullOrEmpty(requested) || !Path.IsPathRooted(requested) || requested.IndexOf(':', 2) >= 0) throw new IOException("TUN_UNTRUSTED_CONFIG_PATH");
            string full = Path.GetFullPath(requested); if (!String.Equals(full, PathFor(expectedName), StringComparison.OrdinalIgnoreCase)) throw new IOException("TUN_UNTRUSTED_CONFIG_PATH");
            ArkTunNativeSecurity.AssertNoReparse(full); return full;
        }
        /// <summary>
        /// Decodes base64 to at most 524288 bytes, requires strict UTF-8 and forbids NUL
        /// characters.
        /// </summary>
        private static string DecodeBypass(string encoded) {
            byte[] bytes = Convert.FromBase64String(encoded); if (bytes.Length > 524288) throw new IOException("BAD_COMMAND");
            string text = new UTF8Encoding(false, true).GetString(bytes);
            if (text.IndexOf('\0') >= 0) throw new IOException("BAD_COMMAND"); return text;
        }
        private static Dictionary<string, object> Object(object value) { Dictionary<string, object> result = value as Dictionary<string, object>; if (!(value is Dictionary<string, object>)) throw new IOException("TUN_UNTRUSTED_CONFIG_JSON"); return result; }
        /// <summary>
        /// A missing or null value reads as an empty string. Other values are converted with the
        /// invariant culture.
        /// </summary>
        private static string Text(Dictionary<string, object> value, string name) { object item; return value.TryGetValue(name, out item) && item != null ? Convert.ToString(item, CultureInfo.InvariantCulture) : ""; }
        /// <summary>
        /// Parses the configuration, checks or rewrites every path-like key, forces logging on when
        /// RequiresLogGrant is set, and always points the cache file into the state directory
        /// before re-serializing.
        /// </summary>
        public static string SafeConfiguration(string source, string state) {
            if (String.IsNullOrWhiteSpace(state) || !Path.IsPathRooted(state)) throw new IOException("TUN_UNTRUSTED_CONFIG_STATE");
            JavaScriptSerializer serializer = new JavaScriptSerializer { MaxJsonLength = 16777216, RecursionLimit = 100 };
            Dictionary<string, object> root; try { root = Object(serializer.DeserializeObject(source)); } catch { throw new IOException("TUN_UNTRUSTED_CONFIG_JSON"); }
            VisitConfiguration(root, "", state); object container; if (ArkTunRuntimeIO.RequiresLogGrant) { if (!root.TryGetValue("log", out container)) { container = new Dictionary<string, object>(); root["log"] = container; } Dictionary<string, object> log = Object(container); log["disabled"] = false; log["level"] = "info"; } if (!root.TryGetValue("experimental", out container)) { container = new Dictionary<string, object>(); root["experimental"] = container; } Dictionary<string, object> experimental = Object(container);
            if (!experimental.TryGetValue("cache_file", out container)) { container = new Dictionary<string, object>(); experimental["cache_file"] = container; } Object(container)["path"] = Path.Combine(state, "cache.db"); return serializer.Serialize(root);
        }
        /// <summary>
        /// Walks the configuration with lower-cased dotted paths, where array elements add []. A
        /// few paths are rewritten, removed or allowed, and any other key that looks like a path,
        /// output, command or plugin setting is rejected.
        /// </summary>
        private static void VisitConfiguration(object value, string location, string state) {
            if (value == null || value is string || value is ValueType) return;
            Dictionary<string, object> map = value as Dictionary<string, object>;
            if (map == null) { IEnumerable values = value as IEnumerable; if (!(value is IEnumerable)) throw new IOException("TUN_UNTRUSTED_CONFIG_JSON"); foreach (object item in values) VisitConfiguration(item, location + "[]", state); return; }
            foreach (string key in new List<string>(map.Keys)) {
                string normal = key.ToLowerInvariant(); string path = location.Length == 0 ? normal : location + "." + normal;
                // For example, the key experimental.cache_file.path is forced to state\cache.db,
                // and log.output is removed entirely.
                if (path == "experimental.cache_file.path") map[key] = Path.Combine(state, "cache.db");
                else if (path == "log.output") map.Remove(key);
                else if (path == "route.rule_set[].path") {
                    // Each rule_set path must be a string. Only the entry tagged bypass-list is
                    // redirected to state\bypass.json, and the others keep their value.
                    if (!(map[key] is string)) throw new IOException("TUN_UNTRUSTED_CONFIG_PATH");
                    string tag = Text(map, "tag");
                    if (tag == "bypass-list") map[key] = Path.Combine(state, "bypass.json");
                } else if (Regex.IsMatch(path, @"^route\.rules\[\](\.rules\[\])*\.(process_path|process_path_regex)$") || path == "outbounds[].transport.path" || path == "inbounds[].transport.path") {
                } else if (path == "dns.servers[].path") {
                    string item = map[key] as string; string type = Text(map, "type");
                    // A DNS path is allowed only for https or h3 servers. It must be empty or
                    // start with a single '/' and contain no backslash, colon, control character,
                    // space or '#'.
                    if ((type != "https" && type != "h3") || item == null || (item.Length > 0 && (!item.StartsWith("/", StringComparison.Ordinal) || item.StartsWith("//", StringComparison.Ordinal) || Regex.IsMatch(item, @"[\\:\x00-\x20\x7f#]")))) throw new IOException("TUN_UNTRUSTED_CONFIG_PATH:" + path);
                } else {
                    // Matches names ending in path, paths, directory, directories, output or
                    // outputs, either whole or after an underscore. For example, log_directory is
                    // rejected, while pathfinder is not.
                    if (Regex.IsMatch(normal, @"(^|_)(path|paths|directory|directories|output|outputs)$") || Array.IndexOf(new[] { "external_ui", "external_ui_download_url", "command", "executable", "script", "plugin", "plugin_opts", "acme" }, normal) >= 0) throw new IOException("TUN_UNTRUSTED_CONFIG_PATH:" + path);
                    VisitConfiguration(map[key], path, state);
                }
            }
        }
        /// <summary>
        /// Rejects invalid handles, reparse or multi-link leaves, and a mismatch between directory
        /// and file. It also requires the handle's final path to equal the expected path, ignoring
        /// case and trailing backslashes.
        /// </summary>
        private static void ValidateReadHandle(SafeFileHandle handle, string expected, bool directory) {
            if (handle.IsInvalid) { int lastError = Marshal.GetLastWin32Error(); if (lastError == 2) throw new FileNotFoundException("CONFIG_NOT_FOUND", expected); throw new Win32Exception(lastError); }
            FileInformation info; if (!GetFileInformationByHandle(handle, out info)) throw new Win32Exception(Marshal.GetLastWin32Error());
            // Files must have exactly one link. Directories are not checked for links, only for
            // the attribute bit tested here.
            if ((info.Attributes & 0x400) != 0 || (!directory && info.Links != 1)) throw new IOException("TUN_UNTRUSTED_RUNTIME_LINK");
            if (((info.Attributes & 0x10) != 0) != directory) throw new IOException("TUN_UNTRUSTED_RUNTIME_PATH");
            StringBuilder name = new StringBuilder(32768); uint length = GetFinalPathNameByHandle(handle, name, (uint)name.Capacity, 0); if (length == 0 || length >= name.Capacity) throw new IOException("TUN_UNTRUSTED_RUNTIME_HANDLE");
            // Strips the \\?\ or \\?\UNC\ prefix, so C:\w compares equal to \\?\C:\w.
            string actual = name.ToString(); if (actual.StartsWith(@"\\?\UNC\", StringComparison.OrdinalIgnoreCase)) actual = @"\\" + actual.Substring(8); else if (actual.StartsWith(@"\\?\", StringComparison.Ordinal)) actual = actual.Substring(4);
            if (!String.Equals(actual.TrimEnd('\\'), expected.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)) throw new IOException("TUN_UNTRUSTED_RUNTIME_PATH");
        }
        /// <summary>
        /// The file must sit directly in workDir. Every ancestor directory is pinned and validated
        /// while the file is opened, size-checked and decoded as strict UTF-8. An encrypted
        /// host.launch.log reads as empty.
        /// </summary>
        private string RuntimeRead(string path, int limit) {
            string full = Path.GetFullPath(path); if (!String.Equals(Path.GetDirectoryName(full), workDir, StringComparison.OrdinalIgnoreCase)) throw new IOException("TUN_UNTRUSTED_RUNTIME_PATH");
            List<SafeFileHandle> handles = new List<SafeFileHandle>(); try {
                for (DirectoryInfo directory = new DirectoryInfo(workDir); directory != null; directory = directory.Parent) {
                    SafeFileHandle handle = CreateFile(directory.FullName, 0x80, 3, IntPtr.Zero, 3, 0x02200000, IntPtr.Zero);
                    handles.Add(handle); ValidateReadHandle(handle, directory.FullName, true);
                }
                using (SafeFileHandle file = OpenReadLeaf(full)) {
                    ValidateReadHandle(file, full, false);
                    using (FileStream stream = new FileStream(file, FileAccess.Read)) {
                        if (stream.Length > limit) throw new IOException("TUN_UNTRUSTED_RUNTIME_SIZE");
                        if (Path.GetFileName(full) == "host.launch.log" && ArkEncryptedLog.HasMagic(stream)) return "";
                        using (StreamReader reader = new StreamReader(stream, new UTF8Encoding(false, true), true)) return reader.ReadToEnd();
                    }
                }
            } finally { for (int index = handles.Count - 1; index >= 0; index--) handles[index].Dispose(); }
        }
        private static SafeFileHandle OpenReadLeaf(string path) {
            // A missing file becomes FileNotFoundException. Sharing conflicts are retried every 5
            // ms up to 50 times, and any other error is thrown as Win32Exception.
            for (int attempt = 0; ; attempt++) { SafeFileHandle handle = CreateFile(path, 0x80000000, 1, IntPtr.Zero, 3, 0x00200080, IntPtr.Zero); if (!handle.IsInvalid) return handle; int error = Marshal.GetLastWin32Error(); handle.Dispose(); if (error == 2) throw new FileNotFoundException("CONFIG_NOT_FOUND", path); if (!SharingConflict(error) || attempt >= 50) throw new Win32Exception(error); Thread.Sleep(5); }
        }
    }
}
