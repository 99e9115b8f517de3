/*
 * Checks three reporting helpers in process: the sanitizer's redaction and truncation, the
 * per-group stage record of ArkTunDeploymentDetails with its single JSON line, and the filtering
 * and line cap of ArkTunNativeProgress. Capture swaps the chosen console writer for a StringWriter
 * and restores it in a finally block, even when the action throws.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using ArkTunHostImplementation;
using Xunit;

/// <summary>What the program prints about itself: sanitised log text, deployment details and progress lines.</summary>
public class DiagnosticsTests {
    private static string Capture(bool error, Action action) {
        TextWriter previous = error ? Console.Error : Console.Out;
        StringWriter captured = new StringWriter();
        if (error) Console.SetError(captured); else Console.SetOut(captured);
        try { action(); } finally { if (error) Console.SetError(previous); else Console.SetOut(previous); }
        return captured.ToString();
    }

    [Fact]
    public void SanitizerStripsSecretsAndStatusSeparators() {
        string clean = NativeLogSanitizer.Clean("dial vless://id@host:443?x=1 failed, Bearer abc.def password=\"p w\" token=t0k");
        Assert.Equal("dial [url redacted] failed, Bearer [redacted] password=[redacted] token=[redacted]", clean);
        // A 9000-character line is cut to 8192 characters plus the marker.
        Assert.Equal(8192 + "...[truncated]".Length, NativeLogSanitizer.Clean(new string('x', 9000)).Length);
        // The pipe, CR, LF and DEL characters each become one space, so the detail cannot break a
        // pipe-separated status line.
        Assert.Equal("SING:1 bad  line ", NativeLogSanitizer.StatusDetail("SING:1|bad\r\nline\u007f"));
        Assert.EndsWith("...[truncated]", NativeLogSanitizer.StatusDetail(new string('y', 3000)));
    }

    [Fact]
    public void DeploymentDetailsReportEachStageOfAGroup() {
        ArkTunDeploymentDetails details = new ArkTunDeploymentDetails();
        // An unknown group name yields no scope.
        Assert.Null(details.Begin("notAGroup"));
        using (details.Begin("snapshotAcl"))
        using (ArkTunDeploymentDetails.Target("wintun.dll")) {
            // aclApply runs twice and counts 2. The aclBuild exception passes through Run and is
            // marked failed. fileCopy is not a stage of this group, so it is not recorded.
            // handlesCleanup never runs and shows notExecuted. Retry raises retryCount to 1.
            ArkTunDeploymentDetails.Run("aclApply", () => { });
            ArkTunDeploymentDetails.Run("aclApply", () => { });
            Assert.Throws<IOException>(() => ArkTunDeploymentDetails.Run("aclBuild", () => { throw new IOException("x"); }));
            ArkTunDeploymentDetails.Run("fileCopy", () => { });
            ArkTunDeploymentDetails.Retry();
        }
        string line = Capture(false, details.Write).Trim();
        Assert.StartsWith("ARK_TUN_DEPLOYMENT_DETAILS|", line);
        var root = (Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(line.Substring("ARK_TUN_DEPLOYMENT_DETAILS|".Length));
        var group = (Dictionary<string, object>)((object[])root["groups"]).Single();
        Assert.Equal("snapshotAcl", group["parentStage"]);
        Assert.Equal("wintun.dll", group["target"]);
        Assert.Equal(1, group["retryCount"]);
        var statuses = (Dictionary<string, object>)group["stageStatuses"];
        Assert.Equal("success", statuses["aclApply"]);
        Assert.Equal("failed", statuses["aclBuild"]);
        Assert.Equal("notExecuted", statuses["handlesCleanup"]);
        Assert.False(statuses.ContainsKey("fileCopy"));
        Assert.Equal(2, ((Dictionary<string, object>)group["stageCounts"])["aclApply"]);
        Assert.Equal(1, ((Dictionary<string, object>)group["stageFailureCounts"])["aclBuild"]);
    }

    [Fact]
    public void ProgressEmitsOnlyListedOperationsAndStagesAtMost32Lines() {
        Assert.True(ArkTunNativeProgress.SupportsOperation("--probe-conflicts"));
        Assert.False(ArkTunNativeProgress.SupportsOperation("--cleanup-install-tree"));
        // A disabled progress object prints nothing.
        Assert.Equal("", Capture(true, () => new ArkTunNativeProgress(false).Measure("inputRead", () => 0)));
        ArkTunNativeProgress progress = new ArkTunNativeProgress(true);
        string[] lines = Capture(true, () => {
            progress.Measure("notAStage", () => 0);
            Assert.Throws<IOException>(() => progress.Measure<int>("inputParse", () => { throw new IOException("x"); }));
            // notAStage prints nothing. After the two inputParse lines, each exit code of 1 yields
            // a start line and a failed line, so only 15 of the 40 runs fit under the 32-line cap.
            for (int index = 0; index < 40; index++) progress.MeasureExitCode("entrypoint", () => 1);
        }).Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
        Assert.Equal(32, lines.Length);
        Assert.StartsWith("ARK_TUN_NATIVE_PROGRESS|1|1|inputParse|start|", lines[0]);
        Assert.StartsWith("ARK_TUN_NATIVE_PROGRESS|1|2|inputParse|failed|", lines[1]);
        Assert.StartsWith("ARK_TUN_NATIVE_PROGRESS|1|32|entrypoint|failed|", lines[31]);
    }
}
