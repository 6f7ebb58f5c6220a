/*
 * Marriage between the player and a citizen partner (tracked by citizen id) or another player
 * (tracked by player key) is kept in a saved marriage slot, together with prayer and two debug
 * lines. The code finds wedding places, declares the propose, meet, ceremony and divorce dialogs
 * and actions, and runs a shared purse for married players. Between players, one "marriage"
 * network message carries the kinds propose, yes, no, wed and divorce, plus pool, money and split
 * for the purse, and each machine applies what its spouse sends. DeclareMarriage must run before
 * the rest, because it creates the slot, the ring and the message channel that later methods
 * dereference with `!`. It also schedules JointMoneyTick, which sends this player's money changes
 * to the spouse as deltas.
 */
using SodApi;
using UnityEngine;
using System;
using System.Collections.Generic;
using System.Linq;

namespace NewLife;

public sealed partial class Plugin : SodPlugin<Plugin>
{
    /// Prayer: +5% health, and at most once a day +3 social credit.
    void Prayed()
    {
        // Heals 5% of maximum health. Any failure is swallowed, so the prayer still reaches its
        // notification.
        try { SodApi.Sod.Player.Heal(SodApi.Sod.Player.MaxHealth * 0.05f); } catch { }
        // The credit is given only on the first prayer of a game day. For example, praying twice
        // on day 12 gives +3 the first time and only the plain message the second time.
        var today = SodApi.Sod.Time.Now.DayIndex;
        if (_prayedDay != today)
        {
            _prayedDay = today;
            try { SodApi.Sod.Player.AddSocialCredit(3, showMessage: true); } catch { }
            SodApi.Sod.Hud.Notify(Lang.T("A moment of quiet – you feel at peace. +3 social credit."), NotifyStyle.Success);
            // Returning here means each prayer shows exactly one notification.
            return;
        }
        SodApi.Sod.Hud.Notify(Lang.T("A moment of quiet – you feel at peace."));
    }

    /// <summary>
    /// A debug line that shows the machine presets being looked at and used, the number of held use
    /// blocks, and the last look info.
    /// </summary>
    string MachineLookLine() =>
        $"  machines: looking at '{_lookPreset}', using '{_usingPreset}', keys held {_useBlocks.Count}; {_lookInfo}\n";

    // ----- marriage -----

    MarriageState M => _marriage?.Value ?? NoMarriage;
    /// <summary>
    /// True only while the partner reference is valid and still has the same id. After the partner
    /// ref becomes invalid, this is false even if MarriedTo is still set.
    /// </summary>
    bool MarriedToPartner => PartnerRef.IsValid && M.MarriedTo == PartnerRef.Id;
    /// <summary>
    /// The ring counts only while it is carried; proposing consumes it.
    /// </summary>
    bool HasRing => Count(_ring) > 0;

    void DeclareMarriage()
    {
        // The save slot is named "marriage", and a fresh MarriageState is created when the save
        // has none.
        _marriage = Mod.Save.Slot("marriage", () => new MarriageState());
        try
        {
            // A ring failure is only logged, so the rest still gets declared. _ring can then stay
            // unset, which is why every later TakeFromInventory call sits inside a try.
            _ring = SodApi.Sod.Content.Item("engagement-ring", Lang.TL("Engagement ring"), b => b
                .Like(PetItemBase).Description(Lang.TL("A gold ring with a small stone, in a velvet box. Ask your partner to marry you."))
                .Value(RingPrice, 480).IconFile("items/ring.png")
                .ImageFile("items/ring.png")
                .SoldAt("PawnShop"));
        }
        catch (Exception e)
        {
            Mod.Log.Warning("Marriage: ring item failed: " + e.Message);
        }
        // Validation drops a message before Handle runs if it is null, if its Kind has 12 or more
        // characters, or if its |Amount| is 100,000,000 or more. A null Kind counts as length 0
        // and passes.
        _marriageMsg = Mod.Net.Message<MarriageMsg>("marriage")
            .Validate((_, m) => m is not null && (m.Kind ?? "").Length < 12 && Math.Abs(m.Amount) < 100_000_000)
            .Handle((from, m) => OnMarriageMsg(from, m));
        DeclareMarriageTalk();
        DeclarePlayerMarriage();
        // Every half second, JointMoneyTick compares the purse against _jointLast.
        Mod.Ticks.Every(0.5, "joint money", JointMoneyTick);
        // fresh world: the joint-money baseline was set against the old game's purse
        SodApi.Sod.Game.WorldUnloaded += _ => { _jointLast = int.MinValue; _spouseSplit = false; };
    }

    /// <summary>
    /// Collects the church spec's main address id (only if it is non-negative) plus its extra ids.
    /// The list is empty when the spec is missing, which callers treat as "no church".
    /// </summary>
    List<int> ChurchIds()
    {
        var ids = new List<int>();
        var sp = SpecOf("NewLifeChurch");
        if (sp != null) { if (sp.AddressId >= 0) ids.Add(sp.AddressId); ids.AddRange(sp.MoreIds); }
        return ids;
    }

    static bool IsCityHall(NewAddress a)
    {
        // The preset name is matched case-insensitively. A missing preset or any exception gives
        // false.
        try { return (a?.addressPreset?.name ?? "").IndexOf("CityHall", StringComparison.OrdinalIgnoreCase) >= 0; }
        catch { return false; }
    }

    // A wedding ceremony takes place at: the mod's own church, or - with none in
    // the city - a City Hall (which the game already has as an address).
    bool AtWeddingPlace(SodApi.AddressRef here)
    {
        if (!here.IsValid) return false;
        var ids = ChurchIds();
        // If any church ids exist, only those addresses count. City Hall is only the fallback when
        // the city has no church.
        return ids.Count > 0 ? ids.Contains(here.Id) : IsCityHall(here.Native);
    }

    SodApi.AddressRef NearestWeddingPlace()
    {
        var ids = ChurchIds();
        if (ids.Count > 0)
        {
            var me = SodApi.Sod.Player.Position;
            // Picks the church whose building is closest to the player. Addresses without a valid
            // building get 1e9, so they sort last. If no id resolves to a valid address,
            // FirstOrDefault returns the type's default.
            return ids.Select(AddressById).Where(a => a.IsValid)
                .OrderBy(a => a.Building.IsValid ? Vector3.Distance(me, a.Building.Position) : 1e9f)
                .FirstOrDefault();
        }
        // Without a church, this takes the first City Hall in world enumeration order, not the
        // nearest one.
        foreach (var a in SodApi.Sod.World.Addresses)
            if (IsCityHall(a)) return a;
        return SodApi.AddressRef.None;
    }

    // Any citizen who works at the church by day conducts the ceremony - but if
    // the church is someone's business, only the owner may marry couples.
    bool Officiant(SodApi.DialogTarget t)
    {
        try
        {
            // Both conditions must hold: the citizen is at work, and the player is standing at a
            // wedding place.
            if (!t.IsAtWork || !AtWeddingPlace(SodApi.Sod.Player.Address)) return false;
            var h = t.Citizen.Native;
            // With a church, the citizen must work at NewLifeChurch. At a City Hall, any citizen
            // with an employer qualifies.
            return ChurchIds().Count > 0 ? WorksAt(h, "NewLifeChurch") : h?.job?.employer != null; // City Hall: just someone on the job
        }
        catch { return false; }
    }

    void DeclareMarriageTalk()
    {
        // The action form of proposing. It needs the current partner and a carried ring, and it
        // stays hidden while already engaged or married to that citizen. The 1.0 long action ends
        // in ProposeTo.
        SodApi.Sod.Content.Action("partner-propose", Lang.TL("Propose"))
            .Targets(ActionTargets.Citizens).Priority(9)
            .When(t => t.Citizen.IsValid && IsPartner(t.Citizen) && HasRing && M.EngagedTo != t.Citizen.Id && M.MarriedTo != t.Citizen.Id)
            .Long(1.0, Lang.TL("Going down on one knee"))
            .OnCompleted(ctx => ProposeTo(ctx.Citizen));
        // Hidden once the player already stands at a wedding place, since sending the partner
        // there would then be pointless.
        SodApi.Sod.Content.Action("partner-church", Lang.TL("Meet me at the church"))
            .Targets(ActionTargets.Citizens).Priority(9)
            .When(t => t.Citizen.IsValid && IsPartner(t.Citizen) && M.EngagedTo == t.Citizen.Id
                    && !AtWeddingPlace(SodApi.Sod.Player.Address))
            .OnExecute(ctx => SendToChurch(ctx.Citizen));  // one notification, from the send itself (the game also confirms every menu pick)
        // The dialog form of the proposal keeps the same rules as ProposeTo, but its answer
        // appears in the conversation bubble instead of a notification.
        SodApi.Sod.Content.Dialog("marry-propose", Lang.TL("Will you marry me?"))
            .When(d => IsPartner(d.Citizen) && HasRing && M.EngagedTo != d.Citizen.Id && M.MarriedTo != d.Citizen.Id)
            .Priority(10)
            .OnChosen(ctx =>
            {
                var id = ctx.Citizen.Id;
                // Mood must be at least 70. At 69 the partner refuses, and the ring is kept.
                if (PMood < 70)
                    ctx.Say(Lang.T("Will you marry me?"))
                       .Reply(Lang.T("I… I'm not ready for that. Not yet. Ask me again when things are better between us."))
                       .End();
                else
                    ctx.Say(Lang.T("Will you marry me?"))
                       .Reply(Lang.T("Yes! Yes, of course I will!"))
                       .Then(() =>
                       {
                           try { _ring!.TakeFromInventory(1); } catch { }   // the carried ring changes hands - it's what seals it
                           // EngagedTo is a single slot, so a new engagement replaces any earlier
                           // citizen engagement.
                           _marriage!.Update(m => { m.EngagedTo = id; return m; });
                           ChangeMood(15);
                           var church = NearestWeddingPlace();
                           SodApi.Sod.Hud.Notify(church.IsValid ? Lang.F($"You're engaged to {ctx.Citizen.Name}! Ask them to meet you at {church.Name}, then talk to the priest there together.")
                               : Lang.F($"You're engaged to {ctx.Citizen.Name}! The city has no church or City Hall to marry in."), NotifyStyle.Success);
                           Mod.Log.Info("Marriage: engaged to " + ctx.Citizen.Name);
                       })
                       .End();
            });
        SodApi.Sod.Content.Dialog("marry-meet", Lang.TL("Let's get married – meet me at the church."))
            .When(d => M.EngagedTo == d.Citizen.Id && IsPartner(d.Citizen))
            .Priority(10)
            .OnChosen(ctx =>
            {
                var church = NearestWeddingPlace();
                // With no church and no City Hall, the dialog ends without giving any order.
                if (!church.IsValid) { ctx.Reply(Lang.T("Where? There's nowhere in this city to marry.")).End(); return; }
                ctx.Say(Lang.T("Let's get married – meet me at the church."))
                   .Reply(Lang.F($"Now? Oh my – I'll see you at {church.Name}!"))
                   .Then(() =>
                   {
                       try { SodApi.CitizenOrders.GoTo(ctx.Citizen, church); } catch { }
                       SodApi.Sod.Hud.Notify(Lang.F($"{ctx.Citizen.Name} is on the way to {church.Name}."));
                   })
                   .End();
            });
        // Priority 40 puts this ahead of the partner dialogs. It is offered only by an officiant,
        // and only while a citizen or player engagement is pending.
        SodApi.Sod.Content.Dialog("marry-wedding", Lang.TL("We'd like to get married."))
            .When(t => Officiant(t) && (M.EngagedTo >= 0 || M.PlayerEngagedKey.Length > 0))
            .Priority(40)
            .OnChosen(ctx =>
            {
                var here = SodApi.Sod.Player.Address;
                var spouse = EngagedPlayer();
                // The player wedding is checked first. The fiancé player must be within 25 metres.
                // The spouse receives "wed" and records the marriage on their side with their own
                // current address.
                if (M.PlayerEngagedKey.Length > 0 && spouse.IsValid && Near(spouse, 25f))   // both at the ceremony
                {
                    ctx.Say(Lang.T("We'd like to get married."))
                       .Reply(Lang.F($"Dearly beloved, we are gathered here today… {SodApi.Sod.Session.LocalPlayer.Name} and {spouse.Name}, I now pronounce you married!"))
                       .Then(() =>
                       {
                           _marriageMsg!.ToPlayer(spouse, new MarriageMsg("wed", SodApi.Sod.Session.LocalPlayer.Name ?? "", 0));
                           WedPlayer(spouse, here.Name);
                       })
                       .End();
                    return;
                }
                // Reached when no citizen engagement exists, for example when a player fiancé is
                // too far away.
                if (M.EngagedTo < 0) { ctx.Say(Lang.T("We'd like to get married.")).Reply(Lang.T("Wonderful! But I need to see you both here.")).End(); return; }
                var id = M.EngagedTo;
                // The engaged citizen must be among the people currently at this address.
                if (!PeopleAt(here.Id).Contains(id)) { ctx.Say(Lang.T("We'd like to get married.")).Reply(Lang.F($"Wonderful! But where is {NameOf(id)}? Come back together.")).End(); return; }
                ctx.Say(Lang.T("We'd like to get married."))
                   .Reply(Lang.F($"Dearly beloved, we are gathered here today… Do you take {NameOf(id)}? And do you, {NameOf(id)}? Then I now pronounce you married!"))
                   .Then(() => WedCitizen(id, here))
                   .End();
            });
        SodApi.Sod.Content.Dialog("marry-divorce", Lang.TL("I want a divorce."))
            .When(t => IsPartner(t.Citizen) && M.MarriedTo == t.Citizen.Id)
            .Priority(1)
            .OnChosen(ctx => ctx.Say(Lang.T("I want a divorce."))
                .Reply(Lang.T("…After everything? Fine. My lawyer will be in touch."), shout: true)
                .Then(() => Divorce(Lang.T("You're divorced.")))
                .End());
    }

    /// <summary>
    /// Called when the long action completes, so the ring is checked again before anything changes.
    /// </summary>
    void ProposeTo(SodApi.CitizenRef c)
    {
        if (!HasRing) return;
        if (PMood < 70)
        {
            SodApi.Sod.Hud.Notify(Lang.F($"{c.Name}: \"I… I'm not ready for that. Not yet. Ask me again when things are better between us.\""));
            return;
        }
        var id = c.Id;
        try { _ring!.TakeFromInventory(1); } catch { }   // the carried ring changes hands - it's what seals it
        _marriage!.Update(m => { m.EngagedTo = id; return m; });
        ChangeMood(15);
        var church = NearestWeddingPlace();
        SodApi.Sod.Hud.Notify(Lang.F($"{c.Name}: \"Yes! Yes, of course I will!\"") + " " + (church.IsValid
            ? Lang.F($"You're engaged to {c.Name}! Ask them to meet you at {church.Name}, then talk to the priest there together.")
            : Lang.F($"You're engaged to {c.Name}! The city has no church or City Hall to marry in.")), NotifyStyle.Success);
        Mod.Log.Info("Marriage: engaged to " + c.Name);
    }

    // Actions own their notification - the dialog above announces itself in its own bubble
    void SendToChurch(SodApi.CitizenRef c)
    {
        var church = NearestWeddingPlace();
        if (!church.IsValid) { SodApi.Sod.Hud.Notify(Lang.T("Where? There's nowhere in this city to marry.")); return; }
        try { SodApi.CitizenOrders.GoTo(c, church); } catch { }
        SodApi.Sod.Hud.Notify(Lang.F($"{c.Name} is on the way to {church.Name}."));
    }

    /// <summary>
    /// Guests are everyone at the address except the fiancé, and the gift counts at most 12 of
    /// them. For example, 15 guests give 12 × GuestGift.
    /// </summary>
    void WedCitizen(int id, SodApi.AddressRef here)
    {
        var name = NameOf(id);
        var guests = 0;
        // If counting fails, guests stays 0 and no present money is paid.
        try { guests = PeopleAt(here.Id).Count(x => x != id); } catch { }
        var gift = Math.Min(guests, 12) * GuestGift;
        // Clears the engagement and records the spouse id, name, game day and place in a single
        // update.
        _marriage!.Update(m =>
        {
            m.EngagedTo = -1;
            m.MarriedTo = id;
            m.MarriedName = name;
            m.WeddingDay = SodApi.Sod.Time.Now.DayIndex;
            m.WeddingPlace = here.Name ?? "";
            return m;
        });
        // The marriage also sets the romance flag, so the spouse lives with the player.
        _romance!.Update(r => { r.LivesWithYou = true; return r; });   // married = living together
        ChangeMood(25);
        GiveCredit(25, Lang.T("got married"));
        if (gift > 0) OwnMoney(gift);   // wedding presents
        RefreshPanel();
        SodApi.Sod.Hud.Notify(Lang.F($"You married {name}! {guests} guests, {gift} Crows in presents. {name} lives with you now."), NotifyStyle.Success);
        Mod.Log.Info($"Marriage: married {name} at {here.Name} ({guests} guests)");
    }

    /// <summary>
    /// Does nothing unless married to a citizen. The fee is capped by money that is not negative.
    /// With a fee of 500 and 300 Crows the cost is 300; with negative money it is 0.
    /// </summary>
    void Divorce(string why)
    {
        if (M.MarriedTo < 0) return;
        var cost = Math.Min(DivorceFee, Math.Max(0, SodApi.Sod.Player.Money));
        if (cost > 0) OwnMoney(-cost);
        _marriage!.Update(m => { m.MarriedTo = -1; m.MarriedName = ""; return m; });
        // BreakUp receives the reason with the lawyer's cost appended.
        BreakUp(why + " " + Lang.F($"(the lawyer: {cost} Crows)"));
        Mod.Log.Info("Marriage: divorced");
    }

    /// <summary>
    /// Clears the citizen marriage and engagement together. When neither is set, it writes nothing
    /// to the save.
    /// </summary>
    void MarriageEnded()
    {
        if (_marriage is null) return;
        if (M.MarriedTo >= 0 || M.EngagedTo >= 0)
            _marriage.Update(m => { m.MarriedTo = -1; m.MarriedName = ""; m.EngagedTo = -1; return m; });
    }

    // ----- player marriage -----

    SodApi.PlayerRef EngagedPlayer() => PlayerByKey(M.PlayerEngagedKey);
    SodApi.PlayerRef SpousePlayer() => PlayerByKey(M.PlayerSpouseKey);

    /// <summary>
    /// Compares the other player's transform with the local player position. A missing component or
    /// any exception counts as not near.
    /// </summary>
    static bool Near(SodApi.PlayerRef p, float metres)
    {
        try { var comp = p.Native; return comp != null && Vector3.Distance(comp.transform.position, Sod.Player.Position) <= metres; }
        catch { return false; }
    }

    // Whether the target is the player this player is partnered with.
    bool IsMyPlayerPartner(SodApi.ActionTarget t)
    {
        // Matches only a target that is a player whose key equals the stored player-partner key.
        // An empty key never matches.
        try { return t.Citizen.Native != null && Sod.Session.IsPlayer(t.Citizen.Native) && R.PlayerPartnerKey.Length > 0 && KeyOf(Sod.Session.PlayerOf(t.Citizen.Native)) == R.PlayerPartnerKey; }
        catch { return false; }
    }

    /// <summary>
    /// These actions appear only on player targets. Proposing needs multiplayer, a ring, and no
    /// current player engagement or spouse.
    /// </summary>
    void DeclarePlayerMarriage()
    {
        // Propose
        Sod.Content.Action("player-propose", Lang.TL("Propose")).Targets(ActionTargets.Citizens).Priority(9)
            .When(t => Sod.Session.IsMultiplayer && HasRing && IsMyPlayerPartner(t) && M.PlayerEngagedKey.Length == 0 && M.PlayerSpouseKey.Length == 0)
            .Long(1.0, Lang.TL("Going down on one knee"))
            .OnCompleted(ctx =>
            {
                // Proposing only sends a message. The engagement is recorded when a "yes" comes
                // back.
                var p = Sod.Session.PlayerOf(ctx.Citizen.Native!);
                if (!p.IsValid) return;
                _marriageMsg!.ToPlayer(p, new MarriageMsg("propose", Sod.Session.LocalPlayer.Name ?? Lang.T("Someone"), 0));
                Sod.Hud.Notify(Lang.F($"You asked {p.Name} to marry you…"));
            });

        // Divorce
        Sod.Content.Action("player-divorce", Lang.TL("Divorce")).Targets(ActionTargets.Citizens).Priority(1)
            .When(t => t.Citizen.Native != null && Sod.Session.IsPlayer(t.Citizen.Native) && M.PlayerSpouseKey.Length > 0
                       && KeyOf(Sod.Session.PlayerOf(t.Citizen.Native!)) == M.PlayerSpouseKey)
            .Long(1.0, Lang.TL("Saying it"))
            .OnCompleted(ctx =>
            {
                var p = Sod.Session.PlayerOf(ctx.Citizen.Native!);
                // The spouse is told first, then the divorce is applied locally. The receiver
                // accepts it only from its recorded spouse.
                _marriageMsg!.ToPlayer(p, new MarriageMsg("divorce", Sod.Session.LocalPlayer.Name ?? "", 0));
                PlayerDivorce(Lang.F($"You and {p.Name} are divorced."));
            });
    }

    void OnMarriageMsg(SodApi.PlayerRef from, MarriageMsg m)
    {
        // Messages from the local player are ignored, so this machine never handles its own sends.
        if (from.IsLocal) return;
        switch (m.Kind)
        {
            case "propose":
                // The popup is kept in _bizPopup. The answer is sent back, and on yes the
                // accepting side records the engagement at once.
                _bizPopup = Sod.Hud.Confirm(Lang.F($"{from.Name} asks you to marry them!"),
                    Lang.T("Engaged, you marry at a church (or City Hall) – talk to the priest together."),
                    yes =>
                    {
                        _marriageMsg!.ToPlayer(from, new MarriageMsg(yes ? "yes" : "no", Sod.Session.LocalPlayer.Name ?? "", 0));
                        if (yes) PlayerEngaged(from);
                    }, Lang.T("Yes!"), Lang.T("No"));
                break;
            case "yes":
                // A "yes" is honoured only from the current player partner. The proposer then
                // gives up the ring.
                if (R.PlayerPartnerKey.Length == 0 || KeyOf(from) != R.PlayerPartnerKey) break;
                try { _ring!.TakeFromInventory(1); } catch { }
                PlayerEngaged(from);
                break;
            case "no":
                Sod.Hud.Notify(Lang.F($"{from.Name} said no."));
                break;
            case "wed":
                // "wed" is accepted only from the player this machine is engaged to.
                if (M.PlayerEngagedKey.Length == 0 || KeyOf(from) != M.PlayerEngagedKey) break;
                WedPlayer(from, Sod.Player.Address.IsValid ? Sod.Player.Address.Name : "");
                break;
            case "divorce":
                if (M.PlayerSpouseKey.Length == 0 || KeyOf(from) != M.PlayerSpouseKey) break;
                PlayerDivorce(Lang.F($"{from.Name} divorced you."));
                break;
            case "pool":
                // Pool handshake example: A has 100 and B has 40. A pools and sends 100. B is not
                // pooled yet, so it pools, sends 40 and adds 100, giving 140. A is already pooled,
                // so it just adds 40, also giving 140.
                if (M.PlayerSpouseKey.Length == 0 || KeyOf(from) != M.PlayerSpouseKey || !SharedMoneyOn) break;
                if (!M.Pooled) StartJoint(from);
                ApplyJoint(m.Amount);
                break;
            case "money":
                // Money deltas are applied only while pooled and only from the spouse.
                if (!M.Pooled || KeyOf(from) != M.PlayerSpouseKey) break;
                ApplyJoint(m.Amount);
                break;
            case "split":
                if (KeyOf(from) != M.PlayerSpouseKey) break;
                // _spouseSplit stops JointMoneyTick from re-pooling on its own until a new pool
                // arrives.
                if (M.Pooled) { _spouseSplit = true; SplitJoint(); }
                break;
        }
    }

    /// <summary>
    /// Only the key is stored. The wedding itself needs both players at the officiant.
    /// </summary>
    void PlayerEngaged(SodApi.PlayerRef p)
    {
        _marriage!.Update(x => { x.PlayerEngagedKey = KeyOf(p); return x; });
        var church = NearestWeddingPlace();
        Sod.Hud.Notify(church.IsValid ? Lang.F($"You're engaged to {p.Name}! Meet at {church.Name} and talk to the priest together.")
            : Lang.F($"You're engaged to {p.Name}!"), NotifyStyle.Success);
        Mod.Log.Info("Marriage: engaged to player " + p.Name);
    }

    /// <summary>
    /// Moves the engagement key into the spouse key and records the name, day and place. The
    /// citizen marriage fields are left unchanged.
    /// </summary>
    void WedPlayer(SodApi.PlayerRef p, string place)
    {
        _marriage!.Update(x =>
        {
            x.PlayerEngagedKey = "";
            x.PlayerSpouseKey = KeyOf(p);
            x.PlayerSpouseName = p.Name ?? "";
            x.WeddingDay = Sod.Time.Now.DayIndex;
            x.WeddingPlace = place ?? "";
            return x;
        });
        GiveCredit(25, Lang.T("got married"));
        RefreshPanel();
        Sod.Hud.Notify(Lang.F($"You married {p.Name}!") + (SharedMoneyOn ? " " + Lang.T("Your money is one purse now.") : ""), NotifyStyle.Success);
        Mod.Log.Info("Marriage: married player " + p.Name);
        // both machines act: whichever acted first asked the spouse to pool
        if (SharedMoneyOn) StartJoint(p);
    }

    /// <summary>
    /// The purse is split while the spouse key is still set, then all player marriage fields are
    /// cleared.
    /// </summary>
    void PlayerDivorce(string why)
    {
        if (M.Pooled) SplitJoint();
        _marriage!.Update(x => { x.PlayerSpouseKey = ""; x.PlayerSpouseName = ""; x.PlayerEngagedKey = ""; return x; });
        RefreshPanel();
        Sod.Hud.Notify(why, NotifyStyle.Warning);
    }

    /// <summary>
    /// Shared money counts as on when the setting is not declared.
    /// </summary>
    bool SharedMoneyOn => _sharedMoney?.Value ?? true;

    // Set when the spouse split the purse; this side then waits for the spouse's pool.
    bool _spouseSplit;

    /// Pool now: the spouse's machine joins in, whoever acted first.
    void StartJoint(SodApi.PlayerRef p)
    {
        // The amount sent to the spouse treats negative money as 0. The baseline below uses the
        // real balance.
        var mine = Math.Max(0, Sod.Player.Money);
        _spouseSplit = false;
        _marriage!.Update(x => { x.Pooled = true; return x; });
        // Setting the baseline here means the tick forwards only changes made after pooling.
        _jointLast = Sod.Player.Money;
        _marriageMsg!.ToPlayer(p, new MarriageMsg("pool", Sod.Session.LocalPlayer.Name ?? "", mine));
        _marriageInfo = $"pooled: sent {mine}";
    }

    /// The spouse's money change, applied to this purse.
    void ApplyJoint(int amount)
    {
        // Received money is added to _jointLast so the next tick does not send it back as this
        // player's own change. Example: with a baseline of 140, ApplyJoint(-20) leaves money at
        // 120 and the baseline at 120, so the delta is 0.
        if (amount == 0) return;
        // If AddMoney throws, the mod's own money path is used instead.
        try { Sod.Player.AddMoney(amount); } catch { OwnMoney(amount); }
        if (_jointLast != int.MinValue) _jointLast += amount; // received money is not our own change
        _jointGot++;
    }

    /// Split: divorce or the setting turned off - each keeps half.
    void SplitJoint()
    {
        // Removes half of the non-negative balance using integer division. With 141 Crows, 70 is
        // removed and 71 kept.
        var half = Math.Max(0, Sod.Player.Money) / 2;
        if (half > 0) { try { Sod.Player.AddMoney(-half); } catch { OwnMoney(-half); } }
        _marriage!.Update(x => { x.Pooled = false; return x; });
        // Resets the baseline so a later pool starts fresh.
        _jointLast = int.MinValue;
        Sod.Hud.Notify(Lang.F($"The shared purse is split: you keep {Math.Max(0, Sod.Player.Money)} Crows."));
    }

    void JointMoneyTick()
    {
        // Skips until the slot, the world and the player are ready, and does nothing unless
        // married to a player.
        if (_marriage is null || !Sod.Game.IsWorldReady || !Sod.Player.IsReady) return;
        var m = M;
        if (m.PlayerSpouseKey.Length == 0) return;
        var spouse = SpousePlayer();
        // married and toggled off in settings: split once (also runs at world load)
        if (m.Pooled && !SharedMoneyOn)
        {
            // The spouse is told to split too, then this side halves its purse.
            if (spouse.IsValid) _marriageMsg!.ToPlayer(spouse, new MarriageMsg("split", Sod.Session.LocalPlayer.Name ?? "", 0));
            SplitJoint();
            return;
        }
        // a toggled-off setting turned back on, the wedding night or a relaunch:
        // the purse is pooled again
        if (!m.Pooled && SharedMoneyOn && spouse.IsValid && !_spouseSplit) { StartJoint(spouse); return; }
        if (!m.Pooled) return;
        var now = Sod.Player.Money;
        // The first look after a wedding or load only sets the baseline and sends nothing.
        if (_jointLast == int.MinValue) { _jointLast = now; return; }   // first look after wedding/load
        var delta = now - _jointLast;
        if (delta == 0) return;
        _jointLast = now;
        // The baseline is already advanced, so changes made while the spouse is absent are never
        // sent later.
        if (!spouse.IsValid) return;   // spouse not in the session
        _marriageMsg!.ToPlayer(spouse, new MarriageMsg("money", Sod.Session.LocalPlayer.Name ?? "", delta));   // sent deltas, not totals
        _jointSent++;
    }

    /// <summary>
    /// The panel shows "married" or "engaged" only for the current citizen partner, and null
    /// otherwise.
    /// </summary>
    string? MarriageWord()
    {
        if (M.MarriedTo >= 0 && MarriedToPartner) return Lang.T("married");
        else if (M.EngagedTo >= 0 && PartnerRef.IsValid && M.EngagedTo == PartnerRef.Id) return Lang.T("engaged");
        return null;
    }

    /// <summary>
    /// A debug line with both the citizen and player marriage state, the purse counters, the ring,
    /// and the wedding places or the City Hall fallback.
    /// </summary>
    string MarriageLine() =>
        $"  marriage: engaged to {(M.EngagedTo >= 0 ? NameOf(M.EngagedTo) : "-")}, married to {(M.MarriedTo >= 0 ? M.MarriedName : "-")}, player fiancé {(M.PlayerEngagedKey.Length > 0 ? M.PlayerEngagedKey : "-")}, player spouse {(M.PlayerSpouseName.Length > 0 ? M.PlayerSpouseName : "-")}, pooled {M.Pooled} (sent {_jointSent}, got {_jointGot}), shared money {SharedMoneyOn}, ring {HasRing}, wedding places {string.Join(", ", ChurchIds())}{(ChurchIds().Count == 0 ? NearestWeddingPlace().IsValid ? " City Hall " + NearestWeddingPlace().Name : " none" : "")}; {_marriageInfo}\n";
}
