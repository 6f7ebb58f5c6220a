using System;
using System.Collections.Generic;
using System.Globalization;

namespace SodApi;

// =============================================================================
//  ModCommands / ModCommand / CommandContext - the "Mod.Commands" facet and its
//  handle, the machinery of CommandEngine.cs.
// =============================================================================
//
//  A command is registered under the mod and found again by its name.
// =============================================================================

public sealed class ModCommands
{
    private readonly ModContext _mod;

    internal ModCommands(ModContext mod) => _mod = mod;

    /// <summary>Registers a command under this mod. The name is one word without ':' or quotes.</summary>
    public ModCommand Add(string name, LocalizedText description, Action<CommandContext> run)
    {
        // Null, blank, and names holding a space, colon or double quote are refused. The full key
        // is the mod id, a colon, then the name.
        if (string.IsNullOrWhiteSpace(name) || name.IndexOfAny(new[] { ' ', ':', '"' }) >= 0)
            throw new ArgumentException("A command name is one word without ':' or quotes.", nameof(name));
        if (run == null) throw new ArgumentNullException(nameof(run));
        // Surrounding whitespace other than spaces passes the check and is trimmed here.
        return CommandEngine.Add(_mod, name.Trim(), description, run);
    }

    /// <summary>This mod's command of that name, if it has one.</summary>
    public ModCommand Get(string name) => CommandEngine.Find(_mod.Id + ":" + name);
}

public sealed class ModCommand
{
    internal readonly Action<CommandContext> Run;
    internal bool Host;
    internal bool ClientsAllowed;
    internal string UsageText = "";

    internal ModCommand(ModContext mod, string name, LocalizedText description, Action<CommandContext> run)
    {
        Mod = mod;
        Name = name;
        Description = description;
        Run = run;
    }

    /// <summary>The mod that registered it.</summary>
    public ModContext Mod { get; }

    public string Name { get; }

    /// <summary>The usage text set with Usage.</summary>
    public string UsageHint => UsageText;

    public LocalizedText Description { get; }

    /// <summary>
    /// The word after the name in the command panel's command list, in the
    /// game's own style ("Teleport to player" shows as "/tp &lt;username&gt;").
    /// </summary>
    public ModCommand Usage(string arguments) { UsageText = arguments ?? ""; return this; }

    /// <summary>
    /// Marks the command as the host's. Pass true for commands clients may
    /// run as well.
    /// </summary>
    public ModCommand OnHost(bool allowClients = false) { Host = true; ClientsAllowed = allowClients; return this; }

    public void Remove() => CommandEngine.Remove(this);

    public override string ToString() => $"ModCommand({Mod.Id}:{Name})";
}

/// <summary>
/// What a command is given when run: the arguments, who ran it, and
/// somewhere to answer.
/// </summary>
public sealed class CommandContext
{
    private readonly Action<string, bool> _reply;

    internal CommandContext(ModCommand command, string[] args, string rest, PlayerRef player, Action<string, bool> reply)
    {
        Command = command;
        Args = args;
        Rest = rest;
        Player = player;
        _reply = reply;
    }

    public ModCommand Command { get; }

    /// <summary>The arguments split on spaces, quotes kept together.</summary>
    public IReadOnlyList<string> Args { get; }

    /// <summary>Everything after the name, so one command can be given a sentence.</summary>
    public string Rest { get; }

    public PlayerRef Player { get; }

    /// <summary>
    /// An index out of range gives the fallback and never throws.
    /// </summary>
    public string Arg(int index, string fallback = "") =>
        index >= 0 && index < Args.Count ? Args[index] : fallback;

    public int Int(int index, int fallback = 0) =>
        int.TryParse(Arg(index), NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) ? v : fallback;

    public float Float(int index, float fallback = 0f) =>
        float.TryParse(Arg(index), NumberStyles.Float, CultureInfo.InvariantCulture, out var v) && float.IsFinite(v) ? v : fallback;

    /// <summary>
    /// The person an argument names: their numeric id, or the start of their
    /// username. None when no one matches.
    /// </summary>
    public PlayerRef PlayerArg(int index)
    {
        string a = Arg(index);
        // An empty or missing argument never matches anyone.
        if (a.Length == 0) return PlayerRef.None;
        foreach (var p in Sod.Session.Players)
        {
            // The first player in session order wins. An exact id or any name prefix, of any case,
            // matches, so a short prefix can pick one of several players.
            if (p.Id.ToString() == a || (p.Name ?? "").StartsWith(a, StringComparison.OrdinalIgnoreCase)) return p;
        }
        return PlayerRef.None;
    }

    /// <summary>Say something back, on the machine that ran the command.</summary>
    public void Reply(LocalizedText text) => _reply(text?.Resolve() ?? "", false);
    public void Fail(LocalizedText text) => _reply(text?.Resolve() ?? "", true);
}
