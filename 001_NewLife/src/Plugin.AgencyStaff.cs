using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using BepInEx;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Injection;
using SodApi;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace NewLife;

public sealed partial class Plugin : SodPlugin<Plugin>
{
    // ---------------------------------------------------------------- life

    // What the people in the agency office get up to while the player is
    // elsewhere: sickness, complaints about pay, a tail blown by carelessness,
    // a stopped break-in – and people walking out when they're fed up
    void StaffEvents()
    {
        var today = Sod.Time.Now.DayIndex;
        var bosses = Secretary();
        // A snapshot, because a quit below removes staff from the live list mid-loop.
        foreach (var s in _office.Value.Staff.Where(x => x.Status == "staff").ToList())
        {
            // taken ill for a day
            if (_rng.Next(100) < 3)
            {
                _office.Update(o => { s.SickDay = today; return o; });
                var msg = Lang.F($"{s.Name} called in sick today.");
                // Mailing is only tried when there is a secretary who isn't the sick one. Without
                // one, or if the mail fails, the player is notified directly.
                if (bosses == null || bosses == s || !MailPlayer(bosses.CitizenId, Lang.T("Sick today"), msg + " – " + FirstName(bosses)))
                {
                    AgencyNotify(msg, NotifyStyle.Info);
                }
                Mod.Log.Info("Staff life: " + msg);
            }
            else
            {
            // asking for a raise when underpaid and unhappy
            if (MoodOn && s.Mood < 65 && s.DailyWage < Fair(s) * 1.1 && today - s.RaiseAskedDay >= 7 && _rng.Next(100) < 8)
            {
                // The step is 10 times 15% of the wage over ten, never less than
                // one step. Math.Round rounds halves to even, so a wage of 100 gives 1.5, which
                // rounds to 2 steps, and a wage of 20 gives 0.3, which rounds to 0 and is lifted
                // to the one-step floor. This is only reached when mood is under 65, pay is under
                // 110% of fair and at least seven days have passed since the last ask.
                var ask = Math.Max(10, (int)Math.Round(s.DailyWage * 0.15 / 10.0) * 10);
                _office.Update(o => { s.RaiseAskedDay = today; s.RaiseAsk = ask; return o; });
                Mod.Log.Info($"Staff life: {s.Name} asks for +{ask}");
                var who = s;
                Ring(Lang.F($"{s.Name} asks for a raise"),
                     () => AskRaise(who),
                     m => Lang.F($"{who.Name} would like to talk about a raise (+{ask} Crows a day). – {FirstName(m)}"),
                     () => { });
            }

            // assistant slips up
            if (s.Role == "assistant" && s.TailId >= 0 && _rng.Next(100) < 6)
            {
                var hurt = _rng.Next(100) < 30;
                // Read now, because StopTail below blanks TailName.
                var name = s.TailName;
                _office.Update(o =>
                {
                    AddLog(s, Lang.F($"{Clock()} – {name} spotted me, I had to back off{(hurt ? Lang.T(" (got hurt)") : "")}"));
                    // Hurt means off tomorrow rather than today.
                    if (hurt) { s.SickDay = today + 1; }
                    return o;
                });
                StopTail(s, "spotted");
                ChangeMood(s, -8, Lang.T("spotted while tailing"));

                AgencyNotify(Lang.F($"{s.Name} was spotted tailing {name} and had to back off{(hurt ? Lang.T(" – hurt, off tomorrow") : "")}."), NotifyStyle.Warning);
            }

            // a guard on duty stops a break-in at night
            if (s.Role == "guard" && _rng.Next(100) < 4)
            {
                _office.Update(o =>
                {
                    AddLog(s, Lang.F($"{Clock()} – stopped a break-in last night"));
                    return o;
                });
                ChangeMood(s, 3, Lang.T("stopped a break-in"));
                ChangeReputation(2, Lang.T("your guard stopped a break-in"));

                AgencyNotify(Lang.F($"{s.Name} stopped a break-in at the office last night."), NotifyStyle.Success);
            }

            // gets a better offer and walks out – gone from the payroll (and, if
            // not hired by the player, kept from being offered again)
            if (MoodOn && s.Mood < 30 && _rng.Next(100) < 15)
            {
                _office.Update(o =>
                {
                    o.Staff.Remove(s);
                    // Only people the player didn't hire are barred from coming back.
                    if (!s.Hired) { o.Dismissed.Add(s.CitizenId); }
                    return o;
                });
                RestoreTitle(s);
                ReleaseCasesOf(s);
                // Set on every departure from the payroll, as in DailyMood.
                _photoSyncIn = 1;
                AgencyNotify(Lang.F($"{s.Name} got a better offer and quit."), NotifyStyle.Warning);
                Mod.Log.Info($"Staff life: {s.Name} quit (mood {s.Mood})");
            }
          }
        }
    }

    // someone who wants more money is a lot better kept than let go

    void AskRaise(StaffMember s)
    {
        // The same ask can arrive twice, from the ring and from the office queue. Every answer
        // zeroes RaiseAsk, so a second popup returns here, as does one for someone who has already
        // quit.
        if (s.RaiseAsk <= 0 || !_office.Value.Staff.Contains(s)) { return; }
        var ask = s.RaiseAsk;
        _phonePopup = Sod.Hud.Popup(Lang.F($"{s.Name} – a raise?"),
                                    Lang.F($"{s.Name} asks for {ask} Crows more a day ({s.DailyWage} → {s.DailyWage + ask}).\nMood: {MoodName(s.Mood)} ({s.Mood})."),
                                    new[] { Lang.T("Not now"), Lang.F($"Yes, +{ask}") },
                                    i =>
                                    {
                                        // When MaySpend refuses, this falls through to the refusal
                                        // branch, mood penalty included.
                                        if (i == 1 && MaySpend(Lang.T("give raises")))
                                        {
                                            // This runs before the wage is raised, so an unset
                                            // FairWage is seeded from the old wage and the raise
                                            // counts as above fair.
                                            WageMood(s, s.DailyWage, s.DailyWage + ask);
                                            _office.Update(o => { s.DailyWage += ask; s.RaiseAsk = 0; return o; });
                                            Sod.Hud.Notify(Lang.F($"{s.Name} now earns {s.DailyWage} a day – and is pleased."), NotifyStyle.Success);
                                        }
                                        else
                                        {
                                            _office.Update(o => { s.RaiseAsk = 0; return o; });
                                            ChangeMood(s, -8, Lang.T("raise refused"));
                                            Sod.Hud.Notify(Lang.F($"{s.Name} is disappointed."), NotifyStyle.Warning);
                                        }
                                    });
    }

    // pending raise asks come up when the player is at the office,
    // like requests and offers

    void PendingRaises()
    {
        // Only one raise is queued, and only into an empty queue, so asks come up one per visit.
        if (!InOffice || _calls.Count > 0) { return; }
        var s = _office.Value.Staff.FirstOrDefault(x => x.RaiseAsk > 0 && x.Status == "staff");
        if (s != null) { var who = s; _calls.Enqueue(() => AskRaise(who)); }
    }

    // ---------------------------------------------------------------- reputation

    int Rep => HasOffice ? _office.Value.Reputation : 0;

    // 0 nobody, 1 somebody, 2 the office, 3 someone to see
    static int RepLevel(int rep) => rep < 80 ? (rep < 50 ? (rep >= 20 ? 1 : 0) : 2) : 3;
    string RepLine() => Lang.F($"Reputation: {Lang.T(RepNames[RepLevel(Rep)])} ({Rep}/100)");

    /// <summary>
    /// Ranges from 3 to 5 open cases.
    /// </summary>
    int MaxOpen => MaxOpenCases + (RepLevel(Rep) >= 2 ? 1 : 0) + (Has("filing") ? 1 : 0);
    /// <summary>
    /// Ranges from 3 to 5 offers.
    /// </summary>
    int OffersPerDay => 3 + (RepLevel(Rep) >= 2 ? 1 : 0) + (RepLevel(Rep) >= 3 ? 1 : 0);
    /// <summary>
    /// 1.0, 1.2, 1.4 or 1.6 by level.
    /// </summary>
    double PayFactor => 1.0 + 0.2 * RepLevel(Rep);

    // what a case like this does for your name when solved – the dirty ones most
    static int RepFor(ClientCase c) => c.Kind switch
    {
        "find" => 5, "visit" => 3, "ask" => 4, "item" => 4,
        "background" => 5, "affair" => 7, "murder" => 15, "kidnap" => 10, "burglary" => 6, "pet" => 3,
        _ => 3,
    };

    void ChangeReputation(int delta, string why)
    {
        if (!HasOffice || delta == 0) { return; }
        var before = Rep;
        // Reputation is clamped to 0–100, and a level notice appears only when the level changes.
        var after = Math.Max(0, Math.Min(100, before + delta));
        _office.Update(o => { o.Reputation = after; return o; });
        Mod.Log.Info($"Reputation {before} → {after} ({why})");
        var was = RepLevel(before);
        var now = RepLevel(after);
        if (now > was)
        {
            Sod.Hud.Notify(Lang.F($"Your agency is now {Lang.T(RepNames[now])} – better pay{(now >= 1 ? Lang.T(", new kinds of requests") : "")}{(now >= 2 ? Lang.T(", more clients") : "")}."), NotifyStyle.Success);
        }
        else if (now < was)
        {
            Sod.Hud.Notify(Lang.F($"Your agency's name slipped: {Lang.T(RepNames[now])}."), NotifyStyle.Warning);
        }
    }

    // the kinds of request clients bring at the agency's current reputation
    List<string> UnlockedKinds()
    {
        var k = new List<string> { "find", "visit", "ask" };
        // Unlike MoodOn, a missing pets setting means off.
        if (_petsOn != null && _petsOn.Value) { k.Add("pet"); }
        var rep = RepLevel(Rep);
        if (rep >= 1) { k.Add("item"); k.Add("background"); }
        if (rep >= 2) { k.Add("affair"); }
        return k;
    }

    static string MoodName(int mood) => mood >= 75 ? Lang.T("Happy") : (mood >= 50 ? Lang.T("Content") : (mood >= 30 ? Lang.T("Unhappy") : Lang.T("Fed up")));
    /// <summary>
    /// An unset fair wage (0 or less) falls back to the current wage, which makes the pay ratio
    /// 1.0.
    /// </summary>
    static int Fair(StaffMember s) => s.FairWage > 0 ? s.FairWage : s.DailyWage;

    // somebody unhappy may just not be where they're meant to be
    bool Slacking(StaffMember s) => MoodOn && s.Mood < 40 && _rng.Next(100) < (60 - s.Mood) >> XpLevel(s);

    void ChangeMood(StaffMember? s, int delta, string why)
    {
        if (s == null || delta == 0 || !MoodOn) { return; }
        var before = s.Mood;
        var after = Math.Max(0, Math.Min(100, before + delta));
        _office.Update(o =>
        {
            s.Mood = after;
            // The first mood change also fixes the fair wage at the current pay.
            if (s.FairWage <= 0) { s.FairWage = s.DailyWage; }
            return o;
        });
        Mod.Log.Info($"Mood: {s.Name} {before} → {after} ({why})");
        // Notifications fire only when mood crosses 40, not on every change.
        if (before >= 40 && after < 40) { Sod.Hud.Notify(Lang.F($"{s.Name} is unhappy ({why})."), NotifyStyle.Warning); }
        else if (before < 40 && after >= 40) { Sod.Hud.Notify(Lang.F($"{s.Name} is happier again."), NotifyStyle.Info); }
    }

    // a change of wage moves what's fair for the work – the mood follows from
    // whether they're paid what they're worth
    void WageMood(StaffMember s, int oldWage, int newWage)
    {
        if (s.FairWage <= 0) { _office.Update(o => { s.FairWage = oldWage; return o; }); }
        var d = newWage - oldWage;
        // Integer division truncates toward zero. +20 gives +6 and +100 is capped at +15. −10
        // gives −5 and −60 is capped at −25.
        if (d > 0) { ChangeMood(s, Math.Min(15, d / 4 + 1), Lang.T("a raise")); }
        else if (d < 0) { ChangeMood(s, Math.Max(-25, d / 2), Lang.T("a pay cut")); }
    }

    void DailyMood(bool paid)
    {
        if (!HasOffice || !MoodOn) { return; }
        var team = _office.Value.Staff.Where(s => s.Status == "staff").ToList();
        foreach (var s in team)
        {
            // Paid gives +2, unpaid −15 and a staffroom +2. Below 80% of fair wage costs 6 more
            // and above 120% adds 3, so a wage of 40 against a fair 60 (0.67) comes to 2 − 6 = −4
            // on a paid day.
            var delta = (paid ? 2 : -15) + (Has("staffroom") ? 2 : 0);
            // Max(1, …) keeps a zero fair wage from dividing by zero.
            var ratio = (double)s.DailyWage / Math.Max(1, Fair(s));
            if (ratio < 0.8) { delta -= 6; }
            else if (ratio > 1.2) { delta += 3; }
            ChangeMood(s, delta, paid ? (ratio < 0.8 ? Lang.T("paid less than they're worth") : Lang.T("wages paid")) : Lang.T("no wages"));
        }
        // Moods were just updated, so this reads them after today's change. Checking the live list
        // skips anyone already removed.
        var quit = team.Where(s => s.Mood <= 10 && _office.Value.Staff.Contains(s)).ToList();
        if (quit.Count == 0) { return; }
        _office.Update(o =>
        {
            foreach (var s in quit) { o.Staff.Remove(s); if (!s.Hired) { o.Dismissed.Add(s.CitizenId); } }
            return o;
        });
        // The cleanup runs only after everyone has left the list in one update.
        foreach (var s in quit) { RestoreTitle(s); ReleaseCasesOf(s); }
        _photoSyncIn = 1;
        Sod.Hud.Notify(Lang.F($"{string.Join(", ", quit.Select(s => s.Name))} had enough and quit."), NotifyStyle.Warning);
        Mod.Log.Info("Mood: quit – " + string.Join(", ", quit.Select(s => s.Name)));
    }

    // a solved case cheers up the team – the one who helped most
    void RecordMood(StaffMember? helper)
    {
        foreach (var s in _office.Value.Staff.Where(x => x.Status == "staff").ToList())
        {
            ChangeMood(s, Object.ReferenceEquals(s, helper) ? 5 : 1, Lang.T("a solved case"));
        }
    }

    /// <summary>
    /// A missing mood setting counts as on.
    /// </summary>
    bool MoodOn => _staffMood == null || _staffMood.Value;

    // ---------------------------------------------------------------- shadowing

    void DeclareTailing()
    {
        Sod.Content.Action("assistant-tail", Lang.TL("Have your assistant tail this person"))
           .Targets(ActionTargets.Citizens)
           .Priority(2)
           .When(target => HasOffice && Assistants().Any() && target.Citizen.IsValid && CanTail(target.Citizen.Id))
           .Long(1.0, Lang.TL("Pointing them out"))
           .OnCompleted(ctx => AssignTail(((ActionTarget)ctx).Citizen.Id));
    }

    bool CanTail(int id)
    {
        var me = Player.Instance != null ? Player.Instance.humanID : -1;
        // Excludes the player (−1 when there is no player), the agency's own staff and anyone
        // already tailed.
        return id != me && !_office.Value.Staff.Any(s => s.CitizenId == id) &&
               !Assistants().Any(s => s.TailId == id);
    }

    // an assistant told to watch this person (for a case) – given out fresh
    // or switched from whatever they were shadowing. Returns who's on it.
    StaffMember? AssignTail(int citizenId, ClientCase? forCase = null)
    {
        var assistants = Assistants().ToList();
        if (assistants.Count == 0) { return null; }
        // an idle assistant first, then one free of open cases, then anybody
        var s = assistants.FirstOrDefault(x => x.TailId < 0 && x.WatchAddressId < 0) ??
                assistants.FirstOrDefault(x => !OpenCases().Any(c => c.AssistantId == x.CitizenId)) ??
                assistants.First();

        // Release before the update below; releasing afterwards would also clear forCase when it
        // already belonged to this assistant.
        ReleaseCasesOf(s);
        var name = NameOf(citizenId);
        _office.Update(o =>
        {
            if (s.WatchAddressId >= 0) { AddLog(s, Lang.F($"{Clock()} – stopped watching {s.WatchName}")); }
            s.WatchAddressId = -1;
            s.WatchName = "";
            s.TailId = citizenId;
            s.TailName = name;
            s.TailWhere = "";
            if (forCase != null) { forCase.AssistantId = s.CitizenId; }
            AddLog(s, Lang.F($"{Clock()} – started tailing {name}") + (forCase != null ? " (" + CaseShort(forCase) + ")" : ""));
            return o;
        });
        _watchSeen.Remove(s.CitizenId);  // a fresh subject, start noting visits anew
        var (shiftFrom, shiftTo) = ShiftOf(s);
        Sod.Hud.Notify(Lang.F($"{FirstName(s)} will tail {name} ({shiftFrom:00}:00–{shiftTo:00}:00) and note where they go."), NotifyStyle.Success);
        Mod.Log.Info($"Assistant: {s.Name} tails {name} (#{citizenId}){(forCase != null ? " for " + CaseShort(forCase) : "")}");
        _lastScanMinute = -1;
        CancelTailOrder(s);
        TailOrders();
        return s;
    }

    void StopTail(StaffMember s, string why)
    {
        // Does nothing when no one is being tailed.
        if (s.TailId < 0) { return; }
        CancelTailOrder(s);
        var was = s.TailName;
        // the cases this assistant was working lose their assistant
        ReleaseCasesOf(s);
        _office.Update(o =>
        {
            s.TailId = -1;
            s.TailName = "";
            s.TailWhere = "";
            AddLog(s, Lang.F($"{Clock()} – stopped tailing {was}{(why.Length > 0 ? " (" + why + ")" : "")}"));
            return o;
        });
    }

    // cases worked by this staff member no longer have an assistant
    void ReleaseCasesOf(StaffMember? s)
    {
        if (s == null) { return; }
        var mine = _office.Value.Cases.Where(c => c.AssistantId == s.CitizenId).ToList();
        if (mine.Count == 0) { return; }
        _office.Update(o => { foreach (var c in mine) { c.AssistantId = -1; } return o; });
    }

    // a case ended carelessly from the board must not leave an assistant
    // shadowing the then-unclaimed person for good
    void EndCaseWork(ClientCase c)
    {
        if (c.AssistantId < 0) { return; }
        var s = _office.Value.Staff.FirstOrDefault(x => x.CitizenId == c.AssistantId);
        _office.Update(o => { c.AssistantId = -1; return o; });
        // The assistant may have quit (null) or moved to someone else; only a tail on this case's
        // target is stopped.
        if (s != null && s.TailId == c.TargetId) { StopTail(s, Lang.T("case closed")); }
    }

    // ---------------------- where the tailed people go

    static (NewAddress? Home, string Name) WhereIs(Human h)
    {
        // Native field reads can throw, which leaves only the vague "somewhere".
        try
        {
            var loc = h?.currentGameLocation;
            if (loc == null) { return (null, Lang.T("somewhere")); }
            var home = loc.thisAsAddress;
            var label = (home != null ? home.name : Native.Get(loc, "name") as string) ?? "";
            var building = home != null ? Native.Get(home.building, "name") as string : null;
            // The building is appended unless the label already names it.
            if (!string.IsNullOrEmpty(building) && !label.Contains(building)) { label = label + ", " + building; }
            return (home, string.IsNullOrEmpty(label) ? Lang.T("the street") : label);
        }
        catch { return (null, Lang.T("somewhere")); }
    }

    void TailScan()
    {
        var hour = Sod.Time.Now.Hour;
        foreach (var s in Assistants().Where(x => x.TailId >= 0).ToList())
        {
            if (!OnDuty(s, hour)) { continue; }
            // A slacking assistant skips the whole scan, case checks included.
            if (Slacking(s)) { Mod.Log.Info($"Assistant: {s.Name} slacked off (mood {s.Mood})"); continue; }

            var human = ((CitizenRef)s.TailId).Native;
            // A person who can no longer be resolved ends the tail.
            if (human == null) { StopTail(s, Lang.T("lost them")); continue; }
            if (human.isDead)
            {
                _office.Update(o => { AddLog(s, Lang.F($"{Clock()} – {s.TailName} is dead")); return o; });
                StopTail(s, "dead");
                continue;
            }

            var (addr, place) = WhereIs(human);
            // Logged only on a change of place. A fresh tail starts with an empty TailWhere, so
            // its first sighting is always logged.
            if (place != s.TailWhere)
            {
                // from rank 2 on, note the acquaintances they meet there
                var company = "";
                if (XpLevel(s) >= 2 && addr != null)
                {
                    var known = KnownIds(human);
                    // At most three names, and the target is never listed among their own company.
                    var who = PeopleAt(addr.id).Where(id => id != s.TailId && known.Contains(id)).Take(3).Select(NameOf).ToList();
                    if (who.Count > 0) { company = Lang.F($" with {string.Join(", ", who)}"); }
                }
                _office.Update(o => { s.TailWhere = place; AddLog(s, Lang.F($"{Clock()} – {s.TailName} at {place}{company}")); return o; });
                Mod.Log.Info($"Assistant: {s.Name} – {s.TailName} at {place}");
            }

            // did they turn up where a case sends us?
            var c = OpenCases().FirstOrDefault(x => x.AssistantId == s.CitizenId && x.TargetId == s.TailId);
            if (c == null) { continue; }

            switch (c.Kind)
            {
                case "find":
                    // Any on-duty sighting solves a find, even "somewhere".
                    SolveCase(c, Lang.F($"{FirstName(s)} found {c.TargetName} at {place}."), s);
                    break;
                case "background":
                    if (addr != null && addr.id == c.HomeId && !c.SeenHome)
                    {
                        _office.Update(o => { c.SeenHome = true; AddLog(s, Lang.F($"{Clock()} – {c.TargetName} lives at {place}")); return o; });
                    }
                    if (addr != null && addr.id == c.WorkId && !c.SeenWork)
                    {
                        _office.Update(o => { c.SeenWork = true; AddLog(s, Lang.F($"{Clock()} – {c.TargetName} works at {place}")); return o; });
                    }
                    // A target with no workplace (WorkId below 0) needs only the home. When home
                    // and work are the same address, both flags are set in one scan.
                    if (c.SeenHome && (c.SeenWork || c.WorkId < 0))
                    {
                        SolveCase(c, Lang.F($"{FirstName(s)} finished the background check on {c.TargetName}."), s);
                    }
                    break;
                case "affair":
                    var mate = AffairPartner(c, human, addr);
                    if (mate != null)
                    {
                        _office.Update(o => { AddLog(s, Lang.F($"{Clock()} – {c.TargetName} with {mate} at {place}")); return o; });
                        SolveCase(c, Lang.F($"{FirstName(s)} saw {c.TargetName} with {mate} at {place}."), s);
                    }
                    break;
            }
        }
    }

    // an acquaintance met somewhere other than the target's home, work or
    // the office – the affair case's partner
    string? AffairPartner(ClientCase c, Human target, NewAddress? at)
    {
        if (target == null || at == null) { return null; }
        // Meetings at home, at work or at the office don't count.
        if (at.id == c.HomeId || at.id == c.WorkId || at.id == _office.Value.Unit.Id) { return null; }
        var known = KnownIds(target);
        var me = Player.Instance != null ? Player.Instance.humanID : -1;
        foreach (var id in PeopleAt(at.id))
        {
            // Client, target and player are never the partner; the first acquaintance present is
            // taken.
            if (id != c.TargetId && id != c.ClientId && id != me && known.Contains(id)) { return NameOf(id); }
        }
        return null;
    }

    // the ids of everyone the person knows
    static HashSet<int> KnownIds(Human h)
    {
        var set = new HashSet<int>();
        foreach (var acq in Native.Items(Native.Get(h, "acquaintances")))
        {
            // Entries whose "with" isn't a Human are skipped.
            if (Native.Get(acq, "with") is Human other && other != null) { set.Add(other.humanID); }
        }
        return set;
    }

    bool DialogsOn => _dlgAsk != null && _dlgAsk.IsAvailable;
}
