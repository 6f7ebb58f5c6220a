namespace SodApi;

using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using Math = System.Math;

/// <summary>The texts of crimes and how a crime's words are filled in.</summary>
internal static class CrimeTexts
{
	/// <summary>The question asked about who did the crime.</summary>
	internal static readonly LocalizedText CulpritQuestion =
		new("Who is responsible?",
			("Russian", "Кто виновен?"));

	/// <summary>What the journal shows while going to the scene.</summary>
	internal static readonly LocalizedText SceneObjective =
		new("Search the scene: {0}",
			("Russian", "Осмотрите место: {0}"));

	internal static readonly LocalizedText Submitted =
		new("Case submitted",
			("Russian", "Дело сдано"));

	internal static readonly LocalizedText WentCold =
		new("The case went cold: {0}",
			("Russian", "Дело закрыто без раскрытия: {0}"));

	internal static readonly LocalizedText SolvedElsewhere =
		new("Case solved: {0}",
			("Russian", "Дело раскрыто: {0}"));

	internal static readonly LocalizedText BoardFull =
		new("A new case could not be added: the case board is full.",
			("Russian", "Новое дело не добавлено: доска дел заполнена."));

	/// <summary>The name of each kind of crime.</summary>
	internal static LocalizedText KindName(CrimeKind k) => k switch
	{
		CrimeKind.Burglary => new("Burglary", ("Russian", "Кража со взломом")),
		CrimeKind.Theft    => new("Theft", ("Russian", "Кража")),
		CrimeKind.Vandalism=> new("Vandalism", ("Russian", "Вандализм")),
		CrimeKind.Assault  => new("Assault", ("Russian", "Нападение")),
		CrimeKind.Blackmail=> new("Blackmail", ("Russian", "Шантаж")),
		_                  => new("Crime", ("Russian", "Преступление"))
	};
	/// <summary>The default name of each kind of crime: at <c>{place}</c>, or on
	/// <c>{victim}</c> for an assault or blackmail.</summary>
	internal static LocalizedText DefaultName(CrimeKind k) => k switch
	{
		CrimeKind.Burglary => new("Burglary at {place}",
			("Russian", "Кража со взломом: {place}")),
		CrimeKind.Theft => new("Theft at {place}",
			("Russian", "Кража: {place}")),
		CrimeKind.Vandalism => new("Vandalism at {place}",
			("Russian", "Вандализм: {place}")),
		CrimeKind.Assault => new("Assault on {victim}",
			("Russian", "Нападение на {victim}")),
		CrimeKind.Blackmail => new("Blackmail of {victim}",
			("Russian", "Шантаж: {victim}")),
		_ => new("Crime at {place}", ("Russian", "Преступление: {place}")),
	};

	/// <summary>Everything a crime's words can show, worked out once instead of per question.</summary>
	internal sealed class Facts
	{
		/// <summary>
		/// Every string starts empty, never null, so a fact that is not found fills its placeholder
		/// with nothing.
		/// </summary>
		public CrimeKind Kind;
		public string Victim = "";
		public string Culprit = "";
		public string First = "", Last = "", Initials = "";
		public string Job = "";       // the culprit's occupation
		public string Building = "";  // the building the culprit lives in
		public string Place = "";     // the scene
		public string Hour = "";      // when it happened: "22:30"
	}

	/// <summary>The culprit's initials: "J. S.". Blank when neither name is known.</summary>
	private static string Initials(string first, string last)
	{
		StringBuilder b = new();
		if (!string.IsNullOrEmpty(first)) b.Append(char.ToUpperInvariant(first[0])).Append('.');
		if (!string.IsNullOrEmpty(last))
		{
			// The space only goes between two initials: "John", "" gives "J."; "", "Smith" gives
			// "S.".
			if (b.Length > 0) b.Append(' ');
			b.Append(char.ToUpperInvariant(last[0])).Append('.');
		}
		return b.ToString();
	}

	/// <summary>Every fact of one run, gathered once. Every part that cannot be read is empty; a
	/// crime must not fail because a word in it did.</summary>
	internal static Facts Of(CrimeEngine.RunDto r)
	{
		// Place and kind are set before the try, so they stay filled in when a lookup below
		// throws.
		Facts f = new() { Place = r.SN ?? "", Kind = (CrimeKind)r.Kd };
		try
		{
			Human v = Lookup.HumanById(r.V);
			if (v != null) f.Victim = v.GetCitizenName() ?? "";
			Human c = Lookup.HumanById(r.C);
			if (c != null)
			{
				f.Culprit = c.GetCitizenName() ?? "";
				f.First = c.GetFirstName() ?? "";
				f.Last = c.GetSurName() ?? "";
				f.Initials = Initials(f.First, f.Last);
				// Job: the occupation's own name, else its preset's name. Empty when none.
				Occupation o = c.job;
				if (o != null)
				{
					string job = null;
					// Reading the name has its own catch, so a failure there falls back to the
					// preset's name instead of dropping the remaining facts.
					try { job = o.name; } catch { }
					if (string.IsNullOrEmpty(job) && o.preset != null) job = o.preset.name;
					f.Job = job ?? "";
				}
				// Building: the building the culprit lives in. Only its name is shown.
				NewAddress home = c.home;
				NewBuilding building = home != null ? home.building : null;
				if (building != null) f.Building = Lookup.ObjectName(building) ?? "";
			}
			GameDate when = GameDate.FromGameTime(r.T0);
			// Two digits each: 9 h 5 min gives "09:05". Stays empty when anything above throws.
			f.Hour = when.Hour.ToString("00") + ":" + when.Minute.ToString("00");
		}
		catch { }
		return f;
	}

	/// <summary>Fills in a crime's words: the culprit's names, initials, job and home building,
	/// the victim, the place, the hour and the name of the kind in the given language. A string
	/// without a brace is returned as it is.</summary>
	internal static string Apply(string s, Facts f, string language)
	{
		// Null comes back as the empty string. A string with no brace skips the replacing.
		if (string.IsNullOrEmpty(s) || s.IndexOf('{') < 0) return s ?? "";
		// Replacing is ordinal and case-sensitive: "{Victim}" is left as written. A fact that is
		// empty removes its placeholder.
		return s.Replace("{culprit.first}", f.First)
		        .Replace("{culprit.last}", f.Last)
		        .Replace("{culprit.initials}", f.Initials)
		        .Replace("{culprit.job}", f.Job)
		        .Replace("{culprit.building}", f.Building)
		        .Replace("{culprit}", f.Culprit)
		        .Replace("{victim}", f.Victim)
		        .Replace("{place}", f.Place)
		        .Replace("{hour}", f.Hour)
		        .Replace("{kind}", KindName(f.Kind).Resolve(language));
	}

	/// <summary>Every variant of a crime's words filled in with its own facts. A placeholder
	/// nobody fills in stays.</summary>
	internal static Dictionary<string, string> Format(LocalizedText t, Facts f)
	{
		var pack = TextWire.Pack(t);
		// Language keys that differ only in case land on one entry, and the later one wins.
		var n = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
		// The key is the language, so each variant gets the kind's name in its own language.
		foreach (var kv in pack) n[kv.Key] = Apply(kv.Value, f, kv.Key);
		return n;
	}

	/// <summary>The text of a case entry held in a run's state, or the empty text when there
	/// is none.</summary>
	internal static LocalizedText ToText(Dictionary<string, string> d)
	{
		// No entries give the empty text rather than null.
		if (d == null || d.Count == 0) return new LocalizedText("");
		d.TryGetValue("English", out var eng);
		// English is the base text, and every other language becomes a variant on it.
		LocalizedText t = new(eng ?? "");
		foreach (var kv in d)
			if (!string.Equals(kv.Key, "English", StringComparison.OrdinalIgnoreCase))
				t = t.With(kv.Key, kv.Value);
		return t;
	}
}
