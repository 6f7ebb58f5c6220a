using System.Collections.Generic;
using UnityEngine;

namespace SodApi;

public static partial class Sod
{
    /// <summary>Security: zones, locks on doors and items, and alarm events.</summary>
    public static class Security
    {
        /// <summary>Zone of an address (its building and the address together).</summary>
        public static SecurityZone Of(AddressRef address) => new SecurityZone(address, address.Building);

        /// <summary>Zone of a whole building.</summary>
        public static SecurityZone Of(BuildingRef building) => new SecurityZone(AddressRef.None, building);

        /// <summary>The zone the player is standing in right now.</summary>
        public static SecurityZone Here => SecurityEngine.Here();

        /// <summary>Alarms currently raised.</summary>
        public static IReadOnlyList<SecurityZone> ActiveAlarms => SecurityEngine.ActiveAlarms();

        // ---------------------------------------------------------- locks

        /// <summary>The lock on a door.</summary>
        public static SecurityLock LockOf(DoorRef door) =>
            new SecurityLock(door, InteractableRef.None);

        /// <summary>The lock on any world item.</summary>
        public static SecurityLock LockOf(InteractableRef item) =>
            new SecurityLock(DoorRef.None, item);

        // ---------------------------------------------------------- events

        /// <summary>A zone's alarm was raised.</summary>
        public static SodEvent<AlarmChangedArgs> AlarmRaised { get => SecurityEngine.AlarmRaisedEvent; set { } }

        /// <summary>A camera spotted the player.</summary>
        public static SodEvent<CameraSpottedArgs> PlayerSpotted { get => SecurityEngine.SpottedEvent; set { } }

        /// <summary>A locked door was forced open.</summary>
        public static SodEvent<DoorForcedArgs> DoorForced { get => SecurityEngine.ForcedEvent; set { } }
    }
}
