/*
 * Links the plugin's client cases to the game's case board and objectives, and hangs chandeliers
 * in churches. When a case is judged, the event is matched back to an open client case by its
 * board name, which is then solved or failed according to a boolean found by reflection. Closing a
 * case rewrites its board note. Objectives are declared once and added per case kind with the case
 * id as an argument. Completing one routes back to its case by that id, and EndCaseObjectives
 * completes or cancels them the same way. Church lighting samples a room's floor nodes, picks
 * spaced spots, raycasts to the ceiling, and builds chandelier, chain and light under one root per
 * address.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Unity.IL2CPP;
using BepInEx.Unity.IL2CPP.Utils;
using Il2CppInterop.Runtime;
using UnityEngine;
using UnityEngine.UI;
using SodApi;

namespace NewLife
{
    public sealed partial class Plugin : SodPlugin<Plugin>
    {
        // ================================================================
        //  Case board.
        // ================================================================

        private void DeclareCaseBoardEvents()
        {
            // The handler runs on the engine context. It does not use known properties of the
            // event. Instead it reads every non-indexed property by reflection, and a getter that
            // throws counts as null.
            Sod.Cases.Judged.Subscribe(e =>
            {
                try
                {
                    var vals = e.GetType().GetProperties().Where(p => p.GetIndexParameters().Length == 0)
                        .Select(p => { object v; try { v = p.GetValue(e); } catch { v = null; } return (p.Name, v); }).ToList();
                    Mod.Log.Info("Case board: judged – " + string.Join(", ", vals.Select(p => $"{p.Name}={p.v}")));
                    // Candidate names are string values or, for other values, their native "name".
                    // Empty results are dropped.
                    var names = vals.Select(p => p.v as string ?? Native.Get(p.v, "name") as string)
                        .Where(s => !string.IsNullOrEmpty(s)).ToList();
                    // A name starting with "Client: " (or its translation) wins. Otherwise the
                    // first name equal to an open case's BoardName is used, which is only tried
                    // when an office exists.
                    string found = names.FirstOrDefault(s => s.StartsWith("Client: ") || s.StartsWith(Lang.T("Client: ")))
                        ?? names.FirstOrDefault(s => HasOffice && OpenCases().Any(x => x.BoardName == s));
                    // The outcome is the first bool property whose name matches one of these
                    // words. With no such property it stays null, neither branch below runs, and
                    // the case stays open.
                    bool? ok = vals.Where(p => p.v is bool && Regex.IsMatch(p.Name, "correct|success|solved|passed|right", RegexOptions.IgnoreCase))
                        .Select(p => (bool?)p.v).FirstOrDefault();
                    if (found == null || !HasOffice) return;
                    // In a shared agency only the session authority applies the judgement, so it
                    // takes effect once.
                    if (SharedAgency && !Sod.Session.IsAuthority) return;
                    var c = OpenCases().FirstOrDefault(x => CaseBoardName(x) == found);
                    if (c == null) return;
                    // The negation of this flag is passed as SolveCase's last argument. That
                    // argument is true when the case has no BoardName of its own.
                    bool own = !string.IsNullOrEmpty(c.BoardName);
                    // A wrong judgement fails the case with -10 and the "judged wrong" reason.
                    if (ok == true) SolveCase(c, Lang.F($"The case is judged: you named {c.TargetName}'s killer."), null, !own);
                    else if (ok == false) FailCase(c, -10, Lang.F($"The case was judged wrong – {c.ClientName} goes elsewhere."),
                        Lang.T("judged wrong"));
                }
                catch (Exception ex) { Mod.Log.Warning("Case board: judged: " + ex.Message); }
            }, Run.Engine);
        }

        private void CloseOnCaseBoard(ClientCase c)
        {
            // Only cases that were put on the board have a note to rewrite.
            if (!c.OnBoard) return;
            try
            {
                // "done" gives "SOLVED" and "failed" gives "CLOSED – failed or dropped". Any other
                // status is shown raw, so "expired" gives "CLOSED – expired".
                string state = c.Status == "done" ? "SOLVED" : Lang.T("CLOSED – ") + (c.Status == "failed" ? Lang.T("failed or dropped") : c.Status);
                // Rewrites the note under the case's NoteKey with the state in both title and
                // body. A failure is only logged.
                Sod.Cases.Note(NoteKey(c), (LocalizedText)(CaseShort(c) + " – " + state),
                    (LocalizedText)(state + ".\n" + CaseText(c) + Lang.T("\nYou can close this case on your board.")));
                Mod.Log.Info("Case board: '" + BoardTitle(c) + "' marked " + state);
            }
            catch (Exception e) { Mod.Log.Warning("Case board: note update failed: " + e.Message); }
        }

        /// <summary>
        /// Builds diagnostic text for the board state.
        /// </summary>
        private string DumpCaseBoard()
        {
            var sb = new StringBuilder("== Case board\n");
            // An exception is appended as "<message>" rather than thrown, so the lines written
            // before it are kept.
            try
            {
                sb.AppendLine($"  active case: {Native.Get(Sod.Cases.Current, "name") ?? "-"}, cases: {Sod.Cases.Active.Count} active, {Sod.Cases.Archived.Count} archived");
                // Each office case also reports whether the board can still find it by its board
                // name.
                if (HasOffice) foreach (var c in _office.Value.Cases)
                    sb.AppendLine($"  {BoardTitle(c)}: {c.Status}, on board {c.OnBoard}, found {Sod.Cases.Find(CaseBoardName(c)) != null}");
            }
            catch (Exception e) { sb.AppendLine("  <" + e.Message + ">"); }
            return sb.ToString();
        }

        // ============================================================ client requests

        private IEnumerable<ObjectiveDef> CaseObjectiveDefs => new[] { _objFind, _objGo, _objGoWork, _objAsk, _objItem, _objCatch, _objKiller, _objVictim, _objFamily, _objPet, _objPetHome }.Where(d => d != null);

        private void DeclareCaseObjectives()
        {
            try
            {
                // Each text's {0} is filled from the text argument given to AddOnceTo. Only the
                // definitions ending in Pointer() are declared with Pointer().
                _objFind = Mod.Objectives.Define("req-find").Text(Lang.TL("Find {0} and talk to them")).Icon(InterfaceControls.Icon.businessCard);
                _objGo = Mod.Objectives.Define("req-go").Text(Lang.TL("Go to {0}")).Icon(InterfaceControls.Icon.home).Pointer();
                _objGoWork = Mod.Objectives.Define("req-go-work").Text(Lang.TL("See where they work: {0}")).Icon(InterfaceControls.Icon.home).Pointer();
                _objAsk = Mod.Objectives.Define("req-ask").Text(Lang.TL("Ask people who know {0}")).Icon(InterfaceControls.Icon.businessCard);
                _objItem = Mod.Objectives.Define("req-item").Text(Lang.TL("Find the {0}")).Icon(InterfaceControls.Icon.image);
                _objCatch = Mod.Objectives.Define("req-catch").Text(Lang.TL("Catch {0} with their lover")).Icon(InterfaceControls.Icon.image);
                _objKiller = Mod.Objectives.Define("req-killer").Text(Lang.TL("Name {0}'s killer on the resolve form")).Icon(InterfaceControls.Icon.businessCard);
                _objFamily = Mod.Objectives.Define("req-family").Text(Lang.TL("Meet {0}, who hired you")).Icon(InterfaceControls.Icon.home).Pointer();
                _objVictim = Mod.Objectives.Define("req-victim").Text(Lang.TL("Find {0}")).Icon(InterfaceControls.Icon.businessCard);
                _objPet = Mod.Objectives.Define("req-pet").Text(Lang.TL("Find the lost pet: {0}")).Icon(InterfaceControls.Icon.image);
                _objPetHome = Mod.Objectives.Define("req-pet-home").Text(Lang.TL("Take it home: {0}")).Icon(InterfaceControls.Icon.home).Pointer();
                // Only these five get the completion handler, and each of them is added with a
                // TalkTo or ReachAddress goal. Manual objectives and the family stop do not
                // advance a case through this handler.
                foreach (var d in new[] { _objFind, _objGo, _objGoWork, _objVictim, _objPetHome }) d.OnCompleted(OnRequestObjectiveDone, Run.Engine);
                Mod.Log.Info("Objectives: client request objectives declared");
            }
            catch (Exception e) { Mod.Log.Warning("Objectives: couldn't declare: " + e.Message); }
        }

        /// <summary>
        /// Linear scan of all world addresses. An unknown id, such as -1, yields AddressRef.None.
        /// </summary>
        private static AddressRef AddressById(int id)
        {
            foreach (var a in Sod.World.Addresses) if (a != null && a.id == id) return a;
            return AddressRef.None;
        }

        private void AddCaseObjectives(Case board, ClientCase c)
        {
            // _objFind is the first definition set, so a null here means declaration failed before
            // any objective existed.
            if (board == null || _objFind == null) return;
            try
            {
                // The case id is passed last on every call. The handlers below find the case by
                // comparing an objective's Args[1] with c.Id. A kind not listed here adds nothing.
                switch (c.Kind)
                {
                    case "find":
                        _objFind.AddOnceTo(board, ObjectiveGoal.TalkTo((CitizenRef)c.TargetId), c.TargetName, c.Id);
                        break;
                    case "visit":
                        _objGo.AddOnceTo(board, ObjectiveGoal.ReachAddress(AddressById(c.AddressId)), c.AddressName, c.Id);
                        break;
                    case "ask":
                        _objAsk.AddOnceTo(board, ObjectiveGoal.Manual, c.TargetName, c.Id);
                        break;
                    case "item":
                        _objGo.AddOnceTo(board, ObjectiveGoal.ReachAddress(AddressById(c.AddressId)), c.AddressName, c.Id);
                        _objItem.AddOnceTo(board, ObjectiveGoal.Manual, c.ItemName + " (" + c.ClientName + "'s)", c.Id);
                        break;
                    case "background":
                        _objGo.AddOnceTo(board, ObjectiveGoal.ReachAddress(AddressById(c.HomeId)), Lang.F($"{c.TargetName}'s home, {c.HomeName}"), c.Id);
                        // A negative WorkId means there is no workplace stop. The completion
                        // handler then solves on the home visit alone.
                        if (c.WorkId >= 0) _objGoWork.AddOnceTo(board, ObjectiveGoal.ReachAddress(AddressById(c.WorkId)), c.WorkName, c.Id);
                        break;
                    case "affair":
                        _objCatch.AddOnceTo(board, ObjectiveGoal.Manual, c.TargetName, c.Id);
                        break;
                    case "murder":
                        FamilyObjective(board, c);
                        _objKiller.AddOnceTo(board, ObjectiveGoal.Manual, c.TargetName, c.Id);
                        break;
                    case "burglary":
                        _objGo.AddOnceTo(board, ObjectiveGoal.ReachAddress(AddressById(c.AddressId)), c.AddressName, c.Id);
                        // A burglary can be open without a known thief; in that case only the
                        // address is a goal.
                        if (c.TargetId >= 0) _objFind.AddOnceTo(board, ObjectiveGoal.TalkTo((CitizenRef)c.TargetId), c.TargetName, c.Id);
                        break;
                    case "pet":
                        _objGo.AddOnceTo(board, ObjectiveGoal.ReachAddress(AddressById(c.AddressId)), c.AddressName, c.Id);
                        _objPet.AddOnceTo(board, ObjectiveGoal.Manual, c.PetName + " (" + PetWord(c.PetKind) + ")", c.Id);
                        // The take-home step exists only when the pet follows the player.
                        if (c.PetFollows) _objPetHome.AddOnceTo(board, ObjectiveGoal.ReachAddress(AddressById(c.HomeId)), c.HomeName, c.Id);
                        break;
                    case "kidnap":
                        FamilyObjective(board, c);
                        _objVictim.AddOnceTo(board, ObjectiveGoal.TalkTo((CitizenRef)c.TargetId), c.TargetName, c.Id);
                        break;
                }
            }
            catch (Exception e) { Mod.Log.Info("Objectives: '" + CaseShort(c) + "': " + e.Message); }
        }

        // murder/kidnap: the client as a stop, so the pointer has somewhere to point
        private void FamilyObjective(Case board, ClientCase c)
        {
            // Without a client, or when the client's home is not a valid address, no family stop
            // is added. The case keeps only its other objectives.
            if (c.ClientId < 0) return;
            var h = ((CitizenRef)c.ClientId).Native;
            var a = h != null ? h.Home() : AddressRef.None;
            if (a.IsValid) _objFamily.AddOnceTo(board, ObjectiveGoal.ReachAddress(a), c.ClientName, c.Id);
        }

        private void OnRequestObjectiveDone(CaseObjectiveArgs e)
        {
            try
            {
                var args = e.Objective?.Args;
                // Args[1] carries the case id, so fewer than two args cannot be matched to a case.
                if (args == null || args.Count() < 2 || !HasOffice) return;
                // As with judgements, only the authority resolves cases in a shared agency.
                if (SharedAgency && !Sod.Session.IsAuthority) return;
                var c = OpenCases().FirstOrDefault(x => x.Id == args[1]);
                if (c == null) return;
                string key = e.Objective.Key;
                switch (c.Kind)
                {
                    case "find":
                        SolveCase(c, Lang.F($"You found {c.TargetName}."), null, false);
                        break;
                    case "kidnap":
                        SolveCase(c, Lang.F($"You found {c.TargetName} alive."), null, false);
                        break;
                    case "burglary":
                        // Talking to the thief (req-find) catches them. Reaching the address
                        // instead plays the burglary scene.
                        if (key == "req-find") CatchThief(c); else BurglaryScene(c);
                        break;
                    case "visit":
                        SolveCase(c, Lang.F($"You looked around {c.AddressName}."), null, false);
                        break;
                    case "pet":
                        // Reaching home with the pet finishes the case. Reaching the place it was
                        // lost only marks that place seen.
                        if (key == "req-pet-home") PetBroughtHome(c); else LostPetPlaceSeen(c);
                        break;
                    case "background":
                        // The seen flags are set inside the office update so they are written to
                        // office state. Home is assumed for any key other than req-go-work.
                        _office.Update(o => { if (key == "req-go-work") c.SeenWork = true; else c.SeenHome = true; return o; });
                        // Solved once home is seen and either work is seen or there is none. For
                        // example, with WorkId -1, reaching home alone solves the case.
                        if (c.SeenHome && (c.SeenWork || c.WorkId < 0)) SolveCase(c, Lang.F($"Background check on {c.TargetName} done."), null, false);
                        break;
                }
            }
            catch (Exception ex) { Mod.Log.Info("Objectives: completed: " + ex.Message); }
        }

        private void EndCaseObjectives(ClientCase c, bool solved)
        {
            // In a mirror context objectives are left untouched.
            if (Sod.Session.InMirrorContext) return;
            try
            {
                // Iterates a copy of each definition's instances so they can change state during
                // the loop. Every active instance for this case is completed when solved and
                // cancelled otherwise.
                foreach (var def in CaseObjectiveDefs)
                    foreach (var oi in def.Instances.ToList())
                        if (oi.IsActive && oi.Args != null && oi.Args.Count() >= 2 && oi.Args[1] == c.Id)
                        {
                            if (solved) oi.Complete(); else oi.Cancel();
                        }
            }
            catch (Exception e) { Mod.Log.Info("Objectives: end: " + e.Message); }
        }

        // ============================================================ churches

        // Hanging lights in the churches: chandeliers on chains, placed over floor nodes of the
        // room and hung from the ceiling found above each of them.
        private int HangChurchLights(NewAddress a, NewRoom room)
        {
            // Returns 0 lights for missing input. Any earlier root for this address is destroyed
            // first, so a rehang never doubles the lights.
            if (a == null || room == null) return 0;
            if (_churchLights.TryGetValue(a.id, out var old) && old != null) UnityEngine.Object.Destroy(old);
            _churchLights.Remove(a.id);

            var nodes = new List<Vector3>();
            foreach (var pv in EnumerateAll(Native.Get(room, "nodes")))
            {
                var p = NodePos(pv);
                if (p.HasValue) nodes.Add(p.Value);
            }
            // Rooms with fewer than 6 positioned nodes get no lights, and the reason is stored for
            // diagnostics.
            if (nodes.Count < 6) { _churchLightInfo = "too small a room"; return 0; }
            // the floor is the most common node height
            float floorY = nodes.GroupBy(x => Mathf.Round(x.y * 2f)).OrderByDescending(g => g.Count()).First().Key / 2f;
            // Nodes more than 0.6 m off the floor, such as those on galleries or steps, are
            // dropped before the extent is measured.
            nodes = nodes.Where(x => Mathf.Abs(x.y - floorY) < 0.6f).ToList();
            float minX = nodes.Min(x => x.x), maxX = nodes.Max(x => x.x);
            float minZ = nodes.Min(x => x.z), maxZ = nodes.Max(x => x.z);
            bool lengthwise = (maxX - minX) >= (maxZ - minZ);

            // up to six light points: three along the long side, two across
            var spots = new List<Vector3>();
            // Six candidate points sit at 20/50/80% along the long side and 30/70% across it. Each
            // snaps to its nearest floor node and is kept only if it is more than 2.5 m
            // horizontally from every spot already kept, so small rooms end up with fewer spots.
            foreach (float along in new[] { 0.20f, 0.50f, 0.80f })
                foreach (float across in new[] { 0.3f, 0.7f })
                {
                    float x = lengthwise ? Mathf.Lerp(minX, maxX, along) : Mathf.Lerp(minX, maxX, across);
                    float z = lengthwise ? Mathf.Lerp(minZ, maxZ, across) : Mathf.Lerp(minZ, maxZ, along);
                    var near = nodes.OrderBy(q => (q.x - x) * (q.x - x) + (q.z - z) * (q.z - z)).First();
                    if (spots.All(s => new Vector2(s.x - near.x, s.z - near.z).magnitude > 2.5f)) spots.Add(near);
                }

            // one container, so a rehang can take them all down
            var root = new GameObject("NewLife church lights");
            // The root keeps its world position under the room transform. If the room has no
            // transform, the root stays at scene level.
            try { var rt = Native.Get(room, "transform") as Transform; if (rt != null) root.transform.SetParent(rt, true); } catch { }
            root.layer = PetModels.LayerOf(root.transform.parent);
            _churchLights[a.id] = root;

            int made = 0;
            float sumHang = 0f;
            foreach (var spot in spots)
            {
                try
                {
                    // the ceiling over this spot: hang off the floor, not the address's top
                    float ceilY = floorY + 4.5f;
                    // The ray starts 1.8 m above the floor and looks up to 25 m on all layers,
                    // ignoring triggers. On a miss the ceiling is assumed 4.5 m up.
                    if (Physics.Raycast(new Vector3(spot.x, floorY + 1.8f, spot.z), Vector3.up, out var hit, 25f, ~0, QueryTriggerInteraction.Ignore))
                        ceilY = hit.point.y;
                    float ceilProbe = ceilY - floorY;
                    // Spots with less than 2.6 m of headroom are skipped.
                    if (ceilProbe < 2.6f) continue;            // this spot is by a wall, not under the nave

                    float hang = ceilProbe;
                    sumHang += hang;
                    var arm = PetModels.Build("church_chandelier", 1.3f, root.transform, "church chandelier");
                    // A missing model stops the whole loop, since no later spot could be built
                    // either.
                    if (arm == null) { _churchLightInfo = "no chandelier model"; break; }
                    float armH = Height(arm);
                    // The arm hangs 2.2 m below the ceiling, clamped to 2.3–4.2 m above the floor.
                    // An 8 m ceiling gives 4.2 m. A 4 m ceiling gives 2.3 m, and with a 2 m tall
                    // arm that would reach 4.3 m, so the next line lowers it to 1.95 m.
                    float armY = floorY + Mathf.Clamp(hang - 2.2f, 2.3f, 4.2f);
                    if (armY + armH > ceilY - 0.05f) armY = ceilY - 0.05f - armH;   // the crown stays off the plaster
                    arm.transform.position = new Vector3(spot.x, armY, spot.z);

                    // chain from the crown up to the ceiling, stretched in Y to fit the gap
                    float chainTop = armY + armH;
                    // The chain is only built when there is more than 5 cm between the crown and
                    // the ceiling.
                    float gap = ceilY - chainTop;
                    if (gap > 0.05f)
                    {
                        var chain = PetModels.Build("church_chain", 1f, root.transform, "church chain");
                        if (chain != null)
                        {
                            float chainH = Mathf.Max(0.01f, Height(chain));
                            var s = chain.transform.localScale;
                            // Scales Y by gap over model height. For example, a 3 m gap with a 0.5
                            // m chain scales Y by 6. The 0.01 floor above keeps the division
                            // finite.
                            chain.transform.localScale = new Vector3(s.x, s.y * gap / chainH, s.z);
                            chain.transform.position = new Vector3(spot.x, chainTop, spot.z);
                        }
                    }

                    GlowParts(arm);

                    // a real point light in the bowl
                    var lg = new GameObject("NewLife chandelier light");
                    lg.transform.SetParent(root.transform, true);
                    // The light sits at mid-height of the arm's bounds.
                    lg.transform.position = new Vector3(spot.x, armY + armH * 0.5f, spot.z);
                    AddHdPointLight(lg, 10f, 900f, new Color(1f, 0.8f, 0.55f));
                    made++;
                }
                catch (Exception e) { _churchLightInfo = "lights: " + e.Message; }
            }
            // The info line reports the average headroom over all spots that got past the headroom
            // check.
            if (made > 0) _churchLightInfo = $"{made} chandeliers, ceiling {sumHang / made:0.0} m";
            return made;
        }

        /// <summary>
        /// World-space vertical extent over all mesh renderers, inactive ones included. With no
        /// meshes, or a flat result, 0.7 is returned.
        /// </summary>
        private static float Height(GameObject go)
        {
            float minY = float.MaxValue, maxY = float.MinValue;
            foreach (var m in go.GetComponentsInChildren<MeshRenderer>(true))
            {
                minY = Mathf.Min(minY, m.bounds.min.y);
                maxY = Mathf.Max(maxY, m.bounds.max.y);
            }
            return maxY > minY ? maxY - minY : 0.7f;
        }

        // Parts whose name starts with "glow" get one shared unlit material in a warm bulb colour.
        private void GlowParts(GameObject go)
        {
            // The glow material is created once and cached. If the HDRP/Unlit shader is not found,
            // nothing is recoloured and creation is tried again on the next call.
            if (_glowMat == null)
            {
                var sh = Shader.Find("HDRP/Unlit");
                if (sh != null)
                {
                    _glowMat = new Material(sh) { name = "NewLife glow" };
                    var bulb = new Color(1f, 0.85f, 0.55f);
                    // Sets the bulb colour on whichever of these colour properties the shader has.
                    foreach (var prop in new[] { "_UnlitColor", "_BaseColor", "_Color" })
                        if (_glowMat.HasProperty(prop)) _glowMat.SetColor(prop, bulb);
                }
            }
            if (_glowMat == null) return;
            foreach (var r in go.GetComponentsInChildren<MeshRenderer>(true))
            {
                if ((r.gameObject.name ?? "").StartsWith("glow", StringComparison.OrdinalIgnoreCase))
                {
                    uint lm = r.renderingLayerMask;                     // kept across the material swap
                    r.sharedMaterial = _glowMat;
                    r.renderingLayerMask = lm;
                }
            }
        }

        /// <summary>
        /// Adds a plain Unity point light without shadows, then the HDRP extra data found by
        /// reflection. If that type is not found, the light stays plain.
        /// </summary>
        private static void AddHdPointLight(GameObject go, float range, float lumen, Color color)
        {
            var l = go.AddComponent<Light>();
            l.type = LightType.Point;
            l.color = color;
            l.range = range;
            l.intensity = 30f;
            l.shadows = LightShadows.None;

            // HDRP reads its light settings from HDAdditionalLightData, looked up by name at run time
            if (_hdLightType == null)
                _hdLightType = AppDomain.CurrentDomain.GetAssemblies().Select(x =>
                {
                    try { return x.GetType("UnityEngine.Rendering.HighDefinition.HDAdditionalLightData"); }
                    catch { return null; }
                }).FirstOrDefault(t => t != null);
            if (_hdLightType == null) return;
            // The component is added by its Il2Cpp type. It is then cast through
            // Il2CppObjectBase.Cast<T> so that reflection can call the managed wrapper's members.
            var data = go.AddComponent(Il2CppType.From(_hdLightType));
            var a = typeof(Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase).GetMethod("Cast")
                     ?.MakeGenericMethod(_hdLightType).Invoke(data, null);
            if (a == null) return;
            // Prefers a one-argument SetIntensity method and falls back to an "intensity"
            // property. Range below is set the same way.
            var setIntensity = _hdLightType.GetMethods().FirstOrDefault(m => m.Name == "SetIntensity" && m.GetParameters().Length == 1);
            if (setIntensity != null) setIntensity.Invoke(a, new object[] { lumen });
            else _hdLightType.GetProperty("intensity")?.SetValue(a, lumen);
            var setRange = _hdLightType.GetMethods().FirstOrDefault(m => m.Name == "SetRange" && m.GetParameters().Length == 1);
            if (setRange != null) setRange.Invoke(a, new object[] { range });
            else _hdLightType.GetProperty("range")?.SetValue(a, range);
            var lightLayers = _hdLightType.GetProperty("lightlayersMask");
            if (lightLayers != null) lightLayers.SetValue(a, Enum.ToObject(lightLayers.PropertyType, 255));  // int un-boxes to the enum-backed mask
            // Turns off the effect on volumetrics, ignoring any failure.
            try { _hdLightType.GetProperty("affectsVolumetric")?.SetValue(a, false); } catch { }
        }
    }
}
