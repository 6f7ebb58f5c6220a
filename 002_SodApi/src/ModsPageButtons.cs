using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace SodApi
{
    /// <summary>
    /// A "Settings" button on the Mods page for each SOD.Common-listed mod whose name
    /// matches a page source built with SodApi.
    /// </summary>
    internal static class ModsPageButtons
    {
        internal const string SodCommonGuid = "Venomaus.SOD.Common";
        // ModSettingsData.ModSource value of SOD.Common's entries.
        private const int SodCommonSource = 3;
        private static bool _tried;

        internal static void EnsureHook()
        {
            if (_tried)
            {
                return;
            }
            _tried = true;
            // Without SOD.Common loaded, no hook is installed and the Mods page gets no buttons.
            if (!Sod.Mods.IsLoaded(SodCommonGuid))
            {
                return;
            }
            var h = SharedHooks.Add(
                Sod.Reflect.Method(typeof(ModEntryController), "StateRefresh"),
                Kit.Self, "Settings: Mods page buttons", After, before: false);
            if (!h.IsInstalled)
            {
                Kit.Log?.LogWarning($"Mods page 'Settings' buttons unavailable ({h.Outcome} {h.Detail}).");
            }
        }

        /// <summary>
        /// Both caches are keyed by native pointers, which may belong to other objects after they
        /// are cleared.
        /// </summary>
        internal static void Reset()
        {
            _made.Clear();
            _madeFor.Clear();
            _skip.Clear();
        }

        /// <summary>
        /// Entry pointer to the button made for it.
        /// </summary>
        private static readonly Dictionary<IntPtr, GameObject> _made = new Dictionary<IntPtr, GameObject>();
        /// <summary>
        /// Entry pointer to the mod data pointer its button was made for.
        /// </summary>
        private static readonly Dictionary<IntPtr, IntPtr> _madeFor = new Dictionary<IntPtr, IntPtr>();
        /// <summary>
        /// Entry pointer to the mod data pointer it was rejected for. New mod data on the same
        /// entry is checked again.
        /// </summary>
        private static readonly Dictionary<IntPtr, IntPtr> _skip = new Dictionary<IntPtr, IntPtr>();

        /// <summary>
        /// Runs on every refresh of a mod entry; the button is added once per entry
        /// and re-added if it has been destroyed.
        /// </summary>
        private static void After(HookArgs a)
        {
            if (!SettingsHub.IsReady)
            {
                // Nothing is recorded here, so a later refresh tries again.
                return;
            }
            var mec = a.InstanceAs<ModEntryController>();
            if (mec == null)
            {
                return;
            }
            // Entries are keyed by their native pointer.
            var mk = mec.Pointer;
            var ms = mec.mod;
            var mp = ms != null ? ms.Pointer : IntPtr.Zero;
            // A destroyed button falls through and is made again; one made for other mod data is removed.
            if (_made.TryGetValue(mk, out var alive) && alive.IsAlive())
            {
                if (_madeFor.TryGetValue(mk, out var forMp) && forMp == mp)
                {
                    return;
                }
                UnityEngine.Object.Destroy(alive);
            }
            _made.Remove(mk);
            _madeFor.Remove(mk);
            // mp is zero when the entry has no mod data, so that case is cached too.
            if (_skip.TryGetValue(mk, out var seen) && seen == mp)
            {
                return; // already rejected for this exact mod data
            }
            if (ms == null || ms.modSource != (ModSettingsData.ModSource)SodCommonSource)
            {
                _skip[mk] = mp;
                return; // not SOD.Common's
            }
            var src = SettingsHub.SourceByPluginName(ms.name);
            if (src == null)
            {
                _skip[mk] = mp; // no page source for this mod
                return;
            }
            var model = mec.enableDisableButton ?? mec.uploadButton;
            if (model == null)
            {
                _skip[mk] = mp;
                return;
            }
            // Clone an existing button of the entry so the new one keeps the game's button setup.
            var go = UnityEngine.Object.Instantiate(model.gameObject, model.transform.parent, false);
            // Clicks are routed by this name, which is registered below.
            go.name = SettingsHub.NewName("ms");
            go.SetActive(true);
            var bc = go.GetComponent<ButtonController>();
            if (bc == null)
            {
                // A clone without a ButtonController is thrown away and the entry is skipped.
                UnityEngine.Object.Destroy(go);
                _skip[mk] = mp;
                return;
            }
            PageBuilder.Prepare(bc, KitText.Settings.Resolve());
            bc.menuMouseoverReference = SettingsHub.RegisterTip(() => KitText.OpenModSettings.Resolve());
            try
            {
                bc.SetInteractable(true);
            }
            catch
            {
                // Some row states forbid this; the click match does not depend on it.
            }
            SettingsHub.RegisterClick(go.name, _ => SettingsHub.OpenPage(src, 22 /* Mods */));
            _made[mk] = go;
            _madeFor[mk] = mp;
        }
    }
}
