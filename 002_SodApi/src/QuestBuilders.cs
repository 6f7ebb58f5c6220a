using System;

namespace SodApi
{
    /// <summary>Builds a <see cref="ModQuest"/>. The builder seals once the quest is declared.</summary>
    public sealed class QuestBuilder
    {
        internal readonly ModQuest Q;
        internal bool Sealed;
        internal QuestBuilder(ModQuest q) { Q = q; }

        /// <summary>
        /// Every mutator, including those on sub-builders, calls this first.
        /// </summary>
        internal void Check() { if (Sealed) throw new InvalidOperationException("Quest '" + Q.Id + "': the builder cannot be changed after Sod.Content.Quest returned."); }

        /// <summary>
        /// Trims the ends, then rejects any character outside letters, digits, '_', '-' and '.'. "
        /// lost_parcel " becomes "lost_parcel"; "lost parcel" throws. '/' is never allowed, so a
        /// local id cannot look like a key to KeyOf. char.IsLetterOrDigit also accepts non-ASCII
        /// letters.
        /// </summary>
        internal static string Name(string s, string what)
        {
            if (string.IsNullOrWhiteSpace(s)) throw new ArgumentException("A quest " + what + " must not be empty.");
            s = s.Trim();
            foreach (var c in s)
                if (!char.IsLetterOrDigit(c) && c != '_' && c != '-' && c != '.')
                    throw new ArgumentException($"Quest {what} '{s}': only letters, digits, '_', '-' and '.' are allowed.");
            return s;
        }

        /// <summary>Line in the Tasks panel.</summary>
        public QuestBuilder Summary(LocalizedText text) { Check(); Q.SummaryValue = text; return this; }

        /// <summary>A way of being asked about this quest. You can declare several.</summary>
        public QuestBuilder Offer(Action<QuestOfferBuilder> configure)
        {
            Check(); if (configure == null) throw new ArgumentNullException(nameof(configure));
            // Index is the slot this offer will take. If configure throws, the offer is not added.
            var d = new OfferDef { Index = Q.OfferList.Count };
            configure(new QuestOfferBuilder(this, d));
            // Each of ByCitizen, ByMessage and AfterQuest overwrites Kind, so the last one called
            // decides the offer type.
            if (d.Kind == 0) throw new ArgumentException("Quest '" + Q.Id + "': an offer needs ByCitizen, ByMessage or AfterQuest.");
            Q.OfferList.Add(d);
            return this;
        }

        public QuestBuilder Repeatable(QuestRepeat repeat) { Check(); Q.RepeatValue = repeat; return this; }
        public QuestBuilder Level(QuestLevel level) { Check(); Q.LevelValue = level; return this; }
        public QuestBuilder Cooldown(GameSpan span) { Check(); Q.CooldownValue = span; return this; }
        /// <summary>
        /// MaxActive(0) or a negative count becomes 1.
        /// </summary>
        public QuestBuilder MaxActive(int count) { Check(); Q.MaxActiveValue = Math.Max(1, count); return this; }

        /// <summary>These quests must be completed first.</summary>
        public QuestBuilder Requires(params string[] quests) { Check(); if (quests != null) foreach (var s in quests) if (!string.IsNullOrWhiteSpace(s)) Q.RequiresList.Add(s.Trim()); return this; }

        /// <summary>Only given between these hours (game time).</summary>
        public QuestBuilder Hours(float from, float to) { Check(); Q.HourFrom = from; Q.HourTo = to; return this; }

        /// <summary>Extra yes/no checks.</summary>
        public QuestBuilder When(Func<QuestOfferInfo, bool> condition) { Check(); if (condition != null) Q.WhenList.Add(condition); return this; }

        /// <summary>A person the quest is about.</summary>
        public QuestBuilder Citizen(string name, Action<QuestCitizenBuilder>? configure = null)
        {
            // The role is added before configure runs, so it stays declared even if configure
            // throws.
            var r = AddRole(name, RoleKind.Citizen);
            configure?.Invoke(new QuestCitizenBuilder(this, r));
            return this;
        }

        /// <summary>An apartment or a business the quest is about.</summary>
        public QuestBuilder Place(string name, Action<QuestPlaceBuilder>? configure = null)
        {
            var r = AddRole(name, RoleKind.Place);
            configure?.Invoke(new QuestPlaceBuilder(this, r));
            return this;
        }

        /// <summary>An item the quest uses. Built on <see cref="ModItem"/> or a preset.</summary>
        public QuestBuilder Item(string name, Action<QuestItemBuilder> configure)
        {
            // Unlike Citizen and Place, an item needs configure, because it must name Custom or
            // Preset.
            if (configure == null) throw new ArgumentNullException(nameof(configure));
            var r = AddRole(name, RoleKind.Item);
            configure(new QuestItemBuilder(this, r));
            if (r.Custom == null && string.IsNullOrEmpty(r.Preset))
                throw new ArgumentException($"Quest '{Q.Id}': item role '{r.Name}' needs Custom(...) or Preset(...).");
            return this;
        }

        private RoleDef AddRole(string name, RoleKind kind)
        {
            Check(); name = Name(name, "role name");
            // Names are unique ignoring case across all role kinds: a place "Victim" and a citizen
            // "victim" clash.
            if (Q.RoleList.Exists(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase)))
                throw new ArgumentException($"Quest '{Q.Id}': role '{name}' is declared twice.");
            var r = new RoleDef { Name = name, Kind = kind };
            Q.RoleList.Add(r);
            return r;
        }

        // ---- stages ----

        /// <summary>A step of the quest. Stages are kept in declaration order.</summary>
        public QuestBuilder Stage(string id, Action<QuestStageBuilder> configure)
        {
            Check(); if (configure == null) throw new ArgumentNullException(nameof(configure));
            id = Name(id, "stage id");
            // Stage ids are compared case-sensitively, so "Search" and "search" are two stages.
            if (Q.StageList.Exists(x => x.Id == id)) throw new ArgumentException($"Quest '{Q.Id}': stage '{id}' is declared twice.");
            var s = new StageDef { Id = id, Index = Q.StageList.Count };
            configure(new QuestStageBuilder(this, s));
            // The stage is added only after configure returns. A throwing configure leaves no
            // stage behind, and Index still matches the list position.
            Q.StageList.Add(s);
            return this;
        }

        // ---- fail, reward ----
        public QuestBuilder FailIf(params QuestFail[] failures) { Check(); if (failures != null) foreach (var f in failures) if (f != null) Q.FailList.Add(f); return this; }
        /// <summary>
        /// A null configure does nothing. Repeated calls add to the same RewardDef rather than
        /// replacing it.
        /// </summary>
        public QuestBuilder Reward(Action<QuestRewardBuilder> configure) { Check(); configure?.Invoke(new QuestRewardBuilder(this, Q.RewardValue)); return this; }
        public QuestBuilder Tracker(bool show = true) { Check(); Q.TrackerOn = show; return this; }

        /// <summary>
        /// Applies a reusable chunk of this recipe, or any lambda, to this builder.
        /// </summary>
        public QuestBuilder Apply(Action<QuestBuilder>? piece)
        {
            // The builder is checked once before the piece runs; each call inside the piece checks
            // again.
            Check();
            piece?.Invoke(this);
            return this;
        }

        // ---- raw hooks, for what stages and goals do not cover ----
        public QuestBuilder OnAccepted(Action<QuestContext> handler) { Check(); Q.AcceptedHook += handler; return this; }
        /// <summary>
        /// Handlers here and in OnAccepted are combined with +=, so repeated calls all run, in the
        /// order added.
        /// </summary>
        public QuestBuilder OnCompleted(Action<QuestContext> handler) { Check(); Q.CompletedHook += handler; return this; }
        public QuestBuilder OnFailed(Action<QuestContext> handler) { Check(); Q.FailedHook += handler; return this; }
        public QuestBuilder OnAbandoned(Action<QuestContext> handler) { Check(); Q.AbandonedHook += handler; return this; }
    }

    /// <summary>How a quest is asked for.</summary>
    public sealed class QuestOfferBuilder
    {
        private readonly QuestBuilder _b;
        internal readonly OfferDef D;
        internal QuestOfferBuilder(QuestBuilder b, OfferDef d) { _b = b; D = d; }

        /// <summary>Offered by a citizen in conversation.</summary>
        public QuestOfferBuilder ByCitizen(Func<DialogTarget, bool>? who = null) { _b.Check(); D.Kind = OfferKind.Citizen; D.Who = who; return this; }
        /// <summary>Choice text.</summary>
        public QuestOfferBuilder Dialog(LocalizedText option) { _b.Check(); D.Option = option; return this; }
        public QuestOfferBuilder Reply(LocalizedText line) { _b.Check(); D.Reply = line; return this; }
        /// <summary>Occupations the asker must hold.</summary>
        public QuestOfferBuilder Jobs(params string[] occupations) { _b.Check(); D.Jobs = occupations; return this; }
        public QuestOfferBuilder AtWork() { _b.Check(); D.AtWork = true; return this; }

        /// <summary>Offered by a message, with this chance per hour.</summary>
        public QuestOfferBuilder ByMessage(float chancePerHour = 0.10f) { _b.Check(); D.Kind = OfferKind.Message; D.Chance = Math.Clamp(chancePerHour, 0f, 1f); return this; }
        public QuestOfferBuilder From(LocalizedText sender) { _b.Check(); D.Sender = sender; return this; }
        /// <summary>
        /// No range or order check is made on the hours; they are stored as given.
        /// </summary>
        public QuestOfferBuilder Hours(float from, float to) { _b.Check(); D.From = from; D.To = to; return this; }

        /// <summary>Offered after another quest.</summary>
        public QuestOfferBuilder AfterQuest(string quest) { _b.Check(); D.Kind = OfferKind.AfterQuest; D.AfterQuest = string.IsNullOrWhiteSpace(quest) ? null : quest.Trim(); return this; }
        /// <summary>Skips the call: the quest starts as soon as it is available.</summary>
        public QuestOfferBuilder StartAtOnce() { _b.Check(); D.AtOnce = true; return this; }
    }

    /// <summary>Builds a citizen role.</summary>
    public sealed class QuestCitizenBuilder
    {
        private readonly QuestBuilder _b;
        private readonly RoleDef _r;
        internal QuestCitizenBuilder(QuestBuilder b, RoleDef r) { _b = b; _r = r; }

        public QuestCitizenBuilder Giver() { _b.Check(); _r.Giver = true; return this; }
        /// <summary>
        /// Replaces any earlier occupation list, while Where adds to its filters.
        /// </summary>
        public QuestCitizenBuilder Job(params string[] occupations) { _b.Check(); _r.Jobs = occupations; return this; }
        public QuestCitizenBuilder Where(Func<QuestCitizenCandidate, bool> condition) { _b.Check(); if (condition != null) _r.CitizenFilters.Add(condition); return this; }

        /// <summary>Only people within this distance of another role.</summary>
        public QuestCitizenBuilder Near(string role, float maxDistance) { _b.Check(); _r.NearRole = role?.Trim(); _r.NearMax = maxDistance; return this; }
        /// <summary>Only people within this range of the player now.</summary>
        public QuestCitizenBuilder NearPlayer(float maxDistance) { _b.Check(); _r.NearPlayer = true; _r.NearMax = maxDistance; return this; }

        /// <summary>Someone who lives at the place held by this role.</summary>
        public QuestCitizenBuilder LivesAt(string place) { _b.Check(); _r.LivesAt = place?.Trim(); return this; }
        /// <summary>Someone who works at the place held by this role.</summary>
        public QuestCitizenBuilder WorksAt(string place) { _b.Check(); _r.WorksAt = place?.Trim(); return this; }
        /// <summary>Someone who knows the citizen held by this role.</summary>
        public QuestCitizenBuilder Knows(string citizen) { _b.Check(); _r.Knows = citizen?.Trim(); return this; }
        /// <summary>
        /// Only the citizen's id is kept.
        /// </summary>
        public QuestCitizenBuilder Is(CitizenRef citizen) { _b.Check(); _r.FixedId = citizen.Id; return this; }

        /// <summary>Closest to another listed role rather than the first that turns up.</summary>
        public QuestCitizenBuilder Nearest() { _b.Check(); _r.Nearest = true; return this; }
        /// <summary>The quest starts anyway if nobody fits this role.</summary>
        public QuestCitizenBuilder Optional() { _b.Check(); _r.Optional = true; return this; }
    }

    /// <summary>Builds a place role.</summary>
    public sealed class QuestPlaceBuilder
    {
        private readonly QuestBuilder _b;
        private readonly RoleDef _r;
        internal QuestPlaceBuilder(QuestBuilder b, RoleDef r) { _b = b; _r = r; }

        public QuestPlaceBuilder Where(Func<QuestPlaceCandidate, bool> condition) { _b.Check(); if (condition != null) _r.PlaceFilters.Add(condition); return this; }
        public QuestPlaceBuilder Business() { _b.Check(); _r.Business = true; return this; }
        public QuestPlaceBuilder Residence() { _b.Check(); _r.Residence = true; return this; }
        /// <summary>The home of the citizen held by this role.</summary>
        public QuestPlaceBuilder HomeOf(string citizen) { _b.Check(); _r.HomeOf = citizen?.Trim(); return this; }
        /// <summary>A business the citizen works at.</summary>
        public QuestPlaceBuilder WorkplaceOf(string citizen) { _b.Check(); _r.WorkplaceOf = citizen?.Trim(); return this; }
        /// <summary>
        /// Near and NearPlayer share NearMax, so the distance from whichever is called last applies
        /// to both.
        /// </summary>
        public QuestPlaceBuilder Near(string role, float maxDistance) { _b.Check(); _r.NearRole = role?.Trim(); _r.NearMax = maxDistance; return this; }
        /// <summary>Only places within this range of the player now.</summary>
        public QuestPlaceBuilder NearPlayer(float maxDistance) { _b.Check(); _r.NearPlayer = true; _r.NearMax = maxDistance; return this; }
        public QuestPlaceBuilder Is(AddressRef address) { _b.Check(); _r.FixedId = address.Id; return this; }
        /// <summary>Standalone building rather than a room in one.</summary>
        public QuestPlaceBuilder Building() { _b.Check(); _r.AsBuilding = true; return this; }
        public QuestPlaceBuilder Nearest() { _b.Check(); _r.Nearest = true; return this; }
        public QuestPlaceBuilder Optional() { _b.Check(); _r.Optional = true; return this; }
    }

    /// <summary>Builds an item role (normally a Custom <see cref="ModItem"/>).</summary>
    public sealed class QuestItemBuilder
    {
        private readonly QuestBuilder _b;
        private readonly RoleDef _r;
        internal QuestItemBuilder(QuestBuilder b, RoleDef r) { _b = b; _r = r; }

        /// <summary>
        /// Custom and Preset clear each other, so the last call wins. Preset(null) leaves neither
        /// set, and QuestBuilder.Item then throws.
        /// </summary>
        public QuestItemBuilder Custom(ModItem item) { _b.Check(); _r.Custom = item ?? throw new ArgumentNullException(nameof(item)); _r.Preset = null; return this; }
        /// <summary>A vanilla preset instead of a Custom item.</summary>
        public QuestItemBuilder Preset(string presetName) { _b.Check(); _r.Preset = presetName?.Trim(); _r.Custom = null; return this; }

        /// <summary>Placed in the inventory of whoever takes the quest; with everyone, every player.</summary>
        public QuestItemBuilder GiveOnStart(bool everyone = false) { _b.Check(); _r.Placement = everyone ? ItemDelivery.GiveAll : ItemDelivery.GiveAcceptor; return this; }
        /// <summary>Placed in a named place role.</summary>
        public QuestItemBuilder SpawnAt(string place) { _b.Check(); _r.Placement = ItemDelivery.SpawnAt; _r.PlaceRole = place?.Trim(); return this; }
        /// <summary>Placed in a named citizen role's home.</summary>
        public QuestItemBuilder SpawnInHomeOf(string citizen) { _b.Check(); _r.Placement = ItemDelivery.SpawnInHome; _r.PlaceRole = citizen?.Trim(); return this; }
        /// <summary>Only placed when this stage begins.</summary>
        public QuestItemBuilder AtStage(string stage) { _b.Check(); _r.AtStage = stage?.Trim(); return this; }
        /// <summary>Left in the world when the quest ends.</summary>
        public QuestItemBuilder Keep() { _b.Check(); _r.Keep = true; return this; }
    }
}
