namespace SodApi;

using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

/// <summary>A Sod.Content crime carried by one mod.</summary>
public sealed class ModCrime
{
	internal ModCrime(ModContext mod, string id)
	{
		Mod = mod;
		Id = id;
		// Example: mod id "m" and crime id "c" give the key "m/c".
		Key = mod.Id + "/" + id;
	}

	/// <summary>
	/// Null means the kind's default name, built anew on each read of Name.
	/// </summary>
	internal LocalizedText NameText;
	internal CrimeKind KindValue;
	internal CrimeScene SceneValue;
	internal Func<CitizenRef, bool> VictimFilter;
	internal Func<CitizenRef, bool> CulpritFilter;
	internal bool CulpritKnows;
	/// <summary>
	/// Only set together with CulpritKnows, by CulpritKnowsVictim.
	/// </summary>
	internal bool CulpritKnowsRequired;
	/// <summary>
	/// Zero until Take is called. Take with no argument gives one, and a negative count gives zero.
	/// </summary>
	internal int TakeCount;
	internal Func<InteractableRef, bool> TakeFilter;
	/// <summary>
	/// Zero until Prints is called. Prints with no argument gives two.
	/// </summary>
	internal int PrintCount;
	internal LocalizedText GraffitiText;
	internal UnityEngine.Color? GraffitiColor;
	internal LocalizedText WitnessQuestion;
	internal LocalizedText WitnessAnswer;
	internal Func<CrimeRun, LocalizedText> WitnessAnswerFor;
	internal CrimeDiscovery DiscoveryValue;
	/// <summary>
	/// Null when no deadline is declared. Otherwise at least 0.05 hours, which is three in-game
	/// minutes: a deadline of one minute becomes 0.05.
	/// </summary>
	internal float? DeadlineHours;
	internal bool OneAttemptValue;
	internal Action<CrimeEventArgs> StagedCallback;
	internal Action<CrimeEventArgs> DiscoveredCallback;
	internal Action<CrimeEventArgs> SolvedCallback;
	internal Action<CrimeEventArgs> FailedCallback;
	internal ModDialog WitnessDialog;
	/// <summary>True once the declaring method returned and configuration is frozen.</summary>
	internal bool Sealed;
	internal bool Disposed;
	/// <summary>
	/// Each entry carries either a mod item or a trimmed game preset name, depending on the Leave
	/// overload used.
	/// </summary>
	internal readonly List<ModMurderMO.ItemRef> LeaveList = new List<ModMurderMO.ItemRef>();
	internal readonly List<QuestionSpec> QuestionList = new List<QuestionSpec>();
	/// <summary>The money paid when the case is solved; 300 unless set.</summary>
	internal int RewardValue = 300;

	/// <summary>The id the crime was declared under, inside its mod.</summary>
	public string Id { get; }
	/// <summary>The mod that declared it.</summary>
	public ModContext Mod { get; }
	/// <summary>The full key: mod id, a slash, and the id.</summary>
	public string Key { get; }

	/// <summary>How the case is named; the default name of the kind of crime when not declared.</summary>
	public LocalizedText Name => NameText ?? CrimeTexts.DefaultName(KindValue);
	public CrimeKind Kind => KindValue;
	public CrimeScene Scene => SceneValue;
	public CrimeDiscovery Discovery => DiscoveryValue;
	/// <summary>True once the crime has been removed.</summary>
	public bool IsRemoved => Disposed;

	/// <summary>The runs of this crime.</summary>
	public IReadOnlyList<CrimeRun> Runs => CrimeEngine.RunsOf(this);

	/// <summary>Stages the crime now. Returns the run.</summary>
	[MethodImpl(MethodImplOptions.NoInlining)]
	public CrimeRun Stage() => CrimeEngine.Stage(this, null);

	/// <summary>As <see cref="Stage()"/>, aimed with options: a named victim, culprit or
	/// witness, a scene, or near the player. Returns the run.</summary>
	[MethodImpl(MethodImplOptions.NoInlining)]
	public CrimeRun Stage(Action<CrimeStageOptions> options) => CrimeEngine.Stage(this, options);

	public override string ToString() => "Crime(" + Key + ")";

	/// <summary>
	/// When built through Question, reward and penalty are never below zero: -50 becomes 0.
	/// </summary>
	internal sealed class QuestionSpec { public LocalizedText Text; public CrimeAnswer Answer; public int Reward; public int Penalty; public bool Optional; }
}

/// <summary>Options for staging a crime on the spot: who it happens to, who does it, where,
/// and how near the player.</summary>
public sealed class CrimeStageOptions
{
	/// <summary>
	/// Internal, so only this library creates the options.
	/// </summary>
	internal CrimeStageOptions() { }

	internal CitizenRef VictimRef;
	internal CitizenRef CulpritRef;
	internal CitizenRef WitnessRef;
	internal AddressRef SceneRef;
	/// <summary>
	/// Null unless NearPlayer is called. Then it is at least 1: 0.5 becomes 1.
	/// </summary>
	internal float? NearDistance;
	internal bool DiscoverAtOnce;

	/// <summary>This citizen will be the victim, when the crime has one.</summary>
	public CrimeStageOptions Victim(CitizenRef victim) { VictimRef = victim; return this; }
	/// <summary>This citizen will be the culprit.</summary>
	public CrimeStageOptions Culprit(CitizenRef culprit) { CulpritRef = culprit; return this; }
	/// <summary>This citizen will be the witness, when the crime has one.</summary>
	public CrimeStageOptions Witness(CitizenRef witness) { WitnessRef = witness; return this; }
	/// <summary>The crime happens at this address.</summary>
	public CrimeStageOptions Scene(AddressRef scene) { SceneRef = scene; return this; }
	/// <summary>The crime happens near the player, within the given distance (never less than
	/// one unit).</summary>
	public CrimeStageOptions NearPlayer(float maxDistance = 80f)
	{ NearDistance = Math.Max(1f, maxDistance); return this; }
	/// <summary>Discover the crime at once instead of waiting for a discovery condition.</summary>
	public CrimeStageOptions DiscoverNow() { DiscoverAtOnce = true; return this; }
}

/// <summary>Configures a <see cref="ModCrime"/> inside its declaring
/// <c>Sod.Content.Crime</c> method. Every setter throws once the crime is declared.</summary>
public sealed class CrimeBuilder
{
	private readonly ModCrime _c;
	internal CrimeBuilder(ModCrime c) { _c = c; }

	/// <summary>
	/// The seal is checked before the change runs. Once the crime is declared it is never altered,
	/// and a sealed crime reports the seal before any bad argument.
	/// </summary>
	private CrimeBuilder Set(Action a)
	{
		if (_c.Sealed)
			throw new InvalidOperationException(
				"Crime '" + _c.Id + "' is already declared; configure it inside the Sod.Content.Crime call.");
		a();
		return this;
	}

	/// <summary>The name the crime carries in its case. Omitted, the default name of its
	/// kind.</summary>
	public CrimeBuilder Name(LocalizedText caseName) => Set(() => _c.NameText = caseName);
	public CrimeBuilder Kind(CrimeKind kind) => Set(() => _c.KindValue = kind);
	public CrimeBuilder Scene(CrimeScene scene) => Set(() => _c.SceneValue = scene);
	/// <summary>Who may be the victim: a predicate over citizen refs.</summary>
	public CrimeBuilder Victim(Func<CitizenRef, bool> filter) => Set(() => _c.VictimFilter = filter);
	/// <summary>Who may do the crime: a predicate over citizen refs.</summary>
	public CrimeBuilder Culprit(Func<CitizenRef, bool> filter) => Set(() => _c.CulpritFilter = filter);
	/// <summary>The culprit knows the victim.</summary>
	/// <param name="required">Whether the culprit must know the victim.</param>
	public CrimeBuilder CulpritKnowsVictim(bool required = false)
	{ return Set(() => { _c.CulpritKnows = true; _c.CulpritKnowsRequired = required; }); }
	/// <summary>Objects the culprit takes from the scene; never fewer than zero.</summary>
	/// <param name="filter">An extra predicate over the objects.</param>
	public CrimeBuilder Take(int count = 1, Func<InteractableRef, bool> filter = null)
	{ return Set(() => { _c.TakeCount = System.Math.Max(0, count); _c.TakeFilter = filter; }); }
	/// <summary>Leaves this mod item at the scene. Repeat to leave several.</summary>
	public CrimeBuilder Leave(ModItem item)
	{ return Set(() => {
		if (item == null) throw new ArgumentNullException("item");
		_c.LeaveList.Add(new ModMurderMO.ItemRef { Item = item }); }); }
	/// <summary>Leaves a game item preset, by name, at the scene. Repeat to leave several.</summary>
	public CrimeBuilder Leave(string gamePreset)
	{ return Set(() => {
		// Blank and whitespace-only names are refused. Other names are stored trimmed: "  x "
		// becomes "x".
		if (string.IsNullOrWhiteSpace(gamePreset)) throw new ArgumentException("Give a game item preset name.", "gamePreset");
		_c.LeaveList.Add(new ModMurderMO.ItemRef { Preset = gamePreset.Trim() }); }); }
	/// <summary>Fingerprint traces on up to this many objects. Zero prints nothing; omitted,
	/// two.</summary>
	public CrimeBuilder Prints(int objects = 2)
	{ return Set(() => _c.PrintCount = System.Math.Max(0, objects)); }
	/// <summary>Graffiti left at the scene, in an optional color.</summary>
	public CrimeBuilder Graffiti(LocalizedText text, UnityEngine.Color? color = null)
	{ return Set(() => { _c.GraffitiText = text; _c.GraffitiColor = color; }); }
	/// <summary>A witness who is asked this question gives this answer. The words may carry
	/// <c>{culprit}</c>, <c>{victim}</c>, <c>{kind}</c>, <c>{place}</c>, <c>{hour}</c>
	/// (<c>22:00</c>), the culprit's own <c>{culprit.first}</c>,
	/// <c>{culprit.last}</c>, <c>{culprit.initials}</c> (<c>J. D.</c>),
	/// <c>{culprit.job}</c>, and <c>{culprit.building}</c>.</summary>
	public CrimeBuilder Witness(LocalizedText question, LocalizedText answer)
	{ return Set(() => { _c.WitnessQuestion = question ?? throw new ArgumentNullException("question");
	                    _c.WitnessAnswer = answer ?? throw new ArgumentNullException("answer");
	                    // The two Witness forms replace each other. The fixed answer and the
	                    // answer made from the run are never both set, and the last call wins.
	                    _c.WitnessAnswerFor = null; }); }
	/// <summary>As the first Witness overload, with the answer made from the staged
	/// <see cref="CrimeRun"/>.</summary>
	public CrimeBuilder Witness(LocalizedText question, Func<CrimeRun, LocalizedText> answer)
	{ return Set(() => { _c.WitnessQuestion = question ?? throw new ArgumentNullException("question");
	                    _c.WitnessAnswerFor = answer ?? throw new ArgumentNullException("answer");
	                    _c.WitnessAnswer = null; }); }
	/// <summary>A question put when the case is given in, with its answer, reward and penalty
	/// (never below zero). Repeat to ask several.</summary>
	public CrimeBuilder Question(LocalizedText text, CrimeAnswer answer = CrimeAnswer.Culprit,
		int reward = 0, int penalty = 0, bool optional = false)
	{ return Set(() => { if (text == null) throw new ArgumentNullException("text");
	                    // A negative reward or penalty becomes zero. Questions are kept in the
	                    // order they were added.
	                    _c.QuestionList.Add(new ModCrime.QuestionSpec { Text = text, Answer = answer,
	                        Reward = System.Math.Max(0, reward), Penalty = System.Math.Max(0, penalty),
	                        Optional = optional }); }); }
	/// <summary>The money paid when a case on this crime is solved; never below zero. 300 unless
	/// set.</summary>
	public CrimeBuilder Reward(int crows) { return Set(() => _c.RewardValue = System.Math.Max(0, crows)); }
	/// <summary>When the crime is discovered.</summary>
	public CrimeBuilder Discovered(CrimeDiscovery when) { return Set(() => _c.DiscoveryValue = when); }
	/// <summary>How long after discovery the case holds; never less than three in-game
	/// minutes.</summary>
	public CrimeBuilder Deadline(GameSpan afterDiscovery)
	{ return Set(() => _c.DeadlineHours = (float)System.Math.Max(0.05, afterDiscovery.TotalHours)); }
	/// <summary>The case allows <b>one</b> attempt.</summary>
	public CrimeBuilder OneAttempt() { return Set(() => _c.OneAttemptValue = true); }
	/// <summary>Called when a run is staged.</summary>
	public CrimeBuilder OnStaged(Action<CrimeEventArgs> handler) => Set(() => _c.StagedCallback = handler);
	/// <summary>Called when the crime is discovered.</summary>
	public CrimeBuilder OnDiscovered(Action<CrimeEventArgs> handler) => Set(() => _c.DiscoveredCallback = handler);
	/// <summary>Called when the case is solved.</summary>
	public CrimeBuilder OnSolved(Action<CrimeEventArgs> handler) => Set(() => _c.SolvedCallback = handler);
	/// <summary>Called when the case fails. <see cref="CrimeEventArgs.Player"/> says whose
	/// answer.</summary>
	public CrimeBuilder OnFailed(Action<CrimeEventArgs> handler) => Set(() => _c.FailedCallback = handler);
}
