/*
 * Lets two co-op players share a home or a business, with each arrangement agreed between them. A
 * saved slot records who lives with whom and who shares a business. Citizen actions send a
 * TogetherMsg to the other player's game, and leaving or ending also changes this player's state
 * at once. Once save data is ready, the shared home, partner business id and access are applied,
 * and TogetherTick runs on a repeating timer.
 */
using System;
using System.Text.Json;
using SodApi;

namespace NewLife;

// Co-op players who live together or run a business together: a shared home, housemates and business
// partnerships, each agreed between the two players.
public sealed partial class Plugin
{
    /// <summary>
    /// Falls back to NoTogether before the slot is declared, so callers never have to check for
    /// null.
    /// </summary>
    private TogetherState Tg => _together?.Value ?? NoTogether;

    private void DeclareCoopLife()
    {
        _together = Mod.Save.Slot("together", () => new TogetherState());
        // Runs after save data is loaded, because the shared home can only be applied once the
        // world and slot hold their values.
        WhenDataReady("together", () =>
        {
            PartnerBizId = Tg.PartnerBizId;
            if (Tg.SharedHome.IsValid) ApplyGameHome(Tg.SharedHome);
            SyncAccess();
        });
        // Clears the partner business id so it cannot carry over into the next world that loads.
        Sod.Game.WorldUnloaded += _ => PartnerBizId = -1;
        // Drops any message whose kind is missing or 16 characters or longer, or whose amount is
        // beyond plus or minus 1,000,000.
        _togetherMsg = Mod.Net.Message<TogetherMsg>("together").Validate((from, m) => m != null && m.Kind != null && m.Kind.Length < 16 && Math.Abs(m.Amount) <= 1000000)
            .Handle((from, m) => OnTogetherMsg(from, m));

        // Only offered while this player lives alone. MyHome returns an invalid address once
        // LivesWithKey is set, which also hides this action.
        Sod.Content.Action("together-movein", Lang.TL("Ask them to move in with you")).Targets(ActionTargets.Citizens).Priority(8)
            .When(t => IsCoopPlayer(t) && MyHome().IsValid && Tg.LivesWithKey.Length == 0 && (!Tg.Housemates.ContainsKey(CoopKeyOf(t))))
            .Long(1, Lang.TL("Asking")).OnCompleted(ctx =>
            { var p = Sod.Session.PlayerOf(((ActionTarget)ctx).Citizen.Native); var h = MyHome();
              _togetherMsg.ToPlayer(p, new TogetherMsg("movein-ask", MyName, h.Id, 0, h.Name));
              Sod.Hud.Notify(Lang.F($"You asked {p.Name} to move in with you. Waiting for an answer…")); });
        Sod.Content.Action("together-moveout", Lang.TL("Move out")).Targets(ActionTargets.Citizens).Priority(2)
            .When(t => IsCoopPlayer(t) && Tg.LivesWithKey.Length > 0 && CoopKeyOf(t) == Tg.LivesWithKey)
            .Long(1, Lang.TL("Packing")).OnCompleted(ctx => { var p = Sod.Session.PlayerOf(((ActionTarget)ctx).Citizen.Native); _togetherMsg.ToPlayer(p, new TogetherMsg("moveout", MyName, -1, 0, "")); MoveOut(Lang.F($"You moved out of {Tg.SharedHome.Name}.")); });
        Sod.Content.Action("together-sendout", Lang.TL("Ask them to move out")).Targets(ActionTargets.Citizens).Priority(2)
            .When(t => IsCoopPlayer(t) && Tg.Housemates.ContainsKey(CoopKeyOf(t)))
            .Long(1, Lang.TL("Saying it")).OnCompleted(ctx =>
            { var p = Sod.Session.PlayerOf(((ActionTarget)ctx).Citizen.Native); var key = KeyOf(p);
              _togetherMsg.ToPlayer(p, new TogetherMsg("sendout", MyName, -1, 0, ""));
              // The housemate is removed here at once, without waiting for a reply from the other
              // game.
              _together.Update(x => { x.Housemates.Remove(key); return x; });
              Sod.Hud.Notify(Lang.F($"{p.Name} moves out.")); });

        // A business partnership between two players, offered by the one who has a business.
        Sod.Content.Action("together-bizpartner", Lang.TL("Offer them half of your business")).Targets(ActionTargets.Citizens).Priority(7)
            .When(t => IsCoopPlayer(t) && HasBusiness && Tg.BizPartnerKey.Length == 0)
            .Long(1, Lang.TL("Asking")).OnCompleted(ctx => { var t = (ActionTarget)ctx; var p = Sod.Session.PlayerOf(t.Citizen.Native);
                _togetherMsg.ToPlayer(p, new TogetherMsg("bizp-ask", MyName, B.Unit.Id, 0, B.Name));
                Sod.Hud.Notify(Lang.F($"You offered {p.Name} half of {B.Name}. Waiting for an answer…")); });
        // Shown for either side of a partnership: the player who gave half away, or the player who
        // holds the half of someone else's business.
        Sod.Content.Action("together-bizend", Lang.TL("End the business partnership")).Targets(ActionTargets.Citizens).Priority(1)
            .When(t => IsCoopPlayer(t) && (CoopKeyOf(t) == Tg.BizPartnerKey || CoopKeyOf(t) == Tg.PartnerBizOwnerKey))
            .Long(1, Lang.TL("Saying it")).OnCompleted(ctx => { var p = Sod.Session.PlayerOf(((ActionTarget)ctx).Citizen.Native);
                _togetherMsg.ToPlayer(p, new TogetherMsg("bizp-end", MyName, -1, 0, ""));
                EndBizPartnership(KeyOf(p), Lang.F($"You and {p.Name} are no longer business partners.")); });

        Mod.Ticks.Every(10, Lang.T("living together"), TogetherTick);
    }

    private string MyName => Sod.Session.LocalPlayer.Name ?? Lang.T("Someone");

    /// <summary>
    /// Checks in this order: living with someone gives no home, then the life's home, then the
    /// detective start's home, then the game's own player home.
    /// </summary>
    private AddressRef MyHome() => Tg.LivesWithKey.Length > 0 ? default
        : L.IsActive && L.Home.IsValid ? L.Home
        : IsDetective && _start.Value.DetectiveHome.IsValid ? _start.Value.DetectiveHome : Sod.Player.Home;

    /// <summary>
    /// Returns the first player whose key matches, or PlayerRef.None for an empty key, no match or
    /// a failed lookup.
    /// </summary>
    private static PlayerRef PlayerByKey(string key)
    {
        if (string.IsNullOrEmpty(key)) return PlayerRef.None;
        try { foreach (var p in Sod.Players.All) { var r = p.Ref; if (r.IsValid && KeyOf(r) == key) return r; } } catch { }
        return PlayerRef.None;
    }
}
