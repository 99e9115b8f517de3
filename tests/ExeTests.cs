/*
 * Runs the built executable under Mono through Program.Run, feeding a JSON request on standard
 * input and checking the exit code, stdout and stderr. The cases cover the process-alive answer,
 * the service's host restart loop under mono-service, and the conflict probe against a temporary
 * key under HKEY_USERS. They also cover the error result line for bad input, bad operations and
 * bad verification requests.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Web.Script.Serialization;
using Microsoft.Win32;
using Xunit;

/// <summary>The jobs that run here, through DortaVia.exe as the README starts it.</summary>
public class ExeTests {
    [Fact]
    public void ProcessAliveAnswersForRunningAndExitedIds() {
        // The test's own process is running, so the answer is 1.
        Assert.Equal("1", Program.Run("--process-alive", "{\"processId\":" + Process.GetCurrentProcess().Id + "}").Output.Trim());
        int exited;
        // The child has exited and been waited for before its id is asked about, so the answer is
        // 0.
        using (Process child = Process.Start(new ProcessStartInfo("true") { UseShellExecute = false })) { child.WaitForExit(); exited = child.Id; }
        Assert.Equal("0", Program.Run("--process-alive", "{\"processId\":" + exited + "}").Output.Trim());
    }

    [Fact]
    public void ServiceUnderMonoServiceStartsTheHostAgainWheneverItExits() {
        string code = Path.Combine(Program.Root, "Program Files", "JaltaNix", "TunService");
        Directory.CreateDirectory(code);
        // Copies the executable, its config and the two native libraries into the program-files
        // layout under Root, which the service resolves through the known-folder root variable.
        foreach (string name in new[] { "DortaVia.exe", "DortaVia.exe.config", "libdortavia_kernel32.so", "libdortavia_shell32.so" })
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, name), Path.Combine(code, name), true);
        ProcessStartInfo start = new ProcessStartInfo("mono-service", "--debug -l:" + Path.Combine(Program.Root, Guid.NewGuid().ToString("N") + ".lock") + " DortaVia.exe") {
            WorkingDirectory = code, UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true
        };
        start.EnvironmentVariables["DORTAVIA_KNOWN_FOLDER_ROOT"] = Program.Root;
        int hosts = 0;
        using (Process service = Process.Start(start)) {
            // Here every host ends at once in its own error line (it needs the SYSTEM account): count the restarts.
            service.OutputDataReceived += (sender, line) => { if (line.Data != null && line.Data.StartsWith("ARK_TUN_DEPLOYMENT_RESULT|ERROR|1|")) Interlocked.Increment(ref hosts); };
            service.BeginOutputReadLine();
            try {
                // Waits up to 300 polls of 100 ms, about 30 seconds, for three host error lines.
                // The service must still be running afterwards. Kill in the finally block stops it
                // even when an assertion fails.
                for (int waited = 0; Volatile.Read(ref hosts) < 3 && waited < 300; waited++) Thread.Sleep(100);
                Assert.False(service.HasExited);
            } finally { service.Kill(); service.WaitForExit(); }
        }
        Assert.True(hosts >= 3);
    }

    [Fact]
    public void ProbeConflictsReportsTheUsersProxySettingsAndTheAdapters() {
        // A random user-form SID gives a fresh key under HKEY_USERS, which the finally block
        // removes.
        string sid = "S-1-5-21-" + new Random().Next(1, int.MaxValue) + "-2-3-1001";
        using (RegistryKey key = Registry.Users.CreateSubKey(sid + @"\Software\Microsoft\Windows\CurrentVersion\Internet Settings")) {
            key.SetValue("ProxyEnable", 1, RegistryValueKind.DWord);
            key.SetValue("AutoConfigURL", "http://127.0.0.1:9/proxy.pac");
        }
        try {
            Program.Result result = Program.Run("--probe-conflicts", "{\"userSid\":\"" + sid + "\"}");
            Assert.Equal(0, result.ExitCode);
            var probe = (Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(result.Output);
            Assert.Equal(true, probe["proxyEnabled"]);
            Assert.Equal("http://127.0.0.1:9/proxy.pac", probe["pacUrl"]);
            Assert.Contains((object[])probe["adapters"], adapter => (string)((Dictionary<string, object>)adapter)["name"] == "lo" &&
                Array.IndexOf((object[])((Dictionary<string, object>)adapter)["addresses"], "127.0.0.1") >= 0);
        } finally { Registry.Users.DeleteSubKeyTree(sid); }
    }

    [Theory]
    [InlineData("S-1-5-32-544", "caller")]
    [InlineData("S-1-5-21-7-7-7-4040", "registry")]
    public void ProbeConflictsNamesTheStageThatFailed(string sid, string stage) {
        // The first SID fails at the caller stage. The second, which has no key written for it,
        // fails at the registry stage. Stdout carries the stage as JSON, and stderr carries a
        // TUN_CONFLICT_PROBE_FAILED line.
        Program.Result result = Program.Run("--probe-conflicts", "{\"userSid\":\"" + sid + "\"}");
        Assert.Equal(1, result.ExitCode);
        Assert.Contains("\"error\":{\"stage\":\"" + stage + "\"", result.Output);
        Assert.Contains("TUN_CONFLICT_PROBE_FAILED:stage=" + stage, result.Error);
    }

    [Theory]
    [InlineData("--process-alive", "", "TUN_NATIVE_INPUT_EMPTY")]
    [InlineData("--process-alive --verify", "{}", "TUN_NATIVE_INVALID_OPERATION")]
    [InlineData("--no-such-operation", "{}", "TUN_NATIVE_INVALID_OPERATION")]
    [InlineData("--cleanup-install-tree", "", "Exception[HRESULT=0x")]
    public void InputAndOperationErrorsEndInTheResultLine(string arguments, string input, string reason) {
        Program.Result result = Program.Run(arguments, input);
        Assert.Equal(1, result.ExitCode);
        Assert.StartsWith("ARK_TUN_DEPLOYMENT_RESULT|ERROR|1|", result.Output);
        // For --cleanup-install-tree, the reason is the start of Cleanup's exception chain format.
        Assert.Contains(reason, result.Output);
    }

    [Theory]
    [InlineData("--verify", "{\"verificationMode\":\"other\"}")]
    [InlineData("--verify", "{\"legacyService\":true}")]
    [InlineData("--verify", "{\"legacyWorkspace\":true}")]
    [InlineData("--verify-legacy", "{\"flatService\":true,\"sharedSpeedService\":true}")]
    [InlineData("--verify-legacy", "{\"protocol\":49}")]
    [InlineData("--verify-legacy", "{\"protocol\":50,\"flatService\":true,\"expected\":{\"libspeed.dll\":\"00\"}}")]
    [InlineData("--verify", "{\"protocol\":50,\"recordVerified\":true,\"verificationMode\":\"readiness\"}")]
    public void VerificationRequestsAreValidatedBeforeAnyWindowsCall(string operation, string request) {
        // Every listed request must end in exactly this one IOException result line.
        Program.Result result = Program.Run(operation, request + "\n");
        Assert.Equal(1, result.ExitCode);
        Assert.Equal("ARK_TUN_DEPLOYMENT_RESULT|ERROR|1|IOException[HRESULT=0x80131620]: TUN_VERIFICATION_INPUT_INVALID", result.Output.Trim());
    }
}
