/*
 * Runs New Life's player guidance and animal voice reactions, using state shared across the
 * partial Plugin class. Tutorial tips are conditions polled by TipTick; the first unseen tip that
 * is true is toasted, and its id is saved in the "tutorial" slot so it never repeats until
 * ResetTips clears the list. The guide is a paged popup: ShowHelp calls itself again from the
 * button callback to go to the next or previous page. Voice support hooks an optional mod's static
 * Noise event by reflection. OnVoiceNoise filters _actors by range and line of sight, then
 * ReactToVoice sets PetActor fields that ListenFrame and the movement code act on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Injection;
using SodApi;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace NewLife;

public sealed partial class Plugin
{
    // ──────────────────────────── state ────────────────────────────

    /// <summary>One tutorial tip: shows once when its condition turns true.</summary>
    private sealed class Tip
    {
        /// <summary>
        /// Key stored in the saved Seen list; renaming an existing id makes that tip show again for
        /// players who already saw it.
        /// </summary>
        public string Id = "";
        /// <summary>
        /// Polled by TipTick on every tick until the tip is seen; an exception here counts as
        /// false, so the tip stays pending.
        /// </summary>
        public Func<bool> When = null!;
        /// <summary>
        /// Evaluated only when the tip fires, so names such as L.Name reflect the current state; if
        /// it throws, the tip is not marked seen and is tried again later.
        /// </summary>
        public Func<string> Text = null!;
    }

    // ──────────────────────────── tips ────────────────────────────

    private void DeclareTutorial()
    {
        // One persisted TutorialState per save; the factory supplies an empty state when the slot
        // has no data yet.
        _tutorial = Mod.Save.Slot("tutorial", () => new TutorialState());
        // Registers TipTick with the tick scheduler at interval 2; TipTick applies its own
        // readiness and cooldown checks.
        Mod.Ticks.Every(2, Lang.T("tutorial tips"), TipTick);

        // List order is the priority: TipTick shows the first unseen tip whose condition holds.
        // The stray tip needs a cat or dog stray within 8 units of the player (squared distance
        // under 64). The owl tip needs an owl within 30 units (under 900).
        _tips = new List<Tip>
        {
            new()
            {
                // Fires once any start path is chosen (a non-empty Path). Being first, it wins
                // over path-specific tips that become true at the same time, and those follow
                // after the cooldown.
                Id = "welcome",
                When = () => _start.Value.Path.Length > 0,
                Text = () => Lang.T("New here? Ctrl+Alt+H opens the guide to New Life – any time."),
            },
            new()
            {
                Id = "life",
                When = () => _start.Value.Path == "life" && !L.IsActive,
                Text = () => Lang.T("Walk up to anyone and press Ctrl+Alt+T to take over their life."),
            },
            new()
            {
                Id = "own",
                When = () => _start.Value.Path == "own" && !L.IsActive,
                Text = () => Lang.T("Starting from scratch: look for work at notice boards and newspapers, or press Ctrl+Alt+J for job openings."),
            },
            new()
            {
                Id = "detective",
                When = () => IsDetective && !HasOffice,
                Text = () => Lang.T("Detective: buy an office at a property-sale board (\"Commercial units for sale\") – clients only come to an agency."),
            },
            new()
            {
                Id = "takeover",
                When = () => L.IsActive,
                Text = () => Lang.F($"You live {L.Name}'s life now. The identity panel (Ctrl+Alt+I) shows home, work, hours and door codes. Go to work in your shift for the wage."),
            },
            new()
            {
                Id = "atwork",
                When = () => L.IsActive && AtWork(L),
                Text = () => Lang.T("At work: look at the things around you – job tasks show up and pay a bonus. Ctrl+Alt+J shows your career."),
            },
            new()
            {
                Id = "partner",
                When = () => L.IsActive && L.Partner.IsValid,
                Text = () => Lang.F($"{L.PartnerName} is your partner. Be home by 22:00, and look at them to spend time together or give a gift."),
            },
            new()
            {
                Id = "secret",
                When = () => L.IsActive && (L.Secrets?.Any(s => s.Revealed) ?? false),
                Text = () => Lang.T("Everyone has secrets. Ctrl+Alt+K lists the ones you have found."),
            },
            new()
            {
                Id = "office",
                When = () => HasOffice,
                Text = () => Lang.T("Your office! Ctrl+Alt+C opens the agency window: take a request, hire a secretary or an assistant."),
            },
            new()
            {
                Id = "case",
                When = () => HasOffice && OpenCases().Any(),
                Text = () => Lang.T("Taken cases are on your case board, with objectives that tick themselves off."),
            },
            new()
            {
                Id = "business",
                When = () => HasBusiness,
                Text = () => Lang.T("Ctrl+Alt+B opens your business: open it, order stock, set prices, hire staff."),
            },
            new()
            {
                Id = "stray",
                When = () => _actors.Any(a => a.Role == "stray" && (a.Kind == "cat" || a.Kind == "dog")
                                              && a.Root != null && (a.Root!.transform.position - Sod.Player.Position).sqrMagnitude < 64),
                Text = () => Lang.T("A stray! Crouch and walk up to it: left click pets it, right click feeds it, F adopts it."),
            },
            new()
            {
                Id = "pet",
                When = () => OwnedCount > 0,
                Text = () => Lang.T("Ctrl+Alt+P: your pets – the pet shop, the vet clinic and the animal shelter are places in the city. Edit Decor → Decoration sells pet furniture."),
            },
            new()
            {
                Id = "markers",
                When = () => L.IsActive && _marks.Count > 0,
                Text = () => Lang.T("The glowing diamonds and rings show what you can do at work right now – each job task pays a bonus."),
            },
            new()
            {
                Id = "crate",
                When = () => HasBusiness && B.CrateLeft > 0 && OwnerInShop,
                Text = () => Lang.T("A delivery crate is in the back: the staff unpack it over their shift – or look at it and press F to help."),
            },
            new()
            {
                Id = "onhouse",
                When = () => HasBusiness && OwnerInShop && BizOpenAt(Sod.Time.Now.Hour),
                Text = () => Lang.T("At your own business, whatever you buy is on the house – it comes out of the stock. Collect the takings: more than 4,000 Crows left overnight draws thieves."),
            },
            new()
            {
                Id = "owl",
                When = () => _actors.Any(x => x.Role == "owl" && x.Root != null
                                              && (x.Root!.transform.position - Sod.Player.Position).sqrMagnitude < 900),
                Text = () => Lang.T("Hear that hooting? An owl is sitting somewhere up high – on a tree, a roof edge or a water tower."),
            },
            new()
            {
                Id = "voices",
                When = () => _voiceHooked && OwnedCount > 0,
                Text = () => Lang.T("Proximity Voice is on: the animals hear you. Talk to your dog and it comes; shout and the strays run."),
            },
        };
    }

    /// <summary>
    /// Treats a missing slot, value or list as "not seen"; the == true comparison turns a null
    /// result into false.
    /// </summary>
    private bool TipSeen(string id) => _tutorial?.Value?.Seen?.Contains(id) == true;

    /// <summary>Shows at most one pending tip: once it is true it is shown once, then remembered. Waits out popups so tips never pile up.</summary>
    private void TipTick()
    {
        // Stops while the tips setting is off or before DeclareTutorial has run. _nextTipAt is
        // left as it is, so a tip can appear at once when the setting is turned back on.
        if (_tipsOn == null || !_tipsOn.Value || _tutorial == null || _tips == null) return;
        // Waits for a ready world and player, and for no open popup, so a toast never lands on top
        // of a dialog.
        if (!Sod.Game.IsWorldReady || !Sod.Player.IsReady || PopupBusy) return;
        // The cooldown uses real time since startup, so game time scaling or pausing does not
        // shorten or stretch it.
        if (Time.realtimeSinceStartup < _nextTipAt) return;
        foreach (var tip in _tips)
        {
            if (TipSeen(tip.Id)) continue;
            bool cond;
            // A condition may touch data that is not loaded yet; catching here keeps one faulty
            // tip from blocking the tips after it.
            try { cond = tip.When(); }
            catch { cond = false; }
            if (!cond) continue;
            string text;
            // If building the text fails, the loop moves on to the next candidate in the same
            // tick, and this tip stays unseen.
            try { text = tip.Text(); }
            catch { continue; }
            // Copies the id into a local for the update lambda.
            var id = tip.Id;
            // Records the tip as seen before showing it, so a failure in the toast cannot make it
            // repeat.
            _tutorial.Update(x =>
            {
                // Seen can be null in loaded state, so it is created on first use.
                x.Seen ??= new List<string>();
                x.Seen.Add(id);
                return x;
            });
            // Prefixes the translated word "Tip" to the tip's own text.
            Sod.Hud.Toast(Lang.T("Tip") + ": " + text, NotifyStyle.Message, 14f);
            // Example: a tip shown at 100 s of real time blocks every further tip until 130 s.
            _nextTipAt = Time.realtimeSinceStartup + 30f;   // tips stay well apart
            // Leaves after the first tip shown, so a tick never shows two even when several
            // conditions are true.
            return;    // one tip at a time
        }
    }

    /// <summary>Shows the tutorial tips again.</summary>
    private void ResetTips()
    {
        // Does nothing before the slot exists (DeclareTutorial not yet run).
        if (_tutorial == null) return;
        _tutorial.Update(x =>
        {
            // An empty list makes every tip eligible again, in list order.
            x.Seen = new List<string>();
            return x;
        });
        // Drops the 30 s cooldown so the next TipTick can show the first pending tip straight
        // away.
        _nextTipAt = 0;
        Sod.Hud.Toast(Lang.T("The tutorial tips start over."), NotifyStyle.Message);
    }

    // ──────────────────────────── guide ────────────────────────────

    /// <summary>Help text of one guide page; a few pages get extra details.</summary>
    private string HelpText(int page)
    {
        // Only pages 1, 4 and 5 get an extra paragraph; any other page gets an empty string and
        // returns the plain page text.
        var more = page switch
        {
            1 => Lang.T("At work, glowing diamonds and rings mark what you can do right now. A street stall vendor works at their stall – the panel shows where it is."),
            4 => Lang.T("What you buy at your own business is on the house (it comes out of the stock). Deliveries arrive as a crate in the back – the staff unpack it, or look at it and press F. Don't leave more than 4,000 Crows there overnight: break-ins and hold-ups."),
            5 => Lang.T("Birds sit up on lamps, roof edges, water towers and trees; at night an owl may watch you from up there. With the Proximity Voice mod the animals hear you: dogs come when you talk, a shout scares strays and birds."),
            _ => "",
        };
        var text = HelpPage(page);
        // The extra paragraph is separated from the page by a blank line.
        return more.Length > 0 ? text + "\n\n" + more : text;
    }

    /// <summary>Text of one guide page.</summary>
    private string HelpPage(int page) => page switch
    {
        0 => Lang.T("New Life turns the city into a life you can live. Play it three ways: as the Detective (your own agency and cases), by taking over anyone's life (their job, home, partner and secrets), or from scratch (a small flat, 300 Crows, find work, open a business). Animals live everywhere – in flats and on the streets.\n\nUse Next and Back to read on."),
        1 => Lang.T("Walk up to someone and press Ctrl+Alt+T: you become them – their look, keys, codes, job and friends. The identity panel (Ctrl+Alt+I) shows home, work, hours and door codes.\n\nGo to work during your shift for the wage; look at things at work for job tasks and bonuses. Your boss rates every shift – good ones lead to promotions (Ctrl+Alt+J). Everyone hides secrets (Ctrl+Alt+K). Ctrl+Alt+R leaves the life; it is remembered."),
        2 => Lang.T("A partner expects you home by 22:00 – look at them to spend time together or give a gift, and don't forget their birthday.\n\nAnyone can date: talk to people (small talk, compliments, a drink), ask them out (a bar or diner at 19:00), then ask them to be your partner and move in. Two players can be partners too."),
        3 => Lang.T("Buy an office at a property-sale board (\"Commercial units for sale\"). Ctrl+Alt+C opens the agency window: client requests (find someone, a lost item, a cheating partner, a lost pet, murders …), your cases, staff and reports.\n\nHire a secretary, assistants (they tail people) and guards. Solved cases bring money, social credit and reputation. Ctrl+Alt+O plots a route to your office."),
        4 => Lang.T("Not the detective? Buy business premises at a property-sale board – a shop, café, bar or restaurant – or ask a worker \"Would the owner sell this place?\".\n\nCtrl+Alt+B: open and close, prices, stock (delivered in 1–3 days), staff, upgrades. The takings stay at the business – collect them, or send them home with the courier. Regulars come back when you serve them well."),
        5 => Lang.T("Strays run from you – crouch and walk up to one. Left click pets it, right click feeds it (treats), F adopts it. Ctrl+Alt+P: your pets. G throws a ball for your pet.\n\nEdit Decor → Decoration sells pet beds, cat towers, cages, tanks and an aquarium (they come with their animal). Lost-pet posters on the walls pay a reward; a parrot might tell you a door code."),
        _ => Lang.T("Ctrl+Alt+T take over · R leave the life · I panel · J career · K secrets · B business · C agency · O route to the office · P pets · H this guide · D debug file for bug reports.\n\nSettings → Mods → NewLife: everything in sections – switch off the tutorial tips there, or show them again."),
    };

    /// <summary>Opens the guide at its first page.</summary>
    private void OpenHelp()
        => ShowHelp(0);

    /// <summary>Shows one guide page, with Back and Next until the last page.</summary>
    private void ShowHelp(int page)
    {
        // Leaves if another popup is open. It goes on when the busy popup is this guide's own
        // popup that is not done, so Next and Back can replace it from inside its callback.
        if (PopupBusy && (_helpPopup == null || _helpPopup.IsDone)) return;
        // The page count comes from HelpTitles. HelpPage's default arm supplies the text for any
        // index past 5.
        var last = HelpTitles.Length - 1;
        // Clamping keeps HelpTitles indexing in range, even for a stray call with a negative or
        // too-large page.
        page = Mathf.Clamp(page, 0, last);
        // Close is always index 0. Back and Next get whatever index they end up at, and the
        // callback compares the pressed index against these.
        var buttons = new List<string> { Lang.T("Close") };
        // -1 means "no such button"; the popup never reports it, so a missing Back or Next can
        // never match.
        var backAt = -1;
        var nextAt = -1;
        // Example: page 0 gives [Close, Next] with nextAt 1. A middle page gives [Close, Back,
        // Next] with backAt 1 and nextAt 2. The last page gives [Close, Back].
        if (page > 0) { backAt = buttons.Count; buttons.Add(Lang.T("Back")); }
        if (page < last) { nextAt = buttons.Count; buttons.Add(Lang.T("Next")); }
        // Shows a 1-based position; for example page index 2 with last 5 reads "(3/6)".
        var title = $"{Lang.T(HelpTitles[page])}  ({page + 1}/{last + 1})";
        // The handle is kept so the busy check above can tell the guide's own popup apart from
        // others.
        _helpPopup = Sod.Hud.Popup(title, HelpText(page), buttons.ToArray(), i =>
        {
            // Pressing Close matches neither index, so the popup just closes and no new page
            // opens.
            if (i == nextAt) ShowHelp(page + 1);
            else if (i == backAt) ShowHelp(page - 1);
        });
    }

    // ──────────────────────────── Proximity Voice ────────────────────────────

    /// <summary>Listens to New Life players' voices: dogs come when called, strays flee.</summary>
    private void DeclareVoicePets()
    {
        // Tries now and again at every world load, in case the voice mod's assembly loads later;
        // after a success _voiceHooked makes later calls no-ops.
        TryHookVoice();
        Sod.Game.WorldReady += _ => TryHookVoice();
    }

    /// <summary>Hooks Proximity Voice's noise event if that mod is loaded; it is optional, found by name.</summary>
    private void TryHookVoice()
    {
        // Keeps the handler from being attached twice, which would double every reaction.
        if (_voiceHooked) return;
        try
        {
            Type? evType = null;
            // Checks every loaded assembly whose name contains "ProximityVoice", ignoring case,
            // and stops at the first that has the type.
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                var name = asm.GetName().Name ?? "";
                if (name.IndexOf("ProximityVoice", StringComparison.OrdinalIgnoreCase) < 0) continue;
                evType = asm.GetType("ProximityVoice.VoiceEvents");
                if (evType != null) break;
                // Set for an assembly that matches by name but lacks the type; the search then
                // goes on to the remaining assemblies.
                _voiceInfo = "Proximity Voice found, but it is an older build without VoiceEvents (update it)";
            }
            // No usable assembly: returns quietly without hooking, and the next WorldReady tries
            // again.
            if (evType == null) return;
            // The event must be public and static.
            var ev = evType.GetEvent("Noise", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static);
            if (ev == null) { _voiceInfo = "Proximity Voice: VoiceEvents.Noise missing"; return; }
            // Binds this instance's private OnVoiceNoise to the event's handler type.
            // CreateDelegate throws if the signatures don't match, which the catch below records.
            var handler = Delegate.CreateDelegate(ev.EventHandlerType!, this, typeof(Plugin).GetMethod(nameof(OnVoiceNoise), System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!);
            // A null target is used because the event is static.
            ev.AddEventHandler(null, handler);
            _voiceHooked = true;
            _voiceInfo = "Proximity Voice: listening";
            Mod.Log.Info("Pets: hooked into Proximity Voice – the animals hear voices");
        }
        catch (Exception e)
        {
            // A failure is shown in the status line and logged. _voiceHooked stays false, so the
            // next world load retries.
            _voiceInfo = "Proximity Voice hook failed: " + e.Message;
            Mod.Log.Warning("Pets: " + _voiceInfo);
        }
    }

    /// <summary>Called by Proximity Voice for each noise: the animals within earshot react to it.</summary>
    private void OnVoiceNoise(Vector3 at, float loud, int kind, bool byYou)
    {
        try
        {
            // Ignores noise when the setting is off, when no world is loaded, or when loudness is
            // 0.05 or lower.
            if (_voicePets == null || !_voicePets.Value || !Sod.Game.IsWorldReady || loud <= 0.05f) return;
            // Counts every noise that passed the filter, for VoicePetsLine.
            _voicesHeard++;
            // how far the speaker can be heard, scaled by how loud and the kind of noise
            var radius = 6f + 18f * Mathf.Clamp01(loud);
            // The radius is 6 + 18 × loudness, then scaled by the voice kind. Examples: loudness
            // 0.5 as normal speech gives 15 units; a whisper gives 15 × 0.45 = 6.75; crackle or
            // radio gives 8.25; full loudness as normal speech gives 24.
            var reach = kind == VoiceWhisper ? 0.45f : kind == VoiceCrackle || kind == VoiceRadio ? 0.55f : 1f;
            radius *= reach;
            // Both flags exclude whispers. They are passed to ReactToVoice in this order, so the
            // over-0.7 flag arrives there as shout and the over-0.5 flag as raised.
            var loudEnough = loud > 0.7f && kind != VoiceWhisper;
            var shout = loud > 0.5f && kind != VoiceWhisper;
            var now = Time.realtimeSinceStartup;
            // Loops over a snapshot list of _actors.
            foreach (var a in _actors.ToList())
            {
                // Skips animals that are destroyed or inactive in the scene.
                if (a.Root == null || !a.Root!.activeInHierarchy) continue;
                // Actors with the "remote" role never react here.
                if (a.Role == "remote") continue;
                // An animal that reacted in the last 6 s ignores further noise.
                if (a.HeardCd > now) continue;
                var p = a.Root.transform.position;
                var d = Vector3.Distance(p, at);
                if (d > radius) continue;
                // Counts as the same floor when the heights differ by less than 3 units.
                var sameFloor = Mathf.Abs(p.y - at.y) < 3f;
                // Beyond 2 units, a blocked line from mouth height (1.2 up) to the animal (0.3 up)
                // only lets it hear from within half the radius. Example: with radius 15, a
                // walled-off animal 10 away is skipped, but one 6 away still hears.
                if (d > 2f && !PathClear(at + Vector3.up * 1.2f, p + Vector3.up * 0.3f, 0.2f) && d > radius * 0.5f) continue;
                if (!ReactToVoice(a, at, d, radius, kind, byYou, loudEnough, shout, sameFloor)) continue;
                // The cooldown is set only when ReactToVoice returns true; animals that just
                // glance stay free to react to the next noise.
                a.HeardCd = now + 6f;     // one reaction per voice
                _voiceReactions++;
            }
        }
        catch (Exception e) { _voiceInfo = "voice: " + e.Message; }
    }

    /// <summary>Makes one animal react to a voice; true when it did.</summary>
    private bool ReactToVoice(PetActor a, Vector3 at, float d, float radius, int kind, bool byYou, bool shout, bool raised, bool sameFloor)
    {
        var kind2 = a.Kind;
        // Counts as owned when the role is "mine" or the animal is currently following.
        var owned = a.Role == "mine" || a.Follow;
        // birds scare off when someone raises their voice nearby
        if (a.Role == "pigeon" || a.Role == "crow" || a.Role == "gull")
        {
            // Birds need a raised voice, must not be flying or already heading to a perch, and
            // must be within 70% of the radius.
            if (!raised || a.Flying || a.FlyTo || d > radius * 0.7f) return false;
            BirdsUp(a, at);
            return true;
        }
        // owls sometimes shift to another perch
        if (a.Role == "owl")
        {
            // Random.value is in [0, 1], so an owl that is not already moving relocates on roughly
            // 60% of noises.
            if (a.FlyTo || a.Flying || UnityEngine.Random.value > 0.6f) return false;
            var cur = a.Root!.transform.position;
            var nest = PickPerch(Sod.Player.Position, OwlPerches, 15f, 45f, cur, 35f);
            // The owl only moves when the chosen perch is more than 5 units from where it sits
            // (squared distance over 25).
            if (nest != null && (nest.Value.pos - cur).sqrMagnitude > 25f)
            {
                a.Goal = nest.Value.pos;
                a.FlyTo = true;
                a.ToPerch = true;
                a.Perched = false;
                return true;
            }
            return false;
        }
        // small animals run from a voice on the same floor
        if (a.Role == "rat" || a.Role == "mouse")
        {
            // Rats and mice need no loudness check: any noise on their floor sends them up to 9
            // units away, unless they are already fleeing.
            if (!sameFloor || a.Fleeing) return false;
            return RunFrom(a, at, 9f);
        }
        if (a.Role == "chicken")
        {
            // Chickens react only to a raised voice on their own floor; they cluck and run a short
            // 4 units.
            if (!raised || !sameFloor) return false;
            PetSay(a, "cluck", 12f, 0.8f);
            return RunFrom(a, at, 4f);
        }
        // caged animals stay put; caged birds call back
        if (a.Caged || a.Role == "caged" || a.Role == "owncage")
        {
            // Caged parrots and budgies call back; other caged animals return false and so get no
            // cooldown.
            if (kind2 == "parrot") { PetSay(a, "squawk", 18f, 0.7f); return true; }
            if (kind2 == "budgie") { PetSay(a, "chirp", 10f, 0.5f); return true; }
            return false;
        }
        var isBig = kind2 == "dog" || kind2 == "cat" || kind2 == "raccoon";
        // Animals other than dogs, cats and raccoons only glance at the voice for 4 s and return
        // false, so no cooldown is set.
        if (!isBig) { TurnTo(a, at, 4f, false); return false; }

        // a pet you call (or own) comes running
        if (owned && byYou)
        {
            // A following pet only answers (40% chance) and looks at the player for 2 s; it is
            // already coming along.
            if (a.Follow) { if (UnityEngine.Random.value < 0.4f) PetSay(a, kind2 == "dog" ? "bark" : "meow", 14f, 0.6f); TurnTo(a, at, 2f, true); return true; }
            // On another floor the pet can only answer (50% chance); it does not path toward the
            // voice.
            if (!sameFloor) { if (UnityEngine.Random.value < 0.5f) PetSay(a, kind2 == "dog" ? "bark" : "meow", 16f, 0.7f); return true; }
            // a pet that knows tricks may show one when you talk to it close by
            var ps = PetById(a.PetId);
            // A trick needs a close voice (under 5 units), no trick already running, and at least
            // one known trick. The chance is 45% for dogs and 15% for other animals.
            if (ps != null && d < 5f && a.TrickT <= 0f && Tricks.Any(t => KnowsTrick(ps, t.Id)) && UnityEngine.Random.value < (kind2 == "dog" ? 0.45f : 0.15f))
            {
                var ks = Tricks.Where(t => KnowsTrick(ps, t.Id)).ToList();
                // Prefers "sit" when the pet knows it, otherwise the first known trick.
                StartTrick(a, ks.FirstOrDefault(t => t.Id == "sit").Id ?? ks[0].Id);
                return true;
            }
            // Dogs always come; cats and raccoons come 40% of the time and otherwise stare for 5–9
            // s.
            if (kind2 == "dog" || UnityEngine.Random.value < 0.4f)
            {
                GoTowards(a, at);
                // HearT of 14 keeps the animal attentive toward the player once it stops walking.
                a.HearT = 14f;
                a.HearAt = at;
                a.HearMe = true;
            }
            else TurnTo(a, at, UnityEngine.Random.Range(5f, 9f), true);
            if (UnityEngine.Random.value < (kind2 == "dog" ? 0.5f : 0.35f)) PetSay(a, kind2 == "dog" ? "bark" : "meow", 16f, 0.7f);
            // Calling a pet wakes it: lying and resting are cleared.
            a.Lying = false; a.Resting = false;
            return true;
        }
        // a home dog barks at the voice of a trespassing player and turns toward them
        if (byYou && kind2 == "dog" && a.Role == "home" && Sod.Player.IsTrespassing && kind != VoiceWhisper)
        {
            // Only the player's own non-whisper voice while trespassing sets off a home dog.
            PetSay(a, "bark", 30f, 1f);
            TurnTo(a, at, 4f, false);
            return true;
        }
        // strangers are afraid of a shout; guard dogs bark at the shouter, cats watch
        if (a.Role == "guard" && kind2 == "dog") { PetSay(a, "bark", 28f, 0.9f); TurnTo(a, at, 4f, false); return true; }
        if ((a.Role == "stray" || a.Role == "lost" || a.Role == "orphan" || a.Role == "walk" || a.Role == "home"))
        {
            // A shout sends non-friend animals running 8 units, but only on the same floor and
            // within 60% of the radius; "walk" animals never flee.
            if (shout && !a.Friend && a.Role != "walk" && sameFloor && d < radius * 0.6f) return RunFrom(a, at, 8f);
            // Friends watch for 6 s, others for a random 3–5 s; an animal that is moving keeps
            // moving.
            if (!a.Moving) TurnTo(a, at, a.Friend ? 6f : UnityEngine.Random.Range(3f, 5f));
            if (kind2 == "dog" && UnityEngine.Random.value < 0.3f) PetSay(a, "bark", 22f, 0.7f);
            else if (kind2 == "cat" && a.Friend && UnityEngine.Random.value < 0.3f) PetSay(a, "meow", 14f, 0.6f);
            return true;
        }
        // Any other role or kind does not react.
        return false;
    }

    /// <summary>Makes an animal look toward a voice (and stand still a moment).</summary>
    private static void TurnTo(PetActor a, Vector3 at, float seconds = 4f, bool me = false)
    {
        // Max keeps a short glance from cutting off a longer listening period that is already
        // running.
        a.HearT = Mathf.Max(a.HearT, seconds);
        a.HearAt = at;
        a.HearMe = me;
        // A fleeing animal keeps running; only the listening target is updated.
        if (!a.Fleeing)
        {
            a.Moving = false;
            a.Wait = Mathf.Max(a.Wait, seconds);
        }
        a.Lying = false;
        a.Resting = false;
    }

    /// <summary>Turns a listening animal; returns true while it is listening (so wandering stops).</summary>
    private bool ListenFrame(PetActor a, Vector3 me, float dt)
    {
        // Returns false once the timer has run out, so normal wandering takes over.
        if (a.HearT <= 0) return false;
        // The timer counts down even on frames where the animal is moving, fleeing or following.
        a.HearT -= dt;
        if (a.Moving || a.Fleeing || a.Follow) return false;
        // Faces the player when the voice was the player's, otherwise the spot the noise came
        // from.
        var to = (a.HearMe ? me : a.HearAt) - a.Root!.transform.position;
        Face(a, to, dt, 240f);
        // Holding Wait at 0.5 s or more keeps the wander logic from starting a new walk while it
        // listens.
        a.Wait = Mathf.Max(a.Wait, 0.5f);
        return true;
    }

    /// <summary>Walks a dog/cat toward a voice: a spot clearly closer to the speaker.</summary>
    private void GoTowards(PetActor a, Vector3 at)
    {
        // Nearest-to-speaker spots are tried first, so the animal ends up close to the player.
        var pos = a.Root!.transform.position;
        // try the nearest-to-speaker spots first, so the dog comes to the right place
        var spot = a.Spots.Where(s => (s - at).sqrMagnitude > 0.8f * 0.8f).OrderBy(s => (s - at).sqrMagnitude).Take(5)
            .FirstOrDefault(s => WalkLine(pos, s, 0.25f));
        // default (Vector3.zero) means no reachable spot; the animal then just turns toward the
        // voice.
        if (spot == default) { TurnTo(a, at); return; }
        a.Goal = spot;
        a.Moving = true;
        a.Fleeing = false;
        // Clearing Wait lets it start walking on the next frame.
        a.Wait = 0f;
    }

    /// <summary>Runs an animal to a spot far from the speaker; false when no such spot.</summary>
    private bool RunFrom(PetActor a, Vector3 at, float far)
    {
        // Without known spots there is nowhere to run, and false tells the caller no reaction
        // happened.
        if (a.Spots.Count == 0) return false;
        var pos = a.Root!.transform.position;
        // A candidate must be farther from the speaker than the animal is, by at least 4 in
        // squared distance, and within far × √2 of the animal. With far 9 that is about 12.7
        // units.
        var cands = a.Spots.Where(s => (s - at).sqrMagnitude > (pos - at).sqrMagnitude + 4f && (s - pos).sqrMagnitude < far * far * 2f)
            .OrderByDescending(s => (s - at).sqrMagnitude).Take(5)
            .Where(s => WalkLine(pos, s, 0.1f)).Take(3).ToList();
        if (cands.Count == 0) return false;
        // A random pick among the survivors keeps repeated scares from always using the same spot.
        a.Goal = cands[UnityEngine.Random.Range(0, cands.Count)];
        a.Moving = true;
        a.Fleeing = true;
        a.Lying = false;
        a.Resting = false;
        if (a.Role == "rat" || a.Role == "mouse") PetSay(a, "squeak", 8f, 0.5f);
        return true;
    }

    /// <summary>A voice scares the birds near it into the air: a whole cluster together.</summary>
    private void BirdsUp(PetActor a, Vector3 at)
    {
        // The flock is every bird of the same role within 6 units of the startled one (squared
        // distance under 36) that is not already airborne.
        var pos = a.Root!.transform.position;
        var first = true;
        foreach (var b in _actors.Where(x => x.Role == a.Role && !x.Flying && !x.FlyTo && x.Root != null
                          && (x.Root!.transform.position - pos).sqrMagnitude < 36f).ToList())
        {
            var away = b.Root!.transform.position - at;
            // The flight direction is horizontal, pointing away from the voice.
            away.y = 0;
            // A bird directly at the voice would give a zero vector, so it falls back to forward.
            if (away.sqrMagnitude < 0.01f) away = Vector3.forward;
            b.Perched = false;
            // Random yaw of ±35° spreads the flock instead of sending it off in one line.
            b.FlyDir = Quaternion.Euler(0, UnityEngine.Random.Range(-35f, 35f), 0) * away.normalized;
            b.Flying = true;
            b.Moving = true;
            b.FlyT = 0;
            // Every bird in the flock gets the cooldown, so the same noise does not reach them
            // again in OnVoiceNoise's loop.
            b.HeardCd = Time.realtimeSinceStartup + 6f;     // one reaction per voice
            // Only the first bird makes a sound, so a flock makes one flutter (and one caw for
            // crows).
            if (first) { PetSay(b, "flutter", 16f, 0.9f); if (b.Role == "crow") PetSay(b, "caw", 22f, 0.8f); first = false; }
        }
    }

    /// <summary>Voice line for the status report.</summary>
    private string VoicePetsLine()
        => $"  voices: {_voiceInfo}, setting {(_voicePets?.Value == true ? "on" : "off")}, heard {_voicesHeard}, reactions {_voiceReactions}\n";

    // ──────────────────────────── work markers ────────────────────────────

    /// <summary>Shows floating job/work markers every frame; removed when the world unloads or the setting is switched off.</summary>
    private void DeclareWorkMarkers()
    {
        // MarkerFrame runs every frame under the "work-markers" key.
        Mod.Ticks.Update("work-markers", MarkerFrame);
        // Markers are removed on world unload so no objects from the old world stay in _marks.
        Sod.Game.WorldUnloaded += _ => ClearMarks();
        // With no setting declared (_taskMarks null), no listener is added; turning the setting
        // off clears the markers at once.
        _taskMarks?.OnChanged(on =>
        {
            if (!on) ClearMarks();
        });
    }

    /// <summary>Removes all markers (sign balloons and glowing rings).</summary>
    private void ClearMarks()
    {
        // Each Destroy is wrapped on its own, so a failure on one object does not leave the rest
        // behind.
        foreach (var m in _marks.Values)
        {
            try { if (m.sign != null) UnityEngine.Object.Destroy(m.sign); } catch { }
            try { if (m.ring != null) UnityEngine.Object.Destroy(m.ring); } catch { }
        }
        // The dictionary is emptied after all destroys, so MarkerFrame can build fresh markers.
        _marks.Clear();
    }
}
