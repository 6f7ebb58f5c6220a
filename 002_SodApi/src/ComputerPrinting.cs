using System;
using System.Collections.Generic;
using System.Text.Json;
using BepInEx.Logging;
using UnityEngine;

namespace SodApi;

/// A computer app's printer. The game has no item for an app's paper, so a printout item is declared here. A printed page lands
/// on the computer's tray and can be picked up and read. Co-op: documents are world items, so only the host makes one; a client
/// asks the host to. The text is kept in the per-run save, keyed by the item, and the item reads it from there.
internal static class ComputerPrinting
{
    internal const string Channel = "sodapi.computers";
    /// <summary>
    /// Message kinds on the channel: a client's request for a page, and the host's reply carrying
    /// whether it made one.
    /// </summary>
    private const byte KReq = 1, KRes = 2;

    private static ModItem _printout;

    // Text of the living pages, keyed by item id. Saved, so a page survives a reload.
    private static SaveSlot<Dictionary<string, PrintDto>> _texts;

    // One page's title and body. Pages made on the host for others are capped, so no one can bury the save in them.
    public sealed class PrintDto { public string T { get; set; } = ""; public string B { get; set; } = ""; }
    /// <summary>
    /// The count covers every saved page, the host's own included, so once it is reached clients
    /// are refused even if the host printed them all.
    /// </summary>
    private const int MaxRemotePrintouts = 5000;

    internal static void Init()
    {
        // A printout is a note with a body; its text is supplied at creation, and the item keeps none of its own.
        _printout = Sod.Content.Item(Kit.Self, "printout", new LocalizedText("Printout",
            ("Russian", "Распечатка")), b => b.Like("Note").ClearEffects().Readable(TextOf));
        _texts = Kit.Self.Save.Slot("computers.printouts", () => new Dictionary<string, PrintDto>());
        KitChannels.On(Channel, OnReceive, Kit.Self);
    }

    private static string TextOf(InteractableRef item)
    {
        var map = _texts?.Value;
        // Pages are keyed by the item id as a string. A page with no title is its body alone; T
        // "Memo" and B "Hi" give "<b>Memo</b>\n\nHi". An item with no saved entry reads as empty.
        return map != null && map.TryGetValue(item.Id.ToString(), out var d)
            ? (string.IsNullOrEmpty(d.T) ? d.B : "<b>" + d.T + "</b>\n\n" + d.B) : "";
    }

    // The host makes the page; a client asks the host to, and hears back whether it did.
    internal static void Print(ComputerScreen s, LocalizedText title, LocalizedText text, System.Action<bool> done)
    {
        var c = s.Computer.Native;
        if (c == null || c.printerParent == null) { Finish(s, done, false); return; }
        // A machine cannot print while it is printing one or while the tray still holds the last page.
        if (c.printedDocument != null || c.printTimer > 0f) { s.Sound("error"); Finish(s, done, false); return; }
        // Clipped here so the request stays small; the host clips again on arrival, because a
        // message may carry anything.
        string t = Clip(title?.Resolve(), 200), b = Clip(text?.Resolve(), 8000);
        Vector3 pos, rot;
        try
        {
            // Read before the tray is moved below, so the page is placed where the tray was.
            pos = c.printerParent.position;
            rot = c.ic.transform.eulerAngles;
            // The game's own loading state, shown while the page prints.
            c.SetTimedLoading(UnityEngine.Random.Range(0.5f, 1f), 0.33f);
            // Arms the printer's delay and pushes the tray out.
            c.printTimer = 1f;
            var oldPos = c.printerParent.localPosition;
            c.printerParent.localPosition = new Vector3(oldPos.x, oldPos.y, -0.05f);
            s.Sound("print");
        }
        catch (Exception ex) { s.Mod.Log.Once("pc-print", "Computer app '" + s.App.Id + "': printing failed: " + Guard.Unwrap(ex).Message, LogLevel.Warning); Finish(s, done, false); return; }
        if (Sod.Session.IsAuthority)
        {
            var doc = Create(pos, rot, t, b);
            // Holding the page in printedDocument makes every further print refuse until it is
            // taken; the removal handler then resets the tray.
            if (doc != null) try { c.printedDocument = doc; doc.OnRemovedFromWorld += (System.Action)(() => OnTaken(c)); } catch { }
            Finish(s, done, doc != null);
        }
        else
        {
            // An id is used up even with no callback; the host's reply for it is then dropped in
            // Answer.
            int id; lock (_pending) { id = _nextReq++; if (done != null) _pending[id] = ok => Finish(s, done, ok); }
            // No host means no answer; without this a page printed while there is none would wait for the host forever.
            if (done != null) Kit.Self.Ticks.After(10.0, () => Answer(id, false));
            Send(new Wire { K = KReq, Id = id, P = new[] { pos.x, pos.y, pos.z }, R = new[] { rot.x, rot.y, rot.z }, T = t, B = b }, SodApi.Net.Abstractions.Target.Host);
        }
    }

    // Once the page is taken, the tray goes back, unless a new page is already waiting on it.
    private static void OnTaken(ComputerController c)
    {
        try { if (c == null || c.Pointer == System.IntPtr.Zero || c.printedDocument != null) return; c.printerParent.localPosition = c.printOutStartPos; }
        catch { }
    }

    private static void Finish(ComputerScreen s, System.Action<bool> done, bool ok)
    { if (done != null) s.RunUser("print callback", () => done(ok)); }

    private static Interactable Create(Vector3 pos, Vector3 rot, string title, string body)
    {
        try
        {
            var preset = _printout?.GamePreset;
            if (preset == null) return null;
            var it = InteractableCreator.Instance.CreateWorldInteractable(preset, Player.Instance, null, null, pos, rot, null, null, "");
            if (it == null) return null;
            _texts.Update(m => { m[it.id.ToString()] = new PrintDto { T = title, B = body }; return m; });
            return it;
        }
        catch (Exception ex) { Kit.Self.Log.Once("pc-print-create", "Computers: the printout could not be created: " + Guard.Unwrap(ex).Message, LogLevel.Warning); return null; }
    }

    // What crosses the co-op channel, as JSON.
    private sealed class Wire
    {
        public byte K { get; set; }
        public int Id { get; set; }
        public float[] P { get; set; }
        public float[] R { get; set; }
        public string T { get; set; }
        public string B { get; set; }
        public bool Ok { get; set; }
    }
    private static readonly Dictionary<int, System.Action<bool>> _pending = new();
    private static int _nextReq = 1;

    private static void Send(Wire w, SodApi.Net.Abstractions.Target to, ushort player = 0)
    {
        try { KitChannels.Send(Channel, JsonSerializer.SerializeToUtf8Bytes(w), to, player); }
        catch (Exception ex) { Kit.Self.Log.Once("pc-send", "Computers: a co-op message could not be sent: " + Guard.Unwrap(ex).Message, LogLevel.Warning); }
    }

    private static readonly Dictionary<ushort, double> _lastReq = new();

    private static void OnReceive(PlayerRef from, byte[] data)
    {
        // The sender's own messages are ignored.
        if (data == null || data.Length == 0 || from.IsLocal) return;
        Wire w; try { w = JsonSerializer.Deserialize<Wire>(data); } catch { return; }
        if (w == null) return;
        switch (w.K)
        {
            case KReq:
                // Only the host serves requests. The reply below is sent even on refusal, so the
                // client learns at once instead of waiting out the timeout.
                if (!Sod.Session.IsAuthority) return;
                bool ok = false;
                if (Finite(w.P) && Finite(w.R) && Allow(from, new Vector3(w.P[0], w.P[1], w.P[2])))
                    ok = Create(new Vector3(w.P[0], w.P[1], w.P[2]), new Vector3(w.R[0], w.R[1], w.R[2]), Clip(w.T, 200), Clip(w.B, 8000)) != null;
                Send(new Wire { K = KRes, Id = w.Id, Ok = ok }, SodApi.Net.Abstractions.Target.Player, from.Id);
                break;
            case KRes:
                // A reply counts only when it comes from the host.
                if (from.IsHost) Answer(w.Id, w.Ok);
                break;
        }
    }

    // A message could carry any numbers, and a NaN position is what would break creation.
    private static bool Finite(float[] a) { if (a == null || a.Length != 3) return false; foreach (var v in a) if (!float.IsFinite(v) || Math.Abs(v) > 100000f) return false; return true; }

    // A client may ask once a second, for a page near where they stand, while the saved pages are not too many.
    private static bool Allow(PlayerRef from, Vector3 pos)
    {
        var now = Ticks.Now;
        if (_lastReq.TryGetValue(from.Id, out var t) && now - t < 1) return false;
        // Stamped before the other checks, so a request refused for count or distance still uses
        // up that player's second.
        _lastReq[from.Id] = now;
        // The map of page text is saved, so it must not grow without bound either: a second of rate limiting still lets thousands in over a night.
        if ((_texts?.Value?.Count ?? 0) >= MaxRemotePrintouts) return false;
        var who = from.Native;
        // With no citizen to measure from, the distance check is skipped.
        if (who == null) return true;
        var d = who.transform.position - pos;
        // Squared distance against 15 squared, so no square root is needed.
        return d.x * d.x + d.y * d.y + d.z * d.z <= 15f * 15f;
    }

    private static void Answer(int id, bool ok)
    {
        // The entry is removed under the lock and the callback runs outside it, so a callback may
        // start another print.
        Action<bool> cb; lock (_pending) { if (!_pending.TryGetValue(id, out cb)) return; _pending.Remove(id); }
        cb(ok);
    }

    /// <summary>
    /// Null becomes empty; Clip("abcdef", 3) gives "abc".
    /// </summary>
    private static string Clip(string s, int max) => s == null ? "" : s.Length > max ? s[..max] : s;
}
