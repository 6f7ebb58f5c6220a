using System;
using System.Collections.Generic;
using System.Linq;

using UnityEngine;

namespace SodApi;

/// <summary>
/// TV programmes - <c>mod.Tv</c>.
/// </summary>
public sealed class ModTv
{
   private readonly ModContext _mod;

   internal ModTv(ModContext mod) => _mod = mod;

   /// <summary>Declares a programme and how to lay it out.</summary>
   public TvProgramme Programme(string id, Action<TvProgrammeBuilder> configure)
   {
      // The id is trimmed. Get trims it the same way, so " show " and "show" reach the same
      // programme.
      if (string.IsNullOrWhiteSpace(id))
         throw new ArgumentException("A programme id is required.", nameof(id));
      return TvEngine.Declare(_mod, id.Trim(), configure);
   }

   /// <summary>A programme already declared, or null.</summary>
   public TvProgramme? Get(string id) => string.IsNullOrWhiteSpace(id) ? null : TvEngine.Find(_mod.Id + "/" + id.Trim());

   /// <summary>Shows a card until <paramref name="duration"/> passes.</summary>
   /// <param name="headline">The card's headline.</param>
   /// <param name="body">Optional body text.</param>
   /// <param name="duration">How long the card stays up.</param>
   public bool Flash(LocalizedText headline, LocalizedText? body = null, GameSpan duration = default) =>
      TvEngine.Flash(_mod, headline, body, duration);

   /// <summary>Takes the flashed card off at once.</summary>
   public bool StopFlash() => TvEngine.StopFlash(_mod);
}

/// <summary>A gameshow channel of its own.</summary>
public sealed class TvProgramme
{
   internal string? ChannelName;
   internal readonly List<TvEngine.Slide> Slides = new();
   internal readonly List<TvEngine.Airing> Times = new();
   /// <summary>
   /// Defaults until the builder changes them: 6 seconds per card, and colours in the packing that
   /// TvCard.Rgb produces, since Colors overwrites them with it.
   /// </summary>
   internal float SlideLength = 6f;
   internal uint Background = 0x2C1810;
   internal uint Foreground = 0xEBEFF0;

   /// <summary>A programme's id and runtime state.</summary>
   internal TvProgramme(ModContext mod, string id)
   {
      Mod = mod;
      Id = id;
      // With no translations given, the channel list shows the id.
      Name = new(id, System.Array.Empty<(string, string)>());
   }

   /// <summary>Who owns it.</summary>
   public ModContext Mod { get; }

   /// <summary>Its id within the mod.</summary>
   public string Id { get; }

   /// <summary>What a television's channel list shows for it - the id until a title is given.</summary>
   public LocalizedText Name { get; internal set; }

   /// <summary>The id other mods use to reach it.</summary>
   public string Key => Mod.Id + "/" + Id;

   /// <summary>Whether it is showing right now.</summary>
   public bool IsOnAir => TvEngine.IsOnAir(this);

   /// <summary>Switches it on for <paramref name="duration"/>.</summary>
   public bool Air(GameSpan duration, string? channel = null) => TvEngine.Air(this, duration, channel);

   /// <summary>Switches it off now.</summary>
   public bool Stop() => TvEngine.Stop(this);

   /// <summary>The same name form as the other owned API records.</summary>
   public override string ToString() => "TvProgramme(" + Key + ")";
}

/// <summary>Lays out one programme's cards.</summary>
public sealed class TvProgrammeBuilder
{
   private readonly TvProgramme _p;

   /// <summary>Bound to one programme being configured.</summary>
   internal TvProgrammeBuilder(TvProgramme p) => _p = p;

   /// <summary>What the world's channel list calls it.</summary>
   public TvProgrammeBuilder Title(LocalizedText name)
   {
      // A null title is ignored and the earlier name stays.
      if (name is not null) _p.Name = name;
      return this;
   }

   /// <summary>An image file from the mod's own folder.</summary>
   /// <param name="file">A relative path inside the mod's folder.</param>
   public TvProgrammeBuilder Image(string file)
   {
      // This is checked when the programme is declared, so a bad path throws there and not when
      // the programme airs.
      if (!ModelCache.IsContained(_p.Mod, file))
         throw new ArgumentException("The image '" + file + "' must be a relative path inside the mod's folder.", nameof(file));
      _p.Slides.Add(new() { File = file });
      return this;
   }

   /// <summary>A card with text.</summary>
   /// <param name="headline">The card's headline.</param>
   /// <param name="body">Optional body text.</param>
   /// <param name="band">Optional band text.</param>
   public TvProgrammeBuilder Text(LocalizedText headline, LocalizedText? body = null, LocalizedText? band = null)
   {
      ArgumentNullException.ThrowIfNull(headline);
      _p.Slides.Add(new() { Headline = headline, Body = body, Band = band });
      return this;
   }

   /// <summary>How long each card stays up before the next - 1 to 600 seconds, 6 by default.</summary>
   public TvProgrammeBuilder SlideSeconds(float seconds)
   {
      // NaN and infinity are ignored and the previous length is kept. Other values are clamped:
      // 0.2 becomes 1 and 900 becomes 600.
      if (float.IsFinite(seconds))
         _p.SlideLength = Math.Clamp(seconds, 1, 600);
      return this;
   }

   /// <summary>Background and text colour.</summary>
   /// <param name="background">The card's background colour.</param>
   /// <param name="text">The card's text colour.</param>
   public TvProgrammeBuilder Colors(Color background, Color text)
   {
      _p.Background = TvCard.Rgb(background);
      _p.Foreground = TvCard.Rgb(text);
      return this;
   }

   /// <summary>The channel's name; blank clears it.</summary>
   public TvProgrammeBuilder Channel(string? name)
   {
      // Blank or whitespace clears the name; anything else is stored trimmed.
      _p.ChannelName = string.IsNullOrWhiteSpace(name) ? null : name!.Trim();
      return this;
   }

   /// <summary>Shows it at a fixed time each day.</summary>
   public TvProgrammeBuilder Daily(int hour, int minute, GameSpan length)
   {
      // Repeats every 1440 minutes, starting the given number of minutes after midnight.
      // Out-of-range parts are clamped, not wrapped. Example: 9:30 gives 570, and minute 75
      // becomes 59.
      _p.Times.Add(new(TvEngine.MinutesPerDay, Math.Clamp(hour, 0, 23) * 60 + Math.Clamp(minute, 0, 59), length));
      return this;
   }

   /// <summary>Shows it at a fixed time on one weekday.</summary>
   public TvProgrammeBuilder Weekly(GameWeekday day, int hour, int minute, GameSpan length)
   {
      // The repeat is one week (7 × 1440 = 10080 minutes), and the weekday's integer value is the
      // day index. Example: day value 2 at 8:15 gives 2880 + 495 = 3375.
      _p.Times.Add(new(TvEngine.MinutesPerWeek, (int)day * TvEngine.MinutesPerDay + Math.Clamp(hour, 0, 23) * 60 + Math.Clamp(minute, 0, 59), length));
      return this;
   }
}

/// <summary>A gameshow channel switched on for a programme or a flash.</summary>
public sealed class TvChannel
{
   /// <summary>One channel the engine created.</summary>
   internal TvChannel(string name, string? show, TvProgramme? programme, bool flash)
   {
      Name = name;
      GameShow = show;
      Programme = programme;
      IsFlash = flash;
   }

   /// <summary>Its name.</summary>
   public string Name { get; }

   /// <summary>The game show the channel plays, if any.</summary>
   public string? GameShow { get; }

   /// <summary>The declared programme on it, if any.</summary>
   public TvProgramme? Programme { get; }

   /// <summary>Whether it is a timed pop-up rather than a scheduled programme.</summary>
   public bool IsFlash { get; }

   /// <summary>The same name form as the programme record.</summary>
   public override string ToString() => "TvChannel(" + Name + ")";
}
