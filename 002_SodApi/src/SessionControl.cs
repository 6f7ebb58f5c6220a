namespace SodApi;

using System;
using BepInEx.Logging;
using SodApi.Net.Abstractions;

internal sealed class SessionModsModule : IKitModule
{
    public int Order => -39;
    public void Init() => SessionMods.Init();
}

/// <summary>
/// Lets the host of a co-op session turn SOD API mods on or off for that session.
/// <list type="bullet">
/// <item>it asks the transport which mods it enabled, and switches the others off for that
/// session;</item>
/// <item>it exposes the transport's <b>session rules</b> — lobby-wide values — to every mod,
/// reading them back when the transport says so.</item>
/// </list>
/// A transport without the co-op seam leaves every SOD API mod on.
/// </summary>
internal static class SessionMods
{
    private static bool _init;

    /// <summary>The transport's co-op seam, when it has one.</summary>
    private static object? _coop;

    /// <summary>That the transport reports judged cases.</summary>
    private static bool _judged;

    /// <summary>
    /// The ids the host enabled, this session. Null means there is no rule — every SOD API mod is
    /// on. An empty set is still a rule: the host switched every SOD API mod off.
    /// </summary>
    private static System.Collections.Generic.HashSet<string>? _enabled;

    internal static bool Supports => _coop != null;

    /// <summary>
    /// That the mounted transport has the co-op seam and reports judged cases through it.
    /// </summary>
    internal static bool ReportsJudged => _coop != null && _judged;

    /// <summary>The ids the host enabled for this session, when it has chosen — or null.</summary>
    internal static System.Collections.Generic.IReadOnlyCollection<string>? Enabled
    {
        get
        {
            var e = _enabled;
            // A copy of a snapshot, so callers cannot change the set and a swap of _enabled
            // mid-read is harmless.
            return e == null ? null : System.Linq.Enumerable.ToArray(e);
        }
    }

    internal static void Init()
    {
        if (_init) return;
        _init = true;

        // Reconcile when the mounted transport changes.
        Sod.Session.ChangedEvent.Subscribe(Kit.Self, _ => Evaluate());

        // A mod just becoming known to the registry changes whether it can be switched off at all.
        ModRegistry.Registered += _ =>
        {
            // Only on the main thread, and only while a host rule exists. Without a rule, a new
            // mod has nothing to be switched off by.
            if (MainThreadQueue.IsMain && _enabled != null) Evaluate();
        };

        try
        {
            PublishCatalog();
        }
        catch (Exception e)
        {
            // The API package has to carry the catalog type. Say so once, at load.
            Kit.Log.LogWarning("[Session] the installed SodApi.Net.Abstractions.dll has no mod catalog (" +
                               Guard.Unwrap(e).Message + "); co-op hosts will not see SOD API mods.");
        }

        UpdateJudgedAvailability();
    }

    /// <summary>
    /// Hands the catalog to the API package. A separate method, so that a package without the
    /// type fails here, at load, where the caller can report it.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static void PublishCatalog()
    {
        SodApi.Net.Abstractions.ModCatalog.Provider = Catalog;
    }

    /// <summary>
    /// Every SOD API mod that can be switched and is not disabled, in registration order.
    /// </summary>
    private static System.Collections.Generic.IReadOnlyList<SodApi.Net.Abstractions.ModEntry> Catalog()
    {
        var list = new System.Collections.Generic.List<SodApi.Net.Abstractions.ModEntry>();
        foreach (var m in ModRegistry.All)
        {
            if (!Switchable(m) || m.IsDisabled) continue;
            list.Add(new SodApi.Net.Abstractions.ModEntry { Id = m.Id, Name = m.Name, Version = m.Version, Coop = (byte)m.Coop });
        }
        return list;
    }

    /// <summary>
    /// Only real mods are switched off. SOD API itself never is, and neither is the mounted
    /// transport — if it is off, nothing tells it to turn back on.
    /// </summary>
    internal static bool Switchable(ModContext m)
    {
        if (m == null || m.IsSodApi || ReferenceEquals(m, ModRegistry.Unknown) || m.Plugin == null) return false;

        // The mounted transport can never be the one switched off.
        var provider = SodApi.Net.Abstractions.NetProviders.Current;
        // The mod whose assembly holds the current transport stays on.
        if (provider != null && m.Assembly != null && provider.GetType().Assembly == m.Assembly) return false;
        return true;
    }

    internal static void Attach(SodApi.Net.Abstractions.INetProvider? p)
    {
        // Cleared first, so a transport without the seam, or a failed hook, never leaves the
        // previous seam attached.
        _coop = null;
        _judged = false;

        if (p != null)
        {
            try { HookCoop(p); }
            catch (Exception e)
            {
                _coop = null; // never half-attached
                Kit.Log.LogWarning($"[Session] could not read the transport's session features: {Guard.Unwrap(e).Message}");
            }

            // Judged cases — separate from the session seam.
            if (_coop != null)
            {
                // Hooked separately: if this fails, session rules and mod selection still work,
                // and only judged cases stay unavailable.
                try { HookJudged(_coop); }
                catch (Exception e)
                {
                    Kit.Log.LogInfo($"[Session] the transport does not report judged cases ({Guard.Unwrap(e).GetType().Name}).");
                }
            }

            Kit.Log.LogInfo(_coop != null
                ? "[Session] The co-op transport supports session rules and the host's SOD API mod selection."
                : "[Session] The co-op transport has no session rules or mod selection (SOD MP 0.2.4+ has them); every SOD API mod stays on.");
        }

        UpdateJudgedAvailability();
        Evaluate();
    }

    internal static void Detach(SodApi.Net.Abstractions.INetProvider? p)
    {
        var c = _coop;
        // State is cleared before unhooking. Unhook errors are ignored because the seam is dropped
        // either way. The Evaluate call with no seam gives every mod back.
        _coop = null;
        var wasJudged = _judged;
        _judged = false;
        if (c != null)
        {
            try { UnhookCoop(c); } catch { }
            if (wasJudged) { try { UnhookJudged(c); } catch { } }
        }
        UpdateJudgedAvailability();
        Evaluate();
    }

    /// <summary>
    /// Keeps the ICoopSession reference in its own frame, so an API package without that interface
    /// fails here, inside the caller's try, and not in the caller itself.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static void HookCoop(SodApi.Net.Abstractions.INetProvider p)
    {
        if (p is not SodApi.Net.Abstractions.ICoopSession s) return;
        s.EnabledModsChanged += OnEnabledModsChanged;
        s.RuleChanged += OnRuleChanged;
        _coop = s;
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static void UnhookCoop(object c)
    {
        var s = (SodApi.Net.Abstractions.ICoopSession)c;
        s.EnabledModsChanged -= OnEnabledModsChanged;
        s.RuleChanged -= OnRuleChanged;
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static void HookJudged(object c)
    {
        ((SodApi.Net.Abstractions.ICoopSession)c).CaseJudged += OnCaseJudged;
        _judged = true;
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static void UnhookJudged(object c)
    {
        ((SodApi.Net.Abstractions.ICoopSession)c).CaseJudged -= OnCaseJudged;
    }

    /// <summary>Sets <see cref="Sod.Cases.JudgedEvent"/>'s availability from the mounted transport.</summary>
    private static void UpdateJudgedAvailability()
    {
        var e = Sod.Cases.JudgedEvent;
        // Recomputed after every attach and detach, so it always matches ReportsJudged.
        e.IsAvailable = ReportsJudged;
        e.UnavailableReason = ReportsJudged
            ? null
            : "judged cases are reported by SOD MP 0.2.4 or newer, which is not running";
    }

    /// <summary>Runs <paramref name="a"/> on the game's own thread.</summary>
    private static void OnMain(Action a)
    {
        // Transport events can arrive off the game thread; they are queued to it.
        if (MainThreadQueue.IsMain) Step(a);
        else MainThreadQueue.Post(Kit.Self, () => Step(a));
    }

    private static void Step(Action a)
    {
        try { a(); }
        catch (Exception e)
        {
            // Logged once per exception type, so a repeating failure does not flood the log.
            Kit.Self.Log.Once("session-step:" + Guard.Unwrap(e).GetType().Name, $"[Session] {Guard.Unwrap(e)}", LogLevel.Warning);
        }
    }

    // --- co-op seam events ------------------------------------------------------

    private static void OnEnabledModsChanged() => OnMain(Evaluate);

    private static void OnRuleChanged(string key) => OnMain(() =>
    {
        if (string.IsNullOrEmpty(key)) return;
        // The value is read back from the transport; the event carries only the key.
        var value = GetRule(key);
        Kit.Log.LogInfo($"[Session] Rule '{key}' = {value ?? "(unset)"}.");

        // On the host the change is local and applied. On a client it is stamped remote, from the
        // host, and not applied.
        var host = SessionState.Role != SessionRole.Client;
        Sod.Session.RuleChangedEvent.Raise(new SessionRuleChangedArgs { Key = key, Value = value }
            .Stamp(host ? Origin.Local : Origin.Remote, PlayerRef.Host,
                   isAuthoritative: host));
    });

    // --- judged cases ------------------------------------------------------------

    /// <summary>A decision judged in the session, raised on the game's own thread.</summary>
    private static void OnCaseJudged(ushort player, string? caseKey, bool correct, int reward) => OnMain(() =>
    {
        // Only the host raises judged cases.
        if (SessionState.Role == SessionRole.Client) return;

        var p = new PlayerRef(player);
        var key = caseKey ?? "";
        // The type is the text before the first colon: "murder:12" gives "murder". A key with no
        // colon, or one starting with a colon, gives "".
        var colon = key.IndexOf(':');
        var e = new CaseJudgedArgs
        {
            Player = p,
            CaseKey = key,
            CaseType = colon > 0 ? key.Substring(0, colon) : "",
            Correct = correct,
            Reward = reward
        }.Stamp(Origin.Local, p, isAuthoritative: true);

        Sod.Cases.JudgedEvent.Raise(e);
    });

    // --- session rules ---------------------------------------------------------

    /// <summary>Sets a lobby-wide rule for this session. Only a host can; false on a client or
    /// when there is no transport with the feature.</summary>
    internal static bool SetRule(string key, string? value)
    {
        var c = _coop;
        if (c == null || string.IsNullOrEmpty(key) || SessionState.Role == SessionRole.Client) return false;

        try { return CallSetRule(c, key, value); }
        catch (Exception e)
        {
            // Logged once per key, so a rule that keeps failing warns only once.
            Kit.Self.Log.Once("session-setrule:" + key, $"[Session] setting rule '{key}' failed: {Guard.Unwrap(e).Message}", LogLevel.Warning);
            return false;
        }
    }

    /// <summary>The transport's value for a rule on this session — null when unset, unknown, or
    /// when the transport has no session rules.</summary>
    internal static string? GetRule(string key)
    {
        var c = _coop;
        if (c == null || string.IsNullOrEmpty(key)) return null;

        try { return CallGetRule(c, key); }
        catch { return null; }
    }

    // --- the casts to the co-op transport's interface, one frame each ---------

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static bool CallSetRule(object c, string key, string? value) =>
        ((SodApi.Net.Abstractions.ICoopSession)c).SetRule(key, value);

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static string? CallGetRule(object c, string key) =>
        ((SodApi.Net.Abstractions.ICoopSession)c).GetRule(key);

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static System.Collections.Generic.HashSet<string>? ReadEnabled(object c)
    {
        var ids = ((SodApi.Net.Abstractions.ICoopSession)c).EnabledMods;
        // A null list from the transport means no rule. An empty list is a rule that turns every
        // switchable mod off.
        if (ids == null) return null;
        var set = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Empty ids are skipped. Ids match ignoring case.
        foreach (var id in ids) if (!string.IsNullOrEmpty(id)) set.Add(id);
        return set;
    }

    // --- the decision ----------------------------------------------------------

    /// <summary>True when a mod may do its work this session.</summary>
    internal static bool IsEnabled(string modId)
    {
        var enabled = _enabled;
        if (enabled == null || string.IsNullOrEmpty(modId)) return true;

        // A mod that can't be switched is always enabled.
        var found = ModRegistry.Find(modId);
        // A mod missing from the registry falls through to the membership check.
        if (found != null && !Switchable(found)) return true;

        return enabled.Contains(modId);
    }

    internal static void Evaluate()
    {
        var next = (System.Collections.Generic.HashSet<string>?)null;
        var c = _coop;
        // Outside a real session next stays null, so every mod is on.
        if (c != null && NetService.HasRealSession)
        {
            try { next = ReadEnabled(c); }
            catch (Exception e) { Kit.Self.Log.Once("session-mods-read", $"[Session] could not read the host's mod selection: {Guard.Unwrap(e).Message}", LogLevel.Warning); }
        }

        var previous = _enabled;
        _enabled = next;

        System.Collections.Generic.List<ModContext>? off = null, on = null;
        foreach (var m in ModRegistry.All)
        {
            var shouldBeOff = next != null && Switchable(m) && !next.Contains(m.Id);
            // IsSessionOff flips only on a change, so each mod lands in at most one list, once.
            if (m.IsSessionOff == shouldBeOff) continue;

            m.IsSessionOff = shouldBeOff;
            if (shouldBeOff) (off ??= new()).Add(m);
            else (on ??= new()).Add(m);
        }

        // Nothing switched off or on, and the decision did not move — a broadcast repeating the
        // current one is not a change.
        var decisionMoved = previous == null ? next != null : next == null || !previous.SetEquals(next);
        if (off == null && on == null && !decisionMoved) return;

        if (off != null)
        {
            Kit.Log.LogInfo("[Session] Off for this co-op session (the host did not enable them): " +
                            string.Join(", ", System.Linq.Enumerable.Select(off, m => m.Name + " " + m.Version)) + ".");
            foreach (var m in off) m.Log.Info("Switched off for this co-op session: the host did not enable it. It comes back when the session ends.");
        }
        if (on != null)
        {
            Kit.Log.LogInfo("[Session] Back on: " + string.Join(", ", System.Linq.Enumerable.Select(on, m => m.Name + " " + m.Version)) + ".");
            foreach (var m in on) m.Log.Info("Switched back on.");
        }
        if (off == null && on == null)
            Kit.Log.LogInfo(next == null
                ? "[Session] Every SOD API mod is on."
                : "[Session] The host enabled: " + (next.Count == 0 ? "no SOD API mods" : string.Join(", ", next)) + ".");

        // Runs after _enabled and every IsSessionOff are updated, so the calls below see the new
        // decision.
        TimerHub.MarkDirty();

        Handshake.Reevaluate();

        // Stamped like rule changes: local and applied on the host, remote and not applied on a
        // client.
        var host = SessionState.Role != SessionRole.Client;
        Sod.Session.ModsChangedEvent.Raise(new SessionModsChangedArgs
        {
            EnabledMods = next != null ? System.Linq.Enumerable.ToArray(next) : null,
            SwitchedOff = off?.ToArray() ?? Array.Empty<ModContext>(),
            SwitchedOn  = on?.ToArray()  ?? Array.Empty<ModContext>()
        }.Stamp(host ? Origin.Local : Origin.Remote, PlayerRef.Host, isAuthoritative: host));
    }
}

/// <summary>
/// One judged decision, raised on <c>Sod.Cases.JudgedEvent</c> on the host.
/// </summary>
public sealed class CaseJudgedArgs : SodEventArgs
{
    internal CaseJudgedArgs() { }

    /// <summary>Who decided.</summary>
    public PlayerRef Player { get; internal set; }

    /// <summary>The full case key as judged.</summary>
    public string CaseKey { get; internal set; } = "";

    /// <summary>The key's type prefix — the part before the first colon.</summary>
    public string CaseType { get; internal set; } = "";

    /// <summary><c>CaseType == "murder"</c>, ignoring case.</summary>
    public bool IsMurderCase => string.Equals(CaseType, "murder", StringComparison.OrdinalIgnoreCase);

    public bool Correct { get; internal set; }

    /// <summary>The reward the transport reported.</summary>
    public int Reward { get; internal set; }
}

/// <summary>
/// The session's mod selection changed — mods were switched off or on, or the host's decision moved.
/// </summary>
public sealed class SessionModsChangedArgs : SodEventArgs
{
    internal SessionModsChangedArgs() { }

    /// <summary>The mods switched off this session.</summary>
    public System.Collections.Generic.IReadOnlyList<ModContext> SwitchedOff { get; internal set; } = Array.Empty<ModContext>();

    /// <summary>The mods the host's decision brought back on.</summary>
    public System.Collections.Generic.IReadOnlyList<ModContext> SwitchedOn { get; internal set; } = Array.Empty<ModContext>();

    /// <summary>
    /// The ids the host enabled — <b>null</b> means the host made no decision this session and
    /// every SOD API mod is on; an empty collection means every SOD API mod is off.
    /// </summary>
    public System.Collections.Generic.IReadOnlyCollection<string>? EnabledMods { get; internal set; }
}

/// <summary>
/// A lobby-wide session rule changed, host side or co-op client side.
/// </summary>
public sealed class SessionRuleChangedArgs : SodEventArgs
{
    internal SessionRuleChangedArgs() { }

    /// <summary>The rule's name.</summary>
    public string Key { get; internal set; } = "";

    /// <summary>The rule's new value — null when removed or unset.</summary>
    public string? Value { get; internal set; }
}

/// <summary>
/// A hotkey combination fired.
/// </summary>
public sealed class HotkeyPressedArgs : SodEventArgs
{
    internal HotkeyPressedArgs() { }

    /// <summary>The hotkey that fired.</summary>
    public Hotkey Hotkey { get; internal set; } = null!;
}

/// <summary>One group of hotkeys sharing a key combination, reported as a conflict.</summary>
public sealed class HotkeyConflict
{
    internal HotkeyConflict() { }

    /// <summary>The shared combination, as shown to the player.</summary>
    public string Keys { get; internal set; } = null!;

    /// <summary>The mod ids of the hotkeys sharing it.</summary>
    public System.Collections.Generic.IReadOnlyList<string> Owners { get; internal set; } = null!;

    /// <summary>
    /// For example "Ctrl+K: modA, modB".
    /// </summary>
    public override string ToString() => Keys + ": " + string.Join(", ", Owners);
}
