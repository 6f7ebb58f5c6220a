/*
 * Builds custom case boards in the game: cases, sticky-note evidence, pins, links and resolve
 * questions. Question texts are saved per location and registered again with TextRegistry when
 * Init runs and on each world-ready event. Init runs only once, whether it is reached through Boot
 * or through AddQuestion. Each operation quietly returns null or false unless the world is ready
 * and the call is on the main thread, and failures are logged once per key. OpenForHandIn fills
 * the case trays and sets the case to handInCollected, and the hand-in hook then marks qualifying
 * cases as submitted.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using BepInEx.Logging;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Fields;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace SodApi;


/// <summary>
/// Case boards. A live case is built by writing the in-game case record — name, questions, evidence, notes — and
/// handing it in is the game's own screen. What the hand-in pays is whatever the case had when handed in.
/// </summary>
internal static class BoardEngine
{
	/// <summary>
	/// Maps each question name to its texts by language key; the "" key holds the base text.
	/// </summary>
	private static SaveSlot<Dictionary<string, Dictionary<string, string>>> _texts;
	/// <summary>
	/// _init guards Init. _hooked guards EnsureHandIn, so the hand-in hook is added at most once.
	/// </summary>
	private static bool _init, _hooked;

	private static void Init()
	{
		if (_init) return;
		_init = true;
		_texts = Kit.Self.Save.Slot("board.questions", static () => new Dictionary<string, Dictionary<string, string>>(), scope: SaveScope.Location);

		// On every world-ready event the texts are registered again and the cases are scanned. The
		// first case carrying this API's questions installs the hand-in hook. Any exception during
		// the scan is swallowed.
		Sod.Game.WorldReadyEvent.Subscribe(Kit.Self, _ =>
		{
			RegisterTexts();
			try
			{
				foreach (var c in CasesImpl.List(true, true))
					if (c is not null && HasOurQuestions(c)) { EnsureHandIn(); break; }
			}
			catch { }
		});
		// Registers right away as well, covering texts that were already saved when Init ran.
		RegisterTexts();
	}

	internal static void Boot() => Init();

	private static void RegisterTexts()
	{
		// Null until Init has created the slot.
		var all = _texts?.Value; if (all is null) return;
		foreach (var pair in all)
		{
			// The "" entry is the base text, or an empty string if it is missing; every other key
			// is added as a translation.
			var lt = new LocalizedText(pair.Value.TryGetValue("", out var en) ? en : "");
			foreach (var tr in pair.Value)
				if (tr.Key.Length > 0) lt.With(tr.Key, tr.Value);
			TextRegistry.Add(Kit.Self, "missions.postings", pair.Key, lt);
		}
	}

	private static bool Ready => GameState.WorldReady && MainThreadQueue.IsMain;

	internal static Case Create(ModContext mod, LocalizedText name, bool makeActive)
	{
		// Nothing is created when the world is not ready, the name is null or the session is off.
		if (!Ready || name is null || mod.IsSessionOff) return null;
		try
		{
			var panel = CasePanelController.Instance; if (panel == null) return null;
			var c = panel.CreateNewCase(Case.CaseType.custom, Case.CaseStatus.closable, true, name.Resolve());
			if (c is not null && makeActive) panel.SetActiveCase(c);
			return c;
		}
		catch (Exception e) { mod.Log.Once("board-create", "Case board: the case could not be created: " + Guard.Unwrap(e).Message, LogLevel.Warning); return null; }
	}

	internal static Evidence Note(ModContext mod, string key, LocalizedText title, LocalizedText text)
	{
		if (!Ready || string.IsNullOrWhiteSpace(key) || mod.IsSessionOff) return null;
		// The id is fixed for each mod and key, so mod "foo" with key "clue1" always gets
		// "sodapi-note-foo-clue1". Calling again finds that evidence and updates it instead of
		// creating another.
		string id = "sodapi-note-" + mod.Id + "-" + key;
		try
		{
			var ev = CasesImpl.EvidenceById(id);
			if (ev is null)
			{
				ev = EvidenceCreator.Instance.CreateEvidence("PlayerStickyNote", id, null, null, null, null, null, true, null);
				if (ev is null) return null;
			}
			// A null title or text leaves the evidence's current value unchanged.
			if (title is not null) ev.AddOrSetCustomName(Evidence.DataKey.name, title.Resolve());
			if (text is not null)
			{
				var keys = new Il2CppSystem.Collections.Generic.List<Evidence.DataKey>(); keys.Add(Evidence.DataKey.name);
				ev.SetNote(keys, text.Resolve());
			}
			return ev;
		}
		catch (Exception e) { mod.Log.Once("board-note", "Case board: the note could not be created: " + Guard.Unwrap(e).Message, LogLevel.Warning); return null; }
	}

	internal static bool Pin(Case c, Evidence ev)
	{
		if (!Ready || c is null || ev is null) return false;
		try { CasePanelController.Instance.PinToCasePanel(c, ev, Evidence.DataKey.name, true); return true; }
		catch (Exception e) { Kit.Self?.Log.Once("board-pin", "Case board: pinning failed: " + Guard.Unwrap(e).Message, LogLevel.Warning); return false; }
	}

	internal static bool Unpin(Case c, Evidence ev)
	{
		if (!Ready || c is null || ev is null) return false;
		// Failures here return false without being logged, unlike Pin.
		try { var k = new Il2CppSystem.Collections.Generic.List<Evidence.DataKey>(); k.Add(Evidence.DataKey.name); CasePanelController.Instance.UnPinFromCasePanel(c, ev, k); return true; }
		catch { return false; }
	}

	internal static bool Link(Evidence from, Evidence to, LocalizedText label)
	{
		if (!Ready || from is null || to is null) return false;
		try
		{
			var fact = EvidenceCreator.Instance.CreateFact("CustomLink", from, to);
			if (fact is null) return false;
			if (label is not null) fact.SetCustomName(label.Resolve());
			return true;
		}
		catch (Exception e) { Kit.Self?.Log.Once("board-link", "Case board: the link could not be drawn: " + Guard.Unwrap(e).Message, LogLevel.Warning); return false; }
	}

	/// <summary>A question the hand-in can be checked against.</summary>
	internal static bool AddQuestion(ModContext mod, Case c, string key, LocalizedText text,
		Case.InputType type, string answer, int reward, int penalty, bool optional)
	{
		// The answer must be non-empty, and a question needs a text.
		if (!Ready || c is null || string.IsNullOrWhiteSpace(key) || text is null || string.IsNullOrEmpty(answer) || mod.IsSessionOff) return false;
		// Makes sure _texts exists even when Boot has not run yet.
		Init();
		// Mod "MyMod" with key "Q1" becomes "sodapi.q.mymod.q1". HasOurQuestions looks for this
		// prefix.
		string name = ("sodapi.q." + mod.Id + "." + key).ToLowerInvariant();

		var forms = new Dictionary<string, string> { [""] = text.English };
		foreach (var tr in text.Translations) forms[tr.Key] = tr.Value;
		// A dynamic text is resolved now and saved as the base text, so RegisterTexts can rebuild
		// it after a reload.
		if (text.IsDynamic) forms[""] = text.Resolve();
		_texts.Update(m => { m[name] = forms; return m; });
		TextRegistry.Add(Kit.Self, "missions.postings", name, text);

		try
		{
			var qs = c.resolveQuestions; if (qs is null) return false;
			// A question with the same name already on the case returns true, and its reward and
			// answer are left unchanged.
			for (int i = 0; i < qs.Count; i++) if (qs[i] is not null && qs[i].name == name) return true;
			var q = new Case.ResolveQuestion
			{
				name = name,
				inputType = type,
				reward = Math.Max(0, reward), penalty = Math.Max(0, penalty),
				isOptional = optional, displayObjective = true, input = "..."
			};
			// Only one correct answer is added per call.
			q.correctAnswers ??= new Il2CppSystem.Collections.Generic.List<string>();
			q.correctAnswers.Add(answer);
			qs.Add(q);
			return true;
		}
		catch (Exception e) { mod.Log.Once("board-question", "Case board: the question could not be added: " + Guard.Unwrap(e).Message, LogLevel.Warning); return false; }
	}

	/// <summary>Without this hook custom cases cannot be handed in.</summary>
	private static void EnsureHandIn()
	{
		// The flag is set before the attempt, so installing the hook is tried at most once.
		if (_hooked) return; _hooked = true;
		CrimeEngine.EnsureHandInHook();
		try
		{
			// Runs AfterHandIn from the shared hook on ActionController.HandInCase, which takes
			// the parameter "what".
			var handle = SharedHooks.Add(Sod.Reflect.Method(typeof(ActionController), "HandInCase", new[] { "what" }), Kit.Self, "Board.HandIn", AfterHandIn, false);
			if (!handle.IsInstalled) Kit.Log?.LogWarning($"Case board: ActionController.{nameof(ActionController.HandInCase)} could not be hooked ({handle.Outcome} {handle.Detail}); custom cases cannot be handed in.");
		}
		catch (Exception e) { Kit.Log?.LogWarning("Case board: hooking the hand-in failed: " + Guard.Unwrap(e).Message); }
	}

	internal static bool HasOurQuestions(Case c)
	{
		var qs = c.resolveQuestions; if (qs is null) return false;
		for (int i = 0; i < qs.Count; i++)
			if (qs[i] is not null && qs[i].name is not null && qs[i].name.StartsWith("sodapi.q.", StringComparison.Ordinal)) return true;
		return false;
	}

	private static void AfterHandIn(HookArgs a)
	{
		if (!a.IsMainThread || !GameState.WorldReady) return;
		var panel = CasePanelController.Instance;
		var c = panel != null ? panel.activeCase : null;
		// Only the active custom case counts, and only in handInCollected with a valid hand-in.
		// Cases without this API's questions, and crime cases, are left alone.
		if (c is null || c.caseType != Case.CaseType.custom || c.caseStatus != Case.CaseStatus.handInCollected || !c.handInValid) return;
		if (!HasOurQuestions(c) || CrimeEngine.IsCrimeCase(c)) return;

		var gp = GameplayController.Instance;
		float now = SessionData.Instance != null ? SessionData.Instance.gameTime : 0f;
		// Records the current game time for the case, updating an existing entry or adding a new
		// one, before the case is marked submitted.
		if (gp != null && gp.caseProcessing is not null)
		{
			if (gp.caseProcessing.ContainsKey(c)) gp.caseProcessing[c] = now;
			else gp.caseProcessing.Add(c, now);
		}
		c.SetStatus(Case.CaseStatus.submitted, true);
	}

	internal static bool OpenForHandIn(Case c)
	{
		// A case needs at least one question before it can be opened for hand-in.
		if (!Ready || c is null || c.resolveQuestions is null || c.resolveQuestions.Count == 0) return false;
		try
		{
			var trays = CityData.Instance != null ? CityData.Instance.caseTrays : null;
			// The id of each tray is added only when handIn is empty; an existing list is kept as
			// it is.
			if (trays is not null && c.handIn is not null && c.handIn.Count == 0)
				for (int i = 0; i < trays.Count; i++) if (trays[i] is not null) c.handIn.Add(trays[i].id);
			// The hook is ensured before the status changes, so the hand-in that follows is
			// caught.
			EnsureHandIn();
			c.SetStatus(Case.CaseStatus.handInCollected, true);
			CrimeEngine.NameQuestionObjectives(c);
			return true;
		}
		catch (Exception e) { Kit.Self?.Log.Once("board-handin", "Case board: the case could not be opened for hand-in: " + Guard.Unwrap(e).Message, LogLevel.Warning); return false; }
	}
}

internal sealed class BoardKitModule : IKitModule
{
	public int Order => 51;

	/// <summary>
	/// Starts BoardEngine's one-time setup when the module is initialised.
	/// </summary>
	public void Init() => BoardEngine.Boot();
}
