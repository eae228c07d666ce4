/*
 * Launches the built Player program as separate dotnet processes, one for each set of flags, each
 * with its own temporary config home and evidence folder. It then checks the JSON report each pass
 * writes there. Both processes start before either is awaited, so the two passes run at the same
 * time.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using Xunit;

// Job 17: each verification flag starts its own pass in the Player program, which ends with its report and exit code.
[Collection("Engine")]
public class FlagsTests
{
    /// <summary>Starts Player.dll (built beside this assembly) on a machine of its own, with its evidence folder.</summary>
    static (Process process, string evidence) Player(string flags)
    {
        var home = Path.Combine(Path.GetTempPath(), "atelier-flags-" + Path.GetRandomFileName());
        var evidence = Path.Combine(home, "evidence");
        // The evidence path is quoted so that a temp path with spaces stays one argument.
        var start = new ProcessStartInfo("dotnet", "Player.dll " + flags + " --evidence \"" + evidence + "\"")
        {
            WorkingDirectory = AppContext.BaseDirectory, RedirectStandardOutput = true, RedirectStandardError = true,
        };
        start.Environment["XDG_CONFIG_HOME"] = Path.Combine(home, "config");
        var process = Process.Start(start);
        // Empty handlers with asynchronous reads keep draining the redirected output, so a child
        // that writes a lot cannot stall on a full pipe.
        process.OutputDataReceived += (_, _) => { };
        process.ErrorDataReceived += (_, _) => { };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        return (process, evidence);
    }

    static JsonElement Finished((Process process, string evidence) run, string report)
    {
        // Each pass gets thirty seconds, and one still running is killed along with its child
        // processes before the test fails.
        if (!run.process.WaitForExit(30000)) { run.process.Kill(true); Assert.Fail("The pass did not end: " + report); }
        Assert.Equal(0, run.process.ExitCode);
        // The report is read only after a zero exit code.
        return JsonDocument.Parse(File.ReadAllText(Path.Combine(run.evidence, report))).RootElement;
    }

    [Fact]
    public void EachFlagRunsItsOwnPassToItsReport()
    {
        var script = Player("--atelier-script-capture --atelier-startup-only");
        // A one-second performance pass at resolution 1024, which the report must echo back.
        var performance = Player("--atelier-performance --atelier-performance-seconds 1 --atelier-performance-resolution 1024");
        Assert.True(Finished(script, "script-report.json").GetProperty("startupOnly").GetBoolean());
        var measured = Finished(performance, "performance-report.json");
        Assert.True(measured.GetProperty("passed").GetBoolean());
        Assert.Equal(1024, measured.GetProperty("resolution").GetInt32());
    }
}
