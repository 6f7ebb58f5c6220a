using System;
using UnityEngine;

namespace SodApi;

/// <summary>
/// A titled, movable, closeable floating panel. Children fill the body; the title bar and corner
/// close button are owned here so every mod window looks and behaves alike.
/// </summary>
public sealed class UiWindow : UiWidget
{
    /// <summary>
    /// This is the default size before a caller changes it.
    /// </summary>
    internal UiWindow(GameObject go, ModContext owner, UiPanel frame, UiLabel title,
                      UiButton close, UiPanel content) : base(go, owner, 520, 420)
    {
        Frame       = frame;
        Title       = title;
        CloseButton = close;
        Content     = content;
    }

    public UiPanel  Frame       { get; }
    public UiLabel  Title       { get; }
    public UiButton CloseButton { get; }
    public UiPanel  Content     { get; }

    /// <summary>Called by the close button; default is to hide the window.</summary>
    public Action OnClose { get; set; }

    /// <summary>
    /// A window is handed around as the rect its content goes inside: <c>Widgets.Label(window, ...)</c>
    /// wants a <see cref="RectTransform"/>, and the content rect is the correct one. NOT the
    /// <c>GameObject</c>'s own rect: that rect spans the title bar and the panel's margins, so a child
    /// sized or anchored against it starts on top of the title instead of under it.
    /// </summary>
    public static implicit operator RectTransform(UiWindow w) => w?.Content?.Rect;

    internal void CloseClicked()
    {
        var cb = OnClose;
        // A handler replaces the default hide completely. If the window should disappear, the
        // handler must hide or destroy it itself.
        if (cb != null) Owner.Site("Window close").Invoke(cb);
        else Visible = false;
    }
}
