/*
 * Defines the payload objects handed to player event handlers, with one sealed class per kind of
 * event, each deriving from PlayerEventArgs. Constructors and setters are internal, so only code
 * in this assembly can create and fill an instance, and handlers elsewhere can only read it.
 * Several classes carry both a wrapper reference and the underlying game object for the same
 * thing. A few derive values such as deltas or a knockout flag from the stored fields on each read
 * rather than storing them.
 */
using System;
using UnityEngine;

namespace SodApi
{
    public sealed class PlayerDamagedArgs : PlayerEventArgs
    {
        internal PlayerDamagedArgs() { }
        public float Amount { get; internal set; }
        public float RawAmount { get; internal set; }
        public CitizenRef Attacker { get; internal set; }
        public Actor AttackerNative { get; internal set; }
        public float HealthBefore { get; internal set; }
        public float Health { get; internal set; }
        /// <summary>
        /// Computed from Health on every read, so a final health of exactly zero counts as a
        /// knockout, as does any negative value.
        /// </summary>
        public bool IsKnockout => Health <= 0f;
    }

    public sealed class PlayerHealthChangedArgs : PlayerEventArgs
    {
        internal PlayerHealthChangedArgs() { }
        public float Previous { get; internal set; }
        public float Current { get; internal set; }
        public float Max { get; internal set; }
        /// <summary>
        /// Negative on a loss: Previous 80 and Current 65 give -15.
        /// </summary>
        public float Delta => Current - Previous;
        /// <summary>
        /// Returns 0 when Max is 0 or less, which avoids dividing by zero. Otherwise the ratio is
        /// clamped to 0..1, so Current 150 with Max 100 reports 1, and a negative Current reports
        /// 0.
        /// </summary>
        public float Normalized => Max > 0 ? Mathf.Clamp01(Current / Max) : 0f;
    }

    public sealed class PlayerMoneyChangedArgs : PlayerEventArgs
    {
        internal PlayerMoneyChangedArgs() { }
        public int Previous { get; internal set; }
        public int Current { get; internal set; }
        /// <summary>
        /// Integer difference that is not stored, so it always matches the two fields: Previous 500
        /// and Current 420 give -80.
        /// </summary>
        public int Delta => Current - Previous;
        /// <summary>
        /// Defaults to an empty string rather than null, as do the other string properties in these
        /// classes.
        /// </summary>
        public string Reason { get; internal set; } = "";
    }

    public sealed class PlayerItemArgs : PlayerEventArgs
    {
        internal PlayerItemArgs() { }
        public InteractableRef Item { get; internal set; }
        public Interactable ItemNative { get; internal set; }
        public string PresetName { get; internal set; } = "";
        public string Name { get; internal set; } = "";
        public bool IsThrown { get; internal set; }
    }

    public sealed class PlayerActionArgs : PlayerEventArgs
    {
        internal PlayerActionArgs() { }
        public InteractableRef Target { get; internal set; }
        public Interactable TargetNative { get; internal set; }
        public string Action { get; internal set; } = "";
        public string ActionPreset { get; internal set; } = "";
        public bool IsHeldItemAction { get; internal set; }
        public bool IsIllegal { get; internal set; }
    }

    public sealed class PlayerInteractionArgs : PlayerEventArgs
    {
        internal PlayerInteractionArgs() { }
        public InteractableRef Item { get; internal set; }
        public Interactable ItemNative { get; internal set; }
        public string PresetName { get; internal set; } = "";
        public string Action { get; internal set; } = "";
        public string ActionPreset { get; internal set; } = "";
        public bool IsIllegal { get; internal set; }
        public int Cost { get; internal set; }
        public InteractablePreset.InteractionAction ActionNative { get; internal set; }
        public DoorRef Door { get; internal set; }
        public CitizenRef Person { get; internal set; }
    }

    public sealed class PlayerDialogArgs : PlayerEventArgs
    {
        internal PlayerDialogArgs() { }
        public CitizenRef With { get; internal set; }
        public Human WithNative { get; internal set; }
        public Interactable Interactable { get; internal set; }
        public bool IsRemoteTalk { get; internal set; }
        public InteractionController.ConversationType Kind { get; internal set; }
    }

    public sealed class PlayerIllegalArgs : PlayerEventArgs
    {
        internal PlayerIllegalArgs() { }
        public bool IsIllegal { get; internal set; }
        /// <summary>
        /// Each Is/Was pair holds two separate values of one flag, so a handler can tell which flag
        /// changed by comparing within a pair.
        /// </summary>
        public bool WasIllegal { get; internal set; }
        public bool IsTrespassing { get; internal set; }
        public bool WasTrespassing { get; internal set; }
        public bool IsIllegalAction { get; internal set; }
        public bool WasIllegalAction { get; internal set; }
    }

    public sealed class PlayerCaseBoardArgs : PlayerEventArgs
    {
        internal PlayerCaseBoardArgs() { }
        public bool IsOpen { get; internal set; }
        public Case ActiveCase { get; internal set; }
    }

    public sealed class PlayerTeleportedArgs : PlayerEventArgs
    {
        internal PlayerTeleportedArgs() { }
        public Vector3 From { get; internal set; }
        public Vector3 To { get; internal set; }
        /// <summary>
        /// Set on its own rather than computed from From and To.
        /// </summary>
        public float Distance { get; internal set; }
        public NewNode Node { get; internal set; }
        public bool IsCorrection { get; internal set; }
    }
}
