/*
 * Runs the player's hobbies and home life on top of the game API: fishing by the water, machine
 * workouts, piano sets at the music bar, and the daily routine with a partner. HobbiesTick runs
 * periodically. It turns bait tins and gym passes found in the pockets into saved counters, then
 * drives an active fishing session. StartFishing has to set the session fields (_fishingNow,
 * _fishingAt, _biteAt, the counters) before FishingFrame, NextCast and StopFishing read them. In
 * this file, saved hobby progress is read through Hb and written only through _hobbies.Update.
 * Partner mood is clamped, saved, mirrored into the game's like value, and at zero can end the
 * relationship.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using SodApi;
using UnityEngine;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;
using Task = System.Threading.Tasks.Task;

namespace NewLife
{
    /// <summary>
    /// Hobbies: fishing by the water, machines at the gym, playing the piano at the music bar –
    /// and the evenings with the partner.
    /// </summary>
    public sealed partial class Plugin
    {
        // ===================================================================
        // Fishing
        // ===================================================================

        private bool HasGymPassToday => Hb.PassDay == Sod.Time.Now.DayIndex;

        /// <summary>
        /// Returns 0 for a null or unregistered item, and also when the inventory lookup throws, so
        /// callers can add counts together without guarding.
        /// </summary>
        private static int Count(ModItem? item)
        {
            try
            {
                return item is not null && item.IsRegistered ? item.CountInInventory : 0;
            }
            catch { return 0; }
        }

        /// <summary>
        /// Adds the four fixed fish items to every item in AllFish, giving the pocket total of
        /// fish.
        /// </summary>
        private int FishInPockets() =>
            Count(_fishSmall) + Count(_fishMedium) + Count(_fishBig) + Count(_fishGolden) + AllFish.Sum(f => Count(f.Item));

        /// <summary>
        /// A missing or unregistered rod reads as false, because Count returns 0 for it.
        /// </summary>
        private bool HasRod => Count(_itemRod) > 0;
        /// <summary>
        /// Tackle shortens the wait in NextCast, raises the landing chance in FishingFrame and is
        /// passed to PickFish.
        /// </summary>
        private bool HasTackle => Count(_itemTackle) > 0;

        // ===================================================================
        // Items
        // ===================================================================

        private ModItem? GymSnack(string id, LocalizedText name, LocalizedText text, int value, string icon, ItemStat a, float av, ItemStat b, float bv)
        {
            // The energy drink is based on the StarchKola preset and every other snack on
            // ChocolateBar. The price range is value to value plus a fifth by integer division,
            // e.g. 12 gives 12–14. On failure a warning is logged and null is returned, so callers
            // must allow a missing item.
            try
            {
                return Sod.Content.Item(id, name, x => x.Like(id == "energy-drink" ? "StarchKola" : "ChocolateBar").Description(text)
                    .Value(value, value + value / 5).Effect(a, av).Effect(b, bv).IconFile(icon).ImageFile(icon));
            }
            catch (Exception e) { Mod.Log.Warning($"Hobbies: item '{id}' failed: {e.Message}"); return null; }
        }

        // ===================================================================
        // The ticks
        // ===================================================================

        private void HobbiesTick()
        {
            // Nothing runs until the hobby store exists and both the world and the player are
            // ready.
            if (_hobbies is null || !Sod.Game.IsWorldReady || !Sod.Player.IsReady) return;

            // bait and passes – used up from the pockets as soon as they're there.
            try
            {
                // Every tin in the pockets is taken at once, and each tin counted is credited as
                // ten casts, e.g. 3 tins add 30 casts.
                var tins = Count(_itemBait);
                if (tins > 0 && _itemBait!.TakeFromInventory(tins) > 0)
                {
                    _hobbies!.Update(h => { h.BaitCasts += tins * 10; return h; });
                    Sod.Hud.Notify(Lang.F($"Bait: {Hb.BaitCasts} casts. Take your rod in your hand by the water and left click to cast."), NotifyStyle.Success);
                }
            }
            catch { }
            try
            {
                // A pass is used only when none is active today, so a second pass stays in the
                // pockets until a later day.
                if (!HasGymPassToday && Count(_gymPass) > 0 && _gymPass!.TakeFromInventory(1) > 0)
                {
                    // The stored day index is what HasGymPassToday and Workout compare against
                    // until the day changes.
                    var today = Sod.Time.Now.DayIndex;
                    _hobbies!.Update(h => { h.PassDay = today; return h; });
                    Sod.Hud.Notify(Lang.T("Gym day pass: train on every machine as much as you like today."), NotifyStyle.Success);
                }
            }
            catch { }

            // FishLooks runs on every ready tick, whether or not a session is active.
            FishLooks();

            // The fishing frame runs only during a session, while SkillsTick runs every tick after
            // it.
            if (_fishingNow) FishingFrame();
            SkillsTick();
        }

        /// <summary>
        /// Indoors this always gives false. In a city with no water spots at all it gives true and
        /// sets noWaterHere, and StartFishing turns that into the canal mode.
        /// </summary>
        private bool ByTheWater(out bool noWaterHere)
        {
            noWaterHere = false;
            if (!Sod.Player.IsOnStreet) return false;
            var others = WaterSpots();
            if (others.Count == 0) { noWaterHere = true; return true; }             // no harbour found in this city: the canal will do
            var me = Sod.Player.Position;
            // Only x and z count, so height is ignored. A spot 60 across and 70 along is about
            // 92.2 away, which is too far for the 90 limit.
            return others.Any(w => new Vector2(w.x - me.x, w.z - me.z).magnitude < 90f);
        }

        /// <summary>
        /// The checks run in order: rod, bait, rod in hand, water. The first one that fails shows
        /// its message and returns before any session field changes.
        /// </summary>
        private void StartFishing()
        {
            if (!HasRod) { Sod.Hud.Notify(Lang.T("You need a fishing rod – the fishing shop or a hardware store sells them.")); return; }
            if (Hb.BaitCasts <= 0) { Sod.Hud.Notify(Lang.T("No bait left – a tin of worms from the fishing shop or a hardware store.")); return; }
            if (!HoldingRod()) { Sod.Hud.Notify(Lang.T("Take your fishing rod in your hand (its inventory slot), then left click by the water to cast.")); return; }
            if (!ByTheWater(out var noWater)) { Sod.Hud.Notify(Lang.T("Go down to the water first – the piers, the docks, the harbour or the coast (outdoors).")); return; }
            _fishingNow = true;
            _fishingAt = Sod.Player.Position;
            _fishingCasts = 0;
            _fishingCaught = 0;
            // The canal flag is kept for the whole session and handed to PickFish on every catch.
            _fishingFresh = noWater;
            // The bite time is set before the float is cast, so the session works even if
            // CastFloat throws. Its error is only kept in _rodInfo.
            NextCast();
            try { CastFloat(); } catch (Exception e) { _rodInfo = "cast: " + e.Message; }
            Sod.Hud.Notify(noWater ? Lang.T("No harbour in this city – you try the canal. You cast your line and wait… (stand still)")
                                   : Lang.T("You cast your line and wait for a bite… (stand still)"));
        }

        private void NextCast()
        {
            var skill = Hb.FishingSkill;
            // The wait is real time: 6–16 s, times (1 − skill/300), times 0.85 with tackle. At
            // skill 60 a roll of 10 s gives 8 s, or 6.8 s with tackle. At skill 100 the factor is
            // 2/3.
            _biteAt = Time.realtimeSinceStartup + Random.Range(6f, 16f) * (1f - skill / 300f)
                      * (HasTackle ? 0.85f : 1f);      // a good reel bites 15% sooner
        }

        private void StopFishing(string why)
        {
            // ResetReel runs whenever a session ends, whether the end is silent or comes with a
            // message.
            _fishingNow = false;
            ResetReel();
            // An empty reason ends the session silently. The catch tally is appended only if
            // _fishingCasts is above zero.
            if (why.Length > 0)
                Sod.Hud.Notify(why + (_fishingCasts > 0 ? Lang.F($" ({_fishingCaught} caught in {_fishingCasts} casts)") : ""));
        }

        /// <summary>While fishing: moving ends it; after the wait a bite, landed by a chance that grows with skill and tackle.</summary>
        private void FishingFrame()
        {
            var p = Sod.Player.Position;
            // Walking more than 2.5 units across from the cast spot, or leaving the street, ends
            // the session at once.
            if (new Vector2(p.x - _fishingAt.x, p.z - _fishingAt.z).magnitude > 2.5f || !Sod.Player.IsOnStreet)
            { StopFishing(Lang.T("You moved – the line comes in.")); return; }
            // While the minigame is running, this frame leaves the bite and the bait to it.
            if (MinigameOn) return;                                    // the minigame decides
            if (Time.realtimeSinceStartup < _biteAt) return;
            // UseBait is called only when the wait has run out. If it reports no bait, the session
            // stops before any roll.
            if (!UseBait()) { StopFishing(Lang.T("No bait left.")); return; }
            var skill = Hb.FishingSkill;
            // The chance is 45 + skill/3 (integer division) + 10 with tackle, capped at 90. At
            // skill 40 with tackle that is 45+13+10 = 68. Random.Range(0,100) gives 0–99, so 68 of
            // the 100 rolls land the fish.
            var chanceBack = Math.Min(90, 45 + skill / 3 + (HasTackle ? 10 : 0));
            if (Random.Range(0, 100) >= chanceBack)
            {
                Sod.Hud.Notify(Lang.T("Something nibbled – and got away with the bait."));
                // After a lost bite the next wait starts only if casts remain.
                if (Hb.BaitCasts > 0) NextCast(); else StopFishing(Lang.T("No bait left."));
                return;
            }
            // The timed landing always passes perfect: false, which leaves the weight bonus and
            // extra skill point to the perfect path.
            LandFish(PickFish(skill, _fishingFresh, HasTackle), perfect: false);
            if (Hb.BaitCasts > 0) NextCast();
            else StopFishing(Lang.T("That was your last bait."));
        }

        private void LandFish(Fish fish, bool perfect)
        {
            var skill = Hb.FishingSkill;
            var name = Lang.T(fish.Name);
            // A perfect catch weighs 15% more than FishKg gives.
            var kg = FishKg(fish, skill) * (perfect ? 1.15f : 1f);
            // Skill gain by tier is 1, 2, 3, then 5 for tier 3 and above, plus 1 for a perfect
            // catch. For example, a perfect rare fish gives 4.
            var gain = (fish.Tier switch { 0 => 1, 1 => 2, 2 => 3, _ => 5 }) + (perfect ? 1 : 0);
            // A failed Give is only logged. The catch is still counted and recorded.
            try { fish.Item?.Give(); } catch (Exception e) { Mod.Log.Warning($"Hobbies: fish: {e.Message}"); }
            _fishingCaught++;                                          // counted by the code, in step with the message
            // The record and new-species flags are taken from the state before the update, so the
            // message compares against the previous best.
            var record = kg > Hb.BiggestKg;
            // Species may be null before the first catch. The empty list makes every fish count as
            // new.
            var newSpecies = !(Hb.Species ?? new()).Contains(fish.Id);
            _hobbies!.Update(h =>
            {
                h.Catches++;
                // Skill never rises above 100.
                h.FishingSkill = Math.Min(100, h.FishingSkill + gain);
                if (record) { h.BiggestKg = kg; h.BiggestName = name; }
                // The list and the map are created on first use, since either may still be null.
                h.Species ??= new List<string>();
                if (!h.Species.Contains(fish.Id)) h.Species.Add(fish.Id);
                h.TrainedDay ??= new Dictionary<string, long>();
                // Marks fishing as trained today in the TrainedDay map shared with the other
                // skills.
                h.TrainedDay["fishing"] = Sod.Time.Now.DayIndex;
                return h;
            });
            var tier = fish.Tier switch { 1 => Lang.T(" (uncommon)"), 2 => Lang.T(" (rare!)"), 3 => Lang.T(" (legendary!)"), _ => "" };

            // Hb.Species is read after the update, so the count already includes this fish.
            Sod.Hud.Notify((perfect ? Lang.T("Perfect catch! ") : "")
                + Lang.F($"A bite! In the net: {name}, {kg:0.0} kg.") + tier
                + (record ? Lang.T(" Your biggest yet!") : "")
                + (newSpecies ? Lang.F($" New kind of fish: {Hb.Species.Count}/{AllFish.Length}.") : ""), NotifyStyle.Success);
        }

        private void SellCatch()
        {
            // A null result means nobody is serving, and hours then fills the message. A non-empty
            // result is named in the sale message, while an empty one sells with no name shown.
            var why = ClerkAt(PlaceUnit("NewLifeFishingShop"), out var hours);
            if (why is null) { Sod.Hud.Notify(Lang.F($"Nobody is serving right now – come back during opening hours ({hours}).")); return; }
            var (sold, total) = SellAllFish();
            // A result of zero fish sold is reported as an alert that asks for the log.
            if (sold == 0) Sod.Hud.Notify(Lang.T("The fish couldn't be taken out of your pockets – please send the log (Ctrl+Alt+D)."), NotifyStyle.Alert);
            else Sod.Hud.Notify((why.Length > 0 ? Lang.F($"{why} weighs your catch: ") : "") + Lang.F($"{sold} fish sold for {total:N0} Crows."), NotifyStyle.Success);
        }

        /// <summary>Empties the pockets: the ready-made fish and every caught piece; pays what actually left.</summary>
        private (int sold, int total) SellAllFish()
        {
            // pieces counts what was in the pockets and sold what actually left. The refusals are
            // collected for the info line and the log.
            var total = 0; var sold = 0; var pieces = 0; var refused = new List<string>();
            // The ! marks are harmless when an item is null: Count gives 0 for it, so the loop
            // skips it before touching the item.
            foreach (var (item, price) in new[] { (_fishSmall!, FishSmallValue), (_fishMedium!, FishMediumValue), (_fishBig!, FishBigValue), (_fishGolden!, FishGoldenValue) }
                                              .Concat(AllFish.Select(f => (f.Item, f.Value))))
            {
                var n = Count(item); if (n <= 0) continue;
                pieces += n;
                var removed = 0;
                try { removed = item.TakeFromInventory(n); }
                catch (Exception e) { refused.Add($"{item.PresetName}: {e.Message}"); }
                // Only removed pieces are paid. With 5 fish at 40 and 3 removed, 120 is paid and
                // the line "3 of 5 taken" is noted.
                if (removed < n) refused.Add($"{item.PresetName}: {removed} of {n} taken");
                total += removed * price; sold += removed;
            }
            // The money is paid once with the total and without the game's own message, because
            // SellCatch notifies instead.
            if (sold > 0) OwnMoney(total, showMessage: false);
            // The info line is kept short by showing only the first four refusals.
            _sellInfo = $"{pieces} fish in pockets, {sold} sold for {total}"
                        + (refused.Count > 0 ? " – " + string.Join("; ", refused.Take(4)) : "");
            Mod.Log.Info("Hobbies: selling the catch – " + _sellInfo);
            return (sold, total);
        }

        // ===================================================================
        // The gym and the bar
        // ===================================================================

        private bool AtPlace(AddressRef where, string placeId) => where.IsValid && where.Id == (SpecOf(placeId)?.AddressId ?? -2);

        /// <summary>Stops at the gym desk before opening / between shifts, like the other shops.</summary>
        private bool GymOpenFor(ActionTarget t) => !AtPlace(t.Address, "NewLifeGym") || ClerkAt(PlaceUnit("NewLifeGym"), out _) is not null;

        private void Workout(AddressRef where, string preset)
        {
            // The day index is read once, so the pass check uses the same day throughout.
            var today = Sod.Time.Now.DayIndex;
            var atGym = AtPlace(where, "NewLifeGym");
            // At the gym a pass for today is required. Elsewhere the machine trains at the normal
            // rate of 1 instead of GymSkillBonus.
            if (atGym && Hb.PassDay != today) { NeedGymPass(); return; }
            var gains = TrainSkills(SkillsOfMachine(preset), atGym ? GymSkillBonus : 1f, "gym");
            // Hb is read after TrainSkills, so the heal and the milestone use the fitness that
            // already includes this workout.
            var hb = Hb;
            // The heal is 10% of max health plus fitness/1000, so fitness 50 heals 15%.
            try { Sod.Player.Heal(Sod.Player.MaxHealth * (0.1f + (hb.Fitness) / 1000f)); } catch { }
            var fitness = hb.Fitness;
            // Milestones go in steps of 25. The reward comes only when the step is above the
            // stored one, so going from 0 to 80 pays once, for 75.
            var milestone = fitness >= 100 ? 100 : fitness >= 75 ? 75 : fitness >= 50 ? 50 : fitness >= 25 ? 25 : 0;
            var reached = milestone > hb.FitnessMilestone;
            _hobbies!.Update(h => { h.Workouts++; if (reached) h.FitnessMilestone = milestone; return h; });
            if (reached)
            {
                try { Sod.Player.AddSocialCredit(10, true); } catch { }
                Sod.Hud.Notify(Lang.F($"Fitness {milestone}! A healthy citizen – +10 social credit."), NotifyStyle.Success);
            }
            // No gains means the machine is still resting, as the message says.
            Sod.Hud.Notify(gains.Count > 0 ? Lang.F($"A good workout – you feel better. {GainsText(gains)}") : Lang.T("Another round – you feel better (this machine trains you again next hour)."), NotifyStyle.Success);
        }

        /// <summary>Whether the music bar is open for playing: staffed, or in the evening hours.</summary>
        private bool MusicBarOpen()
        {
            // A null unit, or a null clerk result, means closed.
            var unit = PlaceUnit("NewLifeMusicBar");
            if (unit == null) return false;
            var why = ClerkAt(unit, out _);
            if (why is null) return false;                                       // before opening or between shifts: nobody may play
            if (why.Length > 0) return true;                                     // staffed: open
            // An empty clerk result means there is nobody to ask, so play is allowed from 19:00
            // through 01:59.
            var h = Sod.Time.Now.Hour; return h >= 19 || h < 2;                  // nobody to ask: open in the evening hours
        }

        /// <summary>Sit at the piano and play: practice on your own, tips when the bar is open and people listen.</summary>
        private void PlayedSet(AddressRef where)
        {
            var hb = Hb;
            // Gives one number per game hour: day 3, hour 21 gives 93. It is used to notice a
            // second set within the same hour.
            var hourStamp = Sod.Time.Now.DayIndex * 24L + Sod.Time.Now.Hour;
            // Tips need both the bar's address and the bar being open. Any other piano only counts
            // as practice.
            var atBar = AtPlace(where, "NewLifeMusicBar") && MusicBarOpen();
            var listeners = 0;
            // If counting people fails, the listeners stay at 0 and the set becomes practice.
            if (atBar) { try { listeners = PeopleAt(where.Id).Count; } catch { } }
            // Skill is read before the update, so tips use the level before this set.
            var skill = hb.MusicSkill;
            // Music is marked trained on both the practice path and the paid path.
            MarkTrained("music");
            if (!atBar || listeners == 0)
            {
                // Practice gives 2 skill, which is more than the 1 a paid set gives.
                _hobbies!.Update(h => { h.MusicSkill = Math.Min(100, h.MusicSkill + 2); h.Sets++; return h; });
                Sod.Hud.Notify(atBar ? Lang.F($"Nobody's listening tonight – good practice anyway. Music skill {Hb.MusicSkill}/100.")
                                     : Lang.F($"You practise. Music skill {Hb.MusicSkill}/100 – play at the music bar when it's open for tips."));
                return;
            }
            var again = hb.LastSetHour == hourStamp;
            // Tips are (5 + 4·listeners) × (0.5 + skill/100) × a random 0.8–1.2, cut to 30% for a
            // repeat in the same hour, and clamped to 1–300. For 6 listeners at skill 50 with a
            // roll of 1.0 that is 29, and a repeat gives about 9.
            var tips = Mathf.Clamp(Mathf.RoundToInt((5 + listeners * 4) * (0.5f + skill / 100f) * Random.Range(0.8f, 1.2f) * (again ? 0.3f : 1f)), 1, 300);
            // The money is paid before the store update, and without the game's own message.
            OwnMoney(tips, showMessage: false);
            _hobbies!.Update(h =>
            {
                h.MusicSkill = Math.Min(100, h.MusicSkill + 1);
                h.Sets++;
                h.Tips += tips;
                h.LastSetHour = hourStamp;
                return h;
            });
            Sod.Hud.Notify(Lang.F($"You play a set for {listeners} people – applause and {tips} Crows in tips."), NotifyStyle.Success);
        }

        // ===================================================================
        // The diagnostics line
        // ===================================================================

        private string HobbiesLine()
        {
            // A single snapshot feeds the saved figures, while rod, tackle and bar state are
            // worked out again live.
            var s = Hb;
            return $"  hobbies: fishing skill {s.FishingSkill}, caught {s.Catches}, biggest {s.BiggestName} {s.BiggestKg:0.0} kg, bait {s.BaitCasts}, rod {HasRod}, tackle {HasTackle}, fishing now {_fishingNow}, water spots {_waterSpots?.Count.ToString() ?? "not looked"} ({_waterInfo}); "
                 + $"fitness {s.Fitness} ({s.Workouts} workouts, pass day {s.PassDay}, milestone {s.FitnessMilestone}); music {s.MusicSkill} ({s.Sets} sets, {s.Tips} tips), bar open {MusicBarOpen()}; "
                 + $"fish items {(_fishSmall?.IsRegistered==true?"yes":"no")}\n"
                 + FishingGameLine() + MachineLookLine() + SkillsLine() + OutfitsLine()
                 + $"  selling the catch: {_sellInfo}\n";
        }

        // ===================================================================
        // The evening with the partner
        // ===================================================================

        private bool IsPartner(CitizenRef c) => PartnerRef.IsValid && c.IsValid && c == PartnerRef;
        /// <summary>
        /// Takes the first space-separated word of the partner's name.
        /// </summary>
        private string PartnerFirstName => (PName ?? "").Split(' ').FirstOrDefault() ?? Lang.T("Your partner");

        /// <summary>
        /// Registers two citizen actions that appear only on the partner. Each can be used once per
        /// game day, and its day is stored only in OnCompleted.
        /// </summary>
        private void DeclareHomeLife()
        {
            Sod.Content.Action("partner-time", Lang.TL("Spend time together")).Targets(ActionTargets.Citizens)
                .Priority(6).When(t => IsPartner(t.Citizen))
                .Require(_ => PTimeDay != Sod.Time.Now.DayIndex, new LocalizedText(Lang.T("You already did today")))
                .Long(6, Lang.TL("Talking about your day"))
                .OnCompleted(ctx =>
                {
                    // Storing the day here means an action that does not complete leaves the day
                    // unused.
                    PTimeDay = Sod.Time.Now.DayIndex;
                    ChangeMood(10, Lang.F($"You and {PartnerFirstName} talked about your day."));
                });
            Sod.Content.Action("partner-gift", Lang.FL($"Give a gift ({GiftCost} Crows)")).Targets(ActionTargets.Citizens)
                .Priority(6).When(t => IsPartner(t.Citizen))
                .Require(_ => PGiftDay != Sod.Time.Now.DayIndex, new LocalizedText(Lang.T("One gift a day is plenty")))
                .Require(_ => Sod.Player.Money >= GiftCost, new LocalizedText(Lang.F($"You need {GiftCost} Crows")))
                .Long(3, Lang.TL("Handing it over"))
                .OnCompleted(ctx =>
                {
                    // The requirement checked the money before the action started. The cost is
                    // taken only on completion.
                    OwnMoney(-GiftCost, showMessage: false);
                    PGiftDay = Sod.Time.Now.DayIndex;
                    // On the birthday itself a gift gives +30 mood and 20 social credit. On other
                    // days it gives +15 mood.
                    if (BirthdayInDays() == 0) { ChangeMood(30, Lang.F($"A birthday present! {PartnerFirstName} is delighted.")); GiveCredit(20, Lang.T("remembered the birthday")); }
                    else ChangeMood(15, Lang.F($"{PartnerFirstName} loves the gift."));
                });
        }

        /// <summary>The evening check-in: being at home lifts the mood a little, being away lowers it – more so on her birthday.</summary>
        private void HomeLifeHour(GameDate now)
        {
            // Runs at most once per day at EveningHour. The day is marked before the later checks,
            // so a dead partner or a shift still uses up that day's check.
            if (!PartnerRef.IsValid || now.Hour != EveningHour || PEveningDay == now.DayIndex) return;
            PEveningDay = now.DayIndex;
            var p = PartnerRef.Native;
            if (p == null || !p.IsAlive()) return;                  // gone for good
            // Being at work during the evening hour brings no penalty.
            if (IsShiftHour(now)) return;                          // at work: no call for missing supper
            // While L is active, its home is the one that counts.
            var home = L.IsActive ? L.Home : Sod.Player.Home;
            // Being at home gives +3 mood and no message.
            if (home.IsValid && Sod.Player.Address == home) { ChangeMood(3); return; }
            if (BirthdayInDays() == 0)
                ChangeMood(-20, Lang.F($"{PartnerFirstName}: \"You forgot my birthday?!\""));
            else ChangeMood(-8, Lang.F($"{PartnerFirstName}: \"It's late – where are you?\""));
        }

        private void ChangeMood(int delta, string? message = null)
        {
            // Marriage halves losses but keeps at least 1: −8 becomes −4, −20 becomes −10, and −1
            // stays −1.
            if (delta < 0 && MarriedToPartner) delta = Math.Min(-1, delta / 2);
            var was = PMood;
            // Mood stays between 0 and 100.
            PMood = Math.Max(0, Math.Min(100, PMood + delta));
            SavePartner();
            SyncPartnerLike();
            // The warning fires only when mood crosses from 25 or more to below 25, not on every
            // loss under 25.
            if (was >= 25 && PMood < 25)
                Sod.Hud.Notify(Lang.F($"{PartnerFirstName} is fed up with you and won't do you any favours."), NotifyStyle.Alert);
            if (!string.IsNullOrEmpty(message))
                Sod.Hud.Notify($"{message}  ({MoodWord(PMood)})", delta >= 0 ? NotifyStyle.Success : NotifyStyle.Alert);
            Mod.Log.Info($"Partner mood {was} → {PMood} ({delta:+0;-0})");
            // The partner leaves at 0 only while L is not active.
            if (PMood <= 0 && !L.IsActive) PartnerLeaves();
        }

        /// <summary>Mirrors the mood into the game's own "Like" – the one number NPC-to-NPC gossip reads (SocialManager.TryRandomRelationChange).</summary>
        private void SyncPartnerLike()
        {
            // Does nothing without a valid partner, or while _relations is off.
            if (!PartnerRef.IsValid || !_relations.Value) return;
            // Maps mood 0–100 onto like 0.2–1.0, so mood 50 gives 0.6.
            Relationships.SetLike(PartnerRef.Native, Sod.Player.Native, 0.2f + 0.8f * PMood / 100f);
            // The trusted set follows the mood: the partner is removed below TrustLimit and added
            // at or above it.
            if (PMood < TrustLimit) TrustedIds.Remove(PartnerRef.Id); else TrustedIds.Add(PartnerRef.Id);
        }

        /// <summary>
        /// The bands are 80 and up happy, 50 fine, 25 upset, and below that fed up.
        /// </summary>
        internal static string MoodWord(int m) => m >= 80 ? Lang.T("happy") : m >= 50 ? Lang.T("fine") : m >= 25 ? Lang.T("upset") : Lang.T("fed up");

        private string PartnerLine()
        {
            // With no partner name, the spouse name from M is shown as married, otherwise "none".
            if (string.IsNullOrEmpty(PName))
                return M.PlayerSpouseName.Length > 0 ? M.PlayerSpouseName + " · " + Lang.T("married") : "none";
            var kind = MarriageWord();
            return kind is null ? $"{PName} · {MoodWord(PMood)}" : $"{PName} · {kind} · {MoodWord(PMood)}";
        }

        /// <summary>Days until her birthday, recorded as month/day; -1 if none was recorded.</summary>
        private int BirthdayInDays()
        {
            // The date is read month first and may be separated by /, -, . or a space, so "3/14"
            // gives month 3, day 14.
            var parts = (PBirthday ?? "").Split('/', '-', '.', ' ').Where(s => s.Length > 0).ToArray();
            if (parts.Length < 2 || !int.TryParse(parts[0], out var m) || !int.TryParse(parts[1], out var d)) return -1;
            if (m is < 1 or > 12 || d is < 1 or > 31) return -1;
            var now = Sod.Time.Now;
            // Leap years are ignored. A birthday of 3/14 (day 73) seen on 12/1 (day 335) gives
            // −262 + 365 = 103 days.
            var days = DayOfYear(m, d) - DayOfYear(now.Month, now.Day);
            return days >= 0 ? days : days + 365;
        }

        private static int DayOfYear(int month, int day)
        {
            int[] before = { 31, 28, 31, 30, 31, 30, 31, 31, 30, 31, 30, 31 };
            // Adds the full months before the given month to the day. For 3/14 that is 14 + 31 +
            // 28 = 73.
            var doy = day; for (var i = 1; i < month; i++) doy += before[i - 1];
            return doy;
        }
    }
}
