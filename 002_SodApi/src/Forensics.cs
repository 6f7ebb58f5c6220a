using System.Reflection;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace SodApi
{
    public static partial class Sod
    {
        /// <summary>What an investigation leaves - prints on items, footprints and blood pools in rooms. Every method here is a read; only <see cref="CleanRoom"/> changes anything.</summary>
        public static partial class Forensics
        {
            /// <summary>The prints on an item.</summary>
            public static IReadOnlyList<ItemPrint> PrintsOn(InteractableRef item) => ForensicsEngine.PrintsOn(item);
            /// <summary>Whether prints can be left on this item at all.</summary>
            public static bool TakesPrints(InteractableRef item) => ForensicsEngine.TakesPrints(item);
            /// <summary>The citizens who could own the item.</summary>
            public static IReadOnlyList<CitizenRef> PossibleOwners(InteractableRef item) => ForensicsEngine.PossibleOwners(item);
            /// <summary>The footprints a room carries.</summary>
            public static IReadOnlyList<FootprintInfo> Footprints(RoomRef room) => ForensicsEngine.Footprints(room);

            /// <summary>Clean a room. Returns 0 when the room is not in the world or the change is not allowed; otherwise the result of the clean.</summary>
            [MethodImpl(MethodImplOptions.NoInlining)]
            public static int CleanRoom(RoomRef room) { ModContext ctx = ModRegistry.ForAssembly(Assembly.GetCallingAssembly()); NewRoom native = room.Native; return native != null && WorldOps.Writable(ctx, "Sod.Forensics.CleanRoom", true) ? ForensicsEngine.CleanRoom(native) : 0; }
            /// <summary>The blood pools a room carries.</summary>
            public static IReadOnlyList<BloodInfo> Blood(RoomRef room) => ForensicsEngine.Blood(room);
        }
    }
}
