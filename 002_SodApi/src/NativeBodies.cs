using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Il2CppInterop.Common;
using Il2CppInterop.Common.Attributes;

namespace SodApi
{
    /// <summary>
    /// Tracks which method claims each native code address, so that a patch on a method
    /// sharing its compiled code with one that is already patched is refused up front
    /// with both names instead of silently doing nothing.
    /// <para>
    /// <see cref="SharedBodyAliases"/> estimates how many other generated methods share a
    /// method's native body, from the xref ranges Il2CppInterop records.
    /// </para>
    /// </summary>
    internal static class NativeBodies
    {
        /// <summary>The native code address behind a method, or zero.</summary>
        internal static IntPtr Address(MethodBase m)
        {
            if (m == null) return IntPtr.Zero;
            try
            {
                // Only generated methods have this static pointer field; for other methods the
                // result is zero, meaning "cannot name it".
                var field = Il2CppInteropUtils.GetIl2CppMethodInfoPointerFieldForGeneratedMethod(m);
                if (field == null) return IntPtr.Zero;
                var info = (IntPtr)field.GetValue(null);
                // The first word of an IL2CPP MethodInfo is its code pointer, so methods folded
                // together read the same address.
                return info == IntPtr.Zero ? IntPtr.Zero : Marshal.ReadIntPtr(info);
            }
            catch { return IntPtr.Zero; }
        }

        /// <summary>
        /// Whether the method is a generated wrapper over native IL2CPP code (it has a method-info
        /// pointer field), as opposed to a managed or injected one.
        /// </summary>
        internal static bool IsIl2Cpp(MethodBase m)
        {
            try { return m != null && Il2CppInteropUtils.GetIl2CppMethodInfoPointerFieldForGeneratedMethod(m) != null; }
            catch { return false; }
        }

        /// <summary>
        /// Start building the xref index for the game's main assembly early, off the patch
        /// path, so <see cref="SharedBodyAliases"/> usually finds it finished.
        /// </summary>
        internal static void Prewarm()
        {
            // Best effort only: any failure here just leaves the index to be built on first use.
            try { IndexFor(typeof(Player).Assembly); } catch { }
        }

        /// <summary>
        /// How many <i>other</i> generated methods in the same assembly share this one's
        /// xref range, read from <see cref="CachedScanResultsAttribute"/>.
        ///
        /// Returns 0 when the attribute is missing, the range is empty, or the index is not
        /// ready within 20 seconds.
        /// </summary>
        internal static int SharedBodyAliases(MethodBase m)
        {
            try
            {
                var cs = m?.GetCustomAttribute<CachedScanResultsAttribute>(false);
                // Empty or inverted ranges are skipped here just as in BuildIndex, so every key
                // looked up can exist.
                if (cs == null || cs.XrefRangeEnd <= cs.XrefRangeStart) return 0;

                var task = IndexFor(m.DeclaringType.Assembly);
                // Blocks the caller up to 20 seconds; a timeout reads as no aliases, and a faulted
                // build throws into the catch and also returns 0.
                if (!task.Wait(TimeSpan.FromSeconds(20))) return 0;
                if (!task.Result.TryGetValue((cs.XrefRangeStart, cs.XrefRangeEnd), out var count)) return 0;
                // The count includes m itself.
                return Math.Max(0, count - 1);
            }
            catch { return 0; }
        }

        // ---------------------------------------------------------- xref index

        private static readonly object _lock = new object();
        private static readonly Dictionary<Assembly, Task<Dictionary<(int, int), int>>> _xrefIndex
            = new Dictionary<Assembly, Task<Dictionary<(int, int), int>>>();

        private static Task<Dictionary<(int, int), int>> IndexFor(Assembly asm)
        {
            lock (_lock)
            {
                // One task per assembly, cached for good and shared by concurrent callers; a
                // faulted task stays cached too.
                if (_xrefIndex.TryGetValue(asm, out var t)) return t;
                t = Task.Run(() => BuildIndex(asm));
                _xrefIndex[asm] = t;
                return t;
            }
        }

        /// <summary>Counts the methods in the assembly sharing each xref key.</summary>
        private static Dictionary<(int, int), int> BuildIndex(Assembly asm)
        {
            var idx = new Dictionary<(int, int), int>();
            Type[] types;
            try { types = SafeReflection.Types(asm); }
            catch (ReflectionTypeLoadException e)
            { types = e.Types.Where(t => t != null).ToArray(); }

            foreach (var t in types)
            {
                MethodBase[] ms;
                try
                {
                    // DeclaredOnly keeps inherited methods from being counted again under each
                    // subtype; constructors count as well.
                    ms = t.GetMethods(BindingFlags.Instance | BindingFlags.Static |
                                      BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                          .Cast<MethodBase>()
                          .Concat(t.GetConstructors(BindingFlags.Instance | BindingFlags.Static |
                                      BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                                   .Cast<MethodBase>())
                          .ToArray();
                }
                catch { continue; }
                foreach (var m in ms)
                {
                    CachedScanResultsAttribute cs;
                    try { cs = m.GetCustomAttribute<CachedScanResultsAttribute>(false); }
                    catch { continue; }
                    if (cs == null || cs.XrefRangeEnd <= cs.XrefRangeStart) continue;
                    var key = (cs.XrefRangeStart, cs.XrefRangeEnd);
                    // A missing key leaves n at 0, so the first method stores 1.
                    idx.TryGetValue(key, out var n);
                    idx[key] = n + 1;
                }
            }
            return idx;
        }

        // ---------------------------------------------------------- claims

        private sealed class Claim
        {
            public MethodBase Method;
            public string Owner;
            public int Count;
        }

        private static readonly Dictionary<IntPtr, Claim> _claims = new Dictionary<IntPtr, Claim>();
        /// <summary>Methods already scanned for foreign owners (see <see cref="SeedFromHarmony"/>).</summary>
        private static readonly HashSet<MethodBase> _seeded = new HashSet<MethodBase>();

        /// <summary>
        /// Import the methods other Harmony owners already patch into the claim table, once
        /// per method, so a patch on a method sharing their native code is refused.
        /// </summary>
        private static void SeedFromHarmony()
        {
            IEnumerable<MethodBase> all;
            try { all = HarmonyLib.Harmony.GetAllPatchedMethods().ToList(); }
            catch { return; }
            foreach (var m in all)
            {
                // Each method is scanned once; only the set is locked, so the address read happens
                // outside it.
                lock (_lock) { if (!_seeded.Add(m)) continue; }
                var addr = Address(m);
                if (addr == IntPtr.Zero) continue;
                var foreignOwner = "another mod";
                try
                {
                    var info = HarmonyLib.Harmony.GetPatchInfo(m);
                    if (info == null || info.Owners.Count == 0) continue;
                    foreignOwner = string.Join(", ", info.Owners);
                }
                catch { continue; }
                lock (_lock)
                {
                    // An existing claim wins, so seeding never overwrites a mod's own claim.
                    if (!_claims.ContainsKey(addr))
                        _claims[addr] = new Claim { Method = m, Owner = foreignOwner, Count = 1 };
                }
            }
        }

        /// <summary>
        /// Claim a method's native address for <paramref name="owner"/>. Returns false when
        /// a *different* method already owns it, and reports that method and its owner.
        /// </summary>
        internal static bool TryClaim(MethodBase m, string owner, out MethodBase conflict, out string conflictOwner)
        {
            conflict = null;
            conflictOwner = null;
            var addr = Address(m);
            if (addr == IntPtr.Zero) return true;            // cannot name it; do not block
            // Seeding first makes foreign patches applied since the last call visible to this
            // lookup.
            SeedFromHarmony();
            lock (_lock)
            {
                if (_claims.TryGetValue(addr, out var c))
                {
                    // The same method claiming again raises the count, while a different method at
                    // the same address is a fold.
                    if (!Same(c.Method, m)) { conflict = c.Method; conflictOwner = c.Owner; return false; }
                    c.Count++;
                    return true;
                }
                _claims[addr] = new Claim { Method = m, Owner = owner, Count = 1 };
                return true;
            }
        }

        /// <summary>Release one claim on a method's address.</summary>
        internal static void Release(MethodBase m)
        {
            var addr = Address(m);
            if (addr == IntPtr.Zero) return;
            lock (_lock)
            {
                // Only the claiming method can release; releasing an alias or an unclaimed method
                // changes nothing.
                if (_claims.TryGetValue(addr, out var c) && Same(c.Method, m))
                    if (--c.Count <= 0) { _claims.Remove(addr); _seeded.Remove(m); }
            }
        }

        /// <summary>
        /// The method that already claims <paramref name="m"/>'s native body, when that is a
        /// *different* method; null when there is no conflict.
        /// </summary>
        internal static MethodBase FoldedWith(MethodBase m, out string owner)
        {
            owner = null;
            var addr = Address(m);
            if (addr == IntPtr.Zero) return null;
            SeedFromHarmony();
            lock (_lock)
            {
                if (_claims.TryGetValue(addr, out var c) && !Same(c.Method, m))
                { owner = c.Owner; return c.Method; }
            }
            return null;
        }

        /// <summary>The mod that owns a claimed method's native body, if any.</summary>
        internal static string OwnerOf(MethodBase m)
        {
            var addr = Address(m);
            if (addr == IntPtr.Zero) return null;
            // Returns the owner of whatever method claims this address, not necessarily m itself.
            lock (_lock) return _claims.TryGetValue(addr, out var c) ? c.Owner : null;
        }

        /// <summary>A short label for a method, for reports.</summary>
        internal static string Name(MethodBase m)
            => m == null ? "?" : (m.DeclaringType?.Name + "." + m.Name);

        /// <summary>Same underlying method even when two separately obtained instances exist.</summary>
        internal static bool Same(MethodBase a, MethodBase b)
            => a == b ||
               (a != null && b != null && a.DeclaringType == b.DeclaringType &&
                a.MetadataToken == b.MetadataToken && a.Module == b.Module);
    }
}
