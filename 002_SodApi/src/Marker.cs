using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;

namespace SodApi;

/// <summary>
/// The marker a native objective carries in its chapter string: which mod
/// and which record it belongs to.
/// </summary>
internal static class Marker
{
    /// <summary>
    /// Builds the chapter-string marker: "sodapi1|" followed by the record as JSON. Parse reads
    /// back exactly this shape.
    /// </summary>
    internal static string Write(CaseObjective r)
    {
        var dto = new ObjMarkerDto
        {
            M = r.ModId,
            K = r.Key,
            G = ObjectiveEngine.GoalDto(r.Goal),
            A = r.ArgsValue,
            T = r.FallbackText,
            B = r.CompletedBy.Id,
        };
        return ObjectiveEngine.MarkerPrefix + JsonSerializer.Serialize(dto);
    }

    /// <summary>
    /// Gives null, and never throws, for anything not ours: no prefix, JSON that fails to parse, or
    /// a marker missing its mod id or key.
    /// </summary>
    internal static ObjMarkerDto? Parse(string? s)
    {
        if (s == null || !s.StartsWith(ObjectiveEngine.MarkerPrefix, StringComparison.Ordinal)) return null;
        try
        {
            var dto = JsonSerializer.Deserialize<ObjMarkerDto>(s.Substring(ObjectiveEngine.MarkerPrefix.Length));
            return dto != null && !string.IsNullOrEmpty(dto.M) && !string.IsNullOrEmpty(dto.K) ? dto : null;
        }
        catch (Exception) { return null; }
    }
}

/// <summary>The only place that knows the shape of the native objective.</summary>
internal static class Native
{
    /// <summary>
    /// Filled on first use and kept for the process: the chosen constructor and its parameter list
    /// for each native type.
    /// </summary>
    private static ConstructorInfo? _triggerCtor;
    private static ConstructorInfo? _queueCtor;
    private static ParameterInfo[]? _triggerParams;
    private static ParameterInfo[]? _queueParams;

    /// <summary>
    /// A tracked objective of our own: one placeholder trigger whose step
    /// never completes, so the game never finishes it by itself.
    /// </summary>
    internal static Objective Create(Case c, CaseObjective rec)
    {
        ObjectiveEngine.EnsureSetupHook();
        var def = rec.Definition;

        var trigger = (Objective.ObjectiveTrigger)Construct(
            typeof(Objective.ObjectiveTrigger), ref _triggerCtor, ref _triggerParams,
            new[] { "newType", "newName" },
            new Dictionary<string, object?>
            {
                ["newType"] = Objective.ObjectiveTriggerType.Unset,
                ["newName"] = "",
            });
        var triggers = new Il2CppSystem.Collections.Generic.List<Objective.ObjectiveTrigger>();
        triggers.Add(trigger);

        var pointer = default(UnityEngine.Vector3);
        // The pointer is shown only when the definition asks for it and the goal yields a position
        // off the origin. Otherwise usePointer is false and pointer stays zero.
        var usePointer = def != null && def.PointerValue && TryPointer(rec.Goal, out pointer);

        // Silent + no name (set later): the game's own board must not
        // announce or print this one - the mod's panel shows it.
        var queue = (SpeechController.QueueElement)Construct(
            typeof(SpeechController.QueueElement), ref _queueCtor, ref _queueParams,
            new[] { "newCaseID", "newTriggers" },
            new Dictionary<string, object?>
            {
                ["newCaseID"] = c.id,
                ["newName"] = "sodapi:" + rec.Id,
                ["newUseUIPointer"] = usePointer,
                ["newUseUIPosition"] = pointer,
                ["newIcon"] = SafeIcon(def?.IconValue ?? InterfaceControls.Icon.Unset),
                ["newTriggers"] = triggers,
                ["newOnCompleteAction"] = Objective.OnCompleteAction.Destroy,
                // No grace countdown: time given back when the step is
                // probably already over anyway.
                ["newDelay"] = 0f,
                ["newRemoveObjectives"] = false,
                ["newChapterString"] = Marker.Write(rec),
                ["newIsSilent"] = true,
                ["newAllowCrouchPromt"] = false,
                ["newForceBottom"] = false,
                ["newUseParsing"] = false,
            });

        // The Objective is built while the queue element is still silent. The flag is cleared
        // right after, and the name is set after that.
        var o = new Objective(queue);
        queue.isSilent = false;
        // With neither formatted text nor fallback text, the record's key is shown.
        o.name = NameFor(rec, def) ?? rec.Key;
        FixLists(c, o);
        return o;
    }

    // ---- adopting what save data brings back ------------------------

    /// <summary>
    /// Re-applies the marker in case the engine's copy of it lost data,
    /// and writes the record's own text over whatever name the game gave it.
    /// </summary>
    internal static void Adopt(Objective o, CaseObjective rec)
    {
        var queue = o.queueElement;
        // Rewritten only when the stored marker no longer parses. A marker that parses is kept as
        // it is, even if the record has since changed.
        if (queue != null && Marker.Parse(queue.chapterString) == null) queue.chapterString = Marker.Write(rec);

        var n = NameFor(rec, rec.Definition);
        // A null name leaves the game's name in place.
        if (n != null) o.name = n;
    }

    /// <summary>
    /// The text of an objective: the definition's formatted text, else the
    /// author's fallback text, else null.
    /// </summary>
    private static string? NameFor(CaseObjective rec, ObjectiveDef? def)
    {
        // With a definition, its formatted text wins even over a non-empty fallback.
        if (def != null) return ObjectiveEngine.Format(def, rec.Goal, rec.ArgsValue);
        return string.IsNullOrEmpty(rec.FallbackText) ? null : rec.FallbackText;
    }

    internal static void WriteMarker(Objective o, CaseObjective rec)
    {
        var queue = o.queueElement;
        if (queue != null) queue.chapterString = Marker.Write(rec);
    }

    // ---- finding the native object ----------------------------------

    internal static Objective? FindIn(Case c, string entryRef)
        => FindInList(c.currentActiveObjectives, entryRef)
           ?? FindInList(c.inactiveCurrentObjectives, entryRef)
           ?? FindInList(c.endedObjectives, entryRef);

    /// <summary>
    /// Matches on the queue element's entryRef and skips null objectives or ones without a queue
    /// element. The first match wins. FindIn searches active, then inactive, then ended lists, so
    /// an objective on two lists is found on the earlier one.
    /// </summary>
    private static Objective? FindInList(Il2CppSystem.Collections.Generic.List<Objective>? list, string entryRef)
    {
        if (list == null) return null;
        for (int i = 0; i < list.Count; i++)
        {
            var o = list[i];
            if (o?.queueElement is { } q && q.entryRef == entryRef) return o;
        }
        return null;
    }

    // ---- making the game keep it where it looks ---------------------

    /// <summary>
    /// Outside the case on the panel, keeps a new objective off the ended
    /// list and on the inactive one.
    /// </summary>
    private static void FixLists(Case c, Objective o)
    {
        // The case on the panel is left to the game.
        if (IsActiveCase(c)) return;
        RemoveFrom(c.endedObjectives, o);
        // The Contains check keeps the objective from being listed twice.
        if (!Contains(c.inactiveCurrentObjectives, o)) c.inactiveCurrentObjectives.Add(o);
    }

    /// <summary>
    /// Outside the case on the panel, moves a finished objective from the
    /// inactive list to the ended one.
    /// </summary>
    internal static void Tidy(Objective o)
    {
        var c = o.thisCase;
        if (c == null || IsActiveCase(c)) return;
        RemoveFrom(c.inactiveCurrentObjectives, o);
        if (!Contains(c.endedObjectives, o)) c.endedObjectives.Add(o);
    }

    /// <summary>Cancels the objective and takes it off every list of its case.</summary>
    internal static void Drop(Case c, Objective o)
    {
        // Marked cancelled before Remove, and Remove's exceptions are swallowed, so the three
        // lists are still cleared when it throws.
        o.isCancelled = true;
        try { o.Remove(); } catch { }
        RemoveFrom(c.currentActiveObjectives, o);
        RemoveFrom(c.inactiveCurrentObjectives, o);
        RemoveFrom(c.endedObjectives, o);
    }

    private static bool IsActiveCase(Case c)
    {
        var panel = CasePanelController.Instance;
        var active = panel != null ? panel.activeCase : null;
        // Compared by native pointer. Two managed wrappers of the same case are different objects
        // but share a pointer.
        return active != null && active.Pointer == c.Pointer;
    }

    /// <summary>
    /// Identity is by native pointer, not by wrapper reference or Equals. A null list or item gives
    /// false.
    /// </summary>
    internal static bool Contains<T>(Il2CppSystem.Collections.Generic.List<T>? list, T item)
        where T : Il2CppObjectBase
    {
        if (list == null || item == null) return false;
        var ptr = item.Pointer;
        for (int i = 0; i < list.Count; i++)
        {
            var e = list[i];
            if (e != null && e.Pointer == ptr) return true;
        }
        return false;
    }

    private static void RemoveFrom<T>(Il2CppSystem.Collections.Generic.List<T>? list, T item)
        where T : Il2CppObjectBase
    {
        if (list == null || item == null) return;
        var ptr = item.Pointer;
        // Walks backwards so RemoveAt never shifts an unvisited entry. Every copy of the item is
        // removed.
        for (int i = list.Count - 1; i >= 0; i--)
        {
            var e = list[i];
            if (e != null && e.Pointer == ptr) list.RemoveAt(i);
        }
    }

    /// <summary>A missing icon sprite is what triggers the game's logged null pointer.</summary>
    private static InterfaceControls.Icon SafeIcon(InterfaceControls.Icon want)
    {
        // Falls back to Unset only when the icon table is readable and no entry has a sprite for
        // this icon. An unreadable table or an exception keeps the requested icon.
        try
        {
            var cfgs = InterfaceControls.Instance != null ? InterfaceControls.Instance.iconReference : null;
            if (cfgs == null) return want;
            for (int i = 0; i < cfgs.Count; i++)
            {
                var cfg = cfgs[i];
                if (cfg != null && cfg.iconType == want && cfg.sprite != null) return want;
            }
            return InterfaceControls.Icon.Unset;
        }
        catch { return want; }
    }

    /// <summary>
    /// The world position the UI pointer shows for a goal. False when the
    /// goal has no place, or the place is at the origin.
    /// </summary>
    private static bool TryPointer(ObjectiveGoal g, out UnityEngine.Vector3 pos)
    {
        pos = default;
        try
        {
            // Turning an id into a ref, or reading its position, may throw. Any exception gives
            // false.
            switch (g.Kind)
            {
                case ObjectiveGoalKind.Room:
                {
                    var r = (RoomRef)g.TargetId;
                    pos = r.Position;
                    break;
                }
                case ObjectiveGoalKind.Building:
                {
                    var b = (BuildingRef)g.TargetId;
                    pos = b.Position;
                    break;
                }
                case ObjectiveGoalKind.Item:
                case ObjectiveGoalKind.Inspect:
                {
                    var i = (InteractableRef)g.TargetId;
                    pos = i.Position;
                    break;
                }
                case ObjectiveGoalKind.Position:
                    pos = g.Position;
                    break;
                case ObjectiveGoalKind.Address:
                {
                    var a = (AddressRef)g.TargetId;
                    var rooms = a.Native != null ? a.Native.rooms : null;
                    // An address points at the centre of its first room. With no rooms, pos stays
                    // at the origin and the result is false.
                    if (rooms != null && rooms.Count > 0) pos = Lookup.RoomCenter(rooms[0]);
                    break;
                }
                default:
                    return false;
            }
        }
        catch { return false; }
        // The origin counts as no position, so a target exactly at (0, 0, 0) gets no pointer.
        return pos.x != 0 || pos.y != 0 || pos.z != 0;
    }

    // ---- reflected construction -------------------------------------

    /// <summary>
    /// Picks the widest public constructor that has every <paramref name="required"/>
    /// named parameter. A required spelling that does not exist fails here, once,
    /// instead of quietly during a case.
    /// </summary>
    private static object Construct(Type type, ref ConstructorInfo? ctor, ref ParameterInfo[]? ps,
                                    string[] required, Dictionary<string, object?> named)
    {
        // The search runs once per type. Later calls reuse ctor and ps and ignore required.
        if (ctor == null)
        {
            foreach (var c in type.GetConstructors(BindingFlags.Instance | BindingFlags.Public))
            {
                var cps = c.GetParameters();
                bool ok = true;
                foreach (var req in required)
                {
                    bool found = false;
                    foreach (var p in cps) if (p.Name == req) { found = true; break; }
                    if (!found) { ok = false; break; }
                }
                if (!ok) continue;
                // Ties keep the constructor found first. ps is non-null whenever ctor is.
                if (ctor == null || cps.Length > ps!.Length) { ctor = c; ps = cps; }
            }
            if (ctor == null) throw new MissingMethodException(type.Name, ".ctor(" + string.Join(", ", required) + ")");
        }
        var args = new object?[ps!.Length];
        for (int i = 0; i < ps.Length; i++)
        {
            var p = ps[i];
            // Names in named that match no parameter are ignored. Each parameter takes the named
            // value coerced to its type, else a non-null default, else zero for value types or
            // null.
            if (named.TryGetValue(p.Name!, out var v)) { args[i] = Sod.Reflect.Coerce(v, p.ParameterType); continue; }
            if (p.HasDefaultValue && p.DefaultValue != null && p.DefaultValue is not DBNull) { args[i] = p.DefaultValue; continue; }
            args[i] = p.ParameterType.IsValueType ? Activator.CreateInstance(p.ParameterType) : null;
        }
        return ctor.Invoke(args)!;
    }
}

/// <summary>
/// These short names are the JSON keys stored in saved chapter strings. Renaming one leaves it
/// unset when older markers are read, and an unset M or K makes Parse reject the marker.
/// </summary>
sealed class ObjMarkerDto
{
    public string? M { get; set; }
    public string? K { get; set; }
    public ObjGoalDto? G { get; set; }
    public string[]? A { get; set; }
    public string? T { get; set; }
    /// <summary>
    /// Holds the id of CompletedBy.
    /// </summary>
    public ushort B { get; set; }
}
