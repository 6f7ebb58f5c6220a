using System.Reflection;
using UnityEngine;
using UnityEngine.UI;

namespace SodApi;

/// <summary>
/// <para>
/// The call-site façade for <see cref="ItemRegistry"/>'s two sprite sources. The owning
/// <see cref="ModContext"/> is the calling assembly, exactly as for <see cref="Widgets"/>.
/// </para>
/// </summary>
public static class UiSprites
{
    /// <summary>
    /// A game-authored icon by its asset name. An empty name returns <c>null</c>: a missing icon is
    /// an absence, not an error.
    /// </summary>
    public static Sprite Game(string name) =>
        string.IsNullOrEmpty(name) ? null : ItemRegistry.GameSprite(name);

    /// <summary>A PNG next to the calling mod's DLL.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public static Sprite File(string path) =>
        string.IsNullOrEmpty(path) ? null
            : ItemRegistry.LoadPng(ModRegistry.ForAssembly(Assembly.GetCallingAssembly()), path);
}

/// <summary>
/// A bitmap inside a reflow. The <c>Image</c> and <c>Sprite</c> setters guard against a destroyed
/// Unity object rather than throwing, so a card still held past a scene change is safe to poke.
/// </summary>
public sealed class UiImage : UiWidget
{
    /// <summary>
    /// This is the default size before a caller changes it.
    /// </summary>
    internal UiImage(GameObject go, ModContext owner, Image img) : base(go, owner, 64, 64)
    {
        Image = img;
    }

    public Image Image { get; }

    public Sprite Sprite
    {
        // A failing read returns null instead of throwing, as for a destroyed image after a scene
        // change.
        get { try { return Image.sprite; } catch { return null; } }
        // Writes to a dead image are dropped.
        set { try { if (Image.IsAlive()) Image.sprite = value; } catch { } }
    }

    public Color Color
    {
        // A failing read returns white, the neutral tint.
        get { try { return Image.color; } catch { return Color.white; } }
        set { try { if (Image.IsAlive()) Image.color = value; } catch { } }
    }
}
