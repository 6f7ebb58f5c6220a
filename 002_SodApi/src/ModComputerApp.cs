using System;
using System.Collections.Generic;
using UnityEngine;

namespace SodApi;

/// A computer app declared by a mod.
public sealed class ModComputerApp
{
    internal Action<ComputerScreen> OpenCallback;
    internal Action<ComputerScreen> CloseCallback;
    internal string IconFile;
    internal Texture2D IconTexture;
    internal string IconFromApp;
    /// <summary>
    /// Once set, every builder call throws.
    /// </summary>
    internal bool Sealed;
    internal bool NoIcon;
    internal nint RegisteredIn;
    internal readonly List<Func<ComputerInfo, bool>> Places = new();
    internal readonly List<Func<CitizenRef, ComputerInfo, bool>> Accounts = new();
    internal float LoadSeconds = 0.6f;
    internal readonly HashSet<ComputerScreenKind> ReplacedKinds = new();

    internal ModComputerApp(ModContext mod, string id, LocalizedText name)
    {
        Mod = mod; Id = id; Name = name;
        // Lowercased, so mod "MyMod" and app "Mail" give "sodapi.mymod.mail", and ids differing
        // only in case share one preset name.
        PresetName = ("sodapi." + mod.Id + "." + id).ToLowerInvariant();
    }

    public ModContext Mod { get; }
    public string Id { get; }
    /// <summary>
    /// Keeps the case: "MyMod/Mail".
    /// </summary>
    public string Key => Mod.Id + "/" + Id;
    public LocalizedText Name { get; }
    /// The name of the game preset made for this app.
    public string PresetName { get; }
    public CruncherAppPreset GamePreset { get; internal set; }
    /// <summary>
    /// True once the game preset has been made and set.
    /// </summary>
    public bool IsRegistered => GamePreset != null;

    /// The windows this app is drawing in right now.
    public IReadOnlyList<ComputerScreen> OpenScreens => ComputerEngine.ScreensOf(this);

    public bool IsAllowedOn(ComputerInfo computer) => ComputerEngine.Allowed(this, computer, false);

    /// The game's screens this app stands in for.
    public IReadOnlyCollection<ComputerScreenKind> Replaces => ReplacedKinds;

    public bool IconHidden => NoIcon;

    internal bool Disposed { get; set; }

    public override string ToString() => "ComputerApp(" + Key + ")";
}
