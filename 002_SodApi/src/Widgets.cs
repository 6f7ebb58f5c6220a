/*
 * Exposes static widget constructors that first work out which mod is calling and then delegate to
 * WidgetFactory with that mod's context. Each method reads the caller's assembly with
 * Assembly.GetCallingAssembly, looks it up through ModRegistry.ForAssembly, and passes its own
 * arguments through, filling a few defaults here such as a white image tint, an accent progress
 * fill and a wrapping top-left label for Text. NoInlining on every method keeps the method a real
 * stack frame, so the calling assembly is the one that called it.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace SodApi;

/// <summary>
/// The thin call-site façade over <see cref="WidgetFactory"/>. The owning <see cref="ModContext"/>
/// is the calling assembly.
/// </summary>
public static class Widgets
{
    /// <summary>
    /// If this method were inlined into the mod's code, GetCallingAssembly would name whoever
    /// called that mod method instead of the mod.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public static UiCheckbox Checkbox(RectTransform parent, LocalizedText label, bool value = false,
                                      Action<bool> onChanged = null)
    {
        var asm = Assembly.GetCallingAssembly();
        return WidgetFactory.Checkbox(ModRegistry.ForAssembly(asm), parent, label, value, onChanged);
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public static UiSlider Slider(RectTransform parent, float min = 0f, float max = 1f,
                                  float value = 0f, Action<float> onChanged = null)
    {
        var asm = Assembly.GetCallingAssembly();
        return WidgetFactory.Slider(ModRegistry.ForAssembly(asm), parent, min, max, value, onChanged);
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public static UiDropdown Dropdown(RectTransform parent, IEnumerable<LocalizedText> options,
                                      int selected = 0, Action<int> onChanged = null)
    {
        var asm = Assembly.GetCallingAssembly();
        // Options and selected go to the factory unchanged; any clamping of the index happens
        // there.
        return WidgetFactory.Dropdown(ModRegistry.ForAssembly(asm), parent, options, selected, onChanged);
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public static UiScrollList ScrollList(RectTransform parent, float spacing = 4f, float padding = 6f)
    {
        var asm = Assembly.GetCallingAssembly();
        return WidgetFactory.ScrollList(ModRegistry.ForAssembly(asm), parent, spacing, padding);
    }

    /// <summary>
    /// A movable, closeable, titled panel. Children go in its <see cref="UiWindow.Content"/>;
    /// the caller never assembles the title bar or the drag from parts.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public static UiWindow Window(RectTransform parent, LocalizedText title, bool closeButton = true)
    {
        var asm = Assembly.GetCallingAssembly();
        // The fixed 22 goes to the factory as its last argument; only the title and close-button
        // flag come from the caller.
        return WidgetFactory.Window(ModRegistry.ForAssembly(asm), parent, title, closeButton, 22f);
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public static UiImage Image(RectTransform parent, Sprite sprite, Color? tint = null)
    {
        var asm = Assembly.GetCallingAssembly();
        // Image routes to WidgetFactory.Picture, and a missing tint becomes white here rather than
        // in the factory.
        return WidgetFactory.Picture(ModRegistry.ForAssembly(asm), parent, sprite, tint ?? Color.white);
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public static UiPanel Panel(RectTransform parent, Color? color = null)
    {
        var asm = Assembly.GetCallingAssembly();
        // Unlike Image and ProgressBar, the nullable colour is passed to the factory unresolved.
        return WidgetFactory.Panel(ModRegistry.ForAssembly(asm), parent, color);
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public static UiLabel Label(RectTransform parent, LocalizedText text, float fontSize = 18f,
                                UiAnchor align = UiAnchor.Left)
    {
        var asm = Assembly.GetCallingAssembly();
        // Label defaults to size 18 with left alignment and passes no wrap argument, while Text
        // fixes TopLeft, wraps and defaults to 16.
        return WidgetFactory.Label(ModRegistry.ForAssembly(asm), parent, text, fontSize, align);
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public static UiLabel Text(RectTransform parent, LocalizedText text, float fontSize = 16f)
    {
        var asm = Assembly.GetCallingAssembly();
        return WidgetFactory.Label(ModRegistry.ForAssembly(asm), parent, text, fontSize, UiAnchor.TopLeft, wrap: true);
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public static UiButton Button(RectTransform parent, LocalizedText label, Action onClick)
    {
        var asm = Assembly.GetCallingAssembly();
        return WidgetFactory.Button(ModRegistry.ForAssembly(asm), parent, label, onClick);
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public static UiProgressBar ProgressBar(RectTransform parent, float value = 0f, Color? fill = null)
    {
        var asm = Assembly.GetCallingAssembly();
        // A missing fill colour is resolved to UiColors.Accent here.
        return WidgetFactory.ProgressBar(ModRegistry.ForAssembly(asm), parent, value, fill ?? UiColors.Accent);
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public static UiList List(RectTransform parent, float spacing = 4f, float padding = 6f)
    {
        var asm = Assembly.GetCallingAssembly();
        // List has the same spacing and padding defaults as ScrollList, 4 and 6, but goes to
        // WidgetFactory.List.
        return WidgetFactory.List(ModRegistry.ForAssembly(asm), parent, spacing, padding);
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public static UiTextField TextField(RectTransform parent, string text = "",
                                        LocalizedText placeholder = null, Action<string> onSubmit = null)
    {
        var asm = Assembly.GetCallingAssembly();
        // The text defaults to an empty string, while the placeholder and submit callback may
        // reach the factory as null.
        return WidgetFactory.TextField(ModRegistry.ForAssembly(asm), parent, text, placeholder, onSubmit);
    }
}
