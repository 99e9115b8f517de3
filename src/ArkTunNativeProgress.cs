/*
 * Writes numbered progress lines to standard error around the steps of a run, but only when
 * enabled. Measure and MeasureExitCode emit a start line before a step and a success or failed
 * line with elapsed milliseconds after it. Emit filters stages, numbers and caps the lines, and
 * swallows write errors so that reporting never changes a step's outcome.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Threading;
using System.Web.Script.Serialization;

public sealed class ArkTunNativeProgress {
    private readonly bool enabled;
    private int sequence;

    public ArkTunNativeProgress(bool enabled) {
        this.enabled = enabled;
    }

    /// <summary>
    /// Returns true only for the listed operation switches.
    /// </summary>
    public static bool SupportsOperation(string operation) {
        switch (operation) {
            case "--inspect-installation-shells":
            case "--register-uninstall":
            case "--start-idle-service":
            case "--unregister-uninstall":
            case "--uninstall-stop-service":
            case "--uninstall-remove-service":
            case "--uninstall-stop-processes":
            case "--uninstall":
            case "--probe-conflicts":
            case "--prepare-install":
            case "--running-adapter":
            case "--verify":
            case "--verify-legacy":
            case "--prepare-state":
            case "--start-service":
            case "--process-alive":
            case "--install":
            case "--inspect-adapters":
            case "--capture-adapters": return true;
            default: return false;
        }
    }

    /// <summary>
    /// Other stage names are dropped before numbering, so they use up none of the 32 lines.
    /// </summary>
    private static bool SupportsStage(string stage) {
        return stage == "entrypoint" || stage == "inputRead" || stage == "inputDecode" ||
            stage == "inputParse" || stage == "operationDispatch" ||
            stage == "shellIdentityInspection";
    }

    private void Emit(string stage, string status, long durationMs) {
        if (!enabled || !SupportsStage(stage)) {
            return;
        }
        try {
            // Interlocked keeps the numbers unique across threads; after 32 lines, this instance
            // writes nothing more.
            int number = Interlocked.Increment(ref sequence);
            if (number > 32) {
                return;
            }
            if (durationMs < 0) {
                durationMs = 0;
            }
            if (durationMs > 600000) {
                durationMs = 600000;
            }
            // For example, the third line, for inputRead succeeding after 12 ms, reads
            // ARK_TUN_NATIVE_PROGRESS|1|3|inputRead|success|12, with durations clamped to
            // 0..600000.
            Console.Error.WriteLine(
                "ARK_TUN_NATIVE_PROGRESS|1|" +
                number.ToString(CultureInfo.InvariantCulture) + "|" +
                stage + "|" + status + "|" +
                durationMs.ToString(CultureInfo.InvariantCulture));
        } catch {
        }
    }

    public T Measure<T>(string stage, Func<T> action) {
        Stopwatch elapsed = Stopwatch.StartNew();
        Emit(stage, "start", 0);
        bool success = false;
        try {
            T result = action();
            success = true;
            return result;
        } finally {
            Emit(stage, success ? "success" : "failed", elapsed.ElapsedMilliseconds);
        }
    }

    /// <summary>
    /// A non-zero result is reported as failed but is still returned; an exception is also reported
    /// as failed.
    /// </summary>
    public int MeasureExitCode(string stage, Func<int> action) {
        Stopwatch elapsed = Stopwatch.StartNew();
        Emit(stage, "start", 0);
        bool success = false;
        try {
            int result = action();
            success = result == 0;
            return result;
        } finally {
            Emit(stage, success ? "success" : "failed", elapsed.ElapsedMilliseconds);
        }
    }
}
