using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using BepInEx;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;
using Il2CppInterop.Runtime;

namespace SodApi;

/// <summary>
/// THE blame engine (shared by every fault collector): stack-frame -> declaring type -> mod,
/// hardened against Il2CppInterop's fake type names and the patch dispatcher's opaque DMD<> frames.
/// </summary>
internal static class DiagBlame
{
    /// <summary>
    /// This sentinel marks cached misses and is compared by reference.
    /// </summary>
    private static readonly DiagModTag NoMod = new DiagModTag("", "", false);
    private static readonly object _buildLock = new object();

    private sealed class Index
    {
        internal Dictionary<string, DiagModTag> Types;                 // dotted declaring-type full name -> owner
        internal Dictionary<Assembly, DiagModTag> Assemblies;          // assembly -> owner
        internal ConcurrentDictionary<string, DiagModTag> Frames;      // canonical frame -> owner (NoMod = negative)
        internal int Signature;
    }

    /// <summary>
    /// Volatile publishes a fully built Index to readers that take no lock.
    /// </summary>
    private static volatile Index _index;
    private static long _checkedAt;

    private static int Signature()
    {
        // Cheap: detects plugins loading/unloading and mod registration after
        // the first build — the lazy fallback if no Prewarm covered that moment.
        int loaded = 0;
        try { loaded = IL2CPPChainloader.Instance?.Plugins?.Count ?? 0; }
        catch { }
        // Packs both counts into one number, for example 3 plugins and 5 registered mods give 3 *
        // 4096 + 5 = 12293. Distinct pairs give distinct values only while the registry holds
        // fewer than 4096 mods.
        return loaded * 4096 + ModRegistry.All.Count;
    }

    /// <summary>
    /// Forces the next lookup to re-check the index signature instead of trusting the cached index.
    /// </summary>
    internal static void Invalidate()
    {
        Interlocked.Exchange(ref _checkedAt, 0);
    }

    /// <summary>
    /// Fire-and-forget index build (the assembly scan can take a few hundred ms) so
    /// steady-state fault classification is the O(1) cached path instead of the lazy build inside
    /// a stuttering frame / crash path.
    /// </summary>
    internal static void Prewarm()
    {
        Invalidate();
        // Runs on the thread pool, and build failures are swallowed.
        Task.Run(() => { try { Current(); } catch { } });
    }

    private static Index Current()
    {
        Index c = _index;
        long now = Stopwatch.GetTimestamp();
        // Within one second (Stopwatch.Frequency ticks) of the last check, the cached index is
        // returned without recomputing the signature. Invalidate sets the stamp to 0, which always
        // fails this test.
        if (c != null && now - Interlocked.Read(ref _checkedAt) < Stopwatch.Frequency) return c;
        // The stamp is set before the signature is computed, so concurrent callers during the next
        // second take the fast path instead of all re-checking.
        Interlocked.Exchange(ref _checkedAt, now);
        int sig = Signature();
        if (c != null && c.Signature == sig) return c;   // invalidated timer flips, no mods churned
        lock (_buildLock) // double-check: build once under the lock, not N times under a storm
        {
            if (_index != null && _index.Signature == sig) return _index;
            _index = Build(sig);
            return _index;
        }
    }

    private static Index Build(int sig)
    {
        var asms = new Dictionary<Assembly, DiagModTag>();
        Assembly kitAsm = typeof(Kit).Assembly;
        // The assembly is added first and every later source checks ContainsKey, so it always
        // keeps IsKit = true. Registry names likewise win over chainloader metadata, which wins
        // over file names.
        asms[kitAsm] = new DiagModTag("SOD API", "sodapi.core", true);
        foreach (ModContext ctx in ModRegistry.All)
        {
            if (ctx?.Assembly != null && !asms.ContainsKey(ctx.Assembly))
                asms[ctx.Assembly] = new DiagModTag(ctx.Name, ctx.Id, false);
        }
        try
        {
            var plugins = IL2CPPChainloader.Instance?.Plugins;
            List<PluginInfo> infos = null;
            // The plugin values are copied before iterating. If the copy throws, infos stays null
            // and the chainloader source is skipped.
            try { infos = plugins?.Values?.ToList(); }
            catch { }
            if (infos != null)
                foreach (PluginInfo info in infos) // safe copy: chainloader plugin list
                {
                    object inst = info?.Instance;
                    if (inst == null) continue;
                    Assembly a = inst.GetType().Assembly;
                    if (!asms.ContainsKey(a))
                        asms[a] = new DiagModTag(info.Metadata?.Name ?? a.GetName().Name, info.Metadata?.GUID, false);
                }
        }
        catch { }
        // Also any mod DLL sitting in BepInEx/plugins that hasn't booted yet (pre-launch faults).
        try
        {
            string root = Paths.PluginPath;
            foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
            {
                // Dynamic assemblies are skipped because they have no file location. Location can
                // also throw, in which case that assembly is skipped.
                if (asms.ContainsKey(a) || a.IsDynamic) continue;
                string loc;
                try { loc = a.Location; }
                catch { continue; }
                if (!string.IsNullOrEmpty(loc) && loc.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                    asms[a] = new DiagModTag(Path.GetFileName(loc), "", false);
            }
        }
        catch { }

        var types = new Dictionary<string, DiagModTag>(StringComparer.Ordinal);
        foreach (KeyValuePair<Assembly, DiagModTag> kv in asms)
        {
            Type[] ts;
            try { ts = SafeReflection.Types(kv.Key); }
            catch (ReflectionTypeLoadException rtle) { ts = rtle.Types; }
            catch { continue; }
            if (ts == null) continue;
            foreach (Type t in ts)
            {
                string key = t?.FullName;
                if (key == null) continue;
                // Nested types are keyed with '.' instead of '+', so "A.B+C" becomes "A.B.C" and
                // matches normalized frames.
                key = key.Replace('+', '.');
                // A type name that appears in several assemblies keeps the owner seen first.
                if (!types.ContainsKey(key)) types[key] = kv.Value;
            }
        }
        return new Index
        {
            Types = types,
            Assemblies = asms,
            Frames = new ConcurrentDictionary<string, DiagModTag>(StringComparer.Ordinal),
            Signature = sig
        };
    }

    internal static DiagModTag OfAssembly(Assembly asm)
    {
        if (asm == null) return null;
        return Current().Assemblies.TryGetValue(asm, out DiagModTag t) ? t : null;
    }

    /// <summary>
    /// Walk a normalized frame's dotted type path until a known declaring type resolves.
    /// Results, including misses, are memoized per frame (bounded).
    /// </summary>
    internal static DiagModTag OfFrame(string frame)
    {
        if (string.IsNullOrEmpty(frame)) return null;
        Index idx = Current();
        if (idx.Frames.TryGetValue(frame, out DiagModTag cached))
            return cached == NoMod ? null : cached;
        DiagModTag found = null;
        string name = frame;
        int dot = name.LastIndexOf('.');
        // Drops the method name first, then outer segments. For example, "A.B.C.Run" tries
        // "A.B.C", then "A.B", then "A". A leading dot ends the walk.
        while (dot > 0)
        {
            name = name.Substring(0, dot);
            if (idx.Types.TryGetValue(name, out found)) break;
            found = null;
            dot = name.LastIndexOf('.');
        }
        // Misses are stored as the NoMod sentinel so that a cached miss can be told apart from an
        // unseen frame. Caching stops near 8192 entries, and a rebuilt Index starts with an empty
        // memo.
        if (idx.Frames.Count < 8192) idx.Frames[frame] = found ?? NoMod; // bounded memo
        return found;
    }

    /// <summary>Canonical frame identity for a method (dotted type + method name, split nested types).</summary>
    internal static string FrameName(MethodBase m)
    {
        if (m == null) return "?";
        string t = m.DeclaringType?.FullName ?? m.DeclaringType?.Name ?? "?";
        return t.Replace('+', '.') + "." + m.Name;
    }

    /// <summary>
    /// One frame of any source, normalized for matching against both the mod index and IL2CPP's
    /// native trace: strips "at", parameter lists, [0x…] offsets, type arguments, turns "::" and ":"
    /// into ".", unwraps "DMD&lt;...&gt;" patch frames, and skips unclassifiable lines.
    /// </summary>
    internal static string NormalizeFrame(string raw, out bool patchMarker)
    {
        patchMarker = false;
        if (raw == null) return null;
        string f = raw.Trim();
        if (f.StartsWith("at ", StringComparison.Ordinal)) f = f.Substring(3).TrimStart();
        // Lines starting with '-' (such as stack separators), il2cpp or wrapper markers and
        // Rethrow lines carry no member and are dropped.
        if (f.Length == 0 || f[0] == '-' ||
            f.StartsWith("(il2cpp", StringComparison.Ordinal) ||
            f.StartsWith("(wrapper", StringComparison.Ordinal) ||
            f.StartsWith("Rethrow", StringComparison.Ordinal)) return null;
        if (f.StartsWith("DMD<", StringComparison.Ordinal))
        {
            int end = f.IndexOf('>');
            // A value of end <= 4 means nothing sits between "DMD<" and '>'.
            if (end <= 4) return null;
            patchMarker = true;
            // For example, "DMD<Foo::Bar>" gives "Foo.Bar". Trailing text after '>' is discarded.
            return f.Substring(4, end - 4).Replace("::", ".");
        }
        int lparen = f.IndexOf('(');
        // A parameter list takes precedence. The " [0x" offset form is only checked when there is
        // no '('.
        if (lparen > 0) f = f.Substring(0, lparen);                 // ".. F(int32,void*)"
        else
        {
            int off = f.IndexOf(" [0x", StringComparison.Ordinal); // ".. F [0x0004] in <hash>:0"
            if (off > 0) f = f.Substring(0, off);
        }
        f = f.TrimEnd();
        int lb = f.IndexOf('[');                                 // ".. F[int] (generic args)"
        if (lb > 0) f = f.Substring(0, lb);
        f = f.Replace("::", ".");
        int colon = f.IndexOf(':');
        // After "::" is handled, only the first single colon is turned into a dot, so
        // "Type:Method" becomes "Type.Method".
        if (colon > 0) f = f.Substring(0, colon) + "." + f.Substring(colon + 1);
        if (f.Length == 0 || f.IndexOf(' ') >= 0) return null;   // anything still weird -> skip, classify up/ down the trace
        return f;
    }

    internal static bool IsLoggingFrame(string f) =>
        f.StartsWith("UnityEngine.Debug", StringComparison.Ordinal) ||
        f.StartsWith("UnityEngine.Logger", StringComparison.Ordinal) ||
        f.StartsWith("Game.Log", StringComparison.Ordinal) ||
        f.StartsWith("BepInEx.Logging", StringComparison.Ordinal);

    // ---------- structured exception parsing (Il2CppException string and CLR stacks) ----------

    /// <summary>
    /// Parse any exception into headline type/message + normalized frames + suspicious patched-body
    /// marker + first (not majority) mod. <see cref="DiagParsedError.AddFrames"/>/<see cref="DiagParsedError.SetHeadline"/>/
    /// <see cref="DiagParsedError.Consider"/>/<see cref="DiagParsedError.Finish"/> let the native-trace collector supplement the
    /// same class before producing a report.
    /// </summary>
    internal static DiagParsedError FromException(Exception ex)
    {
        var p = new DiagParsedError();
        ex = Guard.Unwrap(ex);
        if (ex == null) return p;
        string msg = ex.Message ?? "";
        if (ex is Il2CppException) // il2cpp text: "Il2CppSystem.X: message" then "\tat ..." lines
        {
            int nl = msg.IndexOf('\n');
            p.SetHeadline(nl > 0 ? msg.Substring(0, nl) : msg, "Il2CppException");
            // Only lines starting with "at" count as frames, so the headline and other text lines
            // are skipped.
            p.AddFrames(msg.Split('\n'), requireAt: true); // Il2CppInterop-translated il2cpp frames
        }
        else
        {
            p.Type = ex.GetType().Name;
            p.Message = DiagParsedError.Cap(p.Type + ": " + FirstLine(msg), 300);
        }
        try
        {
            StackFrame[] sfs = new StackTrace(ex, false).GetFrames();
            if (sfs != null)
                foreach (StackFrame sf in sfs)
                {
                    MethodBase m;
                    try { m = sf.GetMethod(); }
                    catch { continue; }
                    if (m == null) continue;
                    if (m.DeclaringType == null || m.Name.StartsWith("DMD<", StringComparison.Ordinal))
                    {
                        // Patch bodies are dynamic methods: ask Harmony for the original
                        // method the frame stands in for and record it as patched.
                        try
                        {
                            MethodBase orig = Harmony.GetOriginalMethodFromStackframe(sf);
                            // Only the first patched original is kept. The patch body itself is
                            // never added to Frames or blamed.
                            if (orig != null && orig != m) { if (p.Patched == null) p.Patched = FrameName(orig); continue; }
                        }
                        catch { }
                        // Unresolvable patch body: the DMD name usually still carries the
                        // original member, which is recorded as the patched frame.
                        if (m.Name.StartsWith("DMD<", StringComparison.Ordinal))
                        {
                            string nm = NormalizeFrame(m.Name, out _);
                            if (nm == null) continue;
                            if (p.Patched == null) p.Patched = nm;
                            continue;
                        }
                        if (m.DeclaringType == null) continue;
                    }
                    string name = FrameName(m);
                    p.Frames.Add(name);
                    // CLR frames are classified by their real assembly instead of the type-name
                    // walk used for text frames.
                    p.Consider(name, OfAssembly(m.DeclaringType?.Assembly));
                }
        }
        catch { }
        p.Finish();
        return p;
    }

    internal static string FirstLine(string s) =>
        string.IsNullOrEmpty(s) ? "" : (s.IndexOf('\n') is var i && i >= 0 ? s.Substring(0, i) : s).TrimEnd('\r');
}

/// <summary>Parsed exception result shared by fault reporters.</summary>
internal sealed class DiagParsedError
{
    internal string Type = "Error";
    internal string Message = "";
    internal readonly List<string> Frames = new List<string>();
    internal string Patched;      // first frame flagged as a suspicious patched body
    internal DiagModTag Mod;      // first mod frame top-down = the prime suspect
    internal string ModFrame;
    private string _kitFrame;     // first SOD API frame: the interception layer itself
    private bool _finished;       // Finish promotes _kitFrame to Mod once (safe for incremental reuse)

    /// <summary>
    /// For example, a 305-character string with n = 300 becomes 300 characters plus "...".
    /// </summary>
    internal static string Cap(string s, int n) => (s ?? "").Length <= n ? (s ?? "") : s.Substring(0, n) + "...";

    internal void SetHeadline(string headline, string fallbackType)
    {
        string h = (headline ?? "").Trim();
        if (h.StartsWith("Il2CppInterop.Runtime.Il2CppException: ", StringComparison.Ordinal))
            h = h.Substring("Il2CppInterop.Runtime.Il2CppException: ".Length);
        int sep = h.IndexOf(": ", StringComparison.Ordinal);
        string t = sep > 0 ? h.Substring(0, sep) : h;
        // Types that are empty, contain spaces or are over 120 characters fall back. Otherwise
        // only the last segment is kept, so "Il2CppSystem.NullReferenceException" becomes
        // "NullReferenceException".
        if (t.Length == 0 || t.IndexOf(' ') >= 0 || t.Length > 120) t = fallbackType;
        else
        {
            int dot = t.LastIndexOf('.');
            if (dot >= 0) t = t.Substring(dot + 1);
        }
        Type = t;
        Message = Cap(h, 300);
    }

    internal void AddFrames(IEnumerable<string> lines, bool requireAt)
    {
        foreach (string raw in lines)
        {
            if (raw == null) continue;
            if (requireAt && !raw.TrimStart().StartsWith("at ", StringComparison.Ordinal)) continue;
            string n = DiagBlame.NormalizeFrame(raw, out bool pm);
            if (n == null) continue;
            if (pm) { if (Patched == null) Patched = n; continue; }
            if (DiagBlame.IsLoggingFrame(n)) continue;
            // Only consecutive duplicates are dropped. A repeat further down the trace is kept.
            if (Frames.Count > 0 && Frames[Frames.Count - 1] == n) continue; // native trace often repeats CLR members
            Frames.Add(n);
            Consider(n, DiagBlame.OfFrame(n));
        }
    }

    /// <summary>
    /// First mod frame top-down wins; SOD API's own interception frames are only remembered
    /// and win when no other mod is in the trace (see <see cref="Finish"/>).
    /// </summary>
    internal void Consider(string frame, DiagModTag tag)
    {
        // Once a mod is set, later frames never change it, so the first frame top-down wins.
        if (tag == null || Mod != null) return;
        if (tag.IsKit) { if (_kitFrame == null) _kitFrame = frame; return; }
        Mod = tag;
        ModFrame = frame;
    }

    internal void Finish()
    {
        // Finish is idempotent, so the native-trace collector can call it again after adding
        // frames.
        if (_finished) return;
        _finished = true;
        if (Mod == null && _kitFrame != null)
        {
            Mod = new DiagModTag("SOD API", "sodapi.core", true);
            ModFrame = _kitFrame;
        }
    }

    internal string SiteText()
    {
        // With no frames, only the patched member can be shown, or nothing at all.
        if (Frames.Count == 0) return Patched == null ? "" : Patched + " [patched]";
        var sb = new StringBuilder();
        // At most the top 4 frames are joined with " <- ".
        int n = Math.Min(4, Frames.Count);
        for (int i = 0; i < n; i++)
        {
            if (i > 0) sb.Append(" <- ");
            sb.Append(Frames[i]);
        }
        return sb.ToString();
    }
}
