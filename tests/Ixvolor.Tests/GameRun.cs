using System.Diagnostics;

namespace Ixvolor.Tests;

/// <summary>Plays the game on the stand-in host as the README does (`--fixed-fps 60 -- flags`, commands on
/// standard input) and returns what it printed. Runs that share a GameRun share its user:// folder.</summary>
public sealed class GameRun
{
    static readonly string Repo = FindRepo();
    /// <summary>
    /// One temp folder per GameRun. Every Play on the same instance shares it, so a later run sees
    /// the earlier run's saves.
    /// </summary>
    readonly string _data = Directory.CreateTempSubdirectory("ixvolor-").FullName;

    /// <summary>A run that starts from this profile.json, or from none. Its folder goes when the tests are done.</summary>
    public GameRun(string? profile = null)
    {
        // The folder is deleted at process exit, not after each run, so that saves carry over
        // between runs of one GameRun.
        AppDomain.CurrentDomain.ProcessExit += (_, _) => Directory.Delete(_data, true);
        if (profile == null) return;
        Directory.CreateDirectory(User);
        File.WriteAllText(Profile, profile);
    }

    /// <summary>user:// for this run's saves.</summary>
    public string User => Path.Combine(_data, "godot", "app_userdata", "Ixvolor");

    /// <summary>The profile's save file.</summary>
    public string Profile => Path.Combine(User, "profile.json");

    /// <summary>
    /// Blocks until the process exits or the three-minute limit throws.
    /// </summary>
    public string Play(string flags, params string[] commands) => Start(flags, false, commands).Result;

    /// <summary>Starts a run now (not when a pool thread is free, so the sleeps between runs hold); in real time
    /// (no --fixed-fps) when it must keep pace with another process.</summary>
    public Task<string> Start(string flags, bool realTime, params string[] commands)
    {
        // Without realTime the host steps at a fixed 60 frames a second, so "wait n" is measured
        // in game frames rather than wall time.
        var psi = new ProcessStartInfo("dotnet", $"\"{Path.Combine(AppContext.BaseDirectory, "Host.dll")}\" {(realTime ? "" : "--fixed-fps 60")} -- {flags}")
        {
            WorkingDirectory = Repo, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
        };
        psi.Environment["XDG_DATA_HOME"] = _data;
        var p = Process.Start(psi)!;
        // Both streams are drained before any command is written, so a full output pipe can't
        // stall the process mid-run.
        var err = p.StandardError.ReadToEndAsync();
        var output = p.StandardOutput.ReadToEndAsync();
        foreach (var c in commands) p.StandardInput.WriteLine(c);
        // Closing standard input marks the end of the command list.
        p.StandardInput.Close();
        return Task.Run(() =>
        {
            // A run that hangs has its whole process tree killed, and the exception names its
            // flags.
            using (p) if (!p.WaitForExit(TimeSpan.FromMinutes(3))) { p.Kill(true); throw new TimeoutException(flags); }
            // Errors are appended after the output, not interleaved, so assertions can only look
            // for text, not order across the two.
            return output.Result + err.Result;
        });
    }

    static string FindRepo()
    {
        // Walks up from the test binaries to the folder holding Ixvolor.slnx, which becomes the
        // host's working directory.
        for (var d = new DirectoryInfo(AppContext.BaseDirectory); d != null; d = d.Parent)
            if (File.Exists(Path.Combine(d.FullName, "Ixvolor.slnx"))) return d.FullName;
        throw new DirectoryNotFoundException("Ixvolor.slnx");
    }
}
