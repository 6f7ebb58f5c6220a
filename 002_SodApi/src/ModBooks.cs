/*
 * Gives each mod a front for declaring and finding its books and notes, with ids trimmed and keyed
 * as mod id plus "/" plus id. ModBooks checks the input and hands the declaring and the lookups to
 * BookEngine, passing the configure callback along with the id and title. BookBuilder writes
 * straight into a ModBook's internal fields. ModBook and ModNote keep what was declared and pass
 * every shelving, spawning, placing, giving, writing and reading call on to BookEngine.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using Il2CppInterop.Runtime;
using UnityEngine;

namespace SodApi;


/// <summary>
/// Books and notes a mod declares. A book can be shelved or spawned; a note is placed or given with its own body text.
/// </summary>
public sealed class ModBooks
{
	/// <summary>
	/// The owning mod; its Id is the prefix of every key this instance looks up.
	/// </summary>
	private readonly ModContext _mod;
	internal ModBooks(ModContext mod) { _mod = mod; }

	public ModBook Book(string id, LocalizedText title, Action<BookBuilder> configure = null)
	{
		// A blank id throws. Otherwise the id is trimmed, so " intro " in mod "m" is declared as
		// "intro" with key "m/intro", and a null title falls back to a LocalizedText built from
		// the untrimmed id.
		if (string.IsNullOrWhiteSpace(id)) throw new ArgumentException("A book id is required.", nameof(id));
		return BookEngine.Declare(_mod, id.Trim(), title ?? new LocalizedText(id), configure);
	}

	/// <summary>
	/// Builds the same key as ModBook.Key. Unlike Book, a blank id returns null instead of
	/// throwing.
	/// </summary>
	public ModBook Get(string id) => string.IsNullOrWhiteSpace(id) ? null : BookEngine.Find(_mod.Id + "/" + id.Trim());

	public ModNote Note(string id, LocalizedText title, LocalizedText text = null, string like = "Note")
	{
		if (string.IsNullOrWhiteSpace(id)) throw new ArgumentException("A note id is required.", nameof(id));
		// A blank "like" falls back to "Note"; any other value is trimmed before it is passed on.
		return BookEngine.DeclareNote(_mod, id.Trim(), title ?? new LocalizedText(id), text, string.IsNullOrWhiteSpace(like) ? "Note" : like.Trim());
	}

	public ModNote GetNote(string id) => string.IsNullOrWhiteSpace(id) ? null : BookEngine.FindNote(_mod.Id + "/" + id.Trim());
}

/// <summary>A book made of this mod's game book.</summary>
public sealed class ModBook
{
	internal LocalizedText AuthorText, SubtitleText, BlurbText;
	internal readonly List<LocalizedText> PageList = new();
	internal readonly List<BookPreset.BookGenre> Genres = new();
	internal float CommonValue = 0.75f, ChanceValue = 0.25f;
	internal BookPreset.SpawnRules SpawnRule = BookPreset.SpawnRules.NoPrefabSpawn;
	internal string LooksLikeName;
	internal BookPreset GamePreset;
	internal IntPtr RegisteredIn;
	internal readonly string DdsMessage, DdsTitle, DdsSubtitle, DdsBlurb;

	internal ModBook(ModContext mod, string id, LocalizedText title)
	{
		Mod = mod; Id = id; Title = title;
		// The preset name comes from the mod and "book." + id. The message id is derived from it,
		// and the title, subtitle and blurb ids add "-t", "-s" and "-b" to that message id.
		PresetName = ItemRegistry.PresetNameOf(mod, "book." + id);
		DdsMessage = ItemRegistry.DdsId(PresetName);
		DdsTitle = DdsMessage + "-t"; DdsSubtitle = DdsMessage + "-s"; DdsBlurb = DdsMessage + "-b";
	}

	public ModContext Mod { get; }
	public string Id { get; }
	public string Key => Mod.Id + "/" + Id;
	public string PresetName { get; }
	public LocalizedText Title { get; }
	public LocalizedText Author => AuthorText;
	public int PageCount => PageList.Count;
	/// <summary>
	/// BookEngine is asked on every read; no flag is stored here.
	/// </summary>
	public bool IsRegistered => BookEngine.IsLive(this);
	public BookPreset Preset => GamePreset;

	public int Shelve(AddressRef address, int count = 1) => BookEngine.Shelve(this, address, count);
	public int Unshelve() => BookEngine.Unshelve(this);

	public InteractableRef Spawn(Vector3 position, Quaternion? rotation = null, CitizenRef owner = default)
		=> BookEngine.Spawn(this, position, rotation, owner);

	public InteractableRef Spawn(RoomRef room, CitizenRef owner = default) => BookEngine.Spawn(this, room, owner);

	/// <summary>
	/// Compares by reference against the ModBook that BookEngine maps the native object to.
	/// </summary>
	public bool Is(InteractableRef item) => BookEngine.Of(item.Native) == this;

	public override string ToString() => "ModBook(" + Key + ")";
}

public sealed class BookBuilder
{
	/// <summary>
	/// Page throws once this many pages exist.
	/// </summary>
	private const int MaxPages = 64;
	private readonly ModBook _b;
	internal BookBuilder(ModBook b) { _b = b; }

	public BookBuilder Author(LocalizedText author) { _b.AuthorText = author; return this; }
	public BookBuilder Subtitle(LocalizedText subtitle) { _b.SubtitleText = subtitle; return this; }
	public BookBuilder Blurb(LocalizedText blurb) { _b.BlurbText = blurb; return this; }

	public BookBuilder Page(LocalizedText text)
	{
		// A null page is skipped and does not count toward the limit.
		if (text is null) return this;
		// The 65th page throws, and the 64 pages already added stay in place.
		if (_b.PageList.Count >= MaxPages) throw new InvalidOperationException($"A book has at most {MaxPages} pages.");
		_b.PageList.Add(text);
		return this;
	}

	/// <summary>
	/// Genres are appended with duplicates kept; a null array changes nothing.
	/// </summary>
	public BookBuilder Genre(params BookPreset.BookGenre[] genres) { if (genres is not null) _b.Genres.AddRange(genres); return this; }
	/// <summary>
	/// Clamped to the range 0 to 1, so 1.5 is stored as 1 and -0.2 as 0. OwnerChance below does the
	/// same.
	/// </summary>
	public BookBuilder Common(float common) { _b.CommonValue = Math.Clamp(common, 0f, 1f); return this; }

	public BookBuilder OwnerChance(float chance) { _b.ChanceValue = Math.Clamp(chance, 0f, 1f); return this; }
	public BookBuilder OffShelf(BookPreset.SpawnRules rule) { _b.SpawnRule = rule; return this; }

	/// <summary>
	/// A blank name clears any earlier choice back to null.
	/// </summary>
	public BookBuilder LooksLike(string gameBook) { _b.LooksLikeName = string.IsNullOrWhiteSpace(gameBook) ? null : gameBook.Trim(); return this; }
}

/// <summary>A note with body text that can be placed, given, written and read.</summary>
public sealed class ModNote
{
	internal ModNote(ModContext mod, string id, LocalizedText title, LocalizedText text)
	{ Mod = mod; Id = id; Title = title; Text = text; }

	public ModContext Mod { get; }
	public string Id { get; }
	public string Key => Mod.Id + "/" + Id;
	public LocalizedText Title { get; }
	public LocalizedText Text { get; }
	public ModItem Item { get; internal set; }

	/// <summary>
	/// Spawns a copy through Item, then hands it to BookEngine.Written together with the optional
	/// replacement text for that copy.
	/// </summary>
	public InteractableRef Place(Vector3 position, LocalizedText text = null, Quaternion? rotation = null)
		=> BookEngine.Written(this, Item.Spawn(position, rotation), text);

	public InteractableRef Place(RoomRef room, LocalizedText text = null)
		=> BookEngine.Written(this, Item.Spawn(room), text);

	/// <summary>Gives the note to a player, the local one by default; <paramref name="text"/> replaces the words for that copy.</summary>
	public bool Give(PlayerRef player = default, LocalizedText text = null)
		=> BookEngine.Give(this, player.IsValid ? player : PlayerRef.Local, text);

	/// <summary>
	/// Write and Read work on one spawned copy through BookEngine, so each copy can carry its own
	/// body text.
	/// </summary>
	public bool Write(InteractableRef copy, LocalizedText text) => BookEngine.Write(this, copy, text);
	public string Read(InteractableRef copy) => BookEngine.Body(this, copy);

	public override string ToString() => "ModNote(" + Key + ")";
}
