using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace SodApi;

/// <summary>
/// Read-side cache over the city directories. Each directory is marshalled once into a .NET collection
/// and reused until Reset() drops it, which happens when the world is unloaded and when it becomes ready.
/// </summary>
internal static partial class WorldCache
{
    // Full-list cache slots. Null means "not marshalled yet" or "invalidated".
    private static nint _city;                                  // identity of the CityData the copies came from
    private static ReadOnlyCollection<Citizen> _citizens;
    private static ReadOnlyCollection<NewRoom> _rooms;
    private static ReadOnlyCollection<NewAddress> _addresses;
    private static ReadOnlyCollection<NewBuilding> _buildings;
    private static ReadOnlyCollection<NewFloor> _floors;
    private static ReadOnlyCollection<StreetController> _streets;
    private static ReadOnlyCollection<DistrictController> _districts;
    private static ReadOnlyCollection<Company> _companies;
    private static ReadOnlyCollection<NewDoor> _doors;

    // ID indexes, built from the matching full list on first use. Built from an already-marshalled list
    // (never re-scans the Il2Cpp directory), so an index is exactly as fresh as its list.
    private static Dictionary<int, NewBuilding> _buildingById;
    private static Dictionary<int, NewFloor> _floorById;
    private static Dictionary<int, StreetController> _streetById;
    private static Dictionary<int, DistrictController> _districtById;
    private static Dictionary<int, Company> _companyById;

    // Citizen names, normalized. The list keeps directory order for substring matching; the dictionary
    // answers exact lookups.
    private static List<KeyValuePair<string, Citizen>> _names;
    private static Dictionary<string, Citizen> _byName;

    /// <summary>
    /// Drop every cache. Wired to both world events, so a cleared cache always repopulates from the
    /// world that is there.
    /// </summary>
    internal static void Reset()
    {
        _city = IntPtr.Zero;
        _citizens = null;
        _rooms = null;
        _addresses = null;
        _buildings = null;
        _floors = null;
        _streets = null;
        _districts = null;
        _companies = null;
        _doors = null;
        // Indexes are dropped together with their lists, so an index never outlives the list it
        // was built from.
        _buildingById = null;
        _floorById = null;
        _streetById = null;
        _districtById = null;
        _companyById = null;
        // The name tables are built from Citizens, so they are dropped with it.
        _names = null;
        _byName = null;
    }

    /// <summary>
    /// True on the main thread while a world is ready. A CityData other than the one the copies
    /// came from drops them first, so a cache never answers for another city.
    /// </summary>
    private static bool Ready()
    {
        if (!GameState.WorldReady || !MainThreadQueue.IsMain) return false;
        CityData city = CityData.Instance;
        if (city == null) return false;
        if (city.Pointer != _city) { Reset(); _city = city.Pointer; }
        return true;
    }

    // ---- full-list view ----------------------------------------------------------------------
    // The cached instance is shared between callers and is read-only.

    internal static IReadOnlyList<Citizen> Citizens =>
        Ready() ? _citizens ?? (_citizens = Copy(CityData.Instance.citizenDirectory)) : Array.Empty<Citizen>();

    internal static IReadOnlyList<NewRoom> Rooms =>
        Ready() ? _rooms ?? (_rooms = Copy(CityData.Instance.roomDirectory)) : Array.Empty<NewRoom>();

    internal static IReadOnlyList<NewAddress> Addresses =>
        Ready() ? _addresses ?? (_addresses = Copy(CityData.Instance.addressDirectory)) : Array.Empty<NewAddress>();

    internal static IReadOnlyList<NewFloor> Floors =>
        Ready() ? _floors ?? (_floors = Copy(CityData.Instance.floorDirectory)) : Array.Empty<NewFloor>();

    internal static IReadOnlyList<StreetController> Streets =>
        Ready() ? _streets ?? (_streets = Copy(CityData.Instance.streetDirectory)) : Array.Empty<StreetController>();

    internal static IReadOnlyList<Company> Companies =>
        Ready() ? _companies ?? (_companies = Copy(CityData.Instance.companyDirectory)) : Array.Empty<Company>();

    internal static IReadOnlyList<NewBuilding> Buildings
    {
        get
        {
            // Before the world is ready nothing is cached, so the first read after it becomes
            // ready marshals the live directory.
            if (!Ready()) return Array.Empty<NewBuilding>();
            if (_buildings != null) return _buildings;
            CityBuildings cb = HighlanderSingleton<CityBuildings>.Instance;
            // A missing CityBuildings yields an empty list that is still cached and served until
            // the next Reset.
            return _buildings = Copy(cb != null ? cb.buildingDirectory : null);
        }
    }

    internal static IReadOnlyList<DistrictController> Districts
    {
        get
        {
            if (!Ready()) return Array.Empty<DistrictController>();
            if (_districts != null) return _districts;
            CityDistricts cd = HighlanderSingleton<CityDistricts>.Instance;
            return _districts = Copy(cd != null ? cd.districtDirectory : null);
        }
    }

    // Doors come from the door dictionary rather than a list directory; the copy skips dead entries and
    // any door that appears under more than one key.
    internal static IReadOnlyList<NewDoor> Doors
    {
        get
        {
            if (!Ready()) return Array.Empty<NewDoor>();
            if (_doors != null) return _doors;
            List<NewDoor> list = new List<NewDoor>();
            // Duplicates are judged by native pointer, so one door reached through several keys is
            // listed once.
            HashSet<nint> seen = new HashSet<nint>();
            Il2CppSystem.Collections.Generic.Dictionary<int, NewDoor> dictionary = CityData.Instance.doorDictionary;
            if (dictionary != null)
            {
                Il2CppSystem.Collections.Generic.Dictionary<int, NewDoor>.Enumerator e = dictionary.GetEnumerator();
                while (e.MoveNext())
                {
                    NewDoor door = e.Current.Value;
                    if (door == null || !seen.Add(door.Pointer)) continue;
                    list.Add(door);
                }
            }
            // A null door dictionary caches an empty list until the next Reset.
            return _doors = list.AsReadOnly();
        }
    }

    // ---- by id / name ------------------------------------------------------------------------

    private static readonly Func<NewBuilding, int> BuildingKey = b => b.buildingID;
    private static readonly Func<NewFloor, int> FloorKey = f => f.floorID;
    private static readonly Func<StreetController, int> StreetKey = s => s.streetID;
    private static readonly Func<DistrictController, int> DistrictKey = d => d.districtID;
    private static readonly Func<Company, int> CompanyKey = c => c.companyID;

    internal static NewBuilding Building(int id)
    {
        if (Ready()) return ById(ref _buildingById, Buildings, BuildingKey, id);
        // When the world is not ready nothing is cached, and every lookup scans the live directory
        // from the start.
        CityBuildings cb = HighlanderSingleton<CityBuildings>.Instance;
        return Scan(cb != null ? cb.buildingDirectory : null, BuildingKey, id);
    }

    internal static NewFloor Floor(int id)
    {
        if (Ready()) return ById(ref _floorById, Floors, FloorKey, id);
        CityData c = CityData.Instance;
        return Scan(c != null ? c.floorDirectory : null, FloorKey, id);
    }

    internal static StreetController Street(int id)
    {
        if (Ready()) return ById(ref _streetById, Streets, StreetKey, id);
        CityData c = CityData.Instance;
        return Scan(c != null ? c.streetDirectory : null, StreetKey, id);
    }

    internal static DistrictController District(int id)
    {
        if (Ready()) return ById(ref _districtById, Districts, DistrictKey, id);
        CityDistricts cd = HighlanderSingleton<CityDistricts>.Instance;
        return Scan(cd != null ? cd.districtDirectory : null, DistrictKey, id);
    }

    internal static Company Company(int id)
    {
        if (Ready()) return ById(ref _companyById, Companies, CompanyKey, id);
        CityData c = CityData.Instance;
        return Scan(c != null ? c.companyDirectory : null, CompanyKey, id);
    }

    /// <summary>
    /// Exact, case-insensitive match on the citizen's name with repeated spaces collapsed, in directory
    /// order, first occurrence winning on a duplicate.
    /// </summary>
    internal static Citizen CitizenByName(string name)
    {
        // A blank name or an unready world returns null without building the name tables.
        if (string.IsNullOrWhiteSpace(name) || !Ready()) return null;
        EnsureNames();
        // The query is normalized like the stored keys, so "ann  lee " finds "Ann Lee".
        return _byName.TryGetValue(Normalize(name), out Citizen citizen) ? citizen : null;
    }

    /// <summary>
    /// Substring match, case-insensitive, over normalized names, in directory order. Repeated spaces are
    /// collapsed before the comparison.
    /// </summary>
    internal static List<Human> CitizensMatching(string part)
    {
        List<Human> result = new List<Human>();
        // A new list is returned on every call and belongs to the caller. It is empty, not null,
        // for a blank query or an unready world.
        if (string.IsNullOrWhiteSpace(part) || !Ready()) return result;
        EnsureNames();
        string needle = Normalize(part);
        // Every matching citizen is returned, same-named ones included, unlike the exact lookup.
        foreach (KeyValuePair<string, Citizen> entry in _names)
            if (entry.Key.IndexOf(needle, StringComparison.OrdinalIgnoreCase) >= 0)
                result.Add(entry.Value);
        return result;
    }

    private static void EnsureNames()
    {
        // _names doubles as the built flag. Both tables are assigned only after the loop, so a
        // non-null _names means _byName is ready too.
        if (_names != null) return;
        List<KeyValuePair<string, Citizen>> list = new List<KeyValuePair<string, Citizen>>();
        Dictionary<string, Citizen> byName = new Dictionary<string, Citizen>(StringComparer.OrdinalIgnoreCase);
        foreach (Citizen citizen in Citizens)
        {
            string name;
            try { name = citizen.GetCitizenName(); }
            catch { continue; }   // a citizen whose name cannot be read is skipped
            if (string.IsNullOrWhiteSpace(name)) continue;
            name = Normalize(name);
            list.Add(new KeyValuePair<string, Citizen>(name, citizen));
            if (!byName.ContainsKey(name)) byName[name] = citizen;   // first duplicate wins
        }
        _names = list;
        _byName = byName;
    }

    private static string Normalize(string s)
    {
        s = s.Trim();
        // Only a double space triggers the collapse, so a lone tab between words survives the fast
        // path as it is.
        if (s.IndexOf("  ", StringComparison.Ordinal) < 0) return s;   // nothing to collapse, no allocation
        // Once split, any whitespace run, tabs included, becomes one space: "  Ann  \t Lee " gives
        // "Ann Lee".
        string[] parts = s.Split(null as char[], StringSplitOptions.RemoveEmptyEntries);
        return string.Join(" ", parts);
    }

    // ---- plumbing ----------------------------------------------------------------------------

    /// <summary>
    /// First definition wins on a duplicate id; an entry whose id cannot be read is skipped.
    /// </summary>
    private static T ById<T>(ref Dictionary<int, T> index, IReadOnlyList<T> all, Func<T, int> key, int id) where T : class
    {
        if (index == null)
        {
            Dictionary<int, T> built = new Dictionary<int, T>(all.Count);
            foreach (T entry in all)
            {
                int entryId;
                try { entryId = key(entry); }
                catch { continue; }   // an entry whose id cannot be read
                // The first entry with an id wins, matching Scan's first-match order on the
                // unready path.
                if (!built.ContainsKey(entryId)) built[entryId] = entry;
            }
            // The index is assigned through ref only after the full build, so the static field
            // never holds a partial index.
            index = built;
        }
        // An unknown id gives null, never an exception.
        return index.TryGetValue(id, out T found) ? found : null;
    }

    /// <summary>
    /// Linear scan, skipping null entries, returning the first entry with the given id.
    /// </summary>
    private static T Scan<T>(Il2CppSystem.Collections.Generic.List<T> list, Func<T, int> key, int id) where T : class
    {
        // A missing directory reads as no match.
        if (list == null) return null;
        int count = list.Count;
        for (int i = 0; i < count; i++)
        {
            T entry = list[i];
            if (entry == null) continue;
            if (key(entry) == id) return entry;
        }
        return null;
    }

    /// <summary>
    /// Marshal an Il2CppSystem.Collections.Generic.List into a read-only .NET collection, skipping null
    /// entries.
    /// </summary>
    private static ReadOnlyCollection<T> Copy<T>(Il2CppSystem.Collections.Generic.List<T> list) where T : class
    {
        // The capacity counts null slots too, so the result can be shorter than the source.
        List<T> result = new List<T>(list != null ? list.Count : 0);
        if (list != null)
        {
            int count = list.Count;
            for (int i = 0; i < count; i++)
            {
                T entry = list[i];
                if (entry != null) result.Add(entry);
            }
        }
        // Callers get only the read-only wrapper, so the shared cached list cannot be changed
        // through them.
        return result.AsReadOnly();
    }
}
