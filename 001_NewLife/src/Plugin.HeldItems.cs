using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using SodApi;
using UnityEngine;

namespace NewLife;

public sealed partial class Plugin
{
    // Fishing and the gym: fish to catch and sell, a gym day pass, snacks,
    // and machines to train on.
    private HobbyState Hb => _hobbies?.Value ?? NoHobbies;

    // -- Fishing ----------------------------------------------------------

    private void DeclareHobbies()
    {
        // One save slot per character, so each character keeps its own hobby state.
        _hobbies = Mod.Save.Slot("hobbies", () => new HobbyState(), 1, scope: SaveScope.Character);
        // Clears the fishing flag on unload so it doesn't carry into the next world.
        Sod.Game.WorldUnloaded += _ => _fishingNow = false; 


        // -- items: each fish has its own value
        _fishSmall = FishItem("fish-small", Lang.TL("Small fish"), Lang.TL("A small fish, still wriggling. The fishing shop buys it."), FishSmallValue, "items/fish_small.png");
        _fishMedium = FishItem("fish-medium", Lang.TL("Fish"), Lang.TL("A good-sized fish. The fishing shop buys it."), FishMediumValue, "items/fish_medium.png");
        _fishBig = FishItem("fish-big", Lang.TL("Big fish"), Lang.TL("A big one – something to tell people about. The fishing shop pays well for it."), FishBigValue, "items/fish_big.png");
        DeclareFish();
        _fishGolden = FishItem("fish-golden", Lang.TL("Golden carp"), Lang.TL("A rare golden carp, shining like a coin. Collectors pay a lot for one."), FishGoldenValue, "items/fish_golden.png");
        _gymPass = FishItem("gym-pass", Lang.TL("Gym day pass"), Lang.TL("A day at the gym: train on every machine as much as you like today."), GymPassPrice, "items/gym_pass.png");
        _proteinBar = GymSnack("protein-bar", Lang.TL("Protein bar"), Lang.TL("Chewy, chocolatey, full of protein. Fills you up and gives you a bit of energy."), ProteinBarPrice, "items/protein_bar.png",
            ItemStat.Nourishment, 0.25f, ItemStat.Energy, 0.15f);
        _energyDrink = GymSnack("energy-drink", Lang.TL("Energy drink"), Lang.TL("A can of fizzy green energy. Wakes you up and quenches your thirst."), EnergyDrinkPrice, "items/energy_drink.png",
            ItemStat.Energy, 0.30f, ItemStat.Hydration, 0.20f);

        // -- the tick
        Mod.Ticks.Every(1, Lang.T("hobbies"), HobbiesTick);

        // -- a fishing rod in your hands
        DeclareFishingRod();

        // -- the gym machines
        DeclareGymMachines();

        // Local flag captured by the handler, so the drink report is logged on the first main menu
        // only.
        bool drinksLogged = false;
        Sod.Game.MainMenuReady += _ =>
        {
            if (drinksLogged)
                return;
            drinksLogged = true;
            Mod.Log.Info("Hobbies: energy drink – " + DrinkBaseInfo + "; the game's drinks: " + DrinkNames());
        };

        DeclareMachineLook();
        DeclareSkills();
        DeclareOutfits();

        // -- selling the catch: to the fishing shop's staff or at its counter
        ModAction sell = Sod.Content.Action("fishing-sell", Lang.TL("Sell your catch"))
            .Targets(ActionTargets.Furniture | ActionTargets.Items | ActionTargets.Citizens | ActionTargets.Other)
            .Priority(7)
            .When(t => FishInPockets() > 0 && (t.Citizen.IsValid
                ? WorksAt(t.Citizen.Native, "NewLifeFishingShop")
                : IsShopSpot(t, "NewLifeFishingShop")));
        sell.OnExecute(ctx => SellCatch());

        // -- or ask the shop's staff to buy it
        Sod.Content.Dialog("fishing-sell-talk", Lang.TL("I'd like to sell my catch."))
            .When(t => FishInPockets() > 0 && WorksAt(t.Citizen.Native, "NewLifeFishingShop"))
            .Priority(40)
            .OnChosen(ctx =>
            {
                var (sold, crows) = SellAllFish();
                // Fish were in the pockets but none sold, which gets its own reply.
                if (sold == 0)
                    ctx.Reply(Lang.T("Hm, I can't take those – something's wrong with them."), false).End();
                else
                    ctx.Reply(Lang.F($"Let's see… {sold} fish – that's {crows:N0} Crows for you."), false).End();
            });

        // -- the gym: ten seconds on a machine, only while the gym is open
        // (staff in)
        Sod.Content.Action("gym-workout", Lang.TL("Work out"))
            .Targets(ActionTargets.Furniture | ActionTargets.Other)
            .Priority(5)
            .When(t => PetDecor.ItemOf(t.PresetName)?.Kind == "gym")
            .Require(t => GymOpenFor(t),
                new LocalizedText(Lang.T("The gym is closed – no staff in")))
            .Long(WorkoutSeconds, Lang.TL("Working out"))
            .OnExecute(ctx => StartMachine(ctx.Position, ctx.PresetName, WorkoutSeconds))
            .OnCancelled(ctx => StopMyMachine())
            .OnCompleted(ctx => { StopMyMachine(); Workout(ctx.Address, ctx.PresetName); });

        // -- a set at a stage or on an instrument
        Sod.Content.Action("music-play", Lang.TL("Play a set"))
            .Targets(ActionTargets.Furniture | ActionTargets.Other)
            .Priority(5)
            .When(t => t.PresetName == "Drum Kit" || t.PresetName == "Electric Guitar" || t.PresetName == "Microphone Stand"
                       || (t.PresetName ?? "").StartsWith("Stage: "))
            .Long(SetSeconds, Lang.TL("Playing"))
            .OnCompleted(ctx => PlayedSet(ctx.Address));
    }

    // a small item on the PetItemBase template, with its value, icon and picture
    private SodApi.ModItem FishItem(string id, LocalizedText name, LocalizedText text, int value, string icon)
    {
        try
        {
            return Sod.Content.Item(id, name, i => i
                .Like(PetItemBase)
                .Description(text)
                .Value(value, value + value / 5)
                .IconFile(icon)
                .ImageFile(icon));
        }
        catch (Exception e)
        {
            // A failed item comes back null. Code using these items checks for null and
            // IsRegistered first.
            Mod.Log.Warning("Hobbies: item '" + id + "' failed: " + e.Message);
            return null;
        }
    }

    private void NeedGymPass() =>
        Sod.Hud.Notify(Lang.F($"You need a gym day pass – buy one from the staff ({15} Crows), then train as much as you like today."), NotifyStyle.Info, default);

    // ===============================================================
    // Our items in the hand and in the world
    // ===============================================================

    private Dictionary<string, HeldLook> HeldLooks()
    {
        // Built once and cached. It stays null until tackle and bait are registered, so callers
        // retry each frame until then.
        if (_heldLooks != null)
            return _heldLooks;
        if (_itemTackle == null || !_itemTackle.IsRegistered || _itemBait == null || !_itemBait.IsRegistered)
            return null;
        _heldLooks = new Dictionary<string, HeldLook>
        {
            [_itemTackle.PresetName] = new HeldLook { Model = "tackle_box", Size = 0.32f, Euler = new Vector3(0f, 90f, 0f), Offset = new Vector3(0.18f, -0.22f, 0.45f) },
            [_itemBait.PresetName] = new HeldLook { Model = "bait_bucket", Size = 0.16f, Euler = new Vector3(0f, 0f, 0f), Offset = new Vector3(0.16f, -0.18f, 0.4f) },
        };
        if (_energyDrink != null && _energyDrink.IsRegistered)
            _heldLooks[_energyDrink.PresetName] = new HeldLook { Model = "energy_drink", Size = 0.13f, Euler = Vector3.zero };
        if (_proteinBar != null && _proteinBar.IsRegistered)
            _heldLooks[_proteinBar.PresetName] = new HeldLook { Model = "protein_bar", Size = 0.13f, Euler = new Vector3(0f, 90f, 0f) };
        // Only fills presets not yet set, so the drink and bar looks above keep their own
        // settings.
        void Add(SodApi.ModItem item, string model, float size, Vector3 euler)
        {
            if (item != null && item.IsRegistered && !_heldLooks.ContainsKey(item.PresetName))
                _heldLooks[item.PresetName] = new HeldLook { Model = model, Size = size, Euler = euler };
        }
        // the rest of our things look like themselves in the hand too: pet
        // food, treats, a ball, a leash, a gym day pass, a ring box, bullets,
        // the outfits
        Add(_itemFood, "held_pet_food", 0.24f, Vector3.zero);
        Add(_itemTreats, "held_pet_treats", 0.16f, Vector3.zero);
        Add(_itemBall, "held_pet_ball", 0.08f, Vector3.zero);
        Add(_itemLeash, "held_pet_leash", 0.18f, Vector3.zero);
        Add(_gymPass, "held_gym_pass", 0.09f, new Vector3(0f, 90f, 0f));
        Add(_ring, "held_ring_box", 0.06f, Vector3.zero);
        Add(_ammo, "held_bullets", 0.1f, Vector3.zero);
        // Outfits must already be declared when this first succeeds, since the dictionary is
        // cached.
        foreach (var def in _outfitDefs)
            Add(def.Item, "held_outfit_" + def.Id, 0.32f, Vector3.zero);
        return _heldLooks;
    }

    private static string HeldItemPreset()
    {
        try
        {
            var bio = BioScreenController.Instance;
            if (bio == null || bio.selectedSlot == null)
                return "";
            var interactable = bio.selectedSlot.GetInteractable();
            // Never returns null. Any failure reads as an empty preset name.
            return interactable?.preset != null ? interactable.preset.name ?? "" : "";
        }
        catch
        {
            return "";
        }
    }

    private void HeldItemsFrame()
    {
        // Runs before the looks check so the drink's hand item is fixed even while the looks
        // aren't ready.
        FixDrinkHandItem();
        var looks = HeldLooks();
        if (looks == null)
            return;
        // Called every frame, but it does its work only once. World looks cover only the presets
        // in the cache.
        ItemWorldLooks(looks);
        // your items look like what they are on the floor / in a shelf / in a
        // stall too: on every object preset with the model
        var preset = HeldItemPreset();
        // A preset with no look of ours counts as nothing in hand, which drops any model still
        // shown.
        if (!looks.ContainsKey(preset))
            preset = "";
        var item = FirstPersonItemController.Instance;
        var right = item != null ? item.rightHandObjectParent : null;
        var left = item != null ? item.leftHandObjectParent : null;
        if (_heldItem != null)
        {
            // put away or switched item: put the visible ones back then.  A
            // holder no longer under either hand is put away too – and we
            // only ever keep ONE
            bool stillHeld = preset.Length > 0 && preset == _heldItemPreset && _heldItem.Root != null
                && _heldItem.Root.activeInHierarchy
                && _heldItem.Root.transform.parent != null
                && (right != null && _heldItem.Root.transform.parent.Pointer == right.Pointer
                    || left != null && _heldItem.Root.transform.parent.Pointer == left.Pointer);
            if (!stillHeld)
                DropHeldItem();
            else
                foreach (var r in _heldItem.Hidden)
                    if (r != null && r.enabled)
                        r.enabled = false; // the game pops the preset's own mesh back mid-animation
        }
        // Only one model is built at a time. A new one waits until the old one has been dropped.
        if (preset.Length == 0 || _heldItem != null)
            return;
        // Building mid-draw could pick up the wrong holder, so this waits for the draw to finish.
        if (item == null || !item.finishedDrawingItem)
            return; // mid swing / draw

        // one in hand at a time (we only added ours, the prefab never gets touched)
        var hand = right != null && right.childCount > 0 ? right : left;
        if (hand == null || hand.childCount == 0)
            return;
        GameObject holder = null;
        for (int i = 0; i < hand.childCount; i++)
        {
            var child = hand.GetChild(i);
            if (child != null && child.gameObject.activeInHierarchy)
            {
                holder = child.gameObject;
                break;
            }
        }
        if (holder == null)
            return;
        try
        {
            var look = looks[preset];
            var rod = new HeldRod { Root = holder };
            MeshRenderer template = null;
            foreach (var mr in holder.GetComponentsInChildren<MeshRenderer>(true))
            {
                if (mr == null)
                    continue;
                // The first renderer is kept as the template for shadow and layer settings, even
                // when it is disabled.
                template ??= mr;
                // Only the renderers turned off here are recorded, so putting them back never
                // shows a mesh the prefab itself hid.
                if (mr.enabled) // don't turn off one the prefab already hid (a pole's mast)
                {
                    mr.enabled = false;
                    rod.Hidden.Add(mr);
                }
            }
            var pivot = new GameObject("NewLife held item");
            pivot.layer = holder.layer;
            pivot.transform.SetParent(holder.transform, false);
            pivot.transform.localPosition = Vector3.zero;
            // straight forward of the player whatever the hand bone does: a
            // rod should point ahead
            var cam = Camera.main;
            // World rotation taken from the camera, then turned by the look's Euler. The hand's
            // own bone angle doesn't tilt the model.
            pivot.transform.rotation = (cam != null ? cam.transform.rotation : holder.transform.rotation)
                                         * Quaternion.Euler(look.Euler);
            // the hand bone carries the held item's own small scale, so the
            // pivot undoes it – otherwise a model comes out near enough a twig
            var hs = holder.transform.lossyScale;
            pivot.transform.localScale = new Vector3(Inv(hs.x), Inv(hs.y), Inv(hs.z));
            var model = PetModels.Build(look.Model, look.Size, pivot.transform, look.Model, false);
            // A failed build leaves nothing recorded in _heldItem, so the next frame tries again.
            if (model == null)
            {
                _heldItemInfo = "no model " + look.Model;
                UnityEngine.Object.Destroy(pivot);
                // the preset's meshes were already turned off – put them back
                // rather than leaving the hand empty
                foreach (var m in rod.Hidden)
                    if (m != null)
                        m.enabled = true;
                return;
            }
            model.transform.localPosition = Vector3.zero;
            foreach (var mr in model.GetComponentsInChildren<MeshRenderer>(true))
            {
                mr.gameObject.layer = holder.layer;
                if (template != null)
                {
                    mr.shadowCastingMode = template.shadowCastingMode;
                    mr.receiveShadows = template.receiveShadows;
                    mr.renderingLayerMask = template.renderingLayerMask;
                }
            }
            // Held state is set only after the model exists. DropHeldItem relies on Pivot and
            // Hidden being complete.
            rod.Pivot = pivot;
            _heldItem = rod;
            _heldItemPreset = preset;
            _heldItemInfo = "in hand: " + look.Model;
        }
        catch (Exception e)
        {
            _heldItemInfo = "hand: " + e.Message;
        }
    }

    private void DropHeldItem()
    {
        if (_heldItem == null)
            return;
        foreach (var mr in _heldItem.Hidden)
            if (mr != null)
                mr.enabled = true;
        if (_heldItem.Pivot != null)
            UnityEngine.Object.Destroy(_heldItem.Pivot);
        _heldItem = null;
        // Clearing the preset makes the next frame build afresh for whatever is in hand.
        _heldItemPreset = "";
    }

    // our items in the world: the model instead of the preset's own mesh, on
    // a clone of the prefab parked under an inactive holder, and the preset
    // repointed to the clone – so it shows wherever the object is (floor,
    // shelf, shop stall).  Done once.
    private void ItemWorldLooks(Dictionary<string, HeldLook> looks)
    {
        if (_itemWorldLooksDone)
            return;
        // The flag is set before the work, so a failure partway through is not retried.
        _itemWorldLooksDone = true;
        int n = 0;
        try
        {
            // The holder stays inactive so its clones never show or run in the scene. It survives
            // scene loads because the presets keep pointing at them.
            _itemLookHolder = new GameObject("NewLife items (prefabs)");
            _itemLookHolder.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(_itemLookHolder);
            foreach (var kv in looks)
            {
                var preset = Sod.Presets.Interactable(kv.Key);
                if (preset == null || preset.prefab == null)
                    continue;
                // a CLONE (never the original prefab asset)
                var clone = UnityEngine.Object.Instantiate(preset.prefab, _itemLookHolder.transform);
                clone.name = "NewLife item " + kv.Value.Model;
                // the prefab's own meshes go
                foreach (var mr in clone.GetComponentsInChildren<MeshRenderer>(true))
                    mr.enabled = false;
                var model = PetModels.Build(kv.Value.Model, kv.Value.Size, clone.transform,
                    kv.Value.Model, false);
                if (model == null)
                    continue;
                model.transform.localPosition = Vector3.zero;
                // Every prefab mesh was just turned off, so a disabled renderer here is one of the
                // preset's own.
                var look = clone.GetComponentsInChildren<MeshRenderer>(true)
                    .FirstOrDefault(r => !r.enabled);
                if (look != null) // layers/mask the way the preset's own mesh had them
                    foreach (var mr in model.GetComponentsInChildren<MeshRenderer>(true))
                    {
                        mr.gameObject.layer = look.gameObject.layer;
                        mr.renderingLayerMask = look.renderingLayerMask;
                    }
                // From here on, the preset hands out the clone with our model in place of its
                // prefab.
                preset.prefab = clone;
                n++;
            }
        }
        catch (Exception e)
        {
            _heldItemInfo = "world looks: " + e.Message;
        }
        // Logs how many looks took, e.g. "5 of 8" when three presets or models weren't found.
        Mod.Log.Info($"Hobbies: {n} of {looks.Count} small items with their own model");
    }

    private void FixDrinkHandItem()
    {
        if (_drinkFixed || _energyDrink == null || !_energyDrink.IsRegistered)
            return;
        // Runs once. The flag is set first, so a throw doesn't make it try again every frame.
        _drinkFixed = true;
        try // 1) the preset already drinks: its hand item is a drink
        {
            var own = Sod.Presets.Interactable(_energyDrink.PresetName);
            // The preset's own hand item already looks like a drink, so there is nothing to
            // borrow.
            if (own?.fpsItem != null && Regex.IsMatch(own.fpsItem.name ?? "", "drink", RegexOptions.IgnoreCase))
            {
                _drinkFixInfo = "a copy of the game's drink (hand item " + own.fpsItem.name + ")";
                Mod.Log.Info("Hobbies: energy drink – " + _drinkFixInfo);
                return;
            }
        }
        catch
        {
        }
        try // 2) borrow the hand item of one of the game's drinks
        {
            var mine = Sod.Presets.Interactable(_energyDrink.PresetName);
            var drinks = GameDrinks();
            // the game's drinks with a drink-like hand item: StarchKola
            // first, then the other colas, then drinks by name, then cans
            var drinkHand = new Regex("drink|can|cup|bottle|soda|kola|cola|coffee|tea|beer", RegexOptions.IgnoreCase);
            // Ranks -1 to 3, lowest first. OrderBy is stable, so ties keep the order GameDrinks
            // found them in.
            var chosen = drinks
                .Where(p => p.fpsItem != null && drinkHand.IsMatch(p.fpsItem.name ?? ""))
                .OrderBy(p => p.name == "StarchKola" ? -1 // the game's cola
                    : p.name.IndexOf("kola", StringComparison.OrdinalIgnoreCase) >= 0 ? 0 // any other cola
                    : DrinkWords.IsMatch(p.name) ? 1 // a drink by name
                    : p.name.IndexOf("can", StringComparison.OrdinalIgnoreCase) >= 0 ? 2 // a can
                    : 3)
                .FirstOrDefault();
            if (mine == null || chosen == null)
            {
                // Lists at most 12 names to keep the log line short.
                _drinkFixInfo = "no drink to copy (found: " + string.Join(", ", drinks.Select(p => p.name).Take(12)) + ")";
                Mod.Log.Info("Hobbies: energy drink – " + _drinkFixInfo);
                return;
            }
            // Both presets now hold the same object, so a change made to it through one shows on
            // the other.
            mine.fpsItem = chosen.fpsItem; // shared by reference
            _drinkFixInfo = $"drunk like '{chosen.name}' (its hand item {chosen.fpsItem.name})";
            Mod.Log.Info("Hobbies: energy drink – " + _drinkFixInfo);
        }
        catch (Exception e)
        {
            _drinkFixInfo = "hand item: " + e.Message;
        }
    }

    // the name of a game drink to base on: cans first, then the shortest
    // name; "Donut" when none is found
    private static string DrinkBase()
    {
        var names = new List<string>();
        // SodApi's preset names first, the loaded objects as the fallback
        try
        {
            names.AddRange(Sod.Presets.Names<InteractablePreset>());
        }
        catch
        {
        }
        if (names.Count == 0)
        {
            try
            {
                names.AddRange(Resources.FindObjectsOfTypeAll<InteractablePreset>().Select(p => (p != null ? p.name : "") ?? ""));
            }
            catch
            {
                // the drink names are nice to have, not needed
            }
        }
        var drinkish = names
            .Where(n => DrinkWords.IsMatch(n) && !NotADrink.IsMatch(n))
            .OrderBy(n => n.IndexOf("can", StringComparison.OrdinalIgnoreCase) < 0 ? 1 : 0)
            .ThenBy(n => n.Length)
            .FirstOrDefault();
        // Also records what was looked at, for the status line and the main-menu log.
        DrinkBaseInfo = $"{names.Count} item names looked at, picked '{drinkish ?? "Donut"}'";
        return drinkish ?? "Donut";
    }

    private static string DrinkNames()
    {
        try
        {
            // Capped at 40 entries. An error comes back as the message text rather than a throw.
            return string.Join(", ", GameDrinks().Take(40).Select(p => p.name + " (" + (p.fpsItem != null ? p.fpsItem.name : "-") + ")"));
        }
        catch (Exception e)
        {
            return e.Message;
        }
    }

    // the game's own drink props: a name that says drink (or can, bottle,
    // cup...), not a food that also matches the drink words, not one of
    // ours, each name once
    private static List<InteractablePreset> GameDrinks()
    {
        var drinks = new List<InteractablePreset>();
        // This sees every loaded preset, not only those in the scene.
        foreach (var p in Resources.FindObjectsOfTypeAll<InteractablePreset>())
        {
            var n = p != null ? p.name ?? "" : "";
            // Presets whose names start with "sodapi" are skipped, so our own items never count as
            // game drinks.
            if (n.Length == 0 || n.StartsWith("sodapi", StringComparison.OrdinalIgnoreCase))
                continue;
            if (NotADrink.IsMatch(n))
                continue;
            // "can" matches only at the end of a name.
            if (!DrinkWords.IsMatch(n) && !Regex.IsMatch(n, "drink|can$|beer|coffee|water|bottle|cup|tea", RegexOptions.IgnoreCase))
                continue;
            // Names stay unique, and the first preset with a name is the one kept.
            if (drinks.Any(x => x.name == n))
                continue;
            drinks.Add(p);
        }
        return drinks;
    }

    // ===============================================================
    //  Gym machines
    // ===============================================================

    // -- put the parts back where they started
    private static void Restore(MachineUse u)
    {
        // Parts can be destroyed with their machine, so null transforms are skipped.
        foreach (var (t, _, pos, rot) in u.Parts)
        {
            if (t == null)
                continue;
            t.localPosition = pos;
            t.localRotation = rot;
        }
    }

    private void GymFrame()
    {
        if (_machineUses.Count == 0)
            return;
        float now = Time.time;
        // Walks backwards so RemoveAt doesn't shift the entries not yet visited.
        for (int i = _machineUses.Count - 1; i >= 0; i--)
        {
            var u = _machineUses[i];
            // A destroyed machine or an ended workout has its parts put back first. Otherwise they
            // would stay frozen mid-pose.
            if (u.Root == null || now > u.Until)
            {
                Restore(u);
                _machineUses.RemoveAt(i);
                continue;
            }
            float t = now - u.Start;
            // Eases in over the first 0.8 s and out over the last 0.8 s, so parts start and end at
            // rest. The product of the two clamps is 0..1: 0.4 s in gives 0.5, and mid-workout
            // gives 1.
            float phase = Mathf.Clamp01(t / 0.8f) * Mathf.Clamp01((u.Until - now) / 0.8f); // 0..1 ease in and out
            foreach (var (tr, name, pos, rot) in u.Parts)
            {
                if (tr == null)
                    continue;
                // A 0..1 swing that starts at 0, so parts begin from where they stood. One cycle
                // takes 2π/2.4, about 2.6 s.
                float osc = 0.5f - 0.5f * Mathf.Cos(t * 2.4f);
                // A part name ending in "2" is the mirror of the part without it. It runs half a
                // lap (π) out of step with its twin, so two pedals or levers alternate.
                bool mirror = name.EndsWith("2");
                float flip = mirror ? Mathf.PI : 0f;
                string what = mirror ? name.Substring(0, name.Length - 1) : name;
                switch (what)
                {
                    case "slats": // rowing machine: the slide runs back and forth
                        // A sawtooth: the slide moves back up to 1.1 units, then jumps to its
                        // start again.
                        tr.localPosition = pos + new Vector3(0f, 0f, -((t * 9f) % 1.1f) * phase);
                        break;
                    case "pedals": // a hinge that turns round; a cross trainer's footplates go round instead, the two half a lap apart
                        if (u.Model == "cross_trainer")
                            tr.localPosition = pos + new Vector3(0f, 0.4f * Mathf.Sin(t * 5f + flip + 1.2f), 1.6f * Mathf.Sin(t * 5f + flip)) * phase;
                        else
                            tr.localRotation = rot * Quaternion.Euler(-t * 260f * phase, 0f, 0f);
                        break;
                    case "flywheel": // exerbike: spins flat, quick
                        tr.localRotation = rot * Quaternion.Euler(-t * 520f * phase, 0f, 0f);
                        break;
                    case "stack": // pull-down: rises and falls
                        tr.localPosition = pos + new Vector3(0f, 5f * osc * phase, 0f);
                        break;
                    case "bar": // press: comes down and back up
                        tr.localPosition = pos + new Vector3(0f, -3.2f * osc * phase, 0f);
                        break;
                    case "curl": // biceps rod
                        tr.localPosition = pos + new Vector3(0f, 3.5f * (0.5f - 0.5f * Mathf.Cos(t * 3f)) * phase, 0f);
                        break;
                    case "sled": // single slider: slides out and back on its rails
                        tr.localPosition = pos + new Vector3(0f, 1.6f * osc, 2.2f * osc) * phase;
                        break;
                    case "swing":
                        tr.localRotation = rot * Quaternion.Euler(10f * Mathf.Sin(t * 3.2f) * phase, 0f, 4f * Mathf.Sin(t * 2.1f) * phase);
                        break;
                    case "levers": // leg press: the levers push out and back (a cross trainer's swing on their hinge)
                        if (u.Model == "cross_trainer")
                            tr.localRotation = rot * Quaternion.Euler(-14f * Mathf.Sin(t * 5f + flip) * phase, 0f, 0f);
                        else
                            tr.localPosition = pos + new Vector3(0f, 0f, 2f * osc * phase);
                        break;
                }
            }
        }
    }

    // ===============================================================
    //  Status lines (diagnostics)
    // ===============================================================

    private string GymMachinesLine() =>
        $"  gym machines: {_machineUses.Count} moving ({_machineUses.Count(x => x.Mine)} mine), sent {_gymSent}, got {_gymGot}; {_gymInfo}\n";

    private string HeldItemsLine() =>
        $"  held items: {(_heldItem != null ? _heldItemPreset : "none")}, {_heldItemInfo}; energy drink base: {DrinkBaseInfo}, {_drinkFixInfo}; the game's drinks: {DrinkNames()}\n";
}
