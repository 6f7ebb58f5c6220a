// Stand-in for the game's cases, objectives, evidence, side jobs and murders: the members the mods use, written from their callers.
using System;
using System.Runtime.CompilerServices;
using Il2CppSystem.Collections.Generic;
using UnityEngine;

public partial class Case : Il2CppSystem.Object
{
    public Case.CaseStatus caseStatus;
    public Case.CaseType caseType;
    public List<Objective> currentActiveObjectives = new();
    public List<Objective> endedObjectives = new();
    public List<int> handIn = new();
    public bool handInValid;
    public int id;
    public List<Objective> inactiveCurrentObjectives = new();
    public bool isSolved;
    public string name;
    public List<Case.ResolveQuestion> resolveQuestions = new();
    [MethodImpl(MethodImplOptions.NoInlining)] public void SetStatus(Case.CaseStatus newStatus, bool forceUpdate = false) { caseStatus = newStatus; }
    public void ClearAllObjectives() { currentActiveObjectives.Clear(); inactiveCurrentObjectives.Clear(); }
    public enum CaseStatus { archived, closable, closed, handInCollected, OPEN, submitted }
    public enum CaseType { custom, Murder, NoFault, Panel }
    public enum InputType { citizen, FromAddress, FromCitizen, FromItem, location }
    public partial class ResolveQuestion : Il2CppSystem.Object
    {
        public List<string> correctAnswers = new();
        public bool displayObjective;
        public string input;
        public Case.InputType inputType;
        public bool isOptional;
        public string name;
        public int penalty;
        public int reward;
    }
}

public partial class CaseComponent : Il2CppSystem.Object
{
    public bool isFound;
    [MethodImpl(MethodImplOptions.NoInlining)] public void SetFound(bool newVal) { isFound = newVal; }
}

public partial class CasePanelController : UnityEngine.MonoBehaviour
{
    public Case activeCase;
    public List<Case> activeCases = new();
    public List<Case> archivedCases = new();
    public static CasePanelController Instance { get; set; }
    [MethodImpl(MethodImplOptions.NoInlining)] public void CloseCase(Case closeThisCase) { if (closeThisCase != null) { activeCases.Remove(closeThisCase); archivedCases.Add(closeThisCase); } }
    [MethodImpl(MethodImplOptions.NoInlining)] public Case CreateNewCase(Case.CaseType newType, Case.CaseStatus newStatus, bool isSilent = false, string newName = "") { Case c = new Case { caseType = newType, caseStatus = newStatus, name = newName, id = activeCases.Count + archivedCases.Count + 1 }; activeCases.Add(c); return c; }
    [MethodImpl(MethodImplOptions.NoInlining)] public void OnCreateNewCustomCase() => activeCase = CreateNewCase(Case.CaseType.custom, Case.CaseStatus.OPEN, false, "");
    public void PinToCasePanel(Case forCase, Evidence evidence, Evidence.DataKey key, bool forceAuto = false) { }
    public void UnPinFromCasePanel(Case forCase, Evidence evidence, List<Evidence.DataKey> keys) { }
    public void SetActiveCase(Case newCase) { activeCase = newCase; }
}

public partial class DDSSaveClasses : Il2CppSystem.Object
{
    public partial class DDSBlockCondition : Il2CppSystem.Object
    {
        public bool alwaysDisplay;
        public string blockID;
        public int group;
    }
    public partial class DDSBlockSave : Il2CppSystem.Object
    {
        public string id;
        public string name;
        public List<DDSSaveClasses.DDSReplacement> replacements = new();
    }
    public partial class DDSMessageSave : Il2CppSystem.Object
    {
        public List<DDSSaveClasses.DDSBlockCondition> blocks = new();
        public string id;
        public string name;
    }
    public partial class DDSMessageSettings : Il2CppSystem.Object
    {
        public string instanceID;
        public string msgID;
        public int saidBy;
        public int saidTo;
    }
    public partial class DDSParticipant : Il2CppSystem.Object
    {
    }
    public enum DDSReplacement {  }
    public partial class DDSTreeSave : Il2CppSystem.Object
    {
        public string id;
        public Dictionary<string, DDSSaveClasses.DDSMessageSettings> messageRef = new();
        public List<DDSSaveClasses.DDSMessageSettings> messages = new();
        public string name;
        public DDSSaveClasses.DDSParticipant participantA;
        public DDSSaveClasses.DDSParticipant participantB;
        public DDSSaveClasses.DDSParticipant participantC;
        public DDSSaveClasses.DDSParticipant participantD;
        public string startingMessage;
        public DDSSaveClasses.TreeType treeType;
        public DDSSaveClasses.TriggerPoint triggerPoint;
    }
    public enum TreeType { vmail }
    public enum TriggerPoint {  }
}

public partial class Evidence : Il2CppSystem.Object
{
    public string evID;
    public Dictionary<Evidence.DataKey, List<Fact>> factDictionary = new();
    public Interactable interactable;
    public bool isFound;
    public string name;
    public void AddOrSetCustomName(Evidence.DataKey key, string newName) { customName = newName; }
    public void SetNote(List<Evidence.DataKey> keys, string newNote) { note = newNote; }
    public List<Evidence.DataKey> GetTiedKeys(Evidence.DataKey key) { List<Evidence.DataKey> l = new List<Evidence.DataKey>(); l.Add(key); foreach (var p in tiedKeys) if (p.Key == key) l.Add(p.Value); return l; }
    public void MergeDataKeys(Evidence.DataKey keyOne, Evidence.DataKey keyTwo) { tiedKeys.Add(new Il2CppSystem.Collections.Generic.KeyValuePair<Evidence.DataKey, Evidence.DataKey>(keyOne, keyTwo)); }
    public List<Il2CppSystem.Collections.Generic.KeyValuePair<Evidence.DataKey, Evidence.DataKey>> tiedKeys = new();
    public string GetNameForDataKey(Evidence.DataKey key) => string.IsNullOrEmpty(customName) ? name : customName;
    public string customName;
    public string note;
    public enum DataKey { dialogOption, name, photo }
}

public partial class EvidenceCreator : UnityEngine.MonoBehaviour
{
    public static EvidenceCreator Instance { get; set; }
    public Evidence CreateEvidence(string presetName, string evID, Il2CppSystem.Object newController = null, Il2CppSystem.Object newParent = null, Il2CppSystem.Object newBelongsTo = null, Il2CppSystem.Object newWriter = null, Il2CppSystem.Object newReceiver = null, bool forceNew = false, Il2CppSystem.Object passedObjects = null) => new Evidence { evID = evID };
    public Fact CreateFact(string presetName, Evidence fromEvidence, Evidence toEvidence) => new Fact { fromEvidence = fromEvidence, toEvidence = toEvidence };
}

public partial class EvidenceFingerprint : Evidence
{
}

public partial class EvidenceWitness : Evidence
{
    public Dictionary<Evidence.DataKey, List<EvidenceWitness.DialogOption>> dialogOptions = new();
    public partial class DialogOption : Il2CppSystem.Object
    {
        public DialogPreset preset;
    }
}

public partial class Fact : Il2CppSystem.Object
{
    public bool isFound;
    public FactPreset preset;
    public Evidence fromEvidence;
    public Evidence toEvidence;
    public Fact fact;
    public string customName;
    public void SetCustomName(string newName) { customName = newName; }
}

public partial class MurderController : UnityEngine.MonoBehaviour
{
    public List<MurderController.Murder> activeMurders = new();
    public MurderMO chosenMO;
    public Human currentMurderer;
    public Human currentVictim;
    public NewGameLocation currentVictimSite;
    public List<MurderController.Murder> inactiveMurders = new();
    public static MurderController Instance { get; set; }
    public MurderPreset murderPreset;
    public bool murderRoutineActive;
    public float pauseBetweenMurders;
    public List<Human> previousMurderers = new();
    public bool procGenLoopActive;
    [MethodImpl(MethodImplOptions.NoInlining)] public void PickNewMurderer() { }
    [MethodImpl(MethodImplOptions.NoInlining)] public void PickNewVictim() { }
    public MurderController.Murder GetCurrentMurder() => activeMurders.Count > 0 ? activeMurders[activeMurders.Count - 1] : null;
    public partial class Murder : Il2CppSystem.Object
    {
        public string ammoStr;
        public string callingCardStr;
        public MurderMO mo;
        public string moStr;
        public Human murderer;
        public int murdererID;
        public int murderID;
        public MurderController.MurderState state;
        public Human victim;
        public string weaponStr;
        [MethodImpl(MethodImplOptions.NoInlining)] public void SetMurderState(MurderController.MurderState newState, bool forceUpdate = false) { state = newState; }
        public void CancelCurrentMurder() { }
    }
    public enum MurderState { none, acquireEuipment, research, travellingTo, executing, post, escaping, unsolved, solved }
}

public partial class Objective : Il2CppSystem.Object
{
    public bool isCancelled;
    public bool isComplete;
    public string name;
    public SpeechController.QueueElement queueElement;
    public Case thisCase;
    public Objective(SpeechController.QueueElement newQueueElement) { queueElement = newQueueElement; }
    public Objective() { }
    [MethodImpl(MethodImplOptions.NoInlining)] public void Setup(Case newCase) { thisCase = newCase; if (newCase != null) newCase.currentActiveObjectives.Add(this); }
    [MethodImpl(MethodImplOptions.NoInlining)] public void Cancel() { isCancelled = true; Remove(); }
    [MethodImpl(MethodImplOptions.NoInlining)] public void Complete() { isComplete = true; Remove(); }
    public void Remove() { if (thisCase != null) { thisCase.currentActiveObjectives.Remove(this); thisCase.endedObjectives.Add(this); } }
    public Objective.ObjectiveText objective;
    public Objective.ObjectiveText text;
    public partial class ObjectiveText : Il2CppSystem.Object
    {
        public string name;
        public string text;
        public Case thisCase;
    }
    public partial class ObjectiveTrigger : Il2CppSystem.Object
    {
        public Objective.ObjectiveTriggerType triggerType;
        public string name;
        public ObjectiveTrigger(Objective.ObjectiveTriggerType newType, string newName) { triggerType = newType; name = newName; }
    }
    public enum ObjectiveTriggerType { Unset }
    public enum OnCompleteAction { Destroy }
}

public partial class SideJob : Il2CppSystem.Object
{
    public bool accepted;
    public bool failed;
    public int jobID;
    public Human poster;
    public JobPreset preset;
    public string presetStr;
    public Human purp;
    public List<Case.ResolveQuestion> resolveQuestions = new();
    public int reward;
    public SideJob.JobState state;
    public Case thisCase;
    [MethodImpl(MethodImplOptions.NoInlining)] public void AcceptJob() { accepted = true; }
    [MethodImpl(MethodImplOptions.NoInlining)] public void Complete() { End(); }
    [MethodImpl(MethodImplOptions.NoInlining)] public void PostJob() { }
    public void End() { if (thisCase != null) thisCase.SetStatus(Case.CaseStatus.archived); }
    public enum JobState {  }
}

public partial class SideJobController : UnityEngine.MonoBehaviour
{
    public Dictionary<int, SideJob> allJobsDictionary = new();
    public bool enableJobs;
    public static SideJobController Instance { get; set; }
    public List<SideJobController.JobTracking> jobTracking = new();
    // Each kind of job that is on gets new jobs, posted by the city's citizens in turn, until as many are out as its
    // frequency at the player's social credit level; the game checks once a game hour.
    [MethodImpl(MethodImplOptions.NoInlining)] public void JobCreationCheck()
    {
        List<Citizen> citizens = CityData.Instance != null ? CityData.Instance.citizenDirectory : null;
        if (!enableJobs || citizens == null || citizens.Count == 0) return;
        foreach (SideJobController.JobTracking t in jobTracking)
            while (t.preset != null && !t.preset.disabled && t.activeJobs.Count < t.preset.GetFrequencyForSocialCreditLevel())
            {
                SideJob j = new SideJob { jobID = ++_lastJobId, preset = t.preset, presetStr = t.preset.name, poster = citizens[_lastJobId % citizens.Count] };
                t.activeJobs.Add(j); allJobsDictionary[j.jobID] = j;
                j.PostJob();
            }
    }
    private int _lastJobId;
    private float _nextCheck;
    private void Update()
    {
        if (SessionData.Instance == null || !SessionData.Instance.play || SessionData.Instance.gameTime < _nextCheck) return;
        _nextCheck = SessionData.Instance.gameTime + 1f;
        JobCreationCheck();
    }
    public partial class JobTracking : Il2CppSystem.Object
    {
        public List<SideJob> activeJobs = new();
        public JobPreset preset;
    }
}

public partial class SpatterSimulation : Il2CppSystem.Object
{
    public NewRoom room;
    // A splash in its pattern from its origin to the point it is aimed at; it joins the room it lands in.
    public SpatterSimulation(Vector3 newWorldPos, Vector3 newDirection, SpatterPatternPreset newPreset, SpatterSimulation.EraseMode newEraseMode, float newAmount, bool newStickToActors)
    {
        worldOrigin = newWorldPos; worldTarget = newDirection; presetStr = newPreset != null ? newPreset.name : null;
        createdAt = SessionData.Instance != null ? SessionData.Instance.gameTime : 0f;
        Vector3Int c = CityData.Instance.RealPosToNodeInt(worldTarget);
        if (PathFinder.Instance.nodeMap.TryGetValue(new Vector3(c.x, c.y, c.z), out NewNode landed)) { room = landed.room; room.spatter.Add(this); }
    }
    public SpatterSimulation() { }
    public void Remove() { if (room != null) room.spatter.Remove(this); }
    public float createdAt;
    public List<GameObject> decalsSpawned = new();
    public string presetStr;
    public Vector3 worldOrigin;
    public Vector3 worldTarget;
    public enum EraseMode { Clock }
}
