/*
 * Runs the pet side of the mod: tricks, the daily animal shelter, passers-by reacting to pets,
 * residents walking their dogs and pigeon flocks. StartTrick arms a trick, and after that
 * TrickFrame counts it down each frame while TrickPose turns the elapsed fraction into a pose. The
 * shelter menu draws its animals from a seed based on the day, and each adoption writes a
 * "day:slot" key to the saved ShelterTaken list so that slot stays hidden. CityPetsTick and
 * PigeonScan limit themselves by real-time timers. Dog walks create "walk" actors bound to a
 * citizen, and WalkMove then keeps each one beside its walker.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using SodApi;
using UnityEngine;

namespace NewLife
{
    // ================= Pets =================
    // Tricks, the animal shelter, citizens reacting to pets, dog walks and pigeon flocks.

    public sealed partial class Plugin
    {
        /// <summary>
        /// Roll lasts 1.4 s, spin 1.2 s and every other trick 2.2 s. TrickLen keeps the full length
        /// so TrickPose can work out progress, and TrickYaw stores the starting heading that spin
        /// turns from.
        /// </summary>
        private void StartTrick(PetActor a, string trick)
        {
            a.Trick = trick;
            a.TrickT = trick == "roll" ? 1.4f : trick == "spin" ? 1.2f : 2.2f;
            a.TrickLen = a.TrickT;
            a.TrickYaw = a.Root.transform.eulerAngles.y;
            a.Moving = false;
            a.Lying = false;
            a.Resting = false;
            // Max keeps a longer wait that is already set, so the pet stays put at least one
            // second past the trick's end.
            a.Wait = Mathf.Max(a.Wait, a.TrickT + 1f);
            if (trick == "paw" || trick == "highfive") a.PawT = 1.2f;
            if (trick == "speak") PetSay(a, a.Kind == "cat" ? "meow" : "bark", 14f, 0.8f);
            _tricksDone++;
        }

        /// <summary>
        /// Returns false when no trick is running so the caller can do its usual behaviour;
        /// otherwise it holds the pet still and uses up the frame. On the frame the timer crosses
        /// zero it resets the model rotation, so the last pose does not stick.
        /// </summary>
        private bool TrickFrame(PetActor a, Vector3 me, float dt)
        {
            if (a.TrickT <= 0f) return false;
            a.TrickT -= dt;
            a.Moving = false;
            // Spin and roll rotate the pet themselves in TrickPose, and turning it toward the
            // player here would fight that.
            if (a.Trick != "spin" && a.Trick != "roll")
                Face(a, me - a.Root.transform.position, dt, 300f);
            if (a.TrickT <= 0f && a.Rig?.Model != null)
                a.Rig.Model.localRotation = Quaternion.identity;
            return true;
        }

        private static void TrickPose(PetActor a)
        {
            var rig = a.Rig;
            if (rig?.Model == null || a.TrickT <= 0f) return;
            // t runs from 0 to 1 over the trick. For example, roll with TrickLen 1.4 and TrickT
            // 0.7 gives t = 0.5, which means a 180° turn about z at the top of the hop. The 0.01
            // floor guards against a zero length.
            float t = 1f - a.TrickT / Mathf.Max(0.01f, a.TrickLen);
            float size = a.Sp.Size * a.Scale;
            switch (a.Trick)
            {
                case "sit":
                case "paw":
                case "highfive":
                case "speak":
                    // Sit and speak tilt the model back by 24°, paw and highfive by 14°.
                    rig.Model.localRotation = Quaternion.Euler(a.Trick == "sit" || a.Trick == "speak" ? -24f : -14f, 0f, 0f);
                    if (a.Trick == "speak" && rig.Head != null)
                        rig.Head.localRotation = Quaternion.Euler(-25f, 0f, 0f);
                    break;
                case "roll":
                    rig.Model.localRotation = Quaternion.Euler(0f, 0f, 360f * t);
                    // The hop peaks at size × 0.25 at mid-roll. Dividing by the root's lossy y
                    // scale turns that world height into the model's local space.
                    rig.Model.localPosition = rig.ModelPos + Vector3.up * size * 0.25f * Mathf.Sin(Mathf.PI * t)
                        / Mathf.Max(0.01f, a.Root.transform.lossyScale.y);
                    break;
                case "spin":
                    // Sets the world rotation from the stored yaw, so one full turn ends on the
                    // starting heading whatever the pet faced during the trick.
                    a.Root.transform.rotation = Quaternion.Euler(0f, a.TrickYaw + 360f * t, 0f);
                    break;
            }
        }

        // three animals a day, the same for everyone on that day
        private List<(int, Species, string, string, float, string)> ShelterToday()
        {
            // The seed depends only on the day, so every call that day draws the same sequence.
            // All three slots make their draws before the taken check, so hiding one slot never
            // changes the animals in the other slots.
            long day = Sod.Time.Now.DayIndex;
            var rng = new System.Random(Hash((int)day, 5150));
            // Repeated entries weight the draw: cats and dogs 3 in 8 each, rabbit and guinea pig 1
            // in 8.
            string[] kinds = { "cat", "dog", "dog", "cat", "rabbit", "guinea pig", "cat", "dog" };
            var list = new List<(int, Species, string, string, float, string)>();
            for (int slot = 0; slot < 3; slot++)
            {
                // Falls back to the cat species if the drawn kind has no species.
                var sp = SpeciesOf(kinds[rng.Next(kinds.Length)]) ?? SpeciesOf("cat");
                string look = PickLook(sp.Id, rng);
                string name = sp.Names[rng.Next(sp.Names.Length)];
                float size = SizeFactor(sp.Id, rng, look);
                // "grown" appears twice, so half the animals are grown.
                string age = new[] { Lang.T("young"), Lang.T("grown"), Lang.T("grown"), Lang.T("old") }[rng.Next(4)];
                // A slot is hidden only when its key, such as "812:1", is in the list. A missing
                // store or missing list counts as not taken.
                if (_pets?.Value?.ShelterTaken?.Contains($"{day}:{slot}") != true)
                    list.Add((slot, sp, name, look, size, age));
            }
            return list;
        }

        private void ShowShelter()
        {
            var animals = ShelterToday();
            // Only the first following stray cat or dog is offered for hand-in.
            var stray = _actors.FirstOrDefault(x => x.Role == "stray" && x.Follow && (x.Kind == "cat" || x.Kind == "dog"));
            var options = animals
                .Select(a => Lang.F($"{a.Item3}, {a.Item6} {LookOrKind(a.Item4, a.Item2.Id)} – {ShelterPrice} Crows"))
                .ToList();
            int strayAt = -1;
            int routeAt = -1;
            if (stray != null)
            {
                // Extra options are appended after the animals, so menu indices below
                // animals.Count match the animals list. The -1 defaults never match a choice.
                strayAt = options.Count;
                options.Add(Lang.F($"Hand in the stray {PetWord(stray.Kind)} (+{ShelterReward} Crows)"));
            }
            if (ShelterUnit != null)
            {
                routeAt = options.Count;
                options.Add(Lang.F($"Show the way to the {ShelterUnit.name}"));
            }
            // Reached only when no animals are left and there is neither a stray nor a shelter
            // location.
            if (options.Count == 0)
            {
                _petPopup = Sod.Hud.Popup(Lang.T("Animal shelter"),
                    Lang.T("No animals waiting today – come back tomorrow.") + ShelterStaffText(),
                    new[] { Lang.T("Close") }, null);
                return;
            }
            string text = Lang.T("Adopt an animal: they bring it to your flat today. Or bring in a stray that follows you – they find it a home.")
                + ShelterStaffText();
            PickFrom(Lang.T("Animal shelter"), text, options, i =>
            {
                if (i == strayAt) { HandInStray(stray); return; }
                if (i == routeAt) { RouteToShelter(); return; }
                // Any other index is an animal, because the extra options sit after all the
                // animals.
                AdoptFromShelter(animals[i]);
            }, 0);
        }

        private string LookOrKind(string look, string kind)
        {
            // Uses the lowercased look word if the look has one, otherwise the species word.
            string word = LookWord(look);
            return word.Length > 0 ? word.ToLowerInvariant() : PetWord(kind);
        }

        private void AdoptFromShelter((int, Species, string, string, float, string) a)
        {
            // The checks run in order: pets switched off, the pet limit reached, then no home.
            // Each one stops with a notice.
            if (MaxPets == 0)
            {
                Sod.Hud.Notify(Lang.T("Keeping pets is off in the settings (MaxPets)."), NotifyStyle.Info, default(Audience));
                return;
            }
            if (OwnedCount >= MaxPets)
            {
                Sod.Hud.Notify(Lang.F($"You can't keep more pets ({MaxPets} at most – setting MaxPets)."), NotifyStyle.Info, default(Audience));
                return;
            }
            if (!Sod.Player.Home.IsValid)
            {
                Sod.Hud.Notify(Lang.T("You need a home to keep a pet."), NotifyStyle.Info, default(Audience));
                return;
            }
            // Payment comes after every refusal check, so a refused adoption costs nothing.
            if (!Pay(ShelterPrice)) return;
            long today = Sod.Time.Now.DayIndex;
            var pet = new PetState
            {
                Id = NewPetId(), Kind = a.Item2.Id, Name = a.Item3, Follows = false,
                Since = today, Scale = a.Item5, Look = a.Item4, Happy = 60
            };
            _pets.Update(x =>
            {
                x.Pets.Add(pet);
                if (x.ShelterTaken == null) x.ShelterTaken = new List<string>();
                // Prunes entries from earlier days but keeps "place:" keys and today's. For
                // example, on day 812, "811:2" goes while "812:0" stays.
                x.ShelterTaken.RemoveAll(s => !s.StartsWith("place:") && !s.StartsWith(today + ":"));
                // This key makes ShelterToday leave the slot out for the rest of the day.
                x.ShelterTaken.Add($"{today}:{a.Item1}");
                return x;
            });
            _retryAt.Clear();
            _shelterAdopted++;
            Sod.Hud.Notify(Lang.F($"The shelter brings {a.Item3} the {PetWord(a.Item2.Id)} to your flat. Welcome home, {a.Item3}!"),
                NotifyStyle.Success, default(Audience));
            Mod.Log.Info($"Pets: adopted {a.Item3} ({a.Item2.Id}) from the shelter");
        }

        private void HandInStray(PetActor stray)
        {
            // Ignores a stray that is no longer among the actors, for example one removed while
            // the menu was open.
            if (stray == null || !_actors.Contains(stray)) return;
            // The word is read before the actor is removed.
            string word = PetWord(stray.Kind);
            RemoveActors(x => x == stray);
            OwnMoney(ShelterReward, false);
            _shelterHandedIn++;
            Sod.Hud.Notify(Lang.F($"The shelter van picks up the stray {word}. They'll find it a home – +{ShelterReward} Crows."),
                NotifyStyle.Success, default(Audience));
        }

        private string PetCareLine()
        {
            // Diagnostics text: totals plus one entry for each pet that has needs.
            return $"  care: food {PetFood} meals, meals eaten {_petMeals}, tricks done {_tricksDone}, shelter: adopted {_shelterAdopted}, strays handed in {_shelterHandedIn}; "
                + string.Join(", ", MyPets.Where(HasNeeds).Select(p =>
                    $"{p.Name} hunger {p.Hunger} happy {p.Happy}{(p.Sick ? " ill" : "")} walk day {p.LastWalkDay}"))
                + "\n";
        }

        // ------- City: citizens react to pets, dog walks --------------------------
        private void CityPetsTick(Vector3 me)
        {
            if (Time.realtimeSinceStartup < _cityCheck) return;
            // Runs at most every 2 s of real time. Separate try blocks let dog walks run even when
            // reactions fail, and the last error is kept in _petInfo.
            _cityCheck = Time.realtimeSinceStartup + 2f;
            try { ReactToPets(); }
            catch (Exception e) { _petInfo = "reactions: " + e.Message; }
            try { DogWalks(me); }
            catch (Exception e) { _petInfo = "dog walks: " + e.Message; }
        }

        private void ReactToPets()
        {
            var pets = _actors.Where(a => a.Role == "mine" && a.Follow && a.Root != null && (a.Kind == "cat" || a.Kind == "dog")).ToList();
            if (pets.Count == 0) return;
            float now = Time.realtimeSinceStartup;
            foreach (var pet in pets)
            {
                var at = pet.Root.transform.position;
                Citizen nearest = null;
                // A citizen must be closer than 3.2 units and within 1.5 units in height, which
                // excludes people on other floors.
                float best = 3.2f;
                foreach (var c in Sod.World.Citizens)
                {
                    if (c == null || !c.IsAlive()) continue;
                    float d = (c.transform.position - at).magnitude;
                    if (d < best && Mathf.Abs(c.transform.position.y - at.y) < 1.5f)
                    {
                        best = d;
                        nearest = c;
                    }
                }
                if (nearest == null) continue;
                if (_reactedAt.TryGetValue(nearest.humanID, out var last) && now - last < 240f) continue;
                // The 240 s cooldown is set before the 45 % roll, so a citizen who stays silent
                // also waits out the full cooldown.
                _reactedAt[nearest.humanID] = now;
                if (UnityEngine.Random.value > 0.45f) continue;
                // Fear of dogs depends only on the citizen's id, so the same person always reacts
                // the same way.
                bool scared = pet.Kind == "dog" && Hash(nearest.humanID, 31) % 5 == 0;
                string line = scared ? ScaredOfDogs[UnityEngine.Random.Range(0, ScaredOfDogs.Length)]
                    : pet.Kind == "dog" ? LikesDog[UnityEngine.Random.Range(0, LikesDog.Length)]
                    : LikesCat[UnityEngine.Random.Range(0, LikesCat.Length)];
                CitizenRef who = nearest;
                try
                {
                    CitizenOrders.Say(who, Lang.T(line), false);
                    _reactions++;
                }
                catch { }
                // A friendly reaction keeps the pet's petting timer at 1.5 s or more.
                if (!scared) pet.PetT = Mathf.Max(pet.PetT, 1.5f);
                try
                {
                    // The citizen turns to look only where the citizen AI runs and the citizen can
                    // take orders. Failures are ignored.
                    if (Sod.Citizens.IsAiRunningHere && Sod.Citizens.CanOrder(who, out _))
                        CitizenOrders.LookAt(who, at, GameSpan.FromMinutes(1), null);
                }
                catch { }
            }
        }

        private static bool WalkHours(int hour)
        {
            // Mornings 6–8 and evenings 17–20: hour 8 qualifies, hour 9 does not.
            return hour >= 6 && hour < 9 || hour >= 17 && hour < 21;
        }

        private static bool OnStreet(Human h)
        {
            try
            {
                // Uses the native isOnStreet flag when it is a bool. Otherwise the location's type
                // name must contain "Street". Any exception counts as not on the street.
                object flag = Native.Get(h, "isOnStreet");
                if (flag is bool b) return b;
                object loc = Native.Get(h, "currentGameLocation");
                return loc != null && loc.GetType().Name.IndexOf("Street", StringComparison.OrdinalIgnoreCase) >= 0;
            }
            catch
            {
                return false;
            }
        }

        // ------- Dog walkers: residents walk their dogs through the street --------
        private void DogWalks(UnityEngine.Vector3 me)
        {
            int hour = Sod.Time.Now.Hour;
            bool onStreet = Sod.Player.IsOnStreet;
            // walks end when the walker is gone, off the street or far away, or walk hours are over
            RemoveActors(x => x.Role == "walk" && (!(x.Walker != null && x.Walker.IsAlive()
                && OnStreet(x.Walker) && (x.Walker.transform.position - me).sqrMagnitude <= 2500f
                ) || !WalkHours(hour)));
            // New walks start only if the player is on the street during walk hours, pets are
            // enabled and the stray amount is not zero. A missing amount setting counts as 100.
            if (!onStreet || !WalkHours(hour) || _petsOn == null || !_petsOn.Value
                || (_strayAmount?.Value ?? 100) == 0) return;
            int walkers = _actors.Count(a => a.Role == "walk");
            // No more than five walk actors exist at once.
            if (walkers >= 5) return;
            foreach (var c in Sod.World.Citizens)
            {
                if (walkers >= 5) break;
                if (c == null || !c.IsAlive()) continue;
                var cp = c.transform.position;
                float d = (cp - me).magnitude;
                // Only citizens 12 to 40 units away and within 4 units in height qualify.
                if (d < 12f || d > 40f || Mathf.Abs(cp.y - me.y) > 4f) continue;
                // A citizen gets at most one dog.
                if (_actors.Any(a => a.Walker != null && a.Walker.humanID == c.humanID)) continue;
                AddressRef home;
                try { home = c.Home(); } catch { continue; }
                if (!home.IsValid || home.Native == null) continue;
                var pet = HomePetOf(home.Native);
                if (pet == null || pet.Value.Item1.Id != "dog" || PetAway(home.Id)) continue;
                // Mixing the id with the day picks about one eligible dog owner in three, and the
                // choice holds for the whole day.
                if (Hash(c.humanID, Sod.Time.Now.DayIndex.GetHashCode()) % 3 != 0) continue;
                if (!OnStreet(c)) continue;
                var (sp, name, scale, look, colour) = pet.Value;
                var go = new GameObject($"NewLife dog walk {name}");
                FloorAt(cp, 0.6f, out var g);
                // The dog appears 0.8 units behind and 0.5 to the right of its walker. An empty
                // colour defaults to red.
                var act = MakeActor(sp, name, "walk", go, g - c.transform.forward * 0.8f + c.transform.right * 0.5f,
                    scale, look, string.IsNullOrEmpty(colour) ? "red" : colour);
                if (act == null) { UnityEngine.Object.Destroy(go); continue; }
                act.Walker = c;
                act.AddressId = home.Id;            // their flat
                act.Follow = false;
                LightLike(go, null, g);
                walkers++;
                _walksStarted++;
            }
        }

        private void WalkMove(PetActor a, UnityEngine.Vector3 me, float dt)
        {
            var w = a.Walker;
            if (w == null) return;
            var t = a.Root.transform;
            var p = t.position;
            // target: the walker, dragged back the leash, a little to one side
            var side = w.transform.right * (0.55f + 0.1f * Mathf.Sin(a.T * 0.7f + a.Seed * 6f));
            // The side offset swings between 0.45 and 0.65 to the right and the back offset by
            // ±0.3. T and Seed make each dog sway differently.
            var back = w.transform.forward * (0.3f * Mathf.Sin(a.T * 0.4f + a.Seed * 3f));
            var goal = w.transform.position + side + back;
            // Height is dropped so floor differences do not count toward the distance.
            var want = goal - p; want.y = 0f;
            float dist = want.magnitude;
            if (dist > 5f)
            {   // fell far behind (or the walker turned onto another street)
                if (FloorAt(goal + Vector3.up * 0.5f, 0.6f, out var g)) t.position = g;
                else t.position = goal;
                return;
            }
            a.Moving = dist > 0.25f;
            if (a.Moving)
            {
                // For example, 1 unit away gives 2.2 units/s. The step is capped at the distance,
                // so the dog never overshoots.
                float speed = Mathf.Clamp(dist * 2.2f, 0.6f, 4.0f);   // run ahead on the leash
                if (!TryStep(a, p, p + (want / dist) * Mathf.Min(dist, speed * dt), false, dt, out var g))
                {
                    a.Blocked += dt;
                    // After more than 1 s blocked, the dog is placed 0.7 units behind the walker.
                    if (a.Blocked > 1f
                        && FloorAt(w.transform.position - w.transform.forward * 0.7f + Vector3.up * 0.5f,
                                   0.6f, out g))
                    { t.position = g; a.Blocked = 0f; }
                    return;
                }
                a.Blocked = 0f;
                t.position = g;
                Face(a, want, dt, 400f);
            }
            else Face(a, w.transform.forward, dt, 120f);
        }

        // ------- Pigeon flocks by day ------------------------------------------------
        private void PigeonScan(UnityEngine.Vector3 me)
        {
            if (Time.realtimeSinceStartup < _pigeonCheck) return;
            // The scan runs every 4 s, and only between 6:00 and 20:00 with strays enabled.
            _pigeonCheck = Time.realtimeSinceStartup + 4f;
            int hour = Sod.Time.Now.Hour;
            if (hour < 6 || hour >= 20 || _straysOn == null || !_straysOn.Value) return;
            // For example, a StrayCap of 20 gives a cap of 18. With 16 pigeons, 16 + 3 exceeds 18,
            // so no flock appears.
            int cap = UnityEngine.Mathf.RoundToInt(StrayCap() * 0.9f);
            int n = _actors.Count(x => x.Role == "pigeon");
            if (n + 3 > cap || UnityEngine.Random.value > 0.5f) return;
            // First tries a perched flock of 2–4 birds up high. Only if that fails does it try a
            // ground flock.
            if (SpawnBirdUpHigh(Pigeon, "pigeon", PigeonPerches, me, 0.35f, UnityEngine.Random.Range(2, 5)))
            { _flocks++; return; }

            object loc = Native.Get(Player.Instance, "currentGameLocation");
            if (loc == null) return;
            const float Walk = 0.12f;
            var pts = FreePoints(loc, Walk, me, 40f, 0.35f);
            // A centre point must be 10 to 35 units away and within 3 in height. The flock uses
            // the free points within 3.5 of it.
            var near = pts.Where(f => { float q = (f.Item1 - me).magnitude; return q > 10f && q < 35f && Mathf.Abs(f.Item1.y - me.y) < 3f; }).ToList();
            if (near.Count == 0) return;
            var centre = near[UnityEngine.Random.Range(0, near.Count)].Item1;
            var spots = pts.Where(f => (f.Item1 - centre).sqrMagnitude < 3.5f * 3.5f).Select(f => f.Item1).ToList();
            if (spots.Count == 0) return;
            // Random.Range excludes its upper end for ints, so 3 to 6 birds, never beyond the cap.
            int want = Mathf.Min(cap - n, UnityEngine.Random.Range(3, 7));
            for (int i = 0; i < want; i++)
            {
                var p = spots[UnityEngine.Random.Range(0, spots.Count)] + new Vector3(UnityEngine.Random.Range(-0.4f, 0.4f), 0f, UnityEngine.Random.Range(-0.4f, 0.4f));
                if (FloorAt(p + Vector3.up * 0.4f, 0.6f, out var g)) p = g;
                var go = new GameObject("NewLife pigeon");
                var a = MakeActor(Pigeon, "", "pigeon", go, p, 0.85f + UnityEngine.Random.value * 0.3f, "", "");
                // A failed actor stops the loop. Birds already made stay, but the flock is not
                // counted.
                if (a == null) { UnityEngine.Object.Destroy(go); return; }
                LightLike(go, (loc as Component)?.transform, p);
                // Every bird gets the whole spot list.
                a.Spots.AddRange(spots);                 // the flock keeps to these spots
            }
            _flocks++;
        }
    }
}
