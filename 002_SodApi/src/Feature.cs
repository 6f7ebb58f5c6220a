/*
 * Reference-counts the native hooks and patches behind fact events so they exist only while
 * someone needs them. A Feature's install delegate calls Hook and Patch, which record each handle
 * or patch that took, so Uninstall can undo exactly those. EventBinding groups the features one
 * event needs, and its Activate and Deactivate are handed to SodEvent as that event's start and
 * stop callbacks. Required features must all be acquired or none stay held, while optional ones
 * may fail with only a warning.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using BepInEx.Logging;

namespace SodApi;

/// <summary>
/// One native hook owner and the unit a subscriber pays for.
///
/// Subscribing to a FACT EVENT mutates nothing until needed: a feature's hooks are
/// installed when its first topic gains a subscriber and removed when the last one unsubscribes, and a
/// feature shared by several topics is reference-counted. A feature that fails to install is uninstalled
/// again, restoring the native entry (HookHandle, Harmony.Unpatch).
/// </summary>
internal sealed class Feature
{
    private readonly string _name;
    private readonly Action<Feature> _install;
    private readonly Action _started;
    private readonly Action _stopped;
    /// <summary>
    /// Number of holders; zero means nothing is installed.
    /// </summary>
    private int _refs;

    private readonly List<HookHandle> _hooks = new List<HookHandle>();
    private readonly List<(MethodBase Target, MethodInfo Prefix, MethodInfo Postfix)> _patches =
        new List<(MethodBase, MethodInfo, MethodInfo)>();

    internal Feature(string name, Action<Feature> install = null, Action started = null, Action stopped = null)
    {
        _name = name;
        _install = install;
        _started = started;
        _stopped = stopped;
    }

    internal bool On => _refs > 0;

    internal void Acquire()
    {
        // Later holders only bump the count; install and started run on the first acquire alone.
        if (_refs > 0) { _refs++; return; }

        try { _install?.Invoke(this); }
        catch
        {
            // A required hook that throws midway leaves earlier hooks in place, so they are
            // removed here and the count stays at zero.
            Uninstall();
            throw;
        }
        // Set only after install succeeds, so a failed acquire leaves On false and the next
        // Acquire tries a full install again.
        _refs = 1;

        if (_started != null)
        {
            // A failing started callback is reported but does not undo the install or the count.
            try { _started(); }
            catch (Exception e) { Evt.Fail(e, _name + ".start"); }
        }
    }

    internal void Release()
    {
        if (_refs <= 0) return;
        // With two holders the first Release takes the count to one and returns; only the last one
        // runs stopped and Uninstall.
        if (--_refs > 0) return;

        if (_stopped != null)
        {
            try { _stopped(); }
            catch (Exception e) { Evt.Fail(e, _name + ".stop"); }
        }
        Uninstall();
    }

    /// <summary>Attach shared, restore-safe observation hooks to a native method.</summary>
    internal void Hook(Type type, string method, Action<HookArgs> before, Action<HookArgs> after,
        bool optional = false, params string[] withParams)
    {
        string name = (type != null ? type.Name : "?") + "." + method;
        var target = Sod.Reflect.Method(type, method, withParams);
        if (target == null) { Missing(name, "not found on this game build", optional); return; }

        // Add returns false only for an optional hook, since a required one throws from Missing;
        // in that case the after hook is skipped too.
        if (before != null && !Add(SharedHooks.Add(target, Kit.Self, "Events " + name, before, before: true), name, optional))
            return;
        if (after != null)
            Add(SharedHooks.Add(target, Kit.Self, "Events " + name, after, before: false), name, optional);
    }

    /// <summary>Install a patch class's Prefix and Postfix on a native method through the kit's patcher.</summary>
    internal void Patch(MethodBase target, string name, Type patchClass, bool optional = false)
    {
        if (target == null) { Missing(name, "not found on this game build", optional); return; }
        // DeclaredOnly keeps a base class's Prefix or Postfix from being picked up.
        var prefix = patchClass.GetMethod("Prefix", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly);
        var postfix = patchClass.GetMethod("Postfix", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly);
        var result = Kit.Self.Patch.Method(
            target,
            prefix != null ? new HarmonyMethod(prefix) : null,
            postfix != null ? new HarmonyMethod(postfix) : null,
            null,
            null,
            PatchOptions.None);
        if (!result.Ok)
        {
            Missing(name, result.Outcome.ToString() + " " + result.Detail, optional);
            return;
        }
        // Recorded only on success, so Uninstall never unpatches a target this feature did not
        // patch.
        _patches.Add((target, prefix, postfix));
    }

    private bool Add(HookHandle h, string name, bool optional)
    {
        if (h.IsInstalled) { _hooks.Add(h); return true; }
        Missing(name, h.Outcome.ToString() + " " + h.Detail, optional);
        return false;
    }

    private void Missing(string name, string why, bool optional)
    {
        string msg = _name + ": hook " + name + " unavailable (" + why + ")";
        // A required hook turns into an exception that Acquire catches to roll back; an optional
        // one just logs a warning keyed by feature and hook.
        if (!optional) throw new InvalidOperationException(msg);
        Kit.Self?.Log.Once("evt-hook:" + _name + name, "SOD API events: " + msg + "; continuing without it.",
            LogLevel.Warning);
    }

    private void Uninstall()
    {
        foreach (var h in _hooks) { try { h.Dispose(); } catch { } }
        _hooks.Clear();

        foreach (var p in _patches)
        {
            try
            {
                // Each patch method is unpatched by itself, leaving other patches on the same
                // target alone.
                if (p.Prefix != null) Kit.Self.Harmony.Unpatch(p.Target, p.Prefix);
                if (p.Postfix != null) Kit.Self.Harmony.Unpatch(p.Target, p.Postfix);
            }
            catch (Exception e) { Evt.Fail(e, _name + ".unpatch"); }
            NativeBodies.Release(p.Target);
        }
        _patches.Clear();
    }
}

/// <summary>One fact event's feature holdings, acquired on its first subscriber.</summary>
internal sealed class EventBinding
{
    private readonly Feature[] _required;
    private readonly Feature[] _optional;
    private readonly List<Feature> _held = new List<Feature>();

    internal EventBinding(Feature[] required, Feature[] optional = null)
    {
        _required = required ?? Array.Empty<Feature>();
        _optional = optional ?? Array.Empty<Feature>();
    }

    internal void Activate()
    {
        // Non-empty only while features are held, so a second Activate does nothing.
        if (_held.Count > 0) return;
        try
        {
            foreach (var f in _required) { f.Acquire(); _held.Add(f); }
        }
        catch
        {
            // Releases the required features acquired before the failure, then rethrows to the
            // caller.
            Deactivate();
            throw;
        }
        foreach (var f in _optional)
        {
            // Optional features are acquired only after all required ones succeed, and each
            // failure is logged and skipped.
            try { f.Acquire(); _held.Add(f); }
            catch (Exception e)
            {
                Kit.Self?.Log.Once("evt-opt:" + e.Message, "SOD API events: optional part unavailable: " + Guard.Unwrap(e).Message,
                    LogLevel.Warning);
            }
        }
    }

    internal void Deactivate()
    {
        // Released in reverse order of acquisition; a throwing Release does not stop the rest.
        for (int i = _held.Count - 1; i >= 0; i--)
            try { _held[i].Release(); } catch { }
        _held.Clear();
    }

    internal static SodEvent<T> Event<T>(string name, params Feature[] required)
    {
        var b = new EventBinding(required);
        return new SodEvent<T>(name, b.Activate, b.Deactivate);
    }

    internal static SodEvent<T> Event<T>(string name, Feature[] required, Feature[] optional)
    {
        var b = new EventBinding(required, optional);
        return new SodEvent<T>(name, b.Activate, b.Deactivate);
    }
}
