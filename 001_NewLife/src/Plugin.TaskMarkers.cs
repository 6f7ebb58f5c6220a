/*
 * Floats gold markers over the work the player can do right now at their job, refreshing which
 * targets are marked every 1.5 real seconds and animating the markers every frame. MarkerFrame
 * runs the animation and throttles calls to RefreshMarks. RefreshMarks collects wanted targets
 * into a dictionary, where interactables are keyed by their id and citizens by -1 minus their
 * humanID. It then merges stacked items through MergeStacked and reconciles the result against
 * _marks, destroying markers that are no longer wanted and building missing ones with a shared
 * gold material from Glow.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using BepInEx;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.Injection;
using Il2CppInterop.Runtime.Runtime;
using SodApi;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace NewLife;

public sealed partial class Plugin : SodPlugin<Plugin>
{
    // ================================================ // task markers ===

    private void MarkerFrame()
    {
        // Real time is used, so the animation does not depend on the game clock's time scale.
        float now = Time.realtimeSinceStartup;
        // pos is each marker's stored rest position, and the bob is recomputed from it every
        // frame, so offsets never accumulate.
        foreach (var (core, halo, pos) in _marks.Values)
        {
            if (core != null)
            {
                // The sign bobs 0.05 up and down with a period of about 2.5 seconds (2π / 2.5) and
                // spins 90 degrees per second, so it makes a full turn every 4 seconds.
                core.transform.position = pos + Vector3.up * (0.05f * Mathf.Sin(now * 2.5f));
                core.transform.rotation = Quaternion.Euler(0, (now * 90f) % 360f, 0);
            }
            if (halo != null)
            {
                // The shop floor ring holds still (a centre that bobbed
                // made it look like a burning rug); it only breathes.
                float p = 1f + 0.06f * Mathf.Sin(now * 3f);
                // The x and z scale swings between 0.94 and 1.06 while y stays 1, so the ring
                // stays flat on the floor.
                halo.transform.localScale = new Vector3(p, 1f, p);
            }
        }
        // _markCheck holds the real time of the next allowed refresh, so a full rescan happens at
        // most once per 1.5 seconds.
        if (now < _markCheck) return;
        _markCheck = now + 1.5f;
        // The next check time is set before the refresh runs, so a throwing refresh is retried 1.5
        // seconds later. The error shows up in the status text instead of breaking the per-frame
        // animation.
        try { RefreshMarks(); } catch (Exception ex) { _markInfo = "markers: " + ex.Message; }
    }

    private void RefreshMarks()
    {
        // One mark per task you could do RIGHT NOW (near this place, kind
        // still available today): a floating gold marker, plus a gold ring
        // around the item where it has a model of its own.
        var want = new Dictionary<int, (Vector3 pos, Bounds? bounds)>();
        // When any condition below fails, want stays empty and the reconciliation further down
        // destroys every existing marker, so turning the option off or leaving work clears them
        // all.
        var job = CurrentJob;
        if (_taskMarks != null && _taskMarks.Value && job != null && L.IsActive && Sod.Game.IsWorldReady && Sod.Player.IsReady
            && ((IsShiftNow() || job.AnyTime) && AtWork(L)))
        {
            // me is the centre for the distance filters below, and pad is the address whose
            // interactables and citizens are scanned.
            Vector3 me = Sod.Player.Position;
            AddressRef pad = Sod.Player.Address;

            // Tasks are split by whether they target citizens, and a task is dropped once
            // DoneToday has reached its MaxPerDay.
            var inPlace = job.Tasks.Where(t => t.Targets != ActionTargets.Citizens && DoneToday(t) < t.MaxPerDay).ToList();
            var withCitizens = job.Tasks.Where(t => t.Targets == ActionTargets.Citizens && DoneToday(t) < t.MaxPerDay).ToList();

            if (pad.IsValid && inPlace.Count > 0)
                foreach (Interactable obj in Sod.World.InteractablesIn(pad))
                {
                    // Once 30 entries are wanted, every remaining object is skipped. Interactables
                    // are scanned first, so they can fill the cap before any citizen is
                    // considered.
                    if (obj == null || want.Count >= 30 || NoPrompt(obj)) continue;
                    var objPos = obj.Position();
                    var delta = objPos - me;
                    // 196 is 14 squared, so an object counts only within 14 units in 3D and within
                    // 3 units in height. For example, an object 10 across and 2 up gives 100 + 4 =
                    // 104, which is under 196 and kept.
                    if (delta.sqrMagnitude > 196f || Mathf.Abs(objPos.y - me.y) > 3f) continue;
                    foreach (var task in inPlace)
                    {
                        // The first task whose registered action applies to the object claims it.
                        // Tasks without an entry in _taskActions are never marked.
                        if (!_taskActions.TryGetValue(task.Id, out var action) || !action.AppliesTo(obj)) continue;
                        // The cooldown stores a ready time in absolute game minutes. A task still
                        // cooling down is skipped here, but the next task may still claim the
                        // object.
                        string key = CooldownKey(task, CitizenRef.None, DoorRef.None, InteractableRef.From(obj), objPos);
                        if (L.TaskCooldowns.TryGetValue(key, out long readyAt))
                            if (Sod.Time.Now.AbsoluteMinute < readyAt) continue;

                        // Gold the object's own model wherever it looks
                        // (the business items live under a spawnedObject
                        // here); mark standalone for anything without one.
                        var b = BoundsOf(obj);
                        // With bounds, the marker sits 0.3 above the top of the model at its
                        // centre. Without bounds, it sits 0.8 above the object's position (0.5 +
                        // 0.3).
                        want[obj.id] = (new Vector3(b?.center.x ?? objPos.x, (b?.max.y ?? objPos.y + 0.5f) + 0.3f, b?.center.z ?? objPos.z), b);
                        break;
                    }
                    // dictionary grows; stop early when full
                }

            // Citizen tasks only add to want after the interactable pass, so they share the same
            // cap of 30.
            if (pad.IsValid && withCitizens.Count > 0)
                foreach (Human person in Sod.World.CitizensIn(pad, false))
                {
                    if (person == null || !person.IsAlive() || want.Count >= 30) continue;
                    var spot = person.transform.position;
                    var delta = spot - me;
                    // Citizens use a tighter radius: 144 is 12 squared, so they must be within 12
                    // units.
                    if (delta.sqrMagnitude > 144f || Mathf.Abs(spot.y - me.y) > 3f) continue;
                    // The person's interactable is read by name through Native.Get, and people
                    // without one cannot be matched against an action.
                    Interactable? idled = Native.Get(person, "interactable") as Interactable;
                    if (idled == null) continue;
                    foreach (var task in withCitizens)
                    {
                        if (!(_taskActions.TryGetValue(task.Id, out var action) && action.AppliesTo(idled))) continue;
                        string key = CooldownKey(task, (CitizenRef)person, DoorRef.None, InteractableRef.None, spot);
                        if (L.TaskCooldowns.TryGetValue(key, out long readyAt))
                            if (Sod.Time.Now.AbsoluteMinute < readyAt) continue;
                        // The person's marker floats 2.1 above their position and has no bounds,
                        // so it never gets a ring.
                        want[-1 - person.humanID] = (spot + Vector3.up * 2.1f, null);
                        break;
                    }
                }
        }

        // ONE marker per place-worth of things: interactables sharing a
        // surface (a stacked display: keycutter, plate cutter, the
        // piercing tools at one counter) become a single mark that
        // ACCUMULATES their tasks instead of four markers over the shelf.
        MergeStacked(want);

        // Keep the same marker on the same item through small movement:
        // replace a marker only when its item left.
        foreach (int stale in _marks.Keys.Where(k => k < 0 && want.ContainsKey(k)).ToList())
            _marks[stale] = (_marks[stale].Item1, _marks[stale].Item2, want[stale].pos);
        // Just before this, citizen marks still wanted took their new position so they follow the
        // person. Interactable marks keep the position they were built with. The key lists are
        // copied with ToList because _marks is changed inside the loops.
        foreach (int stale in _marks.Keys.Where(k => !want.ContainsKey(k)).ToList())
        {
            var gone = _marks[stale];
            // Each Destroy is guarded separately, so a failure on the sign still lets the ring be
            // destroyed and the entry be removed.
            try { if (gone.Item1 != null) UnityEngine.Object.Destroy(gone.Item1); } catch { }
            try { if (gone.Item2 != null) UnityEngine.Object.Destroy(gone.Item2); } catch { }
            _marks.Remove(stale);
        }
        foreach (var (key, want2) in want)
        {
            // Existing markers are left alone; only keys without a marker get new objects.
            if (_marks.ContainsKey(key)) continue;
            // A failed build is not stored in _marks, so the same target is tried again on the
            // next refresh.
            var core = PetModels.Build("task_marker", 0.16f, null, "work task", false);
            if (core == null) continue;
            Glow(core);
            core.transform.position = want2.pos;
            PetModels.MatchUnder(core, want2.pos - Vector3.up * 0.4f);
            GameObject? halo = null;
            if (want2.bounds is Bounds hb)
            {
                // A ring is made only for targets with model bounds, meaning merged or single
                // interactables, never citizens.
                halo = new GameObject("NewLife work task ring");
                // The ring is at least a marker's width and sits on the
                // surface around the item.
                float radius = Mathf.Clamp(Mathf.Max(hb.size.x, hb.size.z) + 0.25f, 0.4f, 2.5f);
                // For example, bounds 1.2 by 0.6 give 1.2 + 0.25 = 1.45. A 0.1 item gives 0.35,
                // which is raised to 0.4, and anything above 2.5 is capped at 2.5.
                var ringPiece = PetModels.Build("task_ring", radius, halo.transform, "work task", false);
                // If the ring model fails to build, the empty parent is destroyed and the mark
                // goes on with only its sign.
                if (ringPiece == null) { UnityEngine.Object.Destroy(halo); halo = null; }
                else
                {
                    Glow(halo);
                    // The ring is lifted 0.02 above the floor found by FloorBeside.
                    var floor = new Vector3(hb.center.x, FloorBeside(hb) + 0.02f, hb.center.z);
                    halo.transform.position = floor;
                    PetModels.MatchUnder(halo, floor);
                }
            }
            // The rest position is stored alongside the objects because MarkerFrame animates from
            // it.
            _marks[key] = (core, halo, want2.pos);
        }
        // The count shown in the status line is taken after reconciliation, so it is the number of
        // markers now live.
        _markInfo = $"{_marks.Count} marked";
    }

    private static bool NoPrompt(Interactable it)
    {
        // A till offers no prompt: marking it only draws a sign over air.
        // Match the STEM, not a hardcoded whitespacing: the preset names
        // vary, and a missed variant left a gold sign floating over the
        // middle of the floor.
        try
        {
            // The preset name is preferred over the object's own name, and a null name becomes
            // empty so the string steps below cannot fail.
            string nm = (it.preset != null ? it.preset.name : it.name) is string n ? n : "";
            // Removing spaces and underscores makes "Cash Register", "cash_register" and
            // "CashRegister" all compare as "cashregister".
            string flat = nm.Replace(" ", "").Replace("_", "");
            // Any exception returns false, so an object whose name cannot be read stays markable.
            return flat.Contains("cashregister", StringComparison.OrdinalIgnoreCase)
                || MatchesWords(nm, new[] { "till" });
        }
        catch { return false; }
    }

    // ================================ // merging stacked interactables ===

    private static void MergeStacked(Dictionary<int, (Vector3 pos, Bounds? bounds)> want)
    {
        // Only interactable keys (non-negative) are merged; citizens are never stacked. Sorting by
        // marker height, highest first, makes the topmost item of a stack the survivor, because it
        // is processed first and absorbs the rest.
        var keys = want.Keys.Where(k => k >= 0).OrderByDescending(k => want[k].pos.y).ToList();
        var gone = new HashSet<int>();
        foreach (int k in keys)
        {
            if (gone.Contains(k)) continue;
            var (pos, b) = want[k];
            foreach (int other in keys)
            {
                // Absorbed keys can neither absorb others nor be absorbed twice.
                if (other == k || gone.Contains(other)) continue;
                var (op, ob) = want[other];
                var flat = new Vector2(op.x - pos.x, op.z - pos.z);
                // Grouping is measured from the survivor's own position, not chained, and the
                // survivor's pos is never moved. For example, an item 0.5 across and 1.2 lower is
                // merged, while one 0.8 across stays separate.
                if (flat.magnitude > 0.7f || Mathf.Abs(op.y - pos.y) > 3f) continue;
                // Bounds is a struct, so the union is built on a copy and assigned back. A
                // survivor without bounds takes the other item's bounds, which later gives it a
                // ring.
                if (ob is Bounds x) { if (b is Bounds xb) { xb.Encapsulate(x); b = xb; } else b = x; }
                gone.Add(other);
            }
            // Only the bounds change here; the marker stays over the topmost item while its ring
            // can cover the whole stack.
            want[k] = (pos, b);
        }
        // Removal waits until after the loop so the keys list being iterated stays valid.
        foreach (int g in gone) want.Remove(g);
    }

    /// <summary>The surface AROUND an object: probe just beyond its four
    /// sides and take the highest floor found from a little above its
    /// base down to 2.5 below it. Only when nothing surrounds it does the
    /// mark fall back to the object's own base.</summary>
    private static float FloorBeside(Bounds b)
    {
        float best = float.MinValue;
        Vector3[] dirs = { Vector3.right, Vector3.left, Vector3.forward, Vector3.back };
        foreach (Vector3 d in dirs)
        {
            // Each probe starts 0.3 above the base and 0.25 beyond the matching face. For example,
            // a centre x of 2 with extents.x of 0.5 gives a right-hand start x of 2.75.
            Vector3 start = new Vector3(b.center.x, b.min.y + 0.3f, b.center.z) + Vector3.Scale(d, b.extents) + d * 0.25f;
            // A hit counts only between 2.5 below the base and 0.15 above it, so tabletops higher
            // than the item's own base are ignored.
            if (FloorAt(start, 0.2f, out Vector3 p) && p.y <= b.min.y + 0.15f && p.y >= b.min.y - 2.5f)
                best = Mathf.Max(best, p.y);
        }
        // float.MinValue means no probe found a floor.
        return best > float.MinValue ? best : b.min.y;
    }

    private static Bounds? BoundsOf(Interactable it)
    {
        // Union of the enabled renderers under the object's spawned model.
        try
        {
            // The Unity null check also rejects a root that has already been destroyed.
            if (Native.Get(it, "spawnedObject") is not GameObject root || root == null) return null;
            Bounds? b = null;
            foreach (Renderer ren in root.GetComponentsInChildren<Renderer>())
            {
                if (ren == null || !ren.enabled) continue;
                // The first enabled renderer seeds the bounds, and the rest are unioned into it.
                if (b == null) b = ren.bounds;
                else { var u = b.Value; u.Encapsulate(ren.bounds); b = u; }
            }
            // a single item is tabletop-sized; a huge union is probably a
            // whole spawned area, where a mark from here makes no sense.
            if (b is Bounds r && (r.size.x > 6f || r.size.z > 6f || r.size.y > 4f)) return null;
            // This is still null when the model has no enabled renderer, which leaves the object
            // marked by a sign without a ring.
            return b;
        }
        catch { return null; }
    }

    // ============================================= // the marker glow ===

    private void Glow(GameObject go)
    {
        try
        {
            // Every task marker shares ONE gold material: no per-object
            // glow is allocated.
            if (_markMat == null)
            {
                // The template is the task_marker model's material. While it is unavailable,
                // _markMat stays null and the meshes of this object keep whatever material they
                // were built with.
                var marble = PetModels.Get("task_marker")?.Material;
                if (marble == null) return;                          // the shared glow retries later
                _markMat = new UnityEngine.Material(marble) { name = "NewLife work marker" };
                // Property names are checked first because the template's shader may expose either
                // the base or the legacy colour name. Emission is set to 2.2 times the gold so the
                // marker glows.
                var gold = new Color(1f, 0.82f, 0.25f);
                foreach (string p in new[] { "_BaseColor", "_Color" })
                    if (_markMat.HasProperty(p)) _markMat.SetColor(p, gold);
                if (_markMat.HasProperty("_EmissiveColor")) _markMat.SetColor("_EmissiveColor", gold * 2.2f);
                if (_markMat.HasProperty("_EmissiveIntensity")) _markMat.SetFloat("_EmissiveIntensity", 2.2f);
            }
            // Inactive children are included, and only MeshRenderers are recoloured, with the
            // material shared rather than copied per renderer.
            foreach (var r in go.GetComponentsInChildren<MeshRenderer>(true)) r.sharedMaterial = _markMat;
        }
        catch { }
    }

    /// <summary>
    /// The status line reads "off" when the option is missing or false.
    /// </summary>
    private string WorkMarkerLine() => $"  work markers: {((_taskMarks?.Value ?? false) ? "on" : "off")}, {_markInfo}\n";

    // ======================================================= // state ===

    private readonly Queue<Action> _calls = new();
    private readonly Dictionary<int, CitizenOrder> _tailOrders = new();
    private readonly Dictionary<int, long> _greeted = new();
    private string _agencyTab = "requests";
    private long _lastScanMinute = -1L;
    private readonly Dictionary<int, HashSet<int>> _watchSeen = new();
    private readonly Dictionary<int, long> _askedAt = new();
    private readonly System.Random _rng = new();
    private readonly HashSet<string> _boardTried = new();
    private readonly HashSet<string> _objTried = new();
    private readonly HashSet<int> _labelled = new();
    private readonly HashSet<int> _bizSeenToday = new();
    private long _bizSeenDay = -1L;
    private float _lastBizHourAt = -100f;
    private string _houseInfo = "not hooked";
    private string _lastSpendHere = "";
    private string _bizTab = "today";
    private readonly HashSet<int> _camWired = new();
    private readonly Dictionary<int, object> _recorderOf = new();
    private readonly Dictionary<int, long> _lastCapture = new();
    private readonly HashSet<int> _inOfficeList = new();
    private readonly Dictionary<int, GameObject> _churchLights = new();
    private string _churchLightInfo = "";
    private string _lastPublished = "";
    private readonly HashSet<int> _hiddenForOthers = new();
    private readonly Dictionary<string, string> _placeInfos = new();
    private readonly Dictionary<string, MadePlace> _madePlaces = new();
    private string _placesInfo = "nothing made yet";
    private string _placesRegInfo = "not yet";
    private string _cacheInfo = "";
    private readonly HashSet<nint> _shrunk = new();
    private int _welcomeDelay = -1;
    private readonly HashSet<int> _detectiveOffices = new();
    private string _detectiveInfo = "none in this city";
    private readonly HashSet<int> _rivalOffices = new();
    private float _biteOpenUntil = -1f;
    private string _reelStyle = "mixed";
    private readonly List<object> _reelBlocks = new();
    private string _rodInfo = "";
    private float _castStart = -1f;
    private string _fishLookInfo = "";
    private readonly Dictionary<string, HashSet<string>> _ammoOf = new();
    private string _ammoInfo = "";
    private string _spareGun = "";
    private readonly Dictionary<nint, GunSpec> _gunCache = new();
    private string _heldGun = "";
    private readonly List<object> _gunBlocks = new();
    private string _gunInfo = "";
    private string _damageInfo = "not tried";
    private string _soundInfo = "not tried";
    private int _lastHitId = -1;
    private float _lastShotAt = -99f;
    private string _gameShotInfo = "not tried";
    private string _actionsInfo = "-";
    private float _fovBefore = -1f;
    private readonly Dictionary<nint, (string Name, bool Jolt, FirstPersonItem.SpecialAction Special, bool Throws)> _changedActions = new();
    private readonly List<MachineUse> _machineUses = new();
    private string _gymInfo = "";
    private string _heldItemPreset = "";
    private string _heldItemInfo = "";
    private string _drinkFixInfo = "";
    private string _sellInfo = "not tried";
    private float _jobNoteSearchAt = -999f;
    private readonly StringBuilder _jobNoteInfo = new();
    private readonly HashSet<int> _notesLaidFlat = new();
    /// <summary>
    /// The state for every part of this partial class sits here in one place, and most of these
    /// fields serve other features.
    /// </summary>
    private readonly Dictionary<string, WorkTask> _tasks = new();
    /// <summary>
    /// Maps a task Id to its action, which RefreshMarks uses to decide which objects and people a
    /// task applies to.
    /// </summary>
    private readonly Dictionary<string, ModAction> _taskActions = new();
    private readonly List<(string, Action)> _onDataReady = new();
    private readonly List<object> _useBlocks = new();
    private string _lookPreset = "";
    private string _usingPreset = "";
    private string _lookInfo = "";
    private long _prayedDay = -1L;
    private string _marriageInfo = "";
    private int _jointLast = int.MinValue;
    private readonly HashSet<string> _ddsMade = new();
    private int _cardNoteShown = -1;
    private readonly List<ModItem> _camItems = new();
    private readonly Dictionary<(int, int), long> _camSeen = new();
    private readonly StringBuilder _mapIconInfo = new();
    private int _photoSyncIn = -1;
    private readonly Dictionary<int, int> _photoTries = new();
    private readonly HashSet<int> _photoRefresh = new();
    private readonly HashSet<int> _redrawn = new();
    private List<int> _applicants = new();
    private long _applicantsDay = -1L;
    private readonly List<OutfitDef> _outfitDefs = new();
    private string _outfitInfo = "";
    private string _shoeInfo = "not changed yet";
    private readonly Dictionary<int, float> _reactedAt = new();
    private readonly Dictionary<int, List<(Vector3, char)>> _furnSpots = new();
    private string _photoInfo = "";
    private readonly Dictionary<string, GameObject> _photoFrames = new();
    private readonly Dictionary<string, Texture2D> _photoTex = new();
    private string _petFurnLast = "";
    private string _petFurnInfo = "";
    private string _petSay = "";
    private readonly List<object> _petBlocks = new();
    private string _petBlockInfo = "not tried yet";
    private readonly Dictionary<PetActor, LineRenderer> _leashLines = new();
    private int _pestAddress = -1;
    private string _moreInfo = "";
    private string _netInfo = "";
    private readonly List<Vector3> _lamps = new();
    private readonly HashSet<int> _crowBodies = new();
    private string _nightInfo = "";
    private readonly List<(Vector3 at, string kind)> _perches = new();
    private readonly List<PetActor> _actors = new();
    private readonly Dictionary<int, Vector3?> _anchors = new();
    private readonly Dictionary<int, float> _retryAt = new();
    private readonly List<Vector3> _trash = new();
    private readonly Dictionary<int, bool> _trashIds = new();
    private readonly HashSet<string> _trashNames = new();
    private readonly List<Vector3> _homeFurnSpots = new();
    private readonly HashSet<int> _litFurniture = new();
    private string _petInfo = "";
    private readonly Dictionary<string, List<string>> _soundFiles = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<int, float> _killerGrowlAt = new();
    private readonly Dictionary<string, List<GameObject>> _posters = new();
    private readonly List<(GameObject, string)> _posterList = new();
    private readonly List<(GameObject, float)> _prints = new();
    private List<(string, string, string, string, int, int)> _posterInfo = new();
    private readonly Dictionary<int, float> _guardedAt = new();
    private readonly HashSet<int> _sniffed = new();
    private CitizenRef _scent = CitizenRef.None;
    private string _usefulInfo = "";
    private readonly Dictionary<string, float> _sitToldAt = new();
    private string _boardInfo = "";
    private string _lastBoardError = "";
    private string _glowInfo = "";
    private string _waterInfo = "";
    private string _pickInfo = "";
    private readonly Dictionary<string, string> _stockInfo = new();
    private readonly HashSet<int> _doorsOpenedByUs = new();
    private bool _panelOpen = true;
    private long _dateTogetherSince = -1L;
    private readonly HashSet<int> _partnerKeysGiven = new();
    private string _shelterInfo = "not set up";
    private string _shelterHow = "";
    private readonly HashSet<nint> _deletedNow = new();
    private string _layoutInfo = "";
    private string _aisleInfo = "";
    private readonly List<ShopSurface> _surfaces = new();
    private string _skillInfo = "";
    private float _lastEnergy = -1f;
    private string _speedInfo = "not looked yet";
    private float _stamina = -1f;
    private readonly Dictionary<int, long> _socialDay = new();
    private readonly List<CitizenOrder> _socialOrders = new();
    private string _socialInfo = "not run yet";
    private readonly Dictionary<int, int> _confinedAt = new();
    private string _postInfo = "not run yet";
    private readonly HashSet<string> _securitySet = new();
    private string _stallInfo = "";
    private string _voiceInfo = "Proximity Voice not found";
    /// <summary>
    /// Keys follow RefreshMarks: an interactable id, or -1 minus humanID for a citizen. The ring is
    /// null for marks without model bounds.
    /// </summary>
    private readonly Dictionary<int, (GameObject sign, GameObject? ring, Vector3 pos)> _marks = new();
    /// <summary>
    /// Holds either the marker count or the last refresh error, and is shown by WorkMarkerLine.
    /// </summary>
    private string _markInfo = "";
}
