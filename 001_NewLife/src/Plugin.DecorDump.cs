/*
 * Gives the plugin three jobs, all done through reflection over the game's Il2CppInterop proxies.
 * It puts cloned game objects into the lookups the game's own setup code reads. It writes a text
 * report of the furniture and decor types, their members and live values, for diagnosis. It copies
 * the embedded PNG icons to disk. RegisterInGameCaches needs Toolbox.Instance to exist, and it
 * leaves its summary in _cacheInfo for later status text. DumpDecor returns its report as one
 * string, and most of its stages are guarded on their own, so a failing stage still leaves the
 * earlier lines in the report.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.Json;
using BepInEx;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using SodApi;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace NewLife
{
    /// <summary>
    /// New Life: the vows, adoption, dating agency and backyard weddings.
    /// This part registers cloned game objects in the game's caches, dumps the
    /// decor catalogue for diagnosis and unpacks the app icons.
    /// </summary>
    public sealed partial class Plugin : SodApi.SodPlugin<Plugin>
    {
        // Assembly-CSharp only.
        private static Assembly GameAssembly() =>
            AppDomain.CurrentDomain.GetAssemblies()
                     .FirstOrDefault(a => a.GetName().Name == "Assembly-CSharp");

        /// <summary>
        /// Registers the game-built objects newlife clones from in the caches the
        /// game's own setups read by name: through
        /// Toolbox.ProcessLoadedScriptableObject, in Toolbox.resourcesCache (only
        /// for kinds the cache already holds) and in
        /// AssetLoader.allRoomConfigurations.
        /// </summary>
        private void RegisterInGameCaches(List<UnityEngine.Object> objs, List<string> log)
        {
            // placed counts only the resourcesCache insertions. throughProcess counts the
            // ProcessLoadedScriptableObject calls that returned without throwing. skippedNewType
            // goes up once for each object whose kind has no cache entry. All three feed the
            // _cacheInfo summary at the end.
            int placed = 0, skippedNewType = 0, throughProcess = 0;
            try
            {
                // When the method can't be found, this first stage is skipped and the objects only
                // get the plain cache registration below. Each object is processed on its own, so
                // one that throws doesn't stop the others.
                var processMi = typeof(Toolbox).GetMethod("ProcessLoadedScriptableObject");
                if (processMi != null)
                    foreach (var o in objs)
                    {
                        // A null entry gives null here and is passed over.
                        var so = o?.As<ScriptableObject>();
                        if (so != null)
                        {
                            try { processMi.Invoke(Toolbox.Instance, new object[] { so }); throughProcess++; }
                            catch { /* processing throws; degrade to plain registration */ }
                        }
                    }
            }
            catch { /* reflection miss */ }
            try
            {
                // The cache is then handled only through its runtime type's ContainsKey and
                // get_Item methods, so this code never names the cache's generic key or value
                // types.
                var cache = Native.Get(Toolbox.Instance, "resourcesCache");
                if (cache == null) { log.Add("no resourcesCache"); }
                else
                {
                    System.Type ct = cache.GetType();
                    var containsKey = ct.GetMethod("ContainsKey");
                    var getItem = ct.GetMethod("get_Item");
                    foreach (var o in objs)
                    {
                        if (o == null) continue;
                        // The key is the native Il2Cpp type of the object's proxy class, so each
                        // object is filed under its own concrete kind.
                        Il2CppSystem.Type key = Il2CppInterop.Runtime.Il2CppType.From(o.GetType());
                        // Kinds the cache doesn't already hold are never added as new keys; the
                        // object is counted and skipped.
                        if (!(bool)containsKey.Invoke(cache, new object[] { key })) { skippedNewType++; continue; } // engine never reads this kind
                        var insts = getItem.Invoke(cache, new object[] { key });
                        // The inner collection is keyed by the object's name, so an object of the
                        // same kind and name replaces the earlier one. If two objects in objs
                        // share a name, the last one wins.
                        insts.GetType().GetMethod("set_Item").Invoke(insts, new object[] { o.name, o }); // plain assignment overwrites (no Add(K,V) duplicate throw)
                        placed++;
                    }
                }
            }
            catch (Exception ce) { log.Add("resourcesCache: " + (ce.InnerException ?? ce).Message); }
            // A room configuration is added only when the list doesn't already contain it, so
            // running this twice adds no duplicates. If the list can't be reached, am is null and
            // nothing is added.
            try
            {
                // AssetLoader.Instance.allRoomConfigurations, reached through the
                // Il2CppInterop proxy of AssetLoader.
                var am = Native.Get(GameType("AssetLoader")?.GetProperty("Instance", BindingFlags.Public | BindingFlags.Static)?.GetValue(null), "allRoomConfigurations");
                foreach (var o in objs.OfType<RoomConfiguration>())
                    if (am != null && !(bool)am.GetType().GetMethod("Contains").Invoke(am, new object[] { o }))
                        am.GetType().GetMethod("Add").Invoke(am, new object[] { o });
            }
            catch (Exception le) { log.Add("allRoomConfigurations: " + (le.InnerException ?? le).Message); }
            // For example, placed 5, throughProcess 3 and skippedNewType 2 give "5 in the game's
            // caches (3 through ProcessLoadedScriptableObject), 2 kinds not cached by the game".
            // When skippedNewType is 0 the last clause is left out.
            _cacheInfo = $"{placed} in the game's caches ({throughProcess} through " +
                "ProcessLoadedScriptableObject)"
                + (skippedNewType > 0 ? $", {skippedNewType} kinds not cached by the game" : "");
        }

        /// <summary>
        /// Uses the per-place entries joined with " | " when there are any, and falls back to
        /// _placesInfo otherwise. The line ends in a newline so it can be appended straight into a
        /// multi-line report.
        /// </summary>
        private string PlacesLine() =>
            $"  custom places: {(_placeInfos.Count > 0 ? string.Join(" | ", _placeInfos.Values) : _placesInfo)}; registered: {_placesRegInfo}\n";

        /// <summary>
        /// Formats one indented report line: a kind letter, the short type name and the member
        /// name, with methods also listing their parameters. For example, a method bool
        /// Contains(Object o) becomes "    M Boolean Contains(Object o)". Generic types show their
        /// short Name, such as List`1.
        /// </summary>
        private static string MemberLine(MemberInfo m)
        {
            switch (m)
            {
                case PropertyInfo p:
                    return "    P " + p.PropertyType.Name + " " + p.Name;
                case FieldInfo f:
                    return "    F " + f.FieldType.Name + " " + f.Name;
                case MethodInfo mi:
                    return $"    M {mi.ReturnType.Name} {mi.Name}({string.Join(", ", mi.GetParameters().Select(x => x.ParameterType.Name + " " + x.Name))})";
                default:
                    return "    " + m.Name;
            }
        }

        /// <summary>
        /// Keeps only public members declared on the type itself. It drops constructors, accessor
        /// methods, underscore names, the Il2CppInterop native pointer members and anything in
        /// BoringMembers. Properties still come through as PropertyInfo, because only their get_
        /// and set_ methods are filtered out.
        /// </summary>
        private static IEnumerable<MemberInfo> OwnMembers(Type t) =>
            t.GetMembers(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public)
             .Where(m => !BoringMembers.Contains(m.Name)
                         && !m.Name.StartsWith("get_")
                         && !m.Name.StartsWith("set_")
                         && !m.Name.StartsWith("_")
                         && !m.Name.StartsWith("NativeFieldInfoPtr")
                         && !m.Name.StartsWith("NativeMethodInfoPtr")
                         && m.MemberType != MemberTypes.Constructor);

        /// <summary>
        /// Turns a value into short report text. Collections show their count, Unity objects show
        /// their name, and anything else uses ToString. A getter that throws gives "?" instead of
        /// breaking the report.
        /// </summary>
        private static string ValueText(object v)
        {
            if (v == null) return "null";
            try
            {
                var type = v.GetType();
                var count = type.GetProperty("Count") ?? type.GetProperty("Length");
                // Strings are kept out of this branch because they have a Length property too. A
                // three-item list becomes "List`1 (3)".
                if (count != null && !(v is string))
                    return $"{type.Name} ({count.GetValue(v)})";
                var name = type.GetProperty("name");
                if (name != null && typeof(UnityEngine.Object).IsAssignableFrom(type))
                    return $"{type.Name} '{name.GetValue(v)}'";
                var text = v.ToString();
                // Other values are cut to 80 characters and get an ellipsis.
                return text.Length > 80 ? text.Substring(0, 80) + "…" : text;
            }
            catch
            {
                return "?";
            }
        }

        /// <summary>
        /// Builds the "== Decor" report in stages. The stages are: the type names, member listings,
        /// the values of a loaded instance, methods that take or return furniture types, save
        /// types, a check on the "Pet Bed" preset, singleton members, sample presets and the
        /// player's home furniture. The outer catch appends the full exception text, so a failure
        /// is still recorded.
        /// </summary>
        private string DumpDecor()
        {
            var sb = new StringBuilder("== Decor (furniture catalogue)\n");
            try
            {
                var asm = GameAssembly();
                if (asm == null)
                    return sb.AppendLine("  Assembly-CSharp not found").ToString();

                Type[] types;
                // GetTypes throws when some types fail to load. The exception's partial list, with
                // the null entries removed, is used instead.
                try { types = asm.GetTypes(); }
                catch (ReflectionTypeLoadException tle) { types = tle.Types.Where(t => t != null).ToArray(); }

                // The types whose names mention Furniture or Decor (any case), plus two named
                // controllers, are sorted by full name so the list is in the same order on every
                // run.
                var decorTypes = types
                    .Where(t => t.Name.IndexOf("Furniture", StringComparison.OrdinalIgnoreCase) >= 0
                                || t.Name.IndexOf("Decor", StringComparison.OrdinalIgnoreCase) >= 0
                                || t.Name == "ApartmentItemElementController"
                                || t.Name == "BuyInterfaceController")
                    .OrderBy(t => t.FullName)
                    .ToList();
                sb.AppendLine("  types: " + string.Join(", ", decorTypes.Select(t => t.FullName)));

                // Full member listings, up to 140 members each, are printed only for this subset
                // of the decor types.
                foreach (var type in decorTypes.Where(t => t.Name == "FurniturePreset" || t.Name == "FurnitureClass"
                                                           || t.Name == "FurnitureLocation" || t.Name.Contains("Decor")
                                                           || t.Name == "ApartmentItemElementController" || t.Name == "FurnitureCluster"))
                {
                    sb.AppendLine($"  -- {type.FullName} : {type.BaseType?.Name}");
                    foreach (var member in OwnMembers(type).Take(140))
                        sb.AppendLine(MemberLine(member));
                }

                // These are chosen from every type, not only from decorTypes, because a name
                // starting with Furnishings doesn't contain "Furniture". For these types the
                // values of one loaded instance are read as well.
                foreach (var type in types.Where(t => t.Name.StartsWith("Furnishings") || t.Name.StartsWith("ApartmentItems")
                                                      || t.Name == "DecorElementController"))
                {
                    sb.AppendLine($"  -- {type.FullName} : {type.BaseType?.Name}");
                    foreach (var member in OwnMembers(type).Take(120))
                        sb.AppendLine(MemberLine(member));
                    try
                    {
                        // Looks for loaded native objects of this type and wraps the first one in
                        // the managed proxy through its pointer constructor. If that fails, open
                        // stays null and the values block is skipped.
                        var loaded = Resources.FindObjectsOfTypeAll(Il2CppInterop.Runtime.Il2CppType.From(type));
                        if (loaded.Length > 0)
                        {
                            object open = null;
                            try { open = Activator.CreateInstance(type, new object[] { loaded[0].Pointer }); }
                            catch { }
                            if (open != null)
                            {
                                sb.AppendLine("    (an open one: values)");
                                foreach (var member in OwnMembers(type).Where(m => m is PropertyInfo).Take(80))
                                {
                                    try
                                    {
                                        var prop = (PropertyInfo)member;
                                        // Indexed properties are skipped because reading them
                                        // without index arguments would throw.
                                        if (prop.GetIndexParameters().Length == 0)
                                            sb.AppendLine($"      {member.Name} = {ValueText(prop.GetValue(open))}");
                                    }
                                    catch { }
                                }
                            }
                        }
                    }
                    catch { }
                }

                // Covers the nested types of FurnishingsController, found by the '+' in their full
                // name, and lists non-public members too. It keeps its own filter instead of
                // OwnMembers.
                foreach (var type in types.Where(t => t.Name == "PageBasedContent" || (t.FullName ?? "").StartsWith("FurnishingsController+")))
                {
                    sb.AppendLine($"  -- {type.FullName} : {type.BaseType?.Name}");
                    var members = type.GetMembers(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)
                        .Where(m => !BoringMembers.Contains(m.Name)
                                    && !m.Name.StartsWith("NativeFieldInfoPtr")
                                    && !m.Name.StartsWith("NativeMethodInfoPtr")
                                    && !m.Name.StartsWith("get_")
                                    && !m.Name.StartsWith("set_")
                                    && m.MemberType != MemberTypes.Constructor)
                        .Take(80);
                    foreach (var member in members)
                        sb.AppendLine(MemberLine(member));
                }

                // Methods whose names contain '<' or start with '_' are printed as helper lines,
                // with MemberLine's leading indentation trimmed away.
                foreach (var helper in typeof(FurnishingsController)
                             .GetMethods(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)
                             .Where(m => m.Name.Contains("<") || m.Name.StartsWith("_")))
                    sb.AppendLine("  helper " + MemberLine(helper).Trim());

                try
                {
                    // Lists every public method, declared in any type, that returns one of these
                    // types or takes one as a parameter. The '&' is trimmed so that ref and out
                    // parameters match too.
                    var furnTypes = new HashSet<string> { "FurniturePreset", "FurnitureLocation", "PlayerFurniture", "FurniturePlacement" };
                    int listed = 0;
                    foreach (var type in types.OrderBy(t => t.FullName))
                    {
                        MethodInfo[] methods;
                        try { methods = type.GetMethods(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public); }
                        catch { continue; }
                        foreach (var method in methods)
                        {
                            if (method.Name.StartsWith("get_") || method.Name.StartsWith("set_") || method.Name.StartsWith("_")) continue;
                            if (!furnTypes.Contains(method.ReturnType.Name)
                                && !method.GetParameters().Any(x => furnTypes.Contains(x.ParameterType.Name.TrimEnd('&'))))
                                continue;
                            // The check uses the count from before the increment, so counts 0
                            // through 160 are printed, 161 lines at most. The break leaves only
                            // the current type's loop, but every later match breaks at once, so
                            // nothing more is printed.
                            if (listed++ > 160) break;
                            sb.AppendLine($"  furniture method {type.Name}.{method.Name}({string.Join(", ", method.GetParameters().Select(x => x.ParameterType.Name + " " + x.Name))}) : {method.ReturnType.Name}");
                        }
                    }

                    // Picks types with "Save" in their full name and the two furniture record
                    // types. It keeps properties that mention furniture by name or by type, or
                    // every property when the type's own name contains "Furn", capped at 30. Types
                    // with no such property are left out.
                    foreach (var type in types.Where(t => (t.FullName ?? "").Contains("Save") || t.Name == "PlayerFurniture" || t.Name == "FurniturePlacement"))
                    {
                        var props = type.GetProperties(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public)
                            .Where(x => x.Name.IndexOf("furn", StringComparison.OrdinalIgnoreCase) >= 0
                                        || x.PropertyType.Name.IndexOf("Furn", StringComparison.OrdinalIgnoreCase) >= 0
                                        || type.Name.Contains("Furn"))
                            .Take(30)
                            .ToList();
                        if (props.Count == 0) continue;
                        sb.AppendLine("  save type " + type.FullName + ": " + string.Join(", ", props.Select(x => x.PropertyType.Name + " " + x.Name)));
                    }

                    foreach (var ctor in typeof(FurnitureLocation).GetConstructors())
                        sb.AppendLine("  new FurnitureLocation(" + string.Join(", ", ctor.GetParameters().Select(x => x.ParameterType.Name + " " + x.Name)) + ")");
                }
                catch (Exception fe)
                {
                    sb.AppendLine("  furniture methods: " + fe.Message);
                }

                try
                {
                    var toolbox = Toolbox.Instance;
                    FurniturePreset petBed = null;
                    // The loop doesn't stop at the first match, so if several presets are named
                    // "Pet Bed", the last one is the one reported.
                    foreach (var preset in toolbox.allFurniture)
                        if (preset != null && preset.name == "Pet Bed")
                            petBed = preset;
                    sb.AppendLine($"  Pet Bed in allFurniture: {petBed != null}");
                    if (petBed != null)
                    {
                        sb.AppendLine($"    purchasable {petBed.purchasable}, hidden {petBed.disableFromDecorMenu}, class {petBed.decorClass}, cost {petBed.cost}, classes {petBed.classes?.Count}, room filters {petBed.allowedRoomFilters?.Count}, styles {petBed.designStyles?.Count} (universal {petBed.universalDesignStyle}), image {(petBed.staticImage != null ? petBed.staticImage.name : "none")}, prefab {(petBed.prefab != null ? petBed.prefab.name : "none")}");
                        // These are the two Toolbox lookups from category to furniture. They are
                        // inspected through reflection only, so their generic types are never
                        // named here.
                        var lookups = new (string, object)[]
                        {
                            ("by room type", toolbox.furnitureRoomTypeRef),
                            ("by style", toolbox.furnitureDesignStyleRef),
                        };
                        foreach (var (label, lookup) in lookups)
                        {
                            var keys = lookup.GetType().GetProperty("Keys")?.GetValue(lookup);
                            // The keys are walked through the reflected GetEnumerator, MoveNext
                            // and Current, which works on Il2Cpp collections without a generic
                            // type. If Keys or GetEnumerator is missing, keyEnum is null and the
                            // lookup is reported with 0 entries.
                            var keyEnum = keys?.GetType().GetMethod("GetEnumerator", Type.EmptyTypes)?.Invoke(keys, null);
                            int entries = 0, holding = 0;
                            string keyType = "", valueType = "";
                            var lookupItem = lookup.GetType().GetMethod("get_Item");
                            while (keyEnum != null && (bool)keyEnum.GetType().GetMethod("MoveNext").Invoke(keyEnum, null))
                            {
                                var key = keyEnum.GetType().GetProperty("Current").GetValue(keyEnum);
                                var value = lookupItem?.Invoke(lookup, new object[] { key });
                                entries++;
                                // keyType and valueType keep the runtime types of the last entry
                                // only.
                                keyType = key?.GetType().Name;
                                valueType = value?.GetType().Name;
                                var contains = value?.GetType().GetMethod("Contains");
                                // Contains is called only when its parameter type accepts the
                                // preset, which avoids an argument error. holding counts the keys
                                // whose list holds the Pet Bed. For example, if it sits in 2 of 5
                                // room-type lists, the line reads "by room type: 5 entries (… →
                                // …), Pet Bed in 2".
                                if (contains != null
                                    && contains.GetParameters()[0].ParameterType.IsInstanceOfType(petBed)
                                    && (bool)contains.Invoke(value, new object[] { petBed }))
                                    holding++;
                            }
                            sb.AppendLine($"    {label}: {entries} entries ({keyType} → {valueType}), Pet Bed in {holding}");
                        }
                    }
                }
                catch (Exception pe)
                {
                    sb.AppendLine("  pet furniture check: " + pe.Message);
                }

                var presetType = types.FirstOrDefault(t => t.Name == "FurniturePreset");

                // Instance is looked up with FlattenHierarchy so that a static property inherited
                // from a base class is found. Members are shown only when their name mentions furn
                // or decor, up to 40 per type, and types with none are skipped.
                foreach (var type in types.Where(t => t.Name == "Toolbox" || t.Name == "InteriorControls" || t.Name == "PlayerApartmentController"
                                                      || t.Name == "DecorController" || t.Name == "InteractionController" || t.Name == "GameplayController"))
                {
                    object instance = null;
                    try { instance = type.GetProperty("Instance", BindingFlags.Static | BindingFlags.Public | BindingFlags.FlattenHierarchy)?.GetValue(null); }
                    catch { }
                    var related = OwnMembers(type)
                        .Where(m => m.Name.IndexOf("furn", StringComparison.OrdinalIgnoreCase) >= 0
                                    || m.Name.IndexOf("decor", StringComparison.OrdinalIgnoreCase) >= 0)
                        .Take(40)
                        .ToList();
                    if (related.Count == 0) continue;
                    sb.AppendLine($"  -- {type.Name} (instance {(instance != null ? "found" : "none")}):");
                    foreach (var member in related)
                    {
                        string shown = "";
                        try
                        {
                            // Values are read only when an instance was found. Indexed properties
                            // are skipped, and a getter that throws leaves the line without a
                            // value.
                            if (instance != null && member is PropertyInfo prop && prop.GetIndexParameters().Length == 0)
                                shown = " = " + ValueText(prop.GetValue(instance));
                            if (instance != null && member is FieldInfo field)
                                shown = " = " + ValueText(field.GetValue(instance));
                        }
                        catch { }
                        sb.AppendLine(MemberLine(member) + shown);
                    }
                }

                if (presetType != null)
                {
                    // Every loaded preset's name is collected. The first wrapped preset whose name
                    // contains "Stool", and the first containing "Rug" (any case), are kept as
                    // samples. One name can match both and then serves as both samples.
                    var presets = Resources.FindObjectsOfTypeAll(Il2CppInterop.Runtime.Il2CppType.From(presetType));
                    sb.AppendLine($"  FurniturePreset objects loaded: {presets.Length}");
                    var names = new List<string>();
                    object stool = null;
                    object rug = null;
                    for (int i = 0; i < presets.Length; i++)
                    {
                        var obj = presets[i];
                        if (obj == null) continue;
                        names.Add(obj.name);
                        object wrapped = null;
                        // If wrapping fails, the preset's name is still listed, but it can't
                        // become a sample.
                        try { wrapped = Activator.CreateInstance(presetType, new object[] { obj.Pointer }); }
                        catch { }
                        if (wrapped == null) continue;
                        var objName = obj.name ?? "";
                        if (stool == null && objName.IndexOf("Stool", StringComparison.OrdinalIgnoreCase) >= 0)
                            stool = wrapped;
                        if (rug == null && objName.IndexOf("Rug", StringComparison.OrdinalIgnoreCase) >= 0)
                            rug = wrapped;
                    }
                    // The names are sorted alphabetically, and at most 80 of them are shown.
                    sb.AppendLine("  some names: " + string.Join(", ", names.OrderBy(x => x).Take(80)));
                    // Dumps up to 160 properties and fields of each sample. An indexed property is
                    // shown as "(indexed)", and a failed read shows the exception's type name.
                    foreach (var sample in new[] { stool, rug }.Where(x => x != null))
                    {
                        sb.AppendLine($"  -- values of {Native.Get(sample, "name")}:");
                        foreach (var member in OwnMembers(presetType).Where(m => m is PropertyInfo || m is FieldInfo).Take(160))
                        {
                            string value;
                            try
                            {
                                var prop = member as PropertyInfo;
                                value = ValueText(prop != null
                                    ? (prop.GetIndexParameters().Length == 0 ? prop.GetValue(sample) : "(indexed)")
                                    : ((FieldInfo)member).GetValue(sample));
                            }
                            catch (Exception ve)
                            {
                                value = "error " + ve.GetType().Name;
                            }
                            sb.AppendLine($"    {member.Name} = {value}");
                        }
                    }
                }

                // Walks the rooms of the player's home. The first furniture item found gets a full
                // member and value dump, and later items get one line each.
                NewAddress home = Sod.Player.Home.Native;
                if (home != null)
                {
                    int shownFurniture = 0;
                    foreach (var room in Native.Items(Native.Get(home, "rooms")))
                    {
                        var furniture = Native.Items(Native.Get(room, "individualFurniture")).ToList();
                        if (furniture.Count == 0) continue;
                        sb.AppendLine($"  your home room '{Native.Get(room, "name")}': {furniture.Count} furniture");
                        // The first room with furniture takes up to 3 items and every later room
                        // takes 1. For example, a room with 5 items dumps item 1 in full and
                        // prints 2 lines, leaving shownFurniture at 3. Four more rooms then raise
                        // it to 7, and the check below ends the walk.
                        foreach (var item in furniture.Take(shownFurniture == 0 ? 3 : 1))
                        {
                            if (shownFurniture++ == 0)
                            {
                                sb.AppendLine($"    -- {item.GetType().Name} members/values:");
                                foreach (var member in OwnMembers(item.GetType()).Where(m => m is PropertyInfo || m is FieldInfo).Take(60))
                                {
                                    string value;
                                    try
                                    {
                                        var prop = member as PropertyInfo;
                                        value = ValueText(prop != null
                                            ? (prop.GetIndexParameters().Length == 0 ? prop.GetValue(item) : "(indexed)")
                                            : ((FieldInfo)member).GetValue(item));
                                    }
                                    catch (Exception ve)
                                    {
                                        value = "error " + ve.GetType().Name;
                                    }
                                    sb.AppendLine($"      {member.Name} = {value}");
                                }
                                continue;
                            }
                            // Shows where the item is placed through anchorNode, and falls back to
                            // diagonalAngle when anchorNode is null.
                            sb.AppendLine($"    {ValueText(Native.Get(item, "furniture"))} at {Native.Get(item, "anchorNode") ?? Native.Get(item, "diagonalAngle")}");
                        }
                        if (shownFurniture > 6) break;
                    }
                }
            }
            catch (Exception e)
            {
                sb.AppendLine("  error: " + e);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Copies embedded resources that end in .png and contain ".icons." into an icons folder
        /// next to the plugin's DLL. The file name is the text after the first ".icons.", so
        /// "NewLife.icons.app.png" becomes "app.png".
        /// </summary>
        private void UnpackIcons()
        {
            try
            {
                var asm = typeof(Plugin).Assembly;
                var dir = Path.Combine(Path.GetDirectoryName(asm.Location) ?? ".", "icons");
                foreach (var resource in asm.GetManifestResourceNames())
                {
                    if (!resource.EndsWith(".png", StringComparison.OrdinalIgnoreCase)
                        || resource.IndexOf(".icons.", StringComparison.OrdinalIgnoreCase) < 0)
                        continue;
                    var fileName = resource.Substring(resource.IndexOf(".icons.", StringComparison.OrdinalIgnoreCase) + ".icons.".Length);
                    using var stream = asm.GetManifestResourceStream(resource);
                    using var buffer = new MemoryStream();
                    stream.CopyTo(buffer);
                    var bytes = buffer.ToArray();
                    var path = Path.Combine(dir, fileName);
                    // Only the size is compared, not the bytes, so an existing file of the same
                    // length is left alone.
                    if (File.Exists(path) && new FileInfo(path).Length == bytes.Length) continue;
                    // The folder is created only when a file actually has to be written.
                    Directory.CreateDirectory(dir);
                    File.WriteAllBytes(path, bytes);
                    Mod.Log.Info("Icons: wrote " + path);
                }
            }
            catch (Exception e)
            {
                // Any failure stops the rest of the icons and is logged as a warning, not thrown.
                Mod.Log.Warning("Icons: couldn't unpack the app icons: " + e.Message);
            }
        }
    }
}
