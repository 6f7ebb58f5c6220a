/*
 * Holds the state of one mod-added menu button and hands every change to MenuButtons. Each
 * property setter stores its new value, then passes the button and the matching apply method to
 * MenuButtons.OnMain. Removal is one-way: Remove and Dispose mark the button removed and pass it
 * to MenuButtons.Remove.
 */
using System;
using UnityEngine;

namespace SodApi;

// A mod's button in one of the game's menus. Property changes are applied through MenuButtons.OnMain.
public sealed class MenuButton : IDisposable {
    LocalizedText _label;
    LocalizedText _tooltip;
    MenuScope _scope;
    internal GameObject Go;
    internal ButtonController Bc;
    internal int Seq;
    internal GuardSite Site;
    bool _visible = true;
    bool _interactable = true;
    /// <summary>
    /// Starts at -1, which IsShown treats as not shown; only the value 1 counts as shown.
    /// </summary>
    internal int AppliedActive = -1;
    internal string TooltipKey = "";

    internal MenuButton(ModContext owner, string id, LocalizedText label, Action onClick, MenuAnchor anchor, int order, MenuScope scope) {
        Owner = owner;
        Id = id;
        // A null label falls back to one built from the id with no translations, so Label is never
        // null; the Label setter does the same.
        _label = label ?? new LocalizedText(id, Array.Empty<(string, string)>());
        OnClick = onClick;
        Anchor = anchor;
        Order = order;
        _scope = scope;
    }

    public string Id { get; }
    public ModContext Owner { get; }
    public MenuAnchor Anchor { get; }
    public int Order { get; }
    public Action OnClick { get; set; }
    public bool IsRemoved { get; private set; }

    public bool IsShown => !IsRemoved && Go.IsAlive() && AppliedActive == 1;

    public LocalizedText Label {
        get => _label;
        set {
            _label = value ?? new LocalizedText(Id, Array.Empty<(string, string)>());
            MenuButtons.OnMain(this, MenuButtons.ApplyLabel);
        }
    }

    public LocalizedText Tooltip {
        get => _tooltip;
        set {
            _tooltip = value;
            MenuButtons.OnMain(this, MenuButtons.ApplyTooltip);
        }
    }

    public bool Visible {
        get => _visible;
        set {
            _visible = value;
            // Visible and Scope both go through ApplyScopeNow, so visibility is applied together
            // with the scope.
            MenuButtons.OnMain(this, MenuButtons.ApplyScopeNow);
        }
    }

    public bool Interactable {
        get => _interactable;
        set {
            _interactable = value;
            MenuButtons.OnMain(this, MenuButtons.ApplyInteractable);
        }
    }

    public MenuScope Scope {
        get => _scope;
        set {
            _scope = value;
            MenuButtons.OnMain(this, MenuButtons.ApplyScopeNow);
        }
    }

    public void Remove() {
        // A second call, including one through Dispose, returns here, so MenuButtons.Remove runs
        // once per button.
        if (IsRemoved) return;
        IsRemoved = true;
        MenuButtons.Remove(this);
    }

    public void Dispose() => Remove();

    public override string ToString() => "MenuButton " + Owner?.Name + "/" + Id;
}
