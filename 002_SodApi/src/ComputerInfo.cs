using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime;
using UnityEngine;

namespace SodApi;

/// <summary>
/// A computer that belongs to the world — the airport terminal, the library's
/// catalogue, a manager's office PC.
/// </summary>
/// <remarks>
/// <para>
/// Equality follows the game object behind a <see cref="ComputerController"/>, so
/// <c>Equals</c>, <c>GetHashCode</c> and the dictionaries mod code keeps work the
/// way a collection expects.
/// </para>
/// <para>
/// Networked computers are registered again after a join and leave; every property
/// reads the controller at the moment it is read, and <see cref="Native"/> answers
/// <c>null</c> once it is gone.
/// </para>
/// </remarks>
public sealed partial class ComputerInfo : IEquatable<ComputerInfo>
{
    /// <summary>Per-mod memory about this computer — an unlocked level, a seen note.</summary>
    /// <remarks>Lives as long as the wrapper; the game replaces the wrapper when it
    /// re-registers the computer, so memory is for the current use of it.</remarks>
    public IDictionary<string, object> Memory { get; } = new Dictionary<string, object>();

    /// <summary>
    /// The pointer is taken once, so equality and the hash stay stable after the controller is
    /// destroyed.
    /// </summary>
    internal readonly ComputerController Controller;
    private readonly IntPtr _ptr;

    internal ComputerInfo(ComputerController controller)
    {
        Controller = controller;
        // A null controller gives IntPtr.Zero. Such wrappers are never alive, and they all equal
        // each other.
        _ptr = controller != null ? controller.Pointer : IntPtr.Zero;
    }

    /// <summary>Whether the controller this wrapper was made for still exists.</summary>
    public bool IsAlive => _ptr != IntPtr.Zero && Il2CppExtensions.IsAlive(Controller);

    /// <summary>The game object, while it still exists.</summary>
    public ComputerController Native => IsAlive ? Controller : null;

    /// <summary>The computer's own item.</summary>
    public InteractableRef Item
    {
        // Every property catches whatever a gone controller or a broken chain throws, and answers
        // the default.
        get { try { return InteractableRef.From(Controller.ic.interactable); } catch { return default; } }
    }

    /// <summary>The address it stands at.</summary>
    public AddressRef Address
    {
        get { try { return AddressRef.From(Controller.ic.interactable.node.gameLocation); } catch { return default; } }
    }

    /// <summary>The company whose computer it is, or empty at a private computer.</summary>
    public CompanyRef Company
    {
        // The catch also covers a location that is not an address.
        get { try { return CompanyRef.From(Controller.ic.interactable.node.gameLocation.thisAsAddress.company); } catch { return default; } }
    }

    /// <summary>The building it stands in.</summary>
    public BuildingRef Building
    {
        get { try { return BuildingRef.From(Controller.ic.interactable.node.gameLocation.building); } catch { return default; } }
    }

    /// <summary>The account it is logged in as, or empty when no one is.</summary>
    public CitizenRef User
    {
        get { try { return Controller.loggedInAs != null ? CitizenRef.From(Controller.loggedInAs) : default; } catch { return default; } }
    }

    /// <summary>Whether someone is logged in at it right now.</summary>
    public bool IsLoggedIn
    {
        get { try { return Controller.loggedInAs != null; } catch { return false; } }
    }

    /// <summary>Whether it has power.</summary>
    public bool IsOn
    {
        get { try { return Controller.ic.interactable.sw0; } catch { return false; } }
    }

    /// <summary>
    /// Whether the local player is the one using it (<see cref="ComputerController.playerControlled"/>).
    /// </summary>
    public bool IsUsedByLocalPlayer
    {
        get { try { return Controller.playerControlled; } catch { return false; } }
    }

    /// <summary>The app open on it, by the game's name for it — for a mod app, its own name.</summary>
    public string App
    {
        get { try { return Controller.currentApp != null ? Controller.currentApp.name : null; } catch { return null; } }
    }

    /// <summary>The open app, as a mod app, or <c>null</c> for no app or a built-in one.</summary>
    public ModComputerApp ModApp
    {
        get { try { return ComputerEngine.AppOf(Controller.currentApp); } catch { return null; } }
    }

    /// <summary>
    /// The accounts that belong to whoever is here in person — the people who live
    /// at the address, or the people who own a furnished computer, and a company's director.
    /// </summary>
    /// <remarks>
    /// The right question for a paperwork computer: it logs a player in as a player,
    /// but an office's accounts belong to people who are at the building whether the
    /// player is there or not.
    /// </remarks>
    public IReadOnlyList<CitizenRef> Accounts
    {
        get
        {
            var list = new List<CitizenRef>();
            try
            {
                var interactable = Controller.ic.interactable;
                var address = interactable.node.gameLocation.thisAsAddress;
                // A location that is not an address has no accounts.
                if (address == null) return list;

                // At a residence only the inhabitants count: furniture owners and a director are
                // never added.
                if (address.residence != null)
                {
                    foreach (var h in address.inhabitants)
                        if (h != null) list.Add(CitizenRef.From(h));
                    return list;
                }

                // Elsewhere the owners of the furniture the computer sits in count.
                if (interactable.furnitureParent != null && interactable.furnitureParent.ownerMap != null)
                {
                    foreach (var kv in interactable.furnitureParent.ownerMap)
                    {
                        if (kv.Key.human != null) list.Add(CitizenRef.From(kv.Key.human));
                    }
                }

                // An office's machine answers to the company's director as well.
                if (address.company != null && address.company.director != null)
                {
                    var director = CitizenRef.From(address.company.director);
                    // No duplicate when the director also owns the furniture.
                    if (!list.Contains(director)) list.Add(director);
                }
            }
            catch { }
            return list;
        }
    }

    /// <summary>Logs the account in at it.</summary>
    public bool LogIn(CitizenRef account) => Sod.Computers.LogIn(this, account);

    /// <summary>Logs the account out.</summary>
    public bool LogOut() => Sod.Computers.LogIn(this, default);

    /// <summary>
    /// Turns its power on or off.
    /// </summary>
    /// <returns>
    /// <c>false</c> when the game object could not be reached — not when the state
    /// could not be changed, which sets without ceremony.
    /// </returns>
    public bool SetPower(bool on)
    {
        try
        {
            var interactable = Controller.ic.interactable;
            // Already in the wanted state: no switch call, and still true.
            if (interactable.sw0 != on)
                interactable.SetSwitchState(on, Player.Instance, true, false, false);
            return true;
        }
        catch { return false; }
    }

    // ---- equality ------------------------------------------------------------

    /// <summary>Equals.</summary>
    public bool Equals(ComputerInfo other) => other != null && other._ptr == _ptr;

    /// <summary>Equals.</summary>
    public override bool Equals(object obj) => Equals(obj as ComputerInfo);

    /// <summary>Hash code.</summary>
    public override int GetHashCode() => _ptr.GetHashCode();

    /// <summary>String form.</summary>
    public override string ToString() => IsAlive ? $"Computer {Item} at {Address}" : "Computer (gone)";
}
