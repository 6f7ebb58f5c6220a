/*
 * Shared colour palette, held as public writable static fields, all fully opaque. Widgets read
 * these values when they are built or repainted. Reassigning a field changes what is drawn from
 * then on, but it does not recolour anything already on screen.
 */
namespace SodApi;

using UnityEngine;

/// <summary>The colours every computer widget is drawn with.</summary>
public static class PcColors
{
    public static Color Background = new(.07f, .09f, .12f, 1);
    public static Color Panel = new(.12f, .15f, .19f, 1);
    public static Color TitleBar = new(.16f, .28f, .42f, 1);
    public static Color Button = new(.2f, .25f, .31f, 1);
    public static Color ButtonHover = new(.3f, .42f, .55f, 1);
    public static Color Disabled = new(.15f, .16f, .18f, 1);
    public static Color Field = new(.04f, .05f, .07f, 1);
    public static Color FieldFocused = new(.06f, .1f, .14f, 1);
    public static Color Text = new(.86f, .9f, .92f, 1);
    public static Color TextDim = new(.52f, .57f, .6f, 1);
    public static Color Accent = new(.35f, .8f, .55f, 1);
    public static Color Error = new(.9f, .35f, .3f, 1);
}
