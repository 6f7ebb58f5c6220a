using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using TMPro;
using UnityEngine;

#nullable enable

namespace SodApi;

// Books -- real things in the house. A mod declares ONE book and this builds the rest: a game
// preset copied from one of the game's books, the text blocks its title and blurb are shown
// from, the copies it puts in the house (saved, so they are put back when the world opens) and
// the right page when anyone reads one.
//
// A note is an ITEM: its text is made each time it is read. A copy may keep a text of its own,
// saved under the host's id of that copy; only the host writes it.

internal static partial class BookEngine
{
    // Caps that keep the save small.
    private const int MaxCopies = 800;
    private const int MaxNotes = 400;

    private static readonly Dictionary<string, ModBook> _books =
        new(StringComparer.OrdinalIgnoreCase);       // "mod/book" -> the book
    private static readonly Dictionary<string, ModNote> _notes =
        new(StringComparer.OrdinalIgnoreCase);       // "mod/note" -> the note
    /// <summary>
    /// Keyed by the preset's native pointer.
    /// </summary>
    private static readonly Dictionary<nint, ModBook> _byPtr = new();   // game preset -> the book
    /// <summary>
    /// Keyed by the interactable's id.
    /// </summary>
    private static readonly Dictionary<int, int> _pages = new();        // copy id -> page shown

    private static SaveSlot<Dictionary<string, CopyDto>>? _copies;
    private static SaveSlot<Dictionary<string, Dictionary<string, string>>>? _texts;

    // A copy of a book that a mod put in the house, saved under the copy's id.
    internal sealed class CopyDto
    {
        public string B { get; set; } = "";   // the key of the book this copy is one of
        // The name of the game's book the copy was before it was turned into this one, so it can
        // be turned back; empty for a copy that was spawned.
        public string O { get; set; } = "";
    }

    private static MethodInfo? _create;
    private static nint _box;
    private static volatile bool _pending;
    private static bool _patched;
    private static bool _action;
    private static double _waitUntil;
    internal static bool PatchOk;

    /// <summary>
    /// Builds a text with its English form and a Russian one.
    /// </summary>
    private static LocalizedText T(string en, string ru)
        => new(en, ("Russian", ru));

    internal static void Init()
    {
        // Copies and note texts are saved under these names.
        _copies = Kit.Self.Save.Slot<Dictionary<string, CopyDto>>("books.copies", () => new());
        _texts = Kit.Self.Save.Slot<Dictionary<string, Dictionary<string, string>>>("books.notes", () => new());

        // The saved copies are put on again whenever the set changes, a world is ready or the
        // session's mods change.
        _copies.Changed.Subscribe(Kit.Self, _ => Refresh());
        Sod.Game.MainMenuReady.Once(Kit.Self, _ => Register());
        Sod.Game.WorldReady.Subscribe(Kit.Self, _ => Refresh());
        // Page positions and a client's waiting belong to one world and are reset when it unloads.
        Sod.Game.WorldUnloadedEvent.Subscribe(Kit.Self, _ => { _pages.Clear(); _waitUntil = 0; });
        Sod.Session.ModsChangedEvent.Subscribe(Kit.Self, _ => Refresh());
        Kit.Self.Ticks.Every(1.0, "Books", Tick);
    }

    private static void Tick()
    {
        Register();     // a book declared late joins the game
        // Refresh runs here only while a client is waiting for copies that have not arrived yet.
        if (_waitUntil > 0 && GameState.WorldReady)
        {
            Refresh();
        }
    }

    // ----- Declaring --------------------------------------------------------

    private static void CheckId(string id, string what)
    {
        foreach (var c in id)
        {
            if (!char.IsLetterOrDigit(c) && c != '-' && c != '_' && c != '.')
            {
                // The id cannot contain '/', which separates the mod id from the id in the key.
                throw new ArgumentException(what + " id '" + id + "': use letters, digits, '-', '_' and '.' only (saves store it under this id).", nameof(id));
            }
        }
    }

    internal static ModBook Declare(ModContext mod, string id, LocalizedText title, Action<BookBuilder>? configure)
    {
        CheckId(id, "Book");
        var key = mod.Id + "/" + id;
        lock (_books)
        {
            // A second declaration of the same key returns the first book, and its configure is
            // not run.
            if (_books.TryGetValue(key, out var existing))
            {
                return existing;
            }
        }

        var book = new ModBook(mod, id, title);
        configure?.Invoke(new BookBuilder(book));

        lock (_books) { _books[key] = book; }

        // The blurb falls back to the first page, then to the title.
        var blurb = book.BlurbText ?? (book.PageList.Count > 0 ? book.PageList[0] : title);
        TextRegistry.Add(mod, "dds.blocks", book.DdsTitle, title);
        TextRegistry.Add(mod, "dds.blocks", book.DdsBlurb, blurb);
        if (book.SubtitleText is not null)
        {
            TextRegistry.Add(mod, "dds.blocks", book.DdsSubtitle, book.SubtitleText);
        }

        _pending = true;
        InstallAction();

        // Off the main thread the book is added by the next tick of the one-second timer instead.
        if (MainThreadQueue.IsMain)
        {
            Register();
        }

        return book;
    }

    internal static ModNote DeclareNote(ModContext mod, string id, LocalizedText title, LocalizedText text, string like)
    {
        CheckId(id, "Note");
        var key = mod.Id + "/" + id;
        lock (_notes)
        {
            if (_notes.TryGetValue(key, out var existing))
            {
                return existing;
            }
        }

        var note = new ModNote(mod, id, title, text);
        // The note's text is built by Page each time a copy is read, so a later Write shows the
        // next time it is read.
        note.Item = Sod.Content.Item(mod, "note." + id, title, b => b
            .Like(like)
            .ClearEffects()
            .Readable(i => Page(note, i)));

        lock (_notes) { _notes[key] = note; }
        return note;
    }

    internal static ModBook? Find(string key)
    {
        if (string.IsNullOrEmpty(key))
        {
            return null;
        }
        lock (_books)
        {
            return _books.TryGetValue(key, out var b) ? b : null;
        }
    }

    internal static ModNote? FindNote(string key)
    {
        if (string.IsNullOrEmpty(key))
        {
            return null;
        }
        lock (_notes)
        {
            return _notes.TryGetValue(key, out var n) ? n : null;
        }
    }

    internal static List<ModBook> All()
    {
        lock (_books)
        {
            return new List<ModBook>(_books.Values);
        }
    }

    /// <summary>
    /// A book counts only while its mod is neither disabled nor off for the session, and IsLive
    /// holds.
    /// </summary>
    private static bool Live(ModBook? b)
        => b is not null && !b.Mod.IsDisabled && !b.Mod.IsSessionOff && IsLive(b);

    // The mod's book a thing in the house is, told by the preset it wears.
    internal static ModBook? Of(Interactable? i)
    {
        // Game objects are read only on the main thread. Elsewhere, and on any failure, the thing
        // counts as no mod book.
        if (i is null || !MainThreadQueue.IsMain)
        {
            return null;
        }
        try
        {
            var p = i.book;
            // The lookup goes by native pointer, so any managed wrapper of the same preset finds
            // the book.
            return p is not null && _byPtr.TryGetValue(p.Pointer, out var b) ? b : null;
        }
        catch
        {
            return null;
        }
    }

    // The names of the game's books, leaving out the ones made here, so a look can be picked
    // by name.
    internal static List<string> GameBooks()
    {
        var names = new List<string>();
        if (!MainThreadQueue.IsMain)
        {
            return names;
        }
        try
        {
            var all = Toolbox.Instance?.allBooks;
            if (all is not null)
            {
                for (var k = 0; k < all.Count; k++)
                {
                    var p = all[k];
                    // Presets whose names start with "sodapi." are left out, so a made book is
                    // never offered or used as a look.
                    if (p is not null && !p.name.StartsWith("sodapi.", StringComparison.Ordinal))
                    {
                        names.Add(p.name);
                    }
                }
            }
        }
        catch { }
        names.Sort(StringComparer.Ordinal);
        return names;
    }

    // ----- Seeing -----------------------------------------------------------

    // Declared books the live Toolbox does not have yet are added once it lists the game's own
    // books; a new Toolbox gets every book again. Adding the first one puts in the page patch.
    private static void Register()
    {
        if (!MainThreadQueue.IsMain)
        {
            return;
        }
        var tb = Toolbox.Instance;
        if (tb is null || tb.allBooks is null || tb.allBooks.Count == 0)
        {
            return;
        }
        if (tb.Pointer != _box)
        {
            _box = tb.Pointer;
            _pending = true;
        }
        if (!_pending)
        {
            return;
        }
        _pending = false;
        var added = 0;
        foreach (var b in All())
        {
            if (b.RegisteredIn == tb.Pointer)
            {
                continue;
            }
            try
            {
                Add(tb, b);
                if (b.RegisteredIn == tb.Pointer)
                {
                    added++;
                }
            }
            catch (Exception e)
            {
                b.RegisteredIn = tb.Pointer;
                b.Mod.Log.Error("Book '" + b.Id + "' could not be added to the game: " + Guard.Unwrap(e).Message);
            }
        }
        if (added > 0)
        {
            EnsurePatch();
            Kit.Log?.LogInfo($"Books: {added} book(s) added to the game.");
        }
    }

    // Whether the book's preset is in the Toolbox that is live now.
    internal static bool IsLive(ModBook b)
    {
        var tb = Toolbox.Instance;
        return b?.GamePreset is not null && tb is not null && b.RegisteredIn == tb.Pointer;
    }

    // A book the game does not have yet gets a preset copied from one of the game's books, with
    // its own title, author, spawn values and text blocks, and is added to the game's books.
    private static void Add(Toolbox tb, ModBook b)
    {
        // A preset already known by this name is reused, so a second Add only re-links the
        // pointers and does not make another copy.
        var preset = PresetIndex.Get<BookPreset>(b.PresetName);
        if (preset is null)
        {
            var look = BaseOf(tb, b);
            if (look is null)
            {
                b.Mod.Log.Once("book-base:" + b.Id,
                    "Book '" + b.Id + "': the game has no book to copy the model from; it is not added.", LogLevel.Warning);
                return;
            }
            preset = UnityEngine.Object.Instantiate(look);
            preset.name = b.PresetName;
            preset.presetName = b.PresetName;
            // The copied preset is not part of any scene, so this flag keeps Unity's unused-asset
            // cleanup from unloading it.
            preset.hideFlags = HideFlags.DontUnloadUnusedAsset;
            preset.bookName = b.Title.English;
            preset.author = b.AuthorText?.Resolve() ?? "";
            preset.isSeries = false;
            preset.seriesTag = BookPreset.BookSeries.None;
            preset.seriesNumber = 1;
            preset.common = b.CommonValue;
            preset.baseChance = b.ChanceValue;
            preset.spawnRule = b.SpawnRule;
            // The base book's trait pick rules are replaced with an empty list, so none of them
            // carry over.
            preset.pickRules = new Il2CppSystem.Collections.Generic.List<CharacterTrait.TraitPickRule>();
            var genres = new Il2CppSystem.Collections.Generic.List<BookPreset.BookGenre>();
            foreach (var g in b.Genres)
            {
                genres.Add(g);
            }
            preset.genre = genres;
            preset.ddsMessage = b.DdsMessage;
            PutDds(tb, b);
            PresetInject.Add(tb, preset, tb.allBooks);
        }

        // The book is pointed at its preset, and the preset back at the book.
        if (b.GamePreset is not null)
        {
            // When Add runs again, the old preset's pointer is dropped before the new one is
            // mapped, so a stale preset no longer resolves to this book.
            _byPtr.Remove(b.GamePreset.Pointer);
        }
        b.GamePreset = preset;
        b.RegisteredIn = tb.Pointer;
        _byPtr[preset.Pointer] = b;
    }

    // The game's book a new book is copied from: the one named by the book when there is one,
    // otherwise one picked by the book's preset name.
    private static BookPreset? BaseOf(Toolbox tb, ModBook b)
    {
        var all = new List<BookPreset>();
        var books = tb.allBooks;
        for (var i = 0; i < books.Count; i++)
        {
            var p = books[i];
            if (p is null || p.name.StartsWith("sodapi.", StringComparison.Ordinal))
            {
                continue;
            }
            if (b.LooksLikeName is not null && string.Equals(p.name, b.LooksLikeName, StringComparison.OrdinalIgnoreCase))
            {
                return p;
            }
            all.Add(p);
        }
        if (b.LooksLikeName is not null)
        {
            b.Mod.Log.Once("book-look:" + b.Id,
                $"Book '{b.Id}': the game has no book named '{b.LooksLikeName}' (see Sod.Books.GameBooks); another look is used.", LogLevel.Warning);
        }
        if (all.Count == 0)
        {
            return null;
        }
        // Sorting by name makes the pick independent of the order of allBooks.
        all.Sort((a, c) => string.CompareOrdinal(a.name, c.name));
        // The same book always picks the same look while the game's books stay the same, because
        // the list is sorted first and the index comes from the preset name. For example, with 40
        // candidates and a hash of 1234, index 1234 % 40 = 34 is used.
        return all[PresetInject.Hash(b.PresetName) % all.Count];
    }

    // The game shows what a book says from a message in its text dictionary and the blocks that
    // message uses; the book's ones are added there.
    private static void PutDds(Toolbox tb, ModBook b)
    {
        var blocks = tb.allDDSBlocks;
        var messages = tb.allDDSMessages;
        if (blocks is null || messages is null)
        {
            return;
        }
        PutBlock(blocks, b.DdsTitle);
        PutBlock(blocks, b.DdsBlurb);
        if (b.SubtitleText is not null)
        {
            PutBlock(blocks, b.DdsSubtitle);
        }
        // An existing message is not replaced, but the blocks above are still added when they are
        // missing.
        if (messages.ContainsKey(b.DdsMessage))
        {
            return;
        }
        var page = new DDSSaveClasses.DDSMessageSave();
        page.id = b.DdsMessage;
        page.name = b.DdsMessage;
        if (page.blocks is null)
        {
            page.blocks = new Il2CppSystem.Collections.Generic.List<DDSSaveClasses.DDSBlockCondition>();
        }
        // The title is always shown. Groups 0, 1 and 2 put the title, subtitle and blurb in that
        // order.
        page.blocks.Add(Condition(b.DdsTitle, true, 0));
        if (b.SubtitleText is not null)
        {
            page.blocks.Add(Condition(b.DdsSubtitle, false, 1));
        }
        page.blocks.Add(Condition(b.DdsBlurb, false, 2));
        messages[b.DdsMessage] = page;
    }

    private static void PutBlock(Il2CppSystem.Collections.Generic.Dictionary<string, DDSSaveClasses.DDSBlockSave> blocks, string id)
    {
        if (blocks.ContainsKey(id))
        {
            return;
        }
        var block = new DDSSaveClasses.DDSBlockSave();
        block.id = id;
        block.name = id;
        if (block.replacements is null)
        {
            block.replacements = new Il2CppSystem.Collections.Generic.List<DDSSaveClasses.DDSReplacement>();
        }
        blocks[id] = block;
    }

    private static DDSSaveClasses.DDSBlockCondition Condition(string block, bool always, int group)
        => new()
        {
            blockID = block,
            alwaysDisplay = always,
            group = group
        };

    // ----- Showing a page as it is read ------------------------------------

    // The page is written after the game has made the reading mode text.
    private static void EnsurePatch()
    {
        if (_patched)
        {
            return;
        }
        // The flag is set before trying, so a patch that fails is tried only once. PatchOk stays
        // false if an exception is thrown.
        _patched = true;
        try
        {
            var reading = typeof(InteractionController).GetMethod("UpdateReadingModeText", BindingFlags.Public | BindingFlags.Instance);
            var post = typeof(BookEngine).GetMethod(nameof(ReadingPostfix), BindingFlags.Static | BindingFlags.NonPublic);
            var res = Kit.Self.Patch.Method(reading!, postfix: new HarmonyMethod(post));
            PatchOk = res.Ok;
            if (!res.Ok)
            {
                Kit.Log?.LogWarning($"Books: book pages can't be shown on this game build ({res.Outcome} {res.Detail}); the game shows the blurb.");
            }
        }
        catch (Exception e)
        {
            Kit.Log?.LogWarning("Books: " + Guard.Unwrap(e).Message);
        }
    }

    private static void ReadingPostfix(InteractionController __instance)
    {
        // With no mod book added, every reading update returns here at once.
        if (_byPtr.Count == 0)
        {
            return;
        }
        try
        {
            Show(__instance);
        }
        catch (Exception e)
        {
            Kit.Self.Log.Once("books-read", "Books: a page could not be shown: " + Guard.Unwrap(e).Message, LogLevel.Warning);
        }
    }

    private static void Show(InteractionController ic)
    {
        var looking = ic != null ? ic.currentLookingAtInteractable : null;
        var inter = looking != null ? looking.interactable : null;
        var b = Of(inter);
        if (b is null || !inter!.sw0)
        {
            return;
        }
        // Only the text its book has: one page at a time for a book with pages, the blurb
        // otherwise.
        var reader = InterfaceControls.Instance != null ? InterfaceControls.Instance.readingText : null;
        if (reader != null)
        {
            reader.text = Render(b, inter.id);
        }
    }

    /// <summary>
    /// A stored page outside 0..count-1 falls back to the first page. For example, a stored 4 with
    /// 3 pages shows page 0.
    /// </summary>
    private static int PageOf(int id, int count)
        => _pages.TryGetValue(id, out var p) && p >= 0 && p < count ? p : 0;

    private static string Render(ModBook b, int id)
    {
        var sb = new System.Text.StringBuilder("<b>").Append(b.Title.Resolve()).Append("</b>");
        var author = b.AuthorText?.Resolve();
        if (!string.IsNullOrEmpty(author))
        {
            sb.Append('\n').Append(author);
        }
        if (b.SubtitleText is not null)
        {
            sb.Append("\n<i>").Append(b.SubtitleText.Resolve()).Append("</i>");
        }
        sb.Append("\n\n");
        var n = b.PageList.Count;
        if (n == 0)
        {
            return sb.Append(b.BlurbText?.Resolve() ?? "").ToString();
        }
        var p = PageOf(id, n);
        sb.Append(b.PageList[p].Resolve());
        if (n > 1)
        {
            // The footer appears only for books with more than one page, for example "2/5" when p
            // = 1 and n = 5.
            sb.Append("\n\n<i>").Append(p + 1).Append('/').Append(n).Append("</i>");
        }
        return sb.ToString();
    }

    // The book's own way of going to the next page: on the book, while it is read, and only for
    // a book of this mod that has more than one.
    private static void InstallAction()
    {
        if (_action)
        {
            return;
        }
        _action = true;
        Sod.Content.Action(Kit.Self, "books.page", T("Next page", "Следующая страница"))
            .Text(t =>
            {
                var b = Of(t.Native);
                // On the last page the label reads "First page", because the next press wraps
                // around. With 3 pages, index 2 < 2 is false.
                return b is null || PageOf(t.Native.id, b.PageCount) < b.PageCount - 1
                    ? T("Next page", "Следующая страница") : T("First page", "Первая страница");
            })
            .When(t =>
            {
                var b = Of(t.Native);
                return b is not null && b.PageCount > 1 && t.Native.sw0;
            })
            .OnExecute(ctx =>
            {
                // The action can run after When was checked, so the book and its page count are
                // checked again here.
                var b = Of(ctx.Native);
                if (b is null || b.PageCount < 2)
                {
                    return;
                }
                var id = ctx.Native.id;
                // The page wraps, so (2 + 1) % 3 = 0. Pages are kept per copy id, are not saved,
                // and are cleared when the world unloads.
                _pages[id] = (PageOf(id, b.PageCount) + 1) % b.PageCount;
                try
                {
                    // Rebuilding the reading text runs the postfix again, so the new page shows at
                    // once.
                    InteractionController.Instance?.UpdateReadingModeText();
                }
                catch { }
            });
    }

    // ----- Shelving, as saved copies ----------------------------------------

    // Every copy the mod has put in the house is saved, and each is given its book's preset
    // again when the world opens. A copy whose book is off goes back to the game's book it was.
    //
    // A client whose copies are not in its world yet tries again for a while.
    private static void Refresh()
    {
        var map = _copies?.Value;
        if (!GameState.WorldReady || map is null)
        {
            return;
        }
        // Register first, so each copy has its book's preset to be put on.
        Register();

        var waiting = false;
        foreach (var kv in map)
        {
            if (!int.TryParse(kv.Key, out var id))
            {
                continue;
            }
            // Saved ids go through CoopWorld.ToLocal before the lookup.
            var i = Lookup.InteractableById(CoopWorld.ToLocal(id));
            if (i is null)
            {
                // One missing copy does not stop the rest from being put on.
                waiting = true;
                continue;
            }
            var b = Find(kv.Value.B);
            // When the book is not live, the copy gets the game preset named in O, if one is found
            // by that name.
            var p = Live(b) ? b!.GamePreset : PresetIndex.Get<BookPreset>(kv.Value.O);
            if (p is not null)
            {
                Put(i, p);
            }
        }

        // Only a multiplayer client waits for copies that are missing. The host and single player
        // stop retrying at once.
        var mp = Sod.Session.IsMultiplayer && !Sod.Session.IsAuthority;
        if (!waiting || !mp)
        {
            _waitUntil = 0;
            return;
        }
        // A client gives a copy it cannot find yet time to arrive, but not for good -- one that
        // never comes is not a reason to re-check the copies on every beat for the rest of the
        // session.
        if (_waitUntil == 0)
        {
            _waitUntil = Ticks.Now + ClientWait;
            return;
        }
        if (Ticks.Now > _waitUntil)
        {
            _waitUntil = 0;
        }
    }

    private const double ClientWait = 30.0;

    private static void Put(Interactable i, BookPreset p)
    {
        // Only when it has to change.
        if (i.book is not null && i.book.Pointer == p.Pointer)
        {
            return;
        }
        i.book = p;
        i.bo = p.name;
        try
        {
            Dress(i.spawnedObject, p);
        }
        catch (Exception e)
        {
            Kit.Self.Log.Once("books-model", "Books: a book's model could not be changed: " + Guard.Unwrap(e).Message, LogLevel.Warning);
        }
        try
        {
            i.UpdateName(false, default);
        }
        catch { }
    }

    private static void Dress(GameObject? go, BookPreset p)
    {
        if (go == null)
        {
            return;
        }
        var filter = go.GetComponent<MeshFilter>();
        if (filter != null && p.bookMesh is not null)
        {
            filter.sharedMesh = p.bookMesh;
            var col = go.GetComponent<BoxCollider>();
            if (col != null)
            {
                // The collider is sized to the new mesh's bounds, so the shape that can be clicked
                // matches the shape that is seen.
                var b = p.bookMesh.bounds;
                col.center = b.center;
                col.size = b.size;
            }
        }
        var rend = go.GetComponent<MeshRenderer>();
        if (rend != null)
        {
            rend.sharedMaterial = p.bookMaterial;
        }
    }

    // Turns up to count of the game's books at an address, picked at random, into this book and
    // saves them as its copies. Returns how many were turned.
    internal static int Shelve(ModBook b, AddressRef address, int count)
    {
        if (count <= 0 || !WorldOps.Writable(b.Mod, "ModBook.Shelve", true))
        {
            return 0;
        }
        if (!Live(b))
        {
            b.Mod.Log.Once("book-off:" + b.Id, $"Book '{b.Id}' is not part of the game (check the log for why it was not added).", LogLevel.Warning);
            return 0;
        }
        var l = address.Native;
        if (l == null)
        {
            return 0;
        }
        var free = new List<Interactable>();
        foreach (var i in WorldOps.InteractablesIn(l))
        {
            var p = i.book;
            // Things that are not books, books that are already a mod's, and books in an inventory
            // are skipped.
            if (p is null || _byPtr.ContainsKey(p.Pointer) || i.inInventory != null)
            {
                continue;
            }
            // a copy that cannot be found again on every machine is left out
            if (!InteractableRef.From(i).IsStableAcrossMachines)
            {
                continue;
            }
            free.Add(i);
        }
        var n = Math.Min(count, free.Count);
        // The cap is all or nothing. With 790 copies saved and 20 to turn, 790 + 20 = 810 > 800,
        // so none are turned.
        if (n == 0 || (_copies!.Value?.Count ?? 0) + n > MaxCopies)
        {
            return 0;
        }
        _copies!.Update(map =>
        {
            for (var k = 0; k < n; k++)
            {
                // A random pick is removed from the list, so no copy is picked twice.
                var j = UnityEngine.Random.Range(0, free.Count);
                var i = free[j];
                free.RemoveAt(j);
                // Nothing is dressed here. Changing the save raises Changed, which runs Refresh,
                // and that puts the book's preset on each new copy.
                map[i.id.ToString()] = new CopyDto { B = b.Key, O = i.bo ?? "" };
            }
            return map;
        });
        return n;
    }

    // Turns the shelved copies of a book back into the game's books they were, and drops them
    // from the save. Returns how many there were.
    internal static int Unshelve(ModBook b)
    {
        if (!WorldOps.Writable(b.Mod, "ModBook.Unshelve", true))
        {
            return 0;
        }
        var map = _copies!.Value;
        var back = new List<string>();
        foreach (var kv in map)
        {
            // Only copies that were turned from a game's book are turned back. Spawned copies have
            // an empty O, so they stay saved and keep the mod's book.
            if (kv.Value.B == b.Key && kv.Value.O.Length > 0)
            {
                back.Add(kv.Key);
            }
        }
        if (back.Count == 0)
        {
            return 0;
        }
        foreach (var key in back)
        {
            // A copy that cannot be found is still dropped from the save below, so it is not put
            // back later.
            var i = int.TryParse(key, out var id) ? Lookup.InteractableById(id) : null;
            var p = PresetIndex.Get<BookPreset>(map[key].O);
            if (i is not null && p is not null)
            {
                Put(i, p);
            }
        }
        _copies.Update(m =>
        {
            foreach (var key in back)
            {
                m.Remove(key);
            }
            return m;
        });
        return back.Count;
    }

    // ----- One of a book, made where there is -------------------------------

    // Made through the game's own function for creating a world interactable, then saved as a
    // copy of this book and announced to the other machines.
    internal static InteractableRef Spawn(ModBook b, Vector3 position, Quaternion? rotation, CitizenRef owner)
    {
        if (!WorldOps.Writable(b.Mod, "ModBook.Spawn", true) || !Live(b))
        {
            return default;
        }
        // A spawn adds one copy, so it is refused once the count reaches the cap.
        if ((_copies?.Value?.Count ?? 0) >= MaxCopies)
        {
            b.Mod.Log.Once("book-cap", $"Books: at most {MaxCopies} copies are kept.", LogLevel.Warning);
            return default;
        }
        try
        {
            var preset = InteriorControls.Instance?.bookNonShelf;
            var creator = InteractableCreator.Instance;
            _create ??= Sod.Reflect.Method(typeof(InteractableCreator), "CreateWorldInteractable", "preset", "worldPos");
            if (preset is null || creator == null || _create is null)
            {
                return default;
            }
            var e = rotation?.eulerAngles ?? Vector3.zero;
            var h = owner.IsPlayer && !owner.Player.IsLocal ? null : owner.Native;
            var obj = Sod.Reflect.Invoke(creator, _create, preset, h, position, e, b.GamePreset, "");
            // The call may return an interop base object rather than an Interactable, so it is
            // cast.
            var made = obj as Interactable ?? (obj as Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase)?.TryCast<Interactable>();
            if (made is null)
            {
                return default;
            }
            // Saved as a copy of its book, so the copy still has it when the world opens.
            _copies!.Update(map =>
            {
                map[made.id.ToString()] = new CopyDto { B = b.Key };
                return map;
            });
            // The copy is announced only after it has been saved as a copy of its book.
            CoopWorld.Spawned(made);
            return InteractableRef.From(made);
        }
        catch (Exception e)
        {
            return WorldGuard.Fail(e, default(InteractableRef), "ModBook.Spawn");
        }
    }

    internal static InteractableRef Spawn(ModBook b, RoomRef room, CitizenRef owner)
    {
        NewNode? n;
        try
        {
            n = WorldOps.CenterNode(room.Native);
        }
        catch
        {
            n = null;
        }
        if (n is null)
        {
            b.Mod.Log.Once("book-room:" + room.Id, $"ModBook.Spawn: {room} is not loaded or has no free floor; nothing was spawned.", LogLevel.Warning);
            return default;
        }
        var p = n.position;
        // Placed 0.05 above the room's centre node.
        return Spawn(b, new Vector3(p.x, p.y + 0.05f, p.z), null, owner);
    }

    // ----- A note's own text, per copy --------------------------------------

    // A copy of a note may keep its own text, saved under the host's id of the copy; one that
    // has none reads the mod's common text. Only the host writes it.

    // Gives the copy its own text when there is one, and returns the copy.
    internal static InteractableRef Written(ModNote n, InteractableRef copy, LocalizedText? text)
    {
        if (copy.IsValid && text is not null)
        {
            Write(n, copy, text);
        }
        return copy;
    }

    // Returns whether the copy was given its own text; a null text removes it.
    internal static bool Write(ModNote n, InteractableRef copy, LocalizedText? text)
    {
        if (!copy.IsValid)
        {
            return false;
        }
        if (!Sod.Session.IsAuthority)
        {
            n.Mod.Log.Once("note-client", "Notes: only the host gives a copy its own text (run it with Run.Authority).", LogLevel.Warning);
            return false;
        }
        if (!GameState.WorldReady)
        {
            return false;
        }
        // The key is the host's id of the copy, so every machine stores and reads the same copy
        // under the same key. Body uses the same conversion.
        var key = CoopWorld.ToHost(copy.Id).ToString();
        var ok = true;
        _texts!.Update(m =>
        {
            if (text is null)
            {
                m.Remove(key);
            }
            else if (m.Count >= MaxNotes && !m.ContainsKey(key))
            {
                ok = false; // past the cap the copy reads the mod's common text
            }
            else
            {
                // Stored packed, and Body reads it back with NewsEngine.Pick.
                m[key] = NewsEngine.Pack(text);
            }
            return m;
        });
        if (!ok)
        {
            n.Mod.Log.Once("note-cap", $"Notes: at most {MaxNotes} copies keep their own text.", LogLevel.Warning);
        }
        return ok;
    }

    // Gives a copy to a player. Without its own text the item is simply given; with one, the
    // local player gets it in hand and anyone else gets it made at their feet, and the text is
    // written on it. Returns whether that worked.
    internal static bool Give(ModNote n, PlayerRef to, LocalizedText? text)
    {
        if (text is null)
        {
            return n.Item.Give(to);
        }
        if (!Sod.Session.IsAuthority)
        {
            n.Mod.Log.Once("note-client", "Notes: only the host gives a copy its own text (run it with Run.Authority).", LogLevel.Warning);
            return false;
        }
        if (to.IsLocal)
        {
            var made = n.Item.Give();
            // The local player's copy is given first and written afterwards, because the text is
            // keyed by the id of the copy that was made.
            return made.IsValid && Write(n, made, text);
        }
        var human = to.Native;
        if (human == null)
        {
            return false;
        }
        var p = human.transform.position;
        // Made 0.1 above the player's position.
        var c = n.Item.Spawn(new Vector3(p.x, p.y + 0.1f, p.z));
        return c.IsValid && Write(n, c, text);
    }

    // The text of a copy: its own one where there is one, the mod's common text otherwise.
    internal static string Body(ModNote n, InteractableRef copy)
        => _texts?.Value is { } map && map.TryGetValue(CoopWorld.ToHost(copy.Id).ToString(), out var ms)
            ? NewsEngine.Pick(ms) : n.Text?.Resolve() ?? "";

    // What the copy is read as: its title, and under it the text of the copy in hand.
    private static string Page(ModNote n, InteractableRef copy)
        => "<b>" + n.Title.Resolve() + "</b>\n\n" + Body(n, copy);
}
