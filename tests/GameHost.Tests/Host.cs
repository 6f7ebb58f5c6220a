using System.Diagnostics;

namespace GameHost.Tests;

/// <summary>Starts examples/GameHost (built beside this project) as the README does, in a working folder of its own.</summary>
internal static class Host
{
    internal static Process Start(string workDir, params string[] args)
    {
        var dll = Path.Combine(AppContext.BaseDirectory.Replace(Path.Combine("tests", "GameHost.Tests"), Path.Combine("examples", "GameHost")), "GameHost.dll");
        Directory.CreateDirectory(workDir);
        var psi = new ProcessStartInfo("dotnet") { WorkingDirectory = workDir, RedirectStandardOutput = true, RedirectStandardError = true };
        psi.ArgumentList.Add(dll);
        foreach (var a in args) psi.ArgumentList.Add(a);
        return Process.Start(psi)!;
    }

    internal static (int Code, string Log) Run(string workDir, params string[] args)
    {
        using var p = Start(workDir, args);
        var err = p.StandardError.ReadToEndAsync();
        var log = p.StandardOutput.ReadToEnd();
        Assert.True(p.WaitForExit(120_000), "the host did not stop");
        return (p.ExitCode, log + err.Result);
    }

    internal static string NewDir() => Path.Combine(Path.GetTempPath(), "gamehost-" + Guid.NewGuid().ToString("N"));
}
