namespace SodApi
{
    /// <summary>
    /// One citizen a quest can pick for a role, with where they are.
    /// </summary>
    public sealed class QuestCitizenCandidate
    {
        /// <summary>
        /// Maps a role name to that role's position, or null when it has none.
        /// </summary>
        internal System.Func<string, System.Nullable<UnityEngine.Vector3>> RolePos;
        internal UnityEngine.Vector3 PlayerPos;

        internal QuestCitizenCandidate() { }

        public CitizenRef Citizen { get; internal set; }
        public Citizen Native { get; internal set; }
        public string Name => Citizen.Name;

        /// <summary>The citizen's job; empty when none.</summary>
        public string Job { get; internal set; } = "";
        public AddressRef Home { get; internal set; }
        public AddressRef Workplace { get; internal set; }
        public CompanyRef Employer { get; internal set; }
        public UnityEngine.Vector3 Position { get; internal set; }
        public bool IsAtWork { get; internal set; }
        public bool IsAtHome { get; internal set; }
        public bool IsEnforcer { get; internal set; }
        public bool IsHomeless { get; internal set; }

        /// <summary>To the local player.</summary>
        public float DistanceToPlayer => Dist(Position, PlayerPos);

        /// <summary>To another role's position; infinity when that role has none.</summary>
        public float DistanceTo(string role)
        {
            // With no lookup set, or no position for the role, the distance is infinity, so such
            // candidates compare as farthest.
            var p = RolePos?.Invoke(role);
            return p == null ? float.PositiveInfinity : Dist(Position, p.Value);
        }

        internal static float Dist(UnityEngine.Vector3 a, UnityEngine.Vector3 b)
        {
            float dx = a.x - b.x, dy = a.y - b.y, dz = a.z - b.z;
            // Straight-line distance, height included.
            return UnityEngine.Mathf.Sqrt(dx * dx + dy * dy + dz * dz);
        }
    }

    /// <summary>A place a quest can pick for a role.</summary>
    public sealed class QuestPlaceCandidate
    {
        /// <summary>
        /// Same lookup as on the citizen candidate: role name to position, or null.
        /// </summary>
        internal System.Func<string, System.Nullable<UnityEngine.Vector3>> RolePos;
        internal UnityEngine.Vector3 PlayerPos;

        internal QuestPlaceCandidate() { }

        public string Name { get; internal set; } = "";
        public AddressRef Address { get; internal set; }
        public NewAddress Native { get; internal set; }
        public bool IsBusiness { get; internal set; }
        public bool IsResidence { get; internal set; }
        public CompanyRef Company { get; internal set; }

        /// <summary>The building itself and its floor.</summary>
        public BuildingRef Building { get; internal set; }
        public int Floor { get; internal set; }
        public int Residents { get; internal set; }
        public UnityEngine.Vector3 Position { get; internal set; }

        /// <summary>To the local player.</summary>
        public float DistanceToPlayer => QuestCitizenCandidate.Dist(Position, PlayerPos);

        /// <summary>To another role's position; infinity when that role has none.</summary>
        public float DistanceTo(string role)
        {
            // Missing lookup or position gives infinity, as for citizens.
            var p = RolePos?.Invoke(role);
            return p == null ? float.PositiveInfinity : QuestCitizenCandidate.Dist(Position, p.Value);
        }
    }
}
