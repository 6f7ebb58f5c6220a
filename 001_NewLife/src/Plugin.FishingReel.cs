/*
 * Runs the fishing minigame around a held rod. RodFrame is registered per frame by
 * DeclareFishingRod. It checks whether the selected slot holds the rod preset, hangs a rod model
 * in the first-person hand and sends left clicks to FishingClick, then runs ReelFrame and
 * UpdateFloat. During a reel, ReelStep moves the green bar and the fish in 0..1 strip units, fills
 * or drains _progress and rolls one treasure chance. DrawReel turns those units into pixels on an
 * overlay canvas built once by BuildReelWidgets. EndReel copies the outcome, clears state through
 * ResetReel and only then pays out the fish or the treasure.
 */
using System;
using Il2CppInterop.Runtime.InteropTypes;
using UnityEngine;
using SodApi;

namespace NewLife
{
    public sealed partial class Plugin
    {
        // ======== THE FISHING REEL GAME ========
        // A click casts the rod. Then the reel: a fish swims in the water strip
        // and the green bar, raised while left click is held, has to stay on it.
        // How the fish moves depends on its nature this reel.

        // ======== THE REEL ========
        // Bar physics: holding grows up (acceleration), letting go falls
        // (gravity). The fish wanders between targets on a timer that speeds up
        // with difficulty, and darts stay darts through every difficulty step.
        private void ReelStep(float dt)
        {
            // Frames with a zero, negative or over 0.25 s delta are skipped whole, reel clock
            // included, so a hitch or pause can't fling the bar or teleport the fish.
            if (dt <= 0f || dt > 0.25f) return;
            _reelTime += dt;

            bool up = false;
            // Input is only read when no popup is busy, and a throwing input call leaves up false,
            // so the bar just falls.
            if (!PopupBusy) try { up = SodApi.Sod.Input.GetKey((UnityEngine.KeyCode)323); } catch { }  // left button
            // Holding accelerates the bar at 2.4 strip heights per second squared and releasing
            // pulls it down at 2.0, capped at ±1.3 per second; from rest, 0.5 s of holding gives
            // velocity 1.2.
            _barVel = Mathf.Clamp(_barVel + (up ? 2.4f : -2.0f) * dt, -1.3f, 1.3f);
            _barPos += _barVel * dt;
            // The bar's top edge may not pass 1, so its lowest position stays in 0..maxTop.
            float maxTop = 1f - _barSize;
            // Hitting the floor faster than 0.3 bounces back at 35% speed (velocity -1.0 becomes
            // +0.35); slower hits just stop.
            if (_barPos < 0f) { _barPos = 0f; _barVel = _barVel < -0.3f ? -_barVel * 0.35f : 0f; }
            // At the top only upward speed is cancelled, with no bounce, so releasing still lets
            // the bar fall right away.
            if (_barPos > maxTop) { _barPos = maxTop; if (_barVel > 0f) _barVel = 0f; }

            // The fish picks a new target only when the reel clock passes _nextTurn, set in the
            // block below.
            if (_reelTime >= _nextTurn)
            {
                // Base swing per nature: calm 0.25, dart 0.75, anything else including sinker and
                // floater 0.5.
                float amp = _reelStyle == "calm" ? 0.25f : _reelStyle == "dart" ? 0.75f : 0.5f;
                // Difficulty scales the swing from 0.6× to 1.2× the base; a dart at difficulty 0.5
                // gets spread 0.75 × 0.9 = 0.675 around its current height.
                float spread = amp * (0.6f + _reelDiff * 0.6f);
                float next = _fishY + UnityEngine.Random.Range(-spread, spread);
                // Sinkers and floaters are pulled 35% of the way toward 0.1 or 0.9, so they tend
                // to stay low or high.
                if (_reelStyle == "sinker") next = Mathf.Lerp(next, 0.1f, 0.35f);
                if (_reelStyle == "floater") next = Mathf.Lerp(next, 0.9f, 0.35f);
                _fishTarget = Mathf.Clamp01(next);
                float gap = _reelStyle == "calm" ? 1.4f : _reelStyle == "dart" ? 0.55f : 0.9f;
                // Time to the next turn: calm 1.4, dart 0.55, others 0.9, times (1.2 − 0.6 ×
                // difficulty), times a random 0.6–1.4; a calm fish at difficulty 1 turns again
                // after 0.50–1.18 s.
                _nextTurn = _reelTime + gap * (1.2f - _reelDiff * 0.6f) * UnityEngine.Random.Range(0.6f, 1.4f);
            }
            // Swim factor per nature grows with difficulty, from 0.7× at zero to 2.0× at one.
            float swim = (_reelStyle == "dart" ? 3.2f : _reelStyle == "calm" ? 1.1f : 1.8f) * (0.7f + _reelDiff * 1.3f);
            // Velocity eases toward distance-to-target times swim, blending dt × 6 of the way each
            // frame (about 10% at 60 fps), so the fish slows as it nears its target.
            _fishVel = Mathf.Lerp(_fishVel, (_fishTarget - _fishY) * swim, Mathf.Clamp01(dt * 6f));
            // A sine wobble adds up to 0.2 × difficulty strip heights per second on top of the
            // swim; at difficulty zero there is none.
            _fishY = Mathf.Clamp01(_fishY + _fishVel * dt + Mathf.Sin(_reelTime * 9f) * 0.02f * _reelDiff * dt * 10f);

            // The fish counts as inside with 0.02 of slack above and below the bar.
            bool inBar = _fishY >= _barPos - 0.02f && _fishY <= _barPos + _barSize + 0.02f;
            // Filling runs at 0.2 per second, so going from empty to full needs at least 5 s on
            // the fish.
            if (inBar) _progress += 0.2f * dt;
            else
            {
                // Drain while off the fish is 0.15 per second, or 0.11 with tackle.
                _progress -= (HasTackle ? 0.11f : 0.15f) * dt;
                if (_reelTime > 0.6f) _perfect = false;       // strayed after the first moments
            }

            // THE TREASURE – luck plus fishing skill call it up; holding the bar
            // over it fills its own meter
            if (!_treasureTried && _reelTime > 1.5f)
            {
                // The flag is set before the roll, so each reel gets exactly one treasure chance,
                // 1.5 s in.
                _treasureTried = true;
                // The threshold is 12 plus Hb.FishingSkill / 10 out of a 0..99 roll; a skill value
                // of 50 gives 17, about a 17% chance.
                if (UnityEngine.Random.Range(0, 100) < 12 + Hb.FishingSkill / 10)
                { _treasureOn = true; _treasureY = UnityEngine.Random.Range(0.1f, 0.9f); }
            }

            if (_treasureOn && !_treasureGot)
            {
                // Unlike the fish, the treasure gets no slack: it must lie within the bar exactly.
                bool tIn = _treasureY >= _barPos && _treasureY <= _barPos + _barSize;
                // Its meter fills at 0.45 per second and drains at 0.12, so about 2.2 s over it
                // collects it.
                _treasureProg = Mathf.Clamp01(_treasureProg + (tIn ? 0.45f : -0.12f) * dt);
                if (_treasureProg >= 1f) { _treasureGot = true; _treasureOn = false; }  // the catch still matters
            }

            // Drawing comes before the end check, so the final frame's state is rendered before
            // EndReel hides the canvas.
            DrawReel(inBar);
            // Only a full meter lands the fish and only an empty one loses it; anything between
            // keeps the reel going.
            if (_progress >= 1f) EndReel(true);
            else if (_progress <= 0f) EndReel(false);
        }

        private void EndReel(bool caught)
        {
            // The fish, perfect flag and treasure result are read before ResetReel runs, and only
            // these copies are used afterwards.
            var fish = _reelFish;
            bool perfect = _perfect;
            bool treasure = _treasureGot;
            ResetReel();
            // A catch with no fish set falls into the lost branch and counts in _reelsLost.
            if (caught && fish != null)
            {
                _reelsWon++;
                if (perfect) _perfects++;
                LandFish(fish, perfect);
            }
            else
            {
                _reelsLost++;
                // Fish of tier 2 or higher that escape get the "big one" message.
                SodApi.Sod.Hud.Notify((fish != null && fish.Tier >= 2)
                    ? Lang.T("It got away – and it was a big one!") : Lang.T("It got away!"));
            }
            // A collected treasure is paid even when the fish got away.
            if (treasure) { _treasures++; GiveTreasure(); }
            // NextAfterBite runs after every ending, caught or lost.
            NextAfterBite();
        }

        private void ResetReel()
        {
            _reelOn = false;
            // -1 closes the bite window.
            _biteOpenUntil = -1f;
            _treasureOn = false;
            ReleaseReelKeys();
            // The canvas is hidden, not destroyed, so the next bite can reuse it; errors here are
            // swallowed.
            try { if (_reelCanvas != null && _reelCanvas.IsAlive) _reelCanvas.Visible = false; } catch { }
        }

        // ---- TREASURE ----
        private void GiveTreasure()
        {
            // Bands on a 0..99 roll: 0–39 wallet (40%), 40–64 bait (25%), 65–89 lockpicks (25%),
            // 90–99 golden carp (10%).
            int roll = UnityEngine.Random.Range(0, 100);
            try
            {
                if (roll < 40)
                {
                    // Integer Range excludes its maximum, so the wallet holds 20 to 80 crowns.
                    int crowns = UnityEngine.Random.Range(20, 81);
                    OwnMoney(crowns, false);
                    SodApi.Sod.Hud.Notify(Lang.F($"Treasure! A soggy wallet with {crowns} Crows in it."), NotifyStyle.Success);
                }
                else if (roll < 65)
                {
                    _hobbies.Update(h => { h.BaitCasts += 5; return h; });
                    SodApi.Sod.Hud.Notify(Lang.T("Treasure! A tin of bait – 5 more casts."), NotifyStyle.Success);
                }
                else if (roll < 90)
                {
                    // One to three lockpicks, for the same reason.
                    int picks = UnityEngine.Random.Range(1, 4);
                    SodApi.Sod.Player.AddLockpicks(picks, false);
                    SodApi.Sod.Hud.Notify(Lang.F($"Treasure! A rusty tin with {picks} lockpicks."), NotifyStyle.Success);
                }
                else
                {
                    // With _fishGolden null nothing is given, but the message still shows.
                    _fishGolden?.Give();
                    SodApi.Sod.Hud.Notify(Lang.T("Treasure! A golden carp was tangled in the line!"), NotifyStyle.Success);
                }
            }
            catch (Exception ex) { _rodInfo = "treasure: " + ex.Message; }
        }

        private void HoldReelKeys()
        {
            // While handles are held, a second call returns at once, so suppressions never stack.
            if (_reelBlocks.Count > 0) return;
            foreach (string a in InteractActions)
            {
                // Each action in InteractActions is suppressed separately; null handles and
                // failures are skipped.
                try { var d = SodApi.Sod.Input.Suppress(a); if (d != null) _reelBlocks.Add(d); }
                catch { }
            }
        }

        private void ReleaseReelKeys()
        {
            // Handles are disposed through IDisposable, and the list is cleared so HoldReelKeys
            // can take a fresh set next time.
            foreach (var d in _reelBlocks) { try { (d as IDisposable)?.Dispose(); } catch { } }
            _reelBlocks.Clear();
        }

        // ======== THE REEL OVERLAY ========
        // A tall water strip right of center; clicks pass through the canvas.
        private void BuildReel()
        {
            // The canvas is created once and its widgets come from the BuildReelWidgets callback;
            // later calls only reset its flags.
            if (_reelCanvas == null)
                _reelCanvas = Overlay.Create("newlife-fishing", BuildReelWidgets);
            _reelCanvas.Show = OverlayVisibility.InWorld;
            _reelCanvas.BlocksClicks = false;
            _reelCanvas.Visible = true;
            // The reel view swaps the bite prompt for the strip frame.
            if (_biteLabel != null && _biteLabel.IsAlive) _biteLabel.Visible = false;
            if (_reelFrame != null && _reelFrame.IsAlive) _reelFrame.Visible = true;
        }

        private void BuildReelWidgets(OverlayCanvas canvas)
        {
            canvas.BlocksClicks = false;
            float stripH = 436f, stripW = 108f;
            // The frame sits 330 px right of screen center.
            _reelFrame = UiLayout.Place(Widgets.Panel(canvas, new Color(0.10f, 0.08f, 0.05f, 0.85f)),
                UiAnchor.Center, 330f, 0f, stripW, stripH);
            _reelWater = UiLayout.Place(Widgets.Panel(_reelFrame, new Color(0.10f, 0.28f, 0.42f, 0.95f)),
                UiAnchor.Left, 8f, 8f, ReelWidth, ReelHeight);
            // Bar, treasure and fish mark start at placeholder sizes; DrawReel re-places them
            // every frame.
            _reelZone = UiLayout.Place(Widgets.Panel(_reelWater, new Color(0.35f, 0.85f, 0.35f, 0.65f)),
                UiAnchor.BottomLeft, 0f, 0f, 58f, 80f);
            _reelTreasure = UiLayout.Place(Widgets.Panel(_reelWater, new Color(0.95f, 0.75f, 0.20f, 1f)),
                UiAnchor.BottomLeft, 0f, 100f, 22f, 22f);
            // The treasure meter starts at zero width and grows with _treasureProg.
            _reelTreasureMeter = UiLayout.Place(Widgets.Panel(_reelTreasure, new Color(1f, 1f, 1f, 0.8f)),
                UiAnchor.Left, 0f, -5f, 0f, 3f);
            _reelFishMark = UiLayout.Place(Widgets.Panel(_reelWater, new Color(0.85f, 0.85f, 0.9f, 1f)),
                UiAnchor.BottomLeft, 0f, 0f, 40f, FishMarkH);
            _reelFishLabel = UiLayout.Fill(Widgets.Label(_reelFishMark, "><>", 16f), 0f);
            _reelFishLabel.Bold = true;
            _reelFishLabel.Color = new Color(0.08f, 0.1f, 0.14f, 1f);
            _reelMeterBack = UiLayout.Place(Widgets.Panel(_reelFrame, new Color(0f, 0f, 0f, 0.6f)),
                UiAnchor.Right, -8f, 8f, MeterWidth, ReelHeight);
            _reelMeter = UiLayout.Place(Widgets.Panel(_reelMeterBack, new Color(0.9f, 0.8f, 0.2f, 1f)),
                UiAnchor.BottomLeft, 0f, 0f, 12f, 10f);
            _reelTitle = UiLayout.Place(Widgets.Label(_reelFrame, "", 20f), UiAnchor.Top, 0f, 34f, 260f, 28f);
            _reelTitle.Bold = true;
            _reelHint = UiLayout.Place(Widgets.Label(_reelFrame, "", 15f), UiAnchor.BottomLeft, 0f, -30f, 260f, 24f);
            _reelHint.Color = UiColors.TextDim;
            _reelHint.Text = "<b>[" + Lang.T("Hold left click") + "]</b> " + Lang.T("reel in");

            // The bite label hangs on the canvas, not the frame, so it can show while the frame is
            // hidden.
            _biteLabel = UiLayout.Place(Widgets.Label(canvas, "", 44f), UiAnchor.Center, 0f, 150f, 600f, 60f);
            _biteLabel.Bold = true;
            _biteLabel.Color = new Color(1f, 0.85f, 0.2f, 1f);
            _biteLabel.Text = "! " + Lang.T("Bite! Click!") + " !";
            _biteLabel.Visible = false;
        }

        // The canvas stays alive between casts: the first bite after a reel
        // opens it, and a bite that was missed lets it close again.
        private void ShowBite(bool on)
        {
            try
            {
                // Turning the bite on opens the canvas with the frame hidden, so only the prompt
                // shows.
                if (on)
                {
                    if (_reelCanvas == null)
                        _reelCanvas = Overlay.Create("newlife-fishing", BuildReelWidgets);
                    _reelCanvas.Show = OverlayVisibility.InWorld;
                    _reelCanvas.BlocksClicks = false;
                    _reelCanvas.Visible = true;
                    if (_reelFrame != null && _reelFrame.IsAlive) _reelFrame.Visible = false;
                }
                if (_biteLabel != null && _biteLabel.IsAlive) _biteLabel.Visible = on;
                // Turning it off hides the canvas only when no reel is running, so a hooked reel
                // keeps its view.
                if (!on && !_reelOn && _reelCanvas != null && _reelCanvas.IsAlive) _reelCanvas.Visible = false;
            }
            catch (Exception ex) { _rodInfo = "bite: " + ex.Message; }
        }

        private void DrawReel(bool inZone)
        {
            // Nothing is drawn until the widgets exist.
            if (_reelFrame == null || !_reelFrame.IsAlive) return;
            const float H = ReelHeight, flap = FishMarkH;
            float barPx = _barSize * H;
            // The bar is placed in pixels: with _barPos 0.25 its bottom sits a quarter of the way
            // up the strip.
            UiLayout.Place(_reelZone, UiAnchor.BottomLeft, 0f, _barPos * H, 58f, barPx);
            _reelZone.Color = inZone ? new Color(0.35f, 0.9f, 0.35f, 0.7f) : new Color(0.35f, 0.7f, 0.35f, 0.45f);
            // The fish mark moves over H − flap, so at _fishY 1 its top stays inside the strip.
            UiLayout.Place(_reelFishMark, UiAnchor.BottomLeft, 0f, _fishY * (H - flap), 40f, flap);
            // Tier colors: 0 grey, 1 blue, 2 violet, 3 and up gold; white with no fish.
            _reelFishMark.Color = _reelFish == null ? Color.white
                : _reelFish.Tier == 0 ? new Color(0.82f, 0.85f, 0.9f, 1f)
                : _reelFish.Tier == 1 ? new Color(0.55f, 0.78f, 1f, 1f)
                : _reelFish.Tier == 2 ? new Color(0.8f, 0.55f, 1f, 1f) : new Color(1f, 0.82f, 0.25f, 1f);

            float p = Mathf.Clamp01(_progress);
            // The meter keeps at least 2 px so it stays visible when nearly empty.
            UiLayout.Place(_reelMeter, UiAnchor.BottomLeft, 0f, 2f, 12f, Mathf.Max(2f, p * (H - 4f)));
            // Red below a third, yellow below two thirds, green above.
            _reelMeter.Color = p < 0.33f ? new Color(0.9f, 0.3f, 0.2f, 1f)
                : p < 0.66f ? new Color(0.95f, 0.8f, 0.2f, 1f) : new Color(0.35f, 0.9f, 0.35f, 1f);

            // The treasure box hides once collected.
            _reelTreasure.Visible = _treasureOn && !_treasureGot;
            if (_treasureOn)
            {
                UiLayout.Place(_reelTreasure, UiAnchor.BottomLeft, 0f, _treasureY * (H - 22f), 22f, 22f);
                UiLayout.Place(_reelTreasureMeter, UiAnchor.Left, 0f, -5f, 22f * _treasureProg, 3f);
            }
        }

        // One status line for the fishing minigame:
        private string FishingGameLine() =>
            $"  fishing minigame: {(MinigameOn ? "on" : "off")}, reeling {_reelOn} ({_reelStyle}, difficulty {_reelDiff:0.00}, zone {_barSize:0.00}, " +
            $"meter {_progress:0.00}), landed {_reelsWon} ({_perfects} perfect), lost {_reelsLost}, " +
            $"bites missed {_bitesMissed}, treasures {_treasures}, canvas {_reelCanvas != null}\n";

        // ---- THE ROD ----
        // Per frame (RodFrame): left click by the water casts.
        private void DeclareFishingRod()
        {
            // RodFrame runs every tick under the "fishing-rod" key.
            Mod.Ticks.Update("fishing-rod", RodFrame);
            // On unload the hand model, held item and float are removed, and the preset flags
            // reset so the next world prepares the rod again.
            SodApi.Sod.Game.WorldUnloaded += _ =>
            {
                DropHeldRod();
                DropHeldItem();
                RemoveFloat();
                _holdingRod = false;
                _rodPresetDone = false;
                _rodPreset = null;
            };
        }

        private void PrepareRodPreset()
        {
            if (_rodPresetDone || _itemRod == null || !_itemRod.IsRegistered) return;
            // The flag is set before the work, so a failure is not retried every frame.
            _rodPresetDone = true;
            try
            {
                _rodPreset = SodApi.Sod.Presets.Interactable(_itemRod.PresetName);
                if (_rodPreset == null || _rodPreset.fpsItem == null) { _rodInfo = "no hand item to copy"; return; }
                // A preset already carrying the copied hand item is left alone.
                if (_rodPreset.fpsItem.name == "NewLife_FishingRod_FPS") { _rodInfo = "ready"; return; }
                // The game's hand item is cloned, so the original asset stays untouched; the hide
                // flag keeps unused-asset cleanup from unloading the clone.
                var fps = UnityEngine.Object.Instantiate(_rodPreset.fpsItem);
                fps.name = "NewLife_FishingRod_FPS";
                fps.hideFlags = HideFlags.DontUnloadUnusedAsset;
                try
                {
                    // a rod doesn't click, throw or punch – and its guide note is about ropes
                    var p = fps.GetType().GetProperty("actions");
                    // The actions property is found by reflection and replaced with a new, empty
                    // instance of its own type.
                    if (p != null) p.SetValue(fps, Activator.CreateInstance(p.PropertyType));
                }
                catch (Exception ex) { _rodInfo = "click: " + ex.Message; }
                try { fps.triggerTutorial = ""; } catch { }
                // From here the preset points at the copy.
                _rodPreset.fpsItem = fps;
                _rodInfo = "ready";
            }
            catch (Exception ex) { _rodInfo = "hand item: " + ex.Message; }
        }

        private bool HoldingRod()
        {
            try
            {
                var bio = BioScreenController.Instance;
                // Without a selected slot or a registered rod item, the answer is false.
                if (bio == null || bio.selectedSlot == null || _itemRod == null || !_itemRod.IsRegistered) return false;
                Interactable item = bio.selectedSlot.GetInteractable();
                if (_rodPreset == null) _rodPreset = SodApi.Sod.Presets.Interactable(_itemRod.PresetName);
                // Presets are compared by native pointer, which identifies the same underlying
                // object; any exception counts as not holding.
                return item != null && _rodPreset != null && item.preset != null && item.preset.Pointer == _rodPreset.Pointer;
            }
            catch { return false; }
        }

        private void RodFrame()
        {
            // Nothing runs until both world and player are ready.
            if (!SodApi.Sod.Game.IsWorldReady || !SodApi.Sod.Player.IsReady) return;
            PrepareRodPreset();
            bool hold = HoldingRod();
            // Only changes in holding act: putting the rod away mid-cast stops fishing, and the
            // first pick-up shows a hint once.
            if (hold != _holdingRod)
            {
                _holdingRod = hold;
                if (!hold && _fishingNow) StopFishing(Lang.T("You put the rod away and reel in."));
                if (hold && !_rodHintShown)
                {
                    _rodHintShown = true;
                    SodApi.Sod.Hud.Notify(MinigameOn
                        ? Lang.T("Fishing rod: by the water, left click to cast. When the float dips and \"Bite!\" shows, click to hook the fish – then hold left click to keep it in the green zone.")
                        : Lang.T("Fishing rod: by the water, left click to cast – and again to reel in."));
                }
            }
            // Each sub-step has its own try, so one failure leaves the others running and its
            // message lands in an info field.
            try { UpdateHeldRod(hold); } catch (Exception ex) { _rodInfo = "in hand: " + ex.Message; }
            try { HeldItemsFrame(); } catch (Exception ex) { _heldItemInfo = "frame: " + ex.Message; }
            // left click goes to the rod
            if (hold && !PopupBusy && !SodApi.InputCapture.IsTyping && !SodApi.InputCapture.IsCaptured
                && UnityEngine.Time.timeScale > 0f && UnityEngine.Cursor.lockState == UnityEngine.CursorLockMode.Locked)
            {
                bool click = false;
                // GetKeyDown fires once per press, so holding the button casts only once.
                try { click = SodApi.Sod.Input.GetKeyDown((UnityEngine.KeyCode)323); } catch { }  // left button
                if (click) FishingClick();
            }
            // The reel and the float update whether or not the rod is held.
            try { ReelFrame(); } catch (Exception ex) { _rodInfo = "minigame: " + ex.Message; }
            try { UpdateFloat(); } catch (Exception ex) { _rodInfo = "float: " + ex.Message; }
        }

        // the held rod: find whatever FP item the game renders into the right
        // hand, hide its arms/skin and attach a fishing rod model
        private void UpdateHeldRod(bool holding)
        {
            var ctrl = FirstPersonItemController.Instance;
            var right = ctrl != null ? ctrl.rightHandObjectParent : null;
            var left = ctrl != null ? ctrl.leftHandObjectParent : null;
            if (_heldRod != null)
            {
                // An existing model is kept only while holding, with its root active and still
                // parented to either hand.
                bool reHide = holding && _heldRod.Root != null && _heldRod.Root.activeInHierarchy &&
                    _heldRod.Root.transform.parent != null &&
                    ((right != null && _heldRod.Root.transform.parent.Pointer == right.Pointer)
                     || (left != null && _heldRod.Root.transform.parent.Pointer == left.Pointer));
                // Otherwise it is dropped; while kept, any hidden renderer the game switched back
                // on is disabled again.
                if (!reHide)
                { DropHeldRod(); }
                else foreach (var mr in _heldRod.Hidden) if (mr != null && mr.enabled) mr.enabled = false;
            }
            // Building waits until the game has finished drawing the item.
            if (!holding || _heldRod != null || ctrl == null || !ctrl.finishedDrawingItem) return;
            // The right hand is preferred when it has children.
            Transform hand = (right != null && right.childCount > 0) ? right : left;
            if (hand == null || hand.childCount == 0) return;
            GameObject root = null;
            // The first active child of the hand becomes the root.
            for (int i = 0; i < hand.childCount; i++)
            {
                var child = hand.GetChild(i);
                if (child == null || !child.gameObject.activeInHierarchy) continue;
                root = child.gameObject;
                break;
            }
            if (root == null) return;
            var heldRod = new HeldRod { Root = root };
            _heldRod = heldRod;
            MeshRenderer anyMr = null;
            // Every enabled renderer is hidden and recorded for DropHeldRod; the first one found
            // becomes the template for shadow settings.
            foreach (var mr in root.GetComponentsInChildren<MeshRenderer>(true))
            {
                if (mr == null) continue;
                if (anyMr == null) anyMr = mr;
                if (mr.enabled) { mr.enabled = false; heldRod.Hidden.Add(mr); }
            }
            // A TRUE PIVOT: the rod model sits under an empty parent holding the
            // grip exactly where the camera renders it. Rotations happen on the
            // pivot, so they act around the real grip, not around whatever point
            // this particular rod mesh was exported with. The pivot hangs off the
            // FP item root, so everything it carries – sway and walk bob included
            // – comes along for free. Scale is divided out of the whole chain.
            var pivot = new GameObject("NewLife held rod");
            pivot.layer = root.layer;
            pivot.transform.SetParent(root.transform, false);
            pivot.transform.localPosition = UnityEngine.Vector3.zero;
            // The attach rotation follows the camera's own turn and the pivot's
            // scale is divided out.
            var cam = UnityEngine.Camera.main;
            // Pivot rotation is the camera's, tilted 55° about its x axis; the root's rotation is
            // used when there is no main camera.
            pivot.transform.rotation = (cam != null ? cam.transform.rotation : root.transform.rotation)
                * UnityEngine.Quaternion.Euler(55f, 0f, 0f);
            // Dividing out the root's world scale makes the model appear at its own size.
            var s = root.transform.lossyScale;
            pivot.transform.localScale = new UnityEngine.Vector3(
                Inv(s.x), Inv(s.y), Inv(s.z));
            var model = PetModels.Build("held_rod", RodLength, pivot.transform, "fishing rod");
            if (model == null) { _rodInfo = "no rod model"; return; }
            // The model drops 0.12 below the pivot.
            model.transform.localPosition = new UnityEngine.Vector3(0f, -0.12f, 0f);
            foreach (var mr in model.GetComponentsInChildren<MeshRenderer>(true))
            {
                // Each model part takes the root's layer and shadow settings, so it renders like
                // the game's item.
                mr.gameObject.layer = root.layer;
                if (anyMr != null)
                {
                    mr.shadowCastingMode = anyMr.shadowCastingMode;
                    mr.receiveShadows = anyMr.receiveShadows;
                    mr.renderingLayerMask = anyMr.renderingLayerMask;
                }
            }
            heldRod.Pivot = pivot;
            _rodInfo = "in hand";
        }

        /// <summary>
        /// Near-zero scale returns 1 instead of dividing; 0.5 gives 2.
        /// </summary>
        private static float Inv(float v) => Mathf.Abs(v) < 0.00001f ? 1f : 1f / v;

        private void DropHeldRod()
        {
            if (_heldRod == null) return;
            // Hidden renderers come back first, then the pivot and the model under it are
            // destroyed.
            foreach (var mr in _heldRod.Hidden) if (mr != null) mr.enabled = true;
            if (_heldRod.Pivot != null) UnityEngine.Object.Destroy(_heldRod.Pivot);
            _heldRod = null;
        }

        private Vector3 RodTip()
        {
            // the tip lies along the pivot's own up axis, so the bait leaves
            // from where the rod in hand truly points
            if (_heldRod?.Pivot != null)
                return _heldRod.Pivot.transform.position
                    + _heldRod.Pivot.transform.up * 1.38f;
            // Without a rod model, a point ahead and right of the camera is used, or 1.6 above the
            // player with no camera.
            var cam = UnityEngine.Camera.main;
            if (cam == null) return SodApi.Sod.Player.Position + Vector3.up * 1.6f;
            var t = cam.transform;
            return t.position + t.right * 0.25f + t.forward * 1.1f + t.up * 0.6f;
        }

        private void CastFloat()
        {
            // Any previous float and line are removed first.
            RemoveFloat();
            var cam = UnityEngine.Camera.main;
            // The cast direction is the camera's forward flattened onto the ground; looking
            // straight down falls back to world forward.
            Vector3 fwd = cam != null ? cam.transform.forward : Vector3.forward;
            fwd.y = 0f;
            if (fwd.sqrMagnitude < 0.01f) fwd = Vector3.forward;
            fwd.Normalize();
            var target = SodApi.Sod.Player.Position + fwd * CastDistance;
            // Ground defaults to 1.2 below the player's position when nothing is hit.
            float ground = SodApi.Sod.Player.Position.y - 1.2f;
            try
            {
                // A ray starts 3 above the target and checks 40 down on every layer, triggers
                // included.
                if (Physics.Raycast(target + Vector3.up * 3f, Vector3.down, out RaycastHit hit, 40f, -1, QueryTriggerInteraction.Collide))
                    ground = hit.point.y;
            }
            catch { }
            _floatFrom = RodTip();
            // The float lands 0.02 above the hit, and _castStart marks when the flight began.
            _floatTo = new Vector3(target.x, ground + 0.02f, target.z);
            _castStart = UnityEngine.Time.time;
            _float = PetModels.Build("fishing_float", 0.11f, null, "fishing float");
            if (_float != null)
            {
                _float.transform.position = _floatFrom;
                // MatchUnder failures leave the float at the rod tip.
                try { PetModels.MatchUnder(_float, _floatTo); } catch { }
            }
            _fishLine = MakeFishLine();
        }

        private void RemoveFloat()
        {
            if (_float != null) UnityEngine.Object.Destroy(_float);
            if (_fishLine != null) UnityEngine.Object.Destroy(_fishLine.gameObject);
            _float = null;
            _fishLine = null;
            // A _castStart of -1 marks that no cast is in flight.
            _castStart = -1f;
        }
    }
}
