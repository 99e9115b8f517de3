/*
 * Runs a Windows service that keeps one tunnel host process alive, and collects timing for
 * deployment stages. OnStart launches a background watch loop that checks the host once a second
 * and relaunches it whenever it is missing or has exited, recording crash exit codes on the way.
 * OnStop sets the stopping flag under the same lock the loop uses, asks the host to exit through a
 * command file, kills it after a grace period, and then joins the loop. ArkTunDeploymentDetails
 * times named stages through thread-static scopes, keeps per-group counts, and prints them as one
 * JSON line to the console.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.ServiceProcess;
using System.Text;
using System.Threading;

/// <summary>
/// Service entry point and supervisor of the tunnel host process.
/// </summary>
public sealed class SpeedTunService : ServiceBase
{
    private static readonly string WorkDir = ArkTunNativePaths.WorkDir;
    private static readonly string CodeDir = ArkTunNativePaths.CodeDir;
    private static readonly string HostExecutable = Path.Combine(CodeDir, "DortaVia.exe");

    /// <summary>
    /// The current host process. It is read and replaced only while holding hostGate, so OnStop and
    /// the watch loop agree on which process is live.
    /// </summary>
    private Process hostProc;
    private Thread watchThread;
    private readonly object hostGate = new object();
    private readonly ManualResetEvent stopSignal = new ManualResetEvent(false);
    /// <summary>
    /// Volatile because WatchLoop also reads it outside the lock, both in its loop condition and
    /// before recording a crash.
    /// </summary>
    private volatile bool stopping;
    /// <summary>
    /// Crash de-duplication state. It is touched only from the watch thread, through
    /// TryRecordHostCrash.
    /// </summary>
    private DateTime lastHostCrash = DateTime.MinValue;
    private int lastHostCrashCode;

    public SpeedTunService()
    {
        ServiceName = "DortaVia";
        CanStop = true;
    }

    protected override void OnStart(string[] args)
    {
        // Both resets are needed so that the service can start again after a stop: a set
        // stopSignal would end the new loop after its first pass.
        stopping = false;
        stopSignal.Reset();
        watchThread = new Thread(WatchLoop);
        // As a background thread, the watcher does not keep the process alive once the service
        // host returns.
        watchThread.IsBackground = true;
        watchThread.Start();
    }

    protected override void OnStop()
    {
        Process proc;
        // Setting stopping under the lock means StartHost, which checks the flag under the same
        // lock, cannot launch a new host after this point, and proc is the last process that can
        // exist.
        lock (hostGate)
        {
            stopping = true;
            proc = hostProc;
        }
        stopSignal.Set();
        // Asks the host to exit on its own before any kill. A failed write only means the
        // five-second wait below runs out and the host is killed.
        try { ArkTunRuntimeIO.Write(WorkDir, Path.Combine(WorkDir, "host.command"), "EXIT", false); } catch { }
        try
        {
            // The host gets up to 5 s to exit; only then is it killed.
            if (proc != null && !proc.HasExited && !proc.WaitForExit(5000)) proc.Kill();
        }
        catch { }
        try
        {
            if (watchThread != null) watchThread.Join(3000);
        }
        catch { }
        lock (hostGate)
        {
            // The process is disposed only if it is still the one in the field, so it is not
            // disposed twice.
            if (proc != null && ReferenceEquals(hostProc, proc))
            {
                hostProc = null;
                proc.Dispose();
            }
        }
    }

    private bool LoggingEnabled()
    {
        return ArkTunRuntimeIO.CaptureEnabled(WorkDir);
    }

    private void WatchLoop()
    {
        // Each pass takes the exited host out of the field under the lock and does the slower
        // crash recording and relaunch outside it.
        while (!stopping)
        {
            try
            {
                Process crashedHost = null;
                bool shouldStart;
                lock (hostGate)
                {
                    if (stopping) break;
                    // A missing process counts the same as an exited one, so the first pass after
                    // OnStart launches the host.
                    shouldStart = hostProc == null || hostProc.HasExited;
                    if (shouldStart)
                    {
                        crashedHost = hostProc;
                        hostProc = null;
                    }
                }
                if (shouldStart)
                {
                    if (crashedHost != null)
                    {
                        try
                        {
                            // Exits that happen while stopping are not recorded, so the shutdown
                            // kill is not reported as a crash.
                            if (!stopping) TryRecordHostCrash(crashedHost);
                        }
                        finally
                        {
                            crashedHost.Dispose();
                        }
                    }
                    StartHost();
                }
            }
            catch (Exception ex)
            {
                try
                {
                    // Launch errors are logged only when capture is enabled, and the loop goes on,
                    // so the launch is tried again one second later.
                    if (LoggingEnabled()) ArkTunRuntimeIO.Write(WorkDir, Path.Combine(WorkDir, "host.launch.log"), "service-restart-failed:" + ArkTunHostImplementation.NativeLogSanitizer.Clean(ex.Message) + Environment.NewLine, true);
                }
                catch { }
            }
            // Waiting on stopSignal instead of sleeping lets OnStop end the loop at once rather
            // than after the full second.
            if (stopSignal.WaitOne(1000)) break;
        }
    }

    // Windows application crash, access violation, or abort classes.
    internal static bool IsHostCrashExit(int exitCode)
    {
        // The cast to uint lets negative int codes match the hex constants; for example, an exit
        // code of -1073741819 becomes 0xC0000005, an access violation.
        switch ((uint)exitCode)
        {
            case 0x80000003U: // breakpoint
            case 0x80000004U: // single step
            case 0xC0000005U: // access violation
            case 0xC0000006U: // in-page error
            case 0xC000001DU: // illegal instruction
            case 0xC0000094U: // integer divide by zero
            case 0xC00000FDU: // stack overflow
            case 0xC0000374U: // heap corruption
            case 0xC0000409U: // stack buffer overrun
            case 0xC0000602U: // failfast: fatal program exit
            case 0xE0434352U: // unhandled .NET exception
            case 0xE06D7363U: // unhandled C++ exception
                return true;
            default:
                return false;
        }
    }

    private void TryRecordHostCrash(Process host)
    {
        // Nothing is recorded unless ArkTunRuntimeIO.RequiresLogGrant is true.
        if (!ArkTunRuntimeIO.RequiresLogGrant) return;
        try
        {
            // Reading ExitCode can throw; the catch below then drops the record.
            int exitCode = host.ExitCode;
            if (!IsHostCrashExit(exitCode)) return;
            DateTime now = DateTime.UtcNow;
            // Repeats of the same code within a minute are skipped: if 0xC0000005 is recorded at
            // time t, a repeat at t+30s is dropped and one at t+65s is written. The check now >=
            // lastHostCrash stops a clock that moved backwards from suppressing records.
            if (exitCode == lastHostCrashCode && now >= lastHostCrash && now - lastHostCrash < TimeSpan.FromMinutes(1)) return;
            ArkTunRuntimeIO.WriteHostCrash(now, unchecked((uint)exitCode));
            // The state is updated only after the write succeeds, so a failed write does not
            // suppress the next crash.
            lastHostCrash = now;
            lastHostCrashCode = exitCode;
        }
        catch { }
    }

    private void StartHost()
    {
        int started;
        lock (hostGate)
        {
            // If the executable is absent, the method returns quietly and the watch loop tries
            // again on its next pass.
            if (stopping || !File.Exists(HostExecutable)) return;
            ProcessStartInfo psi = new ProcessStartInfo();
            psi.FileName = HostExecutable;
            psi.Arguments = "--host";
            psi.CreateNoWindow = true;
            psi.UseShellExecute = false;
            psi.WorkingDirectory = CodeDir;
            // Starting inside the lock ensures that OnStop either sees this process or has already
            // set stopping and blocked the start.
            hostProc = Process.Start(psi);
            // A null return from Process.Start is logged as pid 0.
            started = hostProc == null ? 0 : hostProc.Id;
        }
        try
        {
            if (LoggingEnabled()) ArkTunRuntimeIO.Write(WorkDir, Path.Combine(WorkDir, "host.launch.log"), "service-host-started:" + started + Environment.NewLine, true);
        }
        catch { }
    }

    /// <summary>
    /// No arguments: run as the service via the service control manager.
    /// With arguments: hand them to the native entry point and return its result.
    /// </summary>
    public static int Main(string[] args)
    {
        // ServiceBase.Run below blocks until the service stops.
        if (args.Length != 0) return ArkTunNativeEntryPoint.Run(args);
        Run(new SpeedTunService());
        return 0;
    }
}
/// <summary>
/// Collects per-stage timings, counts, failures and retries for deployment operations, and prints
/// them as one JSON summary line.
/// </summary>
internal sealed class ArkTunDeploymentDetails
{
    private static string[] Stages(string parent)
    {
        // Unknown parent names map to null, which turns off all recording for them.
        switch (parent)
        {
            case "snapshotAcl": return AclStages;
            case "publishFiles": return PublishStages;
            case "manifest": return ManifestStages;
            case "serviceStart": return ServiceStages;
            default: return null;
        }
    }
    internal static readonly string[] AclStages = new string[] { "directoryEnsure", "treeTraversal", "ancestorPins", "identityOpen", "identityValidate", "aclBuild", "aclDescriptorRead", "aclApply", "handlesCleanup" };
    internal static readonly string[] PublishStages = new string[] { "destinationValidation", "oldTargetPreparation", "fileCopy", "atomicReplace", "newTargetAcl", "fileDelete", "retryDelay", "temporaryCleanup", "ancestorPins", "identityOpen", "identityValidate", "aclBuild", "aclDescriptorRead", "aclApply", "handlesCleanup" };
    internal static readonly string[] ManifestStages = new string[] { "publishedHashes", "manifestWrite", "destinationValidation", "oldTargetPreparation", "fileCopy", "atomicReplace", "newTargetAcl", "fileDelete", "retryDelay", "temporaryCleanup", "ancestorPins", "identityOpen", "identityValidate", "aclBuild", "aclDescriptorRead", "aclApply", "handlesCleanup" };
    internal static readonly string[] ServiceStages = new string[] { "controllerOpen", "initialStatus", "waitStopped", "statusRefresh", "startCall", "waitRunning", "controllerCleanup" };
    /// <summary>
    /// The thread's current scope: which owner, parent and target it records into, and the span now
    /// open.
    /// </summary>
    private sealed class Context
    {
        internal ArkTunDeploymentDetails Owner;
        internal string Parent;
        internal string Target;
        internal Span Active;
    }

    /// <summary>
    /// Aggregates for one (Parent, Target) pair, with one dictionary entry per stage name.
    /// </summary>
    private sealed class Group
    {
        internal string Parent;
        internal string Target;
        internal string[] Stages;
        internal readonly Dictionary<string, long> Ticks = new Dictionary<string, long>();
        internal readonly Dictionary<string, int> Counts = new Dictionary<string, int>();
        internal readonly Dictionary<string, int> Failures = new Dictionary<string, int>();
        internal readonly Dictionary<string, int> ExpectedMissingCounts = new Dictionary<string, int>();
        internal int Retries;
    }

    [ThreadStatic]
    private static Context current;
    private readonly List<Group> groups = new List<Group>();
    private Group Get(Context context)
    {
        foreach (Group existing in groups)
            if (existing.Parent == context.Parent && existing.Target == context.Target) return existing;
        // At most 16 groups are kept; beyond that Get returns null, and spans and retries for new
        // pairs are silently not counted.
        if (groups.Count >= 16) return null;
        Group created = new Group();
        created.Parent = context.Parent;
        created.Target = context.Target;
        created.Stages = Stages(context.Parent);
        groups.Add(created);
        return created;
    }
    internal IDisposable Begin(string parent)
    {
        try
        {
            // Returns null for an unknown parent, so using blocks around it still compile and run,
            // but record nothing.
            if (Stages(parent) == null) return null;
            Context context = new Context();
            context.Owner = this;
            context.Parent = parent;
            return new Scope(context);
        }
        catch (Exception) { return null; }
    }
    internal static IDisposable Target(string basename)
    {
        try
        {
            if (current == null) return null;
            string target = null;
            switch (basename)
            {
                // Only these file names become targets. Any other basename gives a null target,
                // which merges its stages into the parent's target-less group.
                case "tun_elevated_host.ps1": case "DortaVia.exe": case "SpeedTunService.exe": case "RalnebexTunService.exe": case "libspeed.dll": case "libarknet.dll": case "wintun.dll": target = basename; break;
                case "trusted-files.json": target = "codeManifest"; break;
            }
            Context replacement = new Context();
            replacement.Owner = current.Owner;
            replacement.Parent = current.Parent;
            replacement.Target = target;
            // The open span is carried over, so the new scope keeps the same pause and resume
            // chain for nested stages.
            replacement.Active = current.Active;
            return new Scope(replacement);
        }
        catch (Exception) { return null; }
    }
    private static Span Start(string stage)
    {
        try
        {
            // A stage missing from the parent's list returns no span, and the operation then runs
            // untimed.
            if (current == null || Array.IndexOf(Stages(current.Parent), stage) < 0) return null;
            Group group = current.Owner.Get(current);
            return group == null ? null : new Span(current, group, stage);
        }
        catch (Exception) { return null; }
    }
    internal static T Run<T>(string stage, Func<T> operation)
    {
        Span span = Start(stage);
        bool success = false;
        // success is set only when operation returns. If it throws, the span is finished as a
        // failure, and the exception still propagates to the caller.
        try { T result = operation(); success = true; return result; }
        finally { try { if (span != null) span.Finish(success); } catch (Exception) { } }
    }
    internal static void Run(string stage, Action operation)
    {
        Run<int>(stage, delegate { operation(); return 0; });
    }
    internal static void ExpectedMissing()
    {
        try { if (current != null && current.Active != null) current.Active.MarkExpectedMissing(); } catch (Exception) { }
    }
    internal static void Retry()
    {
        try
        {
            if (current != null)
            {
                Group group = current.Owner.Get(current);
                // Retries are capped at 4096 per group.
                if (group != null && group.Retries < 4096) group.Retries++;
            }
        }
        catch (Exception) { }
    }
    private sealed class Scope : IDisposable
    {
        private readonly Context previous;
        /// <summary>
        /// Scopes must be disposed in reverse order on the thread that made them, because Dispose
        /// restores whatever was current at construction.
        /// </summary>
        internal Scope(Context value) { previous = current; current = value; }
        public void Dispose() { current = previous; }
    }
    private sealed class Span
    {
        private readonly Context context;
        private readonly Group group;
        private readonly string stage;
        private readonly Span previous;
        private readonly Stopwatch clock = new Stopwatch();
        private bool finished;
        private bool expectedMissing;
        /// <summary>
        /// Pausing the enclosing span's clock makes each stage's ticks exclusive: an outer stage of
        /// 10 ms that contains a 4 ms inner stage records 6 ms.
        /// </summary>
        internal Span(Context value, Group target, string name) { context = value; group = target; stage = name; previous = value.Active; if (previous != null) previous.clock.Stop(); value.Active = this; clock.Start(); }
        internal void Finish(bool success)
        {
            // The finished flag makes a second Finish call a no-op, so a stage is never counted
            // twice.
            if (finished) return; finished = true; clock.Stop();
            try
            {
                long ticks; group.Ticks.TryGetValue(stage, out ticks);
                int count; group.Counts.TryGetValue(stage, out count);
                int failedCount; group.Failures.TryGetValue(stage, out failedCount);
                int missingCount; group.ExpectedMissingCounts.TryGetValue(stage, out missingCount);
                // An expected-missing hit is counted only when the stage succeeded.
                group.Ticks[stage] = ticks + clock.ElapsedTicks; group.Counts[stage] = count + 1; group.Failures[stage] = failedCount + (success ? 0 : 1); group.ExpectedMissingCounts[stage] = missingCount + (success && expectedMissing ? 1 : 0);
            }
            finally { context.Active = previous; if (previous != null) previous.clock.Start(); }
        }
        /// <summary>
        /// The mark is kept only for the identityOpen stage; calls on any other stage are ignored.
        /// </summary>
        internal void MarkExpectedMissing() { if (stage == "identityOpen") expectedMissing = true; }
    }

    private static string Json(object value)
    {
        if (value == null) return "null";
        string text = value as string;
        // Strings are checked before IEnumerable because a string is itself enumerable and would
        // otherwise be written as a list of characters. Only backslash and double quote are
        // escaped.
        if (text != null) return "\"" + text.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
        // Dictionaries are tested before the general enumerable case, so they become JSON objects
        // with key and value pairs rather than arrays.
        IDictionary dictionary = value as IDictionary;
        if (dictionary != null)
        {
            StringBuilder output = new StringBuilder("{");
            bool first = true;
            foreach (DictionaryEntry pair in dictionary)
            {
                if (!first) output.Append(',');
                first = false;
                output.Append(Json(pair.Key)); output.Append(':'); output.Append(Json(pair.Value));
            }
            return output.Append('}').ToString();
        }
        IEnumerable list = value as IEnumerable;
        if (list != null)
        {
            StringBuilder output = new StringBuilder("[");
            bool first = true;
            foreach (object item in list)
            {
                if (!first) output.Append(',');
                first = false;
                output.Append(Json(item));
            }
            return output.Append(']').ToString();
        }
        // Numbers and other scalars are formatted with the invariant culture, so decimal
        // separators do not depend on the machine locale.
        return Convert.ToString(value, CultureInfo.InvariantCulture);
    }
    internal void Write()
    {
        try
        {
            if (groups.Count == 0) return;
            List<Dictionary<string, object>> payloads = new List<Dictionary<string, object>>();
            foreach (Group group in groups)
            {
                Dictionary<string, long> durations = new Dictionary<string, long>();
                Dictionary<string, string> statuses = new Dictionary<string, string>();
                Dictionary<string, int> counts = new Dictionary<string, int>();
                Dictionary<string, int> failures = new Dictionary<string, int>();
                Dictionary<string, int> expectedMissing = new Dictionary<string, int>();
                foreach (string stage in group.Stages)
                {
                    long ticks; group.Ticks.TryGetValue(stage, out ticks);
                    int count; group.Counts.TryGetValue(stage, out count);
                    int failed; group.Failures.TryGetValue(stage, out failed);
                    int missing; group.ExpectedMissingCounts.TryGetValue(stage, out missing);
                    counts[stage] = count;
                    failures[stage] = failed;
                    // A stage is "failed" if any of its runs failed, even when later runs
                    // succeeded.
                    statuses[stage] = count == 0 ? "notExecuted" : failed == 0 ? "success" : "failed";
                    // Durations are given only for executed stages. Ticks become milliseconds
                    // through Stopwatch.Frequency: 25,000,000 ticks at 10,000,000 per second give
                    // 2500 ms.
                    expectedMissing[stage] = missing; if (count != 0) durations[stage] = ticks * 1000 / Stopwatch.Frequency;
                }
                Dictionary<string, object> payload = new Dictionary<string, object>();
                payload["parentStage"] = group.Parent; payload["stageDurationsMs"] = durations; payload["stageStatuses"] = statuses; payload["stageCounts"] = counts; payload["stageFailureCounts"] = failures; payload["stageExpectedMissingCounts"] = expectedMissing; payload["retryCount"] = group.Retries;
                if (group.Target != null) payload["target"] = group.Target;
                payloads.Add(payload);
            }
            Dictionary<string, object> root = new Dictionary<string, object>();
            root["schema"] = 1; root["groups"] = payloads.ToArray();
            // The fixed prefix lets a reader pick this line out of other console output; the JSON
            // follows on the same line.
            Console.WriteLine("ARK_TUN_DEPLOYMENT_DETAILS|" + Json(root));
        }
        catch (Exception) { }
    }
}
