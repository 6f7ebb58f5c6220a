using System;
using System.Reflection;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Runtime;
using UnityEngine;

namespace SodApi
{
    public static partial class Sod
    {
        /// <summary>
        /// The world as it exists around a mod, reached through handles rather than
        /// managers.
        ///
        /// <b>Most accessors here read on the game's main thread</b> - call them from
        /// a command or an event, never from a worker you created yourself.
        /// </summary>
        public static class World
        {
            /// <summary>Logs the failure of a world accessor and hands back its fallback.</summary>
            static T FailDefault<T>(Exception ex, T fallback, [CallerMemberName] string member = "")
                => WorldGuard.Fail(ex, fallback, "Sod.World." + member);

            /// <summary>Raised when a door is opened.</summary>
            public static SodEvent<DoorChangedArgs> DoorOpened { get => WorldEvents.DoorOpened; set { } }
            /// <summary>Raised when a door closes.</summary>
            public static SodEvent<DoorChangedArgs> DoorClosed { get => WorldEvents.DoorClosed; set { } }
            /// <summary>Raised when a door's latch changes.</summary>
            public static SodEvent<DoorChangedArgs> DoorLockChanged { get => WorldEvents.DoorLockChanged; set { } }
            /// <summary>Raised when a room's lights are switched on or off.</summary>
            public static SodEvent<RoomLightsArgs> LightsChanged { get => WorldEvents.LightsChanged; set { } }
            /// <summary>Raised when a security panel's alarm is armed or disarmed.</summary>
            public static SodEvent<AlarmChangedArgs> AlarmChanged { get => WorldEvents.AlarmChanged; set { } }
            /// <summary>Raised when a company opens.</summary>
            public static SodEvent<BusinessArgs> BusinessOpened { get => WorldEvents.BusinessOpened; set { } }
            /// <summary>Raised when a company closes.</summary>
            public static SodEvent<BusinessArgs> BusinessClosed { get => WorldEvents.BusinessClosed; set { } }
            /// <summary>Raised when the weather's targets change.</summary>
            public static SodEvent<WeatherChangedArgs> WeatherChanged { get => WorldEvents.WeatherChanged; set { } }
            /// <summary>Raised when a citizen is killed.</summary>
            public static SodEvent<CitizenDiedArgs> CitizenDied { get => WorldEvents.CitizenDied; set { } }
            /// <summary>Raised when a citizen takes damage.</summary>
            public static SodEvent<CitizenDamagedArgs> CitizenDamaged { get => WorldEvents.CitizenDamaged; set { } }
            /// <summary>Raised when a citizen is knocked out.</summary>
            public static SodEvent<CitizenKnockoutArgs> CitizenKnockedOut { get => WorldEvents.CitizenKnockedOut; set { } }
            /// <summary>Raised when a knocked-out citizen gets back up.</summary>
            public static SodEvent<CitizenKnockoutArgs> CitizenRecovered { get => WorldEvents.CitizenRecovered; set { } }
            /// <summary>Raised when an interactable comes alive in the world.</summary>
            public static SodEvent<InteractableSpawnedArgs> InteractableSpawned { get => WorldEvents.InteractableSpawned; set { } }

            /// <summary>False on the main menu and while a city is being built. Check before reading.</summary>
            public static bool IsLoaded => GameState.WorldReady;
            /// <summary>Name of the city being played; empty off the main thread or without a city.</summary>
            public static string CityName { get { try { return MainThreadQueue.IsMain ? CityData.Instance?.cityName ?? "" : ""; } catch (Exception e) { return FailDefault(e, ""); } } }
            /// <summary>Seed the city was generated from.</summary>
            public static string Seed { get { try { return MainThreadQueue.IsMain ? CityData.Instance?.seed ?? "" : ""; } catch (Exception e) { return FailDefault(e, ""); } } }
            /// <summary>Size of the city.</summary>
            public static Vector2 Size { get { try { return MainThreadQueue.IsMain && CityData.Instance != null ? CityData.Instance.citySize : Vector2.zero; } catch (Exception e) { return FailDefault(e, Vector2.zero); } } }

            // ----- citizens. -----

            /// <summary>Every citizen.</summary>
            public static IReadOnlyList<Citizen> Citizens { get { try { return WorldCache.Citizens; } catch (Exception e) { return FailDefault(e, Array.Empty<Citizen>()); } } }
            /// <summary>How many citizens there are.</summary>
            public static int CitizenCount => Citizens.Count;
            /// <summary>The citizen's game object behind a handle.</summary>
            public static Human Citizen(CitizenRef citizen) => citizen.Native;
            /// <summary>The citizen behind a bare id.</summary>
            public static Human Citizen(int humanId) => new CitizenRef(humanId).Native;
            /// <summary>The citizen with this name - or null.</summary>
            public static Citizen FindCitizen(string name) { try { return WorldCache.CitizenByName(name); } catch (Exception e) { return FailDefault(e, (Citizen)null); } }
            /// <summary>Citizens whose name matches this text.</summary>
            public static IReadOnlyList<Human> FindCitizens(string namePart) { try { return WorldCache.CitizensMatching(namePart); } catch (Exception e) { return FailDefault(e, (IReadOnlyList<Human>)Array.Empty<Human>()); } }
            /// <summary>Citizens currently in a room.</summary>
            public static IReadOnlyList<Human> CitizensIn(RoomRef room, bool includeDead = false) { try { return Live ? WorldOps.Occupants(room.Native, includeDead) : (IReadOnlyList<Human>)Array.Empty<Human>(); } catch (Exception e) { return FailDefault(e, (IReadOnlyList<Human>)Array.Empty<Human>()); } }
            /// <summary>Citizens anywhere at a location.</summary>
            public static IReadOnlyList<Human> CitizensIn(AddressRef address, bool includeDead = false) { try { return Live ? WorldOps.Occupants(address.Native, includeDead) : (IReadOnlyList<Human>)Array.Empty<Human>(); } catch (Exception e) { return FailDefault(e, (IReadOnlyList<Human>)Array.Empty<Human>()); } }
            /// <summary>Citizens anywhere in a building.</summary>
            public static IReadOnlyList<Human> CitizensIn(BuildingRef building, bool includeDead = false) { try { return Live ? WorldOps.Occupants(building.Native, includeDead) : (IReadOnlyList<Human>)Array.Empty<Human>(); } catch (Exception e) { return FailDefault(e, (IReadOnlyList<Human>)Array.Empty<Human>()); } }
            /// <summary>Everyone this address is home to, whether or not they are there now.</summary>
            public static IReadOnlyList<Human> Residents(AddressRef address) { try { return Live ? Copy(address.Native?.inhabitants) : (IReadOnlyList<Human>)Array.Empty<Human>(); } catch (Exception e) { return FailDefault(e, (IReadOnlyList<Human>)Array.Empty<Human>()); } }
            /// <summary>The citizen closest to the point, or null if none within range.</summary>
            public static Human NearestCitizen(Vector3 position, float maxDistance = float.PositiveInfinity, bool includeDead = false) { try { return Live ? WorldOps.NearestCitizen(position, maxDistance, includeDead) : null; } catch (Exception e) { return FailDefault(e, (Human)null); } }

            // ----- spaces. -----

            /// <summary>Every room.</summary>
            public static IReadOnlyList<NewRoom> Rooms { get { try { return WorldCache.Rooms; } catch (Exception e) { return FailDefault(e, Array.Empty<NewRoom>()); } } }
            /// <summary>The room object for a room id.</summary>
            public static NewRoom Room(int roomId) => new RoomRef(roomId).Native;

            /// <summary>Every location.</summary>
            public static IReadOnlyList<NewAddress> Addresses { get { try { return WorldCache.Addresses; } catch (Exception e) { return FailDefault(e, Array.Empty<NewAddress>()); } } }
            /// <summary>The location object for an address id.</summary>
            public static NewAddress Address(int addressId) => new AddressRef(addressId).Native;
            /// <summary>The location with this name, case-insensitive and ignoring surrounding spaces - or null.</summary>
            public static NewAddress FindAddress(string name) { try { return FindByName(Addresses, name); } catch (Exception e) { return FailDefault(e, (NewAddress)null); } }
            /// <summary>Every building in the city.</summary>
            public static IReadOnlyList<NewBuilding> Buildings { get { try { return WorldCache.Buildings; } catch (Exception e) { return FailDefault(e, Array.Empty<NewBuilding>()); } } }
            /// <summary>The building object for a building id.</summary>
            public static NewBuilding Building(int buildingId) => new BuildingRef(buildingId).Native;
            /// <summary>Every floor in the city.</summary>
            public static IReadOnlyList<NewFloor> Floors { get { try { return WorldCache.Floors; } catch (Exception e) { return FailDefault(e, Array.Empty<NewFloor>()); } } }
            /// <summary>The floor object for a floor id.</summary>
            public static NewFloor Floor(int floorId) => new FloorRef(floorId).Native;
            /// <summary>Every street in the city.</summary>
            public static IReadOnlyList<StreetController> Streets { get { try { return WorldCache.Streets; } catch (Exception e) { return FailDefault(e, Array.Empty<StreetController>()); } } }
            /// <summary>The street object for a street id.</summary>
            public static StreetController Street(int streetId) => new StreetRef(streetId).Native;
            /// <summary>Every district in the city.</summary>
            public static IReadOnlyList<DistrictController> Districts { get { try { return WorldCache.Districts; } catch (Exception e) { return FailDefault(e, Array.Empty<DistrictController>()); } } }
            /// <summary>The district object for a district id.</summary>
            public static DistrictController District(int districtId) => new DistrictRef(districtId).Native;
            /// <summary>Every company in the city.</summary>
            public static IReadOnlyList<Company> Companies { get { try { return WorldCache.Companies; } catch (Exception e) { return FailDefault(e, Array.Empty<Company>()); } } }
            /// <summary>The company object for a company id.</summary>
            public static Company Company(int companyId) => new CompanyRef(companyId).Native;
            /// <summary>The company with this name, case-insensitive and ignoring surrounding spaces - or null.</summary>
            public static Company FindCompany(string name) { try { if (string.IsNullOrWhiteSpace(name)) return null; foreach (var c in Companies) if (string.Equals(Lookup.CompanyName(c).Trim(), name.Trim(), StringComparison.OrdinalIgnoreCase)) return c; return null; } catch (Exception e) { return FailDefault(e, (Company)null); } }

            /// <summary>The navigation node nearest a point.</summary>
            public static NewNode NodeAt(Vector3 position) { try { return Live ? WorldOps.NodeAt(position) : null; } catch (Exception e) { return FailDefault(e, (NewNode)null); } }
            /// <summary>The room of the node at a point, or None.</summary>
            public static RoomRef RoomAt(Vector3 position) { try { return Live ? RoomRef.From(WorldOps.NodeAt(position)?.room) : default; } catch (Exception e) { return FailDefault(e, default(RoomRef)); } }
            /// <summary>The location at a point, or None.</summary>
            public static AddressRef AddressAt(Vector3 position) { try { return Live ? AddressRef.From(WorldOps.NodeAt(position)?.gameLocation) : default; } catch (Exception e) { return FailDefault(e, default(AddressRef)); } }

            // ----- doors and interactables. -----

            /// <summary>Every door.</summary>
            public static IReadOnlyList<NewDoor> Doors { get { try { return WorldCache.Doors; } catch (Exception e) { return FailDefault(e, Array.Empty<NewDoor>()); } } }
            /// <summary>The door object behind a handle.</summary>
            public static NewDoor Door(DoorRef door) => door.Native;
            /// <summary>Open a door; <paramref name="instant"/> skips the swing.</summary>
            [MethodImpl(MethodImplOptions.NoInlining)] public static bool OpenDoor(DoorRef door, bool instant = false) => WorldOps.SetDoorOpenGuarded(ModRegistry.ForAssembly(Assembly.GetCallingAssembly()), door, true, instant, "Sod.World.OpenDoor");
            /// <summary>Close a door - see <see cref="OpenDoor"/>.</summary>
            [MethodImpl(MethodImplOptions.NoInlining)] public static bool CloseDoor(DoorRef door, bool instant = false) => WorldOps.SetDoorOpenGuarded(ModRegistry.ForAssembly(Assembly.GetCallingAssembly()), door, false, instant, "Sod.World.CloseDoor");
            /// <summary>Lock a door's latch.</summary>
            [MethodImpl(MethodImplOptions.NoInlining)] public static bool LockDoor(DoorRef door) => WorldOps.SetDoorLockedGuarded(ModRegistry.ForAssembly(Assembly.GetCallingAssembly()), door, true, "Sod.World.LockDoor");
            /// <summary>Unlock a door - see <see cref="LockDoor"/>.</summary>
            [MethodImpl(MethodImplOptions.NoInlining)] public static bool UnlockDoor(DoorRef door) => WorldOps.SetDoorLockedGuarded(ModRegistry.ForAssembly(Assembly.GetCallingAssembly()), door, false, "Sod.World.UnlockDoor");

            /// <summary>The interactable object behind a handle.</summary>
            public static Interactable Interactable(InteractableRef item) => item.Native;
            /// <summary>The interactable object for a runtime id.</summary>
            public static Interactable Interactable(int id) => new InteractableRef(id).Native;
            /// <summary>Every interactable in a room.</summary>
            public static IReadOnlyList<Interactable> InteractablesIn(RoomRef room) { try { return Live ? WorldOps.InteractablesIn(room.Native) : (IReadOnlyList<Interactable>)Array.Empty<Interactable>(); } catch (Exception e) { return FailDefault(e, (IReadOnlyList<Interactable>)Array.Empty<Interactable>()); } }
            /// <summary>Every interactable anywhere in a location.</summary>
            public static IReadOnlyList<Interactable> InteractablesIn(AddressRef address) { try { return Live ? WorldOps.InteractablesIn(address.Native) : (IReadOnlyList<Interactable>)Array.Empty<Interactable>(); } catch (Exception e) { return FailDefault(e, (IReadOnlyList<Interactable>)Array.Empty<Interactable>()); } }
            /// <summary>Every interactable in the city built from a given preset name.</summary>
            public static IReadOnlyList<Interactable> FindInteractables(string presetName)
            {
                // Any exception is logged under this member's name by FailDefault, and the caller
                // gets an empty list.
                try
                {
                    // Live is checked before the preset index is consulted, so nothing is looked
                    // up on the menu or off the main thread.
                    if (!Live) return Array.Empty<Interactable>();
                    // An unknown preset name gives an empty list, never every interactable in the
                    // city.
                    var preset = PresetIndex.Interactable(presetName);
                    // The cast gives both branches of the conditional the same type,
                    // IReadOnlyList.
                    return preset == null ? (IReadOnlyList<Interactable>)Array.Empty<Interactable>() : WorldOps.FindInCity(preset);
                }
                catch (Exception e) { return FailDefault(e, (IReadOnlyList<Interactable>)Array.Empty<Interactable>()); }
            }
            /// <summary>Every interactable in a location built from a given preset name.</summary>
            public static IReadOnlyList<Interactable> FindInteractables(string presetName, AddressRef address) { try { return Live ? WorldOps.Filter(WorldOps.InteractablesIn(address.Native), PresetIndex.Interactable(presetName)) : (IReadOnlyList<Interactable>)Array.Empty<Interactable>(); } catch (Exception e) { return FailDefault(e, (IReadOnlyList<Interactable>)Array.Empty<Interactable>()); } }
            /// <summary>The interactable nearest a point within <paramref name="maxDistance"/> - optionally restricted to one preset by name.</summary>
            public static Interactable NearestInteractable(Vector3 position, float maxDistance = 3f, string presetName = null)
            {
                try
                {
                    if (!Live) return null;
                    // A null preset means the search is not restricted by preset.
                    InteractablePreset preset = null;
                    // Null and "" both mean any preset. A name that is given but unknown returns
                    // null instead of widening the search, so a mistyped name never matches
                    // whatever happens to be nearby. A whitespace-only name still goes to the
                    // lookup.
                    if (!string.IsNullOrEmpty(presetName)) { preset = PresetIndex.Interactable(presetName); if (preset == null) return null; }
                    // maxDistance defaults to 3 here. InteractableAt calls through with its
                    // tolerance of 0.25 instead.
                    return WorldOps.Nearest(position, maxDistance, preset);
                }
                catch (Exception e) { return FailDefault(e, (Interactable)null); }
            }

            /// <summary>The same lookup as <see cref="NearestInteractable"/>, as a handle - <see cref="InteractableRef.None"/> when nothing matches within range.</summary>
            public static InteractableRef InteractableAt(Vector3 position, string presetName, float tolerance = 0.25f)
                => InteractableRef.From(NearestInteractable(position, tolerance, presetName));

            /// <summary>Spawn an interactable by preset <b>name</b>.</summary>
            [MethodImpl(MethodImplOptions.NoInlining)]
            public static InteractableRef Spawn(string presetName, Vector3 position, Quaternion? rotation = null, CitizenRef owner = default)
                => WorldOps.SpawnGuarded(ModRegistry.ForAssembly(Assembly.GetCallingAssembly()), null, presetName, position, rotation, owner);

            /// <summary>Remove a spawned interactable from the world.</summary>
            [MethodImpl(MethodImplOptions.NoInlining)]
            public static bool Despawn(InteractableRef item)
                => WorldOps.DespawnGuarded(ModRegistry.ForAssembly(Assembly.GetCallingAssembly()), item);

            /// <summary>Spawn an interactable from a preset object. Returns <see cref="InteractableRef.None"/> for a null preset.</summary>
            [MethodImpl(MethodImplOptions.NoInlining)]
            public static InteractableRef Spawn(InteractablePreset preset, Vector3 position, Quaternion? rotation = null, CitizenRef owner = default)
            {
                // The calling mod is resolved first, before the null check, so the warning lands
                // in that mod's log. NoInlining on the method keeps the caller frame for
                // GetCallingAssembly.
                ModContext ctx = ModRegistry.ForAssembly(Assembly.GetCallingAssembly());
                // The warning goes through Log.Once under the fixed key "spawn-null". The default
                // returned is the None handle the summary promises.
                if (preset == null) { ctx.Log.Once("spawn-null", "Sod.World.Spawn was called with a null preset.", BepInEx.Logging.LogLevel.Warning); return default; }
                // The preset is passed with a null name, and the name overload passes a null
                // preset. SpawnGuarded always receives exactly one of the two.
                return WorldOps.SpawnGuarded(ctx, preset, null, position, rotation, owner);
            }

            // ----- environment. -----

            /// <summary>Whether a room's lights are currently on.</summary>
            public static bool AreLightsOn(RoomRef room) => room.LightsOn;
            /// <summary>Switch a room's lights on or off.</summary>
            [MethodImpl(MethodImplOptions.NoInlining)] public static bool SetRoomLights(RoomRef room, bool on) => WorldOps.SetLightsGuarded(ModRegistry.ForAssembly(Assembly.GetCallingAssembly()), room, on, "Sod.World.SetRoomLights");

            /// <summary>The weather the world is in now.</summary>
            public static WeatherState Weather { get { try { return WorldOps.ReadWeather(false); } catch (Exception e) { return FailDefault(e, default(WeatherState)); } } }
            /// <summary>Where the weather is heading.</summary>
            public static WeatherState TargetWeather { get { try { return WorldOps.ReadWeather(true); } catch (Exception e) { return FailDefault(e, default(WeatherState)); } } }
            /// <summary>How wet the world currently is.</summary>
            public static float Wetness { get { try { return WorldOps.ReadWetness(); } catch (Exception e) { return FailDefault(e, 0f); } } }

            /// <summary>Set the weather. <paramref name="instant"/> jumps straight there; otherwise it eases toward it.</summary>
            [MethodImpl(MethodImplOptions.NoInlining)]
            public static bool SetWeather(float rain, float wind = 0f, float snow = 0f, float lightning = 0f, float fog = 0f, bool instant = false)
                => WorldOps.SetWeatherGuarded(ModRegistry.ForAssembly(Assembly.GetCallingAssembly()), new WeatherState(rain, wind, snow, lightning, fog), instant, 0.1f);
            /// <summary>Set the weather from a single record.</summary>
            [MethodImpl(MethodImplOptions.NoInlining)]
            public static bool SetWeather(WeatherState weather, bool instant = false, float transitionSpeed = 0.1f)
                => WorldOps.SetWeatherGuarded(ModRegistry.ForAssembly(Assembly.GetCallingAssembly()), weather, instant, transitionSpeed);
            /// <summary>
            /// Every reader guarded by this returns its empty fallback (an empty list, null or a
            /// default handle) on the main menu, while a city is being built, or off the main
            /// thread. It never touches game objects in those cases.
            /// </summary>
            static bool Live => GameState.WorldReady && !WorldGuard.OffMain("Sod.World");


            // ----- private helpers -----

            static IReadOnlyList<T> Copy<T>(Il2CppSystem.Collections.Generic.List<T> list) where T : class
            {
                // A null game list becomes an empty array, so callers never receive null.
                if (list == null) return Array.Empty<T>();
                // Count is read once, and the result is a new managed list. Later changes to the
                // game's list do not show up in what the caller holds.
                int n = list.Count; var result = new List<T>(n);
                // Null slots are dropped, so the result can be shorter than Count. For example,
                // four inhabitants with one null slot give three.
                for (int i = 0; i < n; i++) { T item = list[i]; if (item != null) result.Add(item); }
                return result;
            }
            /// <summary>
            /// A plain linear scan over the whole list on every call. T is limited to
            /// NewGameLocation so that Lookup.LocationName can read its name.
            /// </summary>
            static T FindByName<T>(IReadOnlyList<T> all, string name) where T : NewGameLocation
            {
                // A null or blank name returns null rather than matching a location whose own name
                // is blank.
                if (string.IsNullOrWhiteSpace(name)) return null;
                // Both sides are trimmed and compared ignoring case. For example, " Main Office "
                // matches "main office".
                string wanted = name.Trim();
                // The first match in list order wins, so when two locations share a name, the
                // later one is never returned.
                foreach (T item in all)
                    if (string.Equals(Lookup.LocationName(item).Trim(), wanted, StringComparison.OrdinalIgnoreCase)) return item;
                return null;
            }
        }
    }
}
