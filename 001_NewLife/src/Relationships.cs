/*
 * Copies one human's social standing onto the player. Apply walks everyone who knows the original
 * human, partner first, and reads their acquaintance with the original. It writes that
 * acquaintance's like, known and connections onto their acquaintance with the player, creating one
 * through reflection when it is missing. Each written person yields a TrustUndo that Undo later
 * uses to restore or zero the values. Fields are reached by name through Native, and failures
 * become counts and text in the returned strings instead of exceptions. LearnNames, PersonTag and
 * Dump are separate helpers that merge evidence keys, label humans and list members by reflection.
 */
using System.Reflection;
using SodApi;

namespace NewLife;

internal static class Relationships
{
    public static List<TrustUndo> Apply(Human original, Player player, Human? partner, bool boostPartner, out string report)
    {
        var records = new List<TrustUndo>();
        int updated = 0, created = 0, failed = 0;
        var errors = new List<string>();
        // The partner comes first even when the original's acquaintance list lacks them, and each
        // humanID is seen only once.
        foreach (Human other in PeopleWhoKnow(original, partner))
        {
            if (other == null || other.isPlayer) continue;
            try
            {
                // The source is this person's acquaintance with the original; people without one
                // are skipped and counted neither as updated nor as failed.
                if (!other.FindAcquaintanceExists(original, out var source) || source == null) continue;
                bool isPartner = partner != null && other.humanID == partner.humanID;
                // Either value falls back to 0.5 when the field cannot be read.
                float like = ReadFloat(source, LikeNames, 0.5f);
                float known = ReadFloat(source, KnownNames, 0.5f);
                // Only the partner is raised to full like and known, and only when boostPartner is
                // set.
                if (isPartner && boostPartner) { like = 1f; known = 1f; }

                bool existed = other.FindAcquaintanceExists(player, out var current) && current != null;
                var record = new TrustUndo { HumanId = other.humanID, Created = !existed };
                if (existed)
                {
                    // The player's existing values are kept, with a fallback of 0, so Undo can put
                    // them back.
                    record.Like = ReadFloat(current, LikeNames, 0);
                    record.Known = ReadFloat(current, KnownNames, 0);
                }
                else
                {
                    // Create takes known before like.
                    current = Create(other, player, source, known, like, out var why);
                    if (current == null)
                    {
                        // At most three error messages are kept; the report drops duplicates among
                        // them.
                        failed++; if (errors.Count < 3) errors.Add(why); continue;
                    }
                    created++;
                }
                // The values are written even on a freshly created acquaintance, so it ends with
                // the source's values whatever Create set.
                WriteFloat(current, LikeNames, like);
                WriteFloat(current, KnownNames, known);
                // Connections are only added, so the ones the player already had stay; Undo takes
                // away the added ones.
                record.Added = CopyConnections(source, current);
                records.Add(record);
                // Updated includes created people; for example, 5 written with 2 of them new reads
                // "5 people now know you as them (2 new)".
                updated++;
            }
            catch (Exception e) { failed++; if (errors.Count < 3) errors.Add(e.Message); }
        }
        report = Lang.F($"{updated} people now know you as them ({created} new), {failed} failed")
            + (errors.Count > 0 ? " [" + string.Join(" | ", errors.Distinct()) + "]" : "");
        return records;
    }

    public static bool SetLike(Human other, Player player, float like)
    {
        try
        {
            if (other == null || player == null) return false;
            if (!other.FindAcquaintanceExists(player, out var current) || current == null) return false;
            // Like is clamped to 0..1 (1.3 becomes 1). An acquaintance is never created here, so a
            // person unknown to the player gives false.
            WriteFloat(current, LikeNames, Math.Max(0, Math.Min(1, like)));
            return true;
        }
        catch { return false; }
    }

    /// <summary>
    /// Records whose person or acquaintance can't be found are skipped and left out of the restored
    /// count. Created acquaintances are zeroed and cleared, not removed; others lose the connections
    /// Apply added.
    /// </summary>
    public static string Undo(List<TrustUndo> records, Player player)
    {
        if (records == null || records.Count == 0) return Lang.T("nothing to undo");
        int restored = 0;
        foreach (var r in records)
        {
            // An exception on any record is swallowed and leaves that record uncounted.
            try
            {
                Human other = ((SodApi.CitizenRef)r.HumanId).Native;
                if (other == null || !other.FindAcquaintanceExists(player, out var a) || a == null) continue;
                WriteFloat(a, LikeNames, r.Created ? 0 : r.Like);
                WriteFloat(a, KnownNames, r.Created ? 0 : r.Known);
                // Created acquaintances lose all their connections; existing ones lose only those
                // in Added.
                if (r.Created) ClearConnections(a);
                else foreach (var c in r.Added) a.connections.Remove(c);
                restored++;
            }
            catch { }
        }
        return Lang.F($"{restored} of {records.Count} relationships restored");
    }

    private static IEnumerable<Human> PeopleWhoKnow(Human original, Human? partner)
    {
        // Deduplicates by humanID, so a partner who is also in the acquaintance list is yielded
        // once.
        var seen = new HashSet<int>();
        if (partner != null && seen.Add(partner.humanID)) yield return partner;
        // Reads the original's "acquaintances" member by name and each item's "with" member; items
        // whose "with" is not a Human are skipped.
        foreach (object item in Native.Items(Native.Get(original, "acquaintances")))
        {
            Human? h = Native.Get(item, "with") as Human;
            if (h is not null && seen.Add(h.humanID)) yield return h;
        }
    }

    /// <summary>Create the player's acquaintance through the game's own AddAcquaintance, filling its arguments
    /// by type and name: the first human parameter is the player, floats take like/known, a parameter of the
    /// template's connection type takes that connection, and the rest take their defaults.</summary>
    private static Acquaintance? Create(Human owner, Player player, Acquaintance template, float known, float like, out string why)
    {
        why = "";
        // The first method named AddAcquaintance that has any Human-typed parameter is used,
        // public or not.
        MethodInfo? method = owner.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
            .FirstOrDefault(m => m.Name == "AddAcquaintance" && m.GetParameters().Any(p => typeof(Human).IsAssignableFrom(p.ParameterType)));
        if (method == null) { why = Lang.T("no AddAcquaintance method"); return null; }

        ConnectionTypeOf(template, out object? connection);
        var args = method.GetParameters();
        var values = new object[args.Length];
        bool playerDone = false, floatDone = false;
        for (int i = 0; i < args.Length; i++)
        {
            Type t = args[i].ParameterType;
            string n = args[i].Name?.ToLowerInvariant() ?? "";
            if (!playerDone && typeof(Human).IsAssignableFrom(t)) { values[i] = player; playerDone = true; continue; }
            // A float whose name contains "like" or "know" gets that value. Otherwise the first
            // float gets known and later ones like: for (float a, float b), a = known and b =
            // like.
            if (t == typeof(float)) { values[i] = n.Contains("like") ? like : n.Contains("know") ? known : (floatDone ? like : known); floatDone = true; continue; }
            // When the template has no connections, connection is null and this parameter falls
            // through to its default.
            if (connection != null && t == connection.GetType()) { values[i] = connection; continue; }
            if (args[i].HasDefaultValue) { values[i] = args[i].DefaultValue!; continue; }
            // Value types get their zero value; reference types get null.
            values[i] = t.IsValueType ? Activator.CreateInstance(t)! : null!;
        }
        try { method.Invoke(owner, values); }
        catch (Exception e) { why = Lang.F($"AddAcquaintance({Signature(method)}) failed: {e.InnerException?.Message ?? e.Message}"); return null; }
        // Success is judged by finding the acquaintance afterwards, not by the call's return
        // value.
        if (owner.FindAcquaintanceExists(player, out var made) && made != null) return made;
        why = Lang.F($"AddAcquaintance({Signature(method)}) made nothing");
        return null;
    }

    private static void ConnectionTypeOf(Acquaintance a, out object? connection)
    {
        connection = null;
        // Only the first connection is taken; an empty or unreadable collection leaves null.
        // Boxing keeps its runtime type for Create's type match.
        try { foreach (Acquaintance.ConnectionType c in a.connections) { connection = c; break; } }
        catch { }
    }

    private static List<Acquaintance.ConnectionType> CopyConnections(Acquaintance from, Acquaintance to)
    {
        var added = new List<Acquaintance.ConnectionType>();
        try
        {
            // Adds only missing connections and returns exactly those: source {A,B} and target {B}
            // gives target {B,A} and returns [A]. An exception midway returns what was added so
            // far.
            foreach (Acquaintance.ConnectionType c in from.connections)
                if (!to.connections.Contains(c)) { to.connections.Add(c); added.Add(c); }
        }
        catch { }
        return added;
    }

    private static void ClearConnections(Acquaintance a)
    {
        try { a.connections.Clear(); }
        catch { }
    }

    private static float ReadFloat(object obj, string[] names, float fallback)
    {
        // Names are tried in order and the first readable one wins.
        foreach (string n in names) if (Native.TryFloat(obj, n, out float v)) return v;
        return fallback;
    }

    private static void WriteFloat(object obj, string[] names, float value)
    {
        // Stops at the first successful Set; if none succeeds, nothing is written and no error is
        // raised.
        foreach (string n in names) if (Native.Set(obj, n, value)) return;
    }

    private static readonly string[] LikeNames = { "like" };
    private static readonly string[] KnownNames = { "known" };

    /// <summary>
    /// Renders each parameter as "type name", for example "Human other, Single like".
    /// </summary>
    private static string Signature(MethodInfo m) =>
        string.Join(", ", m.GetParameters().Select(p => $"{p.ParameterType.Name} {p.Name}"));

    /// <summary>Calls MergeDataKeys on each person's evidence entry; returns how many succeeded, with the
    /// last error, if any.</summary>
    public static string LearnNames(IEnumerable<int> humanIds)
    {
        int ok = 0, tried = 0;
        string? error = null;
        foreach (int id in humanIds.Distinct())
        {
            // Ids at or below zero are skipped, as are humans without an evidence entry; neither
            // counts as tried.
            if (id <= 0) continue;
            Human? h = ((SodApi.CitizenRef)id).Native;
            object? ev = h != null ? Native.Get(h, "evidenceEntry") : null;
            if (ev == null) continue;
            tried++;
            MethodInfo? m = ev.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .FirstOrDefault(x => x.Name == "MergeDataKeys" && x.GetParameters().Length >= 2
                    && x.GetParameters()[0].ParameterType == typeof(Evidence.DataKey) && x.GetParameters()[1].ParameterType == typeof(Evidence.DataKey));
            // The break stops all remaining ids, and tried already includes this one, so the text
            // can read "0 of 1".
            if (m == null) { error = Lang.T("no MergeDataKeys(DataKey, DataKey) on ") + ev.GetType().Name; break; }
            try
            {
                var ps = m.GetParameters();
                var args = new object[ps.Length];
                // Merges the name key with the photo key; any further parameters get their
                // defaults or zero values.
                args[0] = Evidence.DataKey.name; args[1] = Evidence.DataKey.photo;
                for (int i = 2; i < ps.Length; i++)
                    args[i] = ps[i].HasDefaultValue ? ps[i].DefaultValue! : (ps[i].ParameterType.IsValueType ? Activator.CreateInstance(ps[i].ParameterType)! : null!);
                m.Invoke(ev, args);
                ok++;
            }
            catch (Exception e) { error = e.InnerException?.Message ?? e.Message; }
        }
        // Only the last error is shown.
        return Lang.F($"{ok} of {tried} names learned") + (error != null ? " (" + error + ")" : "");
    }

    /// <summary>One person as "name #id", for the staff files.</summary>
    public static string PersonTag(Human h) => h == null ? "-" : $"{h.DisplayName()} #{h.humanID}";

    /// <summary>Reflection inventory of one live human: its acquaintance-named members, the evidence entry's
    /// key/merge/discover methods, and the first acquaintance's properties.</summary>
    public static string Dump(Human npc)
    {
        var sb = new System.Text.StringBuilder();
        if (npc == null) return "";
        sb.AppendLine("== Human: acquaintance members");
        // Lists members whose lowercase name contains "acquaint", sorted by name; methods show
        // their signatures, and other members show their member type padded to 8.
        foreach (MemberInfo m in npc.GetType().GetMembers(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
            .Where(m => m.Name.ToLowerInvariant().Contains("acquaint")).OrderBy(m => m.Name))
            sb.AppendLine("  " + (m is MethodInfo me ? $"Method   {me.Name}({Signature(me)})" : $"{m.MemberType,-8} {m.Name}"));

        object? ev = Native.Get(npc, "evidenceEntry");
        sb.AppendLine("== Evidence entry: " + (ev?.GetType().FullName ?? "<none>"));
        if (ev != null)
            foreach (MethodInfo m in ev.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .Where(m => { string n = m.Name.ToLowerInvariant(); return n.Contains("key") || n.Contains("merge") || n.Contains("discover"); }).OrderBy(m => m.Name))
                sb.AppendLine($"  Method   {m.Name}({Signature(m)})");

        // Only the first acquaintance is inspected.
        object? ack = Native.Items(Native.Get(npc, "acquaintances")).FirstOrDefault();
        sb.AppendLine("== Acquaintance: " + (ack?.GetType().FullName ?? "<none found>"));
        if (ack != null)
            foreach (PropertyInfo p in ack.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).OrderBy(p => p.Name))
                sb.AppendLine($"  {p.PropertyType.Name} {p.Name}");
        return sb.ToString();
    }
}
