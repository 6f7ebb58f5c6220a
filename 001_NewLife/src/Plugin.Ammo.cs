/*
 * Animates the fishing float and line, turns the fish list into items with their own models, and
 * picks and weighs catches. The same partial class also prints a freeze diagnostic and keeps gun
 * ammunition. UpdateFloat runs each frame: the float flies along an arc for 0.7 s, then bobs, and
 * a LineRenderer is drawn as a sagging curve from the rod tip. DeclareFish registers the items,
 * and FishLooks later swaps preset prefabs once those items are registered. For guns, DeclareGuns
 * sets up the save slot, the ammo item, network messages and kill counting. LoadFromAmmo fills a
 * magazine from the open box, then from consumed pocket boxes, then from loose rounds, and writes
 * the result through _guns.Update.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.Json;
using BepInEx;
using HarmonyLib;
using Il2CppInterop.Runtime;
using UnityEngine;
using SodApi;

namespace NewLife
{
    public sealed partial class Plugin : SodPlugin<Plugin>
    {
        // --- Hobbies: the fishing rod -----------------------------

        private void UpdateFloat()
        {
            // When not fishing, any leftover float or line is removed and the method returns; the
            // removal is skipped once both are gone.
            if (!_fishingNow)
            {
                if (_float != null || _fishLine != null) RemoveFloat();
                return;
            }
            // A negative _castStart with no float starts a cast; while _castStart stays negative,
            // t is taken as 1 and the float is drawn at its resting spot.
            if (_float == null && _castStart < 0f) CastFloat();
            // t is progress through a 0.7 s flight: 0.35 s after the cast, t is 0.5.
            float t = _castStart < 0f ? 1f : Mathf.Clamp01((Time.time - _castStart) / 0.7f);
            Vector3 pos;
            if (t < 1f)
            {
                // 4t(1−t) is 0 at both ends and 1 at t = 0.5, so the float rises 2.2 units above
                // the straight path at mid-flight and lands exactly on _floatTo.
                pos = Vector3.Lerp(_floatFrom, _floatTo, t)
                    + Vector3.up * 2.2f * 4f * t * (1f - t);
            }
            else
            {
                // The resting bob is a slow sine of ±0.012 units.
                float bob = Mathf.Sin(Time.time * 2.1f) * 0.012f;
                float soon = _biteAt - Time.realtimeSinceStartup;
                // With the minigame on, the dip follows FloatTugging; otherwise it runs from 1.2 s
                // before _biteAt to 0.5 s after it (bite at 10 s, now 9 s: soon is 1, so the float
                // dips).
                if (MinigameOn ? FloatTugging : soon < 1.2f && soon > -0.5f)
                    bob -= 0.05f + Mathf.Abs(Mathf.Sin(Time.time * 14f)) * 0.04f;
                pos = _floatTo + Vector3.up * bob;
                // While reeling, the float drifts in a small horizontal loop scaled by _fishY −
                // 0.5: no drift at 0.5, up to 0.125 units at 1, mirrored below 0.5.
                if (_reelOn)
                    pos += new Vector3(Mathf.Sin(Time.time * 3.1f), 0f, Mathf.Cos(Time.time * 2.3f))
                        * 0.25f * (_fishY - 0.5f);
            }
            if (_float != null) _float.transform.position = pos;
            if (_fishLine != null)
            {
                Vector3 tip = RodTip();
                float len = Vector3.Distance(tip, pos);
                // In flight the line stays nearly taut at 0.05; at rest the sag is 6% of the
                // tip-to-float length, held between 0.1 and 0.6, so a 5 m line sags 0.3.
                float sag = t < 1f ? 0.05f : Mathf.Clamp(len * 0.06f, 0.1f, 0.6f);
                for (int i = 0; i < LinePoints; i++)
                {
                    // f is i/13 and reaches 1 at i = 13. The line ends 0.08 units above the float,
                    // and 4f(1−f) puts the deepest sag at the middle.
                    float f = i / 13f;
                    _fishLine.SetPosition(i, Vector3.Lerp(tip, pos + Vector3.up * 0.08f, f)
                        + Vector3.down * sag * 4f * f * (1f - f));
                }
            }
        }

        /// <summary>
        /// The material is made lazily and kept in _lineMat, so every line built afterwards shares
        /// it. On any failure the message goes to _rodInfo and null is returned, so callers must
        /// allow a missing line.
        /// </summary>
        private LineRenderer MakeFishLine()
        {
            try
            {
                GameObject go = new GameObject("NewLife fishing line");
                LineRenderer lr = go.AddComponent<LineRenderer>();
                lr.positionCount = LinePoints;
                lr.useWorldSpace = true;
                lr.startWidth = 0.006f;
                lr.endWidth = 0.004f;
                lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                lr.receiveShadows = false;
                if (_lineMat == null)
                {
                    // If the shader is not found, no material is made and _lineMat stays null, so
                    // the lookup is tried again the next time a line is built.
                    Shader sh = UnityEngine.Shader.Find("HDRP/Unlit");
                    if (sh != null)
                    {
                        _lineMat = new Material(sh) { name = "NewLife fishing line" };
                        Color c = new Color(0.86f, 0.86f, 0.82f);
                        // The colour is written under whichever of these property names the shader
                        // has.
                        foreach (string prop in new[] { "_UnlitColor", "_BaseColor", "_Color" })
                            if (_lineMat.HasProperty(prop)) _lineMat.SetColor(prop, c);
                    }
                }
                if (_lineMat != null) lr.sharedMaterial = _lineMat;
                // the line takes the float's rendering layers, so it is lit like the float
                try
                {
                    // The layers are copied only if the float already exists; errors here are
                    // swallowed so the line is still returned.
                    MeshRenderer src = _float != null ? _float.GetComponentInChildren<MeshRenderer>() : null;
                    if (src != null)
                    {
                        lr.renderingLayerMask = src.renderingLayerMask;
                        go.layer = src.gameObject.layer;
                    }
                }
                catch { }
                return lr;
            }
            catch (Exception e)
            {
                _rodInfo = "line: " + e.Message;
                return null;
            }
        }

        private string FishingRodLine()
        {
            // A status line for diagnostics, with the held-item line appended after it.
            return "  fishing rod: " + _rodInfo + ", holding " + _holdingRod
                + ", in hand " + (_heldRod?.Pivot != null) + ", fishing " + _fishingNow
                + ", float " + (_float != null) + "\n" + HeldItemsLine();
        }

        // every fish becomes an item, with a line on how rare it is
        private void DeclareFish()
        {
            // Every fish gets a description by tier; any tier above 2 counts as legendary.
            foreach (Fish f in AllFish)
            {
                LocalizedText label;
                switch (f.Tier)
                {
                    case 0: label = Lang.TL("A common catch from the city's waters. The fishing shop buys it."); break;
                    case 1: label = Lang.TL("A nice catch – not one you get every day. The fishing shop pays well for it."); break;
                    case 2: label = Lang.TL("A rare catch – something to tell people about. The fishing shop pays a lot for it."); break;
                    default: label = Lang.TL("A legendary catch – collectors would pay a fortune for it."); break;
                }
                // The id swaps underscores for hyphens: id "sea_bass" becomes item "fish-sea-bass"
                // with icon "items/fish_sea_bass.png".
                f.Item = FishItem("fish-" + f.Id.Replace('_', '-'),
                    Lang.TL(f.Name), label, f.Value, "items/fish_" + f.Id + ".png");
            }
        }

        // What comes up on one cast: the rarer a fish, the more it needs skill
        // (and tackle).
        private Fish PickFish(int skill, bool fresh, bool tackle)
        {
            int tier;
            // r is a percentage. With skill 0 and no tackle the cut-offs are 0.5, 4.5 and 26.5:
            // 0.5% legendary, 4% rare, 22% good and 73.5% common. With skill 60 and tackle they
            // become 1.5, 13.5 and 47.5.
            float r = UnityEngine.Random.Range(0f, 100f);
            float leg = 0.5f + skill / 60f;
            float rare = leg + 4f + skill / 10f + (tackle ? 2f : 0f);
            float good = rare + 22f + skill / 5f;
            tier = r < leg ? 3 : r < rare ? 2 : r < good ? 1 : 0;
            // Only fish with a registered item that live in the water being fished are eligible in
            // the chosen tier.
            List<Fish> pool = AllFish.Where(f => f.Tier == tier
                && f.Item != null && f.Item.IsRegistered && Water.For(f, fresh)).ToList();
            // This is a weighted draw: the weights are subtracted in order until pick reaches
            // zero, so a fish's chance is its weight over the pool total.
            float total = pool.Sum(f => Weight(f));
            float pick = UnityEngine.Random.Range(0f, total);
            foreach (Fish c in pool)
            {
                pick -= Weight(c);
                if (pick <= 0f) return c;
            }
            // Falls back to the last fish when float rounding leaves pick just above zero after
            // the loop.
            return pool[pool.Count - 1];
        }

        /// <summary>Where a fish lives: 'f' fresh water, 's' the sea, 'b' both.</summary>
        private static class Water
        {
            /// <summary>
            /// 'b' matches both kinds of water; otherwise the fish's letter must match the water
            /// fished.
            /// </summary>
            internal static bool For(Fish f, bool fresh) => f.Water == 'b' || f.Water == (fresh ? 'f' : 's');
        }

        /// <summary>How often a fish bites within its tier: the longer the fish, the rarer; a fish of
        /// length 0.5 bites twice as often as one of length 1.</summary>
        private static float Weight(Fish f) => 1f / Mathf.Max(0.1f, f.Length);

        private static float FishKg(Fish f, int skill)
        {
            // The exponent shapes the weight. At skill 0 it is 1.8, which favours light fish; at
            // 80 it is 1.0, an even spread; at 100 it is 0.8, which leans toward KgMax.
            return Mathf.Lerp(f.KgMin, f.KgMax,
                Mathf.Pow(UnityEngine.Random.value, 1.8f - skill / 100f));
        }

        // Each fish gets its own model: a copy of its preset's prefab, parked in
        // an inactive holder, with the fish model built into it and the copy
        // handed back to the preset.
        private void FishLooks()
        {
            // This runs once, after every fish item is registered; if no fish has an item at all,
            // it marks itself done and stops trying.
            if (_fishLooksDone) return;
            if (AllFish.Any(f => f.Item == null || !f.Item.IsRegistered))
            {
                if (AllFish.All(f => f.Item == null)) _fishLooksDone = true; // cast but the load failed
                return;
            }
            _fishLooksDone = true;
            int n = 0;
            try
            {
                // The holder is inactive so the copies never appear or run in the world, and it
                // survives scene loads so presets keep pointing at live prefabs.
                _fishHolder = new GameObject("NewLife fish (prefabs)");
                _fishHolder.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(_fishHolder);
                foreach (Fish f in AllFish)
                {
                    try
                    {
                        InteractablePreset p = Sod.Presets.Interactable(f.Item.PresetName);
                        if (p == null || p.prefab == null) continue;
                        // The copy is parented under the inactive holder, so it stays inactive
                        // too.
                        GameObject go = UnityEngine.Object.Instantiate(p.prefab, _fishHolder.transform);
                        go.name = "NewLife fish " + f.Id;
                        // the preset's own meshes are hidden; the fish model shows instead
                        foreach (MeshRenderer h in go.GetComponentsInChildren<MeshRenderer>(true))
                            h.enabled = false;
                        // Model size follows the fish's length, held between 0.15 and 0.7.
                        float want = Mathf.Clamp(f.Length, 0.15f, 0.7f);
                        GameObject model = PetModels.Build("fish_" + f.Id, want, go.transform, f.Name, false);
                        // Without a model the copy stays in the holder with its meshes hidden, but
                        // the preset is left unchanged and the fish is not counted.
                        if (model == null) continue; // no model: the preset keeps its own prefab
                        model.transform.localPosition = Vector3.zero;
                        model.transform.localRotation = Quaternion.Euler(0f, 90f, 0f);
                        // The first disabled renderer stands in for the preset's hidden meshes.
                        // The model's renderers copy its layer and rendering layer mask so they
                        // are lit the same way.
                        MeshRenderer donor = go.GetComponentsInChildren<MeshRenderer>(true)
                            .FirstOrDefault(r => !r.enabled);
                        if (donor != null)
                            foreach (MeshRenderer mr in model.GetComponentsInChildren<MeshRenderer>(true))
                            {
                                mr.gameObject.layer = donor.gameObject.layer;
                                mr.renderingLayerMask = donor.renderingLayerMask;
                            }
                        // From here on, spawning this preset instantiates the copy with the fish
                        // model.
                        p.prefab = go;
                        n++;
                    }
                    catch (Exception e) { _fishLookInfo = f.Id + ": " + e.Message; }
                }
            }
            catch (Exception e) { _fishLookInfo = e.Message; }
            // With no error recorded, the message is just the count; otherwise the last error is
            // appended.
            _fishLookInfo = n + " of " + AllFish.Length + " fish with their own model" + (_fishLookInfo.Length > 0 ? " – " + _fishLookInfo : "");
            Mod.Log.Info("Hobbies: " + _fishLookInfo);
        }

        // For when the city seems frozen: what the clock is doing, how many citizens
        // are dead or switched off, and what the ones nearest the player are up to.
        private string DumpFreeze()
        {
            StringBuilder b = new StringBuilder("== Freeze check\n");
            try
            {
                b.AppendLine($"  clock running {Sod.Time.IsClockRunning}, paused {Sod.Time.IsPaused}, speed {Sod.Time.Speed}, waiting/sleeping {Sod.Time.IsSpendingTime}, "
                    + $"Unity timeScale {UnityEngine.Time.timeScale}, frame {UnityEngine.Time.frameCount}, game time {Sod.Time.Now}");
                // Each citizen's checks sit in their own try, so one failing citizen doesn't stop
                // the counts.
                int citizens = 0, off = 0, dead = 0;
                List<string> stale = new List<string>();
                foreach (Citizen c in Sod.World.Citizens)
                {
                    if (c == null) continue;
                    citizens++;
                    try { if (!GameExtensions.IsAlive((Human)c)) dead++; } catch { }
                    try
                    {
                        if (!((Component)c).gameObject.activeSelf)
                        {
                            off++;
                            // At most ten switched-off citizens are named; the count covers them
                            // all.
                            if (stale.Count < 10) stale.Add(((Human)c).GetCitizenName() + " #" + ((Human)c).humanID);
                        }
                    }
                    catch { }
                }
                b.AppendLine($"  citizens {citizens}, dead {dead}, switched off {off}" + (stale.Count > 0 ? ": " + string.Join(", ", stale) : ""));
                b.AppendLine($"  your life: {(L.IsActive ? L.Name + " #" + L.Target.Id : "none")}");
                Vector3 me = Player.Instance != null ? Player.Instance.transform.position : Vector3.zero;
                // The eight citizens nearest the player are listed, measured from the origin when
                // there is no player.
                foreach (Citizen c in Sod.World.Citizens.Cast<Citizen>().Where(c => c != null).OrderBy(c => Vector3.Distance(c.transform.position, me)).Take(8).ToList())
                {
                    // The AI reads "OFF" when it is a disabled Behaviour, "?" when it is not a
                    // Behaviour, and "none" when absent.
                    object ai = Native.Get(c, "ai");
                    b.AppendLine($"  {((Human)c).GetCitizenName()}: {Vector3.Distance(c.transform.position, me):0.0} m, pos {c.transform.position:F2}, "
                        + $"ai {(ai != null ? (ai is Behaviour bh ? (bh.enabled ? "on" : "OFF") : "?") : "none")}, "
                        + $"goal {MemberText(ai, "currentGoal")}, action {MemberText(ai, "currentAction")}, "
                        + $"dead {MemberText(c, "isDead")}, stunned {MemberText(c, "isStunned")}, asleep {MemberText(c, "isAsleep")}, in conversation {MemberText(c, "inConversation")}");
                }
            }
            catch (Exception e) { b.AppendLine("  failed: " + e.Message); }
            return b.ToString();
        }

        // ================================================================
        // GUNS
        // Ammunition comes from the city: each gun takes the boxes its preset's
        // ammunition table names, and the box of bullets sold at the weapons
        // dealers fits every gun.
        // ================================================================

        // ---- Ammunition ---------------------------------------------------

        // How many rounds one of the game's boxes holds for a kind of gun.
        private static int RoundsPerGameBox(GunSpec s)
        {
            // Automatic is checked before rifle, so an automatic rifle's box holds 30. A gun with
            // no spec counts 12, and any unlisted kind counts 15.
            if (s == null) return 12;
            if (s.Kind == "shotgun") return 8;
            if (s.Auto) return 30;
            if (s.Kind == "rifle") return 10;
            if (s.Kind == "revolver") return 12;
            return 15;
        }

        // The ids of the boxes a gun takes, from its preset's ammunition table,
        // cached on first need.
        private HashSet<string> AmmoFor(string gun)
        {
            // An empty gun id gets a fresh empty set that is not cached.
            if (string.IsNullOrEmpty(gun)) return new HashSet<string>();
            if (_ammoOf.TryGetValue(gun, out HashSet<string> known)) return known;
            // Matching ignores case, so an inventory preset name matches whatever casing the
            // ammunition table uses.
            HashSet<string> ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                var table = Sod.Presets.Interactable(gun)?.weapon?.ammunition;
                if (table != null)
                {
                    for (int i = 0; i < table.Count; i++)
                    {
                        InteractablePreset box = table[i];
                        if (box == null) continue;
                        // Both the asset name and the preset name are added, so a pocket item
                        // matches by either.
                        ids.Add(box.name);
                        if (!string.IsNullOrEmpty(box.presetName)) ids.Add(box.presetName);
                    }
                }
            }
            catch (Exception e) { _ammoInfo = "ammo list: " + e.Message; }
            // The set is cached even when empty or when the lookup threw, so a gun whose table
            // failed is never looked up again.
            _ammoOf[gun] = ids;
            return ids;
        }

        /// <summary>
        /// Names the first box in the table: its retail brand if there is one, else its preset
        /// name, else its asset name; otherwise a generic localized phrase.
        /// </summary>
        private string AmmoName(string gun)
        {
            try
            {
                var table = Sod.Presets.Interactable(gun)?.weapon?.ammunition;
                if (table != null && table.Count > 0 && table[0] != null)
                {
                    InteractablePreset box = table[0];
                    string brand = null;
                    try { brand = box.retailItem?.brandName; } catch { }
                    return Format.Job(string.IsNullOrEmpty(brand) ? box.presetName ?? box.name : brand);
                }
            }
            catch { }
            return Lang.T("its ammunition");
        }

        private List<InventoryItem> GameAmmoInPockets(string gun)
        {
            // With no known box ids nothing can match, so the inventory is not read.
            HashSet<string> want = AmmoFor(gun);
            if (want.Count == 0) return new List<InventoryItem>();
            try
            {
                // Items without a preset name are compared as an empty string.
                return Sod.Player.Inventory.Where(q => want.Contains(q.PresetName ?? "")).ToList();
            }
            catch
            {
                return new List<InventoryItem>();
            }
        }

        // What there is to reload a gun with: the game boxes in her pockets, the
        // rounds left in the open box and her own loose rounds. The pocket count
        // is looked up at most twice a second.
        private int SpareFor(string gun)
        {
            int open;
            // Within half a second of the last count for the same gun, the cached pocket rounds
            // are reused; the open box and own rounds are always read fresh.
            if (gun == _spareGun && Time.time < _spareAt)
                return _spareCached + (Gs.Opened != null && Gs.Opened.TryGetValue(gun, out open) ? open : 0) + Gs.Rounds;
            _spareGun = gun;
            _spareAt = Time.time + 0.5f;
            // The box size comes from the held gun's spec: two pistol boxes at 15 give 30, and
            // with 5 in the open box and 24 loose rounds SpareFor returns 59.
            _spareCached = GameAmmoInPockets(gun).Count * RoundsPerGameBox(_heldSpec);
            return (Gs.Opened != null && Gs.Opened.TryGetValue(gun, out open) ? open : 0) + _spareCached + Gs.Rounds;
        }

        // Fills the magazine: first from the open box, then by opening game boxes
        // from her pockets, and last from her own loose rounds.
        private void LoadFromAmmo(string gun, GunSpec spec)
        {
            // For a 15-round magazine holding 3, need is 12. An open box with 5 covers 5, leaving
            // 7. One pistol box is then opened (15), 7 are taken and 8 stay open, and the loose
            // rounds are untouched.
            int inGun = Gs.Loaded.TryGetValue(gun, out int loaded) ? loaded : 0;
            int need = spec.Magazine - inGun;
            if (need <= 0) return;
            int open = Gs.Opened != null && Gs.Opened.TryGetValue(gun, out int left) ? left : 0;
            int fromBoxes = Math.Min(need, open);
            need -= fromBoxes;
            open -= fromBoxes;
            int boxesOpened = 0;
            while (need > 0)
            {
                List<InventoryItem> boxes = GameAmmoInPockets(gun);
                // The loop stops when no matching box is left or one can't be consumed; whatever
                // is still needed comes from the loose rounds.
                if (boxes.Count == 0 || !ConsumeItem(boxes[0])) break;
                boxesOpened++;
                open += RoundsPerGameBox(spec);
                int take = Math.Min(need, open);
                need -= take;
                open -= take;
                fromBoxes += take;
            }
            int fromOwn = Math.Min(need, Gs.Rounds);
            int loadedNow = fromBoxes + fromOwn;
            // These values are copied into locals for the update lambda.
            int openedLeft = open;
            // Loaded is added to the saved count rather than overwritten, and the loose rounds
            // used are taken off the saved total.
            _guns.Update(g =>
            {
                g.Opened ??= new Dictionary<string, int>();
                g.Opened[gun] = openedLeft;
                g.Loaded[gun] = (g.Loaded.TryGetValue(gun, out int k) ? k : 0) + loadedNow;
                g.Rounds -= fromOwn;
                return g;
            });
            // Zeroing _spareAt forces the next SpareFor to recount the pockets, since boxes may
            // have been used.
            _spareAt = 0f;
            _ammoInfo = $"{gun}: +{loadedNow} ({boxesOpened} game boxes opened, {fromOwn} of NewLife's), {openedLeft} left in the open box";
        }

        private bool CanReload(string gun)
        {
            // Reloading is possible when any source (pocket boxes, the open box or loose rounds)
            // has at least one round.
            return SpareFor(gun) > 0;
        }

        private void NoAmmoMessage(string gun)
        {
            Sod.Hud.Notify(Lang.F($"No ammo for this gun – it takes {AmmoName(gun)}. The weapons dealer sells it (NewLife's box of bullets fits every gun)."),
                NotifyStyle.Info, default(Audience));
        }

        // Takes one item out of her pockets: empties the hand slot that holds it,
        // deletes the object, and checks that the pockets really hold one less.
        private bool ConsumeItem(InventoryItem item)
        {
            // The count of this preset in the pockets is taken first, so the removal can be
            // checked afterwards.
            int before = Sod.Player.Inventory.Count(q => q.PresetName == item.PresetName);
            object native = item.Native;
            try
            {
                FirstPersonItemController hands = FirstPersonItemController.Instance;
                if (hands != null && native != null)
                {
                    object slot = null;
                    // Finds the hand slot whose interactable is this same native object, compared
                    // by pointer.
                    foreach (object s in Native.Items(Native.Get(hands, "slots")))
                    {
                        object held = s?.GetType().GetMethod("GetInteractable")?.Invoke(s, null);
                        if (held != null && PtrOf(held) == PtrOf(native))
                        {
                            slot = s;
                            break;
                        }
                    }
                    if (slot != null)
                    {
                        // EmptySlot overloads are tried fewest parameters first. The first
                        // parameter must accept the slot and the rest get their defaults, or zero
                        // or null. The first call that doesn't throw ends the search.
                        foreach (MethodInfo m in ((object)hands).GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public)
                            .Where(x => x.Name == "EmptySlot").OrderBy(x => x.GetParameters().Length))
                        {
                            ParameterInfo[] ps = m.GetParameters();
                            if (ps.Length == 0 || !ps[0].ParameterType.IsInstanceOfType(slot)) continue;
                            object[] args = new object[ps.Length];
                            args[0] = slot;
                            for (int i = 1; i < ps.Length; i++)
                                args[i] = ps[i].HasDefaultValue ? ps[i].DefaultValue
                                    : ps[i].ParameterType.IsValueType ? Activator.CreateInstance(ps[i].ParameterType) : null;
                            try
                            {
                                m.Invoke(hands, args);
                                break;
                            }
                            catch { }
                        }
                    }
                }
            }
            catch (Exception e) { _ammoInfo = "empty slot: " + (e.InnerException?.Message ?? e.Message); }
            // Deletion errors are ignored; the pocket count below decides success.
            try { CallFirst(native, new[] { "SafeDelete", "Delete" }, null); } catch { }
            // The item counts as taken only if fewer items of this preset remain than before.
            if (Sod.Player.Inventory.Count(q => q.PresetName == item.PresetName) >= before)
            {
                _ammoInfo = "couldn't take the " + item.PresetName + " out of your pockets";
                return false;
            }
            return true;
        }

        private string AmmoLine()
        {
            // Diagnostics: every gun preset with its accepted box ids and box size, then the open
            // boxes and the last ammo message.
            List<string> guns = new List<string>();
            foreach (InteractablePreset p in Sod.Presets.Interactables)
            {
                if (p == null || GunOf(p) == null) continue;
                guns.Add($"{p.name} takes [{string.Join(", ", AmmoFor(p.name))}] ({RoundsPerGameBox(GunOf(p))} a box)");
            }
            IEnumerable<string> openBoxes = (Gs.Opened ?? new Dictionary<string, int>()).Select(kv => kv.Key + " " + kv.Value);
            return $"  ammo: {string.Join("; ", guns)}; open boxes [{string.Join(", ", openBoxes)}]; {_ammoInfo}\n";
        }

        /// <summary>
        /// A missing setting counts as on.
        /// </summary>
        private bool GunsOn => _gunsOn?.Value != false; // on unless the setting is switched off

        /// <summary>
        /// Before the slot exists, a fresh GunState is returned; changes to it are not saved, and
        /// all writes go through _guns.Update.
        /// </summary>
        private GunState Gs => _guns?.Value ?? new GunState();

        // The save slot, the box of bullets sold at the weapons dealers, the co-op
        // messages for shots and gunfire sounds, and the kill count.
        private void DeclareGuns()
        {
            _guns = Mod.Save.Slot<GunState>("guns", () => new GunState());
            try
            {
                // If the item fails to register, the failure is only logged and the rest of the
                // gun setup still runs.
                _ammo = Sod.Content.Item("ammo-box", Lang.TL("Box of bullets"), b => b
                    .Like(PetItemBase)
                    .Description(Lang.TL("24 rounds for a pistol, a revolver, a shotgun or a rifle. In your pockets they're your spare rounds – R reloads the gun in your hand."))
                    .Value(AmmoPrice, 48).IconFile("items/ammo_box.png").ImageFile("items/ammo_box.png")
                    .SoldAt("WeaponsDealer", "BlackmarketTrader"));
            }
            catch (Exception e) { Mod.Log.Warning("Guns: ammo item failed: " + e.Message); }
            // Shot messages are rejected unless Frac lies between 0 and 5.
            _shotMsg = Mod.Net.Message<ShotMsg>("gun-shot", Senders.AnyPlayer, NetDelivery.ReliableOrdered)
                .Validate((from, m) => m != null && m.Frac >= 0f && m.Frac <= 5f)
                .Handle((from, m) => OnShotMsg(from, m));
            // The gun id must be under 80 characters; the handler skips messages from the local
            // sender.
            _bangMsg = Mod.Net.Message<BangMsg>("gun-bang", Senders.AnyPlayer, NetDelivery.ReliableOrdered)
                .Validate((from, m) => m != null && (m.Gun ?? "").Length < 80)
                .Handle((from, m) => { if (!from.IsLocal) GunSound(new Vector3(m.X, m.Y, m.Z), m.Gun, null); });
            try
            {
                Sod.World.CitizenDied.Subscribe(e =>
                {
                    try
                    {
                        // a kill counts when the victim was her last hit, or when she was
                        // the killer right after a shot
                        if ((e.Victim.Id == _lastHitId && Time.time - _lastHitAt < 3f) ||
                            (e.Killer.IsValid && e.Killer.Id == Sod.Player.Citizen.Id && Time.time - _lastShotAt < 3f))
                            _guns.Update(g => { g.Kills++; return g; });
                    }
                    catch { }
                });
            }
            catch { }
            // GunFrame runs on every update tick under the name "guns".
            Mod.Ticks.Update("guns", GunFrame);
            // On world unload the held gun, reload state, keys, ammo display, gun cache, changed
            // actions and aiming are reset before the next world loads.
            Sod.Game.WorldUnloaded += _ => { _heldGun = ""; _heldSpec = null; _reloading = false; ReleaseGunKeys(); ShowAmmo(null); _gunCache.Clear(); _changedActions.Clear(); _aiming = false; };
        }
    }
}
