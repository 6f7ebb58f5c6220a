using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Object = UnityEngine.Object;
using SodApi;

namespace NewLife;

/// <summary>Skills: hits train Strength, sneaking trains Stealth, locks train Lockpicking; unused ones fade day by day.</summary>
public sealed partial class Plugin
{
    /// <summary>Sets a shop surface's pieces on top of it, spread along its long side and facing its front.</summary>
    private static void PutOnTop(ShopSurface s, GameObject host, Bounds b)
    {
        var n = s.Items.Length;
        // The long side is the bigger one, whatever it's named.
        var widthX = b.size.x >= b.size.z;
        var long_ = widthX ? b.size.x : b.size.z;
        var shortS = widthX ? b.size.z : b.size.x;
        // Each piece fits its share of the long side and the depth of the surface.
        var pitch = (long_ * 0.85f) / n;
        // Example: a long side of 2 with 4 items gives a pitch of 0.425. The piece is capped at
        // 0.3825, at 85% of the short side, and at 0.6.
        var scale = Mathf.Min(0.6f, pitch * 0.9f, shortS * 0.85f);
        for (int i = 0; i < n; i++)
        {
            try
            {
                // A missing preset leaves its spot empty, and spacing still divides by n.
                var p = PetDecor.Presets.FirstOrDefault(x => x != null && x.name == s.Items[i]); if (p == null || p.prefab == null) continue;
                var piece = Object.Instantiate(p.prefab);
                piece.name = "NewLife shelter decor " + s.Items[i];
                piece.SetActive(true);
                // Colliders are turned off so the pieces don't block anything on the surface.
                foreach (var c in piece.GetComponentsInChildren<Collider>()) c.enabled = false;
                if (TopOf(piece, out var pb))
                {
                    var extent = Mathf.Max(pb.size.x, pb.size.z);
                    // Pieces are only ever shrunk, never grown. A near-zero extent is left as it
                    // is, so the division stays bounded.
                    if (extent > scale && extent > 0.001f) piece.transform.localScale *= scale / extent;
                }
                // Spots are centred across the middle 85% of the long side. With n = 3, i = 0 sits
                // at -1/3 of that span.
                var along = ((i + 0.5f) / n - 0.5f) * long_ * 0.85f;
                var centre = b.center + (widthX ? Vector3.right : Vector3.forward) * along;
                var back = s.Face - centre; back.y = 0;
                // When the front is closer than 0.1 on the ground plane, the piece keeps the
                // default rotation.
                piece.transform.rotation = back.sqrMagnitude > 0.01f ? Quaternion.LookRotation(back.normalized, Vector3.up) : Quaternion.identity;
                piece.transform.position = new Vector3(centre.x, b.max.y, centre.z);
                // Centre the piece over its spot and stand its bottom just on the surface
                if (TopOf(piece, out var placed))
                    piece.transform.position += new Vector3(centre.x - placed.center.x, b.max.y + 0.005f - placed.min.y, centre.z - placed.center.z);
                // With true, the world placement worked out above is kept under the host.
                piece.transform.SetParent(host.transform, true);
                LightLike(piece, host.transform, piece.transform.position + Vector3.up * 0.05f);
                s.Made.Add(piece);
            }
            catch { }
        }
    }

    private string ShelterShopLine => $"shop: {_shopPieces} pieces ({_counterInfo}; {_shopPicks}), {_shopOnTop} things on top";

    private List<ShelterWorker> ShelterStaff() => StaffAt(ShelterUnit);

    /// <summary>Everyone alive on a place's roster, with their job, their hours and whether they're in right now.</summary>
    private static List<ShelterWorker> StaffAt(NewAddress a)
    {
        var list = new List<ShelterWorker>();
        if (a == null || a.company == null) return list;
        try
        {
            var roster = a.company.companyRoster;
            foreach (var o in roster)
            {
                var h = o?.employee;
                if (h == null || h.isDead) continue;
                bool here = false;
                // Any failure reading the location counts as "not in".
                try { var id = h.currentGameLocation?.thisAsAddress?.id; here = id == a.id; } catch { }
                list.Add(new ShelterWorker { Human = h, Name = h.DisplayName(), Job = Format.Job(o.preset?.name ?? ""),
                    Hours = Format.Hm(o.startTimeDecimalHour) + "–" + Format.Hm(o.endTimeDecialHour), Here = here });
            }
        }
        catch (Exception ex) { LogInfo("Staff of a place: " + ex.Message); }
        return list;
    }

    private string ShelterStaffText()
    {
        var staff = ShelterStaff();
        if (staff.Count == 0) return "";
        var lines = staff.Select(s => Lang.F($"{s.Name} ({s.Job}, {s.Hours})") + " – " + (s.Here ? Lang.T("here now") : Lang.T("not in")));        return "\n\n" + Lang.T("Shelter staff:") + "\n" + string.Join("\n", lines);
    }

    /// <summary>Someone to serve now, and when to come back.</summary>
    private string? ShelterClerk(out string closedText)
    {
        var name = ClerkAt(ShelterUnit, out var hours);
        closedText = name == null ? Lang.F($"Nobody is working at the shelter right now – come back during opening hours ({hours}).") : null;
        return name;
    }

    /// <summary>Anyone here, else the hours to come back.</summary>
    private static string? ClerkAt(NewAddress a, out string hours)
    {
        hours = "";
        var staff = StaffAt(a);
        // An empty roster gives an empty name rather than null, so no closed text is made.
        if (staff.Count == 0) return "";
        var here = staff.FirstOrDefault(s => s.Here);
        if (here != null) return here.Name;
        // Shifts that several people share are listed once.
        hours = string.Join(", ", staff.Select(s => s.Hours).Distinct());
        return null;
    }

    private string ShelterStaffLine()
    {
        var staff = ShelterStaff();
        return $"  shelter staff: {staff.Count}" + (staff.Count > 0 ? " – " + string.Join(", ", staff.Select(s => $"{s.Name} ({s.Job}, {s.Hours}{(s.Here ? ", here" : "")})")) : "") + "\n";
    }

    private static string SkillName(string id) => id switch
    {
        "strength" => Lang.T("Strength"), "stamina" => Lang.T("Stamina"), "fitness" => Lang.T("Fitness"), "stealth" => Lang.T("Stealth"),
        "lockpicking" => Lang.T("Lockpicking"), "fishing" => Lang.T("Fishing"), "music" => Lang.T("Music"), _ => id,
    };

    private static int SkillOf(HobbyState h, string id) => id switch
    {
        "strength" => h.Strength, "stamina" => h.Stamina, "fitness" => h.Fitness, "stealth" => h.Stealth,
        "lockpicking" => h.Lockpicking, "fishing" => h.FishingSkill, "music" => h.MusicSkill, _ => 0,
    };

    private static void SetSkill(HobbyState h, string id, int value)
    {
        // Every skill level is kept between 0 and 100.
        var v = Math.Max(0, Math.Min(100, value));
        switch (id)
        {
            case "strength": h.Strength = v; break;
            case "stamina": h.Stamina = v; break;
            case "fitness": h.Fitness = v; break;
            case "stealth": h.Stealth = v; break;
            case "lockpicking": h.Lockpicking = v; break;
            case "fishing": h.FishingSkill = v; break;
            case "music": h.MusicSkill = v; break;
        }
    }

    /// <summary>What a machine is good for, by its model; a model we don't know trains Fitness.</summary>
    private static (string, int)[] SkillsOfMachine(string preset)
    {
        var model = PetDecor.ModelOf(preset) ?? "";
        return MachineSkills.TryGetValue(model, out var skills) ? skills : new[] { ("fitness", 2) };
    }

    /// <summary>Adds XP to each skill of <paramref name="parts"/>, halved from 75 on; with a slot, each skill counts once
    /// per game hour. Every skill named counts as trained today.</summary>
    private List<(string, int, int)> TrainSkills(IEnumerable<(string, int)> parts, float mult, string? slot)
    {
        var got = new List<(string, int, int)>();
        if (_hobbies == null) return got;
        var day = Sod.Time.Now.DayIndex; var hour = day * 24L + Sod.Time.Now.Hour;
        var h0 = Hb;
        foreach (var (skill, baseXp) in parts)
        {
            // The key is slot plus ":" plus skill, and hour counts from day zero. Day 3 at 14:00
            // is 3*24+14 = 86, so a second "fight" hit at that hour gains no Strength.
            if (slot != null && h0.TrainedHour != null && h0.TrainedHour.TryGetValue(slot + ":" + skill, out var t) && t == hour) continue;     // already counted this exact hour
            var cur = SkillOf(h0, skill);
            if (cur >= 100) continue;
            // Each gain is at least 1. For example, base 2, mult 1.5 and level 80 give 2*1.5*0.5 =
            // 1.5, which rounds up to 2.
            var xp = Math.Max(1, Mathf.CeilToInt(baseXp * mult * (cur >= 75 ? 0.5f : 1f)));    // from 75 on, gains come at half
            got.Add((skill, xp, Math.Min(100, cur + xp)));
        }
        // Every skill named counts as trained today, even one skipped for its hour slot or already
        // at the cap. That keeps it from fading.
        var trained = parts.Select(p => p.Item1).ToList();
        // The levels written here are the absolute values worked out from the snapshot above, not
        // increments on what Update hands in.
        _hobbies.Update(h => {
            h.TrainedDay ??= new Dictionary<string, long>();
            h.TrainedHour ??= new Dictionary<string, long>();
            foreach (var s in trained) h.TrainedDay[s] = day;
            foreach (var (skill, _, now) in got)
            {
                SetSkill(h, skill, now);
                if (slot != null) h.TrainedHour[slot + ":" + skill] = hour;
            }
            return h;
        });
        return got;
    }

    /// <summary>Counts a play as practice, so fooling with a skill keeps it.</summary>
    private void MarkTrained(string skill) { if (_hobbies == null) return; var t = Sod.Time.Now.DayIndex; _hobbies.Update(h => { h.TrainedDay ??= new(); h.TrainedDay[skill] = t; return h; }); }

    private static string GainsText(List<(string, int, int)> got) => string.Join(" · ", got.Select(g => $"{SkillName(g.Item1)} +{g.Item2} ({g.Item3}/100)"));

    /// <summary>The passive side: landing hits trains Strength, Fitness softens hits taken, an unlock trains Lockpicking.</summary>
    private void DeclareSkills()
    {
        // Hits the player lands on others, and hits the player takes
        try { Sod.World.CitizenDamaged.Subscribe(StrongerHit); }
        catch (Exception ex) { _skillInfo += " damaged: " + ex.Message; }
        try { Sod.Players.Damaged.Subscribe(SoftenHit); }
        catch (Exception ex) { _skillInfo += " player damaged: " + ex.Message; }
        try
        {
            Sod.Players.LongActionStarted.Subscribe(LockpickStarted);
            Sod.Players.LongActionCompleted.Subscribe(e => LockpickEnded(e, true));
            Sod.Players.LongActionCancelled.Subscribe(e => LockpickEnded(e, false));
        }
        catch (Exception ex) { _skillInfo += " long actions: " + ex.Message; }
        Sod.Time.DayChanged += _ => FadeSkills();
        Mod.Ticks.Update("skill-test-keys", SkillTestKeys);
        Mod.Ticks.Update("stamina", StaminaFrame);
        // The cached speed properties and per-session state are cleared, so the next world starts
        // fresh.
        Sod.Game.WorldUnloaded += _ => { RestoreSpeeds(); _speedHooks = null; _winded = false; _stamina = -1f; ShowStamina(false); _picking = false; _lastEnergy = -1f; _sneakSeconds = 0f; };
    }

    /// <summary>Stealth practice while moving crouched, Stamina giving back part of each small energy drop, and the
    /// speeds kept up to date.</summary>
    private void SkillsTick()
    {
        var h = Hb;
        // Moving crouched is Stealth practice – checked by position
        try
        {
            var pos = Sod.Player.Position;
            var moving = (pos - _lastSneakPos).sqrMagnitude > 0.09f;          // more than about 30 cm since the last look
            _lastSneakPos = pos;
            if (Sod.Player.IsCrouched && moving && !Sod.Player.IsKnockedOut)
            {
                _sneakSeconds += Sod.Player.IsTrespassing ? 2f : 1f;          // a break-in is practice doubled
                // These are 90 counts of moving crouched, or 45 while trespassing.
                if (_sneakSeconds >= 90f)
                {
                    _sneakSeconds = 0f;
                    var got = TrainSkills(new[] { ("stealth", 1) }, 1, "sneak");
                    if (got.Count > 0) Sod.Hud.Notify(Lang.F($"Sneaking practice: {GainsText(got)}"));
                }
            }
        }
        catch { }
        // Energy: a small drop since the last look is partly given back
        try
        {
            if (Time.realtimeSinceStartup >= _energyCheckAt)
            {
                _energyCheckAt = Time.realtimeSinceStartup + 10f;
                var p = Player.Instance;
                if (p != null && Native.TryFloat(p, "energy", out var e))
                {
                    // A negative _lastEnergy means there is no reading yet. Rises, and drops of
                    // 0.1 or more, are left alone.
                    if (_lastEnergy >= 0f && e < _lastEnergy && _lastEnergy - e < 0.1f && h.Stamina > 0)
                    {
                        // Stamina gives back part of the drop
                        var part = (_lastEnergy - e) * h.Stamina / 100f * 0.4f;
                        e = Math.Min(1f, e + part);
                        if (Native.Set(p, "energy", e)) _energySaved++;
                    }
                    // This stores the value after the give-back, so the next drop is measured from
                    // it.
                    _lastEnergy = e;
                }
            }
        }
        catch { }
        ApplySpeeds(h);
    }

    /// <summary>The player's hits on others are Strength practice, and Strength makes them land harder – hard enough to
    /// knock out. A knockout, or our own extra damage, trains nothing.</summary>
    private void StrongerHit(CitizenDamagedArgs e)
    {
        // _hurting drops the damage event our own SetHealth or KnockOut may raise, so extra damage
        // never trains or stacks. Knockout events train nothing.
        if (_hurting || e == null || _hobbies == null || e.IsKnockout) return;
        try
        {
            if (!e.Attacker.IsValid || e.Attacker.Id != Sod.Player.Citizen.Id || e.Citizen.IsPlayer) return;
            TrainSkills(new[] { ("strength", 1) }, 1, "fight");
            var lvl = Hb.Strength;
            if (lvl <= 0 || e.Amount <= 0) return;
            // Example: a 0.2 hit at Strength 50 adds 0.2*0.5*0.75 = 0.075.
            var extra = e.Amount * lvl / 100f * 0.75f;
            // The citizen's own health is the one that matters for a knockout
            if (!Native.TryFloat(e.Native, "currentHealth", out var hp) || !Native.TryFloat(e.Native, "maximumHealth", out var max) || max <= 0f)
            {
                _skillInfo = "strength: no health on the citizen";
                return;
            }
            _hurting = true;
            try
            {
                var after = hp - extra;
                if (after <= 0.01f) CitizenControl.KnockOut(e.Citizen, 0f);
                else CitizenControl.SetHealth(e.Citizen, after / max);
                _hitsBoosted++;
            }
            finally { _hurting = false; }
        }
        catch (Exception ex) { _skillInfo = "strength: " + ex.Message; }
    }

    /// <summary>Fitness gives back part of each hit the player takes.</summary>
    private void SoftenHit(PlayerDamagedArgs e)
    {
        if (e == null || e.IsKnockout || _hobbies == null) return;
        try
        {
            var lvl = Hb.Fitness;
            if (lvl <= 0 || e.Amount <= 0) return;
            // Give back a little of it
            var back = e.Amount * lvl / 100f * 0.3f;
            if (back < 0.001f) return;
            Sod.Player.Heal(back);
            _hitsSoftened++;
        }
        catch (Exception ex) { _skillInfo = "fitness: " + ex.Message; }
    }

    /// <summary>Lockpick long actions: Lockpicking trains on each unlock, and may keep a used pick.</summary>
    private static bool IsPicking(LongActionArgs e) => e != null && e.Kind == LongActionKind.Lockpick;

    private void LockpickStarted(LongActionArgs e)
    {
        if (!IsPicking(e)) return;
        _picking = true;
        try { _picksAtStart = Sod.Player.Lockpicks; }
        catch { _picksAtStart = 0; }
    }

    private void LockpickEnded(LongActionArgs e, bool done)
    {
        // The end counts only after a start was seen. The flag is cleared first, so a second end
        // event for the same action is ignored.
        if (!IsPicking(e) || !_picking || _hobbies == null) return;
        _picking = false;
        try
        {
            // If picks were gained during the action, this is clamped to 0.
            var used = Math.Max(0, _picksAtStart - Sod.Player.Lockpicks);
            _picksUsed += used;
            var lvl = Hb.Lockpicking;
            var kept = 0;
            for (int i = 0; i < used; i++) if (UnityEngine.Random.Range(0, 200) < lvl) kept++;   // lvl/2 % a pick: at 100, half of them
            if (kept > 0) { Sod.Player.AddLockpicks(kept, false); _picksSaved += kept; Sod.Hud.Notify(Lang.F($"Steady hands – you kept {kept} of {used} lockpicks."), NotifyStyle.Positive); }
            if (done)
            {
                _locksPicked++;
                var got = TrainSkills(new[] { ("lockpicking", 1) }, 1, null);
                // Each unlock gives exactly 1 XP, because 0.5 still rounds up to 1. So every tenth
                // level is reached on its own unlock.
                if (got.Count > 0 && got[0].Item3 % 10 == 0)    // every tenth level is noticed in play
                    Sod.Hud.Notify(Lang.F($"Lockpicking {got[0].Item3}/100 – you keep more of your picks."), NotifyStyle.Positive);
            }
        }
        catch (Exception ex) { _skillInfo = "lockpicking: " + ex.Message; }
    }

    /// <summary>Once a day: a skill left untrained for more than three days loses a point for each day missed, down to
    /// nothing. Only while the fade setting is on.</summary>
    private void FadeSkills() { FadeSkills(false); }

    /// <summary>The once-a-day fade; <c>force</c> comes from the test line, so proofs run with the setting off.</summary>
    private void FadeSkills(bool force)
    {
        if (_hobbies == null || _skillsFade == null) return;
        var today = Sod.Time.Now.DayIndex;
        if (!_skillsFade.Value && !force)
        {
            _hobbies.Update(h => { h.FadeDay = today; return h; });   // keep the clock, so turning it on later fades from now, not from months back
            return;
        }
        var before = Hb;
        // This also stops a forced run on a day that was already faded.
        if (before.FadeDay == today) return;
        _hobbies.Update(h => {
            h.TrainedDay ??= new();
            var from = h.FadeDay < 0 ? today : h.FadeDay;           // first look: nothing missed yet
            h.FadeDay = today;
            foreach (var sk in SkillIds)
            {
                var cur = SkillOf(h, sk);
                if (cur <= 0) continue;
                if (!h.TrainedDay.TryGetValue(sk, out var last)) { h.TrainedDay[sk] = today; continue; }   // never trained: the clock starts today
                // Example: last trained on day 10, last look on day 14, today day 16. Idle is
                // 16-10-3 = 3 and missed is min(2, 3) = 2, so the skill loses 2 points.
                var idle = today - last - SkillFadeAfterDays;                        // the grace runs out three days in
                var missed = Math.Min(today - from, idle);          // only days since the last look count
                // Missed days are capped at 100 before the cast, and SetSkill keeps the result at
                // 0 or above.
                if (missed > 0) SetSkill(h, sk, cur - (int)Math.Min(missed, 100));
            }
            return h;
        });
        var after = Hb;
        var lost = SkillIds.Where(s => SkillOf(after, s) < SkillOf(before, s)).Select(s => $"{SkillName(s)} {SkillOf(after, s)}").ToList();
        if (lost.Count > 0) Sod.Hud.Notify(Lang.F($"Out of practice: {string.Join(", ", lost)}. Train to keep your skills."));
    }

    private static IntPtr PtrOf(object o) => Native.Get(o, "Pointer") is IntPtr p ? p : IntPtr.Zero;

    /// <summary>Walks the player and everything it references one level down, for speed properties across this
    /// build's movement objects. Props that throw on read are skipped quietly.</summary>
    private void FindSpeedHooks()
    {
        var hooks = new List<SpeedHook>();
        var player = Player.Instance;
        if (player == null) { _speedInfo = "no player yet"; return; }
        var objs = new List<(object, bool all)> { (player, false) };
        var seen = new HashSet<IntPtr> { PtrOf(player) };
        void Consider(object? o, bool takeAll)
        {
            if (o == null) return;
            var p2 = PtrOf(o);
            // Objects are deduplicated by native pointer, and the player is seeded first. Anything
            // without a pointer is dropped.
            if (p2 == IntPtr.Zero || !seen.Add(p2)) return;
            objs.Add((o, takeAll));
        }
        foreach (var p in player.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
        {
            if (!Regex.IsMatch(p.PropertyType.Name, @"FirstPerson|Controller|Movement|Motor", RegexOptions.IgnoreCase)) continue;
            try { Consider(p.GetValue(player), false); } catch { }
        }
        foreach (var name in new[] { "FirstPersonController", "GameplayControls" })
        {
            var t = GameType(name); if (t == null) continue;
            var g = t.GetProperty("Instance", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static) ?? t.GetProperty("_instance", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
            try { Consider(g?.GetValue(null), name == "GameplayControls"); } catch { }
        }
        foreach (var (o, takeAll) in objs)
        {
            foreach (var p in o.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                if (p.PropertyType != typeof(float) || !p.CanRead || !p.CanWrite) continue;
                var name = p.Name;
                var kind = RunSpeedName.IsMatch(name) ? "run" : SneakSpeedName.IsMatch(name) ? "sneak" : WalkSpeedName.IsMatch(name) ? "walk" : null;
                if (kind == null || NotPlayerSpeed.IsMatch(name)) continue;
                // From GameplayControls, only properties with "player" in the name are taken.
                if (takeAll && name.IndexOf("player", StringComparison.OrdinalIgnoreCase) < 0) continue;
                float v; try { v = (float)p.GetValue(o); } catch { continue; }
                // Values of zero or less, and over 50, are left out.
                if (v <= 0f || v > 50f) continue;
                hooks.Add(new SpeedHook { Obj = o, Prop = p, Name = o.GetType().Name + "." + name, Kind = kind, Base = v });
            }
        }
        // One property is kept per kind, the first by KindGroupRank.
        hooks = hooks.GroupBy(k => k.Kind).Select(g => g.OrderBy(KindGroupRank).First()).ToList();
        _speedHooks = hooks;
        _speedInfo = hooks.Count == 0 ? "no run/crouch speed found on " + string.Join(", ", objs.Select(x => x.Item1.GetType().Name)) : string.Join(", ", hooks.Select(k => $"{k.Name} ({k.Kind}) {k.Base:0.##}"));
        Mod.Log.Info("Skills: speeds – " + _speedInfo);
    }

    /// <summary>Run speed with Stamina (slower when winded), sneak speed with Stealth, and walk speed with Stealth while
    /// crouched. The properties are looked for once, a few seconds in, and a value the game rewrites becomes the new base.</summary>
    private void ApplySpeeds(HobbyState h)
    {
        if (_speedHooks == null)
        {
            // The first call only sets a 5-second wait. _speedLookAt goes back to 0 after the
            // look, so hooks cleared on unload wait again.
            if (_speedLookAt <= 0f) { _speedLookAt = Time.realtimeSinceStartup + 5f; return; }     // looked at the menu, or in a moment with no player: not final
            if (Time.realtimeSinceStartup < _speedLookAt) return;
            _speedLookAt = 0f;
            try { FindSpeedHooks(); }
            catch (Exception ex) { _speedInfo = "looking: " + ex.Message; _speedHooks = new List<SpeedHook>(); }
            if (_speedHooks == null) return;
        }
        foreach (var k in _speedHooks)
        {
            // When a sneak property exists, walk speed is left alone, so crouching isn't boosted
            // twice.
            if (k.Kind == "walk" && _sneakHook) continue;
            if (k.Kind == "walk")
            {
                var mult = _crouchedNow ? 1f + h.Stealth / 100f * 0.3f : 1f;
                float cur;
                try { cur = (float)k.Prop.GetValue(k.Obj); } catch { continue; }
                // Applied is NaN until we first write. After that, a value that differs from what
                // we wrote means the game rewrote it, and that value becomes the base.
                if (!float.IsNaN(k.Applied) && Mathf.Abs(cur - k.Applied) > 0.001f) { k.Base = cur; k.Reset++; }
                var want = k.Base * mult;
                if (Mathf.Abs(cur - want) > 0.001f)
                {
                    try { k.Prop.SetValue(k.Obj, want); } catch { continue; }
                }
                k.Applied = want;
                continue;
            }
            if (k.Kind != "walk")
            {
                // Example: Stamina 50 gives a run factor of 1.1, times WindedRunFactor while
                // winded. Stealth 100 gives a sneak factor of 1.3.
                var mult = k.Kind == "run" ? (1f + h.Stamina / 100f * 0.2f) * (_winded ? WindedRunFactor : 1f) : (1f + h.Stealth / 100f * 0.3f);
                float cur;
                try { cur = (float)k.Prop.GetValue(k.Obj); } catch { continue; }
                if (!float.IsNaN(k.Applied) && Mathf.Abs(cur - k.Applied) > 0.001f) { k.Base = cur; k.Reset++; }
                var want = k.Base * mult;
                if (Mathf.Abs(cur - want) > 0.001f)
                {
                    try { k.Prop.SetValue(k.Obj, want); } catch { continue; }
                }
                k.Applied = want;
            }
        }
    }

    /// <summary>Every hooked speed back to its base.</summary>
    private void RestoreSpeeds()
    {
        if (_speedHooks == null) return;
        foreach (var k in _speedHooks)
            try { k.Prop.SetValue(k.Obj, k.Base); } catch { }
    }
}
