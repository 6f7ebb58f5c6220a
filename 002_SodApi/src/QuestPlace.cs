/*
 * A quest destination held as a place kind plus an id, with an optional position copied into three
 * floats. It maps itself to an address or building reference, a display name and an objective
 * goal. It checks who is there: the local player through the goal test in Goals.IsMet, and a
 * citizen by comparing the citizen's current address or building id with its own. Equality and
 * hashing use only the kind and the id.
 */
namespace SodApi
{
    /// <summary>
    /// A destination for a quest goal: an address or a building.
    /// </summary>
    public readonly struct QuestPlace : System.IEquatable<QuestPlace>
    {
        /// <summary>
        /// Position is kept as plain floats and rebuilt on read. It plays no part in equality.
        /// </summary>
        private readonly float _x, _y, _z;

        /// <summary>
        /// When no position is passed, the default vector is stored, so Position returns the zero
        /// vector.
        /// </summary>
        internal QuestPlace(QuestPlaceKind kind, int id, UnityEngine.Vector3 position = default)
        {
            Kind = kind;
            Id = id;
            _x = position.x;
            _y = position.y;
            _z = position.z;
        }

        public QuestPlaceKind Kind { get; }
        public int Id { get; }
        /// <summary>
        /// Both parts are needed. Kind None, or an id of 0, means "no place".
        /// </summary>
        public bool IsValid => Kind != QuestPlaceKind.None && Id != 0;
        public AddressRef Address => Kind == QuestPlaceKind.Address ? new AddressRef(Id) : default;
        /// <summary>
        /// An Address kind reaches its building through AddressRef.Building. Kind None yields a
        /// default reference.
        /// </summary>
        public BuildingRef Building => Kind switch
        {
            QuestPlaceKind.Building => new BuildingRef(Id),
            QuestPlaceKind.Address => new AddressRef(Id).Building,
            _ => default
        };
        public UnityEngine.Vector3 Position => new UnityEngine.Vector3(_x, _y, _z);

        public string Name => Kind switch
        {
            QuestPlaceKind.Address => new AddressRef(Id).Name,
            QuestPlaceKind.Building => new BuildingRef(Id).Name,
            _ => ""
        };

        /// <summary>
        /// A place that is neither an address nor a building gives a Manual goal, which no location
        /// check can satisfy.
        /// </summary>
        public ObjectiveGoal AsGoal => Kind switch
        {
            QuestPlaceKind.Address => ObjectiveGoal.ReachAddress(new AddressRef(Id)),
            QuestPlaceKind.Building => ObjectiveGoal.ReachBuilding(new BuildingRef(Id)),
            _ => ObjectiveGoal.Manual
        };

        /// <summary>The local player is currently there.</summary>
        public bool ContainsLocalPlayer => IsValid && Goals.IsMet(AsGoal);

        /// <summary>The citizen is currently there.</summary>
        public bool Contains(CitizenRef citizen)
        {
            // A citizen with no native object, or an invalid place, is never "there".
            var resident = citizen.Native;
            if (resident == null || !IsValid) return false;
            return Kind == QuestPlaceKind.Address
                ? resident.CurrentAddress().Id == Id
                : resident.CurrentBuilding().Id == Id;
        }

        /// <summary>
        /// Two places with the same kind and id but different stored positions compare equal and
        /// hash alike.
        /// </summary>
        public bool Equals(QuestPlace other) => Kind == other.Kind && Id == other.Id;
        public override bool Equals(object obj) => obj is QuestPlace other && Equals(other);
        public override int GetHashCode() => System.HashCode.Combine(Kind, Id);
        public static bool operator ==(QuestPlace a, QuestPlace b) => a.Equals(b);
        public static bool operator !=(QuestPlace a, QuestPlace b) => !a.Equals(b);
        public override string ToString() => IsValid ? RefText.Of(Kind.ToString(), Id, Name) : "no place";
    }
}
