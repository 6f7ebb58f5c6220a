using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using BepInEx.Logging;

namespace SodApi;

/// <summary>
/// Computer files: a document a mod declares, shown in the built-in "Files" app.
/// </summary>
/// <remarks>
/// <para>
/// The useful kind: a notice board in a travel agency reads the flights from the
/// file, a lobby's bulletin board reads the number a player is allowed to know.
/// </para>
/// <para>
/// A file is worth finding, not only listing: that a player read it for the
/// first time is kept in the save and announced through
/// the file-found event - the hook for a secret behind a password, a log, a clue.
/// A clue found by one player is found by all, unless the file asks otherwise.
/// </para>
/// <para>
/// Everything rides on the machinery a mod app uses: a place, an account and a
/// screen are reused as they are; only the list of files and the found-set are ours.
/// </para>
/// </remarks>
internal static class ComputerFiles
{
    private const string Channel = "sodapi.computers.files";

    /// <summary>
    /// One lock guards the file list, the pending open requests and the creation of the app; no mod
    /// callback runs while it is held.
    /// </summary>
    private static readonly object _lock = new();
    private static readonly List<ModComputerFile> _files = new();

    // Which file a computer's Open(app) will show this time.
    private static readonly Dictionary<ComputerInfo, ModComputerFile> _openNext = new();

    /// <summary>
    /// File key (mod/id) to the ids of the players who found it. Only Found writes it, and Found
    /// runs only on the authority.
    /// </summary>
    private static SaveSlot<Dictionary<string, List<int>>> _found;                  // file → player ids
    private static ModComputerApp _app;

    internal static IReadOnlyList<ModComputerFile> All { get { lock (_lock) return _files.ToArray(); } }

    internal static void Init()
    {
        // Until Init runs, FoundBy reads a null slot and every file counts as not found.
        _found = Kit.Self.Save.Slot("computers.files.found", () => new Dictionary<string, List<int>>());
        KitChannels.On(Channel, OnReceive, Kit.Self);
    }

    // ---- declaration ---------------------------------------------------------

    internal static ModComputerFile Declare(ModContext mod, string id, LocalizedText name, Action<ComputerFileBuilder> configure)
    {
        mod ??= ModRegistry.Unknown;
        if (string.IsNullOrWhiteSpace(id)) throw new ArgumentException("A computer file needs an id.", nameof(id));
        if (name is null) throw new ArgumentNullException(nameof(name));

        lock (_lock)
        {
            // Duplicates are matched by mod and id, so two mods may use the same id. A second
            // declaration's configure callback never runs.
            var existing = _files.FirstOrDefault(f => f.Mod == mod && f.Id == id);
            if (existing is not null)
            {
                mod.Log.Warning("Computer file '" + id + "' is declared twice; the first declaration is kept.");
                return existing;
            }
        }

        // The file is built outside the lock because configure is mod code.
        var f = new ModComputerFile(mod, id, name);
        configure?.Invoke(new ComputerFileBuilder(f));
        // Open draws either the handler's screen or the text, so a file with neither would have
        // nothing to show.
        if (f.Text is null && f.OpenHandler is null)
            throw new InvalidOperationException("Computer file '" + id + "' has neither Text nor OnOpen.");
        // From here on the builder's setters throw, so a builder kept and called later cannot
        // change a listed file.
        f.Sealed = true;

        lock (_lock) _files.Add(f);

        EnsureApp();
        return f;
    }

    // ---- which file a computer shows -----------------------------------------

    /// <summary>Whether a computer offers this file.</summary>
    internal static bool Allowed(ModComputerFile f, ComputerInfo c) =>
        f != null && ComputerEngine.Rules(f.Mod, "Computer file '" + f.Id + "'",
            f.Places, f.Accounts, c, false);

    /// <summary>The files a computer offers, in declaration order.</summary>
    internal static IReadOnlyList<ModComputerFile> On(ComputerInfo c) =>
        All.Where(f => Allowed(f, c)).ToArray();

    internal static IReadOnlyCollection<int> FoundBy(ModComputerFile f) =>
        _found?.Value?.TryGetValue(f.Key, out var players) == true ? players : Array.Empty<int>();

    private static void EnsureApp()
    {
        lock (_lock)
        {
            if (_app is not null) return;
            // The app is declared once, on the first file. Its rule shows it only on computers
            // that offer at least one file.
            _app = ComputerEngine.Declare(Kit.Self, "files", new LocalizedText("Files", ("Russian", "Файлы")),
                b => b.Where(c => On(c).Count > 0).OnOpen(Build));
        }
    }

    // ---- the screen ----------------------------------------------------------

    private static void Build(ComputerScreen s)
    {
        var win = s.Window(new LocalizedText("Files", ("Russian", "Файлы")), true);

        // An "open this file" request from the API.
        ModComputerFile requested;
        // A request is used up by one opening, so the next opening of the app on that computer
        // shows the list.
        lock (_lock) if (_openNext.TryGetValue(s.Computer, out requested)) _openNext.Remove(s.Computer);

        // Allowed is checked again because the place or account may have changed since the
        // request. If it fails, the list is shown.
        if (requested != null && Allowed(requested, s.Computer)) Open(s, win.Content, requested);
        else ShowList(s, win.Content);
    }

    private static void ShowList(ComputerScreen s, PcPanel area)
    {
        area.Clear();
        var files = On(s.Computer);
        if (files.Count == 0)
        {
            area.Label(new LocalizedText("No files.", ("Russian", "Файлов нет.")), 0f, 0f, 1f, 0.1f);
            return;
        }
        var list = area.List(0f, 0f, 1f, 1f);
        foreach (var file in files)
        {
            var f = file;
            // Resolved when drawn, giving "Folder / Name", for example "Agency / Flights".
            var label = f.Folder != null
                ? new LocalizedText(() => f.Folder.Resolve() + " / " + f.Name.Resolve())
                : f.Name;
            list.Add(label, () => Open(s, area, f));
        }
    }

    private static void Open(ComputerScreen s, PcPanel area, ModComputerFile f)
    {
        area.Clear();
        // Back does nothing once the screen is closed, so a handler that keeps it and calls it
        // late draws nothing.
        Action back = () => { if (s.IsOpen) ShowList(s, area); };

        if (f.OpenHandler != null)
        {
            // The mod draws its own screen; the handler runs under the mod's own name.
            var panel = area.Panel(0f, 0f, 1f, 1f, UnityEngine.Color.clear);
            f.Mod.Site("Computer file '" + f.Id + "': OnOpen").Invoke(() =>
                f.OpenHandler(new ComputerFileOpenArgs { File = f, Screen = s, Panel = panel, Back = back }));
        }
        else
        {
            // The plain kind: a title, the text, a Back and a Print button.
            area.Label(f.Name, 0f, 0f, 1f, 0.1f).Native.fontStyle = TMPro.FontStyles.Bold;
            area.Text(f.Text, 0f, 0.12f, 1f, 0.74f);
            area.Button(new LocalizedText("Back", ("Russian", "Назад")), back, 0f, 0.88f, 0.3f, 0.12f);
            area.Button(new LocalizedText("Print", ("Russian", "Печать")), () => s.Print(f.Name, f.Text), 0.7f, 0.88f, 0.3f, 0.12f);
        }

        s.Sound("click");

        // The args are built only when someone listens.
        if (Sod.Computers.FileOpenedEvent.HasSubscribers)
            Sod.Computers.FileOpenedEvent.Raise(new ComputerFileEventArgs { File = f, Computer = s.Computer }.Stamp(Origin.Local, PlayerRef.Local));

        // Found for everyone present - the host raises it once and syncs it.
        if (f.WasFoundBy(PlayerRef.Local) || (!f.PerPlayer && f.IsFound)) return;

        // The find is sent on every opening until it is recorded. Found checks again, so a
        // repeated send is harmless.
        var wire = new Wire
        {
            F = f.Key, A = s.Computer.Address.Id, U = s.User.Id
        };
        // The host records the find itself. A client only sends it and records nothing locally.
        if (Sod.Session.IsAuthority) Found(wire, PlayerRef.Local);
        else
        {
            try { KitChannels.Send(Channel, JsonSerializer.SerializeToUtf8Bytes(wire)); }
            catch (Exception e)
            {
                // The find is not remembered; a later opening sends it again.
                Kit.Self.Log.Once("files-send", "Files: the find could not be sent to the host: " + Guard.Unwrap(e).Message, LogLevel.Warning);
            }
        }
    }

    // ---- requests ------------------------------------------------------------

    /// <summary>Opens the Files app on a computer at this file; <c>false</c> when it cannot.</summary>
    internal static bool OpenOn(ComputerInfo c, ModComputerFile f)
    {
        // No request is stored when no file was ever declared or the file is not allowed there.
        if (_app == null || f == null || !Allowed(f, c)) return false;
        lock (_lock) _openNext[c] = f;
        // If the app cannot be opened, the request is dropped so that a later, unrelated opening
        // does not jump to this file.
        if (ComputerEngine.Open(c, _app.PresetName)) return true;
        lock (_lock) _openNext.Remove(c);
        return false;
    }

    // ---- sync ----------------------------------------------------------------

    private sealed class Wire
    {
        /// <summary>
        /// The serializer matches by property name, so both ends must keep these names.
        /// </summary>
        public string F { get; set; }
        public int   A { get; set; }
        public int   U { get; set; }
    }

    private static void OnReceive(PlayerRef from, byte[] data)
    {
        // A client ignores finds. The host ignores its own echo, since it records its own finds
        // directly.
        if (data == null || from.IsLocal || !Sod.Session.IsAuthority) return;      // only the authority decides
        Wire w;
        // Malformed data is dropped without a log.
        try { w = JsonSerializer.Deserialize<Wire>(data); } catch { return; }
        if (w != null) Found(w, from);
    }

    private static void Found(Wire w, PlayerRef player)
    {
        ModComputerFile f;
        // A key this host does not know, for example from a mod it lacks, is ignored.
        lock (_lock) f = _files.FirstOrDefault(x => x.Key == w.F);
        if (f == null) return;

        var players = FoundBy(f);
        // For a shared file, any earlier finder counts. For a per-player file, only this player
        // does.
        if (players.Contains(player.Id) || (!f.PerPlayer && players.Count > 0)) return;     // found already

        _found.Update(m =>
        {
            // A file's list is created on its first find.
            if (!m.TryGetValue(f.Key, out var list)) m[f.Key] = list = new List<int>();
            list.Add(player.Id);
            return m;
        });

        var args = new ComputerFileFoundArgs { File = f, Player = player, Address = new AddressRef(w.A), Account = CitizenRef.FromRaw(w.U) };
        args.Stamp(player.IsLocal ? Origin.Local : Origin.Remote, player);
        if (f.FoundHandler != null) f.Mod.Site("Computer file '" + f.Id + "': OnFound").Invoke(() => f.FoundHandler(args));
        if (Sod.Computers.FileFoundEvent.HasSubscribers) Sod.Computers.FileFoundEvent.Raise(args);
    }
}
