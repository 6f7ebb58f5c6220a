/*
 * Runs the jobs that pets do in the world. Lost-pet posters go up on walls near the addresses
 * listed by PosterInfos and are read by looking at them. Wet paw prints follow pets indoors after
 * rain. Neighbours ask you to pet-sit once a day, and dogs guard you, your flat and sniff out
 * bodies. Posters and prints are kept in shared lists that cap and clean them up. Hour and
 * world-unload handlers are hooked in DeclarePetJobs, and UsefulPetsTick throttles the dog and
 * sitting checks to one pass every two seconds.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using BepInEx;
using HarmonyLib;
using SodApi;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace NewLife
{
    public sealed partial class Plugin : SodPlugin<Plugin>
    {
        // ── pets ──────────────────────────────────────────────────

        private void Posters(Vector3 me)
        {
            // _posterInfo is rebuilt on every call, so a key that has left the list has its
            // posters destroyed and dropped from both _posters and _posterList before new ones are
            // placed.
            _posterInfo = PosterInfos();
            foreach (string key in _posters.Keys.Where(k => !_posterInfo.Any(p => p.Item1 == k)).ToList())
            {
                foreach (GameObject poster in _posters[key])
                {
                    try
                    {
                        if (poster != null)
                            UnityEngine.Object.Destroy(poster);
                    }
                    catch
                    {
                    }
                }
                _posters.Remove(key);
                _posterList.RemoveAll(p => p.Item2 == key);
            }

            foreach (var info in _posterInfo)
            {
                // A key that already has an entry in _posters is skipped. Both addresses of one
                // info are still tried in the inner loop, because the check is made only once,
                // before it.
                if (_posters.ContainsKey(info.Item1))
                    continue;
                foreach (int addressId in new[] { info.Item5, info.Item6 })
                {
                    Vector3? anchor = Anchor(AddressById(addressId).Native);
                    if (!anchor.HasValue)
                        continue;
                    // 2025 is 45 squared, so posters go up only around addresses within 45 m of
                    // the player.
                    if ((anchor.Value - me).sqrMagnitude > 2025f)
                        continue;
                    PutUpPosters(info.Item1, info.Item2, anchor.Value);
                }
            }
        }

        /// <summary>
        /// Builds the list for the key on first use. It places at most two posters per call, on
        /// walls within 30 m of near, and only while the player is on the street.
        /// </summary>
        private void PutUpPosters(string key, string kind, Vector3 near)
        {
            List<GameObject> list;
            if (!_posters.TryGetValue(key, out list))
                _posters[key] = list = new List<GameObject>();
            // The cap of four is checked once on entry, while the per-call limit of two is counted
            // below.
            if (list.Count >= 4)
                return;

            object location = Native.Get(Player.Instance, "currentGameLocation");
            if (location == null || !Sod.Player.IsOnStreet)
                return;

            // Shuffling and taking 40 points keeps the raycast count bounded and spreads posters
            // over different walls on each pass.
            List<Vector3> spots = FreePoints(location, 0.2f, near, 30f, 0.35f)
                .Select(f => f.Item1)
                .OrderBy(_ => UnityEngine.Random.value)
                .Take(40)
                .ToList();

            // Any kind other than "dog" gets the cat poster texture.
            Texture2D texture = PetModels.Icon(kind == "dog" ? "poster_dog" : "poster_cat")?.texture;
            if (texture == null)
                return;

            int placed = 0;
            foreach (Vector3 spot in spots)
            {
                if (placed >= 2)
                    return;
                foreach (Vector3 dir in new[] { Vector3.forward, Vector3.back, Vector3.left, Vector3.right })
                {
                    RaycastHit hit;
                    // Casts from 1.5 m above the point in four horizontal directions, up to 2.5 m,
                    // on all layers, ignoring triggers. The first direction that hits a usable
                    // wall wins because of the break below.
                    if (!Physics.Raycast(spot + Vector3.up * 1.5f, dir, out hit, 2.5f, -1, QueryTriggerInteraction.Ignore))
                        continue;
                    // A normal with |y| above 0.2 is floor, ceiling or a slope rather than a wall.
                    // A hit with an attached rigidbody is a movable object and is also skipped.
                    if (Mathf.Abs(hit.normal.y) > 0.2f || hit.collider == null || hit.collider.attachedRigidbody != null)
                        continue;
                    Vector3 point = hit.point;
                    // 9 is 3 squared, so no two posters of any key stand within 3 m of each other.
                    if (_posterList.Any(x => x.Item1 != null && (x.Item1.transform.position - point).sqrMagnitude < 9f))
                        continue;

                    GameObject poster = GameObject.CreatePrimitive(PrimitiveType.Quad);
                    poster.name = "NewLife poster " + key;
                    Collider collider = poster.GetComponent<Collider>();
                    // The quad's collider is removed so that the poster blocks nothing and later
                    // raycasts here pass through it.
                    if (collider != null)
                        UnityEngine.Object.Destroy(collider);
                    // The 1 cm push along the normal keeps the quad off the wall surface. The
                    // random roll of up to 4 degrees makes posters look hand-hung.
                    poster.transform.position = hit.point + hit.normal * 0.01f;
                    poster.transform.rotation = Quaternion.LookRotation(-hit.normal, Vector3.up) * Quaternion.Euler(0f, 0f, UnityEngine.Random.Range(-4f, 4f));
                    poster.transform.localScale = new Vector3(0.32f, 0.42f, 1f);

                    Material source = PetModels.Get("pawprint")?.Material ?? PetModels.Get("cat")?.Material;
                    MeshRenderer renderer = poster.GetComponent<MeshRenderer>();
                    if (source != null && renderer != null)
                    {
                        // The source material is copied so that setting the poster texture does
                        // not change the pawprint or cat models sharing it. The texture is set on
                        // every one of the three property names the shader has.
                        Material material = new Material(source) { name = "NewLife poster" };
                        foreach (string prop in new[] { "_BaseColorMap", "_MainTex", "_BaseMap" })
                        {
                            if (material.HasProperty(prop))
                                material.SetTexture(prop, texture);
                        }
                        renderer.sharedMaterial = material;
                    }

                    PetModels.MatchUnder(poster, spot);
                    list.Add(poster);
                    _posterList.Add((poster, key));
                    placed++;
                    // _postersUp counts every poster ever placed and is not lowered when posters
                    // are destroyed, whereas _posterList holds only the live ones.
                    _postersUp++;
                    break;
                }
            }
        }

        /// <summary>
        /// Returns Item3 and Item4 of the info for the first live poster in a thin cylinder along
        /// the camera view, 0.2 to 3 m ahead and within 0.3 m of the line. For example, a poster 2
        /// m ahead and 0.2 m off-axis matches. It returns null when no poster matches or the key
        /// has gone from _posterInfo.
        /// </summary>
        private (string, string)? LookedAtPoster()
        {
            Camera cam = Camera.main;
            if (cam == null || _posterList.Count == 0)
                return null;

            Vector3 eye = cam.transform.position;
            Vector3 forward = cam.transform.forward;
            foreach (var (poster, key) in _posterList)
            {
                if (poster == null)
                    continue;
                Vector3 offset = poster.transform.position - eye;
                float along = Vector3.Dot(offset, forward);
                if (along < 0.2f || along > 3f)
                    continue;
                if ((offset - forward * along).magnitude > 0.3f)
                    continue;
                var info = _posterInfo.FirstOrDefault(p => p.Item1 == key);
                if (info.Item1 != null)
                    return (info.Item3, info.Item4);
            }
            return null;
        }

        /// <summary>
        /// Drops alternating left and right prints behind following pets, only indoors and only
        /// within 120 s of being outside in wetness above 0.3.
        /// </summary>
        private void PawPrints(PetActor actor)
        {
            if (actor.Root == null || ((actor.Role != "mine" && actor.Role != "lost" && actor.Role != "orphan") || !actor.Follow))
                return;

            float now = Time.realtimeSinceStartup;
            bool outside = Sod.Player.IsOnStreet;
            float wetness = 0f;
            try
            {
                wetness = Sod.World.Wetness;
            }
            catch
            {
            }

            if (outside)
            {
                if (wetness > 0.3f)
                    actor.WetUntil = now + 120f;
                // Outside, LastPrint is kept at the pet's position, so the first print indoors
                // measures its step from the door rather than from an old spot.
                actor.LastPrint = actor.Root.transform.position;
                return;
            }
            if (now > actor.WetUntil)
                return;

            Vector3 pos = actor.Root.transform.position;
            // 0.1444 is 0.38 squared, so a print is laid about every 38 cm of movement.
            if ((pos - actor.LastPrint).sqrMagnitude < 0.1444f)
                return;
            Vector3 step = pos - actor.LastPrint;
            step.y = 0f;
            actor.LastPrint = pos;

            Vector3 floor;
            if (step.sqrMagnitude < 0.0001f || !FloorAt(pos + Vector3.up * 0.3f, 0.5f, out floor))
                return;

            // PrintSide flips between 1 and -1. Its starting value of 0 would stay 0 when negated,
            // so it is forced to 1.
            actor.PrintSide = -actor.PrintSide;
            if (actor.PrintSide == 0)
                actor.PrintSide = 1;

            // The prints are offset sideways by 5 cm, scaled by the pet's Scale but never below
            // half. Their size is 0.07 scaled by Size*Scale relative to 0.5, clamped to 0.6–1.6,
            // so Size 0.5 and Scale 1 give 0.07.
            Vector3 side = Vector3.Cross(Vector3.up, step.normalized) * 0.05f * actor.PrintSide * Mathf.Max(0.5f, actor.Scale);
            GameObject print = PetModels.Build("pawprint", 0.07f * Mathf.Clamp(actor.Sp.Size * actor.Scale / 0.5f, 0.6f, 1.6f), null, "paw print", false);
            if (print == null)
                return;

            print.transform.position = floor + side + Vector3.up * 0.004f;
            print.transform.rotation = Quaternion.LookRotation(step.normalized, Vector3.up);
            PetModels.MatchUnder(print, floor);
            _prints.Add((print, now));
            // Keeps at most 160 prints by destroying the oldest, since prints are appended in time
            // order.
            if (_prints.Count > 160)
            {
                try
                {
                    if (_prints[0].Item1 != null)
                        UnityEngine.Object.Destroy(_prints[0].Item1);
                }
                catch
                {
                }
                _prints.RemoveAt(0);
            }
        }

        private string StoriesLine()
        {
            // The wetness value is read only when the world is ready, and is shown as 0 otherwise.
            return $"  stories: orphans helped {_orphansHelped}, parrot talks {_parrotTalks}, guard dogs met {_guardsMet}, city lost pets {LostInCity.Count} ({string.Join(", ", LostInCity.Select(l => l.Name + " at " + l.PlaceName + (l.Follows ? ", with you" : "")))}), posters up {_postersUp}, paw prints {_prints.Count}, wetness {(Sod.Game.IsWorldReady ? Sod.World.Wetness : 0f):0.00}\n";
        }

        private void DeclarePetJobs()
        {
            // Hours replayed as catch-up are ignored, so skipping time cannot make several sitting
            // offers at once.
            Sod.Time.HourChanged += t =>
            {
                if (!t.IsCatchUp)
                    PetSittingHour(t.Current.Hour);
            };
            Sod.Game.WorldUnloaded += _ =>
            {
                // Guard cooldowns, sniffed bodies and the scent target hold citizen ids from the
                // unloaded world, so they are cleared with it.
                _guardedAt.Clear();
                _sniffed.Clear();
                _scent = CitizenRef.None;
            };
        }

        /// <summary>Now and then, at 10 in the morning, a neighbour who goes away for a few days asks
        /// you to look after their pet. It lives with you until they are back; bring it home then
        /// (SittingReturn) for the pay.</summary>
        private void PetSittingHour(int hour)
        {
            // The offer comes only when the pets option is on and the world and player are ready.
            if (hour != 10 || _petsOn == null || !_petsOn.Value || _pets == null || !Sod.Game.IsWorldReady || !Sod.Player.IsReady) return;
            var home = Sod.Player.Home;
            // One sitting job at a time, only with a home and room on your list, one day in six.
            if (!home.IsValid || OwnedCount >= MaxPets || MyPets.Any(p => p.Sitting) || PopupBusy || UnityEngine.Random.value > 1f / 6f) return;
            // The list of indoor residences is built once and then reused on later calls.
            _residences ??= [.. SodApi.Sod.World.Addresses.Where(a => { try { return a != null && a.residence != null && !a.isOutside; } catch { return false; } })];
            // Neighbours in your own building first, then anyone in the city.
            var asks = _residences.Where(a => a.id != home.Id && !PetAway(a.id) && HomePetOf(a) != null && Sod.World.Residents((AddressRef)a).Count > 0)
                .OrderBy(a => ((AddressRef)a).Building.Id == home.Building.Id ? 0 : 1).ThenBy(_ => UnityEngine.Random.value).FirstOrDefault();
            if (asks == null) return;
            var pet = HomePetOf(asks).Value;
            string owner = Sod.World.Residents((AddressRef)asks)[0].DisplayName() ?? Lang.T("A neighbour");
            // Random.Range with ints excludes the upper bound, so days is 2 to 4, and pay is 25
            // per day, for example 3 days give 75.
            int days = UnityEngine.Random.Range(2, 5), pay = 25 * days;
            _petPopup = Sod.Hud.Confirm(Lang.T("Pet sitting"),
                Lang.F($"{owner} ({asks.name}) is away for {days} days. Could you look after {pet.Name} the {PetWord(pet.Kind.Id)}? Feed them every day – {pay} Crows when you bring them back."),
                ok =>
                {
                    if (!ok) return;
                    // The sitting pet is a copy of the neighbour's home pet. SitUntil is today's
                    // day index plus the days, and SittingReturn reads these fields later.
                    ChangePets(l => l.Add(new PetState { Id = NewPetId(), Kind = pet.Kind.Id, Name = pet.Name, Scale = pet.Scale, Look = pet.Loadout, Collar = pet.Custom,
                        Sitting = true, SitHome = asks.id, SitUntil = Sod.Time.Now.DayIndex + days, SitPay = pay, SitOwner = owner }));
                    _retryAt.Clear();
                    Sod.Hud.Notify(Lang.F($"{pet.Name} moves in with you until {owner} is back."), NotifyStyle.Success);
                    Mod.Log.Info($"Pets: sitting {pet.Name} for {owner} ({days} days, {pay} Crows)");
                }, Lang.T("Yes, bring them over"), Lang.T("Sorry, not now"));
        }

        private void UsefulPetsTick(Vector3 me)
        {
            // The three jobs run at most every 2 s. Each has its own try, so one that throws does
            // not skip the others, and _usefulInfo keeps the message of the last one to fail.
            if (Time.realtimeSinceStartup < _usefulCheck)
                return;
            _usefulCheck = Time.realtimeSinceStartup + 2f;
            try
            {
                GuardDog(me);
            }
            catch (Exception e)
            {
                _usefulInfo = "guard: " + e.Message;
            }
            try
            {
                SnifferDog(me);
            }
            catch (Exception e)
            {
                _usefulInfo = "sniffer: " + e.Message;
            }
            try
            {
                SittingReturn();
            }
            catch (Exception e)
            {
                _usefulInfo = "sitting: " + e.Message;
            }
        }

        private PetActor DogWithMe()
        {
            // Picks the first spawned dog of yours that is following you, or null. Guarding and
            // sniffing both act through this dog.
            return _actors.FirstOrDefault(a => a.Role == "mine" && a.Follow && a.Kind == "dog" && a.Root != null);
        }

        private void GuardDog(Vector3 me)
        {
            float now = Time.realtimeSinceStartup;
            // The home guard is the first of your dogs that is not following you. Residents of the
            // flat and your partner are not treated as intruders.
            PetState homeDog = MyPets.FirstOrDefault(p => p.Kind == "dog" && !p.Follows);
            AddressRef home = Sod.Player.Home;
            if (homeDog != null && home.IsValid)
            {
                var residents = new HashSet<int>(Sod.World.Residents(home).Where(h => h != null).Select(h => h.humanID));
                int partnerId = PartnerRef.IsValid ? PartnerRef.Id : int.MinValue;
                foreach (Human intruder in Sod.World.CitizensIn(home, false))
                {
                    if (intruder == null || !intruder.IsAlive() || residents.Contains(intruder.humanID) || intruder.humanID == partnerId)
                        continue;
                    // Each intruder triggers at most once per 600 s. _guardedAt is also used for
                    // street watchers below, so a warning from either part restarts the same
                    // per-citizen timer.
                    if (_guardedAt.TryGetValue(intruder.humanID, out float last) && now - last < 600f)
                        continue;
                    _guardedAt[intruder.humanID] = now;

                    PetActor actor = _actors.FirstOrDefault(a => a.PetId == homeDog.Id && a.Root != null);
                    if (actor != null)
                    {
                        actor.Barks = 4;
                        actor.NextSound = 0f;
                        actor.Alerted = true;
                        PetSay(actor, "growl", 15f, 0.9f);
                    }

                    AddressRef here = Sod.Player.Address;
                    // If you are elsewhere, the notice warns that someone is in your flat. If you
                    // are at home, it just reports the bark.
                    if (!here.IsValid || here.Id != home.Id)
                        Sod.Hud.Notify(Lang.F($"{homeDog.Name} is barking at home – {intruder.DisplayName()} is in your flat!"), NotifyStyle.Warning, default(Audience));
                    else
                        Sod.Hud.Notify(Lang.F($"{homeDog.Name} barks at {intruder.DisplayName()}."), NotifyStyle.Info, default(Audience));

                    try
                    {
                        // The flee order is given only when citizen AI runs on this side, and a
                        // failure there does not stop the log line.
                        if (Sod.Citizens.IsAiRunningHere)
                            CitizenOrders.Flee((CitizenRef)intruder, Sod.Player.Citizen, null);
                    }
                    catch
                    {
                    }
                    Mod.Log.Info($"Pets: {homeDog.Name} barked at {intruder.DisplayName()} in your flat");
                }
            }

            PetActor dog = DogWithMe();
            if (dog == null)
                return;
            // On the street, the following dog growls at each living citizen aware of you within
            // 18 m, at most once per 120 s for each of them.
            foreach (CitizenRef watcher in Sod.Citizens.WhoIsAwareOf(Sod.Player.Citizen))
            {
                Human human = watcher.Native;
                if (human == null || !human.IsAlive())
                    continue;
                if ((human.transform.position - me).magnitude > 18f)
                    continue;
                if (_guardedAt.TryGetValue(human.humanID, out float last) && now - last < 120f)
                    continue;
                _guardedAt[human.humanID] = now;
                dog.SoundCd = 0f;
                PetSay(dog, "growl", 15f, 1f);
                dog.Barks = 2;
                dog.NextSound = 0.8f;
                Face(dog, human.transform.position - dog.Root.transform.position, 1f, 720f);
                Sod.Hud.Notify(Lang.F($"{dog.Name} growls – {human.DisplayName()} is after you."), NotifyStyle.Warning, default(Audience));
            }
        }

        private void SnifferDog(Vector3 me)
        {
            PetActor dog = DogWithMe();
            float now = Time.realtimeSinceStartup;
            if (dog == null)
                return;

            // A new body is looked for only when no sniff is running and the player is inside. It
            // is the first dead citizen not yet sniffed within 12 m and 2.5 m vertically, and it
            // is marked so that it is found only once.
            if (dog.SniffT <= 0f && Sod.Player.IsInside)
            {
                foreach (Citizen body in Sod.World.Citizens)
                {
                    if (body == null || !body.isDead || _sniffed.Contains(body.humanID))
                        continue;
                    Vector3 pos = body.transform.position;
                    if ((pos - me).magnitude > 12f || Mathf.Abs(pos.y - me.y) > 2.5f)
                        continue;

                    _sniffed.Add(body.humanID);
                    dog.SniffAt = pos;
                    // 12 s is the sniff budget that SniffMove counts down, first walking and then
                    // sniffing.
                    dog.SniffT = 12f;
                    dog.Moving = true;
                    Sod.Hud.Notify(Lang.F($"{dog.Name} has found something – follow them!"), NotifyStyle.Info, default(Audience));
                    try
                    {
                        MurderPlanInfo plan = Sod.Murders.Current;
                        // A known murder plan with a valid killer sets that killer as the scent
                        // for 1800 s. The scent is kept across later calls until it expires or the
                        // world unloads.
                        if (plan.IsKnown && plan.Killer.IsValid && (!plan.Victim.IsValid || plan.Victim.Id == body.humanID || body.isDead))
                        {
                            _scent = plan.Killer;
                            _scentUntil = now + 1800f;
                        }
                    }
                    catch
                    {
                    }
                    break;
                }
            }

            // The dog growls at the scent target when they come within 12 m of it, at most once
            // per 300 s.
            if (_scent.IsValid && now < _scentUntil && now > _scentGrowlAt)
            {
                Human suspect = _scent.Native;
                if (suspect != null && suspect.IsAlive() && (suspect.transform.position - dog.Root.transform.position).magnitude < 12f)
                {
                    _scentGrowlAt = now + 300f;
                    PetSay(dog, "growl", 14f, 1f);
                    dog.Barks = 3;
                    dog.NextSound = 0.6f;
                    Face(dog, suspect.transform.position - dog.Root.transform.position, 1f, 720f);
                    Sod.Hud.Notify(Lang.F($"{dog.Name} growls at {suspect.DisplayName()} – the scent from the body!"), NotifyStyle.Warning, default(Audience));
                    Mod.Log.Info("Pets: sniffer dog growled at the scent (" + suspect.DisplayName() + ")");
                }
            }
        }

        /// <summary>
        /// Moves the dog to SniffAt at up to 3.2 m/s while SniffT is above 4. It then stands and
        /// sniffs for the last 4 s, barking once under 1.5 s remain. For example, 10 m of walking
        /// takes about 3.1 s of the 12.
        /// </summary>
        private void SniffMove(PetActor actor, float dt)
        {
            Transform root = actor.Root.transform;
            Vector3 pos = root.position;
            Vector3 toward = actor.SniffAt - pos;
            toward.y = 0f;
            float dist = toward.magnitude;
            actor.SniffT -= dt;

            if (dist > 0.7f && actor.SniffT > 4f)
            {
                actor.Moving = true;
                Vector3 next;
                if (TryStep(actor, pos, pos + toward / dist * Mathf.Min(dist, 3.2f * dt), false, dt, out next))
                {
                    root.position = next;
                    Face(actor, toward, dt, 540f);
                    // While steps succeed, SniffT is held at 4.2 or more, so a long walk never
                    // runs the timer out before the sniffing phase.
                    if (actor.SniffT < 4.2f)
                        actor.SniffT = 4.2f;
                    return;
                }
                // A blocked step cuts straight to the 4 s sniffing phase where the dog stands.
                actor.SniffT = Mathf.Min(actor.SniffT, 4f);
            }

            actor.Moving = false;
            if (actor.SniffT > 4f)
                actor.SniffT = 4f;
            // EatT is kept positive during sniffing and reset to 0 with SniffT when the timer runs
            // out.
            actor.EatT = Mathf.Max(actor.EatT, 0.1f);
            if (actor.SoundCd <= 0f)
            {
                // Sounds play every 1.4 s.
                PetSay(actor, actor.SniffT < 1.5f ? "bark" : "sniff", 14f, 0.8f);
                actor.SoundCd = 1.4f;
            }
            actor.SoundCd -= dt;
            if (actor.SniffT <= 0f)
            {
                actor.EatT = 0f;
                actor.SniffT = 0f;
            }
        }

        private void CalmedByCat(PetActor actor)
        {
            if (actor.Kind != "cat" || actor.Role != "mine")
                return;
            // _calmAt is shared by all cats, so the calming happens at most once a minute
            // whichever cat triggers it.
            if (Time.realtimeSinceStartup - _calmAt < 60f)
                return;
            _calmAt = Time.realtimeSinceStartup;
            try
            {
                // The heal is 6% of max health but at least 1, so max health 100 heals 6. It is
                // applied only when below max, while the purr message shows either way.
                float amount = Mathf.Max(1f, Sod.Player.MaxHealth * 0.06f);
                if (Sod.Player.Health < Sod.Player.MaxHealth)
                    Sod.Player.Heal(amount);
                PetSays(Lang.F($"{actor.Name} purrs. You feel calmer."));
            }
            catch
            {
            }
        }
    }
}
