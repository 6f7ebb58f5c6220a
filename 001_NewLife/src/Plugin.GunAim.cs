/*
 * Handles guns and gym machines for the plugin. A shot goes through the game's `Toolbox.Shoot`,
 * using the held weapon preset's attack values scaled by a `GunSpec`. `GameGunValues` fills that
 * spec per preset name. While a gun is held, `AimFrame` zooms the camera and shakes the nerve of
 * citizens in view. `GunActions` and `DdsReady` relabel the punch and throw actions as Fire and
 * Aim, then put them back. For gym machines, `StartMachine` locates a machine with `UseMachine`
 * and sends a pipe-separated `GymUse` message, and `GotGymUse` replays it on other players with
 * `mine` false. The list `_machineUses` holds every running machine, and `WorldUnloaded` hands
 * each one to `Restore` before clearing the list.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using Il2CppInterop.Runtime;
using SodApi;
using UnityEngine;
using UnityEngine.TextCore;
using Action = System.Action;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

namespace NewLife;

public sealed partial class Plugin
{
    /// <summary>
    /// Builds a text report of gun state, the held weapon's properties and up to 40 weapon items in
    /// the game. Any exception is appended as a line, so a partial report is still returned.
    /// </summary>
    string DumpGuns()
    {
        StringBuilder sb = new("== Guns\n");
        try
        {
            GunState gs = Gs;
            sb.AppendLine($"  on {GunsOn}, holding '{_heldGun}' ({_heldSpec?.Kind ?? "-"}), spare {gs.Rounds}, loaded [{string.Join(", ", gs.Loaded.Select(kv => $"{kv.Key} {kv.Value}"))}], shots {gs.Shots}, hits {gs.Hits}, kills {gs.Kills}, keys held {_gunBlocks.Count}");
            sb.Append(AmmoLine());
            sb.AppendLine($"  game shot: {_gameShotInfo}; actions: {_actionsInfo}; aiming {_aiming}");
            sb.AppendLine($"  damage: {_damageInfo} ({(_receiveDamage != null ? GunSignature(_receiveDamage) : "not looked")}); sound: {_soundInfo} ({(_playOneShot != null ? GunSignature(_playOneShot) : "not looked")}); {_gunInfo}");

            InteractablePreset p = HeldPreset();
            if (p != null)
            {
                sb.AppendLine($"  in your hand: {p.name}");
                object w = Native.Get(p, "weapon");
                if (w != null)
                    foreach (PropertyInfo pi in w.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly).Take(60))
                    {
                        object v = null;
                        // Indexed properties cannot be read without arguments, so they show as
                        // null, as does any getter that throws.
                        try { v = pi.GetIndexParameters().Length == 0 ? pi.GetValue(w) : null; } catch { }
                        sb.AppendLine($"    P {pi.PropertyType.Name} {pi.Name} = {ShortValue(v)}");
                    }
            }
            // Everything in the game that has a weapon, so the items this mod has not heard of are found.
            int n = 0;
            foreach (InteractablePreset ip in Sod.Presets.Interactables)
            {
                if (ip == null) continue;
                object w = Native.Get(ip, "weapon");
                if (w == null) continue;
                GunSpec gsp = GunOf(ip);
                sb.AppendLine($"  weapon item {ip.name}: type {Native.Get(w, "type") ?? Native.Get(w, "weaponType") ?? "?"}, a gun here: {gsp?.Kind ?? "no"}");
                // The counter stops the scan after the 40th weapon line.
                if (++n >= 40) break;
            }
        }
        catch (Exception e) { sb.AppendLine("  guns: " + e.Message); }
        return sb.ToString();
    }

    /// <summary>
    /// Tunes a spec by preset name, preferring `presetName` over the object name. An unrecognised
    /// name leaves every field of the spec as it was.
    /// </summary>
    static void GameGunValues(InteractablePreset p, GunSpec s)
    {
        string n = p?.presetName ?? p?.name ?? "";
        // Normalising gives Back ≈ (0.577, 0.577, 0.577), Right = (0.667, 0.333, 0.667) and Side =
        // (0.667, 0.667, 0.333). `GameFire` scales its random camera jolt by these, so Side damps
        // the z axis and Right damps the y axis.
        Vector3 Back = Vector3.one.normalized, Right = new Vector3(1f, 0.5f, 1f).normalized, Side = new Vector3(1f, 1f, 0.5f).normalized;
        switch (n)
        {
            case "BattleRifle":
                s.DelayFactor = 0.2f; s.DamageFactor = 0.7f; s.Auto = true;
                s.RecoilPattern = Right; s.Recoil = 2.25f; s.Zoom = 0.2f; s.HandRotation = Vector3.zero;
                s.Magazine = 20;
                break;
            case "Revolver":
                s.DelayFactor = 1f; s.DamageFactor = 1.2f; s.Accuracy = 0.8f;
                s.RecoilPattern = Side; s.Recoil = 15f; s.Zoom = 0.2f; s.HandRotation = new Vector3(0, -90, 0);
                break;
            case "SemiAutomaticPistol":
                s.DelayFactor = 0.8f; s.DamageFactor = 1.3f; s.Accuracy = 0.9f;
                s.RecoilPattern = Side; s.Recoil = 1f; s.Zoom = 0.2f; s.HandRotation = new Vector3(0, -90, 0);
                break;
            case "SemiAutomaticPistolSilenced":
                s.DelayFactor = 0.8f; s.DamageFactor = 1.3f; s.Accuracy = 0.95f;
                s.RecoilPattern = Side; s.Recoil = 1f; s.Zoom = 0.2f; s.HandRotation = new Vector3(0, -90, 0);
                break;
            case "Shotgun": // eight pellets
                s.DelayFactor = 1f; s.DamageFactor = 1f; s.Pellets = 8;
                s.RecoilPattern = Side; s.Recoil = 20f; s.Zoom = 0.1f; s.HandRotation = Vector3.zero;
                break;
            case "SniperRifle":
                s.DelayFactor = 1.5f; s.DamageFactor = 1.4f;
                s.RecoilPattern = Back; s.Recoil = 30f; s.Zoom = 0.6f; s.HandRotation = new Vector3(270, 0, 0);
                break;
        }
        try
        {
            // `HandRotation` is nullable, so a spec that set it, even to `Vector3.zero`, overrides
            // the first-person pose and clears the offset.
            if (s.HandRotation is { } r) { p.fpsItemOffset = Vector3.zero; p.fpsItemRotation = r; }
            if (p.fpsItem != null) { p.fpsItem.bark = SpeechController.Bark.Cop; p.fpsItem.barkTriggerChance = 0.2f; }
        }
        catch { }
    }

    /// <summary>Fires the held weapon through the game's own <c>Toolbox.Shoot</c>, with the muzzle flash
    /// spawned here and the game's own one held off during the shot; extra pellets are fired silently.</summary>
    bool GameFire(GunSpec spec)
    {
        try
        {
            InteractablePreset held = HeldPreset();
            MurderWeaponPreset wp = held?.weapon;
            Player p = Player.Instance;
            CameraController cc = CameraController.Instance;
            FirstPersonItemController fpc = FirstPersonItemController.Instance;
            // Any missing piece makes the shot fail with a reason kept for the dump, and no shot
            // delay is started.
            if (wp == null || p == null || cc == null || cc.cam == null || fpc == null) { _gameShotInfo = "no weapon data"; return false; }

            // Reach is the larger of the game's range and the spec's own range.
            float reach = Mathf.Max(wp.GetAttackValue(MurderWeaponPreset.AttackValue.Range, p), spec.Range);
            float delay = wp.GetAttackValue(MurderWeaponPreset.AttackValue.AttackDelay, p) * spec.DelayFactor;
            // A negative spec accuracy means the game's value is used. Firing without aiming then
            // cuts it by a quarter, for example 0.8 becomes 0.6.
            float acc = spec.Accuracy >= 0 ? spec.Accuracy : wp.GetAttackValue(MurderWeaponPreset.AttackValue.Accuracy, p);
            if (!_aiming) acc *= 0.75f;
            float damage = wp.GetAttackValue(MurderWeaponPreset.AttackValue.Damage, p) * spec.DamageFactor;
            bool authority = Sod.Session.IsAuthority;
            // Only the session authority deals damage locally. A guest shoots with zero damage and
            // reports the hit to the host further down.
            float local = authority ? damage : 0f;

            Transform hand = fpc.rightHandObjectParent;
            Vector3 muz = hand != null ? hand.TransformPoint(wp.itemRightLocalPos) : cc.cam.transform.position;
            Vector3 layingMuz = hand != null ? hand.TransformPoint(wp.itemRightLocalPos + Vector3.back * 6f) : muz;
            // `fwd` is a world point one unit ahead of the camera, not a direction. The ray
            // direction is derived later by subtracting `origin`.
            Vector3 origin = cc.cam.transform.position, fwd = cc.cam.transform.TransformPoint(Vector3.forward);
            GameObject flash = wp.muzzleFlash;
            if (flash != null) { try { GameObject f = Object.Instantiate(flash, PrefabControls.Instance.mapContainer); f.transform.position = muz; f.transform.rotation = Quaternion.LookRotation(fwd, f.transform.up); } catch { } }
            // The preset's flash is cleared only for the span of the shot and put back in the
            // `finally` below, even if `Shoot` throws.
            wp.muzzleFlash = null;

            // Marks the time during which the mod's own `Shoot` calls run, and is reset in the
            // same `finally`.
            _hurting = true;
            try
            {
                Toolbox.Instance.Shoot(p, origin, fwd, reach, acc, local, wp, true, layingMuz, false, true);
                // Only the first pellet carries sound. For 8 pellets, the seven extra shots run
                // with the fire and impact audio events nulled, and those events are restored even
                // on failure.
                if (spec.Pellets > 1)
                {
                    AudioEvent fe = wp.fireEvent, ie = wp.impactEvent, ipe = wp.impactEventPlayer;
                    (wp.fireEvent, wp.impactEvent, wp.impactEventPlayer) = (null, null, null);
                    try { for (int i = 1; i < spec.Pellets; i++) Toolbox.Instance.Shoot(p, origin, fwd, reach, acc, local, wp, false, layingMuz, false, false); }
                    finally { (wp.fireEvent, wp.impactEvent, wp.impactEventPlayer) = (fe, ie, ipe); }
                }
            }
            finally { wp.muzzleFlash = flash; _hurting = false; }

            try
            {
                Toolbox t = Toolbox.Instance;
                Vector3 spread = new(t.Rand(-1f, 1f), t.Rand(-1f, 1f), t.Rand(-1f, 1f));
                spread.Scale(spec.RecoilPattern);
                p.fps.JoltCamera(spread, spec.Recoil, 1f);
            }
            catch { }
            // Shots are at least 0.08 s apart, so a computed delay of 0.05 still waits 0.08.
            _nextShot = Time.time + Mathf.Max(0.08f, delay);
            try { _bangMsg.ToOthers(new(origin.x, origin.y, origin.z, held.name)); } catch { }
            // Each shot marks the player with a 20 game-minute illegal action status.
            try { Sod.Player.AddIllegalStatus("gunfire", Lang.TL("Firing a gun"), GameSpan.FromMinutes(20), IllegalKind.Action); } catch { }

            // The hit is read again along the same ray, so a guest can report it to the host.
            Vector3 dir = (fwd - origin).normalized;
            // `ShotHit` recasts the same ray, so the hit count and last-hit record update for host
            // and guest alike.
            Human struck = ShotHit(origin, dir, reach, out Vector3 struckAt);
            if (struck != null)
            {
                _guns.Update(g => { g.Hits++; return g; });
                _lastHitId = struck.humanID; _lastHitAt = Time.time;
            }
            if (!authority && struck != null)
            {
                // Falls back to a maximum health of 1 when it cannot be read or is not positive.
                float max = Native.TryFloat(struck, "maximumHealth", out float m) && m > 0 ? m : 1f;
                _lastHitId = struck.humanID; _lastHitAt = Time.time;
                // Damage is sent as a fraction of maximum health, multiplied by the pellet count
                // and clamped to 0..5. For example, damage 30 with 8 pellets against a maximum of
                // 100 sends 2.4.
                _shotMsg.ToHost(new ShotMsg(struck.humanID, Mathf.Clamp(damage * spec.Pellets / max, 0f, 5f), struckAt.x, struckAt.y, struckAt.z, 0f, 0f, 1f));
            }
            _gameShotInfo = $"{held.name}: range {reach:0.#}, delay {delay:0.##} s, accuracy {acc:0.##}, damage {damage:0.##}{(spec.Pellets > 1 ? " ×" + spec.Pellets : "")}{(authority ? "" : " (sent to the host)")}";
            return true;
        }
        catch (Exception e) { _gameShotInfo = "game shot: " + (e.InnerException?.Message ?? e.Message); return false; }
    }

    /// <summary>How a gun shapes the view: its zoom while it is in our hand and aimed.</summary>
    void AimFrame(bool held)
    {
        try
        {
            // Each call eases the field of view toward its target by `deltaTime`×12, which is
            // about 0.2 of the gap per frame at 60 fps.
            Camera cam = CameraController.Instance?.cam;
            if (cam == null) return;
            float fov = Game.Instance != null ? Game.Instance.fov : 70;
            if (held && _heldSpec != null)
            {
                // The camera's field of view is stored once, on the first frame of aiming.
                if (!_aiming) { _aiming = true; _fovBefore = cam.fieldOfView; }
                // The target field of view is the game's setting reduced by the gun's zoom. With
                // fov 70 and a sniper zoom of 0.6, the target is 28.
                float target = fov * (1f - _heldSpec.Zoom);
                cam.fieldOfView = Mathf.Lerp(cam.fieldOfView, target, Mathf.Clamp01(Time.deltaTime * 12f));
                // The nerve check runs at most every 0.25 s rather than every frame.
                if (Time.time >= _nerveAt) { _nerveAt = Time.time + 0.25f; AimedAtLosesNerve(); }
            }
            else if (_aiming)
            {
                cam.fieldOfView = Mathf.Lerp(cam.fieldOfView, fov, Mathf.Clamp01(Time.deltaTime * 12f));
                // Within 0.3 degrees of the setting, the view snaps to it and aiming ends, so the
                // easing stops.
                if (Mathf.Abs(cam.fieldOfView - fov) < 0.3f) { cam.fieldOfView = fov; _aiming = false; }
            }
        }
        catch { }
    }
    /// <summary>
    /// Unlike the eased return in `AimFrame`, this resets the field of view at once.
    /// </summary>
    void EndAim()
    {
        _aiming = false;
        try { Camera cam = CameraController.Instance?.cam; if (cam != null && Game.Instance != null) cam.fieldOfView = Game.Instance.fov; } catch { }
    }
    /// <summary>
    /// Takes nerve from the citizen under the crosshair, scaled by closeness. At 5 units with a
    /// range of 20, closeness is 0.75, so nerve drops by about 0.094.
    /// </summary>
    static void AimedAtLosesNerve()
    {
        try
        {
            Camera cam = CameraController.Instance.cam;
            float range = GameplayControls.Instance != null ? GameplayControls.Instance.citizenSightRange : 20;
            if (!Physics.Raycast(cam.transform.position, cam.transform.forward, out RaycastHit hit, range, Toolbox.Instance.physicalObjectsLayerMask)) return;
            Human h = hit.transform.gameObject.GetComponentInParent<Human>();
            // Players, co-op players, and citizens who are dead, asleep or stunned are left alone.
            if (h == null || h.isPlayer || h.isDead || h.isAsleep || h.isStunned || Sod.Session.IsPlayer(h)) return;
            float closeness = 1f - Vector3.Distance(Player.Instance.transform.position, h.transform.position) / Mathf.Max(1f, range);
            h.AddNerve(-0.125f * Mathf.Clamp01(closeness), Player.Instance);
        }
        catch { }
    }

    /// <summary>"Fire" and "Aim", put onto the things that swing and throw.</summary>
    void GunActions(InteractablePreset gun, bool on)
    {
        try
        {
            // Turning off walks the actions of the gun last changed and restores each saved field,
            // matched by the native pointer. Actions with no saved entry are left untouched.
            if (!on)
            {
                if (_actionsOn?.fpsItem?.actions is { } list)
                    for (int i = 0; i < list.Count; i++)
                    {
                        FirstPersonItem.FPSInteractionAction a = list[i];
                        if (a != null && _changedActions.TryGetValue(a.Pointer, out var was))
                        {
                            a.interactionName = was.Name; a.useCameraJolt = was.Jolt; a.mainSpecialAction = was.Special;
                            if (a.action != null) a.action.throwObjectsAtTarget = was.Throws;
                        }
                    }
                _changedActions.Clear();
                _actionsOn = null;
                try { InteractionController.Instance.UpdateInteractionText(); } catch { }
                return;
            }
            // Turning on records each punch and throw action's original values before changing
            // them, so the off path can restore them.
            if (gun?.fpsItem?.actions == null) { _actionsInfo = "no actions on the gun"; return; }
            _actionsOn = gun;
            var l = gun.fpsItem.actions;
            int n = 0;
            for (int i = 0; i < l.Count; i++)
            {
                FirstPersonItem.FPSInteractionAction a = l[i];
                string preset = a?.action?.presetName ?? "";
                // Only actions whose preset is `FPSPunch` or `FPSThrow` are changed. Every other
                // action keeps its behaviour.
                if (preset != "FPSPunch" && preset != "FPSThrow") continue;
                _changedActions[a.Pointer] = (a.interactionName, a.useCameraJolt, a.mainSpecialAction, a.action.throwObjectsAtTarget);
                if (preset == "FPSPunch")
                {
                    a.useCameraJolt = false; a.mainSpecialAction = FirstPersonItem.SpecialAction.None;
                    // The label is changed only once the string table holds a translated "Fire".
                    // Otherwise the game's own label stays.
                    if (DdsReady()) a.interactionName = "Fire";
                }
                else
                {
                    a.action.throwObjectsAtTarget = false; a.mainSpecialAction = FirstPersonItem.SpecialAction.None;
                    if (DdsReady()) a.interactionName = "Aim";
                }
                n++;
            }
            _actionsInfo = $"{n} changed ({gun.name}), labels {(DdsReady() ? "Fire/Aim" : "the game's")}";
            try { InteractionController.Instance.UpdateInteractionText(); } catch { }
        }
        catch (Exception e) { _actionsInfo = "actions: " + e.Message; }
    }

    /// <summary>Once: puts the translated "Fire" and "Aim" labels into the game's interaction string table.</summary>
    bool DdsReady()
    {
        // `_ddsState` is 0 when not yet tried, 1 on success and -1 on failure. It is set to -1
        // before trying, so a failure or exception is never retried.
        if (_ddsState != 0) return _ddsState > 0;
        _ddsState = -1;
        try
        {
            Type ddsType = GameType("Strings");
            object inst = ddsType?.GetProperty("Instance", BindingFlags.Public | BindingFlags.Static)?.GetValue(null);
            // Searches the game's `Strings` type for any dictionary property, static or on its
            // instance, that holds a `ui.interaction` table.
            foreach (PropertyInfo p in ddsType?.GetProperties(BindingFlags.Public | BindingFlags.Static | BindingFlags.Instance) ?? [])
                if (p.PropertyType.Name.StartsWith("Dictionary"))
                {
                    object d = p.GetGetMethod()?.IsStatic == true ? p.GetValue(null) : inst != null ? p.GetValue(inst) : null;
                    if (d == null) continue;
                    MethodInfo contains = d.GetType().GetMethod("ContainsKey");
                    PropertyInfo item = d.GetType().GetProperty("Item");
                    if (contains == null || item == null) continue;
                    if (contains.Invoke(d, ["ui.interaction"]) is not bool b || !b) continue;
                    object lang = item.GetValue(d, ["ui.interaction"]);
                    PropertyInfo byId = lang?.GetType().GetProperty("Item");
                    Type[] pair = lang?.GetType().GetGenericArguments();
                    // Skips tables whose inner keys are not strings.
                    if (byId == null || pair?.Length != 2 || pair[0] != typeof(string)) continue;
                    // A table whose values are not plain strings cannot take the labels, so the
                    // attempt ends there.
                    if (pair[1] != typeof(string)) { _actionsInfo = "labels: the game keeps " + pair[1].Name; return false; }
                    foreach ((string key, string txt) in new[] { ("Fire", Lang.T("Fire")), ("Aim", Lang.T("Aim")) })
                        byId.SetValue(lang, txt, [key]);
                    _ddsState = 1; return true;
                }
        }
        catch (Exception e) { _actionsInfo = "labels: " + e.Message; }
        return false;
    }

    void DeclareGymMachines()
    {
        // Incoming messages are accepted only when non-null with data under 200 characters.
        try { _gymUseMsg = Mod.Net.Message<GymUse>("gym-use", Senders.Anyone).Validate((from, m) => m != null && (m.Data?.Length ?? 0) < 200).Handle(GotGymUse); }
        catch (Exception e) { _gymInfo = "co-op message: " + e.Message; }
        Mod.Ticks.Update("gym-machines", GymFrame);
        // On world unload, every tracked machine, whether ours or another player's, goes to
        // `Restore` and the list is emptied.
        Sod.Game.WorldUnloaded += _ => { foreach (MachineUse u in _machineUses) Restore(u); _machineUses.Clear(); };
    }

    /// <summary>Starts a machine somewhere in the world, found by its preset, for a while.</summary>
    void StartMachine(Vector3 at, string preset, float seconds)
    {
        try
        {
            // The message is sent only after a matching machine is found locally.
            if (UseMachine(at, preset, seconds, true) == null) { _gymInfo = $"no {preset} found at {at}"; return; }
            SendGymUse(at, preset, seconds);
        }
        catch (Exception e) { _gymInfo = "start: " + e.Message; }
    }

    void StopMyMachine()
    {
        // Iterates a copy so entries can be removed inside the loop. Each stop is broadcast with
        // zero seconds.
        foreach (MachineUse u in _machineUses.Where(x => x.Mine).ToList())
        {
            Restore(u);
            _machineUses.Remove(u);
            try { if (u.Root != null) SendGymUse(u.Root.transform.position, PresetOf(u.Root), 0f); } catch { }
        }
    }

    void SendGymUse(Vector3 at, string preset, float seconds)
    {
        // Invariant culture keeps a dot as the decimal separator whatever the locale, matching the
        // parser in `GotGymUse`.
        static string F(float f) => f.ToString("0.##", CultureInfo.InvariantCulture);
        if (_gymUseMsg == null) return;
        try
        {
            // Nothing is sent unless networking is on and at least two players have the mod.
            if (!Mod.Net.IsEnabled || Mod.Net.PlayersWithMod.Count() < 2) return;
            // The payload is "x|y|z|preset|seconds", for example "1.5|0|-3.25|<preset>|30".
            _gymUseMsg.ToOthers(new GymUse($"{F(at.x)}|{F(at.y)}|{F(at.z)}|{preset}|{F(seconds)}"));
            _gymSent++;
        }
        catch (Exception e) { _gymInfo = "send: " + e.Message; }
    }

    void GotGymUse(PlayerRef from, GymUse m)
    {
        static float P(string s) => float.Parse(s, CultureInfo.InvariantCulture);
        // The player's own echoes are ignored, as is anything before the world is ready.
        if (m == null || from.IsLocal || !Sod.Game.IsWorldReady) return;
        _gymGot++;
        try
        {
            string[] parts = (m.Data ?? "").Split('|');
            // A payload with fewer than five fields is dropped. A field that cannot be parsed as a
            // number throws and is caught below.
            if (parts.Length < 5) return;
            Vector3 at = new(P(parts[0]), P(parts[1]), P(parts[2]));
            float seconds = P(parts[4]);
            // Another player's machine use is cleared when its root is within sqrt(2.5), about
            // 1.58 units, of the given point.
            foreach (MachineUse u in _machineUses.Where(x => !x.Mine && x.Root != null && (x.Root.transform.position - at).sqrMagnitude < 2.5f).ToList())
            {
                Restore(u);
                _machineUses.Remove(u);
            }
            // A message with zero seconds only stops the machine. That is the form `StopMyMachine`
            // sends.
            if (seconds > 0) UseMachine(at, parts[3], seconds, false);
        }
        catch (Exception e) { _gymInfo = "got: " + e.Message; }
    }

    /// <summary>
    /// Strips the "(Clone)" suffix that Unity adds to instantiated objects, so names compare
    /// against preset names.
    /// </summary>
    static string PresetOf(GameObject go) => (go?.name ?? "").Replace("(Clone)", "").Trim();

    /// <summary>Finds the nearest machine of this preset within reach and records its moving parts.</summary>
    MachineUse UseMachine(Vector3 at, string preset, float seconds, bool mine)
    {
        GameObject root = null;
        // The best distance starts at 3 units, as 9 squared. Colliders come from a 2-unit sphere,
        // but an ancestor found above them may sit a little further off.
        float best = 9f;
        foreach (Collider col in Physics.OverlapSphere(at, 2f, -1, QueryTriggerInteraction.Collide))
        {
            if (col == null) continue;
            Transform t = col.transform;
            // Checks the collider's own transform and at most three parents, and stops at the
            // first one whose name matches the preset.
            for (int up = 0; t != null && up < 4; up++, t = t.parent)
            {
                if (PresetOf(t.gameObject) != preset) continue;
                float d = (t.position - at).sqrMagnitude;
                if (d < best) { best = d; root = t.gameObject; }
                break;
            }
        }
        if (root == null) return null;
        // Any earlier use of the same machine is handed to `Restore` and replaced.
        foreach (MachineUse u in _machineUses.Where(x => x.Root == root).ToList())
        {
            Restore(u);
            _machineUses.Remove(u);
        }
        // The use lasts half a second longer than requested.
        MachineUse use = new() { Root = root, Model = PetDecor.ModelOf(preset), Start = Time.time, Until = Time.time + seconds + 0.5f, Mine = mine };
        foreach (Transform part in root.GetComponentsInChildren<Transform>(true))
        {
            string n = (part.name ?? "").ToLowerInvariant();
            // A part counts as moving when its lowercase name starts with a kind followed by `_`
            // or a digit. For kind k, "k_a" and "k3" match and are recorded as k, "k2…" is
            // recorded as k2, and "kx" does not match.
            string kind = MovingParts.FirstOrDefault(k => n.StartsWith(k) && n.Length > k.Length && (n[k.Length] == '_' || char.IsDigit(n[k.Length])));
            // Each part is stored with its starting local position and rotation.
            if (kind != null) use.Parts.Add((part, n[kind.Length] == '2' ? kind + "2" : kind, part.localPosition, part.localRotation));
        }
        _machineUses.Add(use);
        _gymInfo = $"{preset}: {use.Parts.Count} moving parts" + (mine ? "" : " (another player)");
        return use;
    }
}
