using System;
using UnityEngine;

namespace SodApi {
    /// <summary>Event args for <see cref="ModMap.Clicked"/>.</summary>
    public sealed class MapMarkerArgs : SodEventArgs {
        internal MapMarkerArgs() { }
        /// <summary>The clicked marker.</summary>
        public MapMarker Marker { get; internal set; }
    }

    /// <summary>Event args for a route change.</summary>
    public sealed class MapRouteArgs : SodEventArgs {
        internal MapRouteArgs() { }
        /// <summary>Whether a destination address is currently set.</summary>
        public bool HasRoute { get; internal set; }
        /// <summary>The current destination; default <see cref="AddressRef"/>
        /// when <see cref="HasRoute"/> is false.</summary>
        public AddressRef Destination { get; internal set; }
        /// <summary>The route text.</summary>
        public string Text { get; internal set; }
    }

    /// <summary>A map marker for one mod: built by <see cref="ModMap.Mark(string, AddressRef, LocalizedText, Action{MapMarkerBuilder})"/>,
    /// decorated through its <see cref="MapMarkerBuilder"/> configure callback.</summary>
    public sealed class MapMarker {
        internal readonly MapEngine.Entry E;
        /// <summary>
        /// Every property reads through the entry on each access. Address is built anew on each
        /// read. Position reads zero both for a marker at the world origin and for one that cannot
        /// be resolved.
        /// </summary>
        internal MapMarker(MapEngine.Entry e) { E = e; }

        /// <summary>The marker's mod-scoped id (the <c>id</c> argument of
        /// <c>ModMap.Mark</c>).</summary>
        public string Id { get { return E.D.I; } }
        /// <summary>The owning mod's id.</summary>
        public string ModId { get { return E.D.M; } }
        /// <summary>Whether this marker was placed via
        /// <c>ModMap.MarkForAll</c> and is shared between everyone's maps.</summary>
        public bool IsShared { get { return E.Shared; } }
        /// <summary>The address the marker is drawn at; default
        /// <see cref="AddressRef"/> for a <see cref="Vector3"/>-only marker.</summary>
        public AddressRef Address { get { return new AddressRef(E.D.A); } }
        /// <summary>The world position the marker is drawn at - <c>zero</c> when
        /// it cannot be resolved.</summary>
        public Vector3 Position { get { Vector3 v; return MapEngine.TryPosition(E.D, out v) ? v : Vector3.zero; } }
        /// <summary>The marker's label text.</summary>
        public string Label { get { return NewsEngine.Pick(E.D.L); } }
        /// <summary>Whether the marker is still present.</summary>
        public bool Exists { get { return E.Present; } }
        /// <summary>Remove the marker from the map.</summary>
        public bool Remove() { return MapEngine.Remove(E); }
        /// <summary>Focus the map on this marker.</summary>
        public bool Focus() { return MapEngine.FocusMarker(E); }
        /// <summary>Plot this marker as the current route - by its address when it
        /// has one, otherwise by its position.</summary>
        public bool PlotRoute() {
            // The address route is taken only when the stored value is above zero. Otherwise the
            // route goes to Position, which is zero if unresolved.
            return E.D.A > 0 ? MapEngine.PlotRoute(new AddressRef(E.D.A)) : MapEngine.PlotRoute(Position);
        }
        /// <summary>Diagnostic rendering of the marker (<c>MapMarker(mod/id)</c>).</summary>
        public override string ToString() { return $"MapMarker({E.D.M}/{Id})"; }
    }

    /// <summary>Decorates a <see cref="MapMarker"/> inside its
    /// <c>configure</c> callback - icon, tint, size, detail, label visibility -
    /// each clause returning the same builder for chaining.</summary>
    public sealed class MapMarkerBuilder {
        private readonly MapEngine.MarkerDto _d;
        /// <summary>
        /// Clauses write straight into the data passed in, with no copy, so a later clause
        /// overwrites an earlier one. Icon stores null as an empty string. Color copies only r, g
        /// and b, so the alpha is dropped. No clause turns LabelOnHover back off.
        /// </summary>
        internal MapMarkerBuilder(MapEngine.MarkerDto d) { _d = d; }
        /// <summary>The icon sprite name; <c>null</c> clears it.</summary>
        public MapMarkerBuilder Icon(string name) { _d.Ic = name ?? ""; return this; }
        /// <summary>The icon tint.</summary>
        public MapMarkerBuilder Color(Color color) { _d.R = color.r; _d.G = color.g; _d.B = color.b; return this; }
        /// <summary>The icon scale multiplier.</summary>
        public MapMarkerBuilder Size(float size) { _d.S = size; return this; }
        /// <summary>The marker's detail text.</summary>
        public MapMarkerBuilder Detail(LocalizedText text) { _d.D = NewsEngine.Pack(text); return this; }
        /// <summary>Hide the label until the pointer hovers the marker.</summary>
        public MapMarkerBuilder LabelOnHover() { _d.H = true; return this; }
    }
}
