using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using UnityEngine;

namespace SodApi
{
    /// <summary>Expands a <c>LocalizedText</c> over the wire: every tongue the game's registry knows
    /// plus extras a translator may add, keyed by language NAME. Each value is capped in length.</summary>
    internal static class TextWire
    {
        private const int MaxLen = 600;
        private static readonly string[] Extra =
            { "Italian", "Polish", "Korean", "Portuguese", "Turkish", "Ukrainian", "Czech", "Dutch" };

        internal static Dictionary<string, string> Pack(LocalizedText t)
        {
            var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // A null text still sends an English entry, so the receiver always finds one.
            if (t == null) { d["English"] = ""; return d; }
            d["English"] = Cap(t.Resolve("English"));
            foreach (var name in TextRegistry.Languages) TryAdd(d, t, name);
            foreach (var name in TextRegistry.BuiltInLanguages) TryAdd(d, t, name);
            foreach (var name in Extra) TryAdd(d, t, name);
            // The current language goes last; it is only added if none of the lists above already
            // covered it.
            TryAdd(d, t, TextRegistry.Language);
            return d;
        }

        private static void TryAdd(Dictionary<string, string> d, LocalizedText t, string lang)
        {
            // The first source to add a language wins, and the case-insensitive keys stop
            // "english" from duplicating "English".
            if (string.IsNullOrEmpty(lang) || d.ContainsKey(lang)) return;
            if (t.HasTranslation(lang)) d[lang] = Cap(t.Resolve(lang));
        }

        internal static LocalizedText Unpack(Dictionary<string, string> d)
        {
            // A null or empty map unpacks to empty text rather than null.
            if (d == null || d.Count == 0) return new LocalizedText("");
            d.TryGetValue("English", out var en);
            var t = new LocalizedText(Cap(en ?? ""));
            int n = 0;
            foreach (var kv in d)
            {
                // n runs from 0 to 24, so at most 25 entries are read, the English entry counted
                // among them. Later entries are dropped whatever they hold.
                if (n++ > 24) break;
                // English is already the plain text, and null values would carry no translation.
                if (string.Equals(kv.Key, "English", StringComparison.OrdinalIgnoreCase) || kv.Value == null) continue;
                t.With(kv.Key, Cap(kv.Value));
            }
            return t;
        }

        /// <summary>
        /// Values over 600 characters are cut, so a 700-character string arrives as its first 600.
        /// </summary>
        internal static string Cap(string s) => s == null ? "" : (s.Length <= MaxLen ? s : s.Substring(0, MaxLen));
    }

    /// <summary>
    /// A UI design: an interface a creator describes in JSON — for a computer screen, a floating
    /// window, or a piece of overlay — instead of building one widget at a time.<para/>
    /// On disk next to the DLL, so a creator edits the JSON and the screen updates without a loader
    /// restart; a monospace text editor is all the tool they need. The model is <see cref="DesignNode"/>.
    /// </summary>
    public sealed class UiDesign
    {
        // ---- disk files: one watcher for every design that was loaded from a file --------------

        private static readonly List<UiDesign> _watched = new List<UiDesign>();
        private static bool _ticking;
        /// <summary>Re-read a design's JSON when its file changes (default on). A broken file keeps
        /// the current layout and logs why — a typo never takes the screen down.</summary>
        public static bool HotReload { get; set; } = true;

        public string Name { get; private set; } = "design";
        public OverlayLayer Layer { get; private set; } = OverlayLayer.Window;
        public IReadOnlyList<string> Ids { get; private set; } = Array.Empty<string>();
        public UiDesignTarget Target { get; private set; }
        public bool Modal { get; private set; }
        private DateTime _stamp;
        internal DesignNode Root;

        internal UiDesign(ModContext mod, string path)
        {
            Mod = mod;
            Path = path;
        }

        /// <summary>The file it came from, or <c>null</c> for a design parsed from a string.</summary>
        public string Path { get; }
        public ModContext Mod { get; }
        /// <summary>Raised once per successful <see cref="Reload"/>, after every open view has been
        /// rebuilt. Use it to push live data into the freshly built widgets.</summary>
        public event Action Reloaded;
        /// <summary>The reason the last load or reload failed; <c>null</c> when the design is good.</summary>
        public string Error { get; private set; }

        /// <summary>
        /// GetCallingAssembly must see the mod that called Parse; if this method were inlined, the
        /// caller's caller would be reported instead, and the design would be credited to the wrong
        /// mod.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static UiDesign Parse(string json)
        {
            var d = new UiDesign(ModRegistry.ForAssembly(Assembly.GetCallingAssembly()), null);
            if (!d.Read(json, out var why))
                throw new FormatException("SOD UI design: " + why);
            return d;
        }

        /// <summary>The design at <paramref name="path"/> (absolute, or next to the mod DLL). On a
        /// missing or broken file it returns a design with <see cref="Error"/> set and an empty
        /// panel — the screen opens, the log says why. Designs embedded in the DLL
        /// (<c>ManifestResourceStream</c>, matched by file name) are used when no file is found.</summary>
        internal static UiDesign Load(ModContext mod, string path)
        {
            string resolved = Resolve(mod, path);
            var d = new UiDesign(mod, resolved);
            string json = null;
            if (resolved != null && File.Exists(resolved))
            {
                try { json = File.ReadAllText(resolved); d._stamp = File.GetLastWriteTimeUtc(resolved); }
                catch (Exception e) { d.Error = "read failed: " + e.Message; }
            }
            else
            {
                json = Embedded(mod, path);
            }

            if (json == null)
            {
                // ??= keeps a read-failure message set above, instead of replacing it with "not
                // found".
                d.Error ??= "file '" + path + "' not found next to the mod DLL or as an embedded resource";
                mod.Log.Warning("UI design: " + d.Error + ".");
                // An empty panel stands in, so Show still opens something while Error carries the
                // reason.
                d.Root = new DesignNode { Type = "panel", Children = new List<DesignNode>() };
            }
            else if (!d.Read(json, out var why))
            {
                d.Error = why;
                mod.Log.Warning("UI design '" + path + "': " + why);
                d.Root = new DesignNode { Type = "panel", Children = new List<DesignNode>() };
            }

            // Only designs backed by an existing file are watched. Embedded or missing designs
            // never hot-reload.
            if (resolved != null && File.Exists(resolved))
            {
                lock (_watched)
                {
                    _watched.Add(d);
                    // A single one-second timer serves every watched design. The flag is read and
                    // set under the same lock, so concurrent loads never start a second timer.
                    if (!_ticking)
                    {
                        _ticking = true;
                        Kit.Self.Ticks.Every(1.0, "UI design hot reload", Watch);
                    }
                }
            }
            return d;
        }

        private static string Resolve(ModContext mod, string path)
        {
            if (string.IsNullOrEmpty(path)) return null;
            // A null PluginDir counts as empty, so the relative path is used as it stands. A path
            // Path can't handle yields null, which Load then reports as not found.
            try { return System.IO.Path.IsPathRooted(path) ? path : System.IO.Path.Combine(mod.PluginDir ?? "", path); }
            catch { return null; }
        }

        private static string Embedded(ModContext mod, string path)
        {
            try
            {
                var asm = mod.Assembly;
                if (asm == null) return null;
                // "ui/main.json" becomes "ui.main.json" to match resource names such as
                // "X.ui.main.json". Failing that, any resource ending in ".main.json" matches, and
                // the first one enumerated wins.
                string want = path.Replace('\\', '.').Replace('/', '.');
                string file = System.IO.Path.GetFileName(path);
                foreach (var name in asm.GetManifestResourceNames())
                {
                    if (!(name.EndsWith(want, StringComparison.OrdinalIgnoreCase) ||
                          name.EndsWith("." + file, StringComparison.OrdinalIgnoreCase))) continue;
                    using var s = asm.GetManifestResourceStream(name);
                    if (s == null) continue;
                    using var r = new StreamReader(s);
                    return r.ReadToEnd();
                }
            }
            catch { }
            return null;
        }

        private static void Watch()
        {
            if (!HotReload) return;
            UiDesign[] all;
            // The list is copied under the lock so Reload and its handlers run without holding it;
            // Load can add designs meanwhile.
            lock (_watched) all = _watched.ToArray();
            foreach (var d in all)
            {
                try
                {
                    if (!File.Exists(d.Path)) continue;
                    DateTime t = File.GetLastWriteTimeUtc(d.Path);
                    // The stamp is stored before Reload runs. A broken save is therefore tried
                    // once, not on every tick, until the file changes again.
                    if (t == d._stamp) continue;
                    d._stamp = t;
                    d.Reload();
                }
                catch { }
            }
        }

        /// <summary>Re-read the file. A broken file keeps the layout on screen and logs why; every
        /// open view rebuilds.</summary>
        public bool Reload()
        {
            // Designs parsed from a string have no file to re-read.
            if (Path == null) return false;
            string json;
            try { json = ReadShared(Path); }
            catch (Exception e) { Error = "read failed: " + e.Message; return false; }
            if (!Read(json, out var why))
            {
                Error = why;
                Mod.Log.Warning("UI design '" + System.IO.Path.GetFileName(Path) + "' not reloaded: " + why);
                return false;
            }
            Error = null;
            Mod.Log.Info("UI design '" + Name + "' reloaded from " + System.IO.Path.GetFileName(Path) + ".");
            // Views rebuild before Reloaded fires, so handlers push data into the new widgets, not
            // the old ones.
            foreach (var v in LiveViews()) v.Rebuild();
            // The delegate is copied once so a handler unsubscribing concurrently can't null it
            // between the check and the call.
            var changed = Reloaded;
            if (changed != null) Mod.Site("UI design reloaded").Invoke(changed);
            return true;
        }

        /// <summary>Read a file another process may be writing: a few retries past a sharing
        /// violation before the error surfaces.</summary>
        private static string ReadShared(string path)
        {
            for (int tries = 0; ; tries++)
                try
                {
                    // ReadWrite and Delete sharing let the read succeed while an editor still has
                    // the file open or is replacing it.
                    using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                    using var sr = new StreamReader(fs);
                    return sr.ReadToEnd();
                }
                catch (IOException) when (tries < 3) { Thread.Sleep(30); }
        }

        // ---- live views: the screens currently showing this design -----------------------------

        private readonly List<WeakReference<DesignView>> _views = new List<WeakReference<DesignView>>();

        internal List<DesignView> LiveViews()
        {
            var list = new List<DesignView>();
            lock (_views)
            {
                // The list is walked backwards so RemoveAt doesn't skip entries; collected and
                // closed views are pruned here.
                for (int i = _views.Count - 1; i >= 0; i--)
                    if (_views[i].TryGetTarget(out var v) && v.IsOpen) list.Add(v);
                    else _views.RemoveAt(i);
            }
            return list;
        }

        internal void Track(DesignView v) { lock (_views) _views.Add(new WeakReference<DesignView>(v)); }

        // ---- Read ------------------------------------------------------------------------------

        private bool Read(string json, out string error)
        {
            // Everything is built into locals and copied to the properties only at the end. A
            // failed parse therefore leaves the previous Name, Root, Ids and other fields in
            // place, so a broken file keeps the current layout on screen.
            error = null;
            try
            {
                using var doc = JsonDocument.Parse(json ?? "", new JsonDocumentOptions
                { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip });
                var root = doc.RootElement;
                if (root.ValueKind != JsonValueKind.Object)
                { error = "the root must be a JSON object"; return false; }

                string fmt = Str(root, "format");
                // A missing "format" is accepted; only a present one that lacks the "sod-ui/"
                // prefix is rejected.
                if (fmt != null && !fmt.StartsWith("sod-ui/", StringComparison.OrdinalIgnoreCase))
                { error = "unknown format '" + fmt + "'"; return false; }

                string target = Str(root, "target");
                // Anything other than "computer" or "pc", including no target at all, means
                // Overlay.
                var where = (string.Equals(target, "computer", StringComparison.OrdinalIgnoreCase) ||
                             string.Equals(target, "pc", StringComparison.OrdinalIgnoreCase))
                    ? UiDesignTarget.Computer : UiDesignTarget.Overlay;

                var node = new DesignNode { Type = "root", X = 0, Y = 0, W = 1, H = 1, Children = new List<DesignNode>() };
                var ids = new List<string>();
                if (root.TryGetProperty("elements", out var children) && children.ValueKind == JsonValueKind.Array)
                    foreach (var e in children.EnumerateArray())
                    {
                        var c = DesignNode.Parse(e, ids, 0);
                        if (c != null) node.Children.Add(c);
                    }

                bool hasInteractive = node.HasInteractive();
                // Without "name", a file "ui/main.json" gives "main", and a string-parsed design
                // gives "design".
                string name = Str(root, "name") ?? (Path != null ? System.IO.Path.GetFileNameWithoutExtension(Path) : "design");
                var target0 = where;
                // A non-boolean "modal" counts as missing. The default is modal exactly when some
                // element is interactive.
                bool modal = root.TryGetProperty("modal", out var m)
                             && (m.ValueKind == JsonValueKind.True || m.ValueKind == JsonValueKind.False)
                    ? m.GetBoolean() : hasInteractive;
                // An unknown or missing layer falls back to Window for interactive designs and to
                // Hud otherwise.
                OverlayLayer lay = Enum.TryParse(Str(root, "layer") ?? "", true, out OverlayLayer l)
                    ? l : (hasInteractive ? OverlayLayer.Window : OverlayLayer.Hud);

                Name = name;
                Target = target0;
                Modal = modal;
                Layer = lay;
                Root = node;
                Ids = ids;
                return true;
            }
            catch (JsonException e) { error = "not valid JSON: " + e.Message; return false; }
            catch (Exception e) { error = Guard.Unwrap(e).Message; return false; }
        }

        internal static string Str(JsonElement e, string name)
        {
            return e.ValueKind == JsonValueKind.Object
                   && e.TryGetProperty(name, out var v)
                   && v.ValueKind == JsonValueKind.String
                ? v.GetString()
                : null;
        }

        // ---- Show ------------------------------------------------------------------------------

        /// <summary>Open this design as an overlay on the design's layer. While a view of this design
        /// is still open, a repeat call brings that one to the front instead of opening another.</summary>
        public UiView Show()
        {
            if (Target != UiDesignTarget.Overlay)
                throw new InvalidOperationException("UI design '" + Name + "' is made for computers; show it with ComputerScreen.Show.");
            // One overlay per design: a repeat Show brings the open window to the front.
            foreach (var v in LiveViews())
                if (v is UiView prior && prior.Canvas != null && prior.Canvas.IsAlive)
                {
                    prior.Visible = true;
                    prior.Canvas.BringToFront();
                    return prior;
                }
            var canvas = OverlayService.Create(Mod, "design:" + Name, Layer, null);
            var view = new UiView(this, canvas.Root, canvas);
            view.Open();
            return view;
        }

        /// <summary>Build the design into a panel you already placed — a companion window, a region
        /// of a settings page.</summary>
        public UiView Show(RectTransform parent)
        {
            if (Target != UiDesignTarget.Overlay)
                throw new InvalidOperationException("UI design '" + Name + "' is made for computers; show it with ComputerScreen.Show.");
            // The parent is checked before a view is built, so a destroyed panel fails at once
            // rather than during Open.
            if (!parent.IsAlive()) throw new ArgumentException("The parent is null or destroyed.", nameof(parent));
            var view = new UiView(this, parent, null);
            view.Open();
            return view;
        }

        public override string ToString() => "UiDesign(" + Name + ", " + Target + (Error != null ? ", error: " + Error : "") + ")";
    }

    /// <summary>One node of a design, with everything a view needs. A reload builds a fresh tree
    /// and the views rebuild against it.</summary>
    internal sealed class DesignNode
    {
        internal static readonly HashSet<string> Types = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        { "panel", "window", "label", "text", "button", "icon", "field", "checkbox", "slider", "dropdown", "list", "progress", "image" };

        internal string Type, Id, Anchor, Format, Placeholder, Sprite, Action, ValueStr;
        internal float X, Y, W = 1, H = 1, Max = 1, Min, Step, RowHeight;
        internal float? Size, ValueNum;
        internal bool? ValueBool, Bold;
        internal bool Visible = true, Close = true, Enabled = true;
        internal string Align, Color, TextColor;
        internal LocalizedText Text, Title;
        internal List<LocalizedText> Options, Rows;
        internal List<DesignNode> Children;

        internal bool HasInteractive()
        {
            switch (Type)
            {
                case "button": case "slider": case "window": case "icon": case "field":
                case "checkbox": case "dropdown": return true;
            }
            // A list counts as interactive only when it has both rows and at least one child.
            if (Type == "list" && Rows != null && Children != null && Children.Count > 0) return true;
            if (Children != null) foreach (var c in Children) if (c.HasInteractive()) return true;
            return false;
        }

        internal static DesignNode Parse(JsonElement e, List<string> ids, int depth)
        {
            if (e.ValueKind != JsonValueKind.Object) return null;
            // The top level is depth 0, so 25 levels of nesting pass and the 26th fails the whole
            // design.
            if (depth > 24) throw new FormatException("elements are nested too deep");
            string type = (UiDesign.Str(e, "type") ?? "").ToLowerInvariant();
            // A missing or non-string type becomes "" and is rejected like any unknown type.
            // Accepted types are stored in lower case, which the case-sensitive switch in
            // HasInteractive relies on.
            if (!Types.Contains(type)) throw new FormatException("unknown element type '" + type + "'");

            var n = new DesignNode { Type = type };
            n.Id = UiDesign.Str(e, "id");
            // One id list spans the whole tree, so a duplicate anywhere fails the design. Empty
            // ids are never tracked.
            if (!string.IsNullOrEmpty(n.Id) && ids != null)
            {
                if (ids.Contains(n.Id)) throw new FormatException("two elements have the id '" + n.Id + "'");
                ids.Add(n.Id);
            }
            n.X = Num(e, "x", 0); n.Y = Num(e, "y", 0); n.W = Num(e, "w", 1); n.H = Num(e, "h", 1);
            n.Anchor = UiDesign.Str(e, "anchor");
            n.Text = Txt(e, "text");
            n.Title = Txt(e, "title");
            n.Placeholder = UiDesign.Str(e, "placeholder");
            if (e.TryGetProperty("size", out var z) && z.ValueKind == JsonValueKind.Number) n.Size = (float)z.GetDouble();
            n.Align = UiDesign.Str(e, "align");
            if (e.TryGetProperty("bold", out var b) && (b.ValueKind == JsonValueKind.True || b.ValueKind == JsonValueKind.False))
                n.Bold = b.GetBoolean();
            n.Color = UiDesign.Str(e, "color");
            n.TextColor = UiDesign.Str(e, "textColor");
            n.Sprite = UiDesign.Str(e, "sprite");
            n.Action = UiDesign.Str(e, "action");
            n.Format = UiDesign.Str(e, "format");
            n.Min = Num(e, "min", 0); n.Max = Num(e, "max", 1); n.Step = Num(e, "step", 0); n.RowHeight = Num(e, "rowHeight", 0);
            n.Visible = Bool(e, "visible", true);
            n.Enabled = Bool(e, "enabled", true);
            n.Close = Bool(e, "close", true);
            // A null, array or object value sets none of the three value fields.
            if (e.TryGetProperty("value", out var v))
                switch (v.ValueKind)
                {
                    case JsonValueKind.True:
                    case JsonValueKind.False: n.ValueBool = v.GetBoolean(); break;
                    case JsonValueKind.Number: n.ValueNum = (float)v.GetDouble(); break;
                    case JsonValueKind.String: n.ValueStr = v.GetString(); break;
                }
            n.Options = TxtList(e, "options");
            n.Rows = TxtList(e, "rows");
            if (e.TryGetProperty("children", out var ch) && ch.ValueKind == JsonValueKind.Array)
            {
                n.Children = new List<DesignNode>();
                foreach (var c in ch.EnumerateArray())
                {
                    var cn = Parse(c, ids, depth + 1);
                    if (cn != null) n.Children.Add(cn);
                }
            }
            return n;
        }

        private static float Num(JsonElement e, string name, float dflt)
            => e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number ? (float)v.GetDouble() : dflt;
        private static bool Bool(JsonElement e, string name, bool dflt)
            => e.TryGetProperty(name, out var v) && (v.ValueKind == JsonValueKind.True || v.ValueKind == JsonValueKind.False) ? v.GetBoolean() : dflt;
        internal static LocalizedText Txt(JsonElement e, string name)
            => e.TryGetProperty(name, out var v) ? TextOf(v) : null;

        /// <summary>A JSON value as a <c>LocalizedText</c>: a string is verbatim, an object maps
        /// language codes (or names) to values. The English value is the plain text, the others
        /// are translations; without English the first translation serves as the plain text.</summary>
        internal static LocalizedText TextOf(JsonElement v)
        {
            if (v.ValueKind == JsonValueKind.String) return new LocalizedText(v.GetString() ?? "");
            if (v.ValueKind != JsonValueKind.Object) return null;
            string plain = null;
            var extra = new List<(string Lang, string Value)>();
            foreach (var p in v.EnumerateObject())
            {
                // Non-string values are skipped, so a language mapped to a number simply has no
                // translation.
                if (p.Value.ValueKind != JsonValueKind.String) continue;
                string lang = ModText.LanguageOf(p.Name);
                // If several keys resolve to English, the last one wins.
                if (TextRegistry.IsEnglish(lang)) plain = p.Value.GetString();
                else extra.Add((lang, p.Value.GetString()));
            }
            // For {"de": "Hallo"} with no English key, "Hallo" becomes the plain text and also
            // stays as the "de" translation.
            return new LocalizedText(plain ?? (extra.Count > 0 ? extra[0].Value : ""), extra.ToArray());
        }

        private static List<LocalizedText> TxtList(JsonElement e, string name)
        {
            if (!e.TryGetProperty(name, out var v) || v.ValueKind != JsonValueKind.Array) return null;
            var l = new List<LocalizedText>();
            foreach (var o in v.EnumerateArray())
            {
                var t = TextOf(o);
                if (t != null) l.Add(t);
            }
            return l;
        }
    }
}
