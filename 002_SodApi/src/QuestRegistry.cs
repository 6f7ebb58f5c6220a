/*
 * Keeps every declared quest under its global key "mod/id", in a dictionary for lookup and a list
 * for declaration order, both changed only under one lock. Declare builds the quest, runs the
 * mod's configure lambda on a fresh builder, seals it, validates, stores, then wires the quest and
 * notifies the engine; Remove, Find, Resolve and KeyOf work on the same keys. The declaration
 * classes below are the plain records that the builders fill in and the engine later reads.
 */
using System;
using System.Collections.Generic;

namespace SodApi
{
    /// <summary>Everything declared, by global key.</summary>
    internal static class QuestRegistry
    {
        /// <summary>
        /// Guards both collections; All and OfMod return copies made under it, so callers can
        /// iterate without holding the lock.
        /// </summary>
        private static readonly object _lock = new object();
        /// <summary>
        /// Ordinal comparison makes keys case-sensitive: "m/Parcel" and "m/parcel" are different
        /// quests.
        /// </summary>
        private static readonly Dictionary<string, ModQuest> _all = new(StringComparer.Ordinal);
        private static readonly List<ModQuest> _order = new List<ModQuest>();

        internal static ModQuest Declare(ModContext mod, string id, LocalizedText title, Action<QuestBuilder> configure)
        {
            // A null mod falls back to ModRegistry.Unknown, so the key still gets a mod prefix.
            if (mod == null) mod = ModRegistry.Unknown;
            if (configure == null) throw new ArgumentNullException(nameof(configure));
            id = QuestBuilder.Name(id, "id");

            lock (_lock)
            {
                // A removed quest with the same key does not block a new declaration; the indexer
                // assignment further down then replaces it.
                if (_all.TryGetValue(mod.Id + "/" + id, out var existing) && !existing.IsRemoved)
                {
                    mod.Log.Warning($"Quest '{id}' is declared twice; the first declaration is kept.");
                    return existing;
                }
            }

            var q = new ModQuest(mod, id, title);
            var builder = new QuestBuilder(q);
            configure(builder);
            // Sealing after configure makes any later call on a kept builder or sub-builder throw
            // through Check.
            builder.Sealed = true;

            // If validation throws, the quest never reaches the registry and is neither wired nor
            // announced to the engine.
            QuestSetup.Validate(q);

            lock (_lock) { _all[q.Key] = q; _order.Add(q); }

            QuestSetup.Wire(q);
            _ = mod.Quests;
            QuestEngine.OnQuestDeclared(q);
            return q;
        }

        internal static void Remove(ModQuest q)
        {
            // The identity check keeps a stale quest's Remove from deleting a newer quest declared
            // under the same key.
            lock (_lock) { if (_all.TryGetValue(q.Key, out var cur) && cur == q) _all.Remove(q.Key); _order.Remove(q); }
        }

        internal static ModQuest? Find(string key)
        {
            if (string.IsNullOrEmpty(key)) return null;
            lock (_lock) return _all.TryGetValue(key, out var q) ? q : null;
        }

        internal static ModQuest? Resolve(ModContext? mod, string idOrKey)
        {
            if (string.IsNullOrWhiteSpace(idOrKey)) return null;
            idOrKey = idOrKey.Trim();
            // The mod-local key is tried first: mod "a" resolving "b" looks up "a/b", then "b" as
            // a full key.
            return (mod != null ? Find(mod.Id + "/" + idOrKey) : null) ?? Find(idOrKey);
        }

        /// <summary>A local id ("mod/x" asked by mod "mod") or a full key, as a full key.</summary>
        internal static string KeyOf(ModContext mod, string idOrKey)
        {
            if (string.IsNullOrWhiteSpace(idOrKey)) return "";
            idOrKey = idOrKey.Trim();
            // Any slash means a full key: for mod "m", "x" becomes "m/x" while "other/x" stays as
            // given.
            return idOrKey.IndexOf('/') >= 0 ? idOrKey : mod.Id + "/" + idOrKey;
        }

        internal static IReadOnlyList<ModQuest> All { get { lock(_lock) return _order.ToArray(); } }

        internal static IReadOnlyList<ModQuest> OfMod(string modId)
        {
            var outList = new List<ModQuest>();
            lock (_lock) foreach (var q in _order) if (q.Mod.Id == modId) outList.Add(q);
            return outList;
        }
    }

    // ----- declarations -----

    /// <summary>How a quest is asked for.</summary>
    internal sealed class OfferDef
    {
        /// <summary>
        /// Left at zero until ByCitizen, ByMessage or AfterQuest sets it; QuestBuilder.Offer
        /// rejects an offer still at zero.
        /// </summary>
        public OfferKind Kind;
        public int Index;
        public Func<DialogTarget, bool>? Who;
        public LocalizedText? Option, Reply, Sender;
        public string[]? Jobs;
        public bool AtWork;
        public bool AtOnce;
        /// <summary>
        /// NaN until the offer builder's Hours sets a range.
        /// </summary>
        public float From = float.NaN, To = float.NaN;
        /// <summary>
        /// Same default as ByMessage, which clamps whatever it is given to 0..1.
        /// </summary>
        public float Chance = 0.10f;
        public string? AfterQuest;
        public ModDialog? Dialog;
    }

    internal sealed class RoleDef
    {
        public string Name;
        public RoleKind Kind;
        public bool Optional;
        public bool Nearest;
        public string? NearRole;
        /// <summary>
        /// Infinite until Near or NearPlayer sets a distance; both setters share this one field.
        /// </summary>
        public float NearMax = float.PositiveInfinity;
        public bool NearPlayer;
        public int FixedId;
        public bool Giver;
        public string[]? Jobs;
        public string? LivesAt, WorksAt, Knows;
        public readonly List<Func<QuestCitizenCandidate, bool>> CitizenFilters = new();
        public bool Business, Residence, AsBuilding;
        public string? HomeOf, WorkplaceOf;
        public readonly List<Func<QuestPlaceCandidate, bool>> PlaceFilters = new();
        public ModItem? Custom;
        public string? Preset;
        /// <summary>
        /// A custom item wins over a preset name, and a missing preset gives an empty string; the
        /// item builder's Custom and Preset each clear the other.
        /// </summary>
        public string PresetName => Custom != null ? Custom.PresetName : (Preset ?? "");
        public ItemDelivery Placement;
        public string? PlaceRole;
        public string? AtStage;
        public bool Keep;
    }

    internal sealed class ChoiceDef
    {
        public int Index;
        public string? Role;
        public string? Then;
        public LocalizedText? Option, Reply, FailReason;
        public bool Complete, Fail;
        public Action<QuestContext>? Do;
        public ModDialog? Dialog;
    }

    internal sealed class StageDef
    {
        public string Id;
        public int Index;
        public LocalizedText? Text;
        public bool Header = true;
        public bool Any;
        public readonly List<QuestGoal> Goals = new List<QuestGoal>();
        public readonly List<QuestFail> Fails = new List<QuestFail>();
        public readonly List<(string, Func<CitizenRef, QuestContext, CitizenOrder>)> Orders
            = new List<(string, Func<CitizenRef, QuestContext, CitizenOrder>)>();
        public GameSpan Deadline;
        public string? DeadlineThen;
        public readonly List<ChoiceDef> Choices = new List<ChoiceDef>();
        public string? Next;
        public Func<QuestContext, string?>? Branch;
        public bool Finish;
        public Action<QuestContext>? Enter, Exit;
        public bool Illegal;
        public LocalizedText? IllegalText;
    }

    internal sealed class RewardDef
    {
        public int Money;
        public int Lockpicks;
        public int Credit;
        public QuestSplit Split;
        public readonly List<(ModItem Item, string Role, int Quantity)> Items = new List<(ModItem, string, int)>();
        public readonly List<SyncDisk> Disks = new List<SyncDisk>();
        public readonly List<Action<QuestRun>> Custom = new List<Action<QuestRun>>();
        /// <summary>
        /// Counts only items, sync disks and custom actions; Money, Lockpicks and Credit do not
        /// affect it.
        /// </summary>
        public bool HasItems => Items.Count > 0 || Disks.Count > 0 || Custom.Count > 0;
    }
}
