namespace SodApi;

/// <summary>
/// Making a citizen speak or bark, asked of the issuing mod's handle so a failed ask
/// is attributed rather than vanishing.
/// </summary>
internal static class CitizenSpeech
{
    private static Human Npc(ModContext mod, CitizenRef citizen, string what)
    {
        if (!MainThreadQueue.IsMain)
        {
            // The key includes `what`, so Say and Bark each warn on their own.
            mod.Log.Once("speech-offmain:" + what,
                $"{what} must be called on the main thread; the call was ignored.",
                BepInEx.Logging.LogLevel.Warning);
            return null;
        }
        // Players, player bodies and dead citizens give null, and both callers then return false.
        if (!GameState.WorldReady || !citizen.IsValid || citizen.IsPlayer) return null;
        var h = citizen.Native;
        return h == null || CitizenGame.IsPlayerBody(h) || h.isDead ? null : h;
    }

    internal static bool Say(ModContext mod, CitizenRef citizen, LocalizedText text, bool shout)
    {
        mod ??= ModRegistry.Unknown;
        if (text == null) return false;
        Human h = Npc(mod, citizen, "CitizenRef.Say");
        if (h == null) return false;
        bool ok;
        // A throw from the game is routed to WorldGuard.Fail and becomes false.
        try { ok = CitizenGame.Say(h, text.Resolve(), shout); }
        catch (Exception e) { ok = WorldGuard.Fail(e, false, "CitizenRef.Say"); }
        // Shared with the other peers unless this is a mirrored call or the mod is local-only.
        if (!ExecScope.InMirror && mod.Coop != CoopPolicy.ClientSide)
            CitizenSync.ShareSay(citizen.Id, text, shout, 0);
        return ok;
    }

    internal static bool Bark(ModContext mod, CitizenRef citizen, SpeechController.Bark bark)
    {
        mod ??= ModRegistry.Unknown;
        Human h = Npc(mod, citizen, "CitizenRef.Bark");
        if (h == null) return false;
        // The shared-write check comes before any network send or local bark.
        if (!SharedWrites.Allow(mod, "CitizenRef.Bark")) return false;
        // A client sends the bark to the peers instead of playing it locally, and returns the send
        // result.
        if (Sod.Session.IsClient) return CitizenSync.SendBark(citizen.Id, (int)bark);
        if (CitizenGame.IsSodMpClient) return false;
        try { return CitizenGame.Bark(h, (int)bark); }
        catch (Exception e) { return WorldGuard.Fail(e, false, "CitizenRef.Bark"); }
    }
}
