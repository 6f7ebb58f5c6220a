using System;
using UnityEngine;

namespace SodApi;

/// <summary>
/// A mod's art surface: <c>mod.Art.Piece(...)</c>.
///
/// <para><code>
/// mod.Art.Piece("poster", "art/poster.png", a => a.Orientation(ArtPreset.ArtOrientation.Horizontal)
///                                                .Wealth(0.2f, 0.8f).Priority(2));
/// </code></para>
/// </summary>
public sealed class ModArt
{
    private readonly ModContext _mod;

    /// <summary>
    /// Every piece declared through this surface is stamped with this mod.
    /// </summary>
    internal ModArt(ModContext mod) => _mod = mod;

    /// <summary>
    /// Declare a piece of art from a PNG.
    /// </summary>
    public ArtPiece Piece(string id, string png, Action<ArtBuilder> configure = null)
    {
        // Blank ids are rejected. The id is trimmed, so " poster " and "poster" declare the same
        // piece.
        if (string.IsNullOrWhiteSpace(id)) throw new ArgumentException("An art id is required.", nameof(id));
        return ArtEngine.Declare(_mod, id.Trim(), png, configure);
    }

    /// <summary>Look up one of this mod's pieces by its bare id.</summary>
    public ArtPiece Get(string id)
        => string.IsNullOrWhiteSpace(id) ? null : ArtEngine.Find(_mod.Id + "/" + id.Trim());

    /// <summary>
    /// Write <paramref name="text"/> onto a wall at <paramref name="address"/> as graffiti. Returns a ref to the
    /// painted piece.
    /// </summary>
    public InteractableRef Graffiti(AddressRef address, LocalizedText text, Color? color = null,
                                    float size = 0f, CitizenRef writer = default)
        => ArtEngine.Graffiti(_mod, address, text, color, size, writer);
}

/// <summary>A declared piece of art. Hang it with <see cref="HangIn"/> or paint it on a wall with <see cref="Paint(Vector3, Vector3)"/>.</summary>
public sealed class ArtPiece
{
    /// <summary>
    /// Null until the builder sets an orientation; the public Orientation is filled in separately.
    /// </summary>
    internal ArtPreset.ArtOrientation? OrientationValue;
    /// <summary>
    /// Zero means no width was given, since Size never stores a non-positive value.
    /// </summary>
    internal float WidthMeters;

    /// <summary>
    /// These defaults match the defaults of ArtBuilder.Places: every place except the street, and
    /// the piece is in the pool.
    /// </summary>
    internal bool InPool = true, Residential = true, Commercial = true, Lobby = true, Street;
    /// <summary>
    /// By default the full 0–1 wealth range is allowed.
    /// </summary>
    internal float MinWealth, MaxWealth = 1f;
    /// <summary>
    /// Defaults to 1 within the 0–3 range enforced by Priority.
    /// </summary>
    internal int PriorityValue = 1;
    /// <summary>
    /// Each score starts at 5, the middle of its 0–10 range.
    /// </summary>
    internal int Modernity = 5, Cleanness = 5, Loudness = 5, Emotive = 5;
    /// <summary>
    /// Holds only trimmed, non-blank game art names. Entries accumulate across Replaces calls and
    /// duplicates are kept.
    /// </summary>
    internal readonly System.Collections.Generic.List<string> ReplaceList = new();
    internal ArtPreset GamePreset;
    internal IntPtr RegisteredIn;
    internal bool Failed;

    internal ArtPiece(ModContext mod, string id, string file)
    {
        Mod = mod;
        Id = id;
        File = file;
        // The preset name is derived from the mod and "art." plus the bare id through
        // ItemRegistry.
        PresetName = ItemRegistry.PresetNameOf(mod, "art." + id);
    }

    /// <summary>The mod this art belongs to.</summary>
    public ModContext Mod { get; }

    /// <summary>The bare id this piece was declared with.</summary>
    public string Id { get; }

    /// <summary>The qualified id: the mod's id, a slash, then the bare id.</summary>
    public string Key => Mod.Id + "/" + Id;

    /// <summary>Path of the PNG.</summary>
    public string File { get; }

    /// <summary>The game preset's name.</summary>
    public string PresetName { get; }

    /// <summary>Pixel width of the declared PNG.</summary>
    public int Width { get; internal set; }

    /// <summary>Pixel height of the declared PNG.</summary>
    public int Height { get; internal set; }

    /// <summary>
    /// How the art is mounted on its wall.
    /// </summary>
    public ArtPreset.ArtOrientation Orientation { get; internal set; }

    /// <summary>True after registration succeeded — the preset now lives in the game.</summary>
    public bool IsRegistered => ArtEngine.IsLive(this);

    /// <summary>The game's own preset once registered, else null.</summary>
    public ArtPreset Preset => GamePreset;

    /// <summary>
    /// Hang this piece at up to <paramref name="count"/> spots of <paramref name="address"/>.
    /// </summary>
    public int HangIn(AddressRef address, int count = 1) => ArtEngine.HangIn(this, address, count);

    /// <summary>
    /// Paint this piece on a wall at a world position, with the given orientation.
    /// </summary>
    public InteractableRef Paint(Vector3 position, Vector3 euler) => ArtEngine.Paint(this, position, euler);

    /// <summary>Paint this piece at a spot given by an address.</summary>
    public InteractableRef Paint(AddressRef address) => ArtEngine.Paint(this, address);

    /// <summary>A human-readable form of <see cref="Key"/>.</summary>
    public override string ToString() => "ArtPiece(" + Key + ")";
}

/// <summary>
/// Fluent configuration for an <see cref="ArtPiece"/> — <c>mod.Art.Piece("poster", "posters/poster.png", a =&gt; …)</c>.
/// Every setter returns the builder so calls chain.
/// </summary>
public sealed class ArtBuilder
{
    private readonly ArtPiece _a;

    internal ArtBuilder(ArtPiece a) => _a = a;

    /// <summary>
    /// How the art is mounted on its wall.
    /// </summary>
    public ArtBuilder Orientation(ArtPreset.ArtOrientation orientation)
    {
        _a.OrientationValue = orientation;
        return this;
    }

    /// <summary>
    /// Real-world width of the piece in meters; non-finite or non-positive values are ignored.
    /// </summary>
    public ArtBuilder Size(float widthMeters)
    {
        // NaN, infinities, zero and negative widths leave the earlier width unchanged.
        if (float.IsFinite(widthMeters) && widthMeters > 0) _a.WidthMeters = widthMeters;
        return this;
    }

    /// <summary>Where this piece may appear.</summary>
    public ArtBuilder Places(bool residential = true, bool commercial = true, bool lobby = true, bool street = false)
    { _a.Residential = residential; _a.Commercial = commercial; _a.Lobby = lobby; _a.Street = street; return this; }

    /// <summary>Wealth range, 0–1.</summary>
    public ArtBuilder Wealth(float min, float max)
    { _a.MinWealth = Math.Clamp(min, 0f, 1f); _a.MaxWealth = Math.Clamp(max, 0f, 1f); return this; }

    /// <summary>Art pool priority, 0–3.</summary>
    public ArtBuilder Priority(int priority)
    { _a.PriorityValue = Math.Clamp(priority, 0, 3); return this; }

    /// <summary>Decoration scores, 0–10 each.</summary>
    public ArtBuilder Style(int modernity, int cleanness, int loudness, int emotive)
    {
        // Each score is clamped on its own, so 12 becomes 10 and -3 becomes 0.
        _a.Modernity = Math.Clamp(modernity, 0, 10); _a.Cleanness = Math.Clamp(cleanness, 0, 10);
        _a.Loudness = Math.Clamp(loudness, 0, 10); _a.Emotive = Math.Clamp(emotive, 0, 10); return this;
    }

    /// <summary>Keep it out of the random art pool.</summary>
    public ArtBuilder NotInPool() { _a.InPool = false; return this; }

    /// <summary>
    /// Game art, by the game's own <c>ArtPreset</c> name, that this piece replaces.
    /// </summary>
    public ArtBuilder Replaces(params string[] gameArt)
    {
        // A null array is ignored and blank names are skipped.
        if (gameArt != null) foreach (var g in gameArt) if (!string.IsNullOrWhiteSpace(g)) _a.ReplaceList.Add(g.Trim());
        return this;
    }
}

/// <summary>
/// Read-only snapshot of one of the game's own art presets.
/// </summary>
public sealed class ArtInfo
{
    internal ArtInfo(ArtPreset p)
    {
        Preset = p;
        Name = p.name;
        var orient = new System.Collections.Generic.List<ArtPreset.ArtOrientation>();
        var compat = p.orientationCompatibility;                    // Il2Cpp List -> copy
        // A null compatibility list gives an empty Orientations list.
        if (compat != null) for (var i = 0; i < compat.Count; i++) orient.Add(compat[i]);
        Orientations = orient;
        var tex = ArtEngine.TextureOf(p);                            // dims from the texture when readable
        // Without a readable texture, Width and Height stay 0.
        if (tex != null) { Width = tex.width; Height = tex.height; }
    }

    /// <summary>The game's <c>ArtPreset</c> name.</summary>
    public string Name { get; }

    /// <summary>Orientations the piece's own model accepts.</summary>
    public System.Collections.Generic.IReadOnlyList<ArtPreset.ArtOrientation> Orientations { get; }

    /// <summary>Pixel dimensions from the texture — 0,0 when the game's texture isn't readable.</summary>
    public int Width { get; }
    public int Height { get; }

    /// <summary>The underlying game preset, live.</summary>
    public ArtPreset Preset { get; }
}

/// <summary>
/// A framed-art spot in a prefab, by its per-prefab id.
/// </summary>
public sealed class ArtSpot
{
    internal ArtSpot(FurnitureLocation f, string key)
    {
        Id = f.id;
        Orientation = f.furniture.artOrientation;
        var a = f.art;
        // A spot with no art gets an empty name rather than null.
        Art = a is not null ? a.name : "";     // game name
        // The caller supplies the key. Piece stays null when that key names none of our pieces.
        Piece = ArtEngine.Find(key);       // ours, else null
        // The room comes from integer division of the spot id; for example, spot 120034 belongs to
        // room 12.
        Room = new RoomRef(Id / 10000);
    }

    /// <summary>The spot's id within its prefab.</summary>
    public int Id { get; }

    /// <summary>The room this spot belongs to.</summary>
    public RoomRef Room { get; }

    /// <summary>The mounting orientation the spot declares.</summary>
    public ArtPreset.ArtOrientation Orientation { get; }

    /// <summary>Name of the art currently in the spot, or empty.</summary>
    public string Art { get; }

    /// <summary>One of our pieces when it matches this spot, else null.</summary>
    public ArtPiece Piece { get; }

    /// <summary>Hang one of our pieces here.</summary>
    public bool Hang(ArtPiece piece) => ArtEngine.Hang(piece, this);

    /// <summary>Put the original art back here.</summary>
    public bool Reset() => ArtEngine.Reset(this);

    /// <summary>A human-readable form of <see cref="Id"/>.</summary>
    public override string ToString() => $"ArtSpot({Id}, {Art})";
}
