using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace SodApi;

/// <summary>
/// People, from a mod's point of view, expressed through the same road the game uses.
///
/// <para>Everything the game asks of an NPC is a goal with actions, and an NPC runs one
/// goal at a time. So an order is an AIActionPreset inside an AIGoalPreset whose
/// priority is above whatever the citizen was doing; the game's own machinery then
/// takes them there. Each call is attributed to the calling mod and returns a
/// <see cref="CitizenOrder"/> that reports its state and runs callbacks.</para>
/// </summary>
public static class CitizenOrders
{
    /// <summary>
    /// Every public entry point passes Assembly.GetCallingAssembly(), so each order is attributed
    /// to the mod assembly that made the call.
    /// </summary>
    private static ModContext Caller(System.Reflection.Assembly asm) => ModRegistry.ForAssembly(asm);

    // --- Assets and positions ---

    /// <summary>Sends the citizen to a room.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static CitizenOrder GoTo(this CitizenRef citizen, RoomRef room, CitizenOrderOptions options = null)
        => OrderEngine.Issue(Caller(Assembly.GetCallingAssembly()),
            OrderRequest.Of(CitizenOrderKind.GoTo, citizen, options).At(1, room.Id), CitizenRef.None, "CitizenRef.GoTo");

    /// <summary>Sends the citizen to a street address.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static CitizenOrder GoTo(this CitizenRef citizen, AddressRef address, CitizenOrderOptions options = null)
        => OrderEngine.Issue(Caller(Assembly.GetCallingAssembly()),
            OrderRequest.Of(CitizenOrderKind.GoTo, citizen, options).At(2, address.Id), CitizenRef.None, "CitizenRef.GoTo");

    /// <summary>Sends the citizen to a building.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static CitizenOrder GoTo(this CitizenRef citizen, BuildingRef building, CitizenOrderOptions options = null)
        => OrderEngine.Issue(Caller(Assembly.GetCallingAssembly()),
            OrderRequest.Of(CitizenOrderKind.GoTo, citizen, options).At(3, building.Id), CitizenRef.None, "CitizenRef.GoTo");

    /// <summary>Sends the citizen to a point in the world.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static CitizenOrder GoTo(this CitizenRef citizen, Vector3 position, CitizenOrderOptions options = null)
        => OrderEngine.Issue(Caller(Assembly.GetCallingAssembly()),
            OrderRequest.Of(CitizenOrderKind.GoTo, citizen, options).At(position), CitizenRef.None, "CitizenRef.GoTo");

    /// <summary>Sends the citizen to within arm's reach of a person.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static CitizenOrder GoTo(this CitizenRef citizen, CitizenRef person, CitizenOrderOptions options = null)
        => OrderEngine.Issue(Caller(Assembly.GetCallingAssembly()),
            OrderRequest.Of(CitizenOrderKind.GoTo, citizen, options).At(5, 0).Person(person), person, "CitizenRef.GoTo");

    /// <summary>Walks the citizen after a person, for an optional span.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static CitizenOrder Follow(this CitizenRef citizen, CitizenRef person, GameSpan duration = default, CitizenOrderOptions options = null)
    {
        // The person is set on the request and is also passed as the order's Target, so Target
        // reports whom is being followed.
        var req = OrderRequest.Of(CitizenOrderKind.Follow, citizen, options).Person(person);
        // A negative span is clamped to zero, so -15 minutes gives D = 0.
        req.D = Math.Max(0, duration.TotalMinutes);
        return OrderEngine.Issue(Caller(Assembly.GetCallingAssembly()), req, person, "CitizenRef.Follow");
    }

    /// <summary>Holds the citizen in place for a span, as a goal not an animation.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static CitizenOrder Wait(this CitizenRef citizen, GameSpan duration, CitizenOrderOptions options = null)
    {
        var req = OrderRequest.Of(CitizenOrderKind.Wait, citizen, options).At(6, 0);
        req.D = Math.Max(0, duration.TotalMinutes);
        return OrderEngine.Issue(Caller(Assembly.GetCallingAssembly()), req, CitizenRef.None, "CitizenRef.Wait");
    }

    // --- Attention, reactions, beats ---

    /// <summary>Holds the citizen's attention on another person for a span.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static CitizenOrder LookAt(this CitizenRef citizen, CitizenRef person, GameSpan duration, CitizenOrderOptions options = null)
    {
        // This uses the same At(5, 0) plus Person form as GoTo to a person.
        var req = OrderRequest.Of(CitizenOrderKind.LookAt, citizen, options).At(5, 0).Person(person);
        req.D = Math.Max(0, duration.TotalMinutes);
        return OrderEngine.Issue(Caller(Assembly.GetCallingAssembly()), req, person, "CitizenRef.LookAt");
    }

    /// <summary>Holds the citizen's attention on a point, which need not be a person.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static CitizenOrder LookAt(this CitizenRef citizen, Vector3 point, GameSpan duration, CitizenOrderOptions options = null)
    {
        var req = OrderRequest.Of(CitizenOrderKind.LookAt, citizen, options).At(point);
        req.D = Math.Max(0, duration.TotalMinutes);
        return OrderEngine.Issue(Caller(Assembly.GetCallingAssembly()), req, CitizenRef.None, "CitizenRef.LookAt");
    }

    /// <summary>Sends the citizen toward a point they were told about -- a sound, a
    /// gathering -- rather than toward a person or a standing target.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static CitizenOrder Investigate(this CitizenRef citizen, Vector3 position, bool urgent = false, CitizenOrderOptions options = null)
    {
        var req = OrderRequest.Of(CitizenOrderKind.Investigate, citizen, options).At(position);
        // F carries "urgent" here and "attack" in Pursue. The same field is read per kind.
        req.F = urgent;
        return OrderEngine.Issue(Caller(Assembly.GetCallingAssembly()), req, CitizenRef.None, "CitizenRef.Investigate");
    }

    /// <summary>Moves a person away from another.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static CitizenOrder Flee(this CitizenRef citizen, CitizenRef from, CitizenOrderOptions options = null)
        => OrderEngine.Issue(Caller(Assembly.GetCallingAssembly()),
            OrderRequest.Of(CitizenOrderKind.Flee, citizen, options).Person(from), from, "CitizenRef.Flee");

    /// <summary>Sends a person after another, optionally attacking on arrival.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static CitizenOrder Pursue(this CitizenRef citizen, CitizenRef target, bool attack = true, CitizenOrderOptions options = null)
    {
        var req = OrderRequest.Of(CitizenOrderKind.Pursue, citizen, options).Person(target);
        req.F = attack;
        return OrderEngine.Issue(Caller(Assembly.GetCallingAssembly()), req, target, "CitizenRef.Pursue");
    }

    /// <summary>Cancels the order this mod holds on the citizen, if any. Nothing else on
    /// the citizen is disturbed.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool CancelOrders(this CitizenRef citizen)
    {
        // The caller is resolved before the thread check, so the warning goes to the calling mod's
        // log.
        var mod = Caller(Assembly.GetCallingAssembly());
        if (!MainThreadQueue.IsMain)
        {
            mod.Log.Once("citizens-cancel-offmain",
                "CitizenRef.CancelOrders was called off the main thread; the call was ignored.",
                BepInEx.Logging.LogLevel.Warning);
            return false;
        }
        // A mod without the ModCitizens facet holds no orders, so the result is false.
        if (!mod.TryGetFacet<ModCitizens>(out var api)) return false;
        // Only this mod's order on the citizen is looked up. Orders from other mods are left
        // alone.
        var o = api.Of(citizen);
        return o != null && OrderEngine.Cancel(o, CitizenOrderEnd.Cancelled, $"cancelled by {mod.Name}");
    }

    /// <summary>
    /// NoInlining keeps GetCallingAssembly pointing at the mod. If the method were inlined, the
    /// frame one level further up would be read.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool Say(this CitizenRef citizen, LocalizedText text, bool shout = false)
        => CitizenSpeech.Say(Caller(Assembly.GetCallingAssembly()), citizen, text, shout);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool Bark(this CitizenRef citizen, SpeechController.Bark bark)
        => CitizenSpeech.Bark(Caller(Assembly.GetCallingAssembly()), citizen, bark);
}
