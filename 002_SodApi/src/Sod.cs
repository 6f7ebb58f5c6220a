/*
 * Sod groups the mod-facing API into nested static classes, one per game area, whose members
 * mostly forward to engine types such as BoardEngine, BuildEngine and CitizenSenses. Calls made on
 * a mod's behalf find that mod through ModRegistry.ForAssembly(Assembly.GetCallingAssembly()), so
 * those members are marked NoInlining. Many read members catch exceptions and return null, false,
 * zero or an empty list through WorldGuard.Fail. Events are properties over shared SodEvent
 * instances. The citizen perception queries need the main thread and a ready world, then read
 * either the live AI or a cached host overlay on clients.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace SodApi;

public static partial class Sod
{
    /// <summary>
    /// Hands the plugin to ModRegistry and returns whatever ModContext it produces for it.
    /// </summary>
    public static ModContext Register(BasePlugin plugin) => ModRegistry.Register(plugin);

    public static class Achievements
    {
        /// <summary>
        /// Read from AchievementsEngine on every access; nothing is cached in this class.
        /// </summary>
        public static IReadOnlyList<ModAchievement> All => AchievementsEngine.All();
        public static ModAchievement Find(string key) => AchievementsEngine.Find(key);
        /// <summary>
        /// Asks each achievement whether the given player has unlocked it and collects the matches
        /// into a new list. The default PlayerRef is passed through unchanged, and with no matches
        /// the result is an empty list, not null.
        /// </summary>
        public static IReadOnlyList<ModAchievement> UnlockedBy(PlayerRef player = default)
        {
            var output = new List<ModAchievement>();
            foreach (var a in AchievementsEngine.All()) if (a.IsUnlocked(player)) output.Add(a);
            return output;
        }
    }

    /// <summary>Wall art: paintings, photos, maps, postcards.</summary>
    public static class Art
    {
        public static IReadOnlyList<ArtPiece> All => ArtEngine.All();
        /// <summary>
        /// Key lookups are forwarded unchanged to ArtEngine.
        /// </summary>
        public static ArtPiece Find(string key) => ArtEngine.Find(key);
        /// <summary>Which native art this build can show.</summary>
        public static IReadOnlyList<ArtInfo> GameArt => ArtEngine.GameArt();
        /// <summary>
        /// Spots are looked up per address, with the AddressRef passed to ArtEngine as is.
        /// </summary>
        public static IReadOnlyList<ArtSpot> Spots(AddressRef address) => ArtEngine.Spots(address);
        /// <summary>
        /// Mirrors ArtEngine.Ready.
        /// </summary>
        public static bool IsAvailable => ArtEngine.Ready;
    }

    /// <summary>Game audio: SOD's own FMOD engine, music, global buses.</summary>
    public static class Audio
    {
        public static IReadOnlyList<string> Names => AudioEngine.Names();
        /// <summary>
        /// True only when AudioEngine.Lookup finds the sound name; the object it finds is
        /// discarded.
        /// </summary>
        public static bool Exists(string sound) => AudioEngine.Lookup(sound) != null;
        public static SoundClip Find(string key) => AudioEngine.Find(key);
        /// <summary>
        /// Reads the level of one global bus through AudioBuses, separate from the sound lookups.
        /// </summary>
        public static float Volume(SoundBus bus) => AudioBuses.Read(bus);
        public static SoundHandle CurrentMusic => AudioEngine.CurrentMusic;
        /// <summary>
        /// Availability follows the FMOD layer's readiness, not AudioEngine's.
        /// </summary>
        public static bool IsAvailable => AudioFmod.Ready;
    }

    /// <summary>Cases: notes, evidence board, questions; the game's persistence.</summary>
    public static class Cases
    {
        /// <summary>
        /// Reflection handle for CasePanelController.CreateNewCase, filled lazily by CreateCase.
        /// While the lookup fails it stays null, so the lookup is tried again on the next call.
        /// </summary>
        private static System.Reflection.MethodInfo _createCase;

        /// <summary>
        /// NoInlining keeps this method in its own stack frame, so Assembly.GetCallingAssembly
        /// names the mod that called it; if it were inlined, the call could report a frame further
        /// up. The same reason applies to every NoInlining member below.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static global::Case Create(LocalizedText name, bool makeActive = true) => BoardEngine.Create(ModRegistry.ForAssembly(Assembly.GetCallingAssembly()), name, makeActive);

        /// <summary>
        /// The calling mod is resolved here and passed with the key, title and text to
        /// BoardEngine.Note.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static Evidence Note(string key, LocalizedText title, LocalizedText text)
            => BoardEngine.Note(ModRegistry.ForAssembly(Assembly.GetCallingAssembly()), key, title, text);

        public static bool Pin(global::Case @case, Evidence evidence) => BoardEngine.Pin(@case, evidence);
        /// <summary>
        /// The citizen, address and item overloads turn the reference into its evidence with
        /// CasesImpl.EvidenceOf, then pin it through the same BoardEngine.Pin call as the Evidence
        /// overload.
        /// </summary>
        public static bool Pin(global::Case @case, CitizenRef citizen) => BoardEngine.Pin(@case, CasesImpl.EvidenceOf(citizen.Native));
        /// <summary>
        /// The address's native object is cast to NewGameLocation to select the matching EvidenceOf
        /// overload.
        /// </summary>
        public static bool Pin(global::Case @case, AddressRef address) => BoardEngine.Pin(@case, CasesImpl.EvidenceOf((NewGameLocation)address.Native));
        public static bool Pin(global::Case @case, InteractableRef item) => BoardEngine.Pin(@case, CasesImpl.EvidenceOf(item.Native));
        public static bool Unpin(global::Case @case, Evidence evidence) => BoardEngine.Unpin(@case, evidence);
        public static bool Link(Evidence from, Evidence to, LocalizedText label) => BoardEngine.Link(from, to, label);

        /// <summary>
        /// The answer travels as a string paired with InputType.FromCitizen: the citizen's native
        /// humanID as text, or null when the reference is invalid or has no native object.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static bool AddQuestion(global::Case @case, string key, LocalizedText text, CitizenRef answer, int reward = 0, int penalty = 0, bool optional = false)
            => BoardEngine.AddQuestion(ModRegistry.ForAssembly(Assembly.GetCallingAssembly()), @case, key, text, global::Case.InputType.FromCitizen, answer.IsValid ? answer.Native?.humanID.ToString() : null, reward, penalty, optional);

        /// <summary>
        /// Address answers use the AddressRef Id as text, so an address with Id 42 is sent as "42"
        /// with InputType.FromAddress; an invalid reference sends null.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static bool AddQuestion(global::Case @case, string key, LocalizedText text, AddressRef answer, int reward = 0, int penalty = 0, bool optional = false)
            => BoardEngine.AddQuestion(ModRegistry.ForAssembly(Assembly.GetCallingAssembly()), @case, key, text, global::Case.InputType.FromAddress, answer.IsValid ? answer.Id.ToString() : null, reward, penalty, optional);

        /// <summary>
        /// Items follow the same scheme, with their InteractableRef Id and InputType.FromItem.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static bool AddQuestion(global::Case @case, string key, LocalizedText text, InteractableRef answer, int reward = 0, int penalty = 0, bool optional = false)
            => BoardEngine.AddQuestion(ModRegistry.ForAssembly(Assembly.GetCallingAssembly()), @case, key, text, global::Case.InputType.FromItem, answer.IsValid ? answer.Id.ToString() : null, reward, penalty, optional);

        /// <summary>
        /// An Evidence answer sends its evID directly, or null for a null Evidence, and also uses
        /// InputType.FromItem.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static bool AddQuestion(global::Case @case, string key, LocalizedText text, Evidence answer, int reward = 0, int penalty = 0, bool optional = false)
            => BoardEngine.AddQuestion(ModRegistry.ForAssembly(Assembly.GetCallingAssembly()), @case, key, text, global::Case.InputType.FromItem, answer?.evID, reward, penalty, optional);

        public static bool OpenForHandIn(global::Case @case) => BoardEngine.OpenForHandIn(@case);

        // Case lifecycle and objectives.
        public static SodEvent<CaseArgs> CaseCreated { get => CaseEvents.CaseCreated; set { } }
        /// <summary>
        /// Each of these properties returns a shared CaseEvents instance. C# accepts compound
        /// assignment such as += on a property only when it has a setter. The empty setter drops
        /// whatever is assigned, so the getter keeps returning the same instance.
        /// </summary>
        public static SodEvent<CaseStatusChangedArgs> CaseStatusChanged { get => CaseEvents.CaseStatusChanged; set { } }
        public static SodEvent<CaseArgs> CaseClosed { get => CaseEvents.CaseClosed; set { } }
        public static SodEvent<ObjectiveArgs> ObjectiveAdded { get => CaseEvents.ObjectiveAdded; set { } }
        public static SodEvent<ObjectiveArgs> ObjectiveCompleted { get => CaseEvents.ObjectiveCompleted; set { } }
        public static SodEvent<ObjectiveArgs> ObjectiveCancelled { get => CaseEvents.ObjectiveCancelled; set { } }
        public static SodEvent<EvidenceDiscoveredArgs> EvidenceDiscovered { get => CaseEvents.EvidenceDiscovered; set { } }
        public static SodEvent<SideJobArgs> SideJobAccepted { get => CaseEvents.SideJobAccepted; set { } }
        public static SodEvent<SideJobArgs> SideJobCompleted { get => CaseEvents.SideJobCompleted; set { } }

        // Mod objectives: attached to a real case.
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static CaseObjective AddObjective(global::Case @case, ObjectiveDef objective, ObjectiveGoal goal, params string[] args)
            => ObjectiveEngine.Add(ModRegistry.ForAssembly(Assembly.GetCallingAssembly()), objective, @case, goal, args, false);
        /// <summary>
        /// Lists mod objectives across all cases; ModObjectivesOf narrows the same engine list with
        /// a predicate.
        /// </summary>
        public static IReadOnlyList<CaseObjective> ModObjectives => ObjectiveEngine.List();
        public static IReadOnlyList<CaseObjective> ModObjectivesOf(global::Case @case)
        {
            // A null case yields an empty array rather than null.
            if (@case == null) return Array.Empty<CaseObjective>();
            try
            {
                // The case's pointer and name are read once before filtering; a null name becomes
                // an empty string.
                var ptr = @case.Pointer; var name = @case.name ?? "";
                // An objective that still holds a live Case matches by native pointer. Otherwise
                // it falls back to a case-insensitive name match, so an objective recorded for
                // "Docks" matches a case named "docks".
                return ObjectiveEngine.List(o => o.Case is { } c ? c.Pointer == ptr : string.Equals(o.CaseName, name, StringComparison.OrdinalIgnoreCase));
            }
            catch (Exception ex) { return WorldGuard.Fail<IReadOnlyList<CaseObjective>>(ex, Array.Empty<CaseObjective>(), "Sod.Cases.ModObjectivesOf"); }
        }
        public static CaseObjective ModObjectiveOf(Objective objective)
        {
            // Finds the mod objective wrapping a native Objective; a thrown exception turns into
            // null through WorldGuard.Fail.
            try { return ObjectiveEngine.FindByNative(objective); }
            catch (Exception ex) { return WorldGuard.Fail<CaseObjective>(ex, null, "Sod.Cases.ModObjectiveOf"); }
        }
        public static CaseObjective FindModObjective(string id) => ObjectiveEngine.Find(id);

        /// <summary>Create a brand-new, empty case.</summary>
        public static global::Case CreateCase(string name)
        {
            // Returns null without touching the game when the name is blank or whitespace, the
            // world is not ready, or WorldGuard.OffMain reports a call off the main thread.
            if (string.IsNullOrWhiteSpace(name) || !GameState.WorldReady || WorldGuard.OffMain("Sod.Cases.CreateCase")) return null;
            try
            {
                var panel = CasePanelController.Instance;
                // ??= runs the reflection lookup only while _createCase is null; the method is
                // found by its name and the parameter names newType and isSilent.
                _createCase ??= Reflect.Method(typeof(CasePanelController), "CreateNewCase", "newType", "isSilent");
                // A missing panel instance or an unresolved method gives null instead of an
                // exception.
                if (panel == null || _createCase == null) return null;
                // Arguments go in as an anonymous object whose property names match the parameter
                // names: a NoFault, OPEN, silent case with the trimmed name, so "  Docks  "
                // becomes "Docks". The as cast yields null if the invoke returns anything that is
                // not a Case.
                return Reflect.Invoke(panel, _createCase, new { newType = global::Case.CaseType.NoFault, newStatus = global::Case.CaseStatus.OPEN, isSilent = true, newName = name.Trim() }) as global::Case;
            }
            catch (Exception ex) { return WorldGuard.Fail<global::Case>(ex, null, "Sod.Cases.CreateCase"); }
        }

        /// <summary>
        /// Unlike the other case events, this one is constructed here and exposed through Judged.
        /// Being internal, it is reachable from elsewhere in the assembly.
        /// </summary>
        internal static readonly SodEvent<CaseJudgedArgs> JudgedEvent = new("Cases.Judged", null, null);
        public static SodEvent<CaseJudgedArgs> Judged { get => JudgedEvent; set { } }

        /// <summary>
        /// CallerMemberName supplies the calling member's name, so a failure inside Current is
        /// reported as "Sod.Cases.Current" and one inside Find as "Sod.Cases.Find".
        /// </summary>
        private static T FailDefault<T>(Exception ex, T fallback, [System.Runtime.CompilerServices.CallerMemberName] string member = "") => WorldGuard.Fail<T>(ex, fallback, "Sod.Cases." + member);

        /// <summary>
        /// Each query below wraps its CasesImpl call and falls back to null or an empty array when
        /// it throws.
        /// </summary>
        public static global::Case Current { get { try { return CasesImpl.Current(); } catch (System.Exception ex) { return FailDefault<global::Case>(ex, null); } } }
        /// <summary>
        /// The two flags passed to CasesImpl.List pick the set: (true, false) for Active, (false,
        /// true) for Archived and (true, true) for All.
        /// </summary>
        public static IReadOnlyList<global::Case> Active { get { try { return CasesImpl.List(true, false); } catch (System.Exception ex) { return FailDefault<IReadOnlyList<global::Case>>(ex, Array.Empty<global::Case>()); } } }
        public static IReadOnlyList<global::Case> Archived { get { try { return CasesImpl.List(false, true); } catch (System.Exception ex) { return FailDefault<IReadOnlyList<global::Case>>(ex, Array.Empty<global::Case>()); } } }
        public static IReadOnlyList<global::Case> All { get { try { return CasesImpl.List(true, true); } catch (System.Exception ex) { return FailDefault<IReadOnlyList<global::Case>>(ex, Array.Empty<global::Case>()); } } }
        public static global::Case Find(string name) { try { return CasesImpl.Find(name); } catch (System.Exception ex) { return FailDefault<global::Case>(ex, null); } }
        public static global::Case Get(int caseId) { try { return CasesImpl.Get(caseId); } catch (System.Exception ex) { return FailDefault<global::Case>(ex, null); } }
        public static IReadOnlyList<Objective> Objectives(global::Case @case, bool includeEnded = false) { try { return CasesImpl.Objectives(@case, includeEnded); } catch (System.Exception ex) { return FailDefault<IReadOnlyList<Objective>>(ex, Array.Empty<Objective>()); } }
        /// <summary>
        /// Passes Current straight in, which may be null. Ended objectives are left out because
        /// includeEnded defaults to false.
        /// </summary>
        public static IReadOnlyList<Objective> CurrentObjectives => Objectives(Current);
        public static Evidence Evidence(string evidenceId) { try { return CasesImpl.EvidenceById(evidenceId); } catch (System.Exception ex) { return FailDefault<Evidence>(ex, null); } }
        /// <summary>
        /// These use the same conversion as the Pin overloads but return the evidence itself, or
        /// null on failure.
        /// </summary>
        public static Evidence EvidenceOf(CitizenRef citizen) { try { return CasesImpl.EvidenceOf(citizen.Native); } catch (System.Exception ex) { return FailDefault<Evidence>(ex, null); } }
        public static Evidence EvidenceOf(AddressRef address) { try { return CasesImpl.EvidenceOf((NewGameLocation)address.Native); } catch (System.Exception ex) { return FailDefault<Evidence>(ex, null); } }
        public static Evidence EvidenceOf(InteractableRef item) { try { return CasesImpl.EvidenceOf(item.Native); } catch (System.Exception ex) { return FailDefault<Evidence>(ex, null); } }
    }

    /// <summary>Readables: named text items the player can read in their hands.</summary>
    public static class Books
    {
        public static IReadOnlyList<ModBook> All => BookEngine.All();
        public static ModBook Find(string key) => BookEngine.Find(key);
        /// <summary>
        /// Looks up the mod book for an item's native object through BookEngine.Of.
        /// </summary>
        public static ModBook BookOf(InteractableRef item) => BookEngine.Of(item.Native);
        /// <summary>Native readable presets this build recognises.</summary>
        public static IReadOnlyList<string> GameBooks => BookEngine.GameBooks();
        /// <summary>
        /// Availability reflects BookEngine.PatchOk.
        /// </summary>
        public static bool IsAvailable => BookEngine.PatchOk;
    }

    /// <summary>Building interior: furniture and interactable placement, hiding vanilla objects, shared persistence.</summary>
    public static class Build
    {
        /// <summary>
        /// Furniture, Item and Model each return a new BuildPlacement built from the calling mod, a
        /// BuildKind and a source string.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static BuildPlacement Furniture(string preset) => new(ModRegistry.ForAssembly(Assembly.GetCallingAssembly()), BuildKind.Furniture, preset);
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static BuildPlacement Item(string preset) => new(ModRegistry.ForAssembly(Assembly.GetCallingAssembly()), BuildKind.Item, preset);
        /// <summary>A free model loaded from a path.</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static BuildPlacement Model(string path) => new(ModRegistry.ForAssembly(Assembly.GetCallingAssembly()), BuildKind.Model, path);
        /// <summary>
        /// ModelSource.BundleKey folds the bundle path and prefab name into one source string,
        /// which then takes the same BuildKind.Model route as a plain path.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static BuildPlacement Model(string bundlePath, string prefab) => new(ModRegistry.ForAssembly(Assembly.GetCallingAssembly()), BuildKind.Model, ModelSource.BundleKey(bundlePath, prefab));

        /// <summary>
        /// Hiding furniture passes a default InteractableRef, while the item overload passes null
        /// furniture, so BuildEngine.Hide receives one real target per call.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static BuildRef Hide(FurnitureLocation furniture) => BuildEngine.Hide(ModRegistry.ForAssembly(Assembly.GetCallingAssembly()), furniture, default);
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static BuildRef Hide(InteractableRef item) => BuildEngine.Hide(ModRegistry.ForAssembly(Assembly.GetCallingAssembly()), null, item);

        /// <summary>
        /// All, In and Find cover every mod; Mine and Tagged filter by the calling mod's Id.
        /// </summary>
        public static IReadOnlyList<BuildRef> All => BuildEngine.List();
        public static IReadOnlyList<BuildRef> Mine
        {
            // NoInlining is placed on the getter because that accessor is the method whose caller
            // must be identified.
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            get => BuildEngine.List(mod: ModRegistry.ForAssembly(Assembly.GetCallingAssembly()).Id);
        }
        public static IReadOnlyList<BuildRef> In(RoomRef room) => BuildEngine.List(room: room.Id);
        /// <summary>
        /// A null tag is sent as an empty string.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static IReadOnlyList<BuildRef> Tagged(string tag) => BuildEngine.List(mod: ModRegistry.ForAssembly(Assembly.GetCallingAssembly()).Id, tag: tag ?? "");
        /// <summary>
        /// Returns default when BuildEngine.Get has no entry for the id. Otherwise it returns a new
        /// BuildRef built from the same id, not the engine's stored object.
        /// </summary>
        public static BuildRef Find(string id) => BuildEngine.Get(id) == null ? default : new BuildRef(id);

        /// <summary>Undo every addition and restoration this mod made.</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static int RemoveMine() => BuildEngine.RemoveAll(ModRegistry.ForAssembly(Assembly.GetCallingAssembly()));

        /// <summary>Native furniture preset names this build exposes.</summary>
        public static IReadOnlyList<string> FurnitureTypes => NativeFurniture.PresetNames();
        /// <summary>Furniture instances in a room.</summary>
        public static IReadOnlyList<FurnitureLocation> FurnitureIn(RoomRef room) => NativeFurniture.InRoom(room.Native);

        /// <summary>
        /// Shared BuildEngine event, using the same empty-setter pattern as the case events.
        /// </summary>
        public static SodEvent<BuildChangedArgs> Changed { get => BuildEngine.ChangedEvent; set { } }

        public static string ExportForBuilder() => PlanExport.Run(true);
    }

    /// <summary>Citizens: overrides, per-citizen traits, ordered scripts, soft AI steering.</summary>
    public static class Citizens
    {
        /// <summary>
        /// The calling mod is resolved and passed to CitizenRules.SetAll together with the rules.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static bool SetBehaviorForAll(CitizenBehavior rules) => CitizenRules.SetAll(ModRegistry.ForAssembly(Assembly.GetCallingAssembly()), rules);

        /// <summary>Names of the game's trait assets.</summary>
        public static IReadOnlyList<string> AllTraits
        {
            // Rebuilt on every read from the game's trait list, skipping null entries. An
            // exception ends the loop early and returns the names gathered so far, possibly none.
            get
            {
                var output = new List<string>();
                try { foreach (var t in Toolbox.Instance.allCharacterTraits) if (t != null) output.Add(t.name); }
                catch { }
                return output;
            }
        }

        /// <summary>
        /// Each call creates a new CitizenScript for the calling mod and citizen; Scripts reads
        /// ScriptRegistry separately.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static CitizenScript Script(CitizenRef citizen) => new(ModRegistry.ForAssembly(Assembly.GetCallingAssembly()), citizen);
        public static IReadOnlyList<CitizenScript> Scripts => ScriptRegistry.All;

        /// <summary>
        /// Gate shared by the perception queries: each returns its empty value unless it runs on
        /// the main thread with a ready world.
        /// </summary>
        private static bool Ready => MainThreadQueue.IsMain && GameState.WorldReady;
        /// <summary>True when the game's AI runs in this very process (single player or host); SOD MP clients read the host's overlay instead.</summary>
        public static bool IsAiRunningHere => CitizenGame.AiRunsHere;
        /// <summary>Game tunables for the sight and vision cone, read live from the game.</summary>
        public static float SightRange { get { try { return MainThreadQueue.IsMain ? CitizenSenses.SightRange : 0f; } catch { return 0f; } } }
        /// <summary>
        /// Like SightRange, this returns zero off the main thread or when the game throws, so a
        /// zero cannot be told apart from a failed read.
        /// </summary>
        public static float FieldOfView { get { try { return MainThreadQueue.IsMain ? CitizenSenses.Fov : 0f; } catch { return 0f; } } }

        /// <summary>Why a citizen cannot be given an order right now, or null if it can.</summary>
        public static bool CanOrder(CitizenRef citizen, out string reason)
        {
            // Checks run in order and the first failure sets reason: thread, world, a valid
            // citizen, not a player, the multiplayer client case, and only then the game's own
            // test.
            reason = null;
            if (!MainThreadQueue.IsMain) { reason = "called off the main thread"; return false; }
            if (!GameState.WorldReady) { reason = "the world is not ready"; return false; }
            if (!citizen.IsValid) { reason = "no citizen"; return false; }
            if (citizen.IsPlayer) { reason = "players cannot be given orders"; return false; }
            // SOD MP runs the AI on the host; without a SOD API bridge a client's order could never be obeyed.
            if (!Sod.Session.IsClient && CitizenGame.IsSodMpClient) { reason = "SOD MP runs the citizens' AI on the host, and this SOD MP build has no SOD API bridge to forward the order"; return false; }
            // CitizenGame.CannotOrder returns a reason or null, and null means the order is
            // allowed. An exception is unwrapped and its message is prefixed with "the game
            // refused: ".
            try { reason = CitizenGame.CannotOrder(citizen.Native); return reason == null; }
            catch (Exception ex) { reason = "the game refused: " + Guard.Unwrap(ex).Message; return false; }
        }

        /// <summary>The order a citizen is under (kind, who ordered it); null if it is free.</summary>
        public static CitizenOrder OrderOf(CitizenRef citizen) => MainThreadQueue.IsMain ? OrderEngine.Of(citizen) : null;
        /// <summary>Orders given on this machine that have not ended (a client sees its own orders only).</summary>
        public static IReadOnlyList<CitizenOrder> Orders => MainThreadQueue.IsMain ? OrderEngine.LocalActive() : new List<CitizenOrder>();

        /// <summary>Stateless: the game's own eyes.</summary>
        public static bool CanSee(CitizenRef citizen, CitizenRef target)
        {
            // Both CanSee overloads return false without asking the game when Ready is false.
            if (!Ready) return false;
            try { return CitizenSenses.CanSee(citizen.Native, target.Native, true); }
            catch (Exception ex) { return WorldGuard.Fail(ex, false, "Sod.Citizens.CanSee"); }
        }
        public static bool CanSee(CitizenRef citizen, Vector3 point)
        {
            if (!Ready) return false;
            try { return CitizenSenses.CanSeePoint(citizen.Native, point); }
            catch (Exception ex) { return WorldGuard.Fail(ex, false, "Sod.Citizens.CanSee"); }
        }
        /// <summary>Citizens in sight of the target right now.</summary>
        public static IReadOnlyList<CitizenRef> WhoCanSee(CitizenRef target, float maxDistance = float.PositiveInfinity)
        {
            if (!Ready) return new List<CitizenRef>();
            // A non-positive or NaN limit means no limit: 0, -5 and NaN all fail the > 0 test and
            // become positive infinity.
            try { return CitizenSenses.WhoCanSee(target.Native, maxDistance > 0 ? maxDistance : float.PositiveInfinity); }
            catch (Exception ex) { return WorldGuard.Fail(ex, new List<CitizenRef>(), "Sod.Citizens.WhoCanSee"); }
        }

        /// <summary>Stateful attention: the NPC's own focus meter on the target.</summary>
        public static float Awareness(CitizenRef citizen, CitizenRef target)
        {
            // An invalid citizen or target gives 0 before any game call.
            if (!Ready || !citizen.IsValid || !target.IsValid) return 0f;
            try
            {
                // Where the AI runs in this process, the live focus meter is read directly.
                if (CitizenGame.AiRunsHere) return CitizenSenses.Focus(citizen.Native, target.Native);
                // A client reads the citizen's awareness of itself from the host's overlay.
                return Session.IsClient && target.IsPlayer && !citizen.IsPlayer ? CitizenSenses.CachedFocus(citizen.Id, target.Player.Id) : 0f;
            }
            catch (Exception ex) { return WorldGuard.Fail(ex, 0f, "Sod.Citizens.Awareness"); }
        }
        /// <summary>True when the citizen has any focus on the target or is chasing it.</summary>
        public static bool IsAwareOf(CitizenRef citizen, CitizenRef target)
        {
            if (!Ready || !citizen.IsValid || !target.IsValid) return false;
            try
            {
                if (CitizenGame.AiRunsHere)
                {
                    var native = citizen.Native;
                    var targetNative = target.Native;
                    // Here, aware means a focus above zero or an active chase.
                    return CitizenSenses.Focus(native, targetNative) > 0f || CitizenSenses.Chases(native, targetNative);
                }
                // Off the AI process, only a client asking whether a non-player citizen is aware
                // of a player gets an answer, from the cache keyed by citizen Id and player Id;
                // every other pair is false.
                return Session.IsClient && target.IsPlayer && !citizen.IsPlayer && CitizenSenses.CachedAware(citizen.Id, target.Player.Id);
            }
            catch (Exception ex) { return WorldGuard.Fail(ex, false, "Sod.Citizens.IsAwareOf"); }
        }
        /// <summary>True when the citizen is chasing the target (the game's own chase flag).</summary>
        public static bool IsPursuing(CitizenRef citizen, CitizenRef target)
        {
            if (!Ready || !citizen.IsValid || !target.IsValid) return false;
            try
            {
                // Uses the live chase flag where the AI runs; clients answer only for a non-player
                // chasing a player, from the cached overlay.
                if (CitizenGame.AiRunsHere) return CitizenSenses.Chases(citizen.Native, target.Native);
                return Session.IsClient && target.IsPlayer && !citizen.IsPlayer && CitizenSenses.CachedChase(citizen.Id, target.Player.Id);
            }
            catch (Exception ex) { return WorldGuard.Fail(ex, false, "Sod.Citizens.IsPursuing"); }
        }
        /// <summary>Who the citizen is pursuing right now, if anyone (None = no pursuit target).</summary>
        public static CitizenRef PursuitTarget(CitizenRef citizen)
        {
            // Players and invalid citizens return None without any lookup.
            if (!Ready || !citizen.IsValid || citizen.IsPlayer) return CitizenRef.None;
            try
            {
                // A citizen with no ai yields None; otherwise the native persuitTarget is mapped
                // back to a CitizenRef.
                if (CitizenGame.AiRunsHere) { var ai = citizen.Native?.ai; return ai != null ? CitizenSenses.CitizenOf(ai.persuitTarget) : CitizenRef.None; }
                // Clients read the cached chase target; a process that neither runs the AI nor is
                // a client returns None.
                return Session.IsClient ? CitizenSenses.CachedChaseTarget(citizen.Id) : CitizenRef.None;
            }
            catch (Exception ex) { return WorldGuard.Fail(ex, CitizenRef.None, "Sod.Citizens.PursuitTarget"); }
        }
        /// <summary>Citizens currently aware of or pursuing the target.</summary>
        public static IReadOnlyList<CitizenRef> WhoIsAwareOf(CitizenRef target)
        {
            var output = new List<CitizenRef>();
            if (!Ready || !target.IsValid) return output;
            // If the scan throws part-way, the list built so far is what WorldGuard.Fail receives
            // as its fallback.
            try
            {
                // Off the AI process, only a client asking about a player is answered, from the
                // cache; otherwise the list stays empty.
                if (!CitizenGame.AiRunsHere) return Session.IsClient && target.IsPlayer ? CitizenSenses.CachedAwareOf(target.Player.Id) : output;
                var targetNative = target.Native; if (targetNative == null) return output;
                foreach (var citizen in WorldCache.Citizens)
                {
                    // Null and dead citizens are skipped. The rest are kept when they have any
                    // focus on the target or are chasing it.
                    if (citizen == null || citizen.isDead) continue;
                    if (CitizenSenses.Focus(citizen, targetNative) <= 0f && !CitizenSenses.Chases(citizen, targetNative)) continue;
                    // Each kept entry is cast to Human before it is converted to a CitizenRef.
                    output.Add(((Human)citizen).Ref());
                }
            }
            catch (Exception ex) { return WorldGuard.Fail(ex, output, "Sod.Citizens.WhoIsAwareOf"); }
            return output;
        }

        /// <summary>Native, live: what KIND of reaction the citizen is having right now (fleeing, frozen with fear, caught...).</summary>
        public static CitizenReaction Reaction(CitizenRef citizen)
        {
            // Uses the same live-or-cache split as the other perception reads; players and invalid
            // citizens give CitizenReaction.None.
            if (!Ready || !citizen.IsValid || citizen.IsPlayer) return CitizenReaction.None;
            try
            {
                if (CitizenGame.AiRunsHere) return CitizenSenses.ReactionOf(citizen.Native);
                return Session.IsClient ? CitizenSenses.CachedReaction(citizen.Id) : CitizenReaction.None;
            }
            catch (Exception ex) { return WorldGuard.Fail(ex, CitizenReaction.None, "Sod.Citizens.Reaction"); }
        }
    }

    public static partial class Players
    {
        // Perception.
        public static SodEvent<PlayerSpottedArgs> Spotted { get => CitizenSenses.SpottedEvent; set { } }
        // Room, location, interior.
        public static SodEvent<PlayerRoomChangedArgs> RoomChanged { get => PlayerEvents.RoomChanged; set { } }
        /// <summary>
        /// Most player events come from PlayerEvents. The exceptions are Spotted, which comes from
        /// CitizenSenses, and the long-action pair, which comes from LongActions. All use the same
        /// empty-setter pattern as the case events.
        /// </summary>
        public static SodEvent<PlayerLocationChangedArgs> LocationChanged { get => PlayerEvents.LocationChanged; set { } }
        public static SodEvent<PlayerBuildingChangedArgs> BuildingChanged { get => PlayerEvents.BuildingChanged; set { } }
        // Condition.
        public static SodEvent<PlayerKnockedOutArgs> KnockedOut { get => PlayerEvents.KnockedOut; set { } }
        public static SodEvent<PlayerRecoveredArgs> Recovered { get => PlayerEvents.Recovered; set { } }
        public static SodEvent<PlayerDamagedArgs> Damaged { get => PlayerEvents.Damaged; set { } }
        public static SodEvent<PlayerHealthChangedArgs> HealthChanged { get => PlayerEvents.HealthChanged; set { } }
        public static SodEvent<PlayerMoneyChangedArgs> MoneyChanged { get => PlayerEvents.MoneyChanged; set { } }
        // Items and actions.
        public static SodEvent<PlayerItemArgs> ItemPickedUp { get => PlayerEvents.ItemPickedUp; set { } }
        public static SodEvent<PlayerItemArgs> ItemDropped { get => PlayerEvents.ItemDropped; set { } }
        public static SodEvent<PlayerActionArgs> ActionPerformed { get => PlayerEvents.ActionPerformed; set { } }
        public static SodEvent<PlayerInteractionArgs> Interacted { get => PlayerEvents.Interacted; set { } }
        // Dialog.
        public static SodEvent<PlayerDialogArgs> DialogStarted { get => PlayerEvents.DialogStarted; set { } }
        public static SodEvent<PlayerDialogArgs> DialogEnded { get => PlayerEvents.DialogEnded; set { } }
        // Illegal activity.
        public static SodEvent<PlayerIllegalArgs> IllegalStatusChanged { get => PlayerEvents.IllegalStatusChanged; set { } }
        // Cases.
        public static SodEvent<PlayerCaseBoardArgs> CaseBoardOpened { get => PlayerEvents.CaseBoardOpened; set { } }
        public static SodEvent<PlayerCaseBoardArgs> CaseBoardClosed { get => PlayerEvents.CaseBoardClosed; set { } }
        // Positional.
        public static SodEvent<PlayerTeleportedArgs> Teleported { get => PlayerEvents.Teleported; set { } }
        // Long actions.
        public static SodEvent<LongActionArgs> LongActionStarted { get => LongActions.StartedEvent; set { } }
        /// <summary>
        /// Completion is read from LongActions alongside the started event, not from PlayerEvents.
        /// </summary>
        public static SodEvent<LongActionArgs> LongActionCompleted { get => LongActions.CompletedEvent; set { } }
    }
}
