/*
 * Lets the player feed treats to pets, strays and guard dogs, registers pet food, treats, a ball
 * and a leash as shop items, and turns bought copies into saved pet supplies. It also draws a
 * sagging leash line to each leashed pet every frame, picks and tints pet looks, and spawns extra
 * town animals (gulls, bats and pests at an address) near the player. DeclarePetItems,
 * DeclarePetLeash and DeclarePetMore wire the parts to a 1.0-interval tick, a per-frame update and
 * game events. State shared across these parts includes the saved pet list in _pets, the live
 * _actors list, the _leashLines dictionary, the one shared _leashMat and the cat gift object
 * _gift.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using BepInEx;
using HarmonyLib;
using Il2CppInterop.Runtime.Injection;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using SodApi;
using Random = UnityEngine.Random;
using Object = UnityEngine.Object;

namespace NewLife
{
    public sealed partial class Plugin : SodPlugin<Plugin>
    {
        // ---------------------------------------------------------------
        // Feeding treats to pets, strays and guard dogs.
        // ---------------------------------------------------------------

        void FeedIt(PetActor a)
        {
            // Parrots never accept treats.
            if (a.Kind == "parrot") return;
            // EatT is set to 4 by a feed below, so while it is still positive another feed is
            // ignored.
            if (a.EatT > 0f) return;
            var word = PetWord(a.Kind);
            // Cooldown of 120 real seconds since the last feed, checked before any treat is spent;
            // FedAt 0 means never fed. Example: fed at 100 s and offered again at 150 s gives 50 <
            // 120, so the animal refuses.
            if (a.FedAt > 0f && Time.realtimeSinceStartup - a.FedAt < 120f)
            {
                PetSays(a.Role == "stray" ? Lang.F($"The {word} isn't hungry any more.") : Lang.F($"{a.Name} isn't hungry any more."));
                return;
            }
            // Feeding goes on only if UseTreat succeeds; otherwise the hint says where treats are
            // sold.
            if (!UseTreat())
            {
                PetSays(NoTreatsHint);
                return;
            }
            a.FedAt = Time.realtimeSinceStartup;
            a.EatT = 4f;
            // Only the player's own pets also update their saved care state here.
            if (a.Role == "mine")
            {
                SatPetFed(a);
                CarePet(a.PetId, -40, 4);
            }
            // The first feed wins over a hostile guard dog; the early return skips the stop and
            // the usual eating message, so it gets its own line.
            if (a.Role == "guard" && !a.Friend)
            {
                a.Friend = true;
                PetSays(Lang.T("The guard dog gobbles the treats, calms down and wags its tail."));
                return;
            }
            a.Moving = false;
            PetSays(a.Role == "stray" ? Lang.F($"The {word} eats the treats you give it.") : Lang.F($"{a.Name} eats the treats you give them."));
            // Feeding a stray makes it a friend and raises Trust to at least 2, and Leave to at
            // least 300 if it follows; Max means feeding never lowers either value.
            if (a.Role == "stray")
            {
                a.Friend = true;
                a.Trust = Mathf.Max(a.Trust, 2f);
                if (a.Follow) a.Leave = Mathf.Max(a.Leave, 300f);
            }
        }

        /// <summary>
        /// Status text listing the role and kind of the looked-at actor, for the mod's info
        /// readout.
        /// </summary>
        string PetInteractLine() =>
            $"  interact: looking at {(_lookedAt != null ? _lookedAt.Role + " " + _lookedAt.Kind : "nothing")}; game keys {_petBlockInfo}\n";

        // ---------------------------------------------------------------
        // Pet supermarket: food, treats and a ball for pets.
        // ---------------------------------------------------------------

        void DeclarePetItems()
        {
            // PetItem returns null on failure, so each item field may stay null and later code
            // checks for that.
            _itemFood = PetItem("pet-food", Lang.TL("Bag of pet food"),
                Lang.TL("Pet food for the bowls at home: 14 meals."), FoodPrice, "items/pet_food.png",
                "Supermarket", "SupermarketShelf");
            _itemTreats = PetItem("pet-treats", Lang.TL("Pet treats"),
                Lang.TL("Ten treats for cats and dogs – for feeding, making friends and training."), TreatsPrice,
                "items/pet_treats.png", "Supermarket", "SupermarketShelf", "Chemist");
            _itemBall = PetItem("pet-ball", Lang.TL("Rubber ball"),
                Lang.TL("A ball for your pet: look at your cat or dog and press G to throw it."), BallPrice,
                "items/pet_ball.png", "Hardware", "PawnShop");
            // Bought supplies are collected by PetItemsTick on this 1.0 interval rather than at
            // purchase time.
            Mod.Ticks.Every(1.0, Lang.T("pet supplies"), PetItemsTick);
        }

        /// <summary>
        /// Registers one shop item modelled on PetItemBase; any exception is logged and null
        /// returned, so one broken item does not stop the rest.
        /// </summary>
        ModItem? PetItem(string id, LocalizedText name, LocalizedText text, int price, string icon,
            params string[] shops)
        {
            try
            {
                // The second value is price plus a fifth with integer division: 50 gives 60, but 4
                // gives 4.
                return Sod.Content.Item(id, name, b => b
                    .Like(PetItemBase).Description(text)
                    .Value(price, price + price / 5)
                    .SoldAt(shops).IconFile(icon).ImageFile(icon));
            }
            catch (Exception ex)
            {
                Mod.Log.Warning($"Pets: shop item '{id}' failed: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Only food and treats decide whether the hint points to shops; the ball does not count.
        /// </summary>
        bool PetItemsInShops => _itemFood is { IsRegistered: true } && _itemTreats is { IsRegistered: true };

        /// <summary>
        /// Bought items do not stay in the inventory: each run takes every copy out and adds it to
        /// the saved pet supplies.
        /// </summary>
        void PetItemsTick()
        {
            if (_pets == null || !Sod.Game.IsWorldReady || !Sod.Player.IsReady) return;
            try
            {
                var food = Take(_itemFood);
                var treats = Take(_itemTreats);
                var ball = Take(_itemBall);
                var leash = Take(_itemLeash);
                // When nothing was bought, the save is left untouched and no message appears.
                if (food + treats + ball + leash == 0) return;
                // Each food bag adds FoodMeals meals and each treat pack 10 treats; the ball and
                // leash are flags, so extra copies add nothing further.
                _pets!.Update(x => { x.Food += food * FoodMeals; x.Treats += treats * 10; if (ball > 0) x.HasBall = true; if (leash > 0) x.HasLeash = true; return x; });
                _petItemsBought += food + treats + ball + leash;
                if (leash > 0) Sod.Hud.Notify(Lang.T("A leash! Look at your cat or dog while it's with you and press L."),
                    NotifyStyle.Objective, default);
                // These messages run after the update, so PetFood and Treats show the new totals.
                if (food > 0) Sod.Hud.Notify(Lang.F($"Pet food: {PetFood} meals for the bowls at home."), NotifyStyle.Objective, default);
                if (treats > 0) Sod.Hud.Notify(Lang.F($"Pet treats: you have {Treats} now."), NotifyStyle.Objective, default);
                if (ball > 0) Sod.Hud.Notify(Lang.T("A ball! Look at one of your pets and press G to throw it."),
                    NotifyStyle.Objective, default);
            }
            catch (Exception ex) { _petInfo = "supplies: " + ex.Message; }
        }

        /// <summary>
        /// Returns the count TakeFromInventory reports, which is 0 for an unregistered item or an
        /// empty stack.
        /// </summary>
        static int Take(ModItem? item)
        {
            if (item == null || !item.IsRegistered) return 0;
            var n = item.CountInInventory;
            return n <= 0 ? 0 : item.TakeFromInventory(n);
        }

        /// <summary>
        /// Points to supermarkets when the shop items exist, otherwise to the pet shop key.
        /// </summary>
        string NoTreatsHint => PetItemsInShops
            ? Lang.T("No treats left – supermarkets sell pet treats.")
            : Lang.T("No treats left – buy some in the pet shop (Ctrl+Alt+P).");

        string PetItemsLine() =>
            $"  supplies in shops: food {(_itemFood?.IsRegistered == true ? "yes" : "no")}, " +
            $"treats {(_itemTreats?.IsRegistered == true ? "yes" : "no")}, ball {(_itemBall?.IsRegistered == true ? "yes" : "no")}, bought {_petItemsBought}\n";

        // ---------------------------------------------------------------
        // Leashes.
        // ---------------------------------------------------------------

        bool HaveLeash => _pets?.Value?.HasLeash == true;

        /// <summary>
        /// Besides the item, a per-frame LeashFrame draws the lines, and world unload destroys them
        /// because they live in the scene.
        /// </summary>
        void DeclarePetLeash()
        {
            _itemLeash = PetItem("pet-leash", Lang.TL("Pet leash"),
                Lang.TL("A lead for your cat or dog: look at your pet and press L to put it on."), LeashPrice,
                "items/pet_leash.png", "Hardware", "PawnShop", "Supermarket");
            Mod.Ticks.Update("pet-leash", LeashFrame);
            Sod.Game.WorldUnloaded += _ => ClearLeashLines();
        }

        /// <summary>
        /// A pet counts as leashed only if it is the player's own, following, the player owns a
        /// leash, and its saved Leashed flag is set.
        /// </summary>
        bool IsLeashed(PetActor? a) => a != null && a.Role == "mine" && a.Follow && HaveLeash && PetById(a.PetId)?.Leashed == true;

        void ToggleLeash(string petId)
        {
            var p = PetById(petId);
            if (p == null) return;
            // Without a leash nothing changes, even a pet whose Leashed flag is already set.
            if (!HaveLeash)
            {
                Sod.Hud.Notify(Lang.T("You have no leash – hardware stores, pawn shops and supermarkets sell them."), NotifyStyle.Info, default);
                return;
            }
            bool on = !p.Leashed;
            // Putting the leash on marks only this pet and clears the flag on every other pet, so
            // at most one is leashed; taking it off clears just this one. Example: A is leashed
            // and B is toggled, giving A false and B true.
            ChangePets(l => { foreach (var x in l) { if (on) x.Leashed = x.Id == petId; else if (x.Id == petId) x.Leashed = false; } });
            Sod.Hud.Notify(on ? Lang.F($"{p.Name} is on the leash.") : Lang.F($"You take {p.Name} off the leash."), NotifyStyle.Info, default);
        }

        void ClearLeashLines()
        {
            // Destroy errors are swallowed so the dictionary is always cleared.
            foreach (var l in _leashLines.Values) try { if (l != null) UnityEngine.Object.Destroy(l.gameObject); } catch { }
            _leashLines.Clear();
        }

        /// <summary>The leash: a thin red line from the player's hand to the collar of every leashed
        /// pet that has followed in.</summary>
        void LeashFrame()
        {
            // Nothing to draw or clean up when no line exists and the player has no leash.
            if (_leashLines.Count == 0 && !HaveLeash) return;
            try
            {
                var cam = Camera.main;
                // Iterates a copy of the keys because entries are removed inside the loop; lines
                // go when there is no camera or the pet is no longer leashed, gone or inactive.
                foreach (var key in _leashLines.Keys.ToList())
                    if (cam == null || !IsLeashed(key) || key.Root == null || !key.Root.activeInHierarchy)
                    {
                        try { if (_leashLines[key] != null) UnityEngine.Object.Destroy(_leashLines[key].gameObject); } catch { }
                        _leashLines.Remove(key);
                    }
                if (cam == null || !Sod.Game.IsWorldReady) return;
                foreach (var a in _actors)
                {
                    if (!IsLeashed(a) || a.Root == null || !a.Root.activeInHierarchy) continue;
                    // Lines are created lazily, and recreated when the stored entry is null.
                    if (!_leashLines.TryGetValue(a, out var line) || line == null)
                    {
                        line = MakeLeashLine(a);
                        if (line == null) continue;
                        _leashLines[a] = line;
                    }
                    var ct = cam.transform;
                    // The hand point is fixed relative to the camera: 0.22 right, 0.38 down and
                    // 0.35 forward.
                    var hand = ct.position + ct.right * 0.22f - ct.up * 0.38f + ct.forward * 0.35f;
                    var size = a.Sp.Size * a.Scale;
                    // The collar point is 55% of the pet's scaled size up and 35% of it forward of
                    // the root.
                    var collar = a.Root.transform.position + Vector3.up * size * 0.55f + a.Root.transform.forward * size * 0.35f;
                    float len = Vector3.Distance(hand, collar);
                    // Slack grows as the pet comes closer than 2.8: at distance 1.0 it is 0.08 +
                    // 1.8 × 0.22 = 0.476, and from 2.8 on it stays 0.08.
                    float slack = 0.08f + Mathf.Max(0f, 2.8f - len) * 0.22f;
                    // Points run along the straight line in steps of 1/13, sagging by slack × 4t(1
                    // − t), which is 0 at both ends and equals slack at the midpoint.
                    for (int i = 0; i < LeashPoints; i++)
                    {
                        float t = i / 13f;
                        line.SetPosition(i, Vector3.Lerp(hand, collar, t) + Vector3.down * slack * 4f * t * (1f - t));
                    }
                }
            }
            catch (Exception ex) { _petInfo = "leash: " + ex.Message; }
        }

        /// <summary>
        /// Builds a thin, shadowless world-space line on the pet's layer; any exception is recorded
        /// in _petInfo and null returned.
        /// </summary>
        LineRenderer? MakeLeashLine(PetActor a)
        {
            try
            {
                var line = new GameObject("NewLife leash") { layer = a.Root.layer }.AddComponent<LineRenderer>();
                line.positionCount = LeashPoints;
                line.useWorldSpace = true;
                line.startWidth = 0.014f; line.endWidth = 0.014f;
                line.numCapVertices = 2;
                line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                line.receiveShadows = false;
                // One material is built on the first call and shared by all later lines.
                if (_leashMat == null)
                {
                    var unlit = Shader.Find("HDRP/Unlit");
                    if (unlit != null) _leashMat = new Material(unlit) { name = "NewLife pet leash" };
                    else
                    {
                        // Falls back to a copy of the task_marker model's material when the HDRP
                        // unlit shader is not found.
                        var tm = PetModels.Get("task_marker")?.Material;
                        if (tm != null) _leashMat = new Material(tm) { name = "NewLife pet leash" };
                    }
                    if (_leashMat != null)
                    {
                        // Sets whichever colour property the shader has to dark red, and blacks
                        // out emission so the line does not glow.
                        var red = new Color(0.42f, 0.07f, 0.08f);
                        foreach (var prop in new[] { "_UnlitColor", "_BaseColor", "_Color" })
                            if (_leashMat.HasProperty(prop)) _leashMat.SetColor(prop, red);
                        if (_leashMat.HasProperty("_EmissiveColor")) _leashMat.SetColor("_EmissiveColor", Color.black);
                    }
                }
                // Without any material the line keeps its default look.
                if (_leashMat != null) line.sharedMaterial = _leashMat;
                try
                {
                    // Copies the rendering layer mask from the pet's mesh so the line draws on the
                    // same rendering layers; failures are ignored.
                    var mr = a.Root.GetComponentInChildren<MeshRenderer>();
                    if (mr != null) line.renderingLayerMask = mr.renderingLayerMask;
                }
                catch { }
                return line;
            }
            catch (Exception ex) { _petInfo = "leash line: " + ex.Message; return null; }
        }

        /// <summary>
        /// Status text: leash owned, whether it is sold, the names of leashed pets, and the live
        /// line count.
        /// </summary>
        string LeashLine() =>
            $"  leash: {(HaveLeash ? "yes" : "no")}{((_itemLeash?.IsRegistered ?? false) ? " (sold in shops)" : "")}, on {string.Join(", ", MyPets.Where(p => p.Leashed).Select(p => p.Name))}, lines {_leashLines.Count}\n";

        // ---------------------------------------------------------------
        // The look: cat coats, dog breeds (size) and collar colours. Differences
        // are tints of the existing pet materials.
        // ---------------------------------------------------------------

        static string CollarWord(string key) => key switch
        {
            "red" => Lang.T("red"), "blue" => Lang.T("blue"), "green" => Lang.T("green"), "yellow" => Lang.T("yellow"),
            "pink" => Lang.T("pink"), "purple" => Lang.T("purple"), "orange" => Lang.T("orange"), "black" => Lang.T("black"),
            _ => key,
        };

        /// <summary>
        /// Cats get a random coat and dogs a random breed look from the given generator; other
        /// kinds get an empty look.
        /// </summary>
        static string PickLook(string kind, System.Random r) => kind == "cat"
            ? CatCoats[r.Next(CatCoats.Length)]
            : kind == "dog" ? DogBreeds[r.Next(DogBreeds.Length)].Look : "";

        /// <summary>
        /// Size factor of a dog breed look; any look not in DogBreeds, cat coats included, gives 1.
        /// </summary>
        static float BreedSize(string look)
        {
            foreach (var (l, s) in DogBreeds) if (l == look) return s;
            return 1f;
        }

        /// <summary>
        /// Unknown looks give an empty word.
        /// </summary>
        static string LookWord(string look) => look switch
        {
            "cat_grey_tabby" => Lang.T("grey tabby"), "cat_orange" => Lang.T("orange tabby"), "cat_black" => Lang.T("black"),
            "cat_white" => Lang.T("white"), "cat_tuxedo" => Lang.T("tuxedo"), "cat_calico" => Lang.T("calico"),
            "cat_siamese" => Lang.T("Siamese"), "cat_grey" => Lang.T("grey"),
            "dog_beagle" => Lang.T("beagle"), "dog_lab" => Lang.T("black labrador"), "dog_golden" => Lang.T("golden retriever"),
            "dog_dalmatian" => Lang.T("dalmatian"), "dog_husky" => Lang.T("husky"), "dog_dachshund" => Lang.T("dachshund"),
            "dog_poodle" => Lang.T("poodle"), "dog_pug" => Lang.T("pug"), _ => "",
        };

        /// <summary>Dress a pet model: show the collar (or hide it) and tint it.</summary>
        static void ApplyCollar(GameObject? model, string collar)
        {
            try
            {
                // Models without a child named "collar" are left unchanged.
                var col = model != null ? model.transform.Find("collar") : null;
                if (col == null) return;
                var c = CollarColours.FirstOrDefault(x => x.Key == collar);
                // An empty key or one not in CollarColours hides the collar; with no match,
                // FirstOrDefault yields an entry whose Key is null.
                if (string.IsNullOrEmpty(collar) || c.Key == null) { col.gameObject.SetActive(false); return; }
                col.gameObject.SetActive(true);
                var mr = col.GetComponent<MeshRenderer>();
                if (mr == null || mr.sharedMaterial == null) return;
                // Tints a new copy of the material so other models sharing the original keep their
                // colour.
                var m = new Material(mr.sharedMaterial) { name = "NewLife pet collar" };
                foreach (var prop in new[] { "_BaseColor", "_Color" })
                    if (m.HasProperty(prop)) m.SetColor(prop, c.Colour);
                mr.sharedMaterial = m;
            }
            catch { }
        }

        static void SetHurt(PetActor? a, bool hurt)
        {
            // Acts only on a change of state, so the speed factor is never applied twice in a row.
            if (a == null || a.Hurt == hurt) return;
            a.Hurt = hurt;
            a.Speed *= hurt ? 0.55f : 1.8181818f; // 1/0.55 – restores the full speed on recovery
        }

        /// <summary>Dress all the NPC models of one pet – it may be wandering far away.</summary>
        void RecolorActors(string petId, string collar)
        {
            // Every actor of this pet that has a model is dressed; a null collar is stored as an
            // empty string, which hides it.
            foreach (var a in _actors.Where(x => x.PetId == petId && x.Rig?.Model != null))
            {
                a.Collar = collar ?? "";
                ApplyCollar(a.Rig!.Model!.gameObject, a.Collar);
            }
        }

        // ---------------------------------------------------------------
        // More animals in the town: gulls on the bins and rooftops, bats at night,
        // a hen in the hen run, cockroaches and mice at grimy homes.
        // ---------------------------------------------------------------

        void DeclarePetMore()
        {
            // Each event handler swallows its own exceptions.
            Sod.Players.ItemDropped += (PlayerItemArgs e) => { try { DroppedForBirds(); } catch { } };
            // Catch-up hour changes are skipped, so gifts come only from live hour changes.
            Sod.Time.HourChanged += t => { if (t.IsCatchUp) return; try { CatGift(t.Current.Hour); } catch { } };
            // On world unload the pest address is reset and the gift object destroyed.
            Sod.Game.WorldUnloaded += _ => { _pestAddress = -1; try { if (_gift != null) Object.Destroy(_gift); } catch { } _gift = null; };
        }

        /// <summary>Gulls by day and bats at night on the street, pests at the current address.</summary>
        void MoreAnimalsTick(Vector3 me, bool street)
        {
            // With strays switched off or unset, every extra animal is removed and nothing spawns.
            if (_straysOn == null || !_straysOn.Value)
            {
                RemoveActors(x => x.Role == "gull" || x.Role == "bat" || x.Role == "chicken" || x.Role == "roach" || x.Role == "mouse");
                return;
            }
            int hour = Sod.Time.Now.Hour;
            var here = Sod.Player.Address;
            int hereId = here.IsValid ? here.Id : -1;
            // Removal spares flying animals: gulls go off the street or beyond 55, bats off the
            // street, outside night hours or beyond 50, and hens and pests once away from their
            // address and beyond 25.
            RemoveActors(x => x.Root != null && !x.Flying && ((x.Role == "gull" && (!street || (x.Root.transform.position - me).sqrMagnitude > 55f * 55f)) ||
                                                               (x.Role == "bat" && (!street || !NightHour(hour) || (x.Root.transform.position - me).sqrMagnitude > 50f * 50f)) ||
                                                               ((x.Role == "chicken" || x.Role == "roach" || x.Role == "mouse") && x.AddressId != hereId && (x.Root.transform.position - me).sqrMagnitude > 25f * 25f)));
            // The gift is removed once the player is anywhere but home; with no valid home, -2
            // never matches, so it goes too.
            if (_gift != null && hereId != (Sod.Player.Home.IsValid ? Sod.Player.Home.Id : -2)) { Object.Destroy(_gift); _gift = null; }
            // Removal runs on every call, but spawning is checked at most every 3 real seconds.
            if (Time.realtimeSinceStartup < _moreCheck) return;
            _moreCheck = Time.realtimeSinceStartup + 3f;

            // Gulls spawn only on the street from 6:00 to 19:59.
            try { if (street && hour >= 6 && hour < 20) SpawnGulls(me); }
            catch (Exception ex) { _moreInfo = "gulls: " + ex.Message; }
            try { if (street && NightHour(hour)) SpawnBats(me); }
            catch (Exception ex) { _moreInfo = "bats: " + ex.Message; }
            // Pests are placed on entering an address unless hereId already equals _pestAddress.
            try { if (hereId >= 0 && hereId != _pestAddress) PlacePests(here, me, hour); }
            catch (Exception ex) { _moreInfo = "pests: " + ex.Message; }
            // Being at no address resets _pestAddress, so coming back places pests again.
            if (hereId < 0) _pestAddress = -1;
        }

        void SpawnGulls(Vector3 me)
        {
            string where = "";
            try { where = Native.Get(Native.Get(Player.Instance, "currentGameLocation"), "name") as string ?? ""; } catch { }
            bool waterside = WaterWords.IsMatch(where ?? "");
            // The cap is half StrayCap, rounded, by the water and 2 elsewhere.
            int cap = waterside ? Mathf.RoundToInt(StrayCap() * 0.5f) : 2;
            int actual = _actors.Count(x => x.Role == "gull");
            // Once under the cap, each check spawns with a 50% chance by the water and 5%
            // elsewhere.
            if (actual >= cap || Random.value > (waterside ? 0.5f : 0.05f)) return;
            var loc = Native.Get(Player.Instance, "currentGameLocation");
            if (loc == null) return;
            var free = FreePoints(loc, 0.2f, me, 40f, 0.35f);
            // Candidate spots are 12 to 38 away from the player and within 3 in height.
            var spots = free.Where(f => { float h = (f.pos - me).magnitude; return h > 12f && h < 38f && Mathf.Abs(f.pos.y - me.y) < 3f; }).Select(f => f.pos).ToList();
            if (spots.Count == 0) return;
            // Up to 1–3 gulls by the water (Random.Range excludes 4), 1 elsewhere, and never more
            // than the room left under the cap.
            int n = Mathf.Min(cap - actual, waterside ? Random.Range(1, 4) : 1);
            // High perches are tried first; if they succeed, ground spots are not used.
            if (SpawnBirdUpHigh(Gull, "gull", GullPerches, me, 0.4f, n)) { _gulls += n; return; }
            for (int i = 0; i < n; i++)
            {
                var at = spots[Random.Range(0, spots.Count)];
                // Each ground gull gets the free points within 6 of its spot.
                SpawnBird(Gull, "gull", at, free.Where(f => (f.pos - at).sqrMagnitude < 6f * 6f).Select(f => f.pos).ToList(), loc);
                _gulls++;
            }
        }

        /// <summary>The player dropped something on the street: nearby gulls and pigeons fly down
        /// to look at it.</summary>
        void DroppedForBirds()
        {
            // Birds react only to items dropped on the street.
            if (!Sod.Game.IsWorldReady || !Sod.Player.IsOnStreet) return;
            var cam = Camera.main;
            var me = Sod.Player.Position;
            // The target is 1 ahead of the player along the camera's horizontal facing, or world
            // forward when there is no camera.
            var target = me + (cam != null ? Vector3.ProjectOnPlane(cam.transform.forward, Vector3.up).normalized : Vector3.forward) * 1f;
            // Snaps the target to the floor when one is found below it.
            if (FloorAt(target + Vector3.up * 0.5f, 1f, out var floor)) target = floor;
            // Gulls and pigeons within 25 that are on the ground fly to a spot up to 0.6 off the
            // target, so they do not pile up on one point.
            foreach (var a in _actors.Where(x => (x.Role == "gull" || x.Role == "pigeon") && x.Root != null && !x.Flying && (x.Root.transform.position - me).sqrMagnitude < 25f * 25f).ToList())
            { a.Goal = target + new Vector3(Random.Range(-0.6f, 0.6f), 0f, Random.Range(-0.6f, 0.6f)); a.FlyTo = true; a.Moving = true; a.Perched = false; a.ToPerch = false; if (a.Role == "gull") PetSay(a, "gull", 25f, 0.8f); }
        }
    }
}
