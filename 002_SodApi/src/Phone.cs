using System;
using System.Collections.Generic;

namespace SodApi;

/// <summary>
/// What a mod declares about its phone contacts.
/// </summary>
/// <remarks>
/// A contact is a script: a caller name, lines that play when the call is answered,
/// answers the player can select, and what comes back.
/// </remarks>
public sealed class ModPhone
{
    private readonly ModContext _mod;

    internal ModPhone(ModContext mod) => _mod = mod;

    /// <summary>Declares a contact. <c>id</c> is qualified with this mod's id.</summary>
    /// <exception cref="ArgumentException"><paramref name="id"/> is empty.</exception>
    public PhoneScript Script(string id, Action<PhoneScriptBuilder> configure)
    {
        // Whitespace-only ids are rejected. Ids are trimmed, so " a " and "a" declare the same
        // short id.
        if (string.IsNullOrWhiteSpace(id)) throw new ArgumentException("A script id is required.", nameof(id));
        return PhoneEngine.Declare(_mod, id.Trim(), configure);
    }

    /// <summary>An existing script of this mod by its short id, or <see langword="null"/>.</summary>
    public PhoneScript? Get(string id)
        => string.IsNullOrWhiteSpace(id) ? null : PhoneEngine.Find(_mod.Id + "/" + id.Trim());
}

/// <summary>A declared phone contact. Create these through
/// <see cref="ModPhone.Script"/>.</summary>
public sealed class PhoneScript
{
    internal LocalizedText? CallerName;
    internal Action<PhoneArgs>? AnsweredFn;
    internal Action<PhoneArgs>? MissedFn;
    internal readonly List<Func<IReadOnlyDictionary<string, string>, LocalizedText>> Lines = new();
    internal readonly List<PhoneChoice> Choices = new();
    /// <summary>
    /// These defaults match the documented ones: 120 minutes patience, 8 minutes of ringing, 18
    /// meters of range.
    /// </summary>
    internal int PatienceMinutes = 120;
    internal int RingMinutes = 8;
    internal float RangeMeters = 18f;
    /// <summary>
    /// The public Answered, Chosen and Missed properties discard assignment, so setting them,
    /// including the set that += compiles to, never replaces these instances.
    /// </summary>
    internal readonly SodEvent<PhoneArgs> AnsweredEvent = new("Phone.Answered", null, null);
    internal readonly SodEvent<PhoneArgs> ChosenEvent = new("Phone.Chosen", null, null);
    internal readonly SodEvent<PhoneArgs> MissedEvent = new("Phone.Missed", null, null);

    internal PhoneScript(ModContext mod, string id) { Mod = mod; Id = id; }

    /// <summary>The mod that owns the script.</summary>
    public ModContext Mod { get; }

    /// <summary>The short id given at declaration.</summary>
    public string Id { get; }

    /// <summary>The qualified key, <c>"modid/script-id"</c>.</summary>
    public string Key => Mod.Id + "/" + Id;

    /// <summary>Rings the caller. The local player is used when no valid player is given.</summary>
    public bool Ring(PlayerRef player = default, CitizenRef caller = default,
        IReadOnlyDictionary<string, string>? vars = null)
        => PhoneEngine.Ring(this, player.IsValid ? player : PlayerRef.Local, caller, vars);

    /// <summary>The call is answered.</summary>
    public SodEvent<PhoneArgs> Answered { get => AnsweredEvent; set { } }

    /// <summary>A selectable answer was taken; see <see cref="PhoneArgs.Choice"/>.</summary>
    public SodEvent<PhoneArgs> Chosen { get => ChosenEvent; set { } }

    /// <summary>The call was missed.</summary>
    public SodEvent<PhoneArgs> Missed { get => MissedEvent; set { } }

    /// <inheritdoc/>
    public override string ToString() => "PhoneScript(" + Key + ")";
}

/// <summary>A selectable answer. Created by <see cref="PhoneScriptBuilder.Choice"/>.</summary>
public sealed class PhoneChoice
{
    internal PhoneChoice(string id, LocalizedText text, LocalizedText? reply, Action<PhoneArgs>? then)
    { Id = id; Text = text; Reply = reply; Then = then; }

    /// <summary>The short id given at declaration.</summary>
    public string Id { get; }

    /// <summary>The answer, as the player sees it.</summary>
    public LocalizedText Text { get; }

    /// <summary>What the caller says when this is chosen, if anything.</summary>
    public LocalizedText? Reply { get; }

    internal Action<PhoneArgs>? Then { get; }
}

/// <summary>Arguments of a phone event.</summary>
public sealed class PhoneArgs : SodEventArgs
{
    internal PhoneArgs() { }

    /// <summary>The contact the call is from.</summary>
    public PhoneScript Script { get; internal set; }

    /// <summary>The player the call reaches.</summary>
    public PlayerRef Player { get; internal set; }

    /// <summary>The citizen on the line.</summary>
    public CitizenRef Caller { get; internal set; }

    /// <summary>The chosen answer's id, when <see cref="PhoneScript.Chosen"/> fired.</summary>
    public string Choice { get; internal set; }

    /// <summary>The call's variables.</summary>
    public IReadOnlyDictionary<string, string> Vars { get; internal set; }

    /// <summary>One of the call's variables, or empty.</summary>
    public string Var(string name)
        => Vars is not null && name is not null && Vars.TryGetValue(name, out string? value) ? value : "";
}

/// <summary>Declares a <see cref="PhoneScript"/>'s contents.</summary>
public sealed class PhoneScriptBuilder
{
    private readonly PhoneScript _s;

    internal PhoneScriptBuilder(PhoneScript s) => _s = s;

    /// <summary>Who is on the line.</summary>
    public PhoneScriptBuilder Caller(LocalizedText name)
    {
        _s.CallerName = name;
        return this;
    }

    /// <summary>A line the caller says, in order. A <see langword="null"/> line is ignored.</summary>
    public PhoneScriptBuilder Say(LocalizedText line)
    {
        // A fixed line is wrapped as a function that ignores the variables, so both Say overloads
        // share one list and keep declaration order.
        if (line is not null) _s.Lines.Add(_ => line);
        return this;
    }

    /// <summary>A line built from the call's variables, in order. A <see langword="null"/>
    /// line is ignored.</summary>
    public PhoneScriptBuilder Say(Func<IReadOnlyDictionary<string, string>, LocalizedText> line)
    {
        if (line is not null) _s.Lines.Add(line);
        return this;
    }

    /// <summary>An answer the player can select after the lines. At most six per call.</summary>
    /// <param name="id">Identifies the answer.</param>
    /// <param name="text">The answer, as the player sees it.</param>
    /// <param name="reply">What the caller says when selected, if anything.</param>
    /// <param name="then">Runs when this answer is chosen.</param>
    /// <exception cref="ArgumentException"><paramref name="id"/> or <paramref name="text"/> is missing.</exception>
    /// <exception cref="InvalidOperationException">The script already has six answers.</exception>
    public PhoneScriptBuilder Choice(string id, LocalizedText text, LocalizedText? reply = null,
        Action<PhoneArgs>? then = null)
    {
        // The id is trimmed. An id made only of whitespace counts as missing.
        if (string.IsNullOrWhiteSpace(id) || text is null)
            throw new ArgumentException("A choice needs an id and a text.");
        // Checked before adding, so a seventh answer throws and the first six stay.
        if (_s.Choices.Count >= 6)
            throw new InvalidOperationException("A call has at most 6 answers.");
        _s.Choices.Add(new PhoneChoice(id.Trim(), text, reply, then));
        return this;
    }

    /// <summary>How long the player has to answer before the call is missed, from one
    /// minute up to a week. Default 2 hours.</summary>
    public PhoneScriptBuilder Patience(GameSpan time)
    {
        // 10080 minutes is seven days of 24 hours. Clamping happens before the cast, so huge spans
        // cannot overflow int. Zero or negative spans become one minute.
        _s.PatienceMinutes = (int)Math.Clamp(time.TotalMinutes, 1, 10080);
        return this;
    }

    /// <summary>How long the phone rings, from 1 to 120 minutes. Default 8 minutes.</summary>
    public PhoneScriptBuilder RingFor(GameSpan time)
    {
        // A span under one minute rings for 1 minute, and anything above 120 rings for 120.
        _s.RingMinutes = (int)Math.Clamp(time.TotalMinutes, 1, 120);
        return this;
    }

    /// <summary>How far the ring reaches, from 3 to 100 meters. Default 18.</summary>
    public PhoneScriptBuilder Range(float meters)
    {
        // Out-of-range distances are pulled to the nearest bound: 1 becomes 3, and 500 becomes
        // 100.
        _s.RangeMeters = Math.Clamp(meters, 3f, 100f);
        return this;
    }

    /// <summary>Runs when the call is answered.</summary>
    public PhoneScriptBuilder OnAnswered(Action<PhoneArgs> handler) 
    { 
        // Only one answered handler is kept. A later call replaces the earlier one, and null
        // clears it.
        _s.AnsweredFn = handler; 
        return this; 
    }

    /// <summary>Runs when the call is missed.</summary>
    public PhoneScriptBuilder OnMissed(Action<PhoneArgs> handler) 
    { 
        // Only one missed handler is kept. A later call replaces the earlier one, and null clears
        // it.
        _s.MissedFn = handler; 
        return this; 
    }
}
