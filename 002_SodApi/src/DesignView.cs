using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace SodApi
{
    /// <summary>
    /// One open instance of a <see cref="UiDesign"/> shown on the screen. Handlers are attached
    /// here, by element id.
    /// </summary>
    public abstract class DesignView
    {
        /// <summary>Attaches a click handler to <paramref name="id"/>.</summary>
        public DesignView On(string id, Action onClick)      { Clicks[id] = onClick;       Bind(id); return this; }

        /// <summary>Attaches a toggle handler to <paramref name="id"/> (true = on).</summary>
        public DesignView OnToggle(string id, Action<bool> handler) { Toggles[id] = handler; Bind(id); return this; }

        /// <summary>Attaches a slider handler to <paramref name="id"/>.</summary>
        public DesignView OnSlide(string id, Action<float> handler) { Slides[id] = handler;  Bind(id); return this; }

        /// <summary>Attaches a dropdown handler to <paramref name="id"/> (the picked index).</summary>
        public DesignView OnPick(string id, Action<int> handler)    { Picks[id] = handler;   Bind(id); return this; }

        /// <summary>Attaches a submit handler to <paramref name="id"/>.</summary>
        public DesignView OnSubmit(string id, Action<string> handler) { Submits[id] = handler; Bind(id); return this; }

        /// <summary>
        /// Attaches a typing handler to <paramref name="id"/> - fires on every edit of a text
        /// input (and the current value is kept in sync for <see cref="GetText"/> reads), so there
        /// is no need for a "Read fields" button.
        /// </summary>
        public DesignView OnTyping(string id, Action<string> handler) { Typed[id] = handler; Bind(id); return this; }

        /// <summary>The design this view shows.</summary>
        public UiDesign Design { get; }

        /// <summary>The owning mod.</summary>
        public ModContext Mod => Design.Mod;

        /// <summary>True until <see cref="Close"/> is called.</summary>
        public bool IsOpen { get; internal set; }

        /// <summary>Fires (in the owning mod's context) after the view has been rebuilt, so the
        /// mod can refill dynamic text from its own state.</summary>
        public event Action Rebuilt;

        /// <summary>Fires (in the owning mod's context) when the view is closed - lets the mod
        /// reset whatever state the view owns.</summary>
        public event Action Closed;

        /// <summary>Sets the text of an element.</summary>
        public void SetText(string id, LocalizedText text)      { Texts[id] = text; Apply(id); }

        /// <summary>Sets the value of a text / number / toggle / slider / dropdown element.</summary>
        public void SetValue(string id, object value)           { Values[id] = value; Apply(id); }

        /// <summary>Shows or hides an element.</summary>
        public void SetVisible(string id, bool visible)         { Shown[id] = visible; Apply(id); }

        /// <summary>Enables or disables an element.</summary>
        public void SetEnabled(string id, bool enabled)         { Enabled[id] = enabled; Apply(id); }

        /// <summary>Replaces the options of a dropdown.</summary>
        public void SetOptions(string id, IEnumerable<LocalizedText> options)
        {
            // The options are copied, so later changes to the caller's sequence do not reach the
            // dropdown. Null gives an empty list.
            OptionSets[id] = new List<LocalizedText>(options ?? Array.Empty<LocalizedText>());
            Apply(id);
        }

        /// <summary>Reads the current text of an element.</summary>
        public string GetText(string id)   => ReadValue(id) as string ?? "";

        /// <summary>Reads the current value of a toggle.</summary>
        public bool GetBool(string id)     => ReadValue(id) is bool b && b;

        /// <summary>Reads the current value of a number, slider or dropdown index.</summary>
        public float GetNumber(string id)  => ReadValue(id) switch { float f => f, int i => i, _ => 0f };

        /// <summary>Returns true when the design has an element with the id.</summary>
        public bool Has(string id)         => id != null && Elements.ContainsKey(id);

        /// <summary>Every element id of the design.</summary>
        public IEnumerable<string> Ids     => Elements.Keys;

        /// <summary>Closes the view (destroying its elements) and fires <see cref="Closed"/>
        /// when it was open.</summary>
        public void Close()
        {
            if (!IsOpen) return;
            // IsOpen is cleared before Teardown and the Closed event, so a nested or second Close
            // returns early and Closed fires at most once per open.
            IsOpen = false;
            Teardown(final: true);
            var handler = Closed;
            if (handler != null) Mod.Site("UI design closed").Invoke(handler);
        }

        // -------------------------------------------------------------- internals

        /// <summary>Click handlers, by element id.</summary>
        internal readonly Dictionary<string, Action> Clicks = new Dictionary<string, Action>();

        /// <summary>
        /// Each id holds one handler per kind; attaching again replaces the earlier handler.
        /// </summary>
        internal readonly Dictionary<string, Action<bool>>   Toggles = new Dictionary<string, Action<bool>>();
        internal readonly Dictionary<string, Action<float>>  Slides  = new Dictionary<string, Action<float>>();
        internal readonly Dictionary<string, Action<int>>    Picks   = new Dictionary<string, Action<int>>();
        internal readonly Dictionary<string, Action<string>> Submits = new Dictionary<string, Action<string>>();
        internal readonly Dictionary<string, Action<string>> Typed   = new Dictionary<string, Action<string>>();

        /// <summary>
        /// This state is kept on the view rather than on the controls, so it outlives Teardown and
        /// is reapplied after a rebuild.
        /// </summary>
        internal readonly Dictionary<string, LocalizedText>      Texts      = new Dictionary<string, LocalizedText>();
        internal readonly Dictionary<string, object>             Values     = new Dictionary<string, object>();
        internal readonly Dictionary<string, bool>               Shown      = new Dictionary<string, bool>();
        internal readonly Dictionary<string, bool>               Enabled    = new Dictionary<string, bool>();
        internal readonly Dictionary<string, List<LocalizedText>> OptionSets = new Dictionary<string, List<LocalizedText>>();

        /// <summary>Live controls, by element id - built in <see cref="Build"/>.</summary>
        internal readonly Dictionary<string, object> Elements = new Dictionary<string, object>();

        internal DesignView(UiDesign design) => Design = design;

        internal void Open()
        {
            // IsOpen is set before Build, so a Rebuild or Close reached during the build is not
            // skipped by its guard.
            IsOpen = true;
            Design.Track(this);
            Build();
        }

        /// <summary>Tears the controls down and builds them again. Values the controls hold are
        /// carried over; the <see cref="Rebuilt"/> event lets the mod refill its dynamic text
        /// from its own state afterwards.</summary>
        internal void Rebuild()
        {
            if (!IsOpen) return;
            // Capture live control values before destroying them.
            foreach (string id in new List<string>(Elements.Keys))
            {
                // Teardown destroys the controls ReadValue reads from, so live values must be
                // copied into Values first. A null read leaves the stored value as it was, so a
                // value from SetValue survives.
                object live = ReadValue(id);
                if (live != null) Values[id] = live;
            }
            Teardown(final: false);
            // Rebuilt fires only after Build, so text the mod sets from it lands on the new
            // controls rather than the destroyed ones.
            Build();
            var handler = Rebuilt;
            if (handler != null) Mod.Site("UI design rebuilt").Invoke(handler);
        }

        internal void Fire(string id, string kind, object arg = null)
        {
            if (id == null) return;
            switch (kind)
            {
                case "click":
                    // A click stores no value, and null handlers are skipped.
                    if (Clicks.TryGetValue(id, out var click) && click != null)
                        Mod.Site("UI design '" + Design.Name + "': " + id).Invoke(click);
                    break;

                case "toggle":
                    // Values is updated before the handler runs, so a GetBool inside the handler
                    // already sees the new state. The unbox throws if arg is not a bool.
                    Values[id] = arg;
                    if (Toggles.TryGetValue(id, out var toggle) && toggle != null)
                        Mod.Site("UI design '" + Design.Name + "': " + id).Invoke(toggle, (bool) arg);
                    break;

                case "slide":
                    Values[id] = arg;
                    if (Slides.TryGetValue(id, out var slide) && slide != null)
                        Mod.Site("UI design '" + Design.Name + "': " + id).Invoke(slide, (float) arg);
                    break;

                case "pick":
                    Values[id] = arg;
                    if (Picks.TryGetValue(id, out var pick) && pick != null)
                        Mod.Site("UI design '" + Design.Name + "': " + id).Invoke(pick, (int) arg);
                    break;

                case "submit":
                    Values[id] = arg;
                    if (Submits.TryGetValue(id, out var submit) && submit != null)
                        Mod.Site("UI design '" + Design.Name + "': " + id).Invoke(submit, (string) arg);
                    break;

                case "typing":   // every edit of a text input - keeps Values in sync too
                    Values[id] = arg;
                    if (Typed.TryGetValue(id, out var typed) && typed != null)
                        Mod.Site("UI design '" + Design.Name + "': " + id).Invoke(typed, (string) arg);
                    break;
            }
        }

        internal bool HasClick(string id) => id != null && Clicks.ContainsKey(id);

        internal abstract void Build();
        internal abstract void Teardown(bool final);
        internal abstract object ReadValue(string id);
        internal abstract void Apply(string id);
        internal abstract void Bind(string id);

        /// <summary>Parses a design color: clear / none / transparent, a named theme color
        /// (panel / button / accent / text / dim / field / error / success / warning / background /
        /// titleBar) or a hex color.</summary>
        internal static Color? ParseColor(string s, bool pc = false)
        {
            // Null or empty means no colour was given, which is different from the transparent
            // names below.
            if (string.IsNullOrEmpty(s)) return null;
            switch (s.ToLowerInvariant())
            {
                case "clear": case "none": case "transparent": return Color.clear;
                case "panel":      return pc ? PcColors.Panel   : UiColors.Panel;
                case "button":     return pc ? PcColors.Button  : UiColors.Button;
                case "accent":     return pc ? PcColors.Accent  : UiColors.Accent;
                case "text":       return pc ? PcColors.Text    : UiColors.Text;
                case "dim":        return pc ? PcColors.TextDim : UiColors.TextDim;
                case "field":      return pc ? PcColors.Field   : UiColors.Field;
                case "error":      return pc ? PcColors.Error   : UiColors.Error;
                // Success and warning have no PC variant, so both styles share one colour.
                case "success":    return UiColors.Success;
                case "warning":    return UiColors.Warning;
                // Outside the PC style, background falls back to the panel colour and titleBar to
                // PanelLight.
                case "background": return pc ? PcColors.Background : UiColors.Panel;
                case "titlebar":   return pc ? PcColors.TitleBar   : UiColors.PanelLight;
            }
            // Any other name, in any case, is passed to the hex parser.
            return UiColors.Hex(s);
        }

        /// <summary>Loads a sprite from a design source string: "game:Name" for a game sprite,
        /// otherwise a png / jpg path (optionally prefixed with "file:") - relative to the design
        /// file, the mod folder, or an absolute one.</summary>
        internal Sprite SpriteOf(string spec)
        {
            if (string.IsNullOrEmpty(spec)) return null;
            if (spec.StartsWith("game:", StringComparison.OrdinalIgnoreCase))
                return ItemRegistry.GameSprite(spec.Substring(5));
            // The "file:" prefix is optional. For example, "file:icons/a.png" and "icons/a.png"
            // both give the path "icons/a.png".
            string path = spec.StartsWith("file:", StringComparison.OrdinalIgnoreCase) ? spec.Substring(5) : spec;
            if (path.EndsWith(".png", StringComparison.OrdinalIgnoreCase) || path.EndsWith(".jpg", StringComparison.OrdinalIgnoreCase))
            {
                // A relative path is taken from the design file's folder. It falls back to the mod
                // folder when the design has no path.
                string dir = Design.Path != null ? Path.GetDirectoryName(Design.Path) : Mod.PluginDir;
                string full = Path.IsPathRooted(path) ? path : Path.Combine(dir ?? "", path);
                // When the file is not found there, the mod folder is tried next.
                if (!File.Exists(full)) full = Path.Combine(Mod.PluginDir ?? "", path);
                return ItemRegistry.LoadPng(Mod, full);
            }
            // A spec not ending in .png or .jpg is looked up as a game sprite name, with no prefix
            // needed.
            return ItemRegistry.GameSprite(spec);
        }


        /// <summary>
        /// Only NaN is mapped to 0; every other value, including ones outside 0..1, is returned
        /// unchanged.
        /// </summary>
        internal static float Clamp01(float f) => float.IsNaN(f) ? 0f : f;
    }
}
