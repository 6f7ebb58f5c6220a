/*
 * Runs the co-op "Together" features: moving into another player's home, business partnerships
 * that split a shop's daily takings, and swapping social credit and perks while the player lives
 * as an NPC. OnTogetherMsg dispatches incoming messages by Kind. An "-ask" message opens a confirm
 * popup whose answer goes back to the sender and, on yes, applies local state through MoveIn or
 * StartBizPartner. Shared state lives in _together and is changed through Update lambdas that
 * mutate and return the value. Partner shares build up in Owed until DeliverOwed can reach the
 * partner, and TogetherTick retries that. The credit methods park the player's own credit and perk
 * count in L and restore them on leaving.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using BepInEx;
using BepInEx.Unity.IL2CPP;
using HarmonyX = HarmonyLib.Harmony;
using SodApi;
using UnityEngine;
using UnityEngine.UI;
using Il2CppInterop.Runtime.Attributes;
using Il2CppInterop.Runtime.Injection;

namespace NewLife;

public sealed partial class Plugin : SodPlugin<Plugin>
{
    //Üzenet az útitársnak – Together
    void OnTogetherMsg(PlayerRef from, TogetherMsg m)
    {
        // Messages from the local player and anything arriving before the player is ready are
        // dropped. The key identifies the sender in the Housemates, partner and owner fields.
        if (from.IsLocal || !Sod.Player.IsReady) return;
        var key = KeyOf(from);
        switch (m.Kind)
        {
            case "movein-ask":
                // A player who already lives with someone declines automatically with no popup, so
                // nobody holds two shared homes at once.
                if (Tg.LivesWithKey.Length > 0)
                {
                    _togetherMsg.ToPlayer(from, new TogetherMsg("movein-no", MyName, -1, 0, ""));
                    return;
                }
                // Being the sender's partner only changes the wording of the prompt. The move-in
                // itself is identical.
                var isPartner = R.PlayerPartnerKey == key;
                _bizPopup = Sod.Hud.Confirm(isPartner
                        ? Lang.F($"{from.Name} asks you to move in together")
                    : Lang.F($"{from.Name} asks you to move in ({m.Text})"),
                                              Lang.F($"You get the keys and the code to {m.Text}; it counts as your home – you sleep there, your pets live there, you're never trespassing and you can redecorate it. Your own home stays yours: you can move out again any time."),
                    yes =>
                    {
                        // The reply goes out before MoveIn runs, so the host hears "yes" even if
                        // MoveIn then fails to find the address.
                        _togetherMsg.ToPlayer(from, new TogetherMsg(yes ? "movein-yes" : "movein-no", MyName, -1, 0, ""));
                        if (yes) MoveIn(key, from.Name ?? "", m.AddressId);
                    },
                    Lang.T("Move in"), Lang.T("No, thanks"));
                break;
            case "movein-yes":
                // Host side: housemates are keyed by player key, so a repeated yes overwrites the
                // name instead of adding a duplicate.
                _together.Update(x => { x.Housemates[key] = from.Name ?? ""; return x; });
                Sod.Hud.Notify(Lang.F($"{from.Name} moves in with you."), NotifyStyle.Good);
                Mod.Log.Info($"Together: {from.Name} moved in");
                break;
            case "movein-no":
                Sod.Hud.Notify(Lang.F($"{from.Name} would rather not move in."), NotifyStyle.Info);
                break;
            case "moveout":
                _together.Update(x => { x.Housemates.Remove(key); return x; });
                Sod.Hud.Notify(Lang.F($"{from.Name} moved out."), NotifyStyle.Info);
                break;
            case "sendout":
                // A send-out request is obeyed only from the host we actually live with. From
                // anyone else it is ignored.
                if (Tg.LivesWithKey == key)
                    MoveOut(Lang.F($"{from.Name} asked you to move out – you're back in your own home."));
                break;
            case "bizp-ask":
                // Someone who already half-owns a business declines automatically.
                if (Tg.PartnerBizId >= 0)
                {
                    _togetherMsg.ToPlayer(from, new TogetherMsg("bizp-no", MyName, -1, 0, ""));
                    return;

                }
                _bizPopup = Sod.Hud.Confirm(
                    Lang.F($"{from.Name} offers you half of {m.Text}"),
                    Lang.T("Business partners: you get the keys, half of every day's takings, and while you're there you serve the customers too. Either of you can end it."),
                    yes =>
                    {
                        _togetherMsg.ToPlayer(from, new TogetherMsg(yes ? "bizp-yes" : "bizp-no", MyName, -1, 0, ""));
                        if (yes) StartBizPartner(key, from.Name ?? "", m.AddressId, m.Text);
                    },
                    Lang.T("Shake on it"), Lang.T("No, thanks"));
                break;
            case "bizp-yes":
                // The owner may have lost the business since asking. In that case the yes is
                // ignored. Otherwise Owed is reset, so undelivered money from any earlier partner
                // is dropped.
                if (!HasBusiness) return;
                _together.Update(x => { x.BizPartnerKey = key; x.BizPartnerName = from.Name ?? ""; x.Owed = 0; return x; });
                _lastPublished = "";
                Sod.Hud.Notify(Lang.F($"{from.Name} is your business partner now: half of {B.Name}'s takings go to them."),
                    NotifyStyle.Good);
                Mod.Log.Info($"Together: {from.Name} is a business partner");
                break;
            case "bizp-no":
                Sod.Hud.Notify(Lang.F($"{from.Name} said no."), NotifyStyle.Info);
                break;
            case "bizp-end":
                EndBizPartnership(key, Lang.F($"{from.Name} ended your business partnership."));
                break;
            case "bizp-share":
                // Only positive shares from the owner of the business we half-own are credited.
                // Stray or zero-amount messages are ignored.
                if (Tg.PartnerBizOwnerKey != key || m.Amount <= 0) break;
                OwnMoney(m.Amount);
                _together.Update(x => { x.EarnedTotal += m.Amount; return x; });
                Sod.Hud.Notify(Lang.F($"+{m.Amount:N0} Crows – your half of {m.Text}'s takings."), NotifyStyle.Good);
                break;
        }
    }

    void MoveIn(string hostKey, string hostName, int addressId)
    {
        var home = AddressById(addressId);
        if (!home.IsValid) { Sod.Hud.Notify(Lang.T("That home can't be found."), NotifyStyle.Bad); return; }
        // The previous home is captured before anything changes, so MoveOut can put it back.
        var old = Sod.Player.Home;
        bool added = false;
        // The shared home is added to the game's owned list only if it is not already there. The
        // added flag lets MoveOut remove only what was added here, so an apartment the player
        // already owned stays owned. Any failure is swallowed and leaves added false.
        try
        {
            var pl = Player.Instance;
            var nativeHome = home.Native;
            if (pl != null && nativeHome != null && !pl.apartmentsOwned.Contains(nativeHome))
            {
                pl.apartmentsOwned.Add(nativeHome);
                added = true;
            }
        }
        catch
        {
        }
        _together.Update(x =>
        {
            x.LivesWithKey = hostKey; x.LivesWithName = hostName; x.SharedHome = home; x.OldGameHome = old; x.AddedToOwned = added; return x;
        });
        Sod.Player.AddKey(home);
        Sod.Player.AddPasscode(home);
        // Sets the game's home pointer first, then SyncAccess runs with the updated _together
        // state.
        ApplyGameHome(home);
        SyncAccess();
        _lastPublished = "";
        Sod.Hud.Notify(Lang.F($"You moved in with {hostName}: {home.Name} is your home now."), NotifyStyle.Good);
        Mod.Log.Info($"Together: moved in with {hostName} at {home.Name} (#{home.Id})");
    }

    void MoveOut(string why)
    {
        var t = Tg;
        // Not living with anyone makes this a no-op, so repeated send-outs do nothing.
        if (t.LivesWithKey.Length == 0) return;
        try
        {
            var pl = Player.Instance;
            var nativeAddr = t.SharedHome.Native;
            if (pl != null && nativeAddr != null && t.AddedToOwned) pl.apartmentsOwned.Remove(nativeAddr);
            // With no valid old home, the game's home is set to null rather than left on the
            // shared one.
            if (pl != null) pl.home = t.OldGameHome.IsValid ? t.OldGameHome.Native : null;
        }
        catch (Exception e) { Mod.Log.Info($"Together: move out: {e.Message}"); }
        // The saved state is cleared even if the native restore above threw.
        _together.Update(x =>
        {
            x.LivesWithKey = ""; x.LivesWithName = ""; x.SharedHome = default; x.OldGameHome = default; x.AddedToOwned = false; return x;
        });
        SyncAccess();
        _retryAt.Clear();
        _lastPublished = "";
        Sod.Hud.Notify(why, NotifyStyle.Info);
    }

    void ApplyGameHome(AddressRef home)
    {
        try
        {
            var pl = Player.Instance;
            if (pl != null && home.Native != null) pl.home = home.Native;
        }
        catch (Exception e) { Mod.Log.Info($"Together: home: {e.Message}"); }
        // _retryAt is cleared whenever the game's home changes, here and in MoveOut.
        _retryAt.Clear();
    }

    void ApplySharedHomeAccess()
    {
        // Guards against being called before _together exists.
        if (_together == null)
            return;

        // OwnHomeId only changes while a shared home is valid. Otherwise it keeps its current
        // value.
        if (Tg.SharedHome.IsValid)
            OwnHomeId = Tg.SharedHome.Id;
    }

    // Üzlettárs – Together
    void StartBizPartner(string ownerKey, string ownerName, int addressId, string bizName)
    {
        var a = AddressById(addressId);
        // The partnership is recorded even if the address lookup failed. Keys and passcode are
        // only granted for a valid address.
        _together.Update(x => { x.PartnerBizId = addressId; x.PartnerBizName = bizName ?? ""; x.PartnerBizOwnerKey = ownerKey; x.PartnerBizOwnerName = ownerName; return x; });
        PartnerBizId = addressId;
        if (a.IsValid)
        {
            Sod.Player.AddKey(a);
            Sod.Player.AddPasscode(a);
        }
        _lastPublished = "";
        Sod.Hud.Notify(Lang.F($"You and {ownerName} are partners in {bizName}: half of the takings are yours."), NotifyStyle.Good);
    }

    void EndBizPartnership(string otherKey, string why)
    {
        bool changed = false;
        // Both roles are checked. The other player may be our partner, in a business we own, or
        // the owner of the business we half-own. Both are cleared if both match. The empty-key
        // guard stops an empty key from matching the empty defaults.
        if (Tg.BizPartnerKey == otherKey && otherKey.Length > 0)
        {
            // Resetting Owed drops any share not yet delivered to this partner.
            _together.Update(x => { x.BizPartnerKey = ""; x.BizPartnerName = ""; x.Owed = 0; return x; });
            changed = true;
        }
        if (Tg.PartnerBizOwnerKey == otherKey && otherKey.Length > 0) // az övé (neked)
        {
            _together.Update(x =>
            {
                x.PartnerBizId = -1; x.PartnerBizName = ""; x.PartnerBizOwnerKey = ""; x.PartnerBizOwnerName = ""; return x;
            });
            PartnerBizId = -1;
            changed = true;
        }
        // Nothing is published or announced when the key matched neither role.
        if (!changed) return;
        _lastPublished = "";
        Sod.Hud.Notify(why, NotifyStyle.Info);
    }

    bool BizPartnerInShop
    {
        get
        {
            // Only an owner with a partner, in multiplayer, can have the partner in the shop.
            if (!HasBusiness || Tg.BizPartnerKey.Length == 0 || !Sod.Session.IsMultiplayer) return false;
            var p = PlayerByKey(Tg.BizPartnerKey);
            if (!p.IsValid) return false;
            try
            {
                var info = Sod.Players.Get(p);
                // True when the partner's current address is this business's unit. Any exception
                // counts as "not here".
                return info.IsValid && info.IsLoaded && info.Address.IsValid && info.Address.Id == B.Unit.Id;
            }
            catch { return false; }
        }
    }

    /// <summary>
    /// Integer halving drops the odd coin, so a till of 101 gives a share of 50. No partner, no
    /// business or an empty till gives 0.
    /// </summary>
    int PartnerShareOf(int till) =>
        HasBusiness && Tg.BizPartnerKey.Length > 0 && till > 0 ? till / 2 : 0;

    void SendPartnerShare(int share)
    {
        if (share <= 0) return;
        // The share is added to Owed before delivery, so failed or impossible deliveries pile up
        // and go out together later.
        _together.Update(x => { x.Owed += share; return x; });
        DeliverOwed();
    }

    // Üzenet az útitársnak – Together
    void DeliverOwed()
    {
        var t = Tg;
        if (t.Owed <= 0 || t.BizPartnerKey.Length == 0 || !HasBusiness) return;
        var other = PlayerByKey(t.BizPartnerKey);
        // An offline partner leaves the amount in Owed for TogetherTick to retry.
        if (!other.IsValid) return;                       // amikor visszatér, kijön
        // The amount is snapshotted. If sending throws, the early return keeps Owed intact.
        int owed = t.Owed;
        try { _togetherMsg.ToPlayer(other, new TogetherMsg("bizp-share", MyName, B.Unit.Id, owed, B.Name)); }
        catch (Exception e) { Mod.Log.Info($"Together: share: {e.Message}"); return; }
        // Owed is zeroed only after a successful send. SharedTotal counts what has actually been
        // delivered.
        _together.Update(x => { x.Owed = 0; x.SharedTotal += owed; return x; });
        Mod.Log.Info($"Together: sent {owed} to the business partner {t.BizPartnerName}");
    }

    void TogetherTick()
    {
        // The periodic retry for shares that could not be delivered earlier.
        if (_together == null || !Sod.Session.IsMultiplayer || !Sod.Player.IsReady) return;
        DeliverOwed();
    }

    bool ShowPartnerBusiness()
    {
        var t = Tg;
        // Returns false when there is no partnership or another popup is open, so the caller can
        // fall back to something else.
        if (t.PartnerBizId < 0 || PopupBusy) return false;
        var unit = AddressById(t.PartnerBizId);
        var text = Lang.F($"You have half of {t.PartnerBizName} – {t.PartnerBizOwnerName} runs it. Half of every day's takings come to you at closing time (so far {t.EarnedTotal:N0} Crows). While you're there, you serve the customers too.");
        _bizPopup = Sod.Hud.Popup(t.PartnerBizName, text,
            new[] { Lang.T("Close"), Lang.T("Show the way") },
            i => { if (i == 1 && unit.IsValid && unit.Native != null) PlotRoute(unit.Native, t.PartnerBizName); });
        return true;
    }

    // Helyzetek – Together
    IEnumerable<int> TogetherPlaces()
    {
        // Yields at most one id: the business we half-own.
        if (Tg.PartnerBizId >= 0) yield return Tg.PartnerBizId;
    }

    string TogetherLine()
    {
        var t = Tg;
        // Builds a multi-line status dump. A missing Housemates map is treated as empty.
        return "== Together (co-op)\n"
            + $"  lives with {(t.LivesWithKey.Length > 0 && t.SharedHome.IsValid ? $"{t.LivesWithName} at {t.SharedHome.Name} #{t.SharedHome.Id} (old home {(t.OldGameHome.IsValid ? t.OldGameHome.Name : "none")})" : "-")}, housemates {string.Join(", ", (t.Housemates ?? new()).Values)}\n"
            + $"  business partner {(t.BizPartnerKey.Length > 0 ? t.BizPartnerName : "-")} (owed {t.Owed}, sent {t.SharedTotal}), half of {(t.PartnerBizId >= 0 ? $"{t.PartnerBizName} #{t.PartnerBizId} with {t.PartnerBizOwnerName}" : "-")} (earned {t.EarnedTotal})\n";
    }

    void DeclareCreditPerLife()
    {
        // Loads the "lives" save slot, creating an empty LifeMemory when none exists.
        _memory = Mod.Save.Slot("lives", () => new LifeMemory());
        // Flipping the option while living as an NPC swaps credit at once. The player's own life,
        // an inactive life or an unready player are skipped.
        _creditPerLife.OnChanged(on =>
        {
            if (!L.IsActive || L.Own || !Sod.Player.IsReady) return;
            if (on) EnterLifeCredit(L.Target.Native);
            else LeaveLifeCredit();
            _panel.Refresh();
        }, Run.SessionBound);
    }

    void RememberLife()
    {
        if (!L.IsActive) return;
        var l = L;
        // WorkDays is copied into a new list, so later edits to the live life do not change the
        // saved one.
        var saved = new SavedLife
        {
            Secrets = l.Secrets ?? new(),
            SecretsRolled = l.SecretsRolled,
            PartnerMood = l.PartnerMood,
            JobTitle = l.JobTitle,
            Work = l.Work,
            ShiftStart = l.ShiftStart,
            ShiftEnd = l.ShiftEnd,
            WorkDays = new List<string>(l.WorkDays),
            WorkCode = l.WorkCode,
            HourlyWage = l.HourlyWage,
            Promotions = l.Promotions,
            CareerPoints = l.CareerPoints,
            TotalEarned = l.TotalEarned,
            LastLived = Sod.Time.Now.DayIndex,
        };
        // Saved by target id, so each NPC keeps one memory and a later save replaces the earlier
        // one.
        _memory.Update(m => { m.Lives[l.Target.Id] = saved; return m; });
        Mod.Log.Info($"Memory: kept {l.Name}'s life ({l.JobTitle}, {l.Secrets?.Count ?? 0} secrets, mood {l.PartnerMood})");
    }

    // Visszatérünk a szerepbe 
    bool RecallLife(Life life)
    {
        // Returns false with the life untouched when this NPC was never saved.
        if (!_memory.Value.Lives.TryGetValue(life.Target.Id, out var saved)) return false;
        life.Secrets = saved.Secrets ?? new();
        life.SecretsRolled = saved.SecretsRolled;
        life.PartnerMood = saved.PartnerMood;
        // Job fields are restored only if a job title was saved. Promotions, points and earnings
        // are restored regardless.
        if (!string.IsNullOrEmpty(saved.JobTitle))
        {
            life.JobTitle = saved.JobTitle; life.Work = saved.Work;
            life.ShiftStart = saved.ShiftStart; life.ShiftEnd = saved.ShiftEnd;
            life.WorkDays = new List<string>(saved.WorkDays ?? new()); life.WorkCode = saved.WorkCode ?? "";
            life.HourlyWage = saved.HourlyWage;
        }
        life.Promotions = saved.Promotions;
        life.CareerPoints = saved.CareerPoints;
        life.TotalEarned = saved.TotalEarned;
        Mod.Log.Info($"Memory: {life.Name} picks up where you left (day {saved.LastLived}: {life.JobTitle}, {life.Secrets.Count} secrets, mood {life.PartnerMood})");
        return true;
    }

    long CurrentCredit()
    {
        try
        {
            var gc = GameplayController.Instance;
            // -1 means the controller is missing or unreadable. Callers treat any negative value
            // as "unknown".
            return gc == null ? -1L : Convert.ToInt64(gc.socialCredit);
        }
        catch { return -1L; }
    }

    long Threshold(int level)
    {
        // Any failure, such as a missing controller, yields 0.
        try { return Convert.ToInt64(GameplayController.Instance.GetSocialCreditThresholdForLevel(level)); }
        catch { return 0L; }
    }

    bool SetCredit(long value, string why)
    {
        var gc = GameplayController.Instance;
        if (gc == null) return false;
        // Negative values are clamped to 0. Values above int range are clamped for the setter,
        // e.g. 3,000,000,000 becomes 2,147,483,647.
        value = Math.Max(0L, value);
        long before = CurrentCredit();
        int target = (int)Math.Min(int.MaxValue, value);
        try
        {
            gc.SetSocialCredit(target);
            // Success is judged by reading the value back. On a mismatch it falls through to the
            // next method.
            if (CurrentCredit() == target)
            {
                Mod.Log.Info($"Credit set {before} → {target} ({why}, SetSocialCredit, level {SafeLevel(gc)})");
                return true;
            }
        }
        catch (Exception e) { Mod.Log.Info($"Credit: SetSocialCredit failed ({e.Message}), writing the field"); }
        try
        {
            var field = Native.Get(gc, "socialCredit");
            // The value is converted to the field's runtime type, or int if unreadable. A value
            // above int range with an int field throws here, and the AddSocialCredit path runs
            // instead.
            var boxed = Convert.ChangeType(value, field?.GetType() ?? typeof(int));
            if (Native.Set(gc, "socialCredit", boxed) && CurrentCredit() == value)
            {
                Mod.Log.Info($"Credit set {before} → {value} ({why}, field)");
                return true;
            }
        }
        catch (Exception e) { Mod.Log.Info($"Credit: field write failed ({e.Message}), using AddSocialCredit"); }
        try
        {
            // Last resort: the difference is added, clamped to int range. It reports true even if
            // the final credit does not equal value.
            long delta = value - CurrentCredit();
            if (delta != 0L) gc.AddSocialCredit((int)Math.Max(int.MinValue, Math.Min(int.MaxValue, delta)), false, why);
            Mod.Log.Info($"Credit set {before} → {CurrentCredit()} ({why}, AddSocialCredit)");
            return true;
        }
        catch (Exception e) { Mod.Log.Warning($"Credit: could not set ({e.Message})"); return false; }
    }

    static int SafeLevel(GameplayController gc)
    {
        try { return gc.GetCurrentSocialCreditLevel(); } catch { return -1; }
    }

    long StartCredit(Human npc, Life life)
    {
        // Paid jobs map the hourly wage to a level of 1 + wage/12, clamped to 1..6. A wage of 30
        // gives level 3, and 100 gives 6. Unpaid lives start at level 1.
        int level = IsPaidJob(life.JobTitle)
            ? Math.Max(1, Math.Min(6, 1 + life.HourlyWage / 12))
            : 1;
        long lo = Threshold(level), hi = Threshold(level + 1);
        // Seeding from the target id gives the same NPC the same starting credit every time.
        var rng = new System.Random(life.Target.Id * 31 + 5);
        // The start falls in the lower 60% of the level's band, e.g. lo 100 and hi 200 give 100 to
        // 159. An empty or inverted band, as when both thresholds fail to 0, gives lo.
        long start = hi > lo ? lo + (long)((hi - lo) * rng.NextDouble() * 0.6) : lo;
        Mod.Log.Info($"Credit: {life.Name} starts at level {level} ({start})");
        return start;
    }

    void EnterLifeCredit(Human npc)
    {
        // A non-negative OwnCredit means the swap has already happened. Swapping again would
        // overwrite the stored own credit with the NPC's.
        if (!_creditPerLife.Value || !L.IsActive || L.OwnCredit >= 0L) return;
        long own = CurrentCredit();
        if (own < 0L) return;
        // Credit remembered from an earlier stint as this NPC wins over a freshly generated start.
        long theirs = _memory.Value.Credit.TryGetValue(L.Target.Id, out var remembered) ? remembered : StartCredit(npc, L);
        L.OwnCredit = own;
        // The perk count marks a boundary: perks past this index belong to the life and are split
        // off on leaving.
        L.OwnPerkCount = Perks().Count;
        // An identity update persists the fields just changed on L.
        _life.Update(l => l);
        if (LifePerks.TryGetValue(L.Target.Id, out var kept))
        {
            // Kept perks are appended after the player's own, beyond OwnPerkCount, so
            // LeaveLifeCredit takes them away again.
            foreach (var perk in kept) AddPerk(perk);
            Mod.Log.Info($"Perks: {kept.Count} of {L.Name}'s perks back");
        }
        if (SetCredit(theirs, Lang.F($"living as {L.Name}")))
        {
            var (lv, fill, _) = CreditLevel();
            Sod.Hud.Notify(Lang.F($"Social credit is now {L.Name}'s: level {lv} ({fill}). Yours ({own}) waits for you."), NotifyStyle.Info);
        }
    }

    void LeaveLifeCredit()
    {
        if (!L.IsActive || L.OwnCredit < 0L) return;
        long theirs = CurrentCredit();
        // The NPC's credit is remembered only when it could be read.
        if (theirs >= 0L)
            _memory.Update(m => { m.Credit[L.Target.Id] = theirs; return m; });
        long value = L.OwnCredit;
        var perks = Perks();
        if (L.OwnPerkCount >= 0 && perks.Count > L.OwnPerkCount)
        {
            var kept = perks.Skip(L.OwnPerkCount).ToList();
            LifePerks[L.Target.Id] = kept;
            // Removes from the end down to the boundary so the remaining indices stay valid.
            for (int i = perks.Count - 1; i >= L.OwnPerkCount; i--) RemovePerkAt(i);
            Mod.Log.Info($"Perks: {kept.Count} perk(s) stay with {L.Name} ({string.Join(", ", kept.Select(PerkName))}); you keep {L.OwnPerkCount}");
        }
        // -1 marks "not swapped" for both fields, re-arming EnterLifeCredit.
        L.OwnCredit = -1L;
        L.OwnPerkCount = -1;
        _life.Update(l => l);
        SetCredit(value, Lang.T("back to your own life"));
        Mod.Log.Info($"Credit: {L.Name} keeps {theirs}; yours is back ({value})");
    }

    /// <summary>
    /// The perk list is read by field name from the gameplay controller.
    /// </summary>
    static object PerkList() => Native.Get(GameplayController.Instance, "socialCreditPerks");

    static List<object> Perks() => Native.Items(PerkList()).ToList();

    void AddPerk(object perk)
    {
        // Add is looked up by reflection on the list's runtime type. Failures are logged, not
        // thrown.
        try { PerkList()?.GetType().GetMethod("Add")?.Invoke(PerkList(), new[] { perk }); }
        catch (Exception e) { Mod.Log.Warning($"Perks: add failed: {e.Message}"); }
    }

    void RemovePerkAt(int index)
    {
        try { PerkList()?.GetType().GetMethod("RemoveAt")?.Invoke(PerkList(), new object[] { index }); }
        catch (Exception e) { Mod.Log.Warning($"Perks: remove failed: {e.Message}"); }
    }

    static string PerkName(object perk)
    {
        // The first non-null of these fields names the perk. Unity objects report their object
        // name.
        foreach (var field in new[] { "preset", "name", "buff", "type", "effect" })
        {
            var v = Native.Get(perk, field);
            if (v != null) return v is UnityEngine.Object o ? o.name : v.ToString();
        }
        // With none of those fields set, falls back to ToString, or "?" for null.
        return perk?.ToString() ?? "?";
    }
}
