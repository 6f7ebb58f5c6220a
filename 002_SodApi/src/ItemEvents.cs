/*
 * Turns the game's pickup, drop, use and consume actions into item events for mod subscribers, and
 * mirrors them to other players. Pickup and drop reuse existing player events. Use and consume
 * come from before/after hooks on FirstPersonItemController: the before hook stores the item and
 * details with Remember, and the after hook reads them back with Recall. Each Ensure method sets
 * up its source on its first call only. RaiseLocal dispatches to local listeners and, in
 * multiplayer, sends a compact Wire record, which OnReceive validates and dispatches as a remote
 * event.
 */
using System;
using System.Text.Json;
using UnityEngine;
using SodApi.Net.Abstractions;

namespace SodApi
{
    internal static class ItemEvents
    {
        internal const string Channel = "sodapi.items.events";
        /// <summary>
        /// These flags are set on the first Ensure call of each kind, even when the install then
        /// fails.
        /// </summary>
        private static bool _pickup, _drop, _use, _consume;
        /// <summary>
        /// Failure messages are kept so that later Ensure calls throw the same error instead of
        /// retrying.
        /// </summary>
        private static string? _useFail, _consumeFail;
        private static HookHandle _useBefore, _useAfter, _finishBefore, _finishAfter, _takeOne, _smoke;

        internal static void Init()
        {
            KitChannels.On(Channel, OnReceive, Kit.Self);
            NetService.AllowClientRelay(Channel);
        }

        // ---- pickup / drop: existing events, gated so they cost nothing
        internal static void EnsurePickup()
        {
            if (_pickup) return;
            _pickup = true;
            PlayerEvents.ItemPickedUp.Subscribe(Kit.Self, e => FromPlayerEvent(ItemEventKind.PickedUp, e));
        }

        internal static void EnsureDrop()
        {
            if (_drop) return;
            _drop = true;
            PlayerEvents.ItemDropped.Subscribe(Kit.Self, e => FromPlayerEvent(ItemEventKind.Dropped, e));
        }

        internal static void EnsureUse()
        {
            // A repeat call returns at once, or rethrows the stored failure if the first attempt
            // failed.
            if (_use) { if (_useFail != null) throw new InvalidOperationException(_useFail); return; }
            _use = true;
            try
            {
                // Both hooks target one method under one tag. If either one is not installed, the
                // whole attempt counts as failed.
                var m = Sod.Reflect.Method(typeof(FirstPersonItemController), "OnInteraction", "input");
                _useBefore = SharedHooks.Add(m, Kit.Self, "Items.Used", UseBefore);
                _useAfter = SharedHooks.Add(m, Kit.Self, "Items.Used", UseAfter, before: false);
                if (!_useBefore.IsInstalled || !_useAfter.IsInstalled)
                    throw new InvalidOperationException($"FirstPersonItemController.OnInteraction could not be hooked ({_useBefore.Outcome} {_useBefore.Detail})");
            }
            catch (Exception ex)
            {
                // The failure is logged, kept for later calls, and thrown to this caller.
                _useFail = "Item use events are not available: " + Guard.Unwrap(ex).Message;
                Kit.Log?.LogWarning("Items: " + _useFail);
                throw new InvalidOperationException(_useFail);
            }
        }

        internal static void EnsureConsume()
        {
            if (_consume) { if (_consumeFail != null) throw new InvalidOperationException(_consumeFail); return; }
            _consume = true;
            try
            {
                var fin = Sod.Reflect.Method(typeof(FirstPersonItemController), "OnConsumableFinished", "consumableFinished");
                _finishBefore = SharedHooks.Add(fin, Kit.Self, "Items.Consumed", FinishBefore);
                _finishAfter = SharedHooks.Add(fin, Kit.Self, "Items.Consumed", FinishAfter, before: false);
                // TakeOne and Smoke report single portions and are optional. If they are missing,
                // only a warning is logged, and finished items are still reported.
                _takeOne = SharedHooks.Add(Sod.Reflect.Method(typeof(FirstPersonItemController), "TakeOne"), Kit.Self, "Items.Consumed", a => PortionBefore(a, false));
                _smoke = SharedHooks.Add(Sod.Reflect.Method(typeof(FirstPersonItemController), "Smoke"), Kit.Self, "Items.Consumed", a => PortionBefore(a, true));
                if (!_finishBefore.IsInstalled || !_finishAfter.IsInstalled)
                    throw new InvalidOperationException($"FirstPersonItemController.OnConsumableFinished could not be hooked ({_finishBefore.Outcome} {_finishBefore.Detail})");
                if (!_takeOne.IsInstalled || !_smoke.IsInstalled)
                    Kit.Log?.LogWarning($"Items: single portions are not reported on this game build (TakeOne {_takeOne.Outcome}, Smoke {_smoke.Outcome}); finished items still are.");
            }
            catch (Exception ex)
            {
                _consumeFail = "Item consumption events are not available: " + Guard.Unwrap(ex).Message;
                Kit.Log?.LogWarning("Items: " + _consumeFail);
                throw new InvalidOperationException(_consumeFail);
            }
        }

        // ---- events --------------------------------------------------------

        private static void FromPlayerEvent(ItemEventKind kind, PlayerItemArgs e)
        {
            // Only the local player's pickups and drops are turned into item events here.
            if (e == null || !e.IsLocal) return;
            var native = e.ItemNative;
            var item = ItemRegistry.Of(native);
            // Only registered mod items count, and nothing is reported while ItemActions.Taking is
            // set.
            if (item == null || ItemActions.Taking) return;
            RaiseLocal(kind, item, item.PresetName, native, "", e.IsThrown, false, 0f);
        }

        private static void UseBefore(HookArgs a)
        {
            if (!GameState.WorldReady || !a.IsMainThread) return;
            var controller = a.InstanceAs<FirstPersonItemController>();
            // Nothing is recorded while the main attack delay is above zero, so such a press
            // raises no Used event.
            if (controller == null || controller.attackMainDelay > 0f) return;
            var native = Held();
            if (ItemRegistry.Of(native) == null) return;
            var actions = controller.currentActions;
            if (actions == null) return;
            // The input slot selects the current action, and its interaction name becomes the
            // event's Action.
            var slot = a.Get<InteractablePreset.InteractionKey>("input", default);
            if (!actions.TryGetValue(slot, out var cur) || cur == null) return;
            var action = cur.currentAction;
            if (action == null) return;
            // Stored for UseAfter, which raises Used only after the original method has run.
            a.Remember("it.i", native);
            a.Remember("it.a", action.interactionName ?? "");
        }

        private static void UseAfter(HookArgs a)
        {
            // When the before hook bailed out, nothing was remembered and this returns.
            var native = a.Recall<Interactable>("it.i");
            if (native == null) return;
            var item = ItemRegistry.Of(native);
            if (item == null) return;
            RaiseLocal(ItemEventKind.Used, item, item.PresetName, native, a.Recall<string>("it.a", ""), false, false, 0f);
        }

        private static void FinishBefore(HookArgs a)
        {
            if (!GameState.WorldReady || !a.IsMainThread) return;
            var native = a.Get<Interactable>("consumableFinished");
            if (native == null) return;
            a.Remember("it.i", native);
            // The preset name is read before the original runs and passed on, so FinishAfter does
            // not read it from the item.
            a.Remember("it.n", PresetOf(native));
        }

        private static void FinishAfter(HookArgs a)
        {
            var native = a.Recall<Interactable>("it.i");
            if (native == null) return;
            var item = ItemRegistry.Of(native);
            // The item may be null, because Wanted still passes when the global ConsumedEvent has
            // listeners. Such events are marked finished.
            RaiseLocal(ItemEventKind.Consumed, item, a.Recall<string>("it.n", ""), native, "", false, true, 0f);
        }

        /// One portion of a held stack eaten.
        private static void PortionBefore(HookArgs a, bool smoke)
        {
            if (!GameState.WorldReady || !a.IsMainThread) return;
            var controller = a.InstanceAs<FirstPersonItemController>();
            // Skipped while smokingActive is above zero on the smoke path, or while takeOneActive
            // is set on the take-one path.
            if (controller == null || (smoke ? controller.smokingActive > 0 : controller.takeOneActive)) return;
            var native = Held();
            if (native == null) return;
            var before = native.cs;
            if (before <= 0f) return;
            // Remaining is cs minus the portion being eaten, floored at zero: cs 3 gives 2, and cs
            // 0.5 gives 0.
            RaiseLocal(ItemEventKind.Consumed, ItemRegistry.Of(native), PresetOf(native), native, "", false, false, Math.Max(0f, before - 1f));
        }

        /// The item in the selected inventory slot, if any.
        private static Interactable? Held()
        {
            var bio = BioScreenController.Instance;
            var slot = bio != null ? bio.selectedSlot : null;
            // An interactableID of -1 or lower marks an empty slot.
            if (slot == null || slot.interactableID <= -1) return null;
            return Lookup.InteractableById(slot.interactableID);
        }

        private static string PresetOf(Interactable? it)
        {
            // Any failure reading the preset gives an empty string, which RaiseLocal treats as
            // nothing to report.
            try { return it!.preset?.name ?? ""; } catch { return ""; }
        }

        private static string NameOf(Interactable? it, string preset)
        {
            try
            {
                var read = Lookup.InteractableName(it);
                // Falls back to the evidence.names text entry for the preset, and then to the
                // preset itself. An exception also yields the preset.
                return string.IsNullOrEmpty(read) ? TextRegistry.Get("evidence.names", preset, preset) : read;
            }
            catch { return preset; }
        }

        /// <summary>
        /// Consumed passes on the global event alone, so it needs no mod item. Other kinds need a
        /// mod item with listeners, and Used, along with any kind not named, takes the last arm.
        /// </summary>
        private static bool Wanted(ItemEventKind kind, ModItem? item) => kind switch
        {
            ItemEventKind.Consumed => Sod.Content.Items.ConsumedEvent.HasSubscribers || (item != null && item.ConsumedEvent.HasSubscribers),
            ItemEventKind.PickedUp => item != null && item.PickedUpEvent.HasSubscribers,
            ItemEventKind.Dropped => item != null && item.DroppedEvent.HasSubscribers,
            _ => item != null && item.UsedEvent.HasSubscribers,
        };

        // ---- local raise (+ wire) -------------------------------------------

        private static void RaiseLocal(ItemEventKind kind, ModItem? item, string preset,
            Interactable? native, string action, bool thrown, bool finished, float remaining)
        {
            // An empty preset name is neither dispatched nor sent.
            if (string.IsNullOrEmpty(preset)) return;
            if (Wanted(kind, item))
            {
                Dispatch(new ItemEventArgs
                {
                    Kind = kind, Item = item, PresetName = preset,
                    DisplayName = NameOf(native, preset),
                    ItemRef = InteractableRef.From(native), ItemNative = native,
                    Action = action ?? "", IsThrown = thrown, IsFinished = finished,
                    Remaining = remaining, Player = PlayerRef.Local,
                }.Stamp(Origin.Local, PlayerRef.Local, Sod.Session.IsAuthority));
            }

            // In multiplayer the wire copy is sent even when nobody listens locally, and receivers
            // run their own Wanted check.
            if (!Sod.Session.IsMultiplayer) return;
            try
            {
                // Only the preset, action and flags travel. The native object stays local, so
                // remote events carry no ItemNative or ItemRef.
                var bytes = JsonSerializer.SerializeToUtf8Bytes(new Wire { K = (byte)kind, N = preset, A = action ?? "", T = thrown, F = finished, R = remaining });
                KitChannels.Send(Channel, bytes, Target.All, reliable: true);
            }
            catch (Exception ex) { Kit.Log?.LogWarning($"Items: event could not be sent: {Guard.Unwrap(ex).Message}"); }
        }

        // ---- receive ---------------------------------------------------------

        private static void Dispatch(ItemEventArgs e)
        {
            // Consumed events go to the global event first and then to the item's own event. Other
            // kinds go to the item only.
            switch (e.Kind)
            {
                case ItemEventKind.PickedUp: e.Item?.PickedUpEvent.Raise(e); break;
                case ItemEventKind.Dropped: e.Item?.DroppedEvent.Raise(e); break;
                case ItemEventKind.Used: e.Item?.UsedEvent.Raise(e); break;
                default: Sod.Content.Items.ConsumedEvent.Raise(e); e.Item?.ConsumedEvent.Raise(e); break;
            }
        }

        private static void OnReceive(PlayerRef from, byte[]? data)
        {
            // Own echoes and empty payloads are ignored. Unreadable JSON is logged and dropped.
            if (from.IsLocal || data == null || data.Length == 0) return;
            Wire w;
            try { w = JsonSerializer.Deserialize<Wire>(data)!; }
            catch (Exception ex) { Kit.Log?.LogWarning($"Items: unreadable item event from {from}: {Guard.Unwrap(ex).Message}"); return; }
            // Names or actions over 256 characters and kind codes above 3 are rejected.
            if (w == null || string.IsNullOrEmpty(w.N) || w.N.Length > 256
                || (w.A?.Length ?? 0) > 256 || w.K > 3) return;
            // Non-finite or negative remaining counts become 0, so NaN or -5 reach handlers as 0.
            if (!float.IsFinite(w.R) || w.R < 0f) w.R = 0f;

            var kind = (ItemEventKind)w.K;
            var item = ItemRegistry.Find(w.N);
            // A disposed item counts as none, which leaves only the global consumed event able to
            // fire.
            if (item != null && item.Disposed) item = null;
            if (!Wanted(kind, item)) return;

            // The display name comes from the text registry, since no item object exists on this
            // side.
            Dispatch(new ItemEventArgs
            {
                Kind = kind, Item = item, PresetName = w.N,
                DisplayName = TextRegistry.Get("evidence.names", w.N, w.N),
                Action = w.A ?? "", IsThrown = w.T, IsFinished = w.F,
                Remaining = w.R, Player = from,
            }.Stamp(Origin.Remote, from, Sod.Session.IsAuthority));
        }

        /// <summary>
        /// JSON payload with one-letter property names: kind code, preset name, action, thrown
        /// flag, finished flag and remaining portions.
        /// </summary>
        internal sealed class Wire
        {
            public byte K { get; set; }
            public string? N { get; set; }
            public string? A { get; set; }
            public bool T { get; set; }
            public bool F { get; set; }
            public float R { get; set; }
        }
    }
}
