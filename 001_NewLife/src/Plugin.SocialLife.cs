/*
 * Runs a stamina meter each frame from the player's measured ground speed, drives skill test keys,
 * grants social credit for shifts, tasks and home life, sends free citizens out to visit or meet
 * friends each hour, and checks whether a job is on shift. The meter shares _stamina, _winded and
 * the speed hooks with ApplySpeeds, so a change of crouch or winded state re-applies speeds.
 * Credit counters live on the life record L and are saved through _life.Update. The Declare
 * methods must run first to hook hour, tick and unload events; the unload hooks clear the
 * per-world social and staff maps.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using BepInEx;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Runtime;
using SodApi;
using UnityEngine;
using UnityEngine.UI;

namespace NewLife
{
    public sealed partial class Plugin : SodPlugin<Plugin>
    {
        // ---- stamina ----
        private bool _sneakHook => _speedHooks != null && _speedHooks.Any(k => k.Kind == "sneak");

        // Seconds of running on a full meter.
        private float StaminaMax => 8f + Hb.Stamina * 0.22f;

        // Every frame: crouching changes the speeds, running drains the meter, rest refills it.
        // An empty meter leaves the player winded until it is back above 35%.
        private void StaminaFrame()
        {
            // This block runs before the stamina-bar check, so crouch speeds still follow the
            // crouch state when the bar is turned off.
            if (_hobbies != null && _speedHooks != null && Sod.Game.IsWorldReady && Sod.Player.IsReady)
            {
                var crouched = false;
                // If the crouch state cannot be read, the player counts as standing.
                try { crouched = Sod.Player.IsCrouched; } catch { }
                if (crouched != _crouchedNow)
                {
                    _crouchedNow = crouched;
                    try { ApplySpeeds(Hb); } catch { }
                }
            }
            // A null setting counts as on. When the bar is off or the world is not ready, a winded
            // player is released and speeds re-applied, so nobody stays slowed while the meter is
            // not running.
            if (!(_staminaBarOn?.Value ?? true) || _hobbies == null || !Sod.Game.IsWorldReady || !Sod.Player.IsReady)
            {
                if (_winded)
                {
                    _winded = false;
                    try { ApplySpeeds(Hb); } catch { }
                }
                ShowStamina(false);
                return;
            }
            var dt = UnityEngine.Time.deltaTime;
            // Frames with no time or with more than half a second (a pause or a hitch) are
            // skipped, so a long gap neither drains nor refills the meter at once.
            if (dt <= 0f || dt > 0.5f) return;
            var max = StaminaMax;
            // A negative value marks an unset meter, which starts full. With Hb.Stamina 50, max is
            // 8 + 11 = 19 seconds.
            if (_stamina < 0f) _stamina = max;
            var pos = Sod.Player.Position;
            var delta = pos - _staminaLastPos;
            // Height is dropped so falling or climbing stairs does not count as running.
            delta.y = 0f;
            _staminaLastPos = pos;
            var speed = delta.magnitude / dt;
            if (speed > 30f) speed = 0f;                          // a jump in position, not a run
            // Speed is smoothed: at 60 fps the blend factor is about 0.13, so the value follows a
            // change within a fraction of a second.
            _moveSpeed = Mathf.Lerp(_moveSpeed, speed, Mathf.Clamp01(dt * 8f));
            var runBase = _speedHooks?.FirstOrDefault(k => k.Kind == "run")?.Base ?? 5.75f;
            var walkBase = _speedHooks?.FirstOrDefault(k => k.Kind == "walk")?.Base ?? 0f;
            // The run threshold is midway between walk and run speed when a lower walk speed is
            // known, else 80% of run speed. With walk 3 and run 5.75 that is 4.375; with no walk
            // hook it is 4.6.
            var runAbove = walkBase > 0.5f && walkBase < runBase ? (walkBase + runBase) / 2f : runBase * 0.8f;
            var held = false;
            try { held = Sod.Input.ActionHeld("Sprint") || Sod.Input.ActionHeld("Run"); } catch { }
            // Running needs over 2.5 m/s and either the sprint or run action held or a speed above
            // the threshold; crouched or winded never counts.
            var running = !Sod.Player.IsCrouched && !_winded && _moveSpeed > 2.5f && (held || _moveSpeed > runAbove);
            // Counts only the frame a run starts, not each frame of it.
            if (running && !_runningNow) _staminaRuns++;
            _runningNow = running;
            if (running)
            {
                _stamina -= dt;
                // Refill waits 1.5 seconds after the last running frame.
                _staminaRestAt = UnityEngine.Time.time + 1.5f;
            }
            else if (UnityEngine.Time.time >= _staminaRestAt)
                _stamina += dt * (1.2f + Hb.Stamina / 100f) * (_moveSpeed < 0.5f ? 1.5f : 1f);
            _stamina = Mathf.Clamp(_stamina, 0f, max);
            // Hysteresis: the player becomes winded at an empty meter and stays so until it is
            // back to 35% of max, 6.65 of 19 seconds in the example above.
            var winded = _winded ? _stamina < max * 0.35f : _stamina <= 0.01f;
            if (winded != _winded)
            {
                _winded = winded;
                // Speeds are recomputed on each switch so the new winded state takes effect at
                // once.
                try { ApplySpeeds(Hb); } catch { }
                if (winded) Sod.Hud.Notify(Lang.T("Out of breath – you can't run for a moment."), NotifyStyle.Info, default);
            }
            // The bar stays up until two seconds after the meter is full and running has stopped.
            if (_stamina < max - 0.01f || running) _staminaShowUntil = UnityEngine.Time.time + 2f;
            ShowStamina(UnityEngine.Time.time < _staminaShowUntil);
        }

        /// <summary>
        /// Every failure in building or updating the overlay is swallowed, so a broken bar never
        /// stops the frame.
        /// </summary>
        private void ShowStamina(bool show)
        {
            try
            {
                if (!show)
                {
                    if (_staminaCanvas != null && _staminaCanvas.IsAlive && _staminaCanvas.Visible) _staminaCanvas.Visible = false;
                    return;
                }
                // The overlay is built once; its layout callback also stores the label and bar
                // used below.
                if (_staminaCanvas == null)
                {
                    _staminaCanvas = Overlay.Create("newlife-stamina", c =>
                    {
                        c.BlocksClicks = false;
                        // A translucent 300×34 panel, 96 units up from the bottom centre, holds
                        // the label above the bar.
                        var box = UiLayout.Place(Widgets.Panel(c, new Color(0f, 0f, 0f, 0.45f)), UiAnchor.BottomCenter, 0f, 96f, 300f, 34f);
                        _staminaLabel = UiLayout.Place(Widgets.Label(box, Lang.T("Stamina"), 13f, UiAnchor.Center), UiAnchor.TopCenter, 0f, -2f, 290f, 16f);
                        _staminaBar = UiLayout.Place(Widgets.ProgressBar(box, 1f, UiColors.Success), UiAnchor.BottomCenter, 0f, 5f, 280f, 9f);
                    }, OverlayLayer.Hud);
                }
                // Visibility mode and click pass-through are set again on each call.
                _staminaCanvas.Show = OverlayVisibility.InGame;
                _staminaCanvas.BlocksClicks = false;
                if (!_staminaCanvas.Visible) _staminaCanvas.Visible = true;
                // If the bar has been destroyed, the canvas stays shown but nothing is updated.
                if (_staminaBar == null || !_staminaBar.IsAlive) return;
                // Max(1, …) keeps the division away from zero.
                var fill = Mathf.Clamp01(_stamina / Mathf.Max(1f, StaminaMax));
                _staminaBar.Value = fill;
                // Red while winded, warning colour below 35%, otherwise the success colour.
                _staminaBar.FillColor = _winded ? UiColors.Error : fill < 0.35f ? UiColors.Warning : UiColors.Success;
                if (_staminaLabel != null && _staminaLabel.IsAlive)
                    _staminaLabel.Text = _winded ? Lang.T("Out of breath") : Lang.T("Stamina");
            }
            catch { }
        }

        // ---- skill test keys ----
        // Ctrl+Alt+Shift+1: every skill +10 (wrapping to 0 after mastery), 2: all mastered,
        // 3: all reset, 4: every skill unused long enough to fade now.
        private void SkillTestKeys()
        {
            // Nothing happens with test keys off, outside a ready world or while a popup is open.
            if (!TestKeysOn || _hobbies == null || !Sod.Game.IsWorldReady || !Sod.Player.IsReady || PopupBusy) return;
            var key = 0;
            try
            {
                // Keys 1 to 5 are tried under both key names; the first match wins. Key 5 has no
                // case below and only prints the report.
                for (var n = 1; n <= 5 && key == 0; n++)
                {
                    try { if (Sod.Input.KeyDown($"Ctrl+Alt+Shift+{n}")) key = n; } catch { }
                    try { if (key == 0 && Sod.Input.KeyDown($"Ctrl+Alt+Shift+Alpha{n}")) key = n; } catch { }
                }
            }
            catch { return; }
            if (key == 0) return;
            var today = Sod.Time.Now.DayIndex;
            switch (key)
            {
                case 1:
                    _hobbies.Update(h =>
                    {
                        // Each skill rises by 10; one at 100 or more wraps to 0.
                        foreach (var s in SkillIds) SetSkill(h, s, SkillOf(h, s) >= 100 ? 0 : SkillOf(h, s) + 10);
                        return h;
                    });
                    break;
                case 2:
                    _hobbies.Update(h =>
                    {
                        foreach (var s in SkillIds) SetSkill(h, s, 100);
                        return h;
                    });
                    break;
                case 3:
                    _hobbies.Update(h =>
                    {
                        foreach (var s in SkillIds) SetSkill(h, s, 0);
                        return h;
                    });
                    break;
                case 4:
                    _hobbies.Update(h =>
                    {
                        if (h.TrainedDay == null) h.TrainedDay = new Dictionary<string, long>();
                        foreach (var s in SkillIds) h.TrainedDay[s] = today - 4;   // a day past the three unused days
                        // The fade day is set to yesterday so the fade run that follows treats
                        // today as due.
                        h.FadeDay = today - 1;
                        return h;
                    });
                    FadeSkills(true);
                    break;
            }
            var hb = Hb;
            // Percentages use integer division: Strength 40 gives 40 × 75 / 100 = 30% damage.
            var effects = $"strength +{hb.Strength * 75 / 100}% damage, run +{hb.Stamina * 20 / 100}% (tire −{hb.Stamina * 40 / 100}%), "
                + $"damage −{hb.Fitness * 30 / 100}%, sneak +{hb.Stealth * 30 / 100}%, keep a lockpick {hb.Lockpicking / 2}%";
            // Each speed hook shows its base and applied value, or a note when hooks are not found
            // yet.
            var speeds = _speedHooks == null
                ? "speeds not found yet"
                : string.Join(", ", _speedHooks.Select(k => $"{k.Name} {k.Base:0.##}→{k.Applied:0.##}"));
            Mod.Log.Info($"Skills (test key {key}): {SkillsShort()} – {effects}; {speeds}");
            Sod.Hud.Notify("Test: " + SkillsShort() + "\n" + effects, NotifyStyle.Info, default);
        }

        /// <summary>
        /// Pairs of display name and level, in SkillIds order.
        /// </summary>
        private (string name, int level)[] SkillRowsForPanel()
        {
            var h = Hb;
            return SkillIds.Select(s => (SkillName(s), SkillOf(h, s))).ToArray();
        }

        private string SkillsShort()
        {
            // "-" stands in when there is no hobby data or world.
            if (_hobbies == null || !Sod.Game.IsWorldReady) return "-";
            var h = Hb;
            return string.Join(" · ", SkillIds.Select(s => $"{SkillName(s)} {SkillOf(h, s)}"));
        }

        /// <summary>
        /// One diagnostic line with skills, fade state, meter, counters and speed hooks.
        /// </summary>
        private string SkillsLine()
        {
            var h = Hb;
            return $"  skills: {string.Join(", ", SkillIds.Select(s => s + " " + SkillOf(h, s)))}; fade {(_skillsFade?.Value ?? false ? "on" : "off")} (day {h.FadeDay}); "
                + $"stamina bar {(_staminaBarOn?.Value ?? true ? "on" : "off")} {_stamina:0.0}/{StaminaMax:0.0} s, winded {_winded}, moving {_moveSpeed:0.0} m/s, runs {_staminaRuns}; "
                + $"hits boosted {_hitsBoosted}, softened {_hitsSoftened}; locks {_locksPicked}, picks used {_picksUsed}, kept {_picksSaved}; energy saved {_energySaved}; "
                + $"speeds: {_speedInfo}"
                + (_speedHooks != null && _speedHooks.Count > 0
                    ? " [" + string.Join(", ", _speedHooks.Select(k => $"{k.Name}→{k.Applied:0.##}, reset {k.Reset}")) + "]"
                    : "")
                + (_skillInfo.Length > 0 ? "; " + _skillInfo : "")
                + "\n";
        }

        // ---- social credit, from how a life is lived ----
        private void DeclareSocialCredit()
        {
            // The rate and the daily cap count from the next credit given; each change is logged
            // with what the life has earned so far.
            _creditPercent.OnChanged(v => Mod.Log.Info($"Credit: life credit at {Math.Max(0, v)} %{(v <= 0 ? " (off)" : "")}, {L.CreditFromLife} earned by this life"));
            // A cap of zero or less is logged as no limit.
            _creditCap.OnChanged(v => Mod.Log.Info($"Credit: at most {(v > 0 ? v.ToString() : "no limit")} a day, {L.CreditToday} today"));
        }

        /// <summary>
        /// Negative percents count as zero; 150 gives 1.5.
        /// </summary>
        private float CreditMultiplier => Math.Max(0, _creditPercent.Value) / 100f;

        private void GiveCredit(int amount, string reason)
        {
            // Nothing is given while the life is inactive, for a zero amount, or with life credit
            // off.
            if (!L.IsActive || amount == 0 || CreditMultiplier <= 0f) return;
            // Scaling never rounds a change away: 1 at 30% rounds to 0 and is put back to +1,
            // keeping the sign.
            var scaled = (int)Math.Round(amount * CreditMultiplier);
            if (scaled == 0) scaled = Math.Sign(amount);
            if (scaled > 0)
            {
                // The daily cap limits only gains; with cap 20 and 18 earned today, 5 becomes 2.
                // Losses are never capped or added to CreditToday.
                if (_creditCap.Value > 0)
                    scaled = Math.Min(scaled, Math.Max(0, _creditCap.Value - L.CreditToday));
                if (scaled == 0) { Mod.Log.Info("Credit: daily cap reached, no credit for " + reason); return; }
                L.CreditToday += scaled;
            }
            // The life total counts losses and gains alike.
            L.CreditFromLife += scaled;
            // An identity update persists the changed counters.
            _life.Update(l => l);
            try
            {
                var game = GameplayController.Instance;
                if (game == null) return;
                // Changes of 10 or more are flagged big to the game; only smaller ones get a toast
                // here.
                var big = Math.Abs(scaled) >= 10;
                game.AddSocialCredit(scaled, big, reason);
                if (!big) Sod.Hud.Toast(Lang.F($"{(scaled > 0 ? "+" : "")}{scaled} social credit · {reason}"),
                    scaled > 0 ? NotifyStyle.Good : NotifyStyle.Bad, 3f);
                // The game's total after the change is logged.
                Mod.Log.Info($"Credit: {scaled:+0;-0} ({reason}) → {Convert.ToInt64(game.socialCredit)}");
            }
            catch (Exception ex) { Mod.Log.Warning("Credit: AddSocialCredit failed: " + ex.Message); }
        }

        // Level, credit and the threshold to the next level, for the auto-reply and the panel.
        private (int level, long credit, long next) CreditLevel()
        {
            // Level −1 tells callers the game's credit data is not available.
            try
            {
                var g = GameplayController.Instance;
                if (g == null) return (-1, 0, 0);
                var c = Convert.ToInt64(g.socialCredit);
                return (g.GetCurrentSocialCreditLevel(), c, Convert.ToInt64(g.GetNextSocialCreditLevelThreshold()));
            }
            catch { return (-1, 0, 0); }
        }

        private string CreditLine()
        {
            var (level, credit, next) = CreditLevel();
            // "-" when the level cannot be read.
            if (level < 0) return "-";
            if (CreditMultiplier <= 0f) return Lang.F($"Level {level} · {credit}/{next} (life credit off)");
            return Lang.F($"Level {level} · {credit}/{next} · +{L.CreditToday} today");
        }

        // Called on the hour: counts the shift hours due and worked, and at the shift's end hour
        // judges the day – three quarters of the hours at work is a full shift, none at all a
        // skipped one. Shifts shorter than the judged length are not judged.
        private void CreditHour(SodApi.GameDate now, bool onShift, bool atWork)
        {
            // Hours are counted only while on shift; an hour at work counts as worked too.
            if (onShift) { L.ShiftHoursDue++; if (atWork) L.ShiftHoursWorked++; }
            // The day is judged at the hour after a part-hour end: ShiftEnd 17.5 judges at 18.
            // Nothing is judged with no hours counted.
            if (now.Hour != (int)Math.Ceiling(L.ShiftEnd) % 24 || L.ShiftHoursDue == 0) return;
            var covered = L.ShiftHoursDue;
            var worked = L.ShiftHoursWorked;
            // Counters are cleared before judging, so each shift is judged once.
            L.ShiftHoursDue = L.ShiftHoursWorked = 0;
            var span = L.ShiftEnd - L.ShiftStart;
            // A shift past midnight, 22 to 6, gives −16 + 24 = 8 hours.
            if (span <= 0) span += 24f;
            // The judged length is three quarters of the span, at least 2: an 8-hour shift gives
            // 6.
            var full = Math.Max(2, (int)Math.Ceiling(span * 0.75f));
            Mod.Log.Info($"Credit: shift over – {worked} of {covered} hours at work (judged from {full})");
            // Shifts with fewer due hours than that are left unjudged.
            if (covered < full) return;
            // Full shift: 8 hours covered needs 6 worked. Credit is twice the hours worked, at
            // most 16; 6 hours give 12.
            if (worked >= (int)Math.Ceiling(covered * 0.75))
                GiveCredit(Math.Min(2 * 8, 2 * worked), Lang.T("worked a full shift"));
            else if (worked == 0 && !RunsOwnBusiness)           // their business is their business, not a job they skip
                GiveCredit(-10, Lang.T("skipped a whole shift"));
        }

        // Marks the hour as worked once the player is at work during the shift.
        private void TrackWorkPresence()
        {
            // Once the hour is marked, later checks stop early.
            if (!L.IsActive || L.WorkedThisHour || !Sod.Player.IsReady) return;
            if (IsShiftNow() && AtWork(L)) L.WorkedThisHour = true;
        }

        // A task delivered: +1 credit, at most five a day while the daily cap is on. On shift,
        // the task counts as work presence for the hour.
        private void CreditForTask()
        {
            // A task delivered on shift counts as presence even away from work.
            if (IsShiftNow()) L.WorkedThisHour = true;
            // The counter is checked before it rises; with the cap off it still counts but never
            // blocks.
            if (_creditCap.Value > 0 && L.CreditTasksToday >= 5) return;
            L.CreditTasksToday++;
            GiveCredit(1, Lang.T("work well done"));
        }

        // At dawn: the day's counters go back to zero; three happy days at home in a row earn
        // credit, an unhappy partner costs some.
        private void CreditNewDay()
        {
            // Counters reset only for an active life.
            if (!L.IsActive) return;
            L.CreditToday = L.CreditTasksToday = 0;
            if (L.Partner.IsValid)
            {
                // A mood of 80 or more extends the run; anything lower restarts it.
                if (L.PartnerMood >= 80) L.HappyDays++; else L.HappyDays = 0;
                // The run restarts after each reward, so credit comes every third happy day.
                if (L.HappyDays >= 3) { L.HappyDays = 0; GiveCredit(15, Lang.T("a happy home")); }
                if (L.PartnerMood < 25) GiveCredit(-5, Lang.T("trouble at home"));
            }
            // Persists the reset counters and the happy-day run.
            _life.Update(l => l);
        }

        // ---- social life: the city goes out and sees people ----
        private void DeclareSocialLife()
        {
            // Errors from the hour handler go into the status text, not up to the event.
            Sod.Time.HourChanged += t =>
            {
                try { SocialHour(t.Current); }
                catch (Exception ex) { _socialInfo = "error: " + ex.Message; }
            };
            // Who went out today and the live orders belong to one world, so both are cleared on
            // unload.
            Sod.Game.WorldUnloaded += _ => { _socialDay.Clear(); _socialOrders.Clear(); };
        }

        // On the hour, from 16:00 on weekdays and 11:00 at weekends until 21:00: a few free
        // citizens go out with a friend, and nobody is sent out twice in a day.
        private void SocialHour(GameDate now)
        {
            // A null setting counts as on.
            if (!(_socialOn?.Value ?? true) || !Sod.Game.IsWorldReady) return;
            // Orders are only given where the citizen AI runs.
            if (!Sod.Citizens.IsAiRunningHere) { _socialInfo = "not here (a co-op client)"; return; }
            // The weekday is compared by its name.
            var weekend = now.Weekday.ToString() == "Saturday" || now.Weekday.ToString() == "Sunday";
            var startHour = weekend ? 11 : 16;
            // Hour 21 still sends people out; before the start hour or after 21 only the status
            // changes.
            if (now.Hour < startHour || now.Hour > 21) { _socialInfo = $"{now.Hour}:00 – people go out from {startHour}:00 to 21:00"; return; }
            // Finished or null orders are dropped before counting who is out.
            _socialOrders.RemoveAll(o => o == null || o.IsFinished);
            var citizens = Sod.World.Citizens.ToList();
            if (citizens.Count == 0) return;
            // 600 citizens plan 10, 300 plan 5, 120 or fewer plan 2.
            var planned = Math.Max(2, Math.Min(10, citizens.Count / 60));     // one per sixty citizens, between 2 and 10
            // No new outings while three times the planned number of orders are live.
            if (_socialOrders.Count >= planned * 3) return;                   // enough citizens already out
            // Staff held at a post are excluded.
            var staffOnShift = new HashSet<int>(_confinedAt.Keys);
            int started = 0, tries = 0;
            // Tries are capped at fifteen per planned outing, so the loop ends when few are free.
            while (started < planned && tries++ < planned * 15)
            {
                var host = citizens[_rng.Next(citizens.Count)];
                if (!FreeForSocial(host, now, staffOnShift)) continue;
                var friend = FriendOf(host, now, staffOnShift);
                if (friend == null) { _socialSkipped++; continue; }   // nobody to go with
                // 55% try a home visit first; a failed or skipped visit falls through to a
                // meet-up.
                if (_rng.Next(100) < 55 && StartVisit(host, friend)) started++;   // a visit at the friend's home
                else if (StartMeetup(host, friend))                    // or a meeting somewhere public
                    started++;
            }
            _socialInfo = $"{now.Hour}:00 – {started} went out, {_socialOrders.Count} out now";
        }

        private bool FreeForSocial(Human h, SodApi.GameDate now, HashSet<int> staffOnShift)
        {
            try
            {
                // Dead, asleep, stunned and the player are never chosen.
                if (h == null || h.isDead || h.isAsleep || h.isStunned || Sod.Session.IsPlayer(h)) return false;
                var id = h.humanID;
                // Each citizen goes out at most once per game day.
                if (_socialDay.TryGetValue(id, out var day) && day == now.DayIndex) return false;
                if (staffOnShift.Contains(id)) return false;
                if (PartnerRef.IsValid && PartnerRef.Id == id) return false;     // the partner stays out of it
                if (R.DateWith == id) return false;
                if (h.job?.employer != null && OnShiftNow(h.job)) return false;  // on shift
                var cit = (SodApi.CitizenRef)id;
                if (Sod.Citizens.OrderOf(cit) != null) return false;             // someone else wants them first
                // The citizen API must accept an order for them.
                if (!Sod.Citizens.CanOrder(cit, out _)) return false;
                return true;
            }
            catch { return false; }
        }

        // A friend they like well enough who is free too; null when there is none.
        private Human FriendOf(Human h, SodApi.GameDate now, HashSet<int> staffOnShift)
        {
            var friends = new List<Human>();
            try
            {
                // Acquaintances are read through Native by field name.
                foreach (var a in Native.Items(Native.Get(h, "acquaintances")))
                {
                    // Entries without a living person are skipped.
                    if (Native.Get(a, "with") is not Human p || p == null || p.isDead) continue;
                    if (!Native.Items(Native.Get(a, "connections")).Any(c => (c?.ToString() ?? "") == "friend")) continue;   // someone they get along with to walk out with
                    // A missing like value does not exclude the friend.
                    if (Native.TryFloat(a, "like", out var lk) && lk < 0.35f) continue;              // not liked enough
                    if (FreeForSocial(p, now, staffOnShift)) friends.Add(p);
                }
            }
            catch { }
            // One free friend is picked at random.
            return friends.Count == 0 ? null : friends[_rng.Next(friends.Count)];
        }

        // A visit: the guest goes to the friend's home, only when the friend is in and lives
        // elsewhere, and stays one to two hours.
        private bool StartVisit(Human guest, Human host)
        {
            try
            {
                // Only the host's home is used; the host is given no order and stays put.
                var place = host.Home();
                // The host must be counted among the people there.
                if (!place.IsValid || !PeopleAt(place.Id).Contains(host.humanID)) return false;   // not actually at home
                // No visit to one's own home.
                if (guest.Home().IsValid && guest.Home().Id == place.Id) return false;
                var cit = (SodApi.CitizenRef)guest.humanID;
                // A stay of 60 to 120 minutes.
                var stay = SodApi.GameSpan.FromMinutes(60 + _rng.Next(61));
                var order = SodApi.CitizenOrders.GoTo(cit, place, new SodApi.CitizenOrderOptions
                {
                    StayFor = stay,
                    AllowTrespass = true,                         // someone's flat is not 'their' building
                    Timeout = SodApi.GameSpan.FromHours(3),
                    Priority = SodApi.CitizenOrderPriority.Low
                });
                // A refused order leaves nobody marked as out.
                if (order == null) return false;
                // The greeting is chosen now and said on arrival.
                var hello = SocialGreetings[_rng.Next(SocialGreetings.Length)];
                order.OnArrived(_ => { try { SodApi.CitizenOrders.Say(cit, Lang.T(hello)); } catch { } });
                _socialOrders.Add(order);
                var day = SodApi.Sod.Time.Now.DayIndex;
                // Both are marked for the day so neither is sent out again.
                _socialDay[guest.humanID] = day;
                _socialDay[host.humanID] = day;
                _visits++;
                return true;
            }
            catch { return false; }
        }

        // Two friends meet at a public place near the second of them and stay an hour or so.
        private bool StartMeetup(Human a, Human b)
        {
            try
            {
                // With no place near the second friend, no meet-up happens.
                var place = DatePlaceNear(b);
                if (place == null) return false;
                var addr = (SodApi.AddressRef)place;
                // A stay of 60 to 90 minutes.
                var stay = SodApi.GameSpan.FromMinutes(60 + _rng.Next(31));
                var opts = new SodApi.CitizenOrderOptions { StayFor = stay, Timeout = SodApi.GameSpan.FromHours(3), Priority = SodApi.CitizenOrderPriority.Low };
                var ca = (SodApi.CitizenRef)a.humanID;
                var cb = (SodApi.CitizenRef)b.humanID;
                var oa = SodApi.CitizenOrders.GoTo(ca, addr, opts);
                var ob = SodApi.CitizenOrders.GoTo(cb, addr, opts);
                // Both orders or neither: if one fails, the other is cancelled.
                if (oa == null || ob == null) { oa?.Cancel(); ob?.Cancel(); return false; }
                var line = SocialMeetLines[_rng.Next(SocialMeetLines.Length)];
                // Only the first friend speaks on arrival.
                oa.OnArrived(_ => { try { SodApi.CitizenOrders.Say(ca, Lang.T(line)); } catch { } });
                // Both orders are tracked for the out-now count.
                _socialOrders.Add(oa);
                _socialOrders.Add(ob);
                var day = SodApi.Sod.Time.Now.DayIndex;
                _socialDay[a.humanID] = day;
                _socialDay[b.humanID] = day;
                _meetups++;
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Status line with counters and the last hourly note.
        /// </summary>
        private string SocialLine() =>
            $"  social life: {(_socialOn?.Value ?? true ? "on" : "off")}, visits {_visits}, meet-ups {_meetups}, no free friend {_socialSkipped}; {_socialInfo}\n";

        // ---- the staff at their posts ----
        // Checked on a regular tick; who is held at which post is forgotten when the world unloads.
        private void DeclareStaffAtPost()
        {
            // StaffAtPostTick is registered on Mod.Ticks with a period of 20.
            Mod.Ticks.Every(20, "staff at post", StaffAtPostTick);
            Sod.Game.WorldUnloaded += _ => _confinedAt.Clear();
        }

        // ---- places ----
        private List<NewAddress> PlaceUnits()
        {
            // A set drops duplicate address ids; negative ids are skipped.
            var ids = new HashSet<int>();
            foreach (var s in PlaceSpecs)
            {
                if (s.AddressId >= 0) ids.Add(s.AddressId);
                foreach (var m in s.MoreIds) ids.Add(m);
            }
            if (ShelterAddressId >= 0) ids.Add(ShelterAddressId);
            // Ids with no address found are dropped.
            return ids.Select(i => AddressOf(i)).Where(a => a != null).ToList();
        }

        // Are we inside this job's working hours right now (lead covers getting ready)?
        private static bool OnShiftNow(Occupation job, float lead = 0f)
        {
            try
            {
                var now = Sod.Time.Now;
                // The time as a decimal hour: 14:30 is 14.5.
                var hour = now.Hour + now.Minute / 60f;
                // The lead moves the start earlier so getting ready counts.
                var start = job.startTimeDecimalHour - lead;
                if (start < 0) start += 24f;                      // an early-morning call-in starts before midnight
                var end = job.endTimeDecialHour;
                var crosses = start > end;                        // a night shift that runs past midnight
                // A night shift from 22 to 6 checked at 3:00 uses yesterday's weekday, the day it
                // began.
                var day = (crosses && hour < end) ? Yesterday(now) : now.Weekday.ToString();
                var days = new List<string>();
                try { foreach (var w in job.workDaysList) days.Add(w.ToString()); } catch { }   // roster days, not the employer's opening days
                // An empty roster means any day; otherwise the day must be listed, ignoring case.
                if (days.Count > 0 && !days.Any(d => string.Equals(d, day, StringComparison.OrdinalIgnoreCase))) return false;
                // A shift past midnight is on from start or until end; otherwise between the two.
                return crosses ? (hour >= start || hour < end) : (hour >= start && hour < end);
            }
            catch { return false; }
        }
    }
}
