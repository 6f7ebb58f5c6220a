using System;
using System.Collections.Generic;

namespace SodApi
{
    /// <summary>
    /// The readable panel draws its own text rather than using the generic caption, so
    /// a readable item gets a tiny hook on the game's per-frame reading text. It runs
    /// this item's function, keeping the result for a few frames, and writes the
    /// result into the reading text of the interface.
    /// </summary>
    internal static class ItemReading
    {
        static bool _hooked;
        static HookHandle _hook;
        /// <summary>
        /// Starting at -1000 makes the first lookup miss. At frame 0, 0 minus -1000 is 1000, well
        /// past 30.
        /// </summary>
        static int _cacheId, _cacheFrame = -1000;
        static string _cacheText;

        internal static string Failure { get; private set; }

        internal static void OnItemsAdded(List<ModItem> added)
        {
            // Installed only once, when the first readable item arrives. A failed install is not
            // retried.
            if (_hooked || !added.Exists(i => i.IsReadable)) return;
            _hooked = true;
            try
            {
                _hook = SharedHooks.Add(
                    Sod.Reflect.Method(typeof(InteractionController), nameof(InteractionController.UpdateReadingModeText)),
                    Kit.Self, "Items.Readable", Before);
                if (!_hook.IsInstalled)
                {
                    Failure = $"InteractionController.UpdateReadingModeText could not be hooked ({_hook.Outcome} {_hook.Detail})";
                    Kit.Log?.LogWarning(
                        $"Items: {Failure}; readable items show the game's clock instead of their text.");
                }
            }
            catch (Exception e)
            {
                Failure = Guard.Unwrap(e).Message;
                Kit.Log?.LogWarning($"Items: reading hook failed: {Failure}");
            }
        }

        static void Before(HookArgs a)
        {
            if (!a.IsMainThread) return;
            var ic = a.InstanceAs<InteractionController>();
            var look = ic != null ? ic.currentLookingAtInteractable : null;
            var it = look != null ? look.interactable : null;
            if (it == null) return;
            var item = ItemRegistry.Of(it);
            // Items without a readable function are left alone, so the game still runs its own
            // text.
            if (item == null || !item.IsReadable) return;           // ordinary books keep the game's caption
            var ui = InterfaceControls.Instance;
            var text = ui != null ? ui.readingText : null;
            if (text == null) return;

            // The game's own text is skipped only after every check has passed. Any earlier return
            // lets the game draw as usual.
            a.SkipOriginal();
            try
            {
                var g = Game.Instance;
                // If reading the setting throws, the size is left as is and the text is still
                // written.
                if (g != null && g.boostMinimumFontSize) text.fontSize = 31f;
            }
            catch { }
            text.text = TextOf(item, it);
        }

        static string TextOf(ModItem item, Interactable it)
        {
            // A plain string needs no provider and no catch.
            if (item.ReadText != null) return item.ReadText.Resolve() ?? "";

            int id = it.id;
            int frame = KitRunner.Frame;
            // The cache holds one item. Text computed at frame 100 is reused through frame 129 and
            // recomputed at 130, or sooner when another item is looked at.
            if (id == _cacheId && frame - _cacheFrame < 30 && _cacheText != null) return _cacheText;

            string t = "";
            item.Mod.Site("Item " + item.Id + " Readable").TryInvoke(() => item.ReadFunc(
                InteractableRef.From(it)) ?? "", out t);
            // An empty or failed result is cached too, so a failing function runs at most once per
            // 30 frames for the same item.
            _cacheId = id; _cacheFrame = frame; _cacheText = t ?? "";
            return _cacheText;
        }
    }
}
