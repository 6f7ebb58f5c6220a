/*
 * Gives held guns their own ammo, reload and shooting, run from GunFrame each frame. Boxes of
 * bullets in the inventory become spare rounds, and each gun preset keeps its own loaded count in
 * the shared Gs/_guns state. GunOf classifies a preset once and caches the result. Fire spends a
 * round and tries the game's own firing first; otherwise it traces rays, sums damage per citizen
 * and applies it through ShootCitizen (on the authority) or a ShotMsg (on a client). GunSound and
 * ShootCitizen find their game methods by reflection once and cache them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using SodApi;
using UnityEngine;

namespace NewLife;

/// <summary>Guns you find are empty. Boxes of bullets – 24 rounds a box – turn into spare rounds;
/// R reloads from those and left click fires the gun in your hand.</summary>
public sealed partial class Plugin
{
    // ---------- what a gun is ----------

    private GunSpec GunOf(InteractablePreset p)
    {
        // A null preset, such as nothing in hand, is never classified and is not cached.
        if (p == null)
        {
            return null;
        }
        // Results are keyed by the preset's native pointer, and a null result is cached too, so a
        // non-gun is examined only once.
        if (_gunCache.TryGetValue(p.Pointer, out GunSpec cached))
        {
            return cached;
        }

        GunSpec s = null;
        try
        {
            object weapon = Native.Get(p, "weapon");
            // The weapon type is read from "type" or else "weaponType"; if neither can be read it
            // becomes an empty string, so the tests below still run.
            string type = (Native.Get(weapon, "type") ?? Native.Get(weapon, "weaponType"))?.ToString() ?? "";
            string what = p.name + " " + (Native.Get(p, "presetName") as string);

            // A preset counts as a gun when GunName matches its name text or weapon type, or the
            // type contains "gun", unless NotAGun matches the preset name.
            bool looksLikeGun =
                (GunName.IsMatch(what)
                 || GunName.IsMatch(type)
                 || type.IndexOf("gun", StringComparison.OrdinalIgnoreCase) >= 0)
                && !NotAGun.IsMatch(p.name ?? "");

            // A gun-like item with no bullet type from AmmoFor could never be loaded, so it is not
            // treated as a gun.
            bool hasBullets = AmmoFor(p.name).Count > 0;
            if (looksLikeGun && !hasBullets)
            {
                looksLikeGun = false;
            }

            if (looksLikeGun)
            {
                // The kind is chosen from the name and type together, in this order, so a name
                // matching both "shotgun" and "rifle" becomes a shotgun. A gun matching none of
                // the four keeps GunSpec's default values, and GunWord names it a pistol.
                string all = what + " " + type;
                s = new GunSpec { Weapon = weapon };
                if (Matches(all, "shotgun"))
                {
                    s.Kind = "shotgun";
                    s.Magazine = 2;
                    s.Pellets = 7;
                    s.Damage = 0.16f;
                    s.Delay = 0.9f;
                    s.Range = 25f;
                    s.Spread = 0.06f;
                    s.Reload = 2.4f;
                }
                else if (Matches(all, "rifle|sniper"))
                {
                    s.Kind = "rifle";
                    s.Magazine = 5;
                    s.Damage = 0.8f;
                    s.Delay = 1.1f;
                    s.Range = 120f;
                    s.Spread = 0.002f;
                    s.Reload = 2.6f;
                }
                else if (Matches(all, "revolver|magnum"))
                {
                    s.Kind = "revolver";
                    s.Magazine = 6;
                    s.Damage = 0.55f;
                    s.Delay = 0.6f;
                    s.Range = 60f;
                    s.Spread = 0.008f;
                    s.Reload = 2.2f;
                }
                else if (Matches(all, "smg|tommy"))
                {
                    s.Kind = "smg";
                    s.Magazine = 20;
                    s.Damage = 0.22f;
                    s.Delay = 0.12f;
                    s.Range = 40f;
                    s.Spread = 0.03f;
                    s.Reload = 2.2f;
                }
                // Runs after the defaults above, so any value GameGunValues writes into s replaces
                // them.
                GameGunValues(p, s);
            }
        }
        catch
        {
        }

        // Whatever s holds when an exception is swallowed is also the cached answer for this
        // preset.
        _gunCache[p.Pointer] = s;
        return s;
    }

    private static bool Matches(string s, string pattern)
    {
        // Case-insensitive; a null input is matched as an empty string.
        return Regex.IsMatch(s ?? "", pattern, RegexOptions.IgnoreCase);
    }

    private string GunWord(GunSpec s)
    {
        // A null spec or an unknown kind falls through to "Pistol".
        return s?.Kind switch
        {
            "shotgun" => Lang.T("Shotgun"),
            "rifle" => Lang.T("Rifle"),
            "revolver" => Lang.T("Revolver"),
            "smg" => Lang.T("Submachine gun"),
            _ => Lang.T("Pistol"),
        };
    }

    // ---------- the held gun and the ammo HUD ----------

    private InteractablePreset HeldPreset()
    {
        try
        {
            BioScreenController b = BioScreenController.Instance;
            if (b == null || b.selectedSlot == null)
            {
                return null;
            }
            // Any failure while reading the selected slot counts as an empty hand.
            return b.selectedSlot.GetInteractable()?.preset;
        }
        catch
        {
            return null;
        }
    }

    private void GunFrame()
    {
        // Nothing runs, not even hiding the ammo panel, until the world and the player are ready.
        if (!Sod.Game.IsWorldReady || !Sod.Player.IsReady)
        {
            return;
        }

        // boxes of bullets in the inventory turn into spare rounds
        try
        {
            // Every box is converted at once; rounds are added only if taking the boxes reported
            // at least one removed. For example, 3 boxes give 3 × 24 = 72 spare rounds.
            int boxes = Count(_ammo);
            if (boxes > 0 && _ammo.TakeFromInventory(boxes) > 0)
            {
                _guns.Update(g =>
                {
                    g.Rounds += boxes * AmmoPerBox;
                    return g;
                });
                Sod.Hud.Notify(Lang.F($"{boxes * AmmoPerBox} rounds – {Gs.Rounds} spare. Take a gun in your hand: left click fires, R reloads."), NotifyStyle.Success);
            }
        }
        catch
        {
        }

        // With guns switched off, the hand reads as empty, so the unheld path below releases keys
        // and hides the HUD.
        InteractablePreset held = GunsOn ? HeldPreset() : null;
        GunSpec spec = GunOf(held);
        string name = spec != null ? held.name : "";
        // A held gun is detected by preset name. Actions, key blocks and the reload run only on a
        // change, and a switch cancels any reload in progress.
        if (name != _heldGun)
        {
            _heldGun = name;
            _heldSpec = spec;
            _reloading = false;
            GunActions(null, false);
            if (name.Length > 0)
            {
                HoldGunKeys();
                GunActions(held, true);
                if (!_gunHintShown)
                {
                    _gunHintShown = true;
                    Sod.Hud.Notify(Lang.T("A gun in your hand: left click fires, R reloads. A gun you find is empty – boxes of bullets come from the weapons dealer."), NotifyStyle.Info);
                }

                // A gun seen for the first time starts with 0 loaded, which is why a found gun is
                // empty.
                if (!Gs.Loaded.ContainsKey(name))
                {
                    _guns.Update(g =>
                    {
                        g.Loaded[name] = 0;
                        return g;
                    });
                }
            }
            else
            {
                // Both the key blocks and the aim are dropped when the hand no longer holds a gun.
                ReleaseGunKeys();
                GunActions(null, false);
                EndAim();
            }
        }

        // Without a gun, the panel hides and any aim left over ends.
        if (_heldSpec == null)
        {
            ShowAmmo(null);
            if (_aiming)
            {
                EndAim();
            }
            return;
        }

        // Input counts only when no popup or text entry is active, the game is not paused, the
        // cursor is locked and the player is not knocked out. An exception here leaves mayAct
        // false.
        bool mayAct = false;
        try
        {
            mayAct = !PopupBusy && !InputCapture.IsTyping && !InputCapture.IsCaptured && Time.timeScale > 0f
                     && Cursor.lockState == CursorLockMode.Locked && !SodApi.Sod.Player.IsKnockedOut;
        }
        catch
        {
        }

        int loaded = Gs.Loaded.TryGetValue(_heldGun, out int l) ? l : 0;
        // A reload finishes here even while input is blocked, because the timer is checked before
        // mayAct.
        if (_reloading && Time.time >= _reloadDone)
        {
            FinishReload();
        }

        // For example, a revolver with 4 loaded and 10 spare reads "Revolver  4/6  ·  10 spare".
        ShowAmmo(_reloading ? Lang.F($"{GunWord(_heldSpec)} – reloading…") : Lang.F($"{GunWord(_heldSpec)}  {loaded}/{_heldSpec.Magazine}  ·  {SpareFor(_heldGun)} spare"));
        if (!mayAct)
        {
            AimFrame(false);
            return;
        }

        try
        {
            if (SodApi.Sod.Input.GetKeyDown(KeyCode.R))
            {
                StartReload();
            }

            // Aiming follows the right mouse button while it is held.
            AimFrame(SodApi.Sod.Input.GetKey(KeyCode.Mouse1));

            // automatic guns keep firing while the button is held
            if ((_heldSpec.Kind == "smg" || _heldSpec.Auto ? SodApi.Sod.Input.GetKey(KeyCode.Mouse0) : SodApi.Sod.Input.GetKeyDown(KeyCode.Mouse0))
                && !_reloading && Time.time >= _nextShot)
            {
                // _nextShot spaces the shots by spec.Delay, so an smg at 0.12 s fires about eight
                // times a second while held, and other guns fire once per click.
                Fire();
            }
        }
        catch (Exception ex)
        {
            // Exceptions here are kept in _gunInfo as text, not rethrown, so the next frame runs
            // normally.
            _gunInfo = "frame: " + ex.Message;
        }
    }

    /// <summary>The fire button and R must not also run the game's own interact actions while a
    /// gun is in hand.</summary>
    private void HoldGunKeys()
    {
        // If blocks are already held, for example when switching straight from one gun to another,
        // nothing is added twice.
        if (_gunBlocks.Count > 0)
        {
            return;
        }
        foreach (string a in InteractActions)
        {
            try
            {
                // Each Suppress result is kept so ReleaseGunKeys can dispose it later; a null
                // result or a throw just skips that action.
                IDisposable b = SodApi.Sod.Input.Suppress(a);
                if (b != null)
                {
                    _gunBlocks.Add(b);
                }
            }
            catch
            {
            }
        }
    }

    private void ReleaseGunKeys()
    {
        foreach (object b in _gunBlocks)
        {
            try
            {
                (b as IDisposable)?.Dispose();
            }
            catch
            {
            }
        }
        // The list is emptied even if a dispose throws, so the next HoldGunKeys starts fresh.
        _gunBlocks.Clear();
    }

    private void StartReload()
    {
        if (_reloading || _heldSpec == null)
        {
            return;
        }
        // A full magazine makes R do nothing, with no message.
        if ((Gs.Loaded.TryGetValue(_heldGun, out int l) ? l : 0) >= _heldSpec.Magazine)
        {
            return;
        }
        if (!CanReload(_heldGun))
        {
            NoAmmoMessage(_heldGun);
            return;
        }
        _reloading = true;
        // The rounds only move when GunFrame sees Time.time reach _reloadDone; until then Fire is
        // blocked by _reloading.
        _reloadDone = Time.time + _heldSpec.Reload;
    }

    private void FinishReload()
    {
        _reloading = false;
        GunSpec spec = _heldSpec;
        if (spec == null)
        {
            return;
        }
        // A gun dropped mid-reload never gets here, because a hand change clears _reloading first.
        LoadFromAmmo(_heldGun, spec);
    }

    /// <summary>One shot: the game's own firing first; otherwise the flash, the sound and the
    /// rounds are traced here.</summary>
    private void Fire()
    {
        GunSpec spec = _heldSpec;
        int have = Gs.Loaded.TryGetValue(_heldGun, out int n) ? n : 0;
        // The delay is set before the empty check, so even dry clicks are spaced out.
        _nextShot = Time.time + spec.Delay;
        if (have <= 0)
        {
            if (CanReload(_heldGun))
            {
                Sod.Hud.Notify(Lang.T("Click – empty. Reloading…"), NotifyStyle.Info);
                StartReload();
            }
            else
            {
                NoAmmoMessage(_heldGun);
            }
            return;
        }

        string gun = _heldGun;
        _guns.Update(g =>
        {
            // The count never goes below 0; a missing entry counts as 1, so it becomes 0.
            g.Loaded[gun] = Math.Max(0, (g.Loaded.TryGetValue(gun, out int c) ? c : 1) - 1);
            g.Shots++;
            return g;
        });
        _lastShotAt = Time.time;

        // The round and the shot count are already spent before the game's own firing is tried, so
        // both paths use up ammo.
        if (GameFire(spec))
        {
            return;
        }

        // Fallback: trace the rounds ourselves and fire the recorded AudioEvent.
        Camera cam = Camera.main;
        if (cam == null)
        {
            return;
        }
        // Rays start at the camera, not at a modelled barrel; the flash is drawn 0.7 m in front of
        // it.
        Vector3 muzzle = cam.transform.position;
        MuzzleFlash(muzzle + cam.transform.forward * 0.7f);
        GunSound(muzzle, gun, spec);
        try
        {
            // Other players are told where and with which gun a shot went off; a failed send does
            // not stop the shot.
            _bangMsg.ToOthers(new BangMsg(muzzle.x, muzzle.y, muzzle.z, gun));
        }
        catch
        {
        }

        try
        {
            // Every traced shot marks the player as firing a gun illegally for 20 game minutes.
            Sod.Player.AddIllegalStatus("gunfire", Lang.TL("Firing a gun"), GameSpan.FromMinutes(20));
        }
        catch
        {
        }

        // One ray per pellet. Damage per citizen is the sum of every pellet that struck them.
        Dictionary<int, (Human who, float dmg, Vector3 at, Vector3 dir)> hits = new();
        for (int p = 0; p < spec.Pellets; p++)
        {
            // Spread scales a random offset inside the unit sphere, so the rifle's 0.002 stays
            // nearly straight while the shotgun's 0.06 scatters its pellets.
            Vector3 dir = (cam.transform.forward + UnityEngine.Random.insideUnitSphere * spec.Spread).normalized;
            Human h = ShotHit(muzzle, dir, spec.Range, out Vector3 at);
            if (h == null)
            {
                continue;
            }
            float dm = spec.Damage;
            try
            {
                // A hit at head height does more damage.
                if (at.y > h.transform.position.y + 1.42f)
                {
                    // For example, a revolver hit of 0.55 becomes 1.375 when the hit point is more
                    // than 1.42 m above the citizen's origin.
                    dm *= 2.5f;
                }
            }
            catch
            {
            }

            // The shotgun scatters instead of punching one body: most of the charge carries within
            // a few metres and falls off fast after that, so close shots land and far ones wing.
            if (spec.Kind == "shotgun")
            {
                // The factor stays 1 up to 0.3 × Range. For a 25 m shotgun, a pellet at 5 m keeps
                // all of its 0.16, one at 20 m keeps half (1.3 − 0.8 = 0.5), and one at 25 m keeps
                // 0.3.
                dm *= Mathf.Clamp01(1.3f - Vector3.Distance(muzzle, at) / spec.Range);
            }

            int id = h.humanID;
            // Keyed by humanID, so seven pellets striking one citizen become one damage call with
            // their sum, and the last pellet's point and direction are kept.
            hits[id] = hits.TryGetValue(id, out var v) ? (h, v.dmg + dm, at, dir) : (h, dm, at, dir);
        }

        foreach (KeyValuePair<int, (Human who, float dmg, Vector3 at, Vector3 dir)> hit in hits)
        {
            _lastHitId = hit.Key;
            _lastHitAt = Time.time;
            _guns.Update(g =>
            {
                g.Hits++;
                return g;
            });
            (Human who, float dmg, Vector3 at, Vector3 dir) = hit.Value;
            // Only the authority changes health; a client sends the summed fraction and the hit
            // geometry to the host instead.
            if (Sod.Session.IsAuthority)
            {
                ShootCitizen(who, dmg, at, dir, Player.Instance);
            }
            else
            {
                _shotMsg.ToHost(new ShotMsg(hit.Key, dmg, at.x, at.y, at.z, dir.x, dir.y, dir.z));
            }
        }
    }

    /// <summary>Drill the exact ray, skipping the player capsule, and stop at the first solid
    /// thing so a tree between you and the crowd is why you missed.</summary>
    private static Human ShotHit(Vector3 from, Vector3 dir, float range, out Vector3 at)
    {
        // at stays zero whenever the result is null.
        at = Vector3.zero;
        var raw = new List<RaycastHit>();
        foreach (RaycastHit hit in Physics.RaycastAll(from, dir, range, ~0, QueryTriggerInteraction.Ignore))
        {
            raw.Add(hit);
        }

        // RaycastAll does not return hits in order, so they are sorted nearest-first before the
        // first blocker is chosen.
        raw.Sort((x, y) => x.distance.CompareTo(y.distance));
        foreach (RaycastHit hit in raw)
        {
            // The player's own colliders are passed through, since the ray starts inside them.
            if (hit.collider == null || hit.collider.GetComponentInParent<Player>() != null)
            {
                continue;
            }
            Human h = hit.collider.GetComponentInParent<Human>();
            if (h != null)
            {
                // A dead citizen or another player in the way stops the ray without a hit.
                if (h.isDead || SodApi.Sod.Session.IsPlayer(h))
                {
                    return null;
                }
                at = hit.point;
                return h;
            }
            return null; // furniture etc. stops the shot
        }
        return null;
    }

    private void OnShotMsg(PlayerRef from, ShotMsg m)
    {
        // Only the host applies remote shots, and a message from itself is ignored, because its
        // own hits were already applied in Fire.
        if (!Sod.Session.IsAuthority || from.IsLocal)
        {
            return;
        }
        try
        {
            Human who = ((CitizenRef)m.CitizenId).Native;
            if (who == null || who.isDead)
            {
                return;
            }
            // The sender's own Human is passed as the shooter, so the game credits the remote
            // player.
            ShootCitizen(who, m.Frac, new Vector3(m.Px, m.Py, m.Pz), new Vector3(m.Dx, m.Dy, m.Dz), from.Native);
        }
        catch (Exception ex)
        {
            _damageInfo = "remote: " + ex.Message;
        }
    }

    /// <summary>The game's own RecieveDamage pipeline. Its exact parameter list varies between
    /// builds, so it is called dynamically; when that method is missing or throws, the citizen
    /// loses a fraction of their health directly.</summary>
    private void ShootCitizen(Human h, float frac, Vector3 at, Vector3 dir, Human shooter)
    {
        if (h == null)
        {
            return;
        }
        // Damage is a fraction of maximum health; if that cannot be read, the maximum is taken as
        // 1. For example, a rifle hit of 0.8 on a 100-health citizen is 80.
        float max = Native.TryFloat(h, "maximumHealth", out float m) && m > 0f ? m : 1f;
        float dmg = frac * max;
        // True only while the game's damage call runs; finally clears it, even when the call
        // throws.
        _hurting = true;
        try
        {
            if (!_receiveLooked)
            {
                _receiveLooked = true;
                // The method is looked up once, from the first citizen shot, and the overload with
                // the most parameters is kept for every later call. A miss is also remembered, so
                // later shots go straight to the fallback.
                _receiveDamage = h.GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance)
                    .Where(x => x.Name == "RecieveDamage" || x.Name == "ReceiveDamage").OrderByDescending(x => x.GetParameters().Length).FirstOrDefault();
                Mod.Log.Info("Guns: damage – " + (_receiveDamage == null ? "no RecieveDamage on " + h.GetType().Name : GunSignature(_receiveDamage)));
            }
            if (_receiveDamage != null)
            {
                ParameterInfo[] ps = _receiveDamage.GetParameters();
                object[] args = new object[ps.Length];
                bool gotFloat = false; // the damage is always the first float; extra floats are multipliers
                bool gotVec = false;
                for (int i = 0; i < ps.Length; i++)
                {
                    ParameterInfo p = ps[i];
                    Type pt = p.ParameterType;
                    string an = (p.Name ?? "").ToLowerInvariant();
                    if (pt == typeof(float))
                    {
                        // The first float gets the damage. Later floats get 1 if their name
                        // mentions mult or scale, otherwise their default value, or else 0.
                        args[i] = gotFloat ? (an.Contains("mult") || an.Contains("scale") ? 1f : (p.HasDefaultValue && p.DefaultValue is float df ? df : 0f)) : dmg;
                        gotFloat = true;
                    }
                    else if (pt == typeof(Vector3))
                    {
                        // A parameter named for direction or force gets the shot direction. Other
                        // vectors get the hit point the first time, and the direction after that.
                        args[i] = an.Contains("dir") || an.Contains("force") ? dir : (!gotVec ? at : dir);
                        if (!an.Contains("dir"))
                        {
                            gotVec = true;
                        }
                    }
                    else if (pt == typeof(bool))
                    {
                        // A bool is set true if its name mentions alert, recoil or kill, or if its
                        // default is true; otherwise it is false.
                        args[i] = an.Contains("alert") || an.Contains("recoil") || an.Contains("kill") || (p.HasDefaultValue && p.DefaultValue is bool db && db);
                    }
                    else if (shooter != null && pt.IsAssignableFrom(shooter.GetType()))
                    {
                        // Any parameter that can hold the shooter's type gets the shooter, whether
                        // player or citizen.
                        args[i] = shooter;
                    }
                    else if (p.HasDefaultValue && p.DefaultValue != null && pt.IsInstanceOfType(p.DefaultValue))
                    {
                        args[i] = p.DefaultValue;
                    }
                    else
                    {
                        // Anything else gets its default, or a zero value for value types and null
                        // otherwise.
                        args[i] = pt.IsValueType ? Activator.CreateInstance(pt) : null;
                    }
                }
                // A successful call returns here, so the direct health change below runs only when
                // the method is missing or the call threw.
                _receiveDamage.Invoke(h, args);
                _damageInfo = $"{h.GetCitizenName()}: {dmg:0.##} of {max:0.##} through {_receiveDamage.Name}";
                return;
            }
        }
        catch (Exception ex)
        {
            _damageInfo = "game damage: " + (ex.InnerException?.Message ?? ex.Message);
        }
        finally
        {
            _hurting = false;
        }

        try
        {
            // If current health cannot be read, hp stays 0, and any damage then knocks the citizen
            // out.
            Native.TryFloat(h, "currentHealth", out float hp);
            CitizenRef c = (CitizenRef)h.humanID;
            if (hp - dmg <= 0.01f)
            {
                CitizenControl.KnockOut(c, 0f);
            }
            else
            {
                // Health is set as a fraction of the maximum. For example, 60 hp minus 22 damage
                // with a maximum of 100 sets 0.38.
                CitizenControl.SetHealth(c, (hp - dmg) / max);
            }
            _damageInfo += " – fallback used";
        }
        catch (Exception ex)
        {
            _damageInfo = _damageInfo + " – fallback: " + ex.Message;
        }
    }

    private static string GunSignature(MethodInfo m)
    {
        // Produces text like "Type.Method(Single amount, Vector3 point)" for the log, so the
        // chosen overload can be checked.
        return $"{m.DeclaringType?.Name}.{m.Name}({string.Join(", ", m.GetParameters().Select(p => p.ParameterType.Name + " " + p.Name))})";
    }

    /// <summary>Plays the weapon's own shot AudioEvent, or failing that the first loaded
    /// AudioEvent whose name reads like a gunshot, through the game's AudioController.</summary>
    private void GunSound(Vector3 at, string gunPreset, GunSpec spec)
    {
        try
        {
            // The weapon cached in the spec is used first; without it, the weapon is read again
            // from the preset looked up by name.
            object w = spec?.Weapon;
            if (w == null && !string.IsNullOrEmpty(gunPreset))
            {
                w = Native.Get(SodApi.Sod.Presets.Interactable(gunPreset), "weapon");
            }
            object ice = null;
            if (w != null)
            {
                foreach (PropertyInfo pi in w.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
                {
                    // Only AudioEvent properties whose names suggest firing are tried, and the
                    // first that returns a value is used.
                    if (pi.PropertyType.Name != "AudioEvent" || !Matches(pi.Name, "fire|shot|shoot|bang|gun"))
                    {
                        continue;
                    }
                    try
                    {
                        ice = pi.GetValue(w);
                    }
                    catch
                    {
                    }
                    if (ice != null)
                    {
                        break;
                    }
                }
            }
            if (ice == null)
            {
                // The scan over all loaded AudioEvents is cached only once something matches;
                // until then it runs again on every shot.
                if (_fallbackShotSound == null)
                {
                    Type et = GameType("AudioEvent");
                    Il2CppArrayBase<UnityEngine.Object> all = et != null ? Resources.FindObjectsOfTypeAll(Il2CppType.From(et)) : null;
                    if (all != null)
                    {
                        foreach (UnityEngine.Object o in all)
                        {
                            if (o != null && Matches(o.name, "gunshot|pistol.*(fire|shot)|revolver.*(fire|shot)|shotgun.*(fire|shot)|^shot"))
                            {
                                // The found object is cast to the game's AudioEvent type so it can
                                // be passed to the game's play method.
                                _fallbackShotSound = typeof(Il2CppObjectBase).GetMethod("Cast").MakeGenericMethod(et).Invoke(o, null);
                                break;
                            }
                        }
                    }
                }
                ice = _fallbackShotSound;
            }
            if (ice == null)
            {
                _soundInfo = "no shot sound found";
                return;
            }

            // The game plays its own sounds through AudioController.PlayWorldOneShot.
            object ac = GameType("AudioController")?.GetProperty("Instance", BindingFlags.Public | BindingFlags.Static)?.GetValue(null);
            if (ac == null)
            {
                _soundInfo = "no AudioController";
                return;
            }
            if (!_playLooked)
            {
                _playLooked = true;
                // Looked up once, keeping the overload with the most parameters; a miss is
                // remembered, so later shots return right after this.
                _playOneShot = ac.GetType().GetMethods().Where(m => m.Name == "PlayWorldOneShot").OrderByDescending(m => m.GetParameters().Length).FirstOrDefault();
                Mod.Log.Info("Guns: sound – " + (_playOneShot == null ? "no PlayWorldOneShot" : GunSignature(_playOneShot)));
            }
            if (_playOneShot == null)
            {
                return;
            }
            ParameterInfo[] ps = _playOneShot.GetParameters();
            object[] args = new object[ps.Length];
            // The player's current node is handed to any parameter that accepts it, so the sound
            // is placed where the player is.
            object node = Native.Get(Player.Instance, "currentNode");
            for (int i = 0; i < ps.Length; i++)
            {
                ParameterInfo p = ps[i];
                Type pt = p.ParameterType;
                // Each parameter is filled from the first rule it fits: the event, the position,
                // the node, the player, then floats, then defaults. A float with no default gets
                // 1.
                if (pt.IsInstanceOfType(ice))
                {
                    args[i] = ice;
                }
                else if (pt == typeof(Vector3))
                {
                    args[i] = at;
                }
                else if (node != null && pt.IsInstanceOfType(node))
                {
                    args[i] = node;
                }
                else if (Player.Instance != null && pt.IsInstanceOfType(Player.Instance))
                {
                    args[i] = Player.Instance;
                }
                else if (pt == typeof(float))
                {
                    args[i] = p.HasDefaultValue && p.DefaultValue is float dv ? dv : 1f;
                }
                else if (p.HasDefaultValue && p.DefaultValue != null && pt.IsInstanceOfType(p.DefaultValue))
                {
                    args[i] = p.DefaultValue;
                }
                else
                {
                    args[i] = pt.IsValueType ? Activator.CreateInstance(pt) : null;
                }
            }
            _playOneShot.Invoke(ac, args);
            // _soundInfo keeps the outcome of the last attempt, whether it played or why it did
            // not.
            _soundInfo = "played " + NameOfObj(ice);
        }
        catch (Exception ex)
        {
            _soundInfo = "sound: " + (ex.InnerException?.Message ?? ex.Message);
        }
    }

    /// <summary>A momentary point light at the barrel – enough to read as fire in a dim kitchen.</summary>
    private static void MuzzleFlash(Vector3 at)
    {
        try
        {
            // A fresh light object is made for every shot and destroyed 0.06 s later, so nothing
            // builds up.
            GameObject o = new("NewLife muzzle flash");
            o.transform.position = at;
            Light l = o.AddComponent<Light>();
            l.type = LightType.Point;
            l.color = new Color(1f, 0.8f, 0.45f);
            l.range = 7f;
            l.intensity = 40f;
            l.shadows = LightShadows.None;
            // the game renders with the HDRP; a plain Light is below its minimum intensity there
            if (_hdLight == null)
            {
                // The HDRP light type is searched across loaded assemblies. It is cached only when
                // found, so without it the search runs again on each shot.
                _hdLight = AppDomain.CurrentDomain.GetAssemblies().Select(x =>
                {
                    try
                    {
                        return x.GetType("UnityEngine.Rendering.HighDefinition.HDAdditionalLightData");
                    }
                    catch
                    {
                        return null;
                    }
                }).FirstOrDefault(t => t != null);
            }
            if (_hdLight != null)
            {
                Component hd = o.AddComponent(Il2CppType.From(_hdLight));
                // The added component is cast to the managed HDRP type, because SetIntensity and
                // SetRange are called on that type.
                object cast = typeof(Il2CppObjectBase).GetMethod("Cast")?.MakeGenericMethod(_hdLight).Invoke(hd, null);
                MethodInfo si = _hdLight.GetMethods().FirstOrDefault(m => m.Name == "SetIntensity" && m.GetParameters().Length == 1);
                if (cast != null && si != null)
                {
                    // Only single-parameter overloads are used; if either method is missing, the
                    // light keeps the plain Light settings.
                    si.Invoke(cast, new object[] { 1200f });
                }
                MethodInfo sr = _hdLight.GetMethods().FirstOrDefault(m => m.Name == "SetRange" && m.GetParameters().Length == 1);
                if (cast != null && sr != null)
                {
                    sr.Invoke(cast, new object[] { 7f });
                }
            }
            UnityEngine.Object.Destroy(o, 0.06f);
        }
        catch
        {
        }
    }

    /// <summary>The ammo counter: a small panel pinned near the bottom of the screen.</summary>
    private void ShowAmmo(string text)
    {
        try
        {
            // A null text hides the panel but keeps it, so the next gun shows it again without
            // building it again.
            if (text == null)
            {
                if (_ammoCanvas != null && _ammoCanvas.IsAlive && _ammoCanvas.Visible)
                {
                    _ammoCanvas.Visible = false;
                }
                return;
            }
            // The panel is built on first use. _ammoText is cleared so the first text after a
            // rebuild is always written.
            if (_ammoCanvas == null)
            {
                _ammoCanvas = Overlay.Create("newlife-ammo", c =>
                {
                    c.BlocksClicks = false;
                    // The panel does not take clicks, so firing with the left mouse button still
                    // reaches the game.
                    UiPanel p = UiLayout.Place(Widgets.Panel(c, new Color(0f, 0f, 0f, 0.45f)), UiAnchor.BottomCenter, -40, 60, 300, 30);
                    _ammoLabel = UiLayout.Place(Widgets.Label(p, "", 15, UiAnchor.Center), UiAnchor.Center, 0, 0, 290, 26f);
                    _ammoText = null;
                }, OverlayLayer.Hud);
            }
            _ammoCanvas.Show = OverlayVisibility.Visible;
            _ammoCanvas.BlocksClicks = false;
            if (!_ammoCanvas.Visible)
            {
                _ammoCanvas.Visible = true;
            }
            // The label is written only when the text changes, not every frame.
            if (_ammoLabel != null && _ammoLabel.IsAlive && _ammoText != text)
            {
                _ammoText = text;
                _ammoLabel.Text = text;
            }
        }
        catch
        {
        }
    }
}
