using System;
using System.Collections.Generic;

namespace SodApi;

/// <summary>
/// Where a page's rows come from.
///
/// <para>The settings page has several sections and grows as mods and pages are added.  Keeping
/// that as one hand-written list, or as one <see cref="Kit.SettingsPage"/> per section, made new
/// sections awkward and kept the "was rebuilt?" test open-coded in every entry.  A source is
/// either the fixed panel or one mod; the menu instantiates a page per source and registers
/// rows from whatever each source supplies.</para>
/// </summary>
internal abstract class PageSource
{
    /// <summary>Stable key from which the page and row ids are derived.  Changing it orphans
    /// whatever the player had already bound or chosen against it.</summary>
    public string Key;

    /// <summary>
    /// For mod pages this is the mod's id.
    /// </summary>
    public string Guid;                 // PluginKit registration id
    public string PluginName;

    public abstract string Name { get; }
    public abstract LocalizedText Title { get; }

    /// <summary>Content version.  When it changes between menu opens the page is rebuilt
    /// rather than patched - adding a row to a live clone silently breaks it.</summary>
    public abstract int Version { get; }

    public abstract bool UsesSodApi { get; }

    /// <summary>Settings-menu hover text, resolved when the button is cloned.</summary>
    public abstract string Tip { get; }

    /// <summary>Fresh rows.  Called on open, on refresh and after reflow; the returned models
    /// are built into the page, so getters are re-evaluated there.</summary>
    public abstract List<RowModel> Rows();
}

/// <summary>
/// One mod's page, derived from the mod's declared settings and hotkeys.  The description,
/// the setting list and the version all re-evaluate every time; that is what lets a mod list
/// its hotkeys immediately after <c>Hotkeys.Add</c> and still see them appear.
/// </summary>
internal sealed class ModPageSource : PageSource
{
    public readonly ModContext Mod;

    public ModPageSource(ModContext mod)
    {
        Mod = mod;
        // The "mod:" prefix keeps mod keys apart from keys of pages that are not mods.
        Key = "mod:" + mod.Id;
        Guid = mod.Id;
        PluginName = mod.Name;
    }

    /// <summary>
    /// Facets are looked up on every access, so a facet added after construction is still picked
    /// up.
    /// </summary>
    private ModSettings S { get { ModSettings s; return Mod.TryGetFacet(out s) ? s : null; } }
    private ModHotkeys H { get { ModHotkeys h; return Mod.TryGetFacet(out h) ? h : null; } }

    public override string Name => Mod.Name;
    /// <summary>
    /// Without a settings facet or title, the mod's name is the title.
    /// </summary>
    public override LocalizedText Title => S?.TitleText ?? (LocalizedText)Mod.Name;

    /// <summary>
    /// Settings 2, hotkeys 3, conflicts 1 give 2 × 7919 + 3 + 131 = 15972. A change in any part
    /// normally changes the sum and triggers a rebuild.
    /// </summary>
    public override int Version =>
        (S?.Version ?? 0) * 7919 + (H?.Version ?? 0) + HotkeyService.ConflictVersion * 131;

    public override bool UsesSodApi => true;
    public override string Tip => Mod.Name + " " + Mod.Version;

    public override List<RowModel> Rows()
    {
        var rows = new List<RowModel>();

        var s = S;
        if (s?.DescriptionText != null)
        {
            var d = s.DescriptionText;
            // The text is captured once, but Resolve runs each time the status line is read.
            rows.Add(new RowModel { Kind = RowKind.Status, Owner = Mod, Text = () => d.Resolve() });
        }

        if (s != null && s.Visible)
        {
            // A snapshot, so items added while rows are being produced do not break the loop.
            foreach (var it in s.Items.ToArray())
            {
                RowModel row = null;
                // A failing item is logged to its own mod and left out; the other rows still
                // appear.
                try { row = it.Row(); }
                catch (Exception e) { Mod.Log.Warning("Settings row failed: " + Guard.Unwrap(e).Message); }
                if (row != null) rows.Add(row);
            }
        }

        var h = H;
        if (h != null && h.HasRows)
        {
            // The header is added only when the hotkey facet reports rows; hidden hotkeys are left
            // out below it.
            rows.Add(new RowModel { Kind = RowKind.Header, Label = KitText.Hotkeys, Owner = Mod });
            foreach (var hk in h.All)
                if (hk.Visible) rows.Add(hk.CreateRow());
        }

        return rows;
    }
}
