/*
 * Restores the pet furniture saved from an earlier run and drives the per-frame pet interaction.
 * RestorePetFurniture is retried until it sets _petFurnRestored. It matches each saved entry
 * against furniture already in the home, re-creates missing pieces at the node found near their
 * saved position, and tops apartment storage back up through StoredPetFurniture and PutInStorage.
 * PetInteractFrame picks the pet in front of the camera, suppresses the game's interact actions
 * while a pet is in sight, and shares one HUD prompt between pets, wall posters and the delivery
 * crate. It then sends each key press to the matching pet action.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Injection;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;
using TMPro;
using SodApi;

namespace NewLife
{
    public sealed partial class Plugin : SodPlugin<Plugin>
    {
        // ==================== Furniture left behind by yourself ====================

        private void RestorePetFurniture(List<FurnitureLocation> placed)
        {
            // Once _petFurnRestored is set, every later call does nothing. Until then, a call that
            // finds nothing to work with raises _petFurnTries, and the restore gives up when that
            // counter passes 30.
            if (_petFurnRestored || _petFurn == null || !Sod.Game.IsWorldReady) return;
            var left = _petFurn.Value;
            var home = Sod.Player.Home.Native;
            // If presets are already loaded, a missing or empty saved list or a missing home ends
            // the restore at once. If presets are still empty, it waits and retries instead.
            if (left == null || left.Count == 0 || home == null || PetDecor.Presets.Count == 0)
            {
                // give PetDecor a few seconds to bring its presets in; otherwise the
                // slot covers a future run where you last left it empty
                if (PetDecor.Presets.Count > 0 || ++_petFurnTries > 30) _petFurnRestored = true;
                return;
            }
            try
            {
                // Only nodes with a known position are kept. NodeAt returns the first node within
                // 0.2 units of a point (squared distance under 0.04), or null.
                var nodes = Native.Items(Native.Get(home, "nodes"))
                    .Select(n => (n, p: NodePos(n))).Where(x => x.p.HasValue).ToList();
                object NodeAt(Vector3 fc) =>
                    nodes.Where(x => (x.p.Value - fc).sqrMagnitude < 0.04f).Select(x => x.n).FirstOrDefault();
                // An empty node list uses the same retry counter as the missing-preset case, so
                // both waits together stop after 30 counted calls.
                if (nodes.Count == 0)
                {
                    if (++_petFurnTries > 30) _petFurnRestored = true;
                    return;
                }
                // was counts pieces already in place, back counts pieces placed again, restored
                // counts pieces returned to storage, and fail counts everything that could not be
                // done.
                int was = 0, back = 0, fail = 0, restored = 0;
                // For each stored preset, the loop adds the saved count minus the count already in
                // storage. For example, 3 saved and 1 in storage runs twice, and 0 or fewer runs
                // none. Every piece is anchored at the home's first NewNode, not at a saved
                // position.
                var have = StoredPetFurniture();
                // things that were in storage go back there - only as many as storage is missing
                foreach (var g in left.Where(x => x.Stored).GroupBy(x => x.Preset))
                    for (int i = g.Count() - have.Count(n => n == g.Key); i-- > 0; )
                        if (PutInStorage(g.Key, nodes.Select(x => x.n).OfType<NewNode>().FirstOrDefault())) restored++; else fail++;
                foreach (var s in left.Where(x => !x.Stored))
                {
                    // A placed entry counts as already back when some placed furniture has the
                    // same preset name and an anchor within 0.2 units of the saved anchor
                    // position.
                    var want = new Vector3(s.X, s.Y, s.Z);
                    // already back
                    var had = placed.Any(f =>
                    {
                        if (f.furniture == null) return false;
                        if (f.furniture.name != s.Preset) return false;
                        var p = NodePos(f.anchorNode);
                        return p.HasValue && (p.Value - want).sqrMagnitude < 0.04f;
                    });
                    if (had) { was++; continue; }
                    // A preset name that is no longer loaded, or no node near the saved anchor,
                    // counts as a failure without trying to place anything.
                    var pr = PetDecor.Presets.FirstOrDefault(p => p != null && p.name == s.Preset);
                    var node = NodeAt(want) as NewNode;
                    if (pr == null || node == null) { fail++; continue; }
                    try
                    {
                        var items = new Il2CppSystem.Collections.Generic.List<FurnitureClass>();
                        foreach (var c in pr.classes) items.Add(c);
                        var occupies = new Il2CppSystem.Collections.Generic.List<NewNode>();
                        occupies.Add(node);
                        // Each extra covered node is stored as an "x;y;z" string parsed with the
                        // invariant culture. Entries without exactly three parts are skipped, and
                        // a node found twice is added once. A number that will not parse throws
                        // and lands in the catch below as a failure.
                        foreach (var o in s.Covers)
                        {
                            var q = o.Split(';');
                            if (q.Length != 3) continue;
                            var n = NodeAt(new Vector3(float.Parse(q[0], System.Globalization.CultureInfo.InvariantCulture),
                                float.Parse(q[1], System.Globalization.CultureInfo.InvariantCulture),
                                float.Parse(q[2], System.Globalization.CultureInfo.InvariantCulture))) as NewNode;
                            if (n != null && !occupies.Contains(n)) occupies.Add(n);
                        }
                        // A scale of 0.01 or less is read as 1, so such an entry spawns at uniform
                        // scale (1,1,1).
                        float sc = s.Scale > 0.01f ? s.Scale : 1f;
                        // The location is built from the saved angle, anchor node, covered nodes,
                        // scale and offset, with the preset's classes as its items.
                        var fl = new FurnitureLocation(items, s.Angle, node, occupies, false,
                            UnityEngine.Vector2.zero, 0, new Vector3(sc, sc, sc), true,
                            new Vector3(s.OffX, s.OffY, s.OffZ));
                        fl.furniture = pr;
                        // The room is read from the anchor node's "room" member. Without a room
                        // the piece cannot be added, so it counts as failed.
                        var room = Native.Get(node, "room") as NewRoom;
                        if (room == null) { fail++; continue; }
                        // The result of AddFurnitureCustom is preferred when non-null. If nothing
                        // has been spawned yet, SpawnObject is tried, and a throw there is
                        // ignored, so the piece still counts as put back.
                        var added = room.AddFurnitureCustom(fl) ?? fl;
                        if (added.spawnedObject == null) { try { added.SpawnObject(true); } catch { } }
                        back++;
                    }
                    catch (Exception ex) { fail++; _petFurnInfo = "placing failed: " + ex.Message; }
                }
                // The restore is marked done even when some pieces failed, so failed pieces are
                // not retried in this session.
                _petFurnRestored = true;
                // The last error is appended only when it begins with "placing". A result might
                // read "after load: 2 put back, 1 back into storage, 0 already there, 1 failed –
                // placing failed: …".
                _petFurnInfo = $"after load: {back} put back, {restored} back into storage, {was} already there, {fail} failed" +
                    (_petFurnInfo.StartsWith("placing") ? " – " + _petFurnInfo : "");
                Mod.Log.Info("Pets: your pet furniture " + _petFurnInfo);
            }
            catch (Exception ex) { _petFurnRestored = true; _petFurnInfo = "restore failed: " + ex.Message; Mod.Log.Warning("Pets: " + _petFurnInfo); }
        }

        // what the apartment itself has stored away - read live, because storage is saved game state too
        private static List<string> StoredPetFurniture()
        {
            // Duplicate names are kept on purpose, because the caller counts copies per preset.
            var names = new List<string>();
            try
            {
                var c = PlayerApartmentController.Instance;
                if (c == null) return names;
                // The name comes from the stored preset when one is set, otherwise from presetStr.
                // Empty names and names PetDecor does not report as its own are dropped.
                foreach (var fs in Native.Items(Native.Get(c, "furnitureStorage")))
                {
                    string nm = (Native.Get(fs, "preset") as FurniturePreset)?.name
                        ?? Native.Get(fs, "presetStr") as string ?? "";
                    if (nm.Length > 0 && PetDecor.IsModFurniture(nm)) names.Add(nm);
                }
            }
            catch { }
            // On any exception, the names gathered so far are returned, so the caller may see
            // fewer stored pieces than exist.
            return names;
        }

        // put an object straight into the apartment's own storage, at its own node
        private bool PutInStorage(string presetName, NewNode anchor)
        {
            // Returns true only when the piece was added and moved without throwing. A missing
            // preset, anchor, controller or room returns false. Errors are kept in _petFurnInfo
            // with a "storage:" prefix.
            try
            {
                var pr = PetDecor.Presets.FirstOrDefault(p => p != null && p.name == presetName);
                var c = PlayerApartmentController.Instance;
                if (pr == null || anchor == null || c == null) return false;
                var items = new Il2CppSystem.Collections.Generic.List<FurnitureClass>();
                foreach (var cl in pr.classes) items.Add(cl);
                var occupies = new Il2CppSystem.Collections.Generic.List<NewNode>();
                occupies.Add(anchor);
                // The piece is placed at its anchor with angle 0, unit scale and no offset,
                // because it goes straight into storage afterwards.
                var fl = new FurnitureLocation(items, 0, anchor, occupies, false, UnityEngine.Vector2.zero, 0,
                    UnityEngine.Vector3.one, true, UnityEngine.Vector3.zero);
                fl.furniture = pr;
                var room = Native.Get(anchor, "room") as NewRoom;
                if (room == null) return false;
                var added = room.AddFurnitureCustom(fl);
                // The object returned by AddFurnitureCustom is moved when there is one, otherwise
                // the locally built location is.
                c.MoveFurnitureToStorage(added != null ? added : fl);
                return true;
            }
            catch (Exception ex) { _petFurnInfo = "storage: " + ex.Message; return false; }
        }

        /// <summary>
        /// Counts placed and stored entries separately. A null slot or a null list shows 0 for
        /// both.
        /// </summary>
        private string PetFurnitureLine() =>
            $"  your pet furniture: {_petFurn?.Value?.Count(x => !x.Stored) ?? 0} placed and {_petFurn?.Value?.Count(x => x.Stored) ?? 0} stored kept, {_petFurnInfo}\n";

        // ==================== Petting and feeding ====================

        private void DeclarePetInteract()
        {
            // PetInteractFrame runs on every update tick. On world unload the target is cleared,
            // suppressed keys are released and the pet prompt is hidden, so no block outlives the
            // world.
            Mod.Ticks.Update("pet-interact", PetInteractFrame);
            Sod.Game.WorldUnloaded += _ => { _lookedAt = null; ReleaseInteractKeys(); ShowPetPrompt(null); };
        }

        private void PetInteractFrame()
        {
            // An animal is only looked for when the world and player are ready, no popup is open,
            // nothing captures typing or input, the game is not paused and the cursor is locked.
            // _lookingOk records that outcome for the poster and crate checks.
            PetActor looking = null;
            try
            {
                if (Sod.Game.IsWorldReady && Sod.Player.IsReady && !PopupBusy && _petPopup is not { IsDone: false }
                    && !InputCapture.IsTyping && !InputCapture.IsCaptured && Time.timeScale > 0f && Cursor.lockState == CursorLockMode.Locked)
                {
                    _lookingOk = true;
                    looking = LookedAtAnimal();
                }
                else _lookingOk = false;
            }
            catch { looking = null; }
            // Keys are held or released only when the target changes. Moving from one pet straight
            // to another keeps the same suppression.
            if (looking != _lookedAt)
            {
                _lookedAt = looking;
                if (looking is not null) HoldInteractKeys(); else ReleaseInteractKeys();
            }
            (string, string)? sheet = null;
            // Priority runs pet, then poster, then crate. A poster or the crate only gets the
            // prompt while no pet is in sight.
            if (looking is null && _lookingOk)
                try { sheet = LookedAtPoster(); } catch { }
            if (sheet is var (t, c)) ShowPosterPrompt(t, c);
            else if (looking is null && _lookingOk && LookingAtCrate())
            {
                ShowPosterPrompt(Lang.F($"Delivery crate – {B.CrateLeft}% still inside"), "<b>[F]</b> " + Lang.T("Unpack some of it"));
                // F unpacks part of the crate, and any failure is kept in _petInfo.
                try { if (Sod.Input.GetKeyDown(KeyCode.F)) UnpackByHand(); } catch (Exception ex) { _petInfo = "crate: " + ex.Message; }
            }
            else
            {
                // With no pet in sight, ShowPetPrompt(null) hides the prompt and the frame ends.
                ShowPetPrompt(looking);
                if (looking is null) return;
                try
                {
                    // Only one action fires per frame. F and T mean different things by role:
                    // adopting versus buying from the shelter, and taking an orphan to the family
                    // versus a trick by your own cat or dog.
                    if (Sod.Input.GetKeyDown(KeyCode.Mouse0)) PetIt(looking);
                    else if (Sod.Input.GetKeyDown(KeyCode.Mouse1)) FeedIt(looking);
                    else if (Sod.Input.GetKeyDown(KeyCode.F) && looking.Role is "stray" or "orphan") AdoptIt(looking);
                    else if (Sod.Input.GetKeyDown(KeyCode.F) && looking.Role == "shelter") AdoptShelterActor(looking);
                    else if (Sod.Input.GetKeyDown(KeyCode.T) && looking.Role == "orphan" && !looking.Follow) TakeToFamily(looking);
                    else if (Sod.Input.GetKeyDown(KeyCode.T) && looking.Role == "mine" && looking.Kind is "cat" or "dog") DoATrick(looking);
                    else if (Sod.Input.GetKeyDown(KeyCode.L) && looking.Role == "mine" && looking.Follow && looking.Kind is "cat" or "dog") ToggleLeash(looking.PetId);
                    else if (Sod.Input.GetKeyDown(KeyCode.G) && looking.Role == "mine" && HaveBall) ThrowBall(looking);
                }
                catch (Exception ex) { _petInfo = "interact: " + ex.Message; }
            }
        }

        PetActor LookedAtAnimal()
        {
            // Parrots qualify even when caged, cats and dogs only when uncaged, and other kinds
            // never. Hidden, fleeing and "remote" actors are skipped.
            var cam = Camera.main;
            if (cam == null) return null;
            var eye = cam.transform.position;
            var fwd = cam.transform.forward;
            PetActor best = null;
            float bestD = float.MaxValue;
            foreach (var a in _actors)
            {
                if (a.Root == null || !a.Root.activeInHierarchy || a.Fleeing || a.Role == "remote") continue;
                if (a.Kind != "parrot" && (a.Caged || (a.Kind != "cat" && a.Kind != "dog"))) continue;
                float size = a.Sp.Size * a.Scale;
                // The aim point sits 35% of the scaled size above the root. It must lie 0.2–2.6
                // units ahead along the view, and within half the size plus 0.15 of the view ray.
                // With size 0.6, 1.5 ahead and 0.3 to the side, the limit is 0.45 and the score is
                // 0.3/1.5 = 0.2.
                var target = a.Root.transform.position + Vector3.up * size * 0.35f;
                var to = target - eye;
                float along = Vector3.Dot(to, fwd);
                if (along < 0.2f || along > 2.6f) continue;
                float off = (to - fwd * along).magnitude;
                if (off > size * 0.5f + 0.15f) continue;
                // The score is the sideways offset over the forward distance, so the animal
                // closest to the screen centre wins. The linecast, the costliest check, runs only
                // for a candidate that beats the current best.
                float d = off / along;
                if (d >= bestD) continue;
                // The line stops 0.1 units short of the aim point. Any non-trigger collider on any
                // layer in between hides the animal.
                if (Physics.Linecast(eye, target - to.normalized * 0.1f, out _, ~0, QueryTriggerInteraction.Ignore)) continue;
                best = a; bestD = d;
            }
            return best;
        }

        void ShowPetPrompt(PetActor a)
        {
            // A null actor hides the canvas if it is visible. Otherwise the canvas is created on
            // first use with BuildPetPrompt, and nothing is written until its labels exist and are
            // alive.
            if (a == null) { if (_petPromptCanvas != null && _petPromptCanvas.Visible) _petPromptCanvas.Visible = false; return; }
            if (_petPromptCanvas == null) _petPromptCanvas = Overlay.Create("newlife-pet-prompt", BuildPetPrompt);
            _petPromptCanvas.Show = OverlayVisibility.InWorld; _petPromptCanvas.BlocksClicks = false;
            if (!_petPromptCanvas.Visible) _petPromptCanvas.Visible = true;
            if (_petPromptTitle == null || !_petPromptTitle.IsAlive) return;
            PlacePrompt(false);
            string word = PetWord(a.Kind);
            // Parrots only get a listen hint, because PetIt hands them to ParrotTalk.
            if (a.Kind == "parrot")
            {
                _petPromptTitle.Text = a.Name.Length > 0 ? Lang.F($"{a.Name} the {word}") : word;
                _petPromptKeys.Text = "<b>[" + Lang.T("Left click") + "]</b> " + Lang.T("Listen");
                _petPromptSay.Text = Time.realtimeSinceStartup < _petSayUntil ? _petSay : "";
                return;
            }
            _petPromptTitle.Text = a.Role == "shelter" ? Lang.F($"{a.Name} – waiting for a home")
                : a.Role == "stray" ? Lang.F($"Stray {word}") : a.Role == "guard" ? Lang.T("Guard dog")
                : a.Role == "orphan" ? Lang.F($"{a.Name} – all alone") : a.Role == "mine" ? Lang.F($"{a.Name} – your {word}")
                : a.Name.Length > 0 ? Lang.F($"{a.Name} the {word}") : word;
            // The key hints follow the role checks used by the key handling in PetInteractFrame,
            // so a hint appears only for the actions that role allows.
            string keys = $"<b>[{Lang.T("Left click")}]</b> {Lang.T("Pet")}   <b>[{Lang.T("Right click")}]</b> {Lang.T("Feed")} ({Treats})";
            if (a.Role is "stray" or "orphan") keys += "   <b>[F]</b> " + Lang.T("Adopt");
            if (a.Role == "shelter") keys += "   <b>[F]</b> " + Lang.F($"Adopt – {ShelterPrice} Crows");
            if (a.Role == "orphan" && !a.Follow) keys += "   <b>[T]</b> " + Lang.T("Take to the family");
            if (a.Role == "mine" && HaveBall) keys += "   <b>[G]</b> " + Lang.T("Play");
            if (a.Role == "mine" && (a.Kind == "cat" || a.Kind == "dog")) keys += "   <b>[T]</b> " + Lang.T("Trick");
            if (a.Role == "mine" && a.Follow && a.Kind is "cat" or "dog" && HaveLeash) keys += "   <b>[L]</b> " + (IsLeashed(a) ? Lang.T("Leash off") : Lang.T("Leash"));
            _petPromptKeys.Text = keys;
            // The spoken line shows only until _petSayUntil, which PetSays sets 2.5 seconds ahead.
            _petPromptSay.Text = Time.realtimeSinceStartup < _petSayUntil ? _petSay : "";
        }

        // the prompt's two shapes - the wide room to read a sheet of paper is only claimed while reading one
        void PlacePrompt(bool poster)
        {
            // Layout changes only when the mode changes. The poster shape uses a 620×128 panel
            // with a 600×88 text area and hides the spoken line. The pet shape uses a 560×86 panel
            // with a 540×24 key line.
            if (_posterMode == poster || _petPromptPanel == null || !_petPromptPanel.IsAlive) return;
            _posterMode = poster;
            UiLayout.Place(_petPromptPanel, UiAnchor.Bottom, 0, poster ? -130 : -110, poster ? 620 : 560, poster ? 128 : 86);
            UiLayout.Place(_petPromptKeys, UiAnchor.Top, 0, -32, poster ? 600 : 540, poster ? 88 : 24);
            _petPromptSay.Visible = !poster;
        }

        // the wall poster's own line - shown in the same HUD bit the pet line uses
        void ShowPosterPrompt(string title, string text)
        {
            // Shares the canvas and labels with the pet prompt. The keys label carries the poster
            // or crate text.
            if (_petPromptCanvas == null) _petPromptCanvas = Overlay.Create("newlife-pet-prompt", BuildPetPrompt);
            _petPromptCanvas.Show = OverlayVisibility.InWorld; _petPromptCanvas.BlocksClicks = false;
            if (!_petPromptCanvas.Visible) _petPromptCanvas.Visible = true;
            if (_petPromptTitle == null || !_petPromptTitle.IsAlive) return;
            PlacePrompt(true);
            _petPromptTitle.Text = title;
            _petPromptKeys.Text = text;
        }

        void BuildPetPrompt(SodApi.OverlayCanvas canvas)
        {
            canvas.BlocksClicks = false;
            // Builds the panel in the pet shape, with the same sizes PlacePrompt(false) sets, as
            // three stacked labels: title, keys and the dimmed spoken line.
            _petPromptPanel = UiLayout.Place(Widgets.Panel(canvas, new Color(0f, 0f, 0f, 0.55f)), UiAnchor.Bottom, 0, -110, 560, 86);
            _petPromptTitle = UiLayout.Place(Widgets.Label(_petPromptPanel, "", 18f, UiAnchor.Top), UiAnchor.Top, 0, -6, 540, 24);
            _petPromptTitle.Bold = true;
            _petPromptKeys = UiLayout.Place(Widgets.Label(_petPromptPanel, "", 16f, UiAnchor.Top), UiAnchor.Top, 0, -32, 540, 24);
            _petPromptSay = UiLayout.Place(Widgets.Label(_petPromptPanel, "", 15f, UiAnchor.Top), UiAnchor.Top, 0, -58, 540, 22);
            _petPromptSay.Color = UiColors.TextDim;
        }

        /// <summary>
        /// The line stays on the prompt for 2.5 seconds of real time, so pausing does not stretch
        /// it.
        /// </summary>
        void PetSays(string text) { _petSay = text; _petSayUntil = Time.realtimeSinceStartup + 2.5f; }

        // ==================== Keys held back while a pet is in sight ====================

        void HoldInteractKeys()
        {
            // Does nothing while any handles are held, so suppression is never stacked. Each
            // action id is suppressed separately. Only handles that come back as IDisposable are
            // kept, and the last failure's message stays in _petBlockInfo.
            if (_petBlocks.Count > 0) return;
            var held = new List<string>();
            foreach (var id in InteractActions)
                try
                {
                    if (Sod.Input.Suppress(id) is IDisposable d) { _petBlocks.Add(d); held.Add(id); }
                }
                catch (Exception ex) { _petBlockInfo = id + ": " + ex.Message; }
            if (held.Count > 0) _petBlockInfo = "held back: " + string.Join(", ", held);
        }

        void ReleaseInteractKeys()
        {
            // Every handle is disposed and the list emptied, even if one Dispose throws.
            foreach (var o in _petBlocks)
                try { (o as IDisposable)?.Dispose(); } catch { }
            _petBlocks.Clear();
        }

        void PetIt(PetActor a)
        {
            // Parrots ignore the cooldown and go straight to ParrotTalk.
            if (a.Kind == "parrot") { ParrotTalk(a); return; }
            if (a.PetCd > 0) return;
            // PetCd blocks another petting for 1.2 seconds.
            a.PetCd = 1.2f; a.PetT = 2.4f;
            // stroking your own pet counts as care, at most once every thirty seconds
            if (a.Role == "mine" && Time.realtimeSinceStartup - a.PatAt > 30)
            {
                a.PatAt = Time.realtimeSinceStartup;
                CarePet(a.PetId, 0, 3);
            }
            a.Moving = false;
            // your own cat calms you at most once a minute; otherwise a cat purrs and a dog wags
            string word = PetWord(a.Kind);
            // The calming branch applies only to your own cat, and only when at least 60 seconds
            // have passed since _calmAt. Other cats just purr.
            if (a.Role == "mine" && a.Kind == "cat"
                && Time.realtimeSinceStartup - _calmAt >= 60f)
            {
                PetSay(a, "purr", 5f, 0.9f); CalmedByCat(a);
            }
            else if (a.Kind == "cat")
            {
                PetSay(a, "purr", 5f, 0.9f);
                PetSays(a.Role == "stray" ? Lang.F($"The {word} purrs.") : Lang.F($"{a.Name} purrs."));
            }
            else
            {
                PetSay(a, "pant", 6f, 0.7f);
                PetSays(a.Role == "stray" ? Lang.F($"The {word} wags its tail.") : Lang.F($"{a.Name} wags their tail."));
            }
            // A stray gains trust on each petting and becomes a friend from its second. If it
            // already follows you, Leave is raised to at least 180.
            if (a.Role == "stray") { a.Trust++; if (++a.Petted >= 2) a.Friend = true; if (a.Follow) a.Leave = Mathf.Max(a.Leave, 180); }
        }
    }
}
