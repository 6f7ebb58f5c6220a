using System.Diagnostics;

namespace GameHost.Tests;

/// <summary>Starts examples/GameHost (built beside this project) as the README does, in a working folder of its own.</summary>
internal static class Host
{
    internal static Process Start(string workDir, params string[] args)
    {
        var dll = Path.Combine(AppContext.BaseDirectory.Replace(Path.Combine("tests", "GameHost.Tests"), Path.Combine("examples", "GameHost")), "GameHost.dll");
        Directory.CreateDirectory(workDir);
        var psi = new ProcessStartInfo("dotnet") { WorkingDirectory = workDir, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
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

    internal static string FreePort()
    {
        var probe = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        probe.Start();
        var port = ((System.Net.IPEndPoint)probe.LocalEndpoint).Port.ToString();
        probe.Stop();
        return port;
    }
}

/// <summary>A GameHost played as a player plays it: without --frames it runs in real time and takes commands (look,
/// press, answer, quit) on its standard input; its console lines are gathered.</summary>
internal sealed class Played : IDisposable
{
    private readonly Process _p;
    private readonly List<string> _lines = new();

    internal Played(params string[] args) : this(null, args) { }

    /// <summary>With NewLife's config file written first (lines of its [General] section, e.g. "CoopMode = SharedAgency").</summary>
    internal Played(string? newLife, string[] args)
    {
        var dir = Host.NewDir();
        if (newLife != null)
        {
            Directory.CreateDirectory(Path.Combine(dir, "run", "BepInEx", "config"));
            File.WriteAllText(Path.Combine(dir, "run", "BepInEx", "config", "com.alteno.newlife.cfg"), "[General]\n" + newLife + "\n");
        }
        _p = Host.Start(dir, args);
        _p.OutputDataReceived += (_, e) => { if (e.Data != null) lock (_lines) _lines.Add(e.Data); };
        _p.ErrorDataReceived += (_, e) => { if (e.Data != null) lock (_lines) _lines.Add(e.Data); };
        _p.BeginOutputReadLine();
        _p.BeginErrorReadLine();
    }

    internal void Do(string command) => _p.StandardInput.WriteLine(command);

    /// <summary>Waits for the count-th console line that holds the text.</summary>
    internal void WaitFor(string text, int count = 1)
    {
        var clock = Stopwatch.StartNew();
        while (Count(text) < count)
        {
            Assert.True(clock.Elapsed.TotalSeconds < 60 && !_p.HasExited, $"no \"{text}\" in:\n{Log}");
            Thread.Sleep(100);
        }
    }

    private int Count(string text) { lock (_lines) return _lines.Count(l => l.Contains(text)); }

    internal string Log { get { lock (_lines) return string.Join("\n", _lines); } }

    public void Dispose()
    {
        try { Do("quit"); } catch (IOException) { }
        if (!_p.WaitForExit(30_000)) _p.Kill(true);
        _p.Dispose();
    }
}
