using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Text.Json;
using HarmonyLib;
using UnityEngine;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Injection;
using SodApi;

namespace NewLife;

// Screen texts the game recites from its data – titles, app names, hub labels.

internal static class ScreenTitles
{
    internal static bool Enabled = true;

    // Exact titles to show instead. Replaced whole (volatile), so the Prefix
    // reading them needs no lock.
    private static volatile (string Name, string Old, string Now)[] _swaps = Array.Empty<(string, string, string)>();
    private static volatile (string Name, string Old, string Now)[] _office = Array.Empty<(string, string, string)>();
    /// <summary>
    /// Starting at -100 keeps the two-frame checks false until a name or a type has really been
    /// seen.
    /// </summary>
    private static int _nameFrame = -100, _typeFrame = -100;

    internal static void Set(List<(string Name, string Old, string Now)> swaps) => _swaps = swaps.ToArray();
    /// <summary>
    /// An empty name or kind, or an unchanged kind, clears the office swap, so the Prefix skips it.
    /// </summary>
    internal static void SetOffice(string name, string old, string now) =>
        _office = string.IsNullOrEmpty(name) || string.IsNullOrEmpty(old) || old == now
            ? Array.Empty<(string, string, string)>()
            : new[] { (name, old, now) };

    private static object _typeText;      // “Type: …” seen before its name
    private static string _typeValue;
    internal static string[] AppLabels;   // hub text naming the open app, translated
    private static object _appLabel;  // its TextMeshPro the game wrote this frame

    // Hooks the TextMeshPro text setter, so titles change on screen.
    internal static void Install(Action<string> info, Action<string> warn)
    {
        try
        {
            // TMP_Text is looked up by name across all loaded assemblies. An assembly that throws
            // on GetType is skipped rather than ending the search.
            var target = AppDomain.CurrentDomain.GetAssemblies()
                .Select(a => { try { return a.GetType("TMPro.TMP_Text"); } catch { return null; } })
                .FirstOrDefault(t => t != null);
            var setter = target?.GetProperty("text")?.GetSetMethod();
            if (setter == null)
            {
                warn(Lang.T("Titles: TextMeshPro text not found – titles only change in the game's data"));
                return;
            }
            new Harmony("com.alteno.newlife.titles").Patch(setter,
                prefix: new HarmonyMethod(typeof(ScreenTitles).GetMethod(nameof(Prefix),
                    System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic)));
            info(Lang.T("Titles: on-screen titles hooked (") + target.FullName + ".text)");
        }
        catch (Exception e) { warn(Lang.T("Titles: couldn't hook the on-screen text: ") + e.Message); }
    }

    /// <summary>
    /// Hands the captured label out once and clears the field, so the same object is never returned
    /// twice.
    /// </summary>
    internal static object TakeAppLabel() { var t = _appLabel; _appLabel = null; return t; }

    private static void Prefix(object __instance, ref string value)
    {
        try
        {
            var shown = value;            // what the game is writing
            // This runs before the Enabled and length gate, so app labels are noticed even when
            // swapping is off or the text is short.
            if (AppLabels != null && shown != null &&
                (Array.IndexOf(AppLabels, shown) >= 0 ||
                 Array.Exists(AppLabels, a => Lang.T(a) == shown)))
                _appLabel = __instance;   // only on screens that open a named app
            // From here on, value may be rewritten, and the game stores whatever it ends up
            // holding.
            if (!Enabled || value == null || value.Length < 4) return;

            foreach (var (offName, oldOff, nowOff) in _office)
            {
                var h = value.IndexOf(offName, StringComparison.Ordinal);
                if (h >= 0)
                {
                    _nameFrame = Time.frameCount;
                    // The shop line must read the new kind as well as the new name.
                    var kd = value.IndexOf(oldOff, h + offName.Length, StringComparison.Ordinal);
                    // The kind must begin within 400 characters of the name. A match farther away
                    // is left alone.
                    if (kd >= 0 && kd - h < 400)
                        value = value.Substring(0, kd) + nowOff + value.Substring(kd + oldOff.Length);
                    // The name and its "Type:" line can arrive in separate writes. A type seen at
                    // most two frames earlier is patched afterwards through reflection.
                    if (_typeText != null && Time.frameCount - _typeFrame <= 2)
                    {
                        // The name came after the type – patch that reading too.
                        var t = _typeText; _typeText = null;
                        try { t.GetType().GetProperty("text")?.SetValue(t, _typeValue!.Replace("Type: " + oldOff, "Type: " + nowOff)); }
                        catch { }
                    }
                }
                else
                {
                    var p = value.IndexOf("Type: " + oldOff, StringComparison.Ordinal);
                    if (p < 0) continue;
                    // If the name was seen within two frames, rewrite here (6 is the length of
                    // "Type: "). Otherwise keep this object so a name arriving soon after can
                    // patch it.
                    if (Time.frameCount - _nameFrame <= 2)
                        value = value.Substring(0, p) + Lang.T("Type: ") + nowOff + value.Substring(p + 6 + oldOff.Length);
                    else { _typeText = __instance; _typeValue = value; _typeFrame = Time.frameCount; }
                }
            }

            var swaps = _swaps;                    // snapshot – the game may be writing too
            if (swaps.Length == 0) return;
            foreach (var (offName, oldOff, nowOff) in swaps)
            for (var i = value.IndexOf(offName, StringComparison.Ordinal);
                 i >= 0; i = value.IndexOf(offName, i + offName.Length, StringComparison.Ordinal))
            {
                // The kind directly after the name only.
                var at = i + offName.Length;
                // Only an old kind starting within 40 characters after each name is replaced.
                // Later names are searched in the already rewritten text.
                var k = value.IndexOf(oldOff, at, StringComparison.Ordinal);
                if (k >= 0 && k - at <= 40)
                    value = value.Substring(0, k) + nowOff + value.Substring(k + oldOff.Length);
            }
        }
        catch { /* never fail the game's own title writer */ }
    }
}
