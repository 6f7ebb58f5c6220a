#nullable enable
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace SodApi;

/// <summary>Edits to a citizen's name, job, home, traits, personality and relationships, recorded per calling mod.</summary>
public static class CitizenEditor
{
    private static ModContext? Caller(Assembly asm) => ModRegistry.ForAssembly(asm);

    /// <summary>Renames the citizen; first name and surname must not be blank, names are cut to 40 characters.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool SetName(this CitizenRef citizen, string firstName, string surname, string? casualName = null)
    {
        if (string.IsNullOrWhiteSpace(firstName) || string.IsNullOrWhiteSpace(surname)) return false;
        return EditEngine.Edit(Caller(Assembly.GetCallingAssembly()), citizen, e =>
        {
            e.F = Clip(firstName);
            e.S = Clip(surname);
            // Null leaves the casual name unset.
            e.C = casualName == null ? null : Clip(casualName);
        });
    }

    /// <summary>Gives the citizen a free job at the company; with <paramref name="replace"/> an occupied slot may be taken.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool SetJob(this CitizenRef citizen, CompanyRef company, string? occupation = null, bool replace = false)
    {
        var mod = Caller(Assembly.GetCallingAssembly());
        if (!MainThreadQueue.IsMain || !company.IsValid) return false;
        // A free slot is tried first; an occupied one is taken only with replace.
        var slot = EditEngine.FreeSlot(company.Native, occupation, citizen.Native, false) ?? (replace ? EditEngine.FreeSlot(company.Native, occupation, citizen.Native, true) : null);
        if (slot is null) return false;
        // IDs are read now so the edit keeps them even if the refs change later.
        var cid = company.Id;
        var oid = slot.id;
        return EditEngine.Edit(mod, citizen, e =>
        {
            e.Jc = cid;
            e.Jo = oid;
            e.Jr = replace;
        });
    }

    /// <summary>
    /// NoInlining keeps GetCallingAssembly on the mod's assembly; if inlined, the edit would be
    /// recorded under the wrong mod.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool MakeUnemployed(this CitizenRef citizen) =>
        EditEngine.Edit(Caller(Assembly.GetCallingAssembly()), citizen, e =>
        {
            // Company -1 means no job.
            e.Jc = -1;
            e.Jo = 0;
        });

    /// <summary>Moves the citizen into the address; it must be a residence.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool MoveHome(this CitizenRef citizen, AddressRef home)
    {
        var address = home.Native;
        if (address == null || address.residence == null) return false;
        var id = home.Id;
        return EditEngine.Edit(Caller(Assembly.GetCallingAssembly()), citizen, e => e.H = id);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool AddTrait(this CitizenRef citizen, string trait)
    {
        if (EditEngine.Trait(trait) == null) return false;
        return EditEngine.Edit(Caller(Assembly.GetCallingAssembly()), citizen, e =>
        {
            // Taking the trait off the removed list means the last call of AddTrait or RemoveTrait
            // wins for that trait.
            e.Tr.Remove(trait);
            if (!e.Ta.Contains(trait)) e.Ta.Add(trait);
        });
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool RemoveTrait(this CitizenRef citizen, string trait)
    {
        if (EditEngine.Trait(trait) == null) return false;
        return EditEngine.Edit(Caller(Assembly.GetCallingAssembly()), citizen, e =>
        {
            e.Ta.Remove(trait);
            if (!e.Tr.Contains(trait)) e.Tr.Add(trait);
        });
    }

    /// <summary>The names of the citizen's traits; empty when the citizen cannot be read.</summary>
    public static IReadOnlyList<string> Traits(this CitizenRef citizen)
    {
        var list = new List<string>();
        try
        {
            foreach (var t in citizen.Native.characterTraits)
                if (t != null && t.trait != null) list.Add(t.trait.name);
        }
        catch { }
        return list;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool SetPersonality(this CitizenRef citizen, CitizenPersonality p) =>
        EditEngine.Edit(Caller(Assembly.GetCallingAssembly()), citizen, e =>
            e.P = new[] { p.Humility, p.Emotionality, p.Extraversion, p.Agreeableness, p.Conscientiousness, p.Creativity });

    /// <summary>The citizen's personality; all zero when the citizen cannot be read.</summary>
    public static CitizenPersonality Personality(this CitizenRef citizen)
    {
        try
        {
            var h = citizen.Native;
            return new CitizenPersonality
            {
                Humility = h.humility,
                Emotionality = h.emotionality,
                Extraversion = h.extraversion,
                Agreeableness = h.agreeableness,
                Conscientiousness = h.conscientiousness,
                Creativity = h.creativity,
            };
        }
        catch { return default; }
    }

    /// <summary>Sets how the citizen knows another (non player) citizen; known and like are clamped to 0..1.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool SetRelationship(this CitizenRef citizen, CitizenRef other, CitizenConnection connection, float known = 0.6f, float like = 0.6f)
    {
        if (!other.IsValid || other.IsPlayer || other == citizen) return false;
        var oid = other.Id;
        var k = Clamp01(known);
        var l = Clamp01(like);
        return EditEngine.Edit(Caller(Assembly.GetCallingAssembly()), citizen, e =>
        {
            // Replaces any earlier entry for the same citizen, so there is at most one per other
            // citizen.
            e.R.RemoveAll(r => r.W == oid);
            e.R.Add(new EditEngine.RelDto { W = oid, T = (int)connection, K = k, L = l });
        });
    }

    /// <summary>How well the citizen knows and likes another; false when they are not acquainted.</summary>
    public static bool Relationship(this CitizenRef citizen, CitizenRef other, out float known, out float like)
    {
        known = like = 0f;
        try
        {
            var with = other.Native;
            foreach (var a in citizen.Native.acquaintances)
            {
                // Compares native pointers because two wrappers of the same native object are not
                // equal as references.
                if (a != null && a.@with != null && with != null && a.@with.Pointer == with.Pointer)
                {
                    known = a.known;
                    like = a.like;
                    return true;
                }
            }
        }
        catch { }
        return false;
    }

    /// <summary>Drops every edit the calling mod made to the citizen.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool ResetEdits(this CitizenRef citizen) => EditEngine.Reset(Caller(Assembly.GetCallingAssembly()), citizen);

    private static string Clip(string s)
    {
        // Trimmed before cutting, e.g. "  Ann  " keeps "Ann"; a 45 character name keeps its first
        // 40.
        s = s.Trim();
        return s.Length <= 40 ? s : s.Substring(0, 40);
    }

    private static float Clamp01(float v)
    {
        // NaN and negatives become 0, values above 1 become 1, e.g. 1.3 gives 1.
        if (float.IsNaN(v) || v < 0f) return 0f;
        return v > 1f ? 1f : v;
    }
}
