using System.Reflection;
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Runtime;
using UnityEngine;

namespace SodApi;

/// <summary>One clothing item the game knows, at minimum what anything asks of it.</summary>
public sealed class ClothesInfo
{
    internal ClothesInfo(ClothesPreset p)
    {
        Preset = p;
        // Name is read once here. Preset stays for the lists below.
        Name = p.name;
    }

    /// <summary>The asset's name, which is what wearing it is spelled with.</summary>
    public string Name { get; }
    public ClothesPreset Preset { get; }
    /// <summary>
    /// Read from the preset on every access, not when this info was made.
    /// </summary>
    public IReadOnlyList<CitizenOutfitController.CharacterAnchor> Covers
        => OutfitEngine.Copy(Preset.covers);
    public IReadOnlyList<ClothesPreset.OutfitCategory> Categories
        => OutfitEngine.Copy(Preset.outfitCategories);
    public IReadOnlyList<Human.Gender> Genders
        => OutfitEngine.Copy(Preset.suitableForGenders);

    public bool Suits(CitizenRef citizen)
    {
        // A citizen with no live native object never suits.
        var h = citizen.Native;
        return h != null && OutfitEngine.Fits(Preset, h);
    }

    public override string ToString() => "ClothesInfo(" + Name + ")";
}

/// <summary>One piece as it is worn: which asset, in what colours.</summary>
public sealed class WornPiece
{
    internal WornPiece(CitizenOutfitController.OutfitClothes c)
    {
        // A missing asset name reads as empty.
        Name = c.clothes ?? "";
        Main = c.baseColor;
        Color1 = c.color1;
        Color2 = c.color2;
        Color3 = c.color3;
    }

    /// <summary>The asset's name.</summary>
    public string Name { get; }
    public Color Main { get; }
    public Color Color1 { get; }
    public Color Color2 { get; }
    public Color Color3 { get; }
    public override string ToString() => "WornPiece(" + Name + ")";
}

/// <summary>
/// Clothes, from another mod's point of view. Everything here involves
/// the scene: call it from the ready and update hooks, not at load.
/// </summary>
public static class CitizenOutfits
{
    // AssemblyGetExecutingAssembly would name this file to every caller:
    // these must be the *user's* assembly or every mod runs as SodApi.
    private static ModContext Caller(Assembly asm) => ModRegistry.ForAssembly(asm);

    /// <summary>Wear these pieces.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool Wear(this CitizenRef citizen, params string[] clothes)
        => OutfitEngine.Wear(Caller(Assembly.GetCallingAssembly()), citizen, clothes, null, null);

    /// <summary>Wear these pieces, optionally tinted, limited to the given categories.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool Wear(this CitizenRef citizen, IEnumerable<string> clothes, Color? tint, params ClothesPreset.OutfitCategory[] only)
        => OutfitEngine.Wear(Caller(Assembly.GetCallingAssembly()), citizen, clothes, tint, only);

    /// <summary>Their occupation's uniform, from the game's own wardrobe.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool WearUniform(this CitizenRef citizen, string occupation, Color? tint = null)
        => OutfitEngine.WearUniform(Caller(Assembly.GetCallingAssembly()), citizen, occupation, tint);

    /// <summary>Wears another citizen's outfit, in a category of their own.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool WearOutfitOf(this CitizenRef citizen, CitizenRef other, ClothesPreset.OutfitCategory category = ClothesPreset.OutfitCategory.Casual)
        => OutfitEngine.WearOutfitOf(Caller(Assembly.GetCallingAssembly()), citizen, other, category);

    /// <summary>Puts back the citizen's own outfit.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool RestoreOutfit(this CitizenRef citizen)
        => OutfitEngine.Edit(Caller(Assembly.GetCallingAssembly()), citizen, null);

    /// <summary>What is on now, by the game's own account.</summary>
    public static IReadOnlyList<WornPiece> Worn(this CitizenRef citizen)
        => OutfitEngine.Worn(citizen);

    /// <summary>The category of the current outfit, when it is a known one.</summary>
    public static ClothesPreset.OutfitCategory? OutfitNow(this CitizenRef citizen)
        => OutfitEngine.CategoryOf(citizen);
}
