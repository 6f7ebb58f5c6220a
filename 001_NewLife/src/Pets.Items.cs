/*
 * Builds the pet shop, collar and vet menus, and plays and schedules animal sounds. It also hooks
 * pet stories into game events. Each menu is a list of (label, action) pairs handed to PickFrom,
 * which shows a paged HUD popup and runs the chosen action by index. Purchases run only when Pay
 * returns true, and then write to the shared `_pets` store or through ChangePets. For sound,
 * PrepareSounds unpacks embedded files once and groups them by name; SoundTick, called per actor,
 * decides when to call, and PetSay uses HearAt for gain and pan before handing the file to
 * FmodOut. Hour changes drive the lost-pet story, and unloading the world destroys posters and paw
 * prints.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using UnityEngine;
using BepInEx;
using HarmonyLib;
using SodApi;

namespace NewLife
{
    public sealed partial class Plugin
    {
        private void ShowPetShop()
        {
            // When PetItemsInShops is set, food, treats, ball and leash are not sold here; the
            // text added below tells the player where to buy them instead.
            bool cheap = PetItemsInShops;
            var items = new List<(string, Action)>();
            if (!cheap)
            {
                items.AddRange(new[]
                {
                    (Lang.F($"Pet food, {FoodMeals} meals – {FoodPrice} Crows"), new Action(() =>
                    {
                        // The HUD message reads PetFood after the update, so it shows the new
                        // total, not the amount just bought.
                        if (Pay(FoodPrice)) { _pets.Update(x => { x.Food += FoodMeals; return x; });
                            SodApi.Sod.Hud.Notify(Lang.F($"Pet food in the bowls at home: {PetFood} meals."), NotifyStyle.Normal); }
                    })),
                    (Lang.F($"10 treats – {TreatsPrice} Crows"), new Action(() =>
                    {
                        if (Pay(TreatsPrice)) { _pets.Update(x => { x.Treats += 10; return x; });
                            SodApi.Sod.Hud.Notify(Lang.F($"10 treats – you have {Treats} now."), NotifyStyle.Normal); }
                    }))
                });
            }

            // A ball is offered only while the player has none; buying it sets HasBall, so the
            // entry disappears next time the shop opens.
            if (!HaveBall && !cheap)
                items.Add((Lang.F($"A ball – {BallPrice} Crows"), new Action(() =>
                {
                    if (Pay(BallPrice))
                    {
                        _pets.Update(x => { x.HasBall = true; return x; });
                        SodApi.Sod.Hud.Notify(Lang.T("A ball! Look at one of your pets and press G to throw it."), NotifyStyle.Normal);
                    }
                })));

            if (!HaveLeash && !cheap)
                items.Add((Lang.F($"A leash – {LeashPrice} Crows"), new Action(() =>
                {
                    if (Pay(LeashPrice))
                    {
                        _pets.Update(x => { x.HasLeash = true; return x; });
                        SodApi.Sod.Hud.Notify(Lang.T("A leash! Look at your cat or dog while it's with you and press L."), NotifyStyle.Normal);
                    }
                })));

            // Halsband: nur für Katze oder Hund
            var collarPets = MyPets.Where(p => !p.Sitting && (p.Kind == "cat" || p.Kind == "dog")).ToList();
            // The pet ids are captured when the menu is built, so the collar choice lists only
            // cats and dogs that were not sitting at that moment.
            if (collarPets.Count > 0)
                items.Add((Lang.F($"A collar – {CollarPrice} Crows"), new Action(() => PickCollarPet(collarPets.Select(p => p.Id).ToList()))));

            // The vet and shelter entries are always added, so the item list is never empty.
            items.Add((Lang.T("Call the vet"), new Action(ShowVet)));
            items.Add((Lang.T("Animal shelter"), new Action(ShowShelter)));

            string text = Lang.F($"You have {Treats} treats and {PetFood} meals of pet food at home.") + " "
                        + (HaveBall ? Lang.T("You have a ball: look at one of your pets and press G to throw it.") : "");
            if (cheap) text += "\n" + Lang.T("Pet food and treats: supermarkets. A ball: hardware stores and pawn shops.") + " " + Lang.T("A leash: hardware stores, pawn shops, supermarkets.");
            // Labels keep the order of `items`, so the index PickFrom returns selects the matching
            // action directly.
            PickFrom(Lang.T("Pet shop"), text, items.Select(x => x.Item1).ToList(), i => items[i].Item2());
        }

        // Mehr als vier Optionen → 3 je Seite, „Mehr…“ blättert weiter.
        private void PickFrom(string title, string text, List<string> options, Action<int> chosen, int page = 0)
        {
            // Page count is the ceiling of options/3, at least 1; for example 7 options give
            // (7+2)/3 = 3 pages.
            int pages = Math.Max(1, (options.Count + 3 - 1) / 3);
            // The page wraps modulo the page count, also for negative values, so pressing "More…"
            // on page 3 of 3 (page 2 + 1 = 3) comes back to page 0.
            page = ((page % pages) + pages) % pages;
            // Paging starts only above four options; with four or fewer, all are shown, `first`
            // stays 0 and the title gets no page counter.
            bool paged = options.Count > 4;
            int first = paged ? page * 3 : 0;
            var shown = paged ? options.Skip(first).Take(3).ToList() : options;

            // "Close" always sits at popup index 0, so a shown option at index i maps to
            // options[first + i - 1].
            var choices = new List<string> { Lang.T("Close") };
            choices.AddRange(shown);
            int moreAt = -1;
            // "More…" is added last, after the shown options, and its index is remembered for the
            // callback.
            if (paged) { moreAt = choices.Count; choices.Add(Lang.T("More…")); }

            _petPopup = SodApi.Sod.Hud.Popup(paged ? $"{title}  ({page + 1}/{pages})" : title, text, choices.ToArray(), i =>
            {
                // Paging reopens the popup with the same title, text, options and callback, only
                // on the next page.
                if (i == moreAt) { PickFrom(title, text, options, chosen, page + 1); return; }
                // Close (index 0) and any index outside the shown options do nothing; for example,
                // on page 1 the popup index 2 calls chosen(3 + 2 - 1 = 4).
                if (i >= 1 && i <= shown.Count) chosen(first + i - 1);
            });
        }

        private void PickCollarPet(List<string> ids)
        {
            // With a single cat or dog, the pet choice is skipped and the colour choice opens at
            // once.
            if (ids.Count == 1) { PickCollarColour(ids[0]); return; }
            // Names fall back to "?" when an id no longer resolves, so the list keeps one entry
            // per id and n still indexes `ids`.
            PickFrom(Lang.T("A collar"), Lang.T("Which of your pets gets it?"),
                ids.Select(id => PetById(id)?.Name ?? "?").ToList(), n => PickCollarColour(ids[n]));
        }

        /// <summary>The colour of the collar bought at the pet shop; it is paid when chosen.</summary>
        private void PickCollarColour(string petId)
        {
            // The keys are copied once, so the n-th colour word shown and keys[n] refer to the
            // same colour.
            var keys = CollarColours.Select(c => c.Key).ToList();
            PickFrom(Lang.T("A collar"), Lang.F($"Which colour for {PetById(petId)?.Name ?? "?"}?"), keys.Select(CollarWord).ToList(), n =>
            {
                // If payment fails, neither the stored collar nor the actors change.
                if (!Pay(CollarPrice)) return;
                // The stored pet gets the colour key first, and then its actors in the scene are
                // recoloured to match.
                ChangePets(l => { var one = l.FirstOrDefault(x => x.Id == petId); if (one != null) one.Collar = keys[n]; });
                RecolorActors(petId, keys[n]);
            });
        }

        /// <summary>
        /// The plain vet menu is a home visit at VetPrice; the two-argument overload also serves
        /// clinic visits with another price.
        /// </summary>
        private void ShowVet() => ShowVet(VetPrice, false);

        private void ShowVet(int price, bool atClinic)
        {
            AddressRef home = SodApi.Sod.Player.Home;
            AddressRef here = SodApi.Sod.Player.Address;
            // The player counts as at home only when both addresses are valid and share the same
            // Id.
            bool atHome = home.IsValid && here.IsValid && home.Id == here.Id;
            var patients = new List<(string, Action)>();

            foreach (PetState pet in MyPets.Where(p => p.Hurt || p.Sick))
            {
                // Hurt or sick pets that do not follow can be treated only when the player is at
                // home with them.
                if (!pet.Follows && !atHome) continue;
                // Id and name are copied into locals so each closure keeps its own pet, not the
                // loop variable.
                string id = pet.Id;
                string name = pet.Name;
                patients.Add((name, new Action(() =>
                {
                    // Sick is read before it is cleared, and it selects the hunger message instead
                    // of the paw message.
                    bool starving = PetById(id)?.Sick ?? false;
                    ChangePets(l =>
                    {
                        PetState q = l.FirstOrDefault(x => x.Id == id);
                        // Treatment clears Hurt, Sick and StarveHours together, so starvation
                        // counting starts over from zero.
                        if (q != null) { q.Hurt = false; q.Sick = false; q.StarveHours = 0; }
                    });
                    // Every scene actor of this pet stops showing the hurt state, not only the
                    // first.
                    foreach (PetActor r in _actors.Where(a => a.PetId == id)) SetHurt(r, false);
                    SodApi.Sod.Hud.Notify(starving
                        ? Lang.F($"The vet sees to {name}: weak from hunger – a check-up and a feeding plan. Keep the bowls full!")
                        : Lang.F($"The vet sees to {name}: a sprained paw, bandaged. No more limping."), NotifyStyle.Normal);
                })));
            }

            // Streuner: nur wenn sie dir folgen und humpeln
            foreach (PetActor stray in _actors.Where(a => a.Role == "stray" && a.Follow && a.Hurt))
            {
                // Only strays that follow the player and limp are listed, one entry per stray
                // actor.
                patients.Add((Lang.F($"the stray {PetWord(stray.Kind)}"), new Action(() =>
                {
                    SetHurt(stray, false);
                    stray.Friend = true;
                    // Trust and Leave are only raised, never lowered: a stray already at Trust 5
                    // keeps 5.
                    stray.Trust = Mathf.Max(stray.Trust, 3f);
                    stray.Leave = Mathf.Max(stray.Leave, 300f);
                    SodApi.Sod.Hud.Notify(Lang.F($"The vet sees to the stray {PetWord(stray.Kind)}: a sprained paw, bandaged. It looks at you gratefully."), NotifyStyle.Normal);
                })));
            }

            // With nobody to treat, a popup with only "Close" and no callback explains why, worded
            // for clinic or home visit.
            if (patients.Count == 0)
            {
                _petPopup = SodApi.Sod.Hud.Popup(Lang.T("The vet"), atClinic
                    ? Lang.T("Nobody to see: bring a limping or sick pet along (it has to follow you) – or a limping stray.")
                    : Lang.T("Nobody to see: none of your pets is limping (pets at home: be at home too). A limping stray must follow you first."),
                    new[] { Lang.T("Close") }, null);
                return;
            }

            PickFrom(Lang.T("The vet"), atClinic ? Lang.T("At the clinic, the vet has a look. Who needs seeing to?") : Lang.T("The vet comes round. Who needs seeing to?"),
                patients.Select(x => $"{x.Item1} – {price} Crows").ToList(), i =>
                {
                    // Each patient costs `price` separately; if payment fails, that patient is not
                    // treated.
                    if (!Pay(price)) return;
                    patients[i].Item2();
                });
        }

        private bool UseTreat()
        {
            // Returns false without changing anything when there is no pet store or no treats
            // left.
            if (_pets == null || Treats <= 0) return false;
            // Clamping at 0 keeps the count from going negative even if Treats changed between the
            // check and the update.
            _pets.Update(x => { x.Treats = Math.Max(0, x.Treats - 1); return x; });
            return true;
        }

        /// <summary>
        /// Status line for diagnostics: treats, ball, hurt pets and hurt strays among the current
        /// actors.
        /// </summary>
        private string ShopLine() =>
            $"  shop: {Treats} treats, ball {(HaveBall ? "yes" : "no")}, hurt pets {MyPets.Count(p => p.Hurt)}, hurt strays near {_actors.Count(a => a.Role == "stray" && a.Hurt)}\n";

        private void DeclarePetSounds()
        {
            // The sound files are unpacked once a world is ready, or when the volume is turned up
            // from 0, so the first animal call does not wait for them; at volume 0 they stay packed.
            Sod.Game.WorldReady += _ => { if (_petVolume != null && _petVolume.Value > 0) PrepareSounds(); };
            // Raising the volume above 0 also unpacks the sounds; PrepareSounds itself makes
            // repeated calls cheap.
            _petVolume?.OnChanged(v => { if (v > 0) PrepareSounds(); });
        }

        private void PrepareSounds()
        {
            // The flag is set before any work, so a run that fails is not retried; only the
            // warning is logged.
            if (_soundsReady) return;
            _soundsReady = true;
            try
            {
                // den eingebetteten Sound-Ordner entpacken (einmalig)
                Assembly asm = typeof(Plugin).Assembly;
                // Sounds are unpacked into a "sounds" folder under the mod's data directory, which
                // is created if needed.
                string soundDir = Path.Combine(Mod.DataDir, "sounds");
                Directory.CreateDirectory(soundDir);
                const string sndMark = ".pets.sounds.";
                foreach (string res in asm.GetManifestResourceNames())
                {
                    // Only embedded resources whose name contains ".pets.sounds." (any case) are
                    // sound files.
                    if (res.IndexOf(sndMark, StringComparison.OrdinalIgnoreCase) < 0) continue;
                    // The file name is everything after the marker, so a resource ending in
                    // ".pets.sounds.meow1.wav" becomes "meow1.wav".
                    string file = Path.Combine(soundDir, res.Substring(res.IndexOf(sndMark, StringComparison.OrdinalIgnoreCase) + sndMark.Length));
                    using Stream rs = asm.GetManifestResourceStream(res);
                    // gleich groß = schon entpackt
                    if (File.Exists(file) && new FileInfo(file).Length == rs.Length) continue;
                    // File.Create overwrites a file whose size differs from the embedded resource.
                    using var ws = File.Create(file);
                    rs.CopyTo(ws);
                }
                // Any "test_meow.wav" is removed from the sound folder; a failure to delete is
                // ignored.
                try { File.Delete(Path.Combine(soundDir, "test_meow.wav")); } catch { }

                // zusätzlich: Ordner neben der Plugin-DLL (jemand schreibt eigene Laute rein)
                string extra = Path.Combine(Path.GetDirectoryName(asm.Location) ?? ".", "pets", "sounds");
                // The extra folder is scanned after the data folder, so a name group found in both
                // ends up with the extra folder's files only.
                foreach (string dir in new[] { soundDir, extra })
                {
                    if (!Directory.Exists(dir)) continue;
                    // Files are grouped by the leading letters of their name, lower-cased:
                    // "Meow2.wav" and "meow_3.ogg" both join "meow", the key PetSay looks up.
                    foreach (IGrouping<string, string> grp in Directory.GetFiles(dir)
                        .Where(f => f.EndsWith(".wav", StringComparison.OrdinalIgnoreCase) || f.EndsWith(".ogg", StringComparison.OrdinalIgnoreCase) || f.EndsWith(".mp3", StringComparison.OrdinalIgnoreCase))
                        .GroupBy(f => new string(Path.GetFileNameWithoutExtension(f).TakeWhile(char.IsLetter).ToArray()).ToLowerInvariant()))
                        _soundFiles[grp.Key] = grp.ToList();
                }
                // The log lists each sound kind with its file count, such as "bark ×3".
                Mod.Log.Info("Pets: sounds ready – " + string.Join(", ", _soundFiles.Select(kv => $"{kv.Key} ×{kv.Value.Count}")));
            }
            catch (Exception e) { Mod.Log.Warning("Pets: sounds: " + e.Message); }
        }

        // Lautstärke und Seite eines Geräuschs bei `at`: leiser mit dem Abstand,
        // gedämpft hinter Hindernissen; Seite nach Kamerarichtung.
        private static (float gain, float pan) HearAt(Vector3 at, float range)
        {
            // The camera is the listener; if reading Camera.main throws, the player's position and
            // world right stand in.
            Vector3 ear, right;
            try { Camera cam = Camera.main; ear = cam.transform.position; right = cam.transform.right; }
            catch { ear = SodApi.Sod.Player.Position; right = Vector3.right; }
            Vector3 d = at - ear;
            float dist = d.magnitude;
            // At or beyond `range` the sound is silent, with no pan.
            if (dist >= range) return (0f, 0f);
            // Gain falls off along a curve: at 5 m of a 10 m range, 0.5^1.6 ≈ 0.33.
            float gain = Mathf.Pow(1f - dist / range, 1.6f);
            // Beyond 1.5 m, a blocked line from just below the ear to the source cuts the gain to
            // 35 %.
            if (dist > 1.5f && !PathClear(ear - Vector3.up * 0.3f, at, 0.3f)) gain *= 0.35f;
            // Pan is the direction's share along the camera's right, scaled into −0.8..0.8; within
            // 0.3 m it stays centred, which also avoids dividing by a near-zero distance.
            float pan = dist > 0.3f ? Vector3.Dot(d / dist, right) * 0.8f : 0f;
            return (gain, pan);
        }

        // Das Tier spricht – Gehör des Spielers entscheidet, nicht der Befehl darüber.
        private void PetSay(PetActor a, string kind, float range, float gain)
        {
            // Nothing plays at volume 0 or when the actor has no root object.
            if (_petVolume == null || _petVolume.Value <= 0 || a.Root == null) return;
            // Sounds are unpacked on demand here too, in case neither event has run yet.
            PrepareSounds();
            // `kind` must match a group key from PrepareSounds; an unknown or empty group stays
            // silent.
            if (!_soundFiles.TryGetValue(kind, out List<string> pool) || pool.Count == 0) return;
            (float g, float pan) = HearAt(a.Root.transform.position, range);
            // Volume is a percentage: gain 0.33 × call gain 0.7 × 50/100 ≈ 0.12.
            g *= gain * _petVolume.Value / 100f;
            // Sounds quieter than 0.015 are not played at all.
            if (g < 0.015f) return;
            // One file is chosen at random from the pool, so repeated calls vary.
            nint buf = FmodOut.Load(pool[UnityEngine.Random.Range(0, pool.Count)]);
            // kleinere Tiere klingen höher
            float pitch = Mathf.Clamp(1f / Mathf.Sqrt(Mathf.Max(0.3f, a.Scale)), 0.8f, 1.45f) * UnityEngine.Random.Range(0.94f, 1.06f);
            // Pitch above is 1/√Scale clamped to 0.8–1.45, with ±6 % jitter: Scale 0.5 gives about
            // 1.41, Scale 4 is clamped to 0.8. _played counts only the plays FmodOut reports as
            // started.
            if (FmodOut.Play(buf, g, pan, pitch)) _played++;
        }

        // Was ein Tier von sich gibt – (Laut, Radius, Pause min, max, Lautstärke), null = still.
        private static (string kind, float freq, float range, float max, float gain)? CallOf(PetActor a)
        {
            // Going by SoundTick, the second value is the hearing radius, and the third and fourth
            // are the minimum and maximum pause in seconds.
            bool lost = a.Role == "lost";
            switch (a.Kind)
            {
                // A lost cat is heard within 30 m every 7–16 s; a cat at home within 14 m every
                // 35–110 s.
                case "cat": return lost ? ("meow", 30f, 7f, 16f, 0.9f) : ("meow", 14f, 35f, 110f, 0.7f);
                case "dog":
                    if (lost) return ("bark", 35f, 8f, 18f, 0.9f);            // sucht nach euch: Bellen
                    // A following dog pants or whines, chosen anew at each call.
                    if (a.Follow) return (UnityEngine.Random.value < 0.5f ? "pant" : "whine", 7f, 20f, 50f, 0.5f);
                    return ("bark", 25f, 45f, 120f, 0.8f);
                case "raccoon": return ("chitter", 12f, 15f, 45f, 0.7f);
                case "budgie": return ("chirp", 10f, 6f, 20f, 0.35f);
                case "parrot": return ("squawk", 18f, 25f, 70f, 0.6f);
                case "hamster": return ("squeak", 6f, 25f, 80f, 0.35f);
                case "guinea pig": return ("wheek", 12f, 25f, 70f, 0.5f);
                case "ferret": return ("dook", 8f, 30f, 90f, 0.5f);
                case "goldfish": return ("bubbles", 4f, 5f, 12f, 0.5f);
                case "turtle": return ("bubbles", 4f, 8f, 20f, 0.35f);
                case "snake": return ("snakehiss", 6f, 90f, 240f, 0.4f);
                // Flying birds return null, so SoundTick waits 60 s before asking again.
                case "pigeon": return a.Flying ? null : ("coo", 10f, 8f, 30f, 0.45f);
                case "crow": return a.Flying ? null : ("caw", 24f, 12f, 45f, 0.7f);
                case "rat": return ("squeak", 6f, 10f, 30f, 0.4f);
                case "mouse": return ("squeak", 4f, 15f, 45f, 0.25f);
                case "seagull": return a.Flying ? null : ("gull", 30f, 15f, 50f, 0.7f);
                case "bat": return ("batchirp", 12f, 3f, 10f, 0.45f);
                // The owl hoots only while it is neither flying nor flying toward a target.
                case "owl": return (!a.Flying && !a.FlyTo) ? ("hoot", 50f, 12f, 40f, 0.85f) : null;
                case "chicken": return ("cluck", 10f, 6f, 20f, 0.6f);
                case "tropical fish": return ("bubbles", 4f, 6f, 15f, 0.35f);
                // Kinds not listed here are silent.
                default: return null;
            }
        }

        private void SoundTick(PetActor a, Vector3 me, float dt)
        {
            // At volume 0 the timers are not counted down either, so they resume where they
            // stopped.
            if (_petVolume == null || _petVolume.Value <= 0 || a.Root == null) return;
            // NextSound times regular calls and bark series; SoundCd times rummaging and purring.
            a.NextSound -= dt;
            a.SoundCd -= dt;
            float d = (a.Root.transform.position - me).magnitude;
            // Beyond 40 m the timers still run, but nothing is played or scheduled.
            if (d > 40f) return;                 // hört ja nichts

            // Waschbär an der Tonne: Schnüffeln & Rumpeln.
            if (a.Rummaging && a.EatT > 0f)
            {
                // While a raccoon rummages, a rummage sound plays every 1.3–2.8 s, with a 30 %
                // chance of a chitter, and no other call is made.
                if (a.SoundCd <= 0f)
                {
                    PetSay(a, "rummage", 22f, 0.9f);
                    if (UnityEngine.Random.value < 0.3f) PetSay(a, "chitter", 12f, 0.5f);
                    a.SoundCd = UnityEngine.Random.Range(1.3f, 2.8f);
                }
                return;
            }

            // Eine Katze schnurrt, wenn du dich nah zu ihr hockst – eine Streunerin nur,
            // wenn sie dir vertraut oder dir folgt.
            if (a.Kind == "cat" && !a.Fleeing && d < 1.5f && SodApi.Sod.Player.IsCrouched
                && (a.Role != "stray" || a.Trust > 0.5f || a.Follow))
            {
                // A cat purrs every 2.5 s while the crouching player stays within 1.5 m.
                if (a.SoundCd <= 0f) { PetSay(a, "purr", 4f, 0.8f); a.SoundCd = 2.5f; }
                return;
            }

            // Auf der Flucht: einmal fauchen, zetern oder bellen
            if (a.Fleeing && !a.Hissed)
            {
                // Hissed makes the flight sound play once per flight; it is cleared below as soon
                // as the animal stops fleeing.
                a.Hissed = true;
                if (a.Kind == "cat") PetSay(a, "hiss", 10f, 0.8f);
                else if (a.Kind == "raccoon") PetSay(a, "chitter", 12f, 0.8f);
                else if (a.Kind == "dog") PetSay(a, "bark", 20f, 0.8f);
            }
            if (!a.Fleeing) a.Hissed = false;

            // Hund daheim: kommst du an seine Adresse, bellt er genau einmal eine kurze Serie
            if (a.Kind == "dog" && a.Role == "home" && a.AddressId >= 0)
            {
                AddressRef here = SodApi.Sod.Player.Address;
                bool atHome = here.IsValid && here.Id == a.AddressId;
                // Arriving at the dog's address starts a series of three barks at once; Alerted
                // blocks another series until the player leaves.
                if (atHome && !a.Alerted) { a.Alerted = true; a.Barks = 3; a.NextSound = 0f; }
                if (!atHome) a.Alerted = false;
            }
            // Bell-Serie: kurz hintereinander, danach lange Pause
            if (a.Kind == "dog" && a.Barks > 0 && a.NextSound <= 0f)
            {
                PetSay(a, "bark", 25f, 1f);
                a.Barks--;
                // Barks in a series come 0.5–0.9 s apart; after the last one, the next call waits
                // 20–50 s.
                a.NextSound = a.Barks > 0 ? UnityEngine.Random.Range(0.5f, 0.9f) : UnityEngine.Random.Range(20f, 50f);
                return;
            }

            // The regular call waits until NextSound runs out.
            if (a.NextSound > 0f) return;

            (string kind, float freq, float range, float max, float gain)? call = CallOf(a);
            // Silent animals are asked again after 60 s, for example once a flying bird has
            // landed.
            if (call == null) { a.NextSound = 60f; return; }
            (string kind, float freq, float range, float max, float gain) c = call.Value;

            // The next pause is drawn even when the player is too far to hear, so calls never pile
            // up.
            a.NextSound = UnityEngine.Random.Range(c.range, c.max);
            // The call plays only within its radius, which PetSay also uses as the audible range.
            if (d <= c.freq) PetSay(a, c.kind, c.freq, c.gain);
        }

        /// <summary>
        /// Status line for diagnostics: volume, loaded sound kinds, plays started and FMOD details.
        /// </summary>
        private string SoundLine() =>
            $"  sounds: volume {_petVolume?.Value ?? 0}, {(_soundsReady ? string.Join(", ", _soundFiles.Keys) : "not loaded yet")}, played {_played}, FMOD: {FmodOut.Info} ({FmodOut.Library})\n";

        /// <summary>
        /// Returns a fresh empty list when the store, its value or Lost is null, so callers can
        /// iterate without null checks.
        /// </summary>
        private List<CityLost> LostInCity => _pets?.Value?.Lost ?? new List<CityLost>();

        /// <summary>
        /// False when the store, its value or the handled set is missing.
        /// </summary>
        private bool OrphanHandled(int addressId) => _pets?.Value?.OrphansHandled?.Contains(addressId) ?? false;

        private void DeclarePetStories()
        {
            SodApi.Sod.Time.HourChanged += t =>
            {
                // Hours replayed as catch-up do not advance the lost-pet story; exceptions from
                // CityLostHour are swallowed so the hour handler keeps running.
                if (t.IsCatchUp) return;
                try { CityLostHour(t.Current.Hour); } catch { }
            };

            // Welt weg: Plakate und Pfotenabdrücke aufräumen
            SodApi.Sod.Game.WorldUnloaded += _ =>
            {
                // Each poster object is destroyed on its own, so one failure does not stop the
                // rest.
                foreach (var poster in _posterList)
                {
                    try { if (poster.Item1 != null) UnityEngine.Object.Destroy(poster.Item1); } catch { }
                }
                _posterList.Clear();
                // Both poster collections are cleared, so no entry points at a destroyed object in
                // the next world.
                _posters.Clear();
                foreach (var print in _prints)
                {
                    try { if (print.Item1 != null) UnityEngine.Object.Destroy(print.Item1); } catch { }
                }
                // The paw-print list is emptied after its objects are destroyed.
                _prints.Clear();
            };
        }
    }
}
