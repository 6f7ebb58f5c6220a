using System;
using SodApi;
using UnityEngine;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace NewLife;

/// <summary>
/// Outfits, job perks and pet care. What you wear changes how people treat you: overalls pass at an open
/// business, the citizens can forget having seen you, a building's wanted level can be cleared, the shoes
/// follow the outfit, and your outfits persist in your save.
/// </summary>
public sealed partial class Plugin : SodPlugin<Plugin>
{
    /// <summary>The CITIZENS' MEMORY of your face – that is what kept people reacting to a uniform.
    /// Returns how many citizens forgot you.</summary>
    int ForgetMySightings()
    {
        int cleared = 0;
        try
        {
            if (!Sod.Citizens.IsAiRunningHere) return 0;
            var me = Player.Instance;
            if (me == null) return 0;

            // The flag is set before the lookup, so a failed search is not repeated on every call
            // and a null result stays null for the session.
            if (!_sightingsLooked)
            {
                _sightingsLooked = true;
                // We take the dictionary property found by STRUCTURE ("Dictionary<Human, ...Sighting>") – the
                // game's field names hold no promises: a build that renames it loses the fix silently (and says
                // so in the log) instead of crashing the launch. The VALUES are never constructed by us;
                // forgetting just takes them out.
                _sightingsProp = typeof(Human).GetProperties(BindingFlags.Instance | BindingFlags.Public)
                    .FirstOrDefault(p =>
                    {
                        var tp = p.PropertyType;
                        // Closed generic types are named like "Dictionary`2", so the prefix test
                        // matches any Dictionary whatever its type arguments are.
                        if (!tp.IsGenericType || !tp.Name.StartsWith("Dictionary")) return false;
                        var args = tp.GetGenericArguments();
                        return args.Length == 2 && typeof(Human).IsAssignableFrom(args[0])
                            && args[1].Name.Contains("Sighting");
                    });
                Mod.Log.Info("Outfits: sightings memory – " +
                    (_sightingsProp != null ? $"Human.{_sightingsProp.Name}" : "not found"));
            }
            if (_sightingsProp == null) return 0;

            MethodInfo? remove = null;
            foreach (var c in Sod.World.Citizens)
            {
                if (c == null) continue;
                try
                {
                    var dict = _sightingsProp.GetValue(c);
                    if (dict == null) continue;
                    // Resolved LAZILY on the first live dictionary. Only a Remove that returns true counts:
                    // that is a sighting that really was there.
                    remove ??= dict.GetType().GetMethods().FirstOrDefault(m =>
                        m.Name == "Remove" && m.GetParameters().Length == 1);
                    int n;
                    // "is true" counts a null or non-bool result as not removed, so n is only ever
                    // 0 or 1.
                    if (remove != null) { bool f = remove.Invoke(dict, new object[] { me }) is true; n = f ? 1 : 0; }
                    else n = 0;
                    // With n at 0 or 1, this counts exactly the citizens who had a sighting of
                    // you.
                    if ((n & (1)) != 0) cleared++;  // only spots that really were there
                }
                catch { /* one citizen at a time */ }
            }
        }
        catch (Exception e) { _outfitInfo = "sightings: " + e.Message; }
        // This runs even after the outer catch, so removals made before a failure still count in
        // the total.
        _sightingsCleared += cleared;
        return cleared;
    }

    /// <summary>A fresh look: every writable "wanted" level of the building you are in goes back to 0.
    /// Returns how many were cleared.</summary>
    int EndMyWanted()
    {
        int cleared = 0;
        try
        {
            if (!Sod.Citizens.IsAiRunningHere) return 0;
            var building = Player.Instance?.currentBuilding;
            if (building == null) return 0;
            foreach (var prop in building.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public))
            {
                // Only writable float properties whose name contains "wanted", in any case, are
                // touched. Every other property of the building is skipped.
                if (prop.PropertyType != typeof(float) || !prop.CanWrite
                    || prop.Name.IndexOf("wanted", StringComparison.OrdinalIgnoreCase) < 0) continue;
                try
                {
                    // Only levels above zero are reset and counted. A level already at 0 adds
                    // nothing to the total.
                    if ((float)prop.GetValue(building)! > 0f)
                    {
                        prop.SetValue(building, 0f);
                        cleared++;
                        Mod.Log.Info("Outfits: fresh look – NewBuilding." + prop.Name + " set to 0");
                    }
                }
                catch { /* one level at a time */ }
            }
        }
        catch (Exception e) { _outfitInfo = "wanted: " + e.Message; }
        _wantedCleared += cleared;
        return cleared;
    }

    /// <summary>The shoes follow the outfit: the first of its shoe names the game knows is put on you
    /// (and on your descriptors). Your own shoes are remembered the first time, for "own".</summary>
    void SetShoes(string id)
    {
        try
        {
            var me = Player.Instance;
            var holders = new List<object>();
            if (me != null) holders.Add(me);
            var descriptors = Native.Get(me, "descriptors");
            if (descriptors != null) holders.Add(descriptors);
            var slots = holders.Select(h => (Owner: h, Prop: h.GetType().GetProperty("footwear")))
                .Where(x => x.Prop != null && x.Prop.PropertyType.IsEnum && x.Prop.CanWrite).ToList();
            if (slots.Count == 0) { _shoeInfo = "no footwear on you"; return; }
            // The enum type and its names come from the first holder. Another holder whose enum
            // lacks the chosen name throws in Enum.Parse, is caught, and is left out of the "set"
            // count.
            var type = slots[0].Prop!.PropertyType;
            string now = slots[0].Prop!.GetValue(slots[0].Owner)?.ToString() ?? "";
            // Your own shoes are recorded only while nothing is stored, so later outfit changes
            // never overwrite them.
            if (string.IsNullOrEmpty(Ow.OwnShoes))
                _outfits.Update(st => { st.OwnShoes = now; return st; });
            // An unknown outfit gives an empty list, which ends in "shoes stay".
            string[] wanted = id == "own" ? new string[] { Ow.OwnShoes } : OutfitOf(id)?.Shoes ?? new string[0];
            var names = Enum.GetNames(type);
            foreach (var w in wanted)
            {
                if (string.IsNullOrEmpty(w)) continue;
                // An exact match, ignoring case, wins. Otherwise the first name containing the
                // wanted word is used, so "boot" would pick a name like "Boots".
                var name = names.FirstOrDefault(x => x.Equals(w, StringComparison.OrdinalIgnoreCase))
                    ?? names.FirstOrDefault(x => x.IndexOf(w, StringComparison.OrdinalIgnoreCase) >= 0);
                if (name == null) continue;
                int set = 0;
                foreach (var (owner, prop) in slots)
                {
                    try { prop!.SetValue(owner, Enum.Parse(prop.PropertyType, name)); set++; }
                    catch { /* one holder at a time */ }
                }
                _shoeInfo = $"shoes {now} → {name} on {set} of {slots.Count} (the game has {string.Join(", ", names)})";
                // The first wanted name the game knows wins. Later entries in the list only act as
                // fallbacks.
                return;
            }
            _shoeInfo = $"shoes stay {now} (the game has {string.Join(", ", names)})";
        }
        catch (Exception e) { _shoeInfo = "shoes: " + e.Message; }
    }

    /// <summary>Overalls pass at a business that is open and is nobody's home.</summary>
    bool OverallsCover(NewAddress a)
    {
        try
        {
            // A null Worn counts as your own clothes, never as overalls.
            if (a == null || (Ow.Worn ?? "") != "overalls") return false;
            var company = Native.Get(a, "company");
            if (company == null) return false;
            if (Native.Get(a, "residence") != null) return false;
            // The desired state is consulted only when the actual one is null. A non-bool value
            // counts as closed.
            var open = Native.Get(company, "openForBusinessActual") ?? Native.Get(company, "openForBusinessDesired");
            return open is true;
        }
        catch { return false; }
    }

    string OutfitsLine() =>
        $"  outfits: wearing {Ow.Worn ?? "own"}, owned [{string.Join(", ", Ow.Owned ?? new List<string>())}], own shoes '{Ow.OwnShoes}', changes {Ow.Changes}; {_shoeInfo}; sightings forgotten {_sightingsCleared}, wanted cleared {_wantedCleared}; {_outfitInfo}\n";

    static string PerkKind(string title) => PerkKinds.TryGetValue(Norm(title), out var kind) ? kind : "";

    internal static string PerkText(string title) => PerkKind(title) switch
    {
        "badge" => Lang.T("Badge: go anywhere while on shift"),
        "files" => Lang.T("Staff files reveal every coworker"),
        "keys" => Lang.T("Keys to the whole company"),
        "landlord" => Lang.T("Keys to every flat in your building"),
        _ => "",
    };

    /// <summary>The job-title perks, one row per job title, resolved by name (see PerkKind).</summary>
    void ApplyPerks(bool announce)
    {
        // These are reset before any check, so a lost or changed job drops the old perk even when
        // no perk applies now.
        PerkAddressIds.Clear();
        BadgeOnDuty = false;
        if (!L.IsActive) return;
        var kind = PerkKind(L.JobTitle);
        int keys = 0;
        try
        {
            // A negative OwnCompanyId means there is no employer, and no keys are given.
            if (kind == "keys" && OwnCompanyId >= 0)
            {
                // keys to EVERY address of the employer
                foreach (var a in Sod.World.Addresses)
                    if (a != null && a.company != null && a.company.companyID == OwnCompanyId)
                    { Sod.Player.AddKey(a, false); keys++; }
            }
            else if (kind == "landlord" && L.Home.IsValid)
            {
                // the other flats of the same building; never your own (you have it already)
                foreach (var a in Sod.World.Addresses)
                {
                    if (a == null) continue;
                    AddressRef r = a;
                    // A flat is skipped when it is the same address as your home.
                    if (r == L.Home) continue;
                    // only a flat somebody lives in
                    if (r.Building != L.Home.Building) continue;
                    // Empty flats get no key.
                    if (Sod.World.Residents(r).Count == 0) continue;
                    Sod.Player.AddKey(r, false);
                    PerkAddressIds.Add(r.Id);
                    keys++;
                }
            }
        }
        catch (Exception e) { Mod.Log.Warning($"Perks: {e.Message}"); }
        if (kind.Length > 0) Mod.Log.Info($"Perk '{kind}' for {L.JobTitle}: {keys} keys");
        // The log line is written for any perk. The HUD only hears of it when asked to announce
        // and at least one key was given.
        if (announce && keys > 0)
            Sod.Hud.Notify(kind == "landlord"
                ? Lang.F($"You have the keys to {keys} flats in your building.")
                : Lang.F($"You have the keys to {keys} places of your company."));
    }

    /// <summary>The badge is your job card: it is on only while the perk is active and you are on shift.</summary>
    void UpdateBadge() => BadgeOnDuty = L.IsActive && PerkKind(L.JobTitle) == "badge" && IsShiftNow();

    void RevealStaff()
    {
        if (PerkKind(L.JobTitle) != "files" || OwnCompanyId < 0) return;
        var colleagues = new List<Human>();
        foreach (var c in Sod.World.Citizens)
        {
            try
            {
                // You are left out by ID, and dead citizens are left out too.
                if (c == null || c.humanID == L.Target.Id || !c.IsAlive()) continue;
                var emp = c.job?.employer;
                if (emp != null && emp.companyID == OwnCompanyId) colleagues.Add(c);
            }
            catch { /* one citizen at a time */ }
        }
        if (colleagues.Count == 0) { Sod.Hud.Notify(Lang.T("The staff files are empty.")); return; }
        // the names are learned, and the full list goes to the log
        Mod.Log.Info("Staff files: " + Relationships.LearnNames(colleagues.Select(c => c.humanID)));
        // The null-forgiving operators hold because only citizens with a non-null employer were
        // added.
        var lines = colleagues.Select(c => c.job!.employer!.jobSlotType.GetIDName() + ": " + Relationships.PersonTag(c)).ToList();
        foreach (var line in lines) Mod.Log.Info("  " + line);
        // The HUD shows at most 4 lines. For example, 7 colleagues show 4 lines plus "… and 3
        // more".
        Sod.Hud.Notify(Lang.F($"Staff files ({colleagues.Count}):\n") + string.Join("\n", lines.Take(4))
            + (lines.Count > 4 ? Lang.F($"\n… and {lines.Count - 4} more (names now known, full list in the log)") : ""));
    }

    void DeclarePetCare()
    {
        // Hunger and boredom climb slowly while you are away; food you bought is spent as the pet grows
        // hungry, and if nobody feeds him for a couple of days he will not live well. Never death:
        // running away is as far as neglect goes.
        Sod.Time.HourChanged += t =>
        {
            // The error is kept for the status line, so one failed hour does not throw out of the
            // clock event.
            try { PetCareHour(t.Current.Hour); }
            catch (Exception e) { _petInfo = "care: " + e.Message; }
        };
    }

    int PetFood => _pets?.Value?.Food ?? 0;

    /// <summary>Fish and sitting pets have no needs for the clock to touch.</summary>
    static bool HasNeeds(PetState p) => !p.Sitting && p.Kind != "goldfish" && p.Kind != "tropical fish";

    void PetCareHour(int hour)
    {
        if (_pets == null || MyPets.Count == 0) return;
        long today = Sod.Time.Now.DayIndex;
        var home = Sod.Player.Home;
        var me = Sod.Player.Address;
        bool meAtHome = home.IsValid && me.IsValid && home.Id == me.Id;
        bool outside = Sod.Player.IsReady && Sod.Player.IsOnStreet;
        var news = new List<(string, NotifyStyle)>();
        var ranAway = new List<string>();
        _pets.Update(x =>
        {
            foreach (var p in x.Pets.Where(HasNeeds))
            {
                // a roaming pet grows hungry twice as fast
                bool roaming = SpeciesOf(p.Kind)?.Roams ?? false;
                // At +2 an hour, an unfed pet reaches the bowl threshold of 50 in 25 hours and the
                // limit of 100 in 50. A roaming pet at +4 reaches 50 in 13 hours.
                p.Hunger = Math.Min(100, p.Hunger + (roaming ? 4 : 2));
                // a hungry pet eats from the bowl if it stayed home, or if you are home with it
                if (p.Hunger >= 50 && (!p.Follows || meAtHome) && x.Food > 0)
                {
                    p.Hunger = 0; x.Food--; _petMeals++;
                }
                // a dog out on the street with you: the first walk of the day makes it happier
                if (p.Kind == "dog" && p.Follows && outside)
                {
                    // The bonus goes only to the first street hour of the day, because LastWalkDay
                    // is set on every hour outside.
                    if (p.LastWalkDay != today)
                        p.Happy = Math.Min(100, p.Happy + (p.Leashed && x.HasLeash ? 12 : 8));
                    p.LastWalkDay = today;
                }
                // A walk is due two days after the last walk, or after Since when the dog has
                // never been walked.
                bool needsWalk = p.Kind == "dog" && today - Math.Max(p.LastWalkDay, p.Since) >= 2;
                // Each hour takes 1, plus 2 when hunger is at least 80, plus 1 when a walk is due.
                // A hungry, unwalked dog loses 4 an hour and falls from 100 to 0 in 25 hours.
                p.Happy = Math.Max(0, Math.Min(100, p.Happy - 1 - (p.Hunger >= 80 ? 2 : 0) - (needsWalk ? 1 : 0)));
                // hours at the limit count towards illness and running away
                p.StarveHours = p.Hunger >= 100 ? p.StarveHours + 1 : 0;
                p.SadHours = p.Happy <= 0 && p.Hunger >= 100 ? p.SadHours + 1 : 0;
                // The sickness notice fires once, on the change from healthy to sick after 24
                // hours at full hunger.
                if (p.StarveHours >= 24 && !p.Sick)
                {
                    p.Sick = true;
                    news.Add((Lang.F($"{p.Name} is ill from hunger – feed them and call the vet (Ctrl+Alt+P → Pet shop)."),
                        NotifyStyle.Warning));
                }
                // After 48 hours hungry and miserable the pet leaves. It then gets no warning in
                // this hour.
                if (p.SadHours >= 48)
                {
                    ranAway.Add(p.Id);
                    news.Add((Lang.F($"{p.Name} was hungry and unhappy for too long – and ran away."), NotifyStyle.Warning));
                }
                else if (p.WarnDay != today && hour >= 8 && hour <= 21)
                {
                    // Hunger comes first, then the walk, then boredom. A pet at home with food in
                    // the bowl gets no hunger warning, because it will eat.
                    string? warn = p.Hunger >= 80
                        ? (x.Food > 0 && !p.Follows ? null
                            : PetItemsInShops ? Lang.F($"{p.Name} is hungry – supermarkets sell pet food, or give a treat.")
                            : Lang.F($"{p.Name} is hungry – buy pet food or give a treat."))
                        : needsWalk ? Lang.F($"{p.Name} wants a walk – take them out (Ctrl+Alt+P → Come with me).")
                        : p.Happy < 25 ? Lang.F($"{p.Name} is bored – pet them, play, or teach them a trick.")
                        : null;
                    if (warn != null) { news.Add((warn, NotifyStyle.Info)); p.WarnDay = today; }
                }
            }
            // Removal waits until after the loop, because changing Pets while the Where is
            // enumerating it would throw.
            if (ranAway.Count > 0) x.Pets.RemoveAll(p => ranAway.Contains(p.Id));
            return x;
        });
        // Notifications go out only after the state change is done.
        foreach (var (text, style) in news) Sod.Hud.Notify(text, style);
        if (ranAway.Count > 0)
        {
            RemoveActors(a => ranAway.Contains(a.PetId));
            _retryAt.Clear();
        }
    }

    /// <summary>Direct care. The STATE is read fresh inside the change and the clamps stay, so care given
    /// elsewhere in the meantime is not overwritten.</summary>
    void CarePet(string petId, int hunger, int happy)
    {
        if (string.IsNullOrEmpty(petId) || _pets == null) return;
        ChangePets(l =>
        {
            var p = l.FirstOrDefault(q => q.Id == petId);
            // Fish and sitting pets are left unchanged.
            if (p == null || !HasNeeds(p)) return;
            p.Hunger = Math.Max(0, Math.Min(100, p.Hunger + hunger));
            p.Happy = Math.Max(0, Math.Min(100, p.Happy + happy));
        });
    }

    /// <summary>
    /// Below 40 is fed, 40 to 79 is getting hungry, 80 and up is hungry.
    /// </summary>
    static string HungerWord(PetState p) => p.Hunger >= 40 ? (p.Hunger >= 80 ? Lang.T("hungry") : Lang.T("getting hungry")) : Lang.T("fed");
    /// <summary>
    /// 70 and up is happy, 35 to 69 content, 1 to 34 bored, 0 miserable.
    /// </summary>
    static string HappyWord(PetState p) => p.Happy >= 70 ? Lang.T("happy") : p.Happy >= 35 ? Lang.T("content")
        : p.Happy > 0 ? Lang.T("bored") : Lang.T("miserable");
    string NeedsText(PetState p)
    {
        if (!HasNeeds(p)) return "";   // fish have no needs (see HasNeeds)
        long today = Sod.Time.Now.DayIndex;
        string s = Lang.F($"{HungerWord(p)} · {HappyWord(p)}");
        if (p.Kind == "dog") s += " · " + (p.LastWalkDay == today ? Lang.T("walked today") : Lang.T("wants a walk"));
        if (p.Sick) s += " · " + Lang.T("ill");
        var known = Tricks.Where(t => KnowsTrick(p, t.Id)).Select(t => Lang.T(t.Name)).ToList();
        if (known.Count > 0) s += "\n" + Lang.F($"Tricks: {string.Join(", ", known)}");
        return s;
    }

    // ---------------- Tricks ----------------
    // Each lesson costs a treat. A dog learns more readily than a cat, and each lesson has a chance to take.
    /// <summary>Whether this kind of pet can learn the trick.</summary>
    static bool CanLearn(PetState p, (string Id, string Name, bool Dog, bool Cat) t)
        => p.Kind == "dog" && t.Dog || p.Kind == "cat" && t.Cat;

    /// <summary>A cat needs one lesson more per trick than a dog.</summary>
    static int StepsFor(PetState p) => p.Kind == "cat" ? 4 : 3;

    /// <summary>
    /// A cat at 3 steps does not yet know a trick that a dog at 3 steps knows.
    /// </summary>
    static bool KnowsTrick(PetState p, string id) => p.TrickSteps != null && p.TrickSteps.TryGetValue(id, out int s) && s >= StepsFor(p);

    PetActor? ActorOf(string petId) => _actors.FirstOrDefault(a => a.PetId == petId && a.Root != null && a.Root.activeInHierarchy);

    /// <summary>The lessons on offer, known ones shown as done. A lesson on a new trick costs a treat;
    /// a trick known already is shown off for free.</summary>
    void ShowTrain(string petId)
    {
        var p = PetById(petId);
        if (p == null) return;
        if (p.Kind != "cat" && p.Kind != "dog")
            { Sod.Hud.Notify(Lang.F($"A {PetWord(p.Kind)} doesn't learn tricks.")); return; }
        var open = Tricks.Where(t => CanLearn(p, t)).ToList();
        var lines = open.Select(t => KnowsTrick(p, t.Id)
            ? Lang.F($"{Lang.T(t.Name)} – knows it")
            : Lang.F($"{Lang.T(t.Name)} ({TrickStep(p, t.Id)}/{StepsFor(p)})")).ToList();
        PickFrom(Lang.F($"Train {p.Name}"),
            Lang.F($"Each lesson uses a treat (you have {Treats}). {p.Name} has to be near you."), lines, i => TrainLesson(petId, open[i].Id), 0);
    }

    static int TrickStep(PetState p, string id) => p.TrickSteps != null && p.TrickSteps.TryGetValue(id, out int s) ? s : 0;

    /// <summary>One lesson: the treat is there to be earned for. A new trick's chance takes it; a known
    /// one is shown off free at once.</summary>
    void TrainLesson(string petId, string trick)
    {
        var p = PetById(petId);
        var a = ActorOf(petId);
        if (p == null) return;
        // A squared distance above 25 means farther than 5 units.
        if (a == null || (a.Root.transform.position - Sod.Player.Position).sqrMagnitude > 25f)
            { Sod.Hud.Notify(Lang.F($"{p.Name} has to be near you for a lesson.")); return; }
        // A known trick is shown before the mood and treat checks, so it never costs a treat.
        if (KnowsTrick(p, trick)) { StartTrick(a, trick); return; }
        // a hungry or bored pet is not taught, and no treat is spent on it
        if (p.Happy < 25 || p.Hunger >= 80)
            { Sod.Hud.Notify(Lang.F($"{p.Name} isn't in the mood – hungry or bored? Feed, pet or walk them first.")); return; }
        // The treat is spent before the roll, so a failed lesson still costs one.
        if (!UseTreat()) { Sod.Hud.Notify(NoTreatsHint); return; }
        // a dog takes to a lesson more readily than a cat
        bool took = UnityEngine.Random.value < (p.Kind == "cat" ? 0.45f : 0.75f);
        int step = TrickStep(p, trick) + (took ? 1 : 0);
        ChangePets(l =>
        {
            var q = l.FirstOrDefault(r => r.Id == petId);
            if (q == null) return;
            (q.TrickSteps ??= new Dictionary<string, int>())[trick] = step;
            q.Happy = Math.Min(100, q.Happy + 3);
            // The 10 comes off even when the lesson failed.
            q.Hunger = Math.Max(0, q.Hunger - 10);   // the treat feeds a little
        });
        string name = Lang.T(Tricks.First(t => t.Id == trick).Name);
        if (!took)
        {
            a.PetT = 1.5f;    // do not ask again this instant
            Sod.Hud.Notify(p.Kind == "cat" ? Lang.F($"{p.Name} eats the treat and looks at you. Not today.")
                : Lang.F($"{p.Name} wolfs the treat down and gets it wrong. Again!"));
            return;
        }
        StartTrick(a, trick);   // show it off at once
        if (step >= StepsFor(p)) Sod.Hud.Notify(Lang.F($"{p.Name} has learned it: {name}! Look at {p.Name} and press T."), NotifyStyle.Success);
        else Sod.Hud.Notify(Lang.F($"{p.Name} is getting it: {name} ({step}/{StepsFor(p)})."));
    }

    /// <summary>You asked, and they show off one of the tricks they know, in turn – if they are in the mood.</summary>
    void DoATrick(PetActor a)
    {
        var pet = PetById(a.PetId);
        // A positive TrickT means a trick is still playing, and the request is ignored.
        if (pet == null || a.TrickT > 0f) return;
        var known = Tricks.Where(t => KnowsTrick(pet, t.Id)).ToList();
        if (known.Count == 0)
            { PetSays(Lang.F($"{pet.Name} doesn't know any tricks yet – Ctrl+Alt+P → {pet.Name} → Train.")); return; }
        // A cat also refuses 35% of the time, however happy it is.
        if (pet.Happy < 20 || (pet.Kind == "cat" && UnityEngine.Random.value < 0.35f))
            { PetSays(pet.Kind == "cat" ? Lang.F($"{pet.Name} looks at you and yawns.") : Lang.F($"{pet.Name} isn't in the mood.")); return; }
        // The tricks take turns. TrickNext belongs to the actor, and the modulo keeps the index
        // inside the known list as that list grows.
        var t = known[a.TrickNext % known.Count];
        a.TrickNext++;
        StartTrick(a, t.Id);        // shown off: the trick starts here, not mid-way through
        PetSays(Lang.F($"{pet.Name}: {Lang.T(t.Name)}!"));
        CarePet(pet.Id, 0, 2);      // showing off is welcome
    }
}
