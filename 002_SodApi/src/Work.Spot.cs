//
// Work - the thing you find when you need a job done: its spot in the room, and the outline you
// see when you aim at it.
//
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using UnityEngine;

namespace SodApi
{
    // ----------------------------------------------------------------------
    //  Where to stand, and what the spot looks like while you are off it.
    // ----------------------------------------------------------------------

    /// <summary>
    /// What a task's spots are: the item preset, the furniture they stand on and the glow colour.
    /// </summary>
    internal sealed class SpotKind
    {
        /// <summary>The name of the item preset a spot is.</summary>
        internal string Preset;

        /// <summary>The furniture words a spot stands on when it stands ON something.</summary>
        internal string[] Furniture;

        /// <summary>The outline colour.</summary>
        internal Color Glow;
    }

    /// <summary>The task spots at a workplace: spawning them, and highlighting them during a shift.</summary>
    internal static class WorkSpots
    {
        /// <summary>
        /// The state for one task item, kept in _spots under the item's id.
        /// </summary>
        private sealed class Spot
        {
            public Interactable Item;
            public FurnitureLocation Furniture;
            /// <summary>
            /// The furniture search runs once per spot even when it finds nothing. After a failed
            /// search Furniture stays null, and the glow goes on the item itself.
            /// </summary>
            public bool Searched;
            public GameObject Hit;
            public readonly List<GameObject> Lights = new List<GameObject>();
        }

        /// <summary>The Outline layer.</summary>
        private const int OutlineLayer = 30;
        /// <summary>
        /// Keyed "job key/task id". Tick builds the same key from the running task, so both places
        /// must use the same format.
        /// </summary>
        private static readonly Dictionary<string, SpotKind> _kinds = new Dictionary<string, SpotKind>();
        private static readonly Dictionary<int, Spot> _spots = new Dictionary<int, Spot>();
        /// <summary>
        /// Ids finished while the task is active. Tick skips them, so an item waiting for its
        /// despawn is not marked again. Cleared only when no task is running.
        /// </summary>
        private static readonly HashSet<int> _done = new HashSet<int>();
        private static bool _ticking;

        internal static void Declare(JobTaskDef def, SpotKind kind)
        {
            // Declaring the same job and task again replaces its kind.
            _kinds[def.Job.Key + "/" + def.Id] = kind;
            // Picking it up is the task's own business.
            GameActionEngine.Add(new GameActionRule(def.Job.Mod, new[] { "Take", "PickUp" })).On(kind.Preset).Hide();
            // One ticker serves every declared kind; later calls only add the kind and its hidden
            // pick-up rule.
            if (_ticking) return;
            _ticking = true;
            Kit.Self.Ticks.Every(0.5, "Work spots", Tick);
        }

        /// <summary>Spawns up to <paramref name="count"/> items on top of the workplace's furniture
        /// named by <paramref name="words"/>, or on any bare surface when none is named so.</summary>
        internal static int SpawnOnFurniture(QuestContext ctx, ModItem item, string[] words, int count)
        {
            NewAddress where = Workplace(ctx);
            // No workplace means nothing is spawned.
            if (where == null) return 0;
            List<FurnitureLocation> tables = new List<FurnitureLocation>();
            Collect(where, f => Named(f, words), tables);
            // Nothing by those names: any bare surface at all will do.
            if (tables.Count == 0) Collect(where, Surface, tables);
            Shuffle(tables);
            int spawned = 0;
            foreach (FurnitureLocation f in tables)
            {
                // Each piece of furniture gets at most one item.
                if (spawned >= count) break;
                if (!Box(f, out Bounds b)) continue;
                // The item goes at the centre of the top face, 1 cm above it. For a box spanning y
                // 0 to 0.75, that puts it at y 0.76.
                var at = new Vector3(b.center.x, b.max.y + 0.01f, b.center.z);
                InteractableRef made = item.Spawn(at, Quaternion.identity);
                if (made.IsValid) { Record(ctx, made); spawned++; }
            }
            return spawned;
        }

        /// <summary>Spawns up to <paramref name="count"/> items, one per room of the workplace,
        /// the rooms with the most footprints and blood first.</summary>
        internal static int SpawnInRooms(QuestContext ctx, ModItem item, int count)
        {
            NewAddress where = Workplace(ctx);
            List<(NewRoom, int)> plates = new List<(NewRoom, int)>();
            // A missing workplace leaves plates empty, and 0 is returned.
            if (where?.rooms != null)
                foreach (NewRoom room in where.rooms)
                {
                    if (room == null) continue;
                    // The score is footprints plus blood. A room with 3 prints and 2 blood stains
                    // scores 5 and goes before a room scoring 4.
                    plates.Add((room, Sod.Forensics.Footprints(RoomRef.From(room)).Count
                        + Sod.Forensics.Blood(RoomRef.From(room)).Count));
                }
            // The filth first; a clean level just keeps the rooms in any order.
            plates.Sort((x, y) => y.Item2.CompareTo(x.Item2));
            int spawned = 0;
            foreach ((NewRoom room, _) in plates)
            {
                if (spawned >= count) break;
                Vector3? onto = FreeSpot(room);
                // A room with no usable node is skipped, so count can go unmet.
                if (onto == null) continue;
                InteractableRef made = item.Spawn(onto.Value);
                if (made.IsValid) { Record(ctx, made); spawned++; }
            }
            return spawned;
        }

        // ------------------------------------------------------------------
        //  The workplace, and the quest's record of what was spawned there.
        // ------------------------------------------------------------------
        private static NewAddress Workplace(QuestContext ctx)
        {
            WorkInfo info = Sod.Work.Of(ctx.Run.Acceptor);
            return info?.Workplace.Native;
        }

        private static void Record(QuestContext ctx, InteractableRef item)
        {
            // Each spawned item goes on the run's Sp list with the current N; Dirty is raised
            // along with it.
            ctx.R.D.Sp.Add(new SpawnDto { R = "", I = item.Id, N = ctx.R.D.N, St = true });
            ctx.R.Dirty = true;
        }

        private static Vector3? FreeSpot(NewRoom room)
        {
            var all = room.nodes;
            if (all == null) return null;
            var usable = new List<NewNode>();
            foreach (NewNode n in all)
                if (WorldOps.Usable(n)) usable.Add(n);
            if (usable.Count == 0) return null;
            Vector3 at = usable[QuestEngine.Rng.Next(usable.Count)].position;
            // Nudged up off the floor.
            return new Vector3(at.x, at.y + 0.05f, at.z);
        }

        private static void Shuffle<T>(List<T> l)
        {
            // Fisher–Yates: j is drawn from 0 to i inclusive, so every order is equally likely.
            for (int i = l.Count - 1; i > 0; i--)
            {
                int j = QuestEngine.Rng.Next(i + 1);
                (l[i], l[j]) = (l[j], l[i]);
            }
        }

        private static void Collect(NewAddress a, Func<FurnitureLocation, bool> fits, List<FurnitureLocation> into)
        {
            // An address with no rooms collects nothing.
            if (a.rooms == null) return;
            foreach (NewRoom room in a.rooms)
                foreach (FurnitureLocation f in NativeFurniture.InRoom(room))
                    if (fits(f)) into.Add(f);
        }

        /// <summary>
        /// Whether the furniture's preset name holds one of the words, case-insensitive.
        /// </summary>
        private static bool Named(FurnitureLocation f, string[] words)
        {
            FurniturePreset p = f.furniture;
            // Furniture of the ai decor class never matches. Matching is by substring, so "Desk"
            // also matches "OfficeDesk".
            if (p == null || p.decorClass == FurniturePreset.DecorClass.ai) return false;
            string n = p.name;
            foreach (string w in words)
                if (n.IndexOf(w, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            return false;
        }

        /// <summary>
        /// Any bare surface will do. The appliances stay out by name.
        /// </summary>
        private static bool Surface(FurnitureLocation f)
        {
            FurniturePreset p = f.furniture;
            // Only the surface decor class counts. Anything with Sink, Machine or Fridge in its
            // name is left out.
            if (p == null || p.decorClass != FurniturePreset.DecorClass.surface) return false;
            string n = p.name;
            return n.IndexOf("Sink", StringComparison.OrdinalIgnoreCase) < 0
                && n.IndexOf("Machine", StringComparison.OrdinalIgnoreCase) < 0
                && n.IndexOf("Fridge", StringComparison.OrdinalIgnoreCase) < 0;
        }

        /// <summary>
        /// Where the furniture is: the bounds of its drawn meshes, or, when it is not spawned,
        /// its prefab's box placed at its anchor node with its angle, offset and scale.
        /// </summary>
        private static bool Box(FurnitureLocation f, out Bounds b)
        {
            b = default;
            bool any = false;
            // The drawn pieces first, so the bounds are where the TABLE is and not where its
            // origin was read.
            if (f.spawnedObject.IsAlive())
                foreach (MeshRenderer m in f.spawnedObject.GetComponentsInChildren<MeshRenderer>(false))
                {
                    if (m == null) continue;
                    Bounds w = m.bounds;
                    // The result is the union of the world-space boxes of the active renderers
                    // only.
                    if (!any) { b = w; any = true; } else { b.Encapsulate(w.min); b.Encapsulate(w.max); }
                }
            if (any) return true;
            FurniturePreset p = f.furniture;
            // The prefab fallback needs both the preset and an anchor node.
            if (p == null || f.anchorNode == null) return false;
            Bounds? local = PlanExport.PrefabBox(p.prefab);
            if (local == null) return false;
            var q = Quaternion.Euler(0, f.angle + f.diagonalAngle, 0);
            Vector3 scale = Vector3.Scale(p.prefab.transform.localScale, f.scaleMultiplier);
            Vector3 at = f.anchorNode.position + f.offset;
            Vector3 c = local.Value.center, h = local.Value.extents;
            // Each bit of i picks the sign on one axis; for example, i = 5 gives (+x, −y, +z). The
            // eight corners are scaled, turned about Y and moved to the anchor. The axis-aligned
            // box around a turned piece is wider than the piece: a 1 × 1 top turned 45° spans
            // about 1.41.
            for (int i = 0; i < 8; i++)
            {
                var corner = c + Vector3.Scale(h, new Vector3(((i & 1) == 0) ? -1 : 1,
                    ((i & 2) == 0) ? -1 : 1, ((i & 4) == 0) ? -1 : 1));
                Vector3 w = at + q * Vector3.Scale(corner, scale);
                if (!any) { b = new Bounds(w, Vector3.zero); any = true; } else b.Encapsulate(w);
            }
            return any;
        }

        internal static void Done(Interactable item)
        {
            if (item == null) return;
            _done.Add(item.id);
            // The highlight is dropped at once, before the item goes away.
            if (_spots.TryGetValue(item.id, out Spot s)) { Forget(s); _spots.Remove(item.id); }
            // Only the authority despawns it; anywhere else it is just hidden.
            if (Sod.Session.IsAuthority)
            {
                InteractableRef r = InteractableRef.From(item);
                // The despawn waits a frame. Until then, _done keeps Tick from marking the item
                // again.
                Kit.Self.Ticks.NextFrame(() => WorldOps.DespawnGuarded(Kit.Self, r), "Work spot gone");
            }
            else
            {
                // Failing to hide the item is ignored. It stays in _done, so it gets no glow.
                try
                {
                    if (item.controller.IsAlive())
                        item.controller.gameObject.SetActive(false);
                }
                catch { }
            }
        }

        // ------------------------------------------------------------------
        //  Who gets one, and the highlight.
        // ------------------------------------------------------------------
        private static void Tick()
        {
            WorkInfo w = null;
            SpotKind kind = null;
            if (GameState.WorldReady)
            {
                w = Sod.Work.Of(default(PlayerRef));
                // Spots are only marked while on shift with an active task that has a declared
                // kind.
                if (w != null && w.OnShift && w.TaskId != null && w.Task != null && w.Task.IsActive)
                    _kinds.TryGetValue(w.Job.Key + "/" + w.TaskId, out kind);
            }
            if (kind == null)
            {
                // Off the shift, off the floor: the next one starts with the spot, not with
                // what the last one left behind.
                if (_spots.Count > 0)
                {
                    foreach (Spot s in _spots.Values) Forget(s);
                    _spots.Clear();
                }
                _done.Clear();
                return;
            }
            var alive = new HashSet<int>();
            foreach (Interactable it in WorldOps.InteractablesIn(w.Workplace.Native))
                try
                {
                    // An item in an inventory is skipped, so picking it up drops it from alive and
                    // removes its glow.
                    if (it == null || it.inInventory != null || it.preset == null || _done.Contains(it.id)) continue;
                    // The preset name is the kind.
                    if (!string.Equals(it.preset.name, kind.Preset, StringComparison.OrdinalIgnoreCase)) continue;
                    alive.Add(it.id);
                    if (!_spots.TryGetValue(it.id, out Spot s)) _spots[it.id] = s = new Spot { Item = it };
                    Show(s, kind, w);
                }
                catch (Exception e)
                { Kit.Self.Log.Once("work-spot", "Work: a task mark failed: " + Guard.Unwrap(e).Message, LogLevel.Warning); }
            // Picked up, moved or gone: the halo leaves with it.
            List<int> keys = null;
            // Stale ids are gathered first, because the dictionary cannot change while it is
            // enumerated.
            foreach (int id in _spots.Keys)
                if (!alive.Contains(id)) (keys ??= new List<int>()).Add(id);
            if (keys == null) return;
            foreach (int id in keys) { Forget(_spots[id]); _spots.Remove(id); }
        }

        /// <summary>First sight: the furniture it stands on, then the glow and the aim box.</summary>
        private static void Show(Spot s, SpotKind kind, WorkInfo w)
        {
            if (kind.Furniture != null && !s.Searched)
            {
                s.Searched = true; // once - the search walks the whole workplace
                s.Furniture = Under(s.Item, w.Workplace.Native);
            }
            InteractableController c = s.Item.controller;
            // If the furniture is found but not spawned, dish is null and no glow is made this
            // tick.
            GameObject dish = s.Furniture != null ? s.Furniture.spawnedObject
                : (c.IsAlive() ? c.gameObject : null);
            // Only the first copy is checked. Once it is destroyed, the whole set is rebuilt.
            if (dish.IsAlive() && (s.Lights.Count == 0 || !s.Lights[0].IsAlive()))
            {
                s.Lights.Clear();
                Light(dish.transform, kind.Glow, s.Lights);
            }
            // Aimed at on a piece of furniture: that is a furniture spot's job, a point has none.
            if (s.Furniture != null && c.IsAlive() && !s.Hit.IsAlive() && Box(s.Furniture, out Bounds b))
                s.Hit = AimArea(c, b);
        }

        /// <summary>Which furniture piece the spot stands on - the same rectangle, top within a hand's reach.</summary>
        private static FurnitureLocation Under(Interactable item, NewAddress a)
        {
            Vector3 at = Lookup.InteractablePosition(item);
            var all = new List<FurnitureLocation>();
            Collect(a, _ => true, all);
            foreach (FurnitureLocation f in all)
            {
                if (!Box(f, out Bounds b)) continue;
                // The item must be inside the box on X and Z, with its height within 0.3 of the
                // top. For a top at 0.75, that means above 0.45 and below 1.05. The first piece
                // found wins.
                if (at.x >= b.min.x && at.x <= b.max.x && at.z >= b.min.z && at.z <= b.max.z
                    && Math.Abs(at.y - b.max.y) < 0.3f) return f;
            }
            return null;
        }

        /// <summary>
        /// A trigger box over the furniture, parented to the item and tagged like it, so aiming
        /// at the furniture aims at the item. The world size is divided by the item's lossy scale.
        /// </summary>
        private static GameObject AimArea(InteractableController c, Bounds b)
        {
            var go = new GameObject("SodApi_WorkAim");
            Transform tr = c.transform;
            // The same layer and tag as the item, so aiming at the box counts as aiming at the
            // item.
            go.layer = c.gameObject.layer;
            go.tag = "Interactable";
            go.transform.SetParent(tr, false);
            go.transform.position = b.center;
            // World rotation is identity, so the collider lines up with the axis-aligned bounds.
            go.transform.rotation = Quaternion.identity;
            Vector3 p = tr.lossyScale;
            var col = go.AddComponent<BoxCollider>();
            col.isTrigger = true;
            Vector3 s = b.size;
            col.size = new Vector3(Part(s.x, p.x), Part(s.y, p.y), Part(s.z, p.z));
            return go;
        }

        private static float Part(float size, float scale)
        {
            // The world size plus 2 cm, divided by the parent's scale so the world size comes out
            // right. A size of 1.2 at scale 0.5 gives 2.44. A scale near zero is treated as 1.
            return (size + 0.02f) / (Math.Abs(scale) > 0.001f ? scale : 1f);
        }

        /// <summary>
        /// A glow over the item: a copy of each renderer's mesh on the Outline layer, with the
        /// renderer's own materials and the colour set as <c>_SelectionColor</c>.
        /// </summary>
        private static void Light(Transform root, Color color, List<GameObject> into)
        {
            foreach (MeshRenderer r in root.GetComponentsInChildren<MeshRenderer>(false))
            {
                // Disabled renderers and this code's own SodApi_ objects are skipped, so glows
                // never copy glows or aim boxes.
                if (r == null || !r.enabled || r.gameObject.name.StartsWith("SodApi_", StringComparison.Ordinal))
                    continue;
                // Renderers under a _LODS chain get no copy.
                Transform lod = r.transform.parent?.parent;
                // The _LODS test is made on the renderer's grandparent.
                if (lod != null && lod.name.Contains("_LODS")) continue;
                MeshFilter mf = r.GetComponent<MeshFilter>();
                if (mf == null || mf.sharedMesh == null) continue;
                var go = new GameObject("SodApi_WorkGlow");
                go.layer = OutlineLayer;
                go.transform.SetParent(r.transform, false);
                go.AddComponent<MeshFilter>().sharedMesh = mf.sharedMesh;
                var mr = go.AddComponent<MeshRenderer>();
                // The colour travels in a per-renderer property block, so the shared materials
                // themselves are not changed.
                mr.sharedMaterials = r.sharedMaterials;
                // With shadows off, the copy casts no second shadow.
                mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                var block = new MaterialPropertyBlock();
                block.SetColor("_SelectionColor", color);
                mr.SetPropertyBlock(block);
                into.Add(go);
            }
        }

        /// <summary>
        /// Destroy failures are ignored, and the references are cleared either way so the next Show
        /// rebuilds them.
        /// </summary>
        private static void Forget(Spot s)
        {
            try
            {
                if (s.Hit.IsAlive()) UnityEngine.Object.Destroy(s.Hit);
                foreach (GameObject g in s.Lights) if (g.IsAlive()) UnityEngine.Object.Destroy(g);
            }
            catch { }
            s.Hit = null;
            s.Lights.Clear();
        }
    }
}
