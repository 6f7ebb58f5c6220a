/*
 * Routes clicks, value changes, tooltips and slider readouts of SodApi-built menu elements to
 * SettingsHub by hooking game methods, recognising those elements by the "SodApi_" or
 * "sodapi_tip_" prefix. Ensure has to run before anything works: it installs the click and value
 * hooks as required and the tooltip and readout hooks as optional, then caches the outcome. Each
 * handler returns early for anything without the prefix, so game elements keep their normal
 * behaviour. ClickSound is a separate helper that finds the audio player's Play2DSound method by
 * reflection once and reuses it.
 */
using System;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;

namespace SodApi
{
    /// <summary>
    /// One dispatch point for everything SodApi-built:
    ///  - ButtonController.OnPointerClick: skipped for our own buttons and handled here;
    ///  - PlayerPrefsController.OnToggleChanged: skipped for our own ids and handled here;
    ///  - MainMenuController.OnNewMouseOver / SliderController.UpdateDisplayValue: tooltips
    ///    and readouts, observe-only.
    /// </summary>
    internal static class MenuHooks
    {
        private static bool _tried;
        private static bool _ok;

        internal static bool Ensure()
        {
            // Only the first call installs anything; later calls return the cached result, so a
            // failed install is never retried.
            if (_tried)
            {
                return _ok;
            }
            _tried = true;
            var click = SharedHooks.Add(
                Sod.Reflect.Method(typeof(ButtonController), "OnPointerClick", "eventData"),
                Kit.Self, "Settings: menu clicks", OnClick, true);
            var values = SharedHooks.Add(
                Sod.Reflect.Method(typeof(PlayerPrefsController), "OnToggleChanged", "id"),
                Kit.Self, "Settings: row values", OnValue, true);
            // Clicks and values are both needed for a working menu, so if either one fails, both
            // are disposed and the menu stays off.
            _ok = click.IsInstalled && values.IsInstalled;
            if (!_ok)
            {
                Kit.Log?.LogError($"Mods menu disabled: menu hooks could not be installed (click: {click.Outcome} {click.Detail}; values: {values.Outcome} {values.Detail}).");
                click.Dispose();
                values.Dispose();
                return false;
            }
            // This hook is installed only after both required hooks succeed, and it runs after the
            // game's handler so our text replaces the game's.
            var hover = SharedHooks.Add(
                Sod.Reflect.Method(typeof(MainMenuController), "OnNewMouseOver"),
                Kit.Self, "Settings: tooltips", OnHover, before: false);
            if (!hover.IsInstalled)
            {
                Kit.Log?.LogWarning($"Mods menu: tooltips unavailable ({hover.Outcome} {hover.Detail}).");
            }
            // Value readouts are optional.
            var label = SharedHooks.Add(
                Sod.Reflect.Method(typeof(SliderController), "UpdateDisplayValue"),
                Kit.Self, "Settings: slider labels", OnSliderLabel, before: false);
            if (!label.IsInstalled)
            {
                Kit.Log?.LogWarning($"Mods menu: slider value labels unavailable ({label.Outcome} {label.Detail}).");
            }
            return true;
        }

        /// <summary>
        /// Reading the name can throw; that case, like a name without the prefix, returns without
        /// skipping, so the game's click runs as usual.
        /// </summary>
        private static void OnClick(HookArgs a)
        {
            var bc = a.InstanceAs<ButtonController>();
            if (bc == null)
            {
                return;
            }
            string n;
            try { n = bc.gameObject.name; }
            catch { return; }
            if (n == null || !n.StartsWith("SodApi_", StringComparison.Ordinal))
            {
                return;
            }
            a.SkipOriginal();
            SettingsHub.HandleClick(bc, n, a.Get<PointerEventData>("eventData", null));
        }

        // Our ids are handled here instead of by the game; all others pass through.
        private static void OnValue(HookArgs a)
        {
            var id = a.Get<string>("id");
            if (id == null || !id.StartsWith("SodApi_", StringComparison.Ordinal))
            {
                return;
            }
            a.SkipOriginal();
            SettingsHub.HandleValue(id);
        }

        // Overwrites the mouse-over text only for our own tips.
        private static void OnHover(HookArgs a)
        {
            var ic = InterfaceController.Instance;
            if (ic == null)
            {
                return;
            }
            var target = ic.selectedElement;
            if (target == null)
            {
                return;
            }
            var r = target.menuMouseoverReference;
            if (r == null || !r.StartsWith("sodapi_tip_", StringComparison.Ordinal))
            {
                return;
            }
            // When no tip is registered for the reference, the game's own mouse-over text is left
            // as it is.
            if (!SettingsHub.TryTip(r, out var text))
            {
                return;
            }
            var mm = a.InstanceAs<MainMenuController>();
            if (mm != null && mm.mouseOverText != null)
            {
                mm.mouseOverText.text = text;
            }
        }

        // Keyed on the slider's playerPrefsID.
        private static void OnSliderLabel(HookArgs a)
        {
            var sc = a.InstanceAs<SliderController>();
            if (sc == null)
            {
                return;
            }
            // This runs after the game's own display update, so SettingsHub gets the last word on
            // the readout.
            var id = sc.playerPrefsID;
            if (id == null || !id.StartsWith("SodApi_", StringComparison.Ordinal))
            {
                return;
            }
            SettingsHub.SliderLabel(id, sc);
        }

        /// <summary>Plays the button's generic click sound through the game's 2D sound player,
        /// picked by the button's audio type.</summary>
        internal static void ClickSound(ButtonController bc)
        {
            try
            {
                if (!bc.useGenericAudioSounds)
                {
                    return; // the game's opt-out
                }
                var ctl = AudioControls.Instance;
                var player = AudioController.Instance;
                if (ctl == null || player == null)
                {
                    return;
                }
                object src;
                switch (bc.buttonType)
                {
                    case ButtonController.ButtonAudioType.BackButton: src = ctl.mainButtonBack; break;
                    case ButtonController.ButtonAudioType.ForwardButton: src = ctl.mainButtonForward; break;
                    case ButtonController.ButtonAudioType.TickBox: src = ctl.tickbox; break;
                    default: src = ctl.mainButton; break;
                }
                if (src == null)
                {
                    return;
                }
                // The method is looked up once, with the flag set first, so a failed lookup is not
                // repeated. The match is checked against the sound source of that first call, and
                // among matches the overload with the fewest parameters wins.
                if (!_playResolved)
                {
                    _playResolved = true;
                    _play = typeof(AudioController).GetMethods(BindingFlags.Public | BindingFlags.Instance)
                        .Where(m => m.Name == "Play2DSound" && m.GetParameters().Length >= 1 && m.GetParameters()[0].ParameterType.IsInstanceOfType(src))
                        .OrderBy(m => m.GetParameters().Length)
                        .FirstOrDefault();
                }
                if (_play == null)
                {
                    return;
                }
                var ps = _play.GetParameters();
                var args = new object[ps.Length];
                args[0] = src;
                // Parameters after the source get their declared default, or else 1 for a float,
                // the type's zero value for other value types, and null for reference types. For
                // example, a float with no default gets 1 and a bool with no default gets false.
                for (int i = 1; i < ps.Length; i++)
                {
                    var p = ps[i];
                    if (p.HasDefaultValue)
                    {
                        args[i] = p.DefaultValue;
                    }
                    else if (p.ParameterType == typeof(float))
                    {
                        args[i] = 1f; // volume
                    }
                    else
                    {
                        args[i] = p.ParameterType.IsValueType ? Activator.CreateInstance(p.ParameterType) : null;
                    }
                }
                _play.Invoke(player, args);
            }
            catch
            {
                // Sound is best-effort.
            }
        }

        private static bool _playResolved;
        private static MethodInfo _play;
    }
}
