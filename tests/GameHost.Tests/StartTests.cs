using System.Text.RegularExpressions;

namespace GameHost.Tests;

public class StartTests
{
    [Fact]
    public void World_becomes_ready_with_the_plugins_loaded_and_SodApis_modules_started()
    {
        var (code, log) = Host.Run(Host.NewDir(), "--frames", "120");

        Assert.Equal(0, code);
        Assert.Contains("Loading [SOD API", log);
        Assert.True(Regex.Matches(log, @"Module \w+ started\.").Count > 20, log);
        Assert.DoesNotContain("failed to start", log);
        Assert.Contains("Loading [NewLife", log);
        Assert.Contains("Loading [CustomBuildings", log);
        Assert.DoesNotMatch(@"\[(Error|Warning) *: *(NewLife|CustomBuildings|SOD API)\]", log);
        Assert.Matches(@"World ready at frame \d+: Stand-in City", log);
        Assert.Contains("Plugins unloaded", log);
    }
}
