/*
 * Keeps the agency's OfficeState either in this save's slot alone or, when sharing is on, in a
 * network variable. The host mirrors that variable into its save. Readers go through Value:
 * unshared reads come from the slot. Shared reads prefer a client's own unconfirmed write, then
 * the wire value, and finally an empty state. On the host, a missing wire value is first seeded
 * from the save. Writes go through Update, which stores a fresh shallow copy. Changed fires after
 * every network change.
 */
using System;
using UnityEngine;
using SodApi;

namespace NewLife
{
    internal sealed class OfficeStore
    {
        /// <summary>
        /// MemberwiseClone is a shallow copy, so lists or other reference members inside an
        /// OfficeState stay shared between copies.
        /// </summary>
        private static readonly System.Reflection.MethodInfo Clone =
            typeof(object).GetMethod("MemberwiseClone",
                System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
        /// <summary>
        /// Returned when no state exists yet. Update swaps it for a new instance so change never
        /// receives this shared object.
        /// </summary>
        private static readonly OfficeState Empty = new OfficeState();

        private readonly SaveSlot<OfficeState> _slot;
        private readonly NetVar<OfficeState> _net;
        private readonly Func<bool> _shared;

        // The host's own write, not yet visible on the wire.
        private OfficeState _pending;

        internal event Action Changed;

        public OfficeStore(SaveSlot<OfficeState> slot, NetVar<OfficeState> net, Func<bool> shared)
        {
            _slot = slot;
            _net = net;
            _shared = shared;
            _net.Changed += e =>
            {
                // Any value arriving from the wire, including the echo of a client's own write,
                // ends the pending period.
                _pending = null;
                try
                {
                    // Only the host copies the wire value into its save, and only when sharing is
                    // on and the slot is loaded. The reference check skips the echo of the host's
                    // own write, which Update already stored.
                    if (e.Value != null && Sod.Session.IsAuthority && _shared() && _slot.IsLoaded
                        && !ReferenceEquals(e.Value, _slot.Value))
                        _slot.Update(_ => e.Value);
                }
                catch { }
                // Raised even if mirroring into the save threw.
                Changed?.Invoke();
            };
        }

        public bool Shared => _shared();

        public OfficeState Value
        {
            get
            {
                if (!_shared()) return _slot.Value;
                if (_pending != null) return _pending;
                var v = _net.Value;
                if (v == null && Sod.Session.IsAuthority)
                {
                    Seed();
                    v = _net.Value;
                }
                return v ?? Empty;
            }
        }

        // The host seals the first record when neither this save nor the wire has one.
        private void Seed()
        {
            // Before the save loads nothing is seeded, and Value returns Empty until a later read
            // tries again.
            if (!_slot.IsLoaded) return;
            try { using (Sod.Session.WriteAnyway(Lang.T("the host seeds the shared agency"))) _net.Value = Copy(_slot.Value); }
            catch { }
        }

        public void Update(Func<OfficeState, OfficeState> change)
        {
            if (!_shared())
            {
                _slot.Update(change);
                // The switch can land after the store opened, leaving an unowned claim on the wire.
                if (Sod.Session.IsAuthority && _net.Value != null)
                    try
                    {
                        using (Sod.Session.WriteAnyway(Lang.T("the host owns the shared agency"))) _net.Value = Copy(_slot.Value);
                    }
                    catch { }
                return;
            }
            var basis = Value;
            if (ReferenceEquals(basis, Empty)) basis = new OfficeState();
            // A null result from change keeps the basis. Copying makes the stored value a separate
            // instance from the one change returned.
            var next = Copy(change(basis) ?? basis);
            if (Sod.Session.IsAuthority)
            {
                using (Sod.Session.WriteAnyway(Lang.T("the host owns the shared agency")))
                    _net.Value = next;
                // Both the wire and the save get the same instance, which is what lets the Changed
                // handler recognise its echo.
                _slot.Update(_ => next);
            }
            else { _pending = next; _net.Value = next; }
        }

        // Copy the members, not the type.
        private static OfficeState Copy(OfficeState o) => o == null ? new OfficeState() : (OfficeState)Clone.Invoke(o, null);
    }
}
