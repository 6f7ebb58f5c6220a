/*
 * Lets a mod declare its modes and look them up by id, with every id scoped under the mod's own
 * id.
 */
using System;

namespace SodApi {
    public sealed class ModModes {
        private readonly ModContext _mod;

        internal ModModes(ModContext mod) {
            _mod = mod;
        }

        public ModMode Mode(string id, LocalizedText name, Action<ModeBuilder> configure = null) {
            if (string.IsNullOrWhiteSpace(id))
                throw new ArgumentException("A mode id is required.", nameof(id));
            // The id is trimmed. A null name falls back to a LocalizedText built from the id with
            // no translations.
            return ModesEngine.Declare(_mod, id.Trim(), name ?? new LocalizedText(id, Array.Empty<(string, string)>()), configure);
        }

        public ModMode Get(string id) {
            if (string.IsNullOrWhiteSpace(id))
                return null;
            return ModesEngine.Find(_mod.Id + "/" + id.Trim());
        }
    }
}
