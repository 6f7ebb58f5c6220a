using System;
using System.Collections.Generic;
using System.Linq;
using SodApi;
using UnityEngine;
namespace NewLife;

public sealed partial class Plugin : SodPlugin<Plugin>
{
	
	private int FurnishShelter(NewAddress a, out int failed, NewRoom skip = null, NewRoom only = null,
		List<string> already = null, bool shop = true, ShopLayout layout = null, bool more = false)
	{
		if (layout == null) layout = ShelterLayout;
		// Set before the early returns, as an out parameter must be.
		failed = 0;
		// With more set, this call adds to an earlier pass: the address's surfaces and the shop
		// piece count carry over.
		if (!more)
		{
			_surfaces.RemoveAll(s => s.AddressId == a.id);
			_shopPieces = 0;
		}
		_layoutInfo = "";
		var rooms = new List<(NewNode n, Vector3 p, NewRoom room)>();
		foreach (object o in Native.Items(Native.Get(a, "nodes")))
		{
			if (!(o is NewNode node)) continue;
			Vector3? pn = NodePos(node);
			if (pn == null) continue;
			var p = pn.Value;
			// A room equal to skip is dropped even when it is also `only`.
			if (!(Native.Get(node, "room") is NewRoom r) || r == skip) continue;
			if (only != null ? r != only : NotForPlace(r)) continue;
			rooms.Add((node, p, r));
		}
		if (rooms.Count == 0)
		{
			_layoutInfo = "no room";
			// Every exit clears _deletedNow, so the pending deletions count for this one call
			// only.
			_deletedNow.Clear();
			return 0;
		}
		// The main room: the one with the most nodes, narrowed down to its most common floor level.
		NewRoom main = only ?? (from r in rooms group r by r.room into g orderby g.Count() descending select g.Key).First();
		var nodes = rooms.Where(x => x.room == main).ToList();
		// Heights are binned by half units. y 3.2 gives 6.4, key 6, floor 3.0; y 3.3 gives 6.6,
		// key 7, floor 3.5.
		float floorY = (from h in (from x in nodes group x by Mathf.Round(x.p.y * 2)) orderby h.Count() descending select h.Key).First() / 2;
		nodes = nodes.Where(x => Mathf.Abs(x.p.y - floorY) < 1f).ToList();
		if (nodes.Count < 4)
		{
			_layoutInfo = $"main room too small ({nodes.Count} nodes)";
			_deletedNow.Clear();
			return 0;
		}
		float step = NodeStep(nodes);
		Vector3 o0 = nodes[0].p;
		var grid = new Dictionary<(int, int), (NewNode n, Vector3 p, NewRoom room)>();
		// Nodes falling in the same cell overwrite one another, and the last one wins.
		foreach (var x in nodes) grid[Cell(x.p)] = x;
		// Spots already covered by the furniture in the room (bar what is being deleted now).
		var taken = new HashSet<(int, int)>();
		foreach (object o in Native.Items(Native.Get(main, "individualFurniture")))
		{
			// Furniture in _deletedNow is going away, so its cells stay free.
			if (!(o is FurnitureLocation fl) || _deletedNow.Contains(fl.Pointer)) continue;
			// Separate try blocks, so a failure reading coversNodes still lets the anchor node
			// count.
			try { foreach (object k in Native.Items(fl.coversNodes)) { Vector3? kp0 = NodePos(k); if (kp0 != null) { var kp = kp0.Value; taken.Add(Cell(kp)); } } } catch { }
			try { Vector3? ap0 = NodePos(fl.anchorNode); if (ap0 != null) { var ap = ap0.Value; taken.Add(Cell(ap)); } } catch { }
		}
		// The ways out are kept free: the place's doors, and the main room's own entrances. Windows
		// and entrances inside the room are left alone.
		var doors = new List<Vector3>();
		// If this fails, doors stays empty and the door side keeps its default.
		try { doors = (from e in Native.Items(Native.Get(a, "entrances")) select Native.Get(Native.Get(e, "door"), "transform") as Transform into t where t != null select t.position).ToList(); } catch { }
		// For example, p (1, 0, 1) and d (0, 1) give (1, 0, 4).
		Vector3 FacePoint(Vector3 p, (int, int) d) => p + new Vector3(d.Item1, 0, d.Item2) * 3f;
		var target = new List<Vector3>(doors);
		int doorN = 0, winN = 0, insideN = 0, unverified = 0;
		var doorless = new List<Vector3>();
		try
		{
			foreach (object e in Native.Items(Native.Get(main, "entrances")))
			{
				// Case-insensitive match on the access type and the door's name together.
				if ((Native.Get(e, "accessType")?.ToString() + " " + NameOfObj(Native.Get(e, "door"))).IndexOf("window", StringComparison.OrdinalIgnoreCase) >= 0) { winN++; continue; }
				if (InnerEntrance(e)) insideN++; else
				{
				Vector3? opt = null;
				object wap = Native.Get(e, "worldAccessPoint");
				// A zero access point counts as unset.
				if (wap is Vector3 wav && wav != Vector3.zero) opt = wav;
				// Without an access point: halfway between the two nodes it joins, else the door itself.
				if (opt == null)
				{
					Vector3? fullN = NodePos(Native.Get(e, "fromNode"));
					Vector3? toN = fullN != null ? NodePos(Native.Get(e, "toNode")) : null;
					if (fullN != null && toN != null) opt = (fullN.Value + toN.Value) / 2;
				}
				if (opt == null && Native.Get(Native.Get(e, "door"), "transform") is Transform dt) opt = dt.position;
				if (opt != null)
				{
					doorN++;
					// Doorless openings are held apart from the doors. Up to max(8, grid/4) are
					// kept clear: a 60-node grid allows 15, a 20-node grid 8. Above that, none are
					// kept clear, and they move from the door count to the unverified count.
					if (Native.Get(e, "door") == null) doorless.Add(opt.Value); else target.Add(opt.Value);
				}
				}
			}
		}
		catch { }
		// Doorless openings are kept clear too, unless there are too many of them to trust.
		if (doorless.Count <= System.Math.Max(8, grid.Count / 4)) target.AddRange(doorless);
		else { unverified = doorless.Count; doorN -= doorless.Count; }
		// A node is taken when a way out lies within one step of it, height included, and inside
		// the height band. Squared distances are compared.
		foreach (var kv in grid) if (target.Any(p => p.y > kv.Value.p.y - 1f && p.y < kv.Value.p.y + floorY && (p - kv.Value.p).sqrMagnitude < step * step)) taken.Add(kv.Key);
		Vector3 centre = Vector3.zero;
		foreach (var x in nodes) centre += x.p;
		centre /= nodes.Count;
		(int, int)[] dirs = { (0, 1), (0, -1), (1, 0), (-1, 0) };
		(int, int) n = (0, -1);
		var doorHere = (from p in doors where (p.x > centre.x - 0.2f && p.x < centre.x + step * .9f && p.z > centre.z - 0.2f && p.z < centre.z + step * .9f && p.y > centre.y - floorY - 0.5f && p.y < centre.y + floorY + 0.5f) select p).ToList();
		// The door side: towards the nearest door, the layouts being measured from it.
		if (doorHere.Count == 0 && doors.Count > 0) doorHere = new List<Vector3> { doors.OrderBy(p => Vector2.Distance(new Vector2(p.x, p.z), new Vector2(centre.x, centre.z))).First() };
		// With no door at all, n keeps its default (0, -1).
		if (doorHere.Count > 0)
		{
			Vector3 d = doorHere.OrderBy(p => Vector2.Distance(new Vector2(p.x, p.z), new Vector2(centre.x, centre.z))).First() - centre;
			// The larger horizontal offset picks the axis, and ties go to z. An offset of (2, 0,
			// -3) gives (0, -1).
			n = (Mathf.Abs(d.x) > Mathf.Abs(d.z)) ? (d.x > 0 ? 1 : -1, 0) : (0, d.z > 0 ? 1 : -1);
		}
		(int, int) back = (-n.Item1, -n.Item2), side = (n.Item2, n.Item1);
		// The walls: for every node, the directions in which the grid ends.
		var walls = new Dictionary<(int, int), List<(int, int)>>();
		// Cells with no missing neighbour stay out of walls. So walls.ContainsKey marks the edge,
		// and two or more entries mark a corner.
		foreach (var c in grid.Keys)
			foreach (var dd in dirs)
				if (!grid.ContainsKey(StepCell(c, dd, 1)))
				{
					if (!walls.TryGetValue(c, out var ws)) walls[c] = ws = new List<(int, int)>();
					ws.Add(dd);
				}
		// The grid helpers. A cell is a node's place counted in node steps from the first node,
		// on x and z; directions are unit steps on those two axes.
		(int, int) Cell(Vector3 p) => ((int)Mathf.Round((p.x - o0.x) / step), (int)Mathf.Round((p.z - o0.z) / step));
		int Dot((int, int) c, (int, int) d) => c.Item1 * d.Item1 + c.Item2 * d.Item2;
		// Axis 0 is the lateral position (along side), axis 1 the depth (along n).
		int Tang((int, int) c, int axis) => axis == 0 ? Dot(c, side) : Dot(c, n);
		bool Free((int, int) c) => grid.ContainsKey(c) && !taken.Contains(c);
		(int, int)? FreeOn(List<(int, int)> cells)
		{
			foreach (var c in cells) if (Free(c)) return c;
			return null;
		}
		// Places the piece on the cell's node, its front towards facing, and takes the cell. A
		// taken cell or a failed placement gives null.
		FurnitureLocation Bolt(FurniturePreset p, (int, int) c, (int, int) facing)
		{
			if (p == null || !Free(c)) return null;
			FurnitureLocation fl = PlaceGameFurniture(p, grid[c].n, main, Heading(facing));
			if (fl != null) taken.Add(c);
			return fl;
		}
		// The shelf pillars placed so far; a pillar cell is a free cell right next to one.
		var pillars = new HashSet<(int, int)>();
		bool Pillar((int, int) c) => !pillars.Contains(c) && dirs.Any(d => pillars.Contains(StepCell(c, d, 1)));
		// Against a side wall a piece faces away from it; anywhere else it faces the front wall.
		(int, int) FrontWall((int, int) c) => walls.TryGetValue(c, out var ws) && ws.Count == 1 && ws[0] != back && ws[0] != n ? (-ws[0].Item1, -ws[0].Item2) : n;
		// With its back to the wall: the back wall first, else the cell's first wall.
		(int, int) backWall((int, int) c) => !walls.TryGetValue(c, out var ws) || ws.Count == 0 || ws.Contains(back) ? n : (-ws[0].Item1, -ws[0].Item2);
		// A citizen on the payroll of this place.
		bool IsWorker(object npc) => npc is Human h && a.company != null && h.job?.employer != null && h.job.employer.companyID == a.company.companyID;
		// grid is not empty here, since at least four nodes passed.
		int frontDepth = grid.Keys.Min(c => Dot(c, n)), backDepth = grid.Keys.Max(c => Dot(c, n));
		// The back half of the room, away from the door side.
		bool BackBand((int, int) c) => Dot(c, n) * 2 >= frontDepth + backDepth;
		// Depths 0 to 6 put the counter row at 5. Depths 0 to 3 leave it at 3, equal to backDepth,
		// a case checked further on.
		int counterDepth = backDepth - (backDepth - frontDepth >= 4 ? 1 : 0);
		// Mathf.Round rounds halves to even. Front-row side values 1 and 2 give 1.5 and so 2;
		// values 2 and 3 give 2.5 and so 2 as well.
		int latMid = (int)Mathf.Round((float)grid.Keys.Where(c => Dot(c, n) == frontDepth).Average(c => Dot(c, side)));
		int placed = 0;
		string[] counterStock = layout.Counter ?? new string[0];
		bool anySurface = false;  // whether the counter stock has a surface yet
		// A worker already in the room serves the counter stock.
		FurnitureLocation worker = Native.Items(Native.Get(main, "individualFurniture")).OfType<FurnitureLocation>().FirstOrDefault(c => IsWorker(c.npc));
		if (worker != null)
		{
			anySurface = true;
			_surfaces.Add(new ShopSurface { Fl = worker, Items = counterStock, Face = centre, Floor = floorY, AddressId = a.id });
		}
		// The layout's back pieces, in order along the back row; the pieces in `already` are skipped once.
		var skipOnce = already != null ? new List<string>(already) : new List<string>();
		var backPieces = new List<string>(layout.Back ?? new string[0]);
		var wideBack = grid.Keys.Where(c => Dot(c, back) == backDepth).OrderBy(c => -Dot(c, side)).ThenBy(c => -Dot(c, n)).ToList();
		if (layout.StageCorner)
		{
			// With a stage corner the back pieces go over the interior instead, from its fuller half.
			var interior = grid.Keys.Where(c => Dot(c, n) > frontDepth + 1 && Dot(c, n) < backDepth).ToList();
			if (interior.Count > 0)
			{
				int minL = interior.Min(c => Dot(c, side)), maxL = interior.Max(c => Dot(c, side));
				// Integer halving: side values 0 to 5 split at 2, and ties go to the lower half.
				int stage = interior.Count(c => Dot(c, side) <= (minL + maxL) / 2), rest = interior.Count(c => Dot(c, side) > (minL + maxL) / 2);
				bool low = stage >= rest;
				wideBack = interior.OrderByDescending(c => Dot(c, side)).ThenBy(c => low ? c.Item2 : -c.Item2).ToList();
			}
		}
		foreach (string piece in backPieces)
		{
			if (skipOnce.Remove(piece)) continue;
			FurniturePreset p = PetDecor.Presets.FirstOrDefault(pr => pr != null && pr.name == piece);
			(int, int)? at = FreeOn(wideBack);
			// failed counts a missing preset, no free spot, or a bolt that returned null.
			if (p != null && at != null && Bolt(p, at.Value, n) != null) placed++; else failed++;
		}
		// The tables used so far, and the shelves' stock.
		int w = 0;
		string[][] bShelves = layout.Shelves ?? new string[0][];
		// Island and aisle layouts: a counter by the front wall, the tables, the shelf pillars, then
		// the features, the wall run and the floor rows.
		if ((layout.Island || layout.Aisles) && shop)
		{
			int doorLat = doorHere.Count > 0 ? Tang(Cell(doorHere.OrderBy(p => Vector2.Distance(new Vector2(p.x, p.z), new Vector2(centre.x, centre.z))).First()), 0) : latMid;
			// The counter one node off the front wall, running away from the door side, its till
			// facing into the room.
			if (layout.Desk && !anySurface)
			{
				var cp = new List<FurniturePreset>(CounterParts(layout.PlaceId));
				if (cp.Count == 0) { var c = ShopPiece("counter", layout.PlaceId); if (c != null) cp.Add(c); }
				int cDepth = frontDepth + 1;
				foreach (var start in grid.Keys.Where(c => Dot(c, n) == cDepth).OrderBy(c => c.Item2).ToList())
				{
					// The run goes away from the door. With doorLat 0, a start at lateral 3 runs
					// along +side.
					int away = Tang(start, 0) > doorLat ? 1 : -1;
					var side2 = (side.Item1 * away, side.Item2 * away);
					var cells = new List<(int, int)>(); var q = start; bool ok = true;
					foreach (var part in cp)
					{
						// Any occupied or corner cell drops this whole start, so from here the
						// counter goes down complete or not at all.
						if (!Free(q) || walls.TryGetValue(q, out var ws2) && ws2.Count >= 2) { ok = false; break; } // no corners
						// Each part advances by its width rounded, at least one cell: 2.4 gives 2,
						// 0.3 gives 1.
						cells.Add(q); q = StepCell(q, side2, Mathf.Max(1, (int)Mathf.Round(part.classes[0].objectSize.x)));
					}
					if (!ok) continue;
					for (int ci = 0; ci < cp.Count; ci++)
					{
						FurnitureLocation cf = Bolt(cp[ci], cells[ci], back);
						// Only the first part that is bolted carries the counter stock.
						if (cf != null) { _shopPieces++; if (!anySurface) _surfaces.Add(new ShopSurface { Fl = cf, Items = counterStock, Face = FacePoint(grid[cells[ci]].p, back), Floor = floorY, AddressId = a.id }); anySurface = true; }
					}
					// The cells in front of the counter stay clear.
					foreach (var rr in cells) { var ra = StepCell(rr, n, 1); if (grid.ContainsKey(ra)) taken.Add(ra); }
					// Only the first start whose cells are all free is used.
					break;
				}
			}
			var table = layout.Island ? ShopPiece("table", layout.PlaceId) : null;
			if (table != null && layout.Tables != null)
				foreach (var c in (from r in grid.Keys where Dot(r, n) >= counterDepth select r).OrderBy(c => Dot(c, back)).ThenBy(c => Mathf.Abs(Tang(c, 0))).ToList())
				{
					if (w >= layout.Tables.Length) break;
					FurnitureLocation ff = Bolt(table, c, n);
					if (ff != null) { _surfaces.Add(new ShopSurface { Fl = ff, Items = layout.Tables[w], Face = FacePoint(grid[c].p, n), Floor = floorY, AddressId = a.id }); _shopPieces++; w++; }
				}
			// The shelf pillars: two rows across the middle of the room, two or three wide, each with
			// the next of the layout's shelf stocks; the ground around them is then taken.
			var shelfPiece = layout.Island && bShelves.Length > 0 ? ShopPiece("shelf", layout.PlaceId) : null;
			if (shelfPiece != null)
			{
				// Integer midpoint rounded up: depths 0 to 6 give 3, and 0 to 7 give 4. The rows
				// used are depthMid and depthMid - 1.
				int depthMid = (frontDepth + backDepth + 1) / 2;
				int latLo = grid.Keys.Min(c => Tang(c, 0)), latHi = grid.Keys.Max(c => Tang(c, 0));
				int wide = latHi - latLo >= 7 ? 3 : 2;
				int sci = 0;
				for (int r = 0; r < 2; r++)
					for (int k = 0; k < wide; k++)
					{
						// With wide 3 the columns are latMid-1 to latMid+1; with wide 2 they are
						// latMid-1 and latMid.
						int lat2 = latMid - wide / 2 + k, dep2 = depthMid - r;
						// FirstOrDefault yields (0, 0) when no cell matches, so the test below
						// checks lat2 and dep2 again rather than trusting the key.
						var c2 = grid.Keys.FirstOrDefault(cc => Tang(cc, 0) == lat2 && Tang(cc, 1) == dep2);
						if (grid.ContainsKey(c2) && Tang(c2, 0) == lat2 && Tang(c2, 1) == dep2 && !walls.ContainsKey(c2)
							&& Tang(c2, 1) > frontDepth + 1 && Tang(c2, 1) < backDepth)
						{
							var face2 = r == 0 ? back : n;
							FurnitureLocation fl2 = Bolt(shelfPiece, c2, face2);
							// sci counts only placed shelves, so the stocks cycle over them. Two
							// stocks on five pillars give 0, 1, 0, 1, 0.
							if (fl2 != null) { pillars.Add(c2); _surfaces.Add(new ShopSurface { Fl = fl2, Items = bShelves[sci % bShelves.Length], Face = FacePoint(grid[c2].p, face2), Floor = floorY, AddressId = a.id }); _shopPieces++; sci++; }
						}
					}
				foreach (var c2 in grid.Keys.ToList()) if (Pillar(c2)) taken.Add(c2);
			}
			if (layout.Aisles)
			{
				// The features, each on the first free spot along the middle line, by the pillars or
				// in the back corner.
				var feats = layout.Features ?? new string[0];
				foreach (string fp in feats)
				{
					var piece = PetDecor.Presets.FirstOrDefault(pr => pr != null && pr.name == fp);
					(int, int)? at = FreeOn((from r in grid.Keys where (Tang(r, 0) == 0) || Pillar(r) select r).Concat(from r in grid.Keys where Mathf.Abs(Tang(r, 0)) >= 2 && ((Dot(r, back) == backDepth - 1 && Dot(r, side) <= 1) || (layout.Center != null && Dot(r, back) >= backDepth - 2 && Dot(r, side) >= grid.Keys.Max(c => Dot(c, side)) - 1)) select r).OrderBy(c => Dot(c, side)).ThenBy(c => -Dot(c, n)).ToList());
					if (piece == null || at == null) failed++;
					else if (Bolt(piece, at.Value, back) != null) placed++; else failed++;
				}
				// The wall run along the long wall; tall pieces only where the wall is tall.
				var wall2 = (from c in grid.Keys where Dot(c, n) == backDepth - 1 && Tang(c, 0) >= 2 where Tang(c, 0) <= latMid - 2 orderby Mathf.Abs(Tang(c, 0)), Dot(c, side) select c).ToList();
				// The lateral extent of every row, for the floor rows.
				var rowMin = new Dictionary<int, int>();
				var rowMax = new Dictionary<int, int>();
				foreach (var c in grid.Keys)
				{
					int dep = Tang(c, 1), lat = Tang(c, 0);
					rowMin[dep] = rowMin.TryGetValue(dep, out var lo) ? Math.Min(lo, lat) : lat;
					rowMax[dep] = rowMax.TryGetValue(dep, out var hi) ? Math.Max(hi, lat) : lat;
				}
				// A long room has a depth span of 8 or more and takes the three rows around
				// crossRow. Depths 0 to 7 give crossRow 3 and only row 3. Row ends are always left
				// out of the floor rows.
				bool longRoom = backDepth - frontDepth >= 8;
				int crossRow = (frontDepth + backDepth) / 2;
				// The floor rows: inner spots around the middle row, a wider band in a long room.
				var feats3 = (from c in grid.Keys
					where !walls.ContainsKey(c) && Tang(c, 0) > rowMin[Tang(c, 1)] && Tang(c, 0) < rowMax[Tang(c, 1)]
					where longRoom ? Mathf.Abs(Tang(c, 1) - crossRow) <= 1 : Tang(c, 1) == crossRow
					orderby Mathf.Abs(Tang(c, 0)), Dot(c, side) select c).ToList();
				var wall2Run = layout.WallRun ?? new string[0];
				if (feats3.Count < 2 && layout.Center != null && layout.Center.Length > 0)
				{
					// With hardly any floor spots, the centre pieces go along the wall too.
					var fb = new List<string>();
					// Pieces alternate: a wall run A, B, C with centre X gives A X B X C X. With
					// no wall run, only the centre pieces are used.
					for (int i = 0; i < Math.Max(wall2Run.Length, layout.Center.Length); i++)
					{
						if (wall2Run.Length > 0) fb.Add(wall2Run[i % wall2Run.Length]);
						fb.Add(layout.Center[i % layout.Center.Length]);
					}
					wall2Run = fb.ToArray();
				}
				int w2 = 0, w2p = 0, w2n = 0, w2b = 0, w2u = 0;
				if (wall2Run.Length > 0)
					foreach (var c in wall2)
					{
						// An occupied cell does not advance w2, so the next free cell gets the
						// same piece.
						if (!Free(c)) { w2u++; continue; }
						if (!walls.ContainsKey(c)) continue; // not by a wall
						if (walls[c].Count >= 2) { w2n++; continue; } // a corner
						// The wall on the n side is preferred. FirstOrDefault gives (0, 0) when
						// there is none, and then the cell's first wall is used.
						var wd = walls[c].FirstOrDefault(x => (x.Item1, x.Item2) == n); if (wd.Item1 == 0 && wd.Item2 == 0) wd = walls[c][0];
						var pick = wall2Run[w2 % wall2Run.Length];
						// A "-" uses up both the cell and its place in the run.
						if (pick == "-") { w2++; continue; } // a gap, on purpose
						bool tall = TallWallAt(grid[c].p, wd);
						FurniturePreset p = null;
						// Each name is tried at most once per cell. The increment runs once more
						// after a piece is found, so w2 always moves past the chosen name. A cell
						// where every piece is tall on a low wall stays empty after a full cycle.
						for (int i = 0; p == null && i < wall2Run.Length; i++, w2++)
						{
							string nameNow = wall2Run[w2 % wall2Run.Length];
							if (!tall && (PetDecor.ItemOf(nameNow)?.TallWall ?? false)) continue; // a tall piece on a low wall: the next one
							p = PetDecor.Presets.FirstOrDefault(pr => pr != null && pr.name == nameNow);
						}
						if (p != null && Bolt(p, c, (-wd.Item1, -wd.Item2)) != null) { placed++; w2p++; }
					}
				// The centre pieces on the floor rows, in turn, facing across or along the aisle.
				var center = layout.Center ?? new string[0];
				int ci = 0, cn = 0;
				if (center.Length > 0)
					foreach (var c in feats3)
					{
						if (!Free(c)) continue;
						var tt = PetDecor.Presets.FirstOrDefault(pr => pr != null && pr.name == center[ci % center.Length]);
						// The centre index moves on for every free spot tried, even when the piece
						// is missing or fails to bolt.
						ci++;
						if (tt != null && Bolt(tt, c, layout.RowsAcross ? back : (Tang(c, 0) <= latMid ? side : (-side.Item1, -side.Item2))) != null) { placed++; cn++; }
					}
				_aisleInfo = $"walls {w2p} placed ({w2n} corners, {w2b} by a pillar, {w2u} taken of {wall2.Count}), floor {cn} of {feats3.Count} spots";
			}
		}
		// Still no counter: one across the room, facing the door side; the space behind it is kept clear.
		if (shop && layout.Desk && !anySurface)
		{
			var cp = new List<FurniturePreset>(CounterParts(layout.PlaceId));
			if (cp.Count == 0) { var c = ShopPiece("counter", layout.PlaceId); if (c != null) cp.Add(c); }
			// The total cells the counter spans: parts 1.0 and 2.4 wide give 1 + 2 = 3.
			int width = cp.Sum(q => Mathf.Max(1, (int)Mathf.Round(q.classes[0].objectSize.x)));
			var bad = grid.Keys.Where(c => Dot(c, n) <= latMid + 1 && Dot(c, n) >= counterDepth).OrderBy(c => Mathf.Abs(Tang(c, 0) + width / 2 - latMid)).ToList();
			foreach (var start in bad)
			{
				var cells = new List<(int, int)>(); var q = start; bool ok = true;
				foreach (var part in cp) { if (!Free(q)) { ok = false; break; } cells.Add(q); q = StepCell(q, side, Mathf.Max(1, (int)Mathf.Round(part.classes[0].objectSize.x))); }
				if (!ok) continue;
				for (int ci = 0; ci < cp.Count; ci++)
				{
					FurnitureLocation cf = Bolt(cp[ci], cells[ci], n);
					if (cf != null) { _shopPieces++; if (!anySurface) _surfaces.Add(new ShopSurface { Fl = cf, Items = counterStock, Face = FacePoint(grid[cells[ci]].p, n), Floor = floorY, AddressId = a.id }); anySurface = true; }
				}
				// With the counter on the back row there is nothing behind it to clear.
				if (counterDepth == backDepth) break;
				foreach (var rr in from r in grid.Keys where Tang(r, 1) > Tang(start, 1) select r) taken.Add(rr);
				break;
			}
		}
		// The stock shelves in the other layouts, each with the next of the shelf stocks, keeping the
		// way to the counter free.
		string[][] sq = layout.Shelves ?? new string[0][];
		var sp = shop && sq.Length > 0 && !layout.Island && !layout.Aisles ? ShopPiece("shelf", layout.PlaceId) : null;
		var qs = (from r in grid.Keys where Dot(r, n) >= latMid && BackBand(r) where Mathf.Abs(Tang(r, 0)) < latMid - 2 orderby Dot(r, back) descending, Tang(r, 0) select r).ToList();
		// want is qs.Count / 2, held between 2 and MaxShelves (at least 2). Nine spots and a
		// maximum of 3 give 3; two spots give 2.
		if (sp != null) { int want = UnityEngine.Mathf.Clamp(qs.Count / 2, 2, Math.Max(2, layout.MaxShelves)); int sh = 0; foreach (var c in qs) { if (sh >= want) break; if (Tang(c, 1) < counterDepth || counterDepth == backDepth || !Free(c) || Mathf.Abs(Tang(c, 0) - latMid) >= 2) { FurnitureLocation ff = Bolt(sp, c, FrontWall(c)); if (ff != null) { _surfaces.Add(new ShopSurface { Fl = ff, Items = sq[sh % sq.Length], Face = FacePoint(grid[c].p, FrontWall(c)), Floor = floorY, AddressId = a.id }); _shopPieces++; sh++; } } } }
		// The centre spots, from the back down; with none, any spot about the counter line.
		var centreW = (from r in grid.Keys where Dot(r, n) >= latMid - 1 where BackBand(r) orderby Dot(r, back) descending, Mathf.Abs(Tang(r, 0)) select r).ToList();
		if (centreW.Count == 0) centreW = (from r in grid.Keys where Mathf.Abs(Dot(r, back) - counterDepth) <= 1 orderby Mathf.Abs(Tang(r, 0)) descending select r).ToList();
		// The tables left over get the centre spots first, then the centre pieces, each once.
		var stockTables = new Queue<string[]>((layout.Tables ?? new string[0][]).Skip(w));
		var stockTable = shop && stockTables.Count > 0 ? ShopPiece("table", layout.PlaceId) : null;
		// In island and aisle layouts the centre pieces are placed elsewhere, so none are queued
		// here.
		var centreItems = new Queue<string>((layout.Island || layout.Aisles ? new string[0] : layout.Center ?? new string[0]).Where(c => PetDecor.Presets.Any(p => p != null && p.name == c)));
		foreach (var c in centreW) if (Free(c))
		{
			if (stockTable != null && stockTables.Count > 0)
			{
				FurnitureLocation ft = Bolt(stockTable, c, n);
				if (ft != null) { _surfaces.Add(new ShopSurface { Fl = ft, Items = stockTables.Dequeue(), Face = FacePoint(grid[c].p, n), Floor = floorY, AddressId = a.id }); _shopPieces++; }
				// The spot is used up even if the table fails to bolt. Its stock then stays queued
				// and ends up among the floor pieces.
				continue;
			}
			if (centreItems.Count == 0) break;
			var ip = PetDecor.Presets.FirstOrDefault(p => p != null && p.name == centreItems.Peek());
			centreItems.Dequeue();
			if (ip == null) { failed++; continue; }
			if (Bolt(ip, c, n) != null) placed++; else failed++;
		}
		// Centre pieces that found no spot count as failures.
		failed += centreItems.Count;
		// The floor pieces: the layout's own, the island's centre pieces, the stock of tables that
		// found no place, and the counter stock when there is no counter.
		var floor = new List<string>(layout.Floor ?? new string[0]);
		if (layout.Island && !layout.Aisles && layout.Center != null) floor.AddRange(layout.Center);
		foreach (string[] one in stockTables) floor.AddRange(one);
		if (!anySurface) floor.AddRange(counterStock);
		// Big pieces go to the shelf spots and along the walls, small ones to the centre spots; each
		// falls back on the other list.
		var bigSpots = qs.Concat(from r in grid.Keys where walls.ContainsKey(r) orderby Dot(r, back) descending select r).Where(r => Mathf.Abs(Tang(r, 0) - latMid) >= 2 || Tang(r, 1) < counterDepth).Distinct().ToList();
		var smallSpots = centreW.Concat(grid.Keys.Where(r => !walls.ContainsKey(r))).Distinct().ToList();
		foreach (string piece in floor)
		{
			if (skipOnce.Remove(piece)) continue;
			FurniturePreset p = PetDecor.Presets.FirstOrDefault(pr => pr != null && pr.name == piece);
			if (p == null) { failed++; continue; }
			PetDecor.Item ii = PetDecor.ItemOf(piece);
			// Pieces with no item entry count as small.
			bool big = ii != null && ii.Size >= 0.9f;
			var at = FreeOn(big ? bigSpots : smallSpots);
			bool fromBig = big;
			// fromBig records which list gave the spot, since the wall-facing rule depends on it.
			if (at == null) { at = FreeOn(big ? smallSpots : bigSpots); fromBig = !big; }
			if (at == null) { failed++; continue; }
			// A big piece by a wall stands with its back to the wall.
			FurnitureLocation f = Bolt(p, at.Value, fromBig && walls.ContainsKey(at.Value) ? backWall(at.Value) : n);
			if (f != null) placed++; else failed++;
		}
		// Up to two plants by the front wall.
		var plant = shop && layout.Plants ? ShopPiece("plant", layout.PlaceId) : null;
		if (plant != null)
			foreach (var c in grid.Keys.Where(c => Free(c) && walls.ContainsKey(c) && Tang(c, 1) == frontDepth).Take(2).ToList())
				if (Bolt(plant, c, n) != null) _shopPieces++;
		_deletedNow.Clear();
		_layoutInfo = (layout.Aisles ? _aisleInfo + "; " : "") + $"main room '{main.name}' {grid.Count} nodes ({step:0.0} m), door side {n}, {doorN} ways out kept free ({winN} windows not, {insideN} inside the room not, {unverified} doorless openings not), {taken.Count} taken";
		// Counters, tables, shelves and plants count in _shopPieces, not in the return value.
		return placed;
	}

	/// <summary>An entrance between two parts of the same room, not a way out of it.</summary>
	private static bool InnerEntrance(object e)
	{
		try { return Native.Get(Native.Get(e, "fromNode"), "room") is NewRoom from && Native.Get(Native.Get(e, "toNode"), "room") is NewRoom to && from.Pointer == to.Pointer; }
		catch { return false; }
	}
}
