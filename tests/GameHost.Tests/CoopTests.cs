namespace GameHost.Tests;

public class CoopTests
{
    [Fact]
    public void Two_hosts_complete_the_handshake_and_pass_a_message()
    {
        var port = Host.FreePort();
        using var host = Host.Start(Host.NewDir(), "--frames", "3000", "--host", port);
        var hostLog = host.StandardOutput.ReadToEndAsync();
        var (code, clientLog) = Host.Run(Host.NewDir(), "--frames", "900", "--join", port);
        Assert.True(host.WaitForExit(120_000));

        Assert.Equal(0, code);
        Assert.Equal(0, host.ExitCode);
        Assert.Contains("[Net] Co-op session started: host #1", hostLog.Result);
        Assert.Contains("[Net] Player 2 runs SOD API", hostLog.Result);
        Assert.Contains("[Net] Co-op session started: client #2", clientLog);
        Assert.Contains("[Net] Player 1 runs SOD API", clientLog);
        // The host's settings reach the client as a SOD API net message.
        Assert.Matches(@"Host settings received: [1-9]\d* applied", clientLog);
    }

    [Fact]
    public void A_player_asks_the_other_to_be_partners_answered_no_then_yes_and_to_move_in_and_they_share_an_agency_and_get_engaged_and_see_each_others_pets()
    {
        var port = Host.FreePort();
        // NewLife's own test keys (Ctrl+Alt+Shift+6: a test kit with 1,000 Crows) pay for the office and its upgrade.
        using var host = new Played("CoopMode = SharedAgency\nTestKeys = true", new[] { "--host", port });
        using var client = new Played("TestKeys = true", new[] { "--join", port });
        foreach (var p in new[] { host, client }) { p.WaitFor("[Popup] Shadows of Doubt as a life sim"); p.Do("answer 0"); }
        // The host's player looks at player 2's body and presses the action "Ask to be partners" (Primary, E).
        host.WaitFor("Player 2 has a body in this world.");
        host.Do("look Player 2");
        host.WaitFor("[Look] Player 2");
        host.Do("press E");
        client.WaitFor("[Popup] Partners get keys");
        client.Do("answer 0");
        host.WaitFor("[Note] Player 2 said no.");
        host.Do("press E");
        client.WaitFor("[Popup] Partners get keys", 2);
        client.Do("answer 1");
        host.WaitFor("Dating: partners with player Player 2");
        client.WaitFor("Dating: partners with player Player 1");
        // Then to move in: the client keeps its new home in its own save.
        host.Do("press E");
        client.WaitFor("[Popup] You get the keys");
        client.Do("answer 1");
        client.WaitFor("Together: moved in with Player 1");
        Assert.DoesNotContain("Save slot 'together'", client.Log);
        // A shared agency: the host buys the empty office at its corkboard ("Buy this unit"), the client buys an upgrade there
        // ("Office upgrades", F) and the host's office has it.
        host.Do("press Ctrl+Alt+Shift+Alpha6");
        host.WaitFor("[Note] Test kit");
        foreach (var p in new[] { host, client }) { p.Do("go Halden & Co"); p.Do("look Corkboard"); p.WaitFor("[Look] Corkboard"); }
        host.Do("press E");
        host.WaitFor("[Popup] Halden & Co in Harbour Offices is empty and for sale");
        host.Do("answer 1");
        host.WaitFor("Office bought: Detective Agency");
        client.Do("press Ctrl+Alt+Shift+Alpha6");
        client.WaitFor("[Note] Test kit");
        client.Do("press F");
        client.WaitFor("[Popup] • Filing system: one more open case");
        client.Do("answer 1");
        client.WaitFor("Filing system done");
        client.WaitFor("[Popup] • Filing system: one more open case – done");
        client.Do("answer 0");
        host.Do("answer 0");
        host.Do("press F");
        host.WaitFor("• Filing system: one more open case – done");
        // The agency window (E at the corkboard, closed with Ctrl+Alt+C): the host's shows the clients' new requests, and
        // player 2's shows the same.
        host.Do("answer 0");
        host.Do("press E");
        host.WaitFor("[Window] Detective Agency – Requests");
        client.Do("press E");
        client.WaitFor("[Window] Detective Agency – Requests");
        Assert.Equal(host.Log.Split('\n').Last(l => l.StartsWith("[Window] Detective Agency")), client.Log.Split('\n').Last(l => l.StartsWith("[Window] Detective Agency")));
        foreach (var p in new[] { host, client }) p.Do("press Ctrl+Alt+C");
        // The test kit held an engagement ring: the host proposes to player 2 (Propose, E), who says yes.
        host.Do("look Player 2");
        host.WaitFor("[Look] Player 2", 2);
        host.Do("press E");
        client.WaitFor("[Popup] Engaged, you marry at a church");
        client.Do("answer 1");
        host.WaitFor("Marriage: engaged to player Player 2");
        client.WaitFor("Marriage: engaged to player Player 1");
        Assert.DoesNotContain("Save slot 'marriage'", client.Log);
        // Pets: each adopts a cat at the shelter (F on it, 60 Crows), goes home, and sees the other player's cat there.
        client.Do("press Ctrl+Alt+Shift+Alpha6");
        client.WaitFor("[Note] Test kit", 2);
        foreach (var p in new[] { host, client })
        {
            p.Do("go Paws & Claws Pet Shop & Shelter");
            p.Do("look NewLife pet cat");
            p.WaitFor("[Look] NewLife pet cat");
            p.Do("press F");
            p.WaitFor("is yours – and comes home with you.");
            p.Do("go Apartment 2B");
        }
        // The other player's cat shows once their animals' snapshot has come (four a second, real time): looked for again
        // until then.
        foreach (var p in new[] { host, client })
            for (int i = 0; i < 10 && !p.Log.Contains("[Look] NewLife teammate's cat"); i++) { p.Do("look NewLife teammate's cat"); Thread.Sleep(3000); }
        foreach (var p in new[] { host, client }) p.WaitFor("[Look] NewLife teammate's cat");
    }
}
