using System;
using System.Diagnostics;
using System.IO;

/// <summary>Starts DortaVia.exe the way the README does: under Mono, with the stand-ins of stubs/ and a request on standard input.</summary>
internal static class Program {
    internal sealed class Result { public int ExitCode; public string Output, Error; }

    /// <summary>
    /// One fixed folder shared by every test and run, so runs see each other's files there.
    /// </summary>
    internal static readonly string Root = Path.Combine(Path.GetTempPath(), "dortavia-known-folders");

    // In-process tests that reach ArkTunNativePaths need the stand-in's root too.
    internal static void UseStubFolders() {
        Environment.SetEnvironmentVariable("DORTAVIA_KNOWN_FOLDER_ROOT", Root);
    }

    internal static Result Run(string arguments, string input) {
        ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DortaVia.exe") + "\" " + arguments) {
            UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true
        };
        start.EnvironmentVariables["DORTAVIA_KNOWN_FOLDER_ROOT"] = Root;
        using (Process process = Process.Start(start)) {
            // Closing input marks its end; an empty string gives the program empty input.
            process.StandardInput.Write(input);
            process.StandardInput.Close();
            // Standard error is drained asynchronously while standard output is read, so neither
            // pipe can fill and block the child.
            var error = process.StandardError.ReadToEndAsync();
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return new Result { ExitCode = process.ExitCode, Output = output, Error = error.Result };
        }
    }
}
