// SodApi — the citizens API's edits: names, job, home, attainments, traits, relationships and colours. Every call is
// one unit, a partial edit merges into what was there, and every edit is remembered on the host so a citizen that
// comes back a day later comes back changed.
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using BepInEx.Logging;
using SodApi.Net.Abstractions;

namespace SodApi;

internal static partial class EditEngine
{
    // modid -> citizen GlobalId -> the whole edit as the author wrote it.
    private static SaveSlot<Dictionary<string, Dictionary<int, EditDto>>> _slot;

    // The game's own values for a citizen an edit has changed, taken before the first change, so a mod that was
    // removed — or a citizen nobody's mod touches any more — can be put back.
    private static readonly Dictionary<int, Original> _orig = new();

    // The empty occupation a citizen without a real job carries. One object per citizen, not one per apply.
    private static readonly Dictionary<string, Occupation> _unemployed = new();

    /// <summary>
    /// The world-unload handler empties _orig and _unemployed because both hold the unloaded
    /// world's occupations and residences, so the next world takes fresh originals. Edits from the
    /// slot are only reapplied once the world is ready.
    /// </summary>
    internal static void Init()
    {
        // The factory gives an empty mod map when nothing is stored yet.
        _slot = Kit.Self.Save.Slot<Dictionary<string, Dictionary<int, EditDto>>>(
            "citizens.edits", () => new Dictionary<string, Dictionary<int, EditDto>>(), 1);

        _slot.Changed.Subscribe(Kit.Self, _ => { if (GameState.WorldReady) ApplyAll(); });
        Sod.Game.WorldReadyEvent.Subscribe(Kit.Self, _ => ApplyAll());
        Sod.Session.ModsChangedEvent.Subscribe(Kit.Self, _ => { if (GameState.WorldReady) ApplyAll(); });
        Sod.Game.WorldUnloadedEvent.Subscribe(Kit.Self, _ => { _orig.Clear(); _unemployed.Clear(); });
    }

    public sealed class EditDto
    {
        public string F { get; set; }               // first name
        public string S { get; set; }               // surname
        public string C { get; set; }               // casual name
        public int Jc { get; set; }                 // employer company id, 0 none
        public int Jo { get; set; }                 // occupation preset id
        public bool Jr { get; set; }
        public int H { get; set; }                  // home residence id, 0 none
        public List<string> Ta { get; set; } = new(); // attainment names to add
        public List<string> Tr { get; set; } = new(); // traits to add
        public List<RelDto> R { get; set; } = new();  // relationships, keyed by who is meant, never by list order
        public float[] P { get; set; }              // colour values
    }

    public sealed class RelDto
    {
        public int W { get; set; }                  // with whom — the game's global citizen id
        public int T { get; set; }                  // connection type, the game's enum
        public float K { get; set; }
        public float L { get; set; }
    }

    private sealed class Original
    {
        public string F, S, C, Full;
        public Occupation Job;
        public ResidenceController Home;
    }

    internal static bool Edit(ModContext mod, CitizenRef citizen, System.Action<EditDto> change)
    {
        // Unlike Reset, a mod whose session is off cannot add edits, and a player's body is never
        // edited.
        if (mod == null || mod.IsSessionOff || !citizen.IsValid || citizen.IsPlayer) return false;
        if (!MainThreadQueue.IsMain)
        {
            // True here only means the edit was queued. The rerun on the main thread may still
            // refuse, and that result is lost.
            MainThreadQueue.Post(mod, () => Edit(mod, citizen, change));
            return true;
        }

        // The callback works on a copy, so a callback that throws leaves the stored edit
        // untouched.
        var e = _slot.Value.TryGetValue(mod.Id, out var m) && m.TryGetValue(citizen.Id, out var cur)
            ? Clone(cur) : new EditDto();
        change(e);
        // A non-host sends the whole edit, not the change, as the mod id, a newline and the JSON.
        // ApplyRemote reads it back on the host.
        if (!Sod.Session.IsAuthority)
            return ControlEngine.Send(new ControlEngine.Wire
                { K = 21, C = citizen.Id, M = mod.Id + "\n" + JsonSerializer.Serialize(e) }, Target.Host);
        Store(mod.Id, citizen.Id, e);
        return true;
    }

    internal static bool Reset(ModContext mod, CitizenRef citizen)
    {
        if (mod == null || !citizen.IsValid) return false;
        if (!MainThreadQueue.IsMain)
        {
            MainThreadQueue.Post(mod, () => Reset(mod, citizen));
            return true;
        }
        if (!Sod.Session.IsAuthority)
            return ControlEngine.Send(new ControlEngine.Wire { K = 21, C = citizen.Id, M = mod.Id + "\n" },
                Target.Host);
        Store(mod.Id, citizen.Id, null);
        return true;
    }

    internal static void ApplyRemote(int citizen, string payload)
    {
        int sep = payload.IndexOf('\n');
        // sep <= 0 rejects a missing newline and an empty mod id, and sep > 128 caps the id at 128
        // characters. For "mymod\n{}", sep is 5.
        if (sep <= 0 || sep > 128 || citizen <= 0) return;
        string modId = payload.Substring(0, sep);
        string json = payload.Substring(sep + 1);
        // Only mods the host has registered get a stored entry.
        if (ModRegistry.Find(modId) == null) return;
        if (json.Length == 0) { Store(modId, citizen, null); return; }

        EditDto e;
        // Malformed JSON is dropped without a reply.
        try { e = JsonSerializer.Deserialize<EditDto>(json); }
        catch { return; }
        if (!Sane(e)) return;
        Store(modId, citizen, e);
    }

    private static bool Sane(EditDto e)
    {
        // JSON can set a list to null, and Merge calls AddRange on all three lists, so null lists
        // are refused here.
        if (e == null || e.Ta == null || e.Tr == null || e.R == null) return false;
        // With Max at 32, that allows 32 attainments, 32 traits and 64 relationships. Names may be
        // 64, 64 and 128 characters long, and there may be 16 colour values.
        if (e.Ta.Count > Max || e.Tr.Count > Max || e.R.Count > Max * 2) return false;
        if ((e.F?.Length ?? 0) > 64 || (e.S?.Length ?? 0) > 64 || (e.C?.Length ?? 0) > 128) return false;
        foreach (var n in e.Ta) if (n == null || n.Length > 128) return false;
        foreach (var n in e.Tr) if (n == null || n.Length > 128) return false;
        foreach (var r in e.R) if (r == null || !float.IsFinite(r.K) || !float.IsFinite(r.L)) return false;
        if (e.P != null)
        {
            if (e.P.Length > 16) return false;
            foreach (var v in e.P) if (!float.IsFinite(v)) return false;
        }
        return true;
    }

    private const int Max = 32;

    private static void Store(string modId, int citizen, EditDto e)
    {
        _slot.Update(map =>
        {
            // The per-mod map is created even for a removal. The check below drops it again, so a
            // mod with no edits leaves no key behind.
            if (!map.TryGetValue(modId, out var per)) map[modId] = per = new Dictionary<int, EditDto>();
            if (e == null) per.Remove(citizen);
            else per[citizen] = e;
            if (per.Count == 0) map.Remove(modId);
            return map;
        });
    }

    /// <summary>
    /// This is a deep copy through a JSON round trip. The lists come back as new objects, so
    /// appending to them never reaches a stored edit.
    /// </summary>
    private static EditDto Clone(EditDto e)
        => JsonSerializer.Deserialize<EditDto>(JsonSerializer.Serialize(e));

    // ---- applying -------------------------------------------------------------------------------------------------

    internal static CharacterTrait Trait(string name)
    {
        // Traits match by Unity object name, ignoring case, and the first match in the pool wins.
        if (string.IsNullOrEmpty(name)) return null;
        try
        {
            foreach (var t in Toolbox.Instance.allCharacterTraits)
                if (t != null && string.Equals(((UnityEngine.Object)t).name, name, System.StringComparison.OrdinalIgnoreCase))
                    return t;
        }
        catch { /* the pool is filled by the game at boot; an early call just finds nothing */ }
        return null;
    }

    // Any change anywhere in the list reapplies everything.
    private static void ApplyAll()
    {
        // Before Init the slot is null, nothing is desired, and every citizen with recorded
        // originals is restored.
        var all = _slot?.Value;
        // The whole merged edit per citizen, first mod to last; citizens no active edit names any more are restored.
        var desired = new Dictionary<int, EditDto>();
        if (all != null) foreach (var perMod in all)
        {
            var mod = ModRegistry.Find(perMod.Key);
            // Skipping an off mod is what undoes its edits. A citizen only that mod touched drops
            // out of desired and is restored below.
            if (mod == null || mod.IsSessionOff) continue;
            foreach (var e in perMod.Value)
                desired[e.Key] = Merge(desired.TryGetValue(e.Key, out var acc) ? acc : null, e.Value);
        }
        // The keys are copied first, so _orig may change while the loop runs.
        foreach (var id in _orig.Keys.ToList())
            if (!desired.ContainsKey(id)) Restore(id);
        // Each citizen is applied on its own, so one failure does not stop the rest. The log key
        // holds the citizen id, so repeated reapplies warn once per citizen.
        foreach (var e in desired)
            try { Apply(e.Key, e.Value); }
            catch (System.Exception ex) { Kit.Self?.Log.Once("edit-apply:" + e.Key, $"Citizens: the edits of citizen {e.Key} could not be applied: {Guard.Unwrap(ex).Message}", LogLevel.Warning); }
    }

    // Two mods may edit one citizen: the attainments and traits of both are kept, a relationship both write is the
    // later mod's, and a field either writes is the later mod's value.
    private static EditDto Merge(EditDto a, EditDto b)
    {
        // The first mod's stored edit is returned as is. Later merges always clone it before
        // changing anything.
        if (a == null) return b;
        var m = Clone(a);
        // Names, job and home move as groups keyed on F, Jc and H. An edit that sets S without F,
        // or Jo without Jc, leaves that group to the earlier mod.
        if (b.F != null) { m.F = b.F; m.S = b.S; m.C = b.C; }
        if (b.Jc != 0) { m.Jc = b.Jc; m.Jo = b.Jo; m.Jr = b.Jr; }
        if (b.H != 0) m.H = b.H;
        if (b.P != null) m.P = b.P;
        // Duplicates from two mods stay in the list. HasTrait keeps a trait from being listed
        // twice on the citizen.
        m.Ta.AddRange(b.Ta);
        m.Tr.AddRange(b.Tr);
        // If both mods relate the citizen to W = 5, only the later mod's record for 5 is kept.
        foreach (var rel in b.R) { m.R.RemoveAll(x => x.W == rel.W); m.R.Add(rel); }
        return m;
    }

    // One citizen's merged edit laid over the game's values; what the edit leaves out keeps, or gets back, the
    // original. A citizen not loaded on this machine is done at the next reapply.
    private static void Apply(int id, EditDto e)
    {
        var h = CitizenRef.FromRaw(id).Native;
        if (h == null) return;
        var o = Orig(h);
        SetNames(h, e.F != null ? new Original { F = e.F, S = e.S ?? "", C = e.C ?? e.F, Full = (e.F + " " + e.S).Trim() } : o);
        SetJob(h, e.Jc == -1 ? Unemployed(h) : e.Jc > 0 ? SlotOf(e.Jc, e.Jo, h, e.Jr) : o.Job);
        SetHome(h, e.H > 0 ? new AddressRef(e.H).Native?.residence : o.Home);
        foreach (var n in e.Ta) { var t = Trait(n); if (t != null && !HasTrait(h, t)) h.AddCharacterTrait(t); }
        foreach (var n in e.Tr) { var t = Trait(n); if (t != null && HasTrait(h, t)) h.RemoveCharacterTrait(t); }
        foreach (var r in e.R)
        {
            var with = CitizenRef.FromRaw(r.W).Native;
            if (with != null && with.Pointer != h.Pointer) Relate(h, with, r);
        }
        // Humility, emotionality, extraversion, agreeableness, conscientiousness, creativity.
        if (e.P != null && e.P.Length >= 6)
        {
            h.humility = C01(e.P[0]); h.emotionality = C01(e.P[1]); h.extraversion = C01(e.P[2]);
            h.agreeableness = C01(e.P[3]); h.conscientiousness = C01(e.P[4]); h.creativity = C01(e.P[5]);
        }
    }

    // No edit names the citizen any more: the names, job and home taken before the first change come back.
    private static void Restore(int id)
    {
        if (!_orig.TryGetValue(id, out var o)) return;
        _orig.Remove(id);
        var h = CitizenRef.FromRaw(id).Native;
        if (h == null) return;
        SetNames(h, o);
        SetJob(h, o.Job);
        SetHome(h, o.Home);
    }

    private static void SetJob(Human h, Occupation job)
    {
        if (job == null || (h.job != null && h.job.Pointer == job.Pointer)) return;
        h.SetJob(job);
    }

    private static void SetHome(Human h, ResidenceController home)
    {
        if (home == null || (h.residence != null && h.residence.Pointer == home.Pointer)) return;
        h.SetResidence(home);
    }

    // The slot an edit names (company and occupation id), while it is free or the citizen's, or taken when the edit
    // may replace; null otherwise.
    private static Occupation SlotOf(int company, int occupation, Human h, bool replace)
    {
        var roster = Lookup.CompanyById(company)?.companyRoster;
        if (roster == null) return null;
        foreach (var s in roster)
            if (s != null && s.id == occupation)
                return s.employee == null || s.employee.Pointer == h.Pointer || replace ? s : null;
        return null;
    }

    // A job slot at the company for SetJob: of the named occupation (preset or job name, any case) when one is
    // given; a free one, or with taken set one held by another citizen (never a player).
    internal static Occupation FreeSlot(Company company, string occupation, Human citizen, bool taken)
    {
        var roster = company?.companyRoster;
        if (roster == null) return null;
        foreach (var s in roster)
        {
            if (s == null) continue;
            if (!string.IsNullOrWhiteSpace(occupation)
                && !string.Equals(s.name, occupation.Trim(), System.StringComparison.OrdinalIgnoreCase)
                && !(s.preset != null && string.Equals(s.preset.name, occupation.Trim(), System.StringComparison.OrdinalIgnoreCase)))
                continue;
            var holder = s.employee;
            bool free = holder == null || (citizen != null && holder.Pointer == citizen.Pointer);
            if (taken ? !free && !CitizenGame.IsPlayerBody(holder) : free) return s;
        }
        return null;
    }

    private static Original Orig(Human h)
    {
        // The values are taken on the first call only, so later calls never see an already edited
        // citizen as the original.
        if (!_orig.TryGetValue(h.humanID, out var o))
            _orig[h.humanID] = o = new Original
            {
                F = h.firstName, S = h.surName, C = h.casualName, Full = h.citizenName, Job = h.job, Home = h.residence,
            };
        return o;
    }

    // citizenName is the game's full name.
    private static void SetNames(Human h, Original o)
    {
        // Only the full name is compared. When it already matches the original, the parts are left
        // as they are.
        if (h.citizenName == o.Full) return;
        h.firstName = o.F;
        h.surName = o.S;
        h.casualName = o.C;
        h.citizenName = o.Full;
        try { ((UnityEngine.Component)h).gameObject.name = o.Full; } catch { /* the object name is cosmetic */ }
    }

    private static Occupation Unemployed(Human h)
    {
        // A job with no employer already counts as unemployed and is kept.
        if (h.job != null && h.job.employer == null) return h.job;
        string id = h.humanID.ToString();
        if (_unemployed.TryGetValue(id, out var u)) return u;
        var cc = CitizenCreator.Instance;
        // Without the game's unemployed preset there is nothing to build, and null is returned.
        if (cc == null || cc.unemployedPreset == null) return null;
        u = new Occupation { preset = cc.unemployedPreset, employer = null, paygrade = 0f, name = cc.unemployedPreset.name };
        _unemployed[id] = u;
        return u;
    }

    // Held by identity, so one trait is never listed twice.
    private static bool HasTrait(Human h, CharacterTrait t)
    {
        foreach (var e in h.characterTraits)
            if (e != null && e.trait != null && e.trait.Pointer == t.Pointer) return true;
        return false;
    }

    // The relationship between two citizens keeps one record, found or created — applying twice is the same
    // relationship, never two. AddAcquaintance returns nothing, so a created one is read back, and the wanted
    // connection type is put on top of its list.
    private static void Relate(Human from, Human with, RelDto r)
    {
        Acquaintance a = null;
        foreach (var e in from.acquaintances)
            if (e != null && e.with != null && e.with.Pointer == with.Pointer) { a = e; break; }
        // The type is clamped to 0..13, so T = 20 becomes 13 and T = -1 becomes 0.
        var type = (Acquaintance.ConnectionType)System.Math.Max(0, System.Math.Min(13, r.T));
        if (a == null)
        {
            from.AddAcquaintance(with, r.K, type, false, false, 0, null);
            foreach (var e in from.acquaintances)
                if (e != null && e.with != null && e.with.Pointer == with.Pointer) { a = e; break; }
        }
        // If the read-back still finds no record, the game refused it and nothing is set.
        if (a == null) return;
        a.known = r.K;
        a.like = r.L;
        // A type already in the list keeps its place. Only a missing one goes to the front.
        if (a.connections != null && !a.connections.Contains(type)) a.connections.Insert(0, type);
    }

    // A NaN has no place in a colour or a stat, and a value outside [0,1] says nothing in either.
    private static float C01(float v) => float.IsNaN(v) ? 0f : v < 0f ? 0f : v > 1f ? 1f : v;
}
