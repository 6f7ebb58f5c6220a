/*
 * Runs the dating and partner side of the plugin and, in the same class, the hourly work
 * bookkeeping for a taken-over life. DeclareRomance opens the "romance" save slot, hooks the
 * hourly clock and a five-unit "dates" tick, and registers dialog options whose conditions read
 * per-citizen affection from that slot. Asking someone out stores a pending date, which DateTick
 * then drives: it sends the citizen to the place an hour early, counts time spent there together,
 * and either scores a good date or a stood-up date. The partner properties read and write the L
 * fields when L.IsActive and the romance state otherwise, so callers never branch themselves.
 * Release, SyncAccess and OnHour share TrustedIds, the own home, work and company ids, and the
 * Life held in _life.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using SodApi;
using UnityEngine;

namespace NewLife;

public sealed partial class Plugin : SodPlugin<Plugin>
{
    /// <summary>
    /// Falls back to NoRomance while _romance is still null, so anything read before DeclareRomance
    /// runs gets defaults instead of throwing.
    /// </summary>
    private RomanceState R => _romance?.Value ?? NoRomance;
    /// <summary>
    /// A PartnerId below zero is the "no partner" marker; any other value is cast straight to a
    /// CitizenRef.
    /// </summary>
    private SodApi.CitizenRef PartnerRef => L.IsActive ? L.Partner : R.PartnerId < 0 ? SodApi.CitizenRef.None : (SodApi.CitizenRef)R.PartnerId;
    private string PName => L.IsActive ? L.PartnerName : R.PartnerName;
    /// <summary>
    /// Every partner property below uses the L field when L.IsActive and the romance field
    /// otherwise; only the PTimeDay and PGiftDay setters save right away, while PMood and
    /// PEveningDay rely on a later save.
    /// </summary>
    private int PMood { get => L.IsActive ? L.PartnerMood : R.PartnerMood;
        set { if (L.IsActive) L.PartnerMood = value; else R.PartnerMood = value; } }
    private long PTimeDay { get => L.IsActive ? L.PartnerTimeDay : R.TimeDay;
        set { if (L.IsActive) L.PartnerTimeDay = value; else R.TimeDay = value; SavePartner(); } }
    private long PGiftDay { get => L.IsActive ? L.PartnerGiftDay : R.GiftDay;
        set { if (L.IsActive) L.PartnerGiftDay = value; else R.GiftDay = value; SavePartner(); } }
    private long PEveningDay { get => L.IsActive ? L.LastEveningDay : R.EveningDay;
        set { if (L.IsActive) L.LastEveningDay = value; else R.EveningDay = value; } }
    private string PBirthday => L.IsActive ? L.PartnerBirthday : R.Birthday;

    /// <summary>
    /// The identity lambdas write the already mutated value back through Update, which is how the
    /// in-place field changes get persisted.
    /// </summary>
    private void SavePartner() { if (L.IsActive) _life.Update(l => l); else _romance.Update(r => r); }

    private void DeclareRomance()
    {
        // The factory supplies a fresh RomanceState when the slot has nothing saved yet.
        _romance = Mod.Save.Slot<RomanceState>("romance", () => new RomanceState());
        SodApi.Sod.Time.HourChanged += t =>
        {
            // When L.IsActive, OnHour calls HomeLifeHour itself, so this handler only calls it
            // when no life is active; that avoids running it twice in one hour.
            if (!L.IsActive) HomeLifeHour(t.Current);
            PartnerVisits(t.Current.Hour);
        };
        // DateTick drives pending dates; it returns at once while DateWith is below zero.
        Mod.Ticks.Every(5.0, "dates", DateTick);
        DeclareDatingTalk();
        DeclarePlayerPartners();
    }

    // Affection 0..100. Strangers start at 0; it grows with talking and small gifts.
    private int Affection(int id) => R.Affection.TryGetValue(id, out var a) ? a : 0;
    /// <summary>
    /// The sum is clamped to 0..100, so 95 + 10 stores 100 and 3 − 4 stores 0. The game's like is
    /// set after the update, so it reflects the new value: 0.3 + 0.7 × 50 / 100 gives 0.65 at
    /// affection 50, and any failure there is swallowed.
    /// </summary>
    private void AddAffection(int id, int delta)
    {
        _romance.Update(r =>
        {
            // Clamped between 0 and 100, so repeated snubs never go below zero.
            r.Affection[id] = Math.Max(0, Math.Min(100, (r.Affection.TryGetValue(id, out var a) ? a : 0) + delta));
            return r;
        });
        // The game's own notion of like of the player.
        try { Relationships.SetLike(((SodApi.CitizenRef)id).Native, Sod.Player.Native, 0.3f + 0.7f * Affection(id) / 100f); } catch { }
    }

    /// <summary>
    /// Bands run 0–24, 25–49, 50–74 and 75 upward; for example, 50 reads "really likes you".
    /// </summary>
    private static string Feeling(int a) => a < 25 ? Lang.T("barely knows you") : a < 50 ? Lang.T("likes you") : a < 75 ? Lang.T("really likes you") : Lang.T("smitten with you");

    // Romantic options are offered only to people the player could date:
    // alive, not the player, not the person you are living as, not already your partner.
    private bool Datable(SodApi.CitizenRef c)
    {
        // Any exception while inspecting the citizen makes them not datable, so the romantic
        // options are hidden instead of failing.
        try
        {
            var h = c.Native;
            if (h == null || h.isDead || SodApi.Sod.Session.IsPlayer(h)) return false;
            if (L.IsActive && !L.Own && c.Id == L.Target.Id) return false; // don't date the person you are
            if (IsPartner(c)) return false;
            return true;
        }
        catch { return false; }
    }

    // Would the player be what this person is looking for?
    private static bool Attracted(Human h)
    {
        try
        {
            // A missing "attractedTo" or "gender" value, an empty wish list, or any exception all
            // count as attracted. Otherwise the player's gender string must appear among the
            // ToString forms of the wishes.
            var want = Native.Get(h, "attractedTo");
            var me = Native.Get(Player.Instance, "gender");
            if (want == null || me == null) return true;
            var wants = Native.Items(want).Select(x => x?.ToString()).ToList();
            return wants.Count == 0 || wants.Contains(me.ToString());
        }
        catch { return true; }
    }

    // The person this one is with; null if they are single.
    private static Human? TheirPartner(Human h) => Native.Get(h, "partner") as Human;

    /// <summary>
    /// Options form a ladder on affection: chat with anyone datable, a drink from 10, a compliment
    /// from 15, a date from 45 with none pending, and asking for a partnership after two good dates
    /// at 70. Chat, compliment and drink are offered once per citizen; date, ask, move-in and
    /// breakup have no Once and can repeat.
    /// </summary>
    private void DeclareDatingTalk()
    {
        Sod.Content.Dialog("romance-chat", Lang.TL("How's your day going?"))
            .When(t => Datable(t.Citizen))
            .Once(DialogOnce.PerCitizen).Priority(5)
            .OnChosen(ctx =>
            {
                var id = ctx.Citizen.Id;
                int a = Affection(id);
                // The reply depends on affection read before the +6: 50 or more is warm, 20–49
                // friendly, below 20 distant. The notice shows the feeling after the gain.
                ctx.Say(Lang.T("How's your day going?")).Reply(a >= 50 ? Lang.T("Better now that you're here.") : a >= 20 ? Lang.T("Not bad, thanks for asking!") : Lang.T("Fine, I guess. Do I know you?"))
                   .Then(() => { AddAffection(id, 6); Sod.Hud.Notify($"{ctx.Citizen.Name} {Feeling(Affection(id))}."); }).End();
            });

        Sod.Content.Dialog("romance-compliment", Lang.TL("You look really nice today."))
            .When(t => Datable(t.Citizen) && Affection(t.Citizen.Id) >= 15 && Attracted(t.Citizen.Native))
            .Once(DialogOnce.PerCitizen).Priority(5)
            .OnChosen(ctx =>
            {
                var id = ctx.Citizen.Id;
                // The chance of success is 40 + affection / 2 percent, using integer division: 55%
                // at 30 and 90% at 100. Success gives +10 and failure −4.
                bool flattered = _rng.Next(100) < 40 + Affection(id) / 2;
                ctx.Say(Lang.T("You look really nice today.")).Reply(flattered ? Lang.T("Oh! Thank you – that's sweet of you.") : Lang.T("Uh... thanks. I guess."))
                   .Then(() => AddAffection(id, flattered ? 10 : -4)).End();
            });

        // Money and location are checked only when the option is offered; the 15 Crows are taken
        // in Then, once the exchange finishes.
        Sod.Content.Dialog("romance-drink", Lang.TL("Can I buy you a drink? (15 Crows)"))
            .When(t => Datable(t.Citizen) && Affection(t.Citizen.Id) >= 10 && Sod.Player.Money >= 15 && AtEatery())
            .Once(DialogOnce.PerCitizen).Priority(6)
            .OnChosen(ctx =>
            {
                var id = ctx.Citizen.Id;
                ctx.Say(Lang.T("Can I buy you a drink?")).Reply(Lang.T("Sure, why not – thank you!"))
                   .Then(() => { OwnMoney(-15); AddAffection(id, 14); Sod.Hud.Notify($"{ctx.Citizen.Name} {Feeling(Affection(id))}.", NotifyStyle.Positive); }).End();
            });

        // Ask them out - at a nice place in the evening, and the happiness depends on keeping the promise.
        Sod.Content.Dialog("romance-date", Lang.TL("Would you like to go out with me sometime?"))
            .When(t => Datable(t.Citizen) && Affection(t.Citizen.Id) >= 45 && R.DateWith < 0 && Attracted(t.Citizen.Native))
            .Priority(8)
            .OnChosen(ctx =>
            {
                // The checks for a refusal run in this order: they already have a non-player
                // partner, someone else has claimed them, or there is no eatery. A date is stored
                // only when all three pass.
                var id = ctx.Citizen.Id;
                var h = ctx.Citizen.Native;
                var spouse = TheirPartner(h);
                if (spouse != null && !SodApi.Sod.Session.IsPlayer(spouse))
                {
                    ctx.Say(Lang.T("Would you like to go out with me sometime?"))
                       .Reply(Lang.F($"That's sweet, but I'm with {SodApi.GameExtensions.DisplayName(spouse)}.")).End();
                    return;
                }
                var other = ClaimedByOther(id);
                if (other != null)
                {
                    ctx.Say(Lang.T("Would you like to go out with me sometime?"))
                       .Reply(Lang.F($"Sorry – I'm seeing {other}.")).End();
                    return;
                }
                var place = DatePlaceNear(h);
                if (place == null) { ctx.Say(Lang.T("Would you like to go out with me sometime?")).Reply(Lang.T("I'd like that – but there's nowhere nice around here.")).End(); return; }
                // The label is "tonight" or "tomorrow", matching the minute NextEvening returns.
                var (minute, when) = NextEvening();
                ctx.Say(Lang.T("Would you like to go out with me sometime?")).Reply(Lang.F($"I'd love to! {place.name}, {when} at 19:00?"))
                   .Then(() =>
                   {
                       // DateOrdered starts false so DateTick sends the citizen ahead an hour
                       // early. The together timer is reset so time from an earlier date cannot
                       // count toward this one.
                       _romance.Update(r => { r.DateWith = id; r.DateMinute = minute; r.DatePlace = place.id; r.DatePlaceName = place.name; r.DateOrdered = false; return r; });
                   _dateTogetherSince = -1;
                       Sod.Hud.Notify(Lang.F($"A date with {ctx.Citizen.Name}: {place.name}, {when} at 19:00. Don't be late."), NotifyStyle.Positive);
                       Mod.Log.Info($"Dating: date with {ctx.Citizen.Name} at {place.name} ({when})");
                   }).End();
            });

        // A citizen with no entry in Dates counts as zero dates, which keeps them below the
        // required two.
        Sod.Content.Dialog("romance-ask", Lang.TL("Will you be my partner?"))
            .When(t => Datable(t.Citizen) && (R.Dates.TryGetValue(t.Citizen.Id, out var n) ? n : 0) >= 2 && Affection(t.Citizen.Id) >= 70)
            .Priority(9)
            .OnChosen(ctx =>
            {
                var id = ctx.Citizen.Id;
                ctx.Say(Lang.T("Will you be my partner?")).Reply(Lang.T("Yes! Of course I will."))
                   .Then(() => BecomePartners(id)).End();
            });

        // The home that must be valid is L.Home when L.IsActive and the player's own home
        // otherwise.
        Sod.Content.Dialog("romance-movein", Lang.TL("Move in with me?"))
            .When(t => IsPartner(t.Citizen) && !R.LivesWithYou && PMood >= 60 && (L.IsActive ? L.Home : SodApi.Sod.Player.Home).IsValid)
            .Priority(7)
            .OnChosen(ctx =>
            {
                ctx.Say(Lang.T("Move in with me?")).Reply(Lang.T("I thought you'd never ask!"))
                   .Then(() =>
                   {
                       _romance.Update(r => { r.LivesWithYou = true; return r; });
                       Sod.Hud.Notify(Lang.F($"{ctx.Citizen.Name} spends the nights at your place now."), NotifyStyle.Positive);
                   }).End();
            });

        // Not offered for the citizen whose id equals M.MarriedTo; only unmarried partners can be
        // dropped here.
        Sod.Content.Dialog("romance-breakup", Lang.TL("I think we should break up."))
            .When(t => IsPartner(t.Citizen) && M.MarriedTo != t.Citizen.Id)
            .Priority(1)
            .OnChosen(ctx =>
            {
                ctx.Say(Lang.T("I think we should break up.")).Reply(Lang.T("...What? Fine. Go."), true)
                   .Then(() => BreakUp(Lang.T("You broke up."))).End();
            });
    }

    // Places where you can sit down and talk (inside a building, eatery preset).
    private bool AtEatery()
    {
        // A missing address or preset gives an empty name, which matches no keyword and returns
        // false.
        try { return IsEateryPreset(Sod.Player.Address.Native?.addressPreset?.name ?? ""); }
        catch { return false; }
    }
    /// <summary>
    /// A preset counts as an eatery when any keyword occurs as a case-insensitive substring, so a
    /// name such as "CoffeeShop" matches.
    /// </summary>
    private static bool IsEateryPreset(string p) =>
        new[] { "Bar", "Diner", "FastFood", "Eatery", "Cafe", "Coffee" }
            .Any(w => p.IndexOf(w, StringComparison.OrdinalIgnoreCase) >= 0);

    // The nearest eatery to where this person lives.
    private NewAddress? DatePlaceNear(Human h)
    {
        // Distances are measured from the citizen's home building when it is valid, otherwise from
        // where they stand now.
        var home = h.Home();
        var near = home.IsValid && home.Building.IsValid ? home.Building.Position : h.transform.position;
        NewAddress? best = null; float bestDist = float.MaxValue;
        foreach (var a in Sod.World.Addresses)
        {
            try
            {
                // Addresses without a company or building are skipped, and so is any address that
                // throws during the checks.
                if (a?.company == null || a.building == null) continue;
                if (!IsEateryPreset(a.addressPreset?.name ?? "")) continue;
                var building = ((SodApi.AddressRef)a).Building;
                // An eatery whose building is invalid gets MaxValue/2. It loses to any measurable
                // eatery but still beats the starting MaxValue, so null comes back only when no
                // eatery qualifies.
                float d = building.IsValid ? Vector3.Distance(near, building.Position) : float.MaxValue / 2f;
                if (d < bestDist) { best = a; bestDist = d; }
            }
            catch { }
        }
        return best;
    }

    // The next evening minute (19:00) and its label.
    private static (long minute, string when) NextEvening()
    {
        // Example: at 15:30 the result is midnight + 1140, tonight. At 18:00 it is midnight + 1440
        // + 1140, tomorrow. The 17:00 cutoff leaves at least two hours' notice.
        const long evening = 19 * 60;
        var now = SodApi.Sod.Time.Now;
        var minuteNow = now.Hour * 60 + now.Minute;
        var start = now.AbsoluteMinute - minuteNow;   // midnight
        bool tonight = now.Hour < 17;                 // before 17:00: 19:00 tonight
        return (start + (tonight ? 0 : 1440) + evening,
                tonight ? Lang.T("tonight") : Lang.T("tomorrow"));
    }

    private void DateTick()
    {
        if (_romance == null || R.DateWith < 0 || !Sod.Player.IsReady) return;
        long now = Sod.Time.Now.AbsoluteMinute;
        // A single snapshot of the state; updates made later in this tick do not change date.
        var date = R;
        var partner = (SodApi.CitizenRef)date.DateWith;
        var person = partner.Native;
        // A dead or missing date partner cancels the date without any affection loss.
        if (person == null || person.isDead) { ClearDate(); return; }

        // An hour before: send them to the place
        if (!date.DateOrdered && now >= date.DateMinute - 60)
        {
            // DateOrdered is set even if GoTo throws, so the order is attempted only once.
            try { SodApi.CitizenOrders.GoTo(partner, AddressById(date.DatePlace)); } catch { }
            _romance.Update(r => { r.DateOrdered = true; return r; });
        }

        // From 19:00 be there: staying together for a while counts as a date
        if (now < date.DateMinute) return;
        // Both must be at the date address: the player's current address and the people present
        // there.
        bool together = Sod.Player.Address.IsValid && Sod.Player.Address.Id == date.DatePlace
                        && PeopleAt(date.DatePlace).Contains(date.DateWith);
        if (together)
        {
            if (_dateTogetherSince < 0) { _dateTogetherSince = now; Sod.Hud.Notify(Lang.F($"{partner.Name} is here. Enjoy the evening.")); }
            // The start time is kept across ticks; at least 30 game minutes together scores the
            // date.
            if (now - _dateTogetherSince >= 30) GoodDate(date.DateWith);
        }
        else if (now > date.DateMinute + 120)
        {
            // A stand-up is judged only after 21:00, two hours past the date minute, and only on a
            // tick when the two are not together. It costs 30 affection.
            AddAffection(date.DateWith, -30);
            Sod.Hud.Notify(Lang.F($"You stood {partner.Name} up. They won't forget that."), NotifyStyle.Negative);
            Mod.Log.Info($"Dating: stood up {partner.Name}");
            ClearDate();
        }
    }

    /// <summary>
    /// Adds 15 affection and bumps the date count, then reads the count back for the notice. The
    /// partner hint appears under the same two-date, 70-affection rule that unlocks "romance-ask".
    /// </summary>
    private void GoodDate(int id)
    {
        var name = NameOf(id);
        AddAffection(id, 15);
        _romance.Update(r => { r.Dates[id] = (r.Dates.TryGetValue(id, out var n) ? n : 0) + 1; return r; });
        int n2 = R.Dates[id];

        Sod.Hud.Notify(Lang.F($"A lovely evening with {name}. ({n2} good date{(n2 == 1 ? "" : "s")}{(n2 >= 2 && Affection(id) >= 70 ? Lang.T(" – maybe ask them to be your partner?") : "")})"), NotifyStyle.Positive);
        Mod.Log.Info($"Dating: good date with {name} ({n2})");

        if (L.IsActive)
        {
            // The player's partner may find out - and their mood drops.
            if (L.Partner.IsValid && L.Partner.Id != id && _rng.Next(100) < 30)
                ChangeMood(-25, Lang.F($"{PartnerFirstName} heard about your evening with {name}!"));
        }
        // Clearing the date last lets the code above still read the date fields.
        ClearDate();
    }
    private void ClearDate()
    {
        // Every field goes back to its -1 or empty marker, and DateOrdered is reset, so the next
        // date starts clean.
        _romance.Update(r => { r.DateWith = -1; r.DateMinute = -1; r.DatePlace = -1; r.DatePlaceName = ""; r.DateOrdered = false; return r; });
        _dateTogetherSince = -1;
    }

    /// <summary>
    /// When L.IsActive, the new partner replaces any previous one on L, and the old partner loses
    /// trusted access. Otherwise the romance state takes the new partner, with LivesWithYou reset.
    /// In both cases mood starts at 80 and the birthday is read as a string, empty if missing.
    /// </summary>
    private void BecomePartners(int id)
    {
        var h = ((SodApi.CitizenRef)id).Native;
        var name = NameOf(id);
        var bday = Native.Get(h, "birthday")?.ToString() ?? "";

        if (L.IsActive)
        {
            if (L.Partner.IsValid && L.Partner.Id != id)
            {
                TrustedIds.Remove(L.Partner.Id);   // the old partner is not "yours" any more
                Sod.Hud.Notify(Lang.F($"It's over with {L.PartnerName}."), NotifyStyle.Negative);
            }
            L.Partner = (SodApi.CitizenRef)id;
            L.PartnerName = name;
            L.PartnerMood = 80;
            L.PartnerBirthday = bday;
            _life.Update(l => l);
        }
        else
            _romance.Update(r => { r.PartnerId = id; r.PartnerName = name; r.PartnerMood = 80; r.Birthday = bday; r.LivesWithYou = false; return r; });

        // Runs after the partner is stored, so the like sync and the panel see the new partner.
        SyncPartnerLike();
        RefreshPanel();
        GiveCredit(10, Lang.T("found love"));
        Sod.Hud.Notify(Lang.F($"You and {name} are together now. Spend time with them, bring gifts, be home in the evening."), NotifyStyle.Positive);
        Mod.Log.Info($"Dating: partners with {name}");
    }

    /// <summary>
    /// Release works in order. It records the life, then restores the player's appearance and
    /// relationships while the player object exists, unhides the target and sends them home. It
    /// then replaces the Life and re-syncs access, perks and panel for the empty state.
    /// </summary>
    private void Release()
    {
        Mod.Log.Info($"Release key pressed (identity active={L.IsActive})");
        if (!L.IsActive) return;
        if (L.Own) { Sod.Hud.Notify(Lang.T("This is your own life – there's no one to walk away from. (Quit your job: Ctrl+Alt+J.)")); return; }
        RememberLife();
        LeaveLifeCredit();
        // The Life is captured before _life.Value is replaced, because the undo steps below still
        // need its Trust, Target and Home.
        var life = L;
        if (Sod.Player.Native != null)
        {
            Mod.Log.Info("Appearance restored: " + Appearance.Restore(Sod.Player.Native));
            Mod.Log.Info("Relationships: " + Relationships.Undo(life.Trust, Sod.Player.Native));
        }
        HideOriginal(life.Target, false);
        SodApi.CitizenOrders.GoTo(life.Target, life.Home);
        Sod.Hud.Notify(Lang.F($"You walk away from the life of {life.Name}."), NotifyStyle.Negative);
        _life.Value = new Life();
        SyncAccess();
        ApplyPerks(false);
        RefreshPanel();

        // If you were doing something before taking a life over, you're back to it now.
        if (_start.Value.Path == "own" && _start.Value.OwnLife != null)
        {
            // OwnLife is cleared after it is restored, so a later Release cannot restore it a
            // second time.
            _life.Value = _start.Value.OwnLife;
            _start.Update(s => { s.OwnLife = null; return s; });
            SyncAccess();
            ApplyPerks(true);
            RefreshPanel();
            Sod.Hud.Notify(Lang.F($"You are yourself again{(IsPaidJob(L.JobTitle) ? " – " + Format.Job(L.JobTitle) : "")}."));
            Mod.Log.Info("Start: back to your own life");
        }
        if (IsDetective)
        {
            EnforceCrimes(Lang.T("back to the detective"));
            Sod.Hud.Notify(Lang.T("You are the detective again."));
            Mod.Log.Info("Start: back to the detective's life");
        }
    }
    /// <summary>
    /// Does nothing until the world is ready; each panel shows only when _panelOpen is set and its
    /// own mode (active life, detective) applies.
    /// </summary>
    private void RefreshPanel() { if (Sod.Game.IsWorldReady) { if (L.IsActive && _panelOpen) _panel.Show(); else _panel.Hide(); if (_detPanel != null) { if (IsDetective && _panelOpen) _detPanel.Show(); else _detPanel.Hide(); } } }

    // The people the player trusts, and the player's own home, workplace and company, for access.
    private void SyncAccess()
    {
        // Rebuilt from scratch each call, so trust from a released life or a dropped partner never
        // lingers.
        TrustedIds.Clear();
        if (L.IsActive && _relations.Value)
        {
            foreach (var t in L.Trust) TrustedIds.Add(t.HumanId);
            // A partner gets access only while their mood is at or above TrustLimit, so this has
            // to be re-run when the mood changes.
            if (L.Partner.IsValid && L.PartnerMood >= TrustLimit) TrustedIds.Add(L.Partner.Id);   // the invite rule for partners
        }
        // Priority for the home id: the active life's home, then the detective's home, else -1.
        OwnHomeId = L.IsActive && L.Home.IsValid ? L.Home.Id : IsDetective && _start.Value.DetectiveHome.IsValid ? _start.Value.DetectiveHome.Id : -1;
        OwnWorkId = L.IsActive && L.Work.IsValid ? L.Work.Id : -1;
        OwnCompanyId = L.IsActive ? EmployerId(L) : -1;
        ApplySharedHomeAccess();
    }

    /// <summary>The company id of the life's employer; -1 if unemployed.</summary>
    internal static int EmployerId(Life life)
    {
        try
        {
            // The workplace's company is tried first, then the target's job employer; -1 when
            // neither exists or reading them throws.
            var c = life.Work.IsValid ? life.Work.Native?.company : null;
            c ??= life.Target.Native?.job?.employer;
            return c != null ? c.companyID : -1;
        }
        catch { return -1; }
    }

    private void OnHour(SodApi.TimeTickArgs t)
    {
        // Skips catch-up jumps longer than a day, so a long skip does not flood pay and warnings.
        if (!L.IsActive || !Sod.Player.IsReady || (t.IsCatchUp && t.Elapsed > 24)) return;
        var life = L;
        if (!life.StallChecked) FindStallFor(life);   // the stall is usually set up after the start
        // WorkedThisHour is consumed and cleared each hour, so it counts only for the hour in
        // which it was set.
        bool atWork = AtWork(life) || life.WorkedThisHour;
        life.WorkedThisHour = false;
        bool shiftHour = IsShiftHour(t.Current);
        if (shiftHour)
        {
            // On the first shift hour, the task count is recorded so ShiftReview can compare it
            // against later counts.
            if (life.ShiftHours == 0) life.ShiftTasksStart = life.TasksToday;
            life.ShiftHours++;
            if (atWork) life.ShiftHoursAtWork++;
            // Pay accrues only for hours at work. The warning is limited to once per day by
            // WarnedToday and is skipped for people who run their own business.
            if (atWork) life.UnpaidWage += life.HourlyWage;
            else if (!life.WarnedToday && !RunsOwnBusiness)
            {
                life.WarnedToday = true;
                Sod.Hud.Notify(Lang.F($"{life.Name} should be at work ({(HasStall(life) ? Lang.F($"your stall on {life.StallStreet}") : life.Work.IsValid ? life.Work.Name : Lang.T("out on the street"))}). No work, no pay."));
            }
        }
        // payday: hand over the payments due at the quitting hour
        if (life.UnpaidWage > 0 && t.Current.Hour == (int)System.Math.Ceiling(life.ShiftEnd) % 24)
        {
            // Pay is handed over at hour ceil(ShiftEnd) mod 24: a ShiftEnd of 17.5 pays at 18, and
            // 24 pays at 0.
            SodApi.Sod.Player.AddMoney(life.UnpaidWage);
            life.TotalEarned += life.UnpaidWage;
            life.UnpaidWage = 0;
        }
        // The first non-shift hour after counted shift hours triggers the review.
        if (!shiftHour && life.ShiftHours > 0) ShiftReview(life);

        HomeLifeHour(t.Current);
        RevealSecrets();
        CareerHour(t.Current, shiftHour && atWork);
        CreditHour(t.Current, shiftHour, atWork);
        // Writes the mutated life back as a whole, after every hourly step has run.
        _life.Update(_ => life);
    }

    // At the work hour and during the work schedule - counted so a statement can say how much of
    // the shift was actually at the workplace (and how much was not).
    private bool IsShiftHour(SodApi.GameDate now)
    {
        var life = L;
        if (!IsPaidJob(life.JobTitle)) return false;  // business owners don't punch a timesheet
        if (!life.Work.IsValid && FindJob(life.JobTitle) == null) return false;
        float nowH = now.Hour + now.Minute / 60f;
        // Night shift: after midnight counts as part of yesterday's shift.
        bool nightHour = life.ShiftStart > life.ShiftEnd && nowH < life.ShiftEnd;
        var day = nightHour ? Yesterday(now) : now.Weekday.ToString();
        if (!IsWorkday(day)) return false;
        float h = nowH;   // fractional hours
        if (life.ShiftStart <= life.ShiftEnd)
            return h >= life.ShiftStart && h < life.ShiftEnd;  // day shift
        return h >= life.ShiftStart || h < life.ShiftEnd;      // night shift
    }

    private static string Yesterday(SodApi.GameDate now)
    {
        // Returns the previous entry in WeekdayNames, wrapping from the first entry to the last; a
        // weekday not found comes back unchanged.
        int i = System.Array.FindIndex(WeekdayNames, n => string.Equals(n, now.Weekday.ToString(), StringComparison.OrdinalIgnoreCase));
        return i >= 0 ? WeekdayNames[(i + 6) % 7] : now.Weekday.ToString();
    }

    private bool IsWorkday(string day)
    {
        // An empty WorkDays list means every day except Saturday and Sunday; matching is
        // case-insensitive.
        var days = L.WorkDays;
        return days.Count > 0
            ? days.Exists(d => string.Equals(d, day, StringComparison.OrdinalIgnoreCase))
            : !string.Equals(day, "Saturday", StringComparison.OrdinalIgnoreCase) && !string.Equals(day, "Sunday", StringComparison.OrdinalIgnoreCase);
    }
    private bool IsWorkday(SodApi.GameDate now) => IsWorkday(now.Weekday.ToString());

    private void DumpAppearance() // debug: nearest citizen + the player.
    {
        // Uses the nearest non-player citizen within 10 units, and each call overwrites the file.
        var h = SodApi.Sod.World.NearestCitizen(SodApi.Sod.Player.Position, 10f, false);
        var path = Path.Combine(Mod.DataDir, "appearance-members.txt");
        File.WriteAllText(path, Appearance.Dump(h, Sod.Player.Native) + Relationships.Dump(h) + DumpWorkplace() + DumpCredit() + DumpProperty() + DumpOfficeBoard() + DumpPhotos() + DumpTitles() + DumpAgency() + DumpCaseBoard() + DumpComputers() + DumpNoteText() + DumpMap() +
            DumpCameras() + DumpHiddenCamera() + DumpCoop() + DumpMapIcon() + DumpJobNoteLook() + DumpBusiness() + DumpRomance() + TogetherLine() + DumpFreeze() + DumpSecurity() + DumpPets() + DumpDecor() + DumpPlaces() + DumpOutfits() + DumpGuns());
        SodApi.Sod.Hud.Notify($"Appearance members written to {path}");
    }
}
