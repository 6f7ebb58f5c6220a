using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime.Injection;
using UnityEngine;

namespace SodApi {
    /// <summary>One mod's view of the map: icons, markers, reveals and the
    /// marker-clicked event.</summary>
    public sealed class ModMap {
        private readonly ModContext _mod;
        /// <summary>
        /// Each ModMap owns its own event instance.
        /// </summary>
        internal readonly SodEvent<MapMarkerArgs> ClickedEvent = new SodEvent<MapMarkerArgs>("Map.Clicked", null, null);

        internal ModMap(ModContext mod) { _mod = mod; }

        /// <summary>Declare an icon sprite for this mod's markers.</summary>
        public void Icon(string id, string file) { MapEngine.DeclareIcon(_mod, id, file); }

        /// <summary>Mark an address on this mod's map.</summary>
        public MapMarker Mark(string id, AddressRef address, LocalizedText label, Action<MapMarkerBuilder> configure = null) {
            // Address markers pass a zero position and position markers a default address. The
            // last argument marks the marker as shared.
            return MapEngine.Add(_mod, id, address, Vector3.zero, label, configure, false);
        }

        /// <summary>Mark a world position on this mod's map.</summary>
        public MapMarker Mark(string id, Vector3 position, LocalizedText label, Action<MapMarkerBuilder> configure = null) {
            return MapEngine.Add(_mod, id, default(AddressRef), position, label, configure, false);
        }

        /// <summary>Mark an address on everyone's map.</summary>
        public MapMarker MarkForAll(string id, AddressRef address, LocalizedText label, Action<MapMarkerBuilder> configure = null) {
            // Same as Mark except the last argument, which marks the marker as shared.
            return MapEngine.Add(_mod, id, address, Vector3.zero, label, configure, true);
        }

        /// <summary>Mark a world position on everyone's map.</summary>
        public MapMarker MarkForAll(string id, Vector3 position, LocalizedText label, Action<MapMarkerBuilder> configure = null) {
            return MapEngine.Add(_mod, id, default(AddressRef), position, label, configure, true);
        }

        /// <summary>This mod's marker with the given id.</summary>
        public MapMarker Get(string id) { return MapEngine.Get(_mod, id); }

        /// <summary>All of this mod's markers.</summary>
        public IReadOnlyList<MapMarker> Markers { get { return MapEngine.Markers(_mod.Id); } }

        /// <summary>Remove all of this mod's markers.</summary>
        public void ClearMarkers() { MapEngine.Clear(_mod); }

        /// <summary>Reveal an address on everyone's map to the given level.</summary>
        public bool RevealForAll(AddressRef address, MapKnowledge level = MapKnowledge.Layout) {
            return MapEngine.RevealForAll(_mod, address, level);
        }

        /// <summary>Raised when one of this mod's markers is clicked.</summary>
        public SodEvent<MapMarkerArgs> Clicked {
            get { return ClickedEvent; }
            set { }
        }
    }

    /// <summary>Forwards the engine's application-quit message to the lifecycle's
    /// quit edge.</summary>
    internal sealed class QuitProbe : MonoBehaviour {
        /// <summary>
        /// Il2CppInterop creates injected types through this pointer constructor.
        /// </summary>
        public QuitProbe(IntPtr ptr) : base(ptr) { }
        /// <summary>
        /// Can run alongside Application.quitting, and RaiseQuitting raises only once.
        /// </summary>
        private void OnApplicationQuit() => Lifecycle.RaiseQuitting();
    }
}
