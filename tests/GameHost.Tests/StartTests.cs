using System.Text.RegularExpressions;

namespace GameHost.Tests;

public class StartTests
{
    [Fact]
    public void World_becomes_ready_with_SodApis_modules_started()
    {
        var (code, log) = Host.Run(Host.NewDir(), "--frames", "120");

        Assert.Equal(0, code);
        Assert.Contains("Loading [SOD API", log);
        Assert.True(Regex.Matches(log, @"Module \w+ started\.").Count > 20, log);
        Assert.DoesNotContain("failed to start", log);
        Assert.Matches(@"World ready at frame \d+: Stand-in City", log);
        Assert.Contains("Plugins unloaded", log);
    }
}
