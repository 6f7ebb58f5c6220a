using System;
using System.Collections.Generic;
using System.Linq;

namespace SodApi;

/// <summary>A document a mod declares, shown in the "Files" app of a computer.</summary>
/// <remarks>
/// <para>
/// The useful kind: a notice in a travel agency reads the list of flights from that
/// file, a bulletin board in a lobby reads the number it is allowed to know – without
/// any documentation of the save game and without any event a mod has to follow.
/// </para>
/// <para>
/// A file is worth finding, not only listing: that a player read it for the first
/// time is recorded in the save and announced by <see cref="Computers.FileFoundEvent"/>.
/// That is the hook for a secret hidden behind a password, for a log, for a clue.
/// </para>
/// </remarks>
public sealed class ModComputerFile
{
    /// <summary>
    /// Filled by the builder before sealing, and read by ComputerEngine.Rules on every Allowed
    /// check.
    /// </summary>
    internal readonly List<Func<ComputerInfo, bool>> Places = new();
    internal readonly List<Func<CitizenRef, ComputerInfo, bool>> Accounts = new();

    internal Action<ComputerFileOpenArgs> OpenHandler;
    internal Action<ComputerFileFoundArgs> FoundHandler;
    /// <summary>
    /// When false, one find by anyone makes the file found for all players.
    /// </summary>
    internal bool PerPlayer;
    /// <summary>
    /// Set by Declare after configure; after that, every builder setter throws.
    /// </summary>
    internal bool Sealed;

    internal ModComputerFile(ModContext mod, string id, LocalizedText name)
    {
        Mod = mod;
        Id = id;
        Name = name;
    }

    /// <summary>The mod that declared it.</summary>
    public ModContext Mod { get; }

    /// <summary>The id inside that mod.</summary>
    public string Id { get; }

    /// <summary>The name the game uses – <c>mod/id</c>.</summary>
    public string Key => Mod.Id + "/" + Id;

    /// <summary>The name shown in lists.</summary>
    public LocalizedText Name { get; }

    /// <summary>The fixed folder path, for a bulletin board.</summary>
    public LocalizedText Folder { get; internal set; }

    /// <summary>The text, for a plain document.</summary>
    /// <remarks>
    /// Set when declared - the place to keep a clue or a new phone number, not player
    /// progress: that belongs in a save.
    /// </remarks>
    public LocalizedText Text { get; internal set; }

    /// <summary>Whether a computer shows this file in its Files app.</summary>
    public bool IsAllowedOn(ComputerInfo computer) => ComputerFiles.Allowed(this, computer);

    /// <summary>Whether anyone has found it.</summary>
    public bool IsFound => ComputerFiles.FoundBy(this).Count > 0;

    /// <summary>Whether this player has found it.</summary>
    public bool WasFoundBy(PlayerRef player) => ComputerFiles.FoundBy(this).Contains(player.Id);

    /// <summary>
    /// Key is what the save and the wire use, so it identifies the file across players.
    /// </summary>
    public override string ToString() => "ComputerFile(" + Key + ")";
}

/// <summary>
/// Builds a document. It sits on top of <see cref="ComputerRulesBuilder{T}"/>, so its
/// place and account rules are the same words an application uses.
/// </summary>
public sealed class ComputerFileBuilder : ComputerRulesBuilder<ComputerFileBuilder>
{
    private readonly ModComputerFile _f;

    internal ComputerFileBuilder(ModComputerFile f) => _f = f;

    internal override List<Func<ComputerInfo, bool>> PlaceRules => _f.Places;

    internal override List<Func<CitizenRef, ComputerInfo, bool>> AccountRules => _f.Accounts;

    /// <summary>
    /// Place and account rules also go through Set, so they cannot be added after sealing either.
    /// </summary>
    internal override void CheckOpen() => Set(() => { });

    private ComputerFileBuilder Set(Action a)
    {
        if (_f.Sealed) throw new InvalidOperationException(
            "Computer file '" + _f.Id + "' is already declared; configure it inside the Sod.Content.ComputerFile call.");
        a();
        return this;
    }

    /// <summary>The text, shown when it is opened.</summary>
    public ComputerFileBuilder Text(LocalizedText text) => Set(() => _f.Text = text);

    /// <summary>The folder path, for a file kept on a bulletin board.</summary>
    public ComputerFileBuilder Folder(LocalizedText folder) => Set(() => _f.Folder = folder);

    /// <summary>
    /// Draws its own screen instead of the plain text: the handler builds a
    /// <see cref="PcPanel"/> exactly as an application does. Use it for a document a
    /// player is supposed to work through – a form to print, a listing with a search.
    /// </summary>
    public ComputerFileBuilder OnOpen(Action<ComputerFileOpenArgs> handler) => Set(() => _f.OpenHandler = handler);

    /// <summary>
    /// Runs once, the first time it is found on this save.
    /// </summary>
    public ComputerFileBuilder OnFound(Action<ComputerFileFoundArgs> handler) => Set(() => _f.FoundHandler = handler);

    /// <summary>
    /// A clue found by one player is found by all – the default. Turn that off when a
    /// file should be waiting for <em>each</em> player until that player opens it.
    /// </summary>
    public ComputerFileBuilder FoundOncePerPlayer() => Set(() => _f.PerPlayer = true);
}

/// <summary>A request to draw a file's screen.</summary>
public sealed class ComputerFileOpenArgs
{
    /// <summary>
    /// Only this library creates these args.
    /// </summary>
    internal ComputerFileOpenArgs() { }

    /// <summary>The file being opened.</summary>
    public ModComputerFile File { get; internal set; }

    /// <summary>The screen it is shown on – its own <see cref="ComputerScreen"/> facade.</summary>
    public ComputerScreen Screen { get; internal set; }

    /// <summary>The area the file draws in – a window body.</summary>
    public PcPanel Panel { get; internal set; }

    /// <summary>Goes back to the list of files.</summary>
    public Action Back { get; internal set; }
}

/// <summary>A clue was found for the first time on a save.</summary>
public sealed class ComputerFileFoundArgs : SodEventArgs
{
    /// <summary>
    /// The host creates these in Found, once per recorded find.
    /// </summary>
    internal ComputerFileFoundArgs() { }

    /// <summary>The file.</summary>
    public ModComputerFile File { get; internal set; }

    /// <summary>The player who found it – local or a member of the group.</summary>
    public PlayerRef Player { get; internal set; }

    /// <summary>The computer it was found on.</summary>
    public AddressRef Address { get; internal set; }

    /// <summary>The account that was logged in then; empty at a computer with none.</summary>
    public CitizenRef Account { get; internal set; }

    public override string ToString() => $"ComputerFileFoundArgs({File}, {Player})";
}

/// <summary>A file was opened on a computer, by the local player.</summary>
/// <remarks>
/// <para>
/// What <see cref="Computers.FileFoundEvent"/> is to the first opening, this is to
/// every opening - raised on the player's machine.
/// </para>
/// <para>
/// Like every local event it says where it came from: a mod reacting to a file
/// being read skips <see cref="EventMeta.IsLocal"/> <c>== false</c> while it
/// changes the world. A per-player effect belongs to
/// <see cref="Computers.FileFoundEvent"/>, which fires on the host.
/// </para>
/// </remarks>
public sealed class ComputerFileEventArgs : SodEventArgs
{
    /// <summary>
    /// Created per opening on the opening player's machine.
    /// </summary>
    internal ComputerFileEventArgs() { }

    /// <summary>The file that was opened.</summary>
    public ModComputerFile File { get; internal set; }

    /// <summary>The computer it was opened on.</summary>
    public ComputerInfo Computer { get; internal set; }

    public override string ToString() => $"ComputerFileEventArgs({File}, {Computer})";
}
