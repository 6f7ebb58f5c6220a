using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using BepInEx;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Injection;
using SodApi;
using UnityEngine;
using Object = UnityEngine.Object;

namespace NewLife
{
    /// <summary>
    /// PETS: stray animals that come to trust you follow you around; take one home and,
    /// if there's room on your list, it becomes yours. Pets that follow you keep their
    /// distance from each other and from you, and the pets windows list them with their
    /// state spelled out as words ("Cat – with you", "Dog – at home").
    /// </summary>
    public sealed partial class Plugin
    {
        private void CageMove(PetActor a, float dt)
        {
            var t = a.Root.transform;
            if (a.Speed <= 0f || a.Sp.Rest == "perch") return; // perched animals stay put
            var p = t.localPosition;
            if (a.Moving)
            {
                var to = a.Goal - p; var d = to.magnitude;
                if (d < 0.01f)
                {
                    a.Moving = false;
                    // Swimming animals pause 0.2–1.5 s between moves, the rest 2–9 s.
                    a.Wait = a.Sp.Rest == "water" ? UnityEngine.Random.Range(0.2f, 1.5f) : UnityEngine.Random.Range(2f, 9f);
                    return;
                }
                // to / d is the unit direction, and d is at least 0.01 here. The step is capped at
                // d so the animal never passes its goal.
                t.localPosition = p + to / d * Mathf.Min(d, a.Speed * dt);
                var flat = new Vector3(to.x, 0, to.z);
                // A purely vertical move has no heading, and LookRotation of a zero vector is
                // invalid, so facing is left as is.
                if (flat.sqrMagnitude > 1e-5f)
                    t.localRotation = Quaternion.RotateTowards(t.localRotation,
                        Quaternion.LookRotation(flat.normalized, Vector3.up), 240f * dt);
            }
            else
            {
                a.Wait -= dt;
                if (a.Wait > 0f) return;
                // A new goal is a random point inside the box, so caged animals never leave it.
                a.Goal = new Vector3(UnityEngine.Random.Range(a.BoxMin.x, a.BoxMax.x),
                                     UnityEngine.Random.Range(a.BoxMin.y, a.BoxMax.y),
                                     UnityEngine.Random.Range(a.BoxMin.z, a.BoxMax.z));
                a.Moving = true;
            }
        }

        // A pet following the player: keeps 0.9 m from other following pets, stays slightly
        // behind the player, and when it has fallen more than 14 m behind, is on another floor
        // or has been stuck too long it is put back just behind the player.
        private void FollowMove(PetActor a, Vector3 me, float dt)
        {
            var t = a.Root.transform;
            var p = t.position;
            var from = new Vector3(p.x - me.x, 0, p.z - me.z);
            var dist = from.magnitude;
            // Pet and player on the same spot would divide by zero below, so an arbitrary
            // direction stands in.
            if (dist < 0.01f) { from = -Vector3.forward; dist = 0.01f; }
            var dir = from / dist;
            var sep = Vector3.zero; var before = 0; var te = 0;
            foreach (var o in _actors)
            {
                if (o == a || !o.Follow || o.Root == null) continue;
                // The ordinal order of PetId + Name gives every follower a stable rank, so each
                // frame the same pet takes the same slot when followers are put back.
                if (string.CompareOrdinal(o.PetId + o.Name, a.PetId + a.Name) < 0) before++;
                te++;
                var away = p - o.Root.transform.position; away.y = 0;
                var mag = away.magnitude;
                // The push grows as pets close in: 0.4 at 0.5 m apart. Two pets on the same spot
                // have no direction between them, so Seed picks a per-pet one instead.
                if (mag < 0.9f) sep += (mag > 0.01f ? away / mag : new Vector3(a.Seed - 0.5f, 0, 0.5f - a.Seed).normalized) * (0.9f - mag);
            }
            if (!FloorAt(me, 0.6f, out var mf)) mf = new Vector3(me.x, p.y, me.z);
            // The pet counts as on the player's floor within 1.6 m of height.
            var sameFloor = Mathf.Abs(p.y - mf.y) <= 1.6f;
            // A blocked step adds to Blocked (see the TryStep failure below), so after 1.5 s of
            // being stuck this branch puts the pet back.
            if (dist > 14f || !sameFloor || a.Blocked > 1.5f)
            {
                // Followers are fanned 45° apart by rank, centred on the player's facing from the
                // pet. With two other followers (te = 2), ranks 0, 1 and 2 land at -45°, 0° and
                // 45°, each 1.3 m out.
                var anchor = mf + Quaternion.Euler(0, te > 0 ? (before - te / 2f) * 45f : 0, 0) * dir * 1.3f;
                // If there is no floor at the anchor, or its height is too far from the player's
                // floor, the pet is put on the player's floor height instead.
                if (!FloorAt(new Vector3(anchor.x, mf.y, anchor.z), 0.6f, out var af) || Mathf.Abs(af.y - mf.y) > 0.6f) af = mf;
                t.position = new Vector3(anchor.x, af.y, anchor.z);
                a.Blocked = 0f; a.Moving = false; return;
            }
            var leashed = IsLeashed(a);
            // The start and stop distances differ so the pet doesn't stutter at one threshold. It
            // starts after 3 m (1.8 m leashed) and keeps going until within 1.4 m (1 m leashed).
            var move = a.Moving ? dist > (leashed ? 1f : 1.4f) : dist > (leashed ? 1.8f : 3f);
            if (dist < 0.6f) move = true;
            if (sep.sqrMagnitude > 0.04f) move = true;
            if (move)
            {
                // The standoff grows by 0.25 m per other follower, up to four: from 1.3 m alone to
                // 2.3 m with four or more others. The separation push is added on top, weighted by
                // 1.5.
                var anchor = (dist < 0.6f ? me + dir * 1f : me + dir * (1.3f + 0.25f * Mathf.Min(te, 4))) + sep * 1.5f;
                var fv = new Vector3(anchor.x - p.x, 0, anchor.z - p.z);
                var fd = fv.magnitude;
                if (fd < 0.05f) { a.Moving = false; return; }
                // Pace follows distance: 2 m away gives 3.2 m/s, clamped to 0.8–6.5 m/s.
                var pace = Mathf.Clamp(dist * 1.6f, 0.8f, 6.5f);
                // The step is capped at the remaining distance so the pet never overshoots the
                // anchor.
                var s = fv / fd * Mathf.Min(fd, pace * dt);
                if (!TryStep(a, p, new Vector3(p.x + s.x, p.y, p.z + s.z), false, dt, out var np)) { a.Blocked += dt; a.Moving = false; Face(a, me - p, dt, 120f); return; }
                a.Blocked = 0f;
                t.position = np;
                Face(a, fv, dt, 540f);
                a.Moving = true;
            }
            else
            {
                a.Moving = false; a.Blocked = 0f;
                Face(a, me - p, dt, 120f);
            }
        }

        /// <summary>The pose for this frame: legs, paw, tail, head, wings and the model's bob.</summary>
        private void Animate(PetActor a)
        {
            var rig = a.Rig;
            // The Seed offset keeps pets of the same kind from moving in lockstep.
            var tt = a.T + a.Seed * 10f;
            // Legs swing 28° normally and 36.4° when following or fleeing, never more than 40°.
            var swing = a.Moving ? Mathf.Clamp(28f * ((a.Follow || a.Fleeing) ? 1.3f : 1f), 0f, 40f) : 0f;
            // Following or fleeing gives 36, which the clamp cuts to 16. Otherwise the rate is 9.
            var rate = a.Moving ? Mathf.Clamp((a.Follow || a.Fleeing ? 4f : 1f) * 9f, 6f, 16f) : 0f;
            var k = 0;
            foreach (var (leg, baseRot) in rig.Legs)
            {
                // k still counts a missing leg so later legs keep their index.
                if (leg == null) { k++; continue; }
                if (a.Lying) leg.localRotation = Quaternion.Euler(k < 2 ? -80f : 80f, 0f, 0f); // keeled over
                else if (a.Hurt && k == 0) leg.localRotation = Quaternion.Euler(-35f, 0f, 0f); // the lifted foot
                else if (a.Flying) leg.localRotation = Quaternion.Euler(-60f, 0f, 0f); // legs tucked up while flying
                else leg.localRotation = Quaternion.Euler(swing * Mathf.Sin(tt * rate + baseRot), 0f, 0f);
                k++;
            }
            // This runs after the leg loop, so a raised paw overrides every other pose of the
            // first leg.
            if (a.PawT > 0f && rig.Legs.Count > 0 && rig.Legs[0].Item1 != null)
                rig.Legs[0].Item1.localRotation = Quaternion.Euler(-75f * Mathf.Abs(Mathf.Sin(a.PawT * 9f)), 0, 0);
            if (rig.Tail != null)
            {
                // Fast wag: 14 rad/s and ±30°, against 2.5 rad/s and ±12°.
                var fast = (a.Kind == "dog" && (a.Follow || a.Role == "mine")) || a.PetT > 0f;
                rig.Tail.localRotation = Quaternion.Euler(0f, Mathf.Sin(tt * (fast ? 14f : 2.5f)) * (fast ? 30f : 12f), 0f);
            }
            // Head: pigeons bob it forward now and then, eating bows it down, being petted
            // tilts it, standing still looks around now and then.
            if (rig.Head != null && a.Kind == "pigeon" && !a.Flying)
                rig.Head.localRotation = Quaternion.Euler(Mathf.Repeat(tt, 2.2f) < 0.5f ? 45f * Mathf.Abs(Mathf.Sin(tt * 14f)) : 0f, 0f, 0f);
            else if (rig.Head != null && a.EatT > 0f)
                rig.Head.localRotation = Quaternion.Euler(32f + Mathf.Sin(tt * 11f) * 7f, 0f, 0f); // eating: head down, pecking
            else if (rig.Head != null && a.PetT > 0f)
                rig.Head.localRotation = Quaternion.Euler(-12f, Mathf.Sin(tt * 3f) * 10f, Mathf.Sin(tt * 2f) * 8f);
            else if (rig.Head != null && !a.Moving)
                rig.Head.localRotation = Quaternion.Euler(0f, Mathf.Sin(tt * 0.45f) * 22f * Mathf.Clamp01(Mathf.Sin(tt * 0.13f) * 2f), 0f);
            else if (rig.Head != null) rig.Head.localRotation = Quaternion.identity;
            if (rig.Wings.Count > 0)
            {
                // Wings flap whenever flying, otherwise for the first 0.6 s of every 7 s.
                var up = a.Flying || Mathf.Repeat(tt, 7f) < 0.6f;
                foreach (var (wing, sign) in rig.Wings)
                {
                    if (wing == null) continue;
                    wing.localRotation = Quaternion.Euler(0f, 0f, up ? sign * Mathf.Abs(Mathf.Sin(tt * 25f)) * 40f : 0f);
                }
            }
            if (rig.Model != null)
            {
                var hop = (a.Moving && a.Kind == "rabbit") ? Mathf.Abs(Mathf.Sin(tt * 8f)) * 0.06f : 0f; // rabbit hop
                if (a.Hurt && a.Moving) hop -= Mathf.Abs(Mathf.Sin(tt * rate * 0.5f)) * 0.03f; // limping: the model drags a little
                if (a.Lying) hop -= a.Sp.Size * a.Scale * 0.2f; // lying on the ground
                var swim = a.Kind == "goldfish" ? Mathf.Sin(tt * 5f) * 8f : 0f; // fish swish
                // The position is rebuilt from ModelPos every frame so the offsets never build up.
                rig.Model.localPosition = rig.ModelPos + new Vector3(0, hop, 0);
                // Only the goldfish's model rotation is touched. Other models keep theirs.
                if (swim != 0f) rig.Model.localRotation = Quaternion.Euler(0f, swim, 0f);
            }
        }

        /// <summary>A pet that follows the player immediately (appears just behind them and keeps pace).</summary>
        private void SpawnFollower(Species sp, string name, string role, string caseId, float scale = 1f, string petId = "", string look = "", string collar = "")
        {
            if (sp == null) return;
            FloorAt(Sod.Player.Position, 0.6f, out var me);
            var go = new GameObject("NewLife pet (with you): " + name);
            var a = MakeActor(sp, name, role, go, me - Vector3.forward * 1f, scale, look, collar);
            // Without an actor, the GameObject is destroyed so nothing is left behind.
            if (a == null) { Object.Destroy(go); return; }
            a.Follow = true; a.CaseId = caseId ?? ""; a.PetId = petId ?? "";
        }

        /// <summary>[F] on a stray or an orphan: it comes along (Tame) and becomes yours once you are
        /// home with it.</summary>
        private void AdoptIt(PetActor a)
        {
            if (a.Role == "stray" && a.Follow) return;   // already coming along
            Tame(a);
        }

        /// <summary>Take a stray home with you: it follows you until you take it home, where it's yours (if there's room on your list).</summary>
        private void Tame(PetActor a)
        {
            // Role stays "stray" with Follow set, which is how StrayFollowers and the pets windows
            // find it.
            a.Follow = true; a.Role = "stray"; a.Trust = 0f;
            var word = PetWord(a.Kind);
            var owned = OwnedCount; var cap = MaxPets;
            if (owned >= cap) Sod.Hud.Notify(cap == 0 ? Lang.F($"The stray {word} trusts you and follows you for a while. (Keeping pets is off in the settings: MaxPets.)")
                : Lang.F($"The stray {word} trusts you and follows you for a while. (You have {owned} pets – the most the settings allow.)"));
            else if (!Sod.Player.Home.IsValid) Sod.Hud.Notify(Lang.F($"The stray {word} trusts you and follows you. You need a home to keep it."));
            else Sod.Hud.Notify(Lang.F($"The stray {word} trusts you and follows you. Take it home to keep it."), NotifyStyle.Toast);
            // StrayFollowers takes one off per call, so the stray leaves after 180 calls unless it
            // is taken home.
            a.Leave = 180f;
            Mod.Log.Info("Pets: a stray " + a.Kind + " follows you");
        }

        /// <summary>A stray that has walked in behind you: you get to take it home, or it wanders off.</summary>
        private void StrayFollowers()
        {
            // The list is copied because Adopt and RemoveActors change _actors during the loop.
            foreach (var a in _actors.Where(x => x.Role == "stray" && x.Follow).ToList())
            {
                a.Leave--;
                var here = Sod.Player.Address; var home = Sod.Player.Home;
                // Adoption needs room on the list, being at home and no other window open.
                if (OwnedCount < MaxPets && home.IsValid && here.IsValid && here.Id == home.Id && !PopupBusy)
                {
                    // Only one stray is adopted per call, since each opens a window.
                    if (_petPopup == null || _petPopup.IsDone) { Adopt(a); return; }
                }
                if (a.Leave <= 0f)
                {
                    Sod.Hud.Notify(Lang.F($"The stray {PetWord(a.Kind)} lost interest and wandered off."));
                    RemoveActors(x => x == a);
                }
            }
        }

        private void Adopt(PetActor a)
        {
            // These values are copied first because the actor is removed before the naming window
            // answers.
            var sp = a.Sp;
            var adoptedScale = a.Scale;
            var adoptedLook = a.Look; var adoptedHurt = a.Hurt;
            var suggested = sp.Names[UnityEngine.Random.Range(0, sp.Names.Length)];
            RemoveActors(x => x == a);
            _petPopup = Sod.Hud.Prompt(Lang.F($"A new {PetWord(sp.Id)}"),
                Lang.F($"The stray {PetWord(sp.Id)} is home with you. What do you call it?"),
                name =>
                {
                    // A null name becomes empty. New pets start at hunger 80, except fish and
                    // pigeons, which start at 0.
                    ChangePets(p => p.Add(new PetState { Id = NewPetId(), Name = (name ?? "").Trim(), Kind = sp.Id, Scale = adoptedScale, Since = Sod.Time.Now.DayIndex, Look = adoptedLook, Hurt = adoptedHurt, Hunger = (sp.Id != "fish" && sp.Id != "pigeon") ? 80 : 0 }));
                    // An empty name falls back to the species word.
                    Sod.Hud.Notify(Lang.F($"{(string.IsNullOrWhiteSpace(name) ? PetWord(sp.Id) : name.Trim())} is your {PetWord(sp.Id)} now."));
                },
                suggested, () => { });
        }

        /// <summary>Opens the pets window, unless another window is already busy.</summary>
        private void ShowPetWindow()
        {
            if (PopupBusy || (_petPopup != null && !_petPopup.IsDone)) return;
            ShowYourPets();
        }

        /// <summary>The game's own window with each pet's choice spelled out as words, or the stray's chance to take it home.</summary>
        private void ShowYourPets()
        {
            var pets = MyPets;
            var stray = _actors.FirstOrDefault(x => x.Role == "stray" && x.Follow);
            if (pets.Count == 0)
            {
                var text2 = stray != null ? Lang.F($"A stray {PetWord(stray.Kind)} is following you. Take it home and it is yours.")
                    : Lang.T("You have no pet. Stray cats and dogs live on the streets: crouch next to one for a few seconds and it may follow you. Take it home to keep it.");
                if (MaxPets == 0) text2 += "\n" + Lang.T("Keeping pets is off in the settings (MaxPets).");
                _petPopup = Sod.Hud.Popup(Lang.T("Your pets"), text2, new[] { Lang.T("Close") }, _ => { });
                return;
            }
            // One pet gets its own window; several go on pages of three, so the game's own window
            // shows the whole list however many there are.
            if (pets.Count == 1) { ShowOnePet(pets[0].Id); return; }
            ShowPetPage(0);
        }

        private string PetLine(PetState p) => $"{p.Name} ({PetWord(p.Kind)}{(p.Sitting ? ", " + Lang.T("looking after") : "")}{(p.Hurt ? ", " + Lang.T("hurt") : "")}{(p.Sick ? ", " + Lang.T("ill") : "")}{(HasNeeds(p) && p.Hunger >= 80 ? ", " + Lang.T("hungry") : "")}) – {(p.Follows ? Lang.T("with you") : Lang.T("at home"))}";

        private void ShowPetPage(int page)
        {
            var pets = MyPets;
            // With no pets left, the empty-list window is shown instead.
            if (pets.Count == 0) { ShowPetWindow(); return; }
            // Rounds up: 7 pets give 3 pages.
            var pages = (pets.Count + PetsPerPage - 1) / PetsPerPage;
            // Wraps any page into range, negatives too: with 3 pages, 3 becomes 0 and -1 becomes
            // 2.
            page = ((page % pages) + pages) % pages;
            var row = pets.Skip(page * PetsPerPage).Take(PetsPerPage).ToList();
            var ids = row.Select(p => p.Id).ToList();
            var got = new List<string> { Lang.T("Close") };
            got.AddRange(row.Select(PetLine));
            // Button 0 is Close and buttons 1..ids.Count are the pets, so More… comes right after
            // them.
            var moreAt = got.Count;
            got.Add(Lang.T("More…"));
            var stray = _actors.FirstOrDefault(x => x.Role == "stray" && x.Follow);
            var text = Lang.F($"You have {OwnedCount} pets (the most you can keep: {MaxPets}).");
            // With more than one page, the text lists every pet so the whole list is visible from
            // any page.
            if (pages > 1) text += "\n" + string.Join("\n", pets.Select(PetLine));
            if (stray != null) text += "\n" + (pets.Count < MaxPets ? Lang.F($"A stray {PetWord(stray.Kind)} is following you. Take it home and it is yours.")
                : Lang.F($"A stray {PetWord(stray.Kind)} is following you, but you can't keep more pets."));
            var title = pages > 1 ? $"{Lang.T("Your pets")}  ({page + 1}/{pages})" : Lang.T("Your pets");
            _petPopup = Sod.Hud.Popup(title, text, got.ToArray(), i =>
            {
                if (i >= 1 && i <= ids.Count) { ShowOnePet(ids[i - 1]); return; }
                if (i == moreAt) ShowPetActions(page, pages);
            });
        }

        /// <summary>Bring them all in / send them all home, and next page, on their own window.</summary>
        private void ShowPetActions(int page, int pages)
        {
            var pets = MyPets;
            var home = Sod.Player.Home; var here = Sod.Player.Address;
            var atHome = home.IsValid && here.IsValid && home.Id == here.Id;
            var got = new List<string> { Lang.T("Close") };
            var loose = pets.Any(p => !p.Follows && (SpeciesOf(p.Kind)?.Roams ?? false));
            var bring = pets.Any(p => p.Follows);
            // -1 never matches a button, so choices not offered can't fire.
            int callAt = -1, sendAt = -1, nextAt = -1;
            if (loose) { callAt = got.Count; got.Add(Lang.T("All come with me")); }
            if (bring) { sendAt = got.Count; got.Add(Lang.T("All go home")); }
            if (pages > 1) { nextAt = got.Count; got.Add(Lang.T("Next pets")); }
            _petPopup = Sod.Hud.Popup(Lang.T("Your pets"), Lang.F($"You have {OwnedCount} pets (the most you can keep: {MaxPets})."), got.ToArray(), i =>
            {
                if (i == nextAt) { ShowPetPage(page + 1); return; }
                if (i == callAt)
                {
                    if (!atHome) { Sod.Hud.Notify(Lang.T("Go home to fetch your pets.")); return; }
                    ChangePets(l => { foreach (var p in l) if (SpeciesOf(p.Kind)?.Roams ?? false) p.Follows = true; });
                    _retryAt.Clear();
                    Sod.Hud.Notify(Lang.T("Your pets come with you."));
                }
                else if (i == sendAt) { ChangePets(l => { foreach (var p in l) p.Follows = false; }); _retryAt.Clear(); Sod.Hud.Notify(Lang.T("Your pets go home.")); }
            });
        }

        /// <summary>One pet on its own window: what it does, how to take it, leave it, and rename it.</summary>
        private void ShowOnePet(string id)
        {
            var p = PetById(id);
            if (p == null) return;
            var home = Sod.Player.Home; var here = Sod.Player.Address;
            var atHome = home.IsValid && here.IsValid && home.Id == here.Id;
            var where = p.Follows ? Lang.F($"{p.Name} is with you.") : Lang.F($"{p.Name} is at home.");
            // Clamped at 0, so an overdue pet shows "today".
            var left = Math.Max(0L, p.SitUntil - Sod.Time.Now.DayIndex);
            var since = p.Sitting
                ? " " + (left == 0 ? Lang.F($"You look after {p.Name} for {p.SitOwner}. Bring them back today – fed {p.SitFedDays} times so far.")
                    : Lang.F($"You look after {p.Name} for {p.SitOwner}. Bring them back in {left} day(s) – fed {p.SitFedDays} times so far."))
                : p.Since >= 0 ? Lang.F($" Yours for {Math.Max(0L, Sod.Time.Now.DayIndex - p.Since)} days.") : "";
            var look = LookWord(p.Look);
            if (look.Length > 0) since += "\n" + look + (p.Collar.Length > 0 ? ", " + Lang.F($"{CollarWord(p.Collar)} collar") : "");
            if (p.Hurt) since += "\n" + Lang.F($"{p.Name} is limping – the vet can help (pet shop).");
            var needs = NeedsText(p);
            if (needs.Length > 0) since += "\n" + needs;
            var acts = new List<(string what, Action act)>();
            acts.Add((p.Follows ? Lang.T("Stay at home") : Lang.T("Come with me"),
                () => { ChangePets(l => { var one = l.FirstOrDefault(x => x.Id == p.Id); if (one != null) one.Follows = !one.Follows; }); _retryAt.Clear(); }));
            var rest = new List<(string what, Action act)>();
            // A pet you're only looking after can't be renamed, let go, leashed or collared.
            if (!p.Sitting) rest.Add((Lang.T("Rename"), () => RenamePet(p.Id)));
            if (!p.Sitting) rest.Add((Lang.F($"Let {p.Name} go"), () => ConfirmPop(Lang.T("Let them go?"), Lang.F($"{p.Name} will leave and not come back. This cannot be undone."), Lang.F($"Let {p.Name} go"), Lang.T("Keep"),
                () => { ChangePets(l => l.RemoveAll(x => x.Id == p.Id)); RemoveActors(a => a.PetId == p.Id); Sod.Hud.Notify(Lang.F($"{p.Name} left.")); })));
            if (!p.Sitting && (p.Kind == "cat" || p.Kind == "dog") && HaveLeash)
                rest.Add((p.Leashed ? Lang.T("Take the leash off") : Lang.T("Put the leash on"), () => ChangePets(l => { var one = l.FirstOrDefault(x => x.Id == p.Id); if (one != null) one.Leashed = !one.Leashed; })));
            if (!p.Sitting && (p.Kind == "cat" || p.Kind == "dog"))
                rest.Add((Lang.T("Collars"), () => OfferCollar(p.Id)));
            if (!p.Sitting && (p.Kind == "cat" || p.Kind == "dog"))
            {
                acts.Add((Lang.T("Train…"), () => ShowTrain(p.Id)));
                // A copy, so the More… window gets this exact list.
                var more = rest.ToList(); // the other choices go behind More…
                acts.Add((Lang.T("More…"), () => ShowPetOtherActions(p.Id, more)));
            }
            else acts.AddRange(rest);
            acts.Add((Lang.T("Pet shop"), ShowPetShop));
            var labels = new List<string> { Lang.T("Close") };
            labels.AddRange(acts.Select(x => x.what));
            // Index 0 is Close, so choice i runs acts[i - 1].
            _petPopup = Sod.Hud.Popup(p.Sitting ? Lang.F($"{p.Name} – {p.SitOwner}'s {PetWord(p.Kind)}") : Lang.F($"{p.Name} – your {PetWord(p.Kind)}"), where + since, labels.ToArray(), i => { if (i >= 1 && i <= acts.Count) acts[i - 1].act(); });
        }

        /// <summary>A new name for one of your pets; an empty answer keeps the old one.</summary>
        private void RenamePet(string petId)
        {
            var p = PetById(petId);
            if (p == null) return;
            _petPopup = Sod.Hud.Prompt(Lang.F($"Rename {p.Name}"), Lang.F($"What do you call your {PetWord(p.Kind)}?"), name =>
            {
                if (string.IsNullOrWhiteSpace(name)) return;
                ChangePets(l => { var one = l.FirstOrDefault(x => x.Id == petId); if (one != null) one.Name = name.Trim(); });
                foreach (var a in _actors.Where(x => x.PetId == petId)) a.Name = name.Trim();
            }, p.Name, () => { });
        }

        /// <summary>A yes/no window; only yes runs <paramref name="onYes"/>.</summary>
        private void ConfirmPop(string title, string text, string yes, string no, Action onYes)
            => _petPopup = Sod.Hud.Confirm(title, text, ok => { if (ok) onYes(); }, yes, no);

        /// <summary>The collar choices: a pet without one gets the pet shop's offer, a pet with one
        /// can wear another colour or go without.</summary>
        private void OfferCollar(string petId)
        {
            var p = PetById(petId);
            if (p == null) return;
            if (p.Collar.Length == 0) { PickCollarColour(petId); return; }
            var keys = CollarColours.Select(c => c.Key).Where(k => k != p.Collar).Append("").ToList();
            PickFrom(Lang.T("Collars"), Lang.F($"{p.Name} wears a {CollarWord(p.Collar)} collar."),
                keys.Select(k => k.Length > 0 ? CollarWord(k) : Lang.T("No collar")).ToList(), n =>
                {
                    ChangePets(l => { var one = l.FirstOrDefault(x => x.Id == petId); if (one != null) one.Collar = keys[n]; });
                    RecolorActors(petId, keys[n]);
                });
        }

        /// <summary>The choices behind More… in the pet window.</summary>
        private void ShowPetOtherActions(string petId, List<(string what, Action act)> more)
        {
            var p = PetById(petId);
            if (p == null) return;
            PickFrom(Lang.F($"{p.Name} – your {PetWord(p.Kind)}"), "", more.Select(x => x.what).ToList(), i => more[i].act());
        }
    }
}
