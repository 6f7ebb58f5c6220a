/*
 * One team of a mode, holding its index in the mode's team list, its name and its color, all fixed
 * when created.
 */
using UnityEngine;

namespace SodApi {
    public sealed class ModeTeam {
        internal ModeTeam(int index, LocalizedText name, Color color) {
            Index = index;
            Name = name;
            Color = color;
        }

        public int Index { get; }

        public LocalizedText Name { get; }

        public Color Color { get; }

        public override string ToString() {
            // Falls back to a label such as "Team 2" when there is no name or it resolves to null.
            return Name?.Resolve() ?? "Team " + Index;
        }
    }
}
