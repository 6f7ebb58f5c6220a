/*
 * Gives each cat or dog that has lived in the player's flat for two days a framed photo on a
 * nearby table or shelf. PetPhotoTick drives the work each tick: it removes the frames while the
 * player is away, rebuilds saved ones on return, and, no more than once a minute, tries to take a
 * new photo. Snapshot renders and checks the picture, EncodePng and Crc write it to disk as a PNG,
 * and ShowPhoto builds the frame from the cached or saved image. The file ends with a status line
 * and with recording of the pet furniture the player has placed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using SodApi;
using BepInEx;
using UnityEngine;

namespace NewLife;

public sealed partial class Plugin : SodPlugin<Plugin>
{
    private void PetPhotoTick(NewAddress home, bool atHome)
    {
        if (!atHome)
        {
            // Away from home: take the frames down; they are put up again
            // on the next visit.
            if (_photoFrames.Count > 0)
            {
                // Destroy is wrapped so one bad frame cannot stop the rest from being removed.
                foreach (var o in _photoFrames.Values)
                {
                    try { if (o != null) UnityEngine.Object.Destroy(o); }
                    catch { }
                }

                // Clearing the map lets the display loop below rebuild every frame on the next
                // visit.
                _photoFrames.Clear();
            }

            return;
        }

        // A photo saved last visit stands again as soon as we are back.
        long today = Sod.Time.Now.DayIndex;
        // ToList takes a snapshot before ShowPhoto adds keys to _photoFrames during the loop.
        foreach (var st in MyPets.Where(x => x.HasPhoto && !_photoFrames.ContainsKey(x.Id)).ToList())
            ShowPhoto(st, home);

        // Everything below is throttled by _photoRetry, which is set further down.
        if (UnityEngine.Time.realtimeSinceStartup < _photoRetry) return;

        // A pet qualifies once at least two days have passed since Since: Since 10 qualifies on
        // day 12 but not on day 11. A negative Since never qualifies.
        var due = MyPets.FirstOrDefault(x => !x.Sitting && !x.HasPhoto && x.Since >= 0
            && today - x.Since >= 2 && (x.Kind == "cat" || x.Kind == "dog"));
        if (due == null) return;
        // The pet must be standing still in the scene, or the camera would aim at a moving or
        // hidden body.
        var actor = _actors.FirstOrDefault(x => x.PetId == due.Id && x.Root != null && x.Root.activeInHierarchy
            && !x.Moving && !x.Follow);
        if (actor == null) return;

        // The next try is pushed a minute ahead before any work, so a later early return still
        // waits.
        _photoRetry = UnityEngine.Time.realtimeSinceStartup + 60f;

        // Tables and shelves only, between 0.4 and 1.6 above the pet, and
        // none that another photo already stands on.
        var picks = FurnitureSpots(home.id, actor.Root.transform.position).Where(s => s.Item2 == 't'
                && s.Item1.y - actor.Root.transform.position.y > 0.4f
                && s.Item1.y - actor.Root.transform.position.y < 1.6f).Where(s => !MyPets.Any(q => q.HasPhoto
                && new UnityEngine.Vector3(q.PhotoX, q.PhotoY, q.PhotoZ) == s.Item1)).ToList();
        // Only 't' spots count, with a height above the pet in the open range 0.4 to 1.6: a pet at
        // y 0 allows a spot at 0.9 but not one at 1.7. A spot is taken only if another photo sits
        // at exactly the same position.
        if (picks.Count == 0) { _photoInfo = "no table or shelf found for a photo"; return; }

        var tex = Snapshot(actor);
        _petPhotoTries++;
        // The attempt is counted even when it fails, and a failed snapshot waits ten minutes
        // instead of one.
        if (tex == null) { _photoRetry = UnityEngine.Time.realtimeSinceStartup + 600f; return; }

        // Keep the picture on disk so it can be shown again after a restart.
        string dir = Path.Combine(Mod.DataDir, "photos");
        Directory.CreateDirectory(dir);
        File.WriteAllBytes(Path.Combine(dir, due.Id + ".png"), EncodePng(tex));
        // Caching the texture lets ShowPhoto use it without reading the file back.
        _photoTex[due.Id] = tex;

        // The nearest free spot is used. The yaw turns the frame toward the pet in the horizontal
        // plane: a pet at (2,0,0) and a spot at (0,1,0) give toward (2,0,0) and a yaw of 90.
        var spot = picks.OrderBy(s => (s.Item1 - actor.Root.transform.position).sqrMagnitude).First().Item1;
        Vector3 toward = actor.Root.transform.position - spot;
        toward.y = 0;
        // A pet almost straight below the spot has no usable direction, so the yaw falls back to
        // 0.
        float yaw = toward.sqrMagnitude > 0.01f ? UnityEngine.Quaternion.LookRotation(toward.normalized).eulerAngles.y : 0f;
        // Only the stored state changes here. The display loop at the top builds the frame for any
        // pet with HasPhoto that has no entry in _photoFrames.
        ChangePets(l =>
        {
            var p = l.FirstOrDefault(x => x.Id == due.Id);
            if (p == null) return;
            p.HasPhoto = true;
            p.PhotoX = spot.x;
            p.PhotoY = spot.y;
            p.PhotoZ = spot.z;
            p.PhotoYaw = yaw;
        });
        Sod.Hud.Notify(Lang.F($"A framed photo of {due.Name} now stands in your flat."), NotifyStyle.Info);
        _photoInfo = $"photo of {due.Name} taken";
    }

    UnityEngine.Texture2D Snapshot(PetActor a)
    {
        UnityEngine.GameObject go = null;
        UnityEngine.RenderTexture rt = null;
        try
        {
            var main = UnityEngine.Camera.main;
            go = new UnityEngine.GameObject("NewLife photo camera");
            var cam = go.AddComponent<UnityEngine.Camera>();
            if (main != null) cam.CopyFrom(main);
            // Disabled, the camera draws only when Render is called below, not every frame.
            cam.enabled = false;
            cam.fieldOfView = 40f;
            cam.nearClipPlane = 0.05f;
            cam.farClipPlane = 25f;

            // In front of the animal, a little to the side and above, aimed
            // at its body rather than its feet.
            float size = a.Sp.Size * a.Scale;
            var to = a.Root.transform.position + UnityEngine.Vector3.up * size * 0.45f;
            var fwd = a.Root.transform.forward;
            fwd.y = 0;
            var dir = UnityEngine.Quaternion.Euler(0f, 25f, 0f) * fwd.normalized;
            // For example, size 0.5 aims 0.225 above the root. Unless 0.8 is larger, the
            // camera then stands 1.1 away and 0.175 higher.
            var from = to + dir * UnityEngine.Mathf.Max(0.8f, size * 2.2f)
                + UnityEngine.Vector3.up * size * 0.35f;
            // If something lies between the pet and the camera, the camera moves to 85% of the way
            // from the pet to the hit point, so it stays in front of that obstacle.
            if (UnityEngine.Physics.Linecast(to, from, out var hit, -1,
                UnityEngine.QueryTriggerInteraction.Ignore))
                from = UnityEngine.Vector3.Lerp(to, hit.point, 0.85f);

            cam.transform.position = from;
            cam.transform.LookAt(to);

            // 256 by 256 pixels with a 24-bit depth buffer; ReadPixels below copies from whichever
            // RenderTexture is active.
            rt = new UnityEngine.RenderTexture(256, 256, 24);
            cam.targetTexture = rt;
            cam.Render();

            var prev = UnityEngine.RenderTexture.active;
            UnityEngine.RenderTexture.active = rt;
            var tex = new UnityEngine.Texture2D(256, 256, UnityEngine.TextureFormat.RGB24, false)
            { name = "NewLife pet photo" };
            tex.ReadPixels(new UnityEngine.Rect(0, 0, 256, 256), 0, 0);
            tex.Apply();
            // The previous active target is put back so other rendering is not redirected.
            UnityEngine.RenderTexture.active = prev;
            cam.targetTexture = null;

            // A black or blown-out frame is no photo: drop it and try later.
            var px = tex.GetPixels32();
            double sum = 0;
            // Every 17th pixel is sampled, and each adds its brightness (r+g+b)/765, from 0 to 1.
            // On a 256 by 256 image that makes 3856 samples.
            for (int i = 0; i < px.Length; i += 17) sum += (px[i].r + px[i].g + px[i].b) / 765.0;
            double mean = sum / (px.Length / 17.0);
            // The mean must lie between 0.03 and 0.97, or the texture is destroyed and null is
            // returned.
            if (mean < 0.03 || mean > 0.97)
            {
                _photoInfo = $"photo came out {(mean < 0.03 ? "black" : "white")} ({mean:0.00})";
                UnityEngine.Object.Destroy(tex);
                return null;
            }

            tex.filterMode = UnityEngine.FilterMode.Bilinear;
            return tex;
        }
        catch (Exception e)
        {
            _photoInfo = "camera: " + e.Message;
            return null;
        }
        finally
        {
            // Runs on success and on failure alike. The temporary camera and render target never
            // outlive the call, and the returned texture belongs to the caller.
            try { if (rt != null) { rt.Release(); UnityEngine.Object.Destroy(rt); } } catch { }
            try { if (go != null) UnityEngine.Object.Destroy(go); } catch { }
        }
    }

    void ShowPhoto(PetState p, NewAddress home)
    {
        // The null entry keeps the display loop from retrying this pet on every tick. FunLine
        // counts only entries that are not null as shown.
        _photoFrames[p.Id] = null; // marked even if it fails, so it is tried once per visit
        try
        {
            UnityEngine.Texture2D tex;
            // The cached texture comes first. Otherwise the PNG written by PetPhotoTick is loaded,
            // and with no file the pet keeps its null entry until the next visit.
            if (!_photoTex.TryGetValue(p.Id, out tex) || tex == null)
            {
                string file = Path.Combine(Mod.DataDir, "photos", p.Id + ".png");
                if (!File.Exists(file)) return;
                tex = PetModels.PngTexture(File.ReadAllBytes(file), "photo " + p.Name);
                tex.filterMode = UnityEngine.FilterMode.Bilinear;
                _photoTex[p.Id] = tex;
            }

            Vector3 spot = new UnityEngine.Vector3(p.PhotoX, p.PhotoY, p.PhotoZ);
            var go = PetModels.Build("photo_frame", 0.26f, null, "photo of " + p.Name, false);
            // Leaving early here also keeps the null marker.
            if (go == null) return;
            go.transform.position = spot;
            go.transform.rotation = UnityEngine.Quaternion.Euler(0f, p.PhotoYaw, 0f);

            // The picture sits just in front of the frame, centred on the
            // frame's bounds.
            var quad = UnityEngine.GameObject.CreatePrimitive(UnityEngine.PrimitiveType.Quad);
            quad.name = "NewLife photo";
            var col = quad.GetComponent<UnityEngine.Collider>();
            // The collider is removed so the picture is not a physical object.
            if (col != null) UnityEngine.Object.Destroy(col);
            quad.transform.SetParent(go.transform, true);

            // The bounds start at the spot with zero size, so they always contain it, even if the
            // frame has no mesh renderers.
            var fb = new UnityEngine.Bounds(spot, UnityEngine.Vector3.zero);
            foreach (var r in go.GetComponentsInChildren<UnityEngine.MeshRenderer>())
                fb.Encapsulate(r.bounds);
            Vector3 front = go.transform.forward;
            // The picture is centred on the frame horizontally, raised 0.55 of the frame's height
            // above the spot, and moved 0.012 toward the frame's front.
            quad.transform.position = new UnityEngine.Vector3(fb.center.x, spot.y + fb.size.y * 0.55f, fb.center.z)
                + front * 0.012f;
            // A Unity quad's visible face points along its local -Z, so facing the quad away from
            // the frame's front shows the picture to the front.
            quad.transform.rotation = UnityEngine.Quaternion.LookRotation(-front, UnityEngine.Vector3.up);
            quad.transform.localScale = UnityEngine.Vector3.one;

            // The quad is parented to the frame, so undo the frame's own
            // (lossy) scale to keep the picture its intended size.
            float sx = 0.17f, sz = 0.17f;
            var ls = go.transform.lossyScale;
            // Dividing by the frame's lossy scale keeps the picture 0.17 wide in world units: a
            // frame scaled 0.5 gets a local scale of 0.34. Scales are floored at 0.0001 so the
            // division stays finite.
            quad.transform.localScale = new UnityEngine.Vector3(
                sx / UnityEngine.Mathf.Max(0.0001f, ls.x), sz / UnityEngine.Mathf.Max(0.0001f, ls.y), 1f);

            // A copy of the frame's material carrying the photo.
            var white = PetModels.Get("photo_frame")?.Material;
            var mr = quad.GetComponent<UnityEngine.MeshRenderer>();
            // Without the frame material or a renderer, the quad keeps its default material and
            // shows no photo.
            if (white != null && mr != null)
            {
                var mat = new UnityEngine.Material(white) { name = "NewLife photo " + p.Name };
                // The texture is set on each of these properties the material has, so it works
                // with several kinds of shader.
                foreach (var prop in new[] { "_BaseColorMap", "_MainTex", "_BaseMap" })
                    if (mat.HasProperty(prop)) mat.SetTexture(prop, tex);
                mr.sharedMaterial = mat;
            }

            LightLike(go, null, spot);
            // The real frame replaces the null marker only when every step has succeeded.
            _photoFrames[p.Id] = go;
        }
        catch (Exception e) { _photoInfo = "frame: " + e.Message; }
    }

    static byte[] EncodePng(UnityEngine.Texture2D tex)
    {
        int w = tex.width, h = tex.height;
        var pix = tex.GetPixels32();
        // Each row takes one filter byte plus three bytes per pixel. For 256 by 256 that is 769 ×
        // 256 = 196864 bytes. Alpha is dropped.
        var raw = new byte[(w * 3 + 1) * h];
        int k = 0;
        // Unity keeps row 0 at the bottom and PNG starts at the top, so rows are copied from y =
        // h-1 down.
        for (int y = h - 1; y >= 0; y--)
        {
            // Filter type 0, meaning the row is stored unfiltered.
            raw[k++] = 0;
            for (int x = 0; x < w; x++)
            {
                var c = pix[y * w + x];
                raw[k++] = c.r;
                raw[k++] = c.g;
                raw[k++] = c.b;
            }
        }

        byte[] idat;
        using (var ms = new MemoryStream())
        {
            // leaveOpen keeps ms readable after the zlib stream closes, and closing that stream
            // flushes the compressed data.
            using (var z = new ZLibStream(ms, CompressionLevel.Optimal, true)) z.Write(raw, 0, raw.Length);
            idat = ms.ToArray();
        }

        var outp = new MemoryStream();

        // A chunk is its length, 4-byte type, data, then a CRC over type and data. The integers
        // are reversed so that, from a little-endian BitConverter, they are written big-endian.
        void Chunk(string type, byte[] data)
        {
            var len = BitConverter.GetBytes(data.Length);
            Array.Reverse(len);
            outp.Write(len, 0, 4);
            var t = System.Text.Encoding.ASCII.GetBytes(type);
            outp.Write(t, 0, 4);
            outp.Write(data, 0, data.Length);
            // The CRC starts at all ones, runs over type then data, and is inverted at the end.
            uint crc = Crc(t, 0xFFFFFFFF);
            crc = Crc(data, crc) ^ 0xFFFFFFFF;
            var cb = BitConverter.GetBytes(crc);
            Array.Reverse(cb);
            outp.Write(cb, 0, 4);
        }

        try
        {
            // The fixed 8-byte signature that begins every PNG file.
            outp.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }, 0, 8);
            var ihdr = new byte[13];
            var wb = BitConverter.GetBytes(w); Array.Reverse(wb);
            var hb = BitConverter.GetBytes(h); Array.Reverse(hb);
            Buffer.BlockCopy(wb, 0, ihdr, 0, 4);
            Buffer.BlockCopy(hb, 0, ihdr, 4, 4);
            // Bytes 10 to 12 stay zero: default compression and filter method, no interlacing.
            ihdr[8] = 8; ihdr[9] = 2; // 8-bit RGB
            Chunk("IHDR", ihdr);
            Chunk("IDAT", idat);
            Chunk("IEND", new byte[0]);
            return outp.ToArray();
        }
        finally { outp.Dispose(); }
    }

    /// <summary>
    /// The standard table-driven CRC-32 used by PNG. The caller passes the running value, so two
    /// calls chain over consecutive buffers.
    /// </summary>
    static uint Crc(byte[] data, uint crc)
    {
        // The shared table is built on first use, with one entry for each byte value.
        if (_crcTable == null)
        {
            _crcTable = new uint[256];
            for (uint i = 0; i < 256; i++)
            {
                uint c = i;
                for (int j = 0; j < 8; j++) c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
                _crcTable[i] = c;
            }
        }

        foreach (var b in data) crc = _crcTable[(crc ^ b) & 0xFF] ^ (crc >> 8);
        return crc;
    }

    /// <summary>
    /// Builds a one-line status summary. Spot kinds are counted by their tag: 'c' sofa/bed, 't'
    /// table, 's' sill, 'r' rug.
    /// </summary>
    string FunLine()
    {
        return $"  fun: {_naps} naps, {_chases} chases, {_paws} things pawed off, {_throws} throws; photos: {_petPhotoTries} tried, {_photoFrames.Count(x => x.Value != null)} shown{(_photoInfo.Length > 0 ? " – " + _photoInfo : "")}; comfy spots known in {_furnSpots.Count} flat(s): {string.Join(" ", _furnSpots.Values.Select(l => $"[{l.Count(x => x.Item2 == 'c')} sofa/bed, {l.Count(x => x.Item2 == 't')} table, {l.Count(x => x.Item2 == 's')} sill, {l.Count(x => x.Item2 == 'r')} rug]"))}\n";
    }

    void DeclarePetFurnitureSave()
    {
        // The slot starts as an empty list when nothing is saved yet.
        _petFurn = Mod.Save.Slot("pet-furniture", () => new List<SavedPetFurniture>());
        // Forget what was restored and recorded when the world goes away.
        Sod.Game.WorldUnloaded += _ => { _petFurnRestored = false; _petFurnLast = ""; _petFurnTries = 0; };
        // Restoring starts over once the save data is ready.
        WhenDataReady("pet furniture", () => { _petFurnRestored = false; _petFurnTries = 0; });
    }

    /// <summary>
    /// Rounds to two decimals so that nearly equal positions match: (1.234, 0, 2.5) gives
    /// "1.23;0.00;2.50".
    /// </summary>
    private static string Key(UnityEngine.Vector3 v) => $"{v.x:0.00};{v.y:0.00};{v.z:0.00}";

    private static UnityEngine.Vector3? NodePos(object node)
    {
        var p = Native.Get(node, "position");
        // Anything that is not a Vector3, including a missing value, gives null.
        return p is UnityEngine.Vector3 v ? v : (UnityEngine.Vector3?)null;
    }

    void RecordPetFurniture(NewAddress home, List<FurnitureLocation> placed)
    {
        // Nothing is recorded until restoring has finished, so a layout that has not been restored
        // yet never replaces the saved list.
        if (home == null || !_petFurnRestored || _petFurn == null) return;
        try
        {
            var list = new List<SavedPetFurniture>();
            foreach (var f in placed)
            {
                var anchor = NodePos(f.anchorNode);
                // A piece whose anchor has no position is left out.
                if (anchor == null) continue;
                var s = new SavedPetFurniture
                { Preset = f.furniture.name, X = anchor.Value.x, Y = anchor.Value.y, Z = anchor.Value.z,
                    Angle = f.angle, OffX = f.offset.x, OffY = f.offset.y, OffZ = f.offset.z,
                    Scale = f.scaleMultiplier.x > 0.01f ? f.scaleMultiplier.x : 1f };
                foreach (var cn in Native.Items(f.coversNodes))
                {
                    var cp = NodePos(cn);
                    // The anchor is left out of its own covered nodes: only nodes more than 0.01
                    // away count.
                    if (cp != null && (cp.Value - anchor.Value).sqrMagnitude > 0.0001f) s.Covers.Add(Key(cp.Value));
                }

                list.Add(s);
            }

            // Stored pieces are kept too, by preset name only.
            foreach (var preset in StoredPetFurniture())
                list.Add(new SavedPetFurniture { Preset = preset, Stored = true });
            string sig = string.Join("|", list.Select(x => x.Stored ? x.Preset + "@stored"
                : $"{x.Preset}@{x.X:0.0},{x.Y:0.0},{x.Z:0.0}/{x.Angle}"));
            if (sig == _petFurnLast) return;
            // Resetting _petFurnLast on world unload makes sure the first record in a new world is
            // always written.
            _petFurnLast = sig;
            _petFurn.Value = list;
            _petFurnInfo = $"kept {list.Count} piece(s)";
        }
        catch (Exception e) { _petFurnInfo = "keeping failed: " + e.Message; }
    }
}
