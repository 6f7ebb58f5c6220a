/*
 * Declares conversation options that mods add, keeps a global registry of them, and saves each
 * mod's dialog progress. DialogRegistry.Declare stores a new ModDialog in the mod's ModDialogSet,
 * keyed by trimmed id, and in a global list that readers use through an array snapshot. The first
 * declaration acquires the custom dialog hooks, and removing the last one releases them. The
 * fluent setters on ModDialog fill fields that IsVisible, ResolveText and ResolveCost read for
 * each citizen; mod callbacks run through guard sites. The game-side preset is created lazily on
 * the main thread and mapped by native pointer; removal retires that pointer and destroys the
 * preset on the main thread. DialogSave serializes a mod's dialog state as one world-scoped save
 * entry.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace SodApi
{
    /// <summary>Live save participant for one mod's dialog progress.</summary>
    internal sealed class DialogSave : ISaveParticipant
    {
        private readonly ModContext _mod;
        internal DialogSave(ModContext mod) { _mod = mod; }

        /// <summary>
        /// There is one save entry per mod: for mod id "m" the key is "dialogs/m".
        /// </summary>
        public string Key { get { return "dialogs/" + _mod.Id; } }
        public ModContext Owner { get { return _mod; } }
        public bool WorldScoped { get { return true; } }

        public string Capture()
        {
            // CaptureMod may return null, and then Capture returns null instead of serializing
            // anything.
            DialogStateFile f = DialogState.CaptureMod(_mod.Id);
            return f == null ? null : JsonSerializer.Serialize(f);
        }

        public void Restore(string json)
        {
            // Empty or whitespace input means there is no saved progress, so the mod's state is
            // reset rather than parsed.
            if (string.IsNullOrWhiteSpace(json)) { Reset(); return; }
            DialogStateFile f;
            // JSON that cannot be read is logged and turned into null, so RestoreMod below gets
            // the same null that Reset passes. A corrupt entry clears progress instead of throwing
            // out of Restore.
            try { f = JsonSerializer.Deserialize<DialogStateFile>(json); }
            catch (Exception ex)
            {
                _mod.Log.Warning("Saved dialog progress could not be read and was reset: " + Guard.Unwrap(ex).Message);
                f = null;
            }
            DialogState.RestoreMod(_mod.Id, f);
        }

        public void Reset() { DialogState.RestoreMod(_mod.Id, null); }
    }

    /// <summary>
    /// An option this API adds to the standard conversation panel.
    /// </summary>
    public sealed class ModDialog : IDisposable
    {
        private LocalizedText _text;
        private Func<DialogTarget, LocalizedText> _textFor;
        /// <summary>
        /// When set, _costFor replaces _cost, and _cost is still the fallback if that callback
        /// throws.
        /// </summary>
        private Func<DialogTarget, int> _costFor;
        private int _cost;
        /// <summary>
        /// Both are created lazily by ChosenSite and ConditionSite below. The condition site also
        /// wraps the text and cost callbacks.
        /// </summary>
        private GuardSite _chosenSite, _conditionSite;

        internal ModDialog(ModContext mod, string id, LocalizedText text)
        {
            Mod = mod; Id = id;
            // For mod "mymod" and id "greet", Key is "mymod/greet" and PresetName is
            // "sodapi:mymod/greet". The message and block ids are derived from the same Key.
            Key = mod.Id + "/" + id;
            PresetName = "sodapi:" + Key;
            MessageId = DialogGame.MessageId(Key);
            BlockId = DialogGame.BlockId(Key);
            // A null text becomes a LocalizedText named by the id with no entries. Text(null)
            // keeps the current value, so _text is never null.
            _text = text ?? new LocalizedText(id, new (string, string)[0]);
        }

        /// <summary>Per-mod id, unique within the declaring mod.</summary>
        public string Id { get; private set; }
        /// <summary>Globally unique: "mod id"/"dialog id", also the save key.</summary>
        public string Key { get; private set; }
        /// <summary>Mod whose key and language text the option uses.</summary>
        public ModContext Mod { get; private set; }
        /// <summary>Gone from the game: never offered, never resolved.</summary>
        public bool IsRemoved { get; private set; }

        /// <summary>Whether the custom options can currently be offered.</summary>
        public bool IsAvailable { get { return DialogHooks.CustomAvailable; } }

        /// <summary>Why the custom options are unavailable.</summary>
        public string UnavailableReason { get { return DialogHooks.CustomReason; } }

        /// <summary>
        /// Game-side preset of the option; created on first access from the main thread.
        /// </summary>
        public DialogPreset Preset
        {
            // Only a main-thread read of a live option can create the preset. Other reads return
            // whatever PresetObject holds, which may be null.
            get { return IsRemoved || !MainThreadQueue.IsMain ? PresetObject : EnsurePreset(); }
        }

        internal string PresetName { get; private set; }
        internal string MessageId { get; private set; }
        internal string BlockId { get; private set; }

        /// <summary>Default card text when no per-citizen text is set.</summary>
        public ModDialog Text(LocalizedText text) { _text = text ?? _text; _textFor = null; return this; }
        /// <summary>Card text shape: per-citizen only when non-null.</summary>
        public ModDialog Text(Func<DialogTarget,LocalizedText> perCitizen) { _textFor = perCitizen; return this; }

        /// <summary>Predicate evaluated on the game thread; a throwing one is treated as false.</summary>
        public ModDialog When(Func<DialogTarget,bool> condition)
        {
            if (condition == null) return this;
            // The list only grows. Each change publishes a fresh array under the lock, so
            // IsVisible can loop over a stable copy without locking.
            lock (_lock) { _conditions.Add(condition); _conditionSnapshot = _conditions.ToArray(); }
            return this;
        }
        /// <summary>Only while the citizen is at work.</summary>
        public ModDialog AtWork()
        {
            NeedWork = true;
            return this;
        }

        /// <summary>Only while the citizen is at home.</summary>
        public ModDialog AtHome()
        {
            NeedHome = true;
            return this;
        }

        /// <summary>Occupation names (case-insensitive, exact match).</summary>
        public ModDialog Jobs(params string[] occupations)
        {
            // A null or empty list clears the job filter. The array is cloned, so later edits by
            // the caller do not change matching.
            JobNames = occupations == null || occupations.Length == 0 ? null : (string[])occupations.Clone();
            return this;
        }

        /// <summary>Game hours, local; wrap-around allowed. From==To means always.</summary>
        public ModDialog Hours(float from, float to)
        {
            // Both ends are normalized into [0,24): Hours(22, 26) becomes 22 to 2, which wraps
            // midnight. Any call leaves FromHour at 0 or more, which replaces the -1 "not set"
            // value.
            FromHour = Clamp24(from); ToHour = Clamp24(to);
            return this;
        }

        /// <summary>Only on citizens whose name the player knows.</summary>
        public ModDialog NameKnown()
        {
            NeedName = true;
            return this;
        }

        /// <summary>Fixed price of the option.</summary>
        public ModDialog Cost(int crows)
        {
            // Negative prices become 0, and any per-citizen price set earlier is dropped.
            _cost = Math.Max(0, crows); _costFor = null;
            return this;
        }

        /// <summary>Price per citizen.</summary>
        public ModDialog Cost(Func<DialogTarget,int> price) { _costFor = price; return this; }

        /// <summary>Used up under the given scope once chosen.</summary>
        public ModDialog Once(DialogOnce scope = DialogOnce.PerCitizen)
        {
            // With DialogOnce.Never, WasUsed and IsVisible skip the used-state lookup entirely.
            OnceScope = scope;
            return this;
        }

        /// <summary>Ordering rank among the options.</summary>
        public ModDialog Priority(int ranking)
        {
            Ranking = ranking;
            return this;
        }

        /// <summary>Marks the option as illegal.</summary>
        public ModDialog Illegal(bool red = true)
        {
            IsIllegal = red;
            return this;
        }

        /// <summary>Usable by phone (otherwise hidden over phone).</summary>
        public ModDialog OnPhone(bool allowed = true)
        {
            PhoneAllowed = allowed;
            return this;
        }

        /// <summary>Only appears on a citizen it was already offered to or unlocked for.</summary>
        public ModDialog FollowUp()
        {
            IsFollowUp = true;
            return this;
        }

        /// <summary>Handler run when the option is chosen.</summary>
        public ModDialog OnChosen(Action<DialogContext> handler)
        {
            Handler = handler;
            return this;
        }

        // ---- unlocks ----
        /// <summary>
        /// Whether that citizen has already used the option under its once-rule.
        /// </summary>
        public bool WasUsed(CitizenRef citizen) { return OnceScope != DialogOnce.Never && DialogState.IsUsed(Key, citizen.HumanId, OnceScope, DialogRuntime.Today()); }
        /// <summary>
        /// Whether the option is unlocked for that citizen.
        /// </summary>
        public bool IsUnlocked(CitizenRef citizen) { return DialogState.IsUnlocked(Key, citizen.HumanId); }
        /// <summary>Unlocks the option for that citizen.</summary>
        public void Unlock(CitizenRef citizen) { SetUnlocked(citizen, true); }
        /// <summary>Locks the option for that citizen again.</summary>
        public void Lock(CitizenRef citizen) { SetUnlocked(citizen, false); }

        /// <summary>Removes the option from the panel and to each citizen already asked.</summary>
        public void Remove()
        {
            // Repeated calls return here, so the registry is touched only once.
            if (IsRemoved) return;
            IsRemoved = true;
            DialogRegistry.Remove(this);
        }
        /// <summary>
        /// Dispose is Remove, which lets ModDialogSet.Dispose and mod ownership tear the option
        /// down.
        /// </summary>
        public void Dispose() { Remove(); }
        public override string ToString() { return "ModDialog(" + Key + ")"; }

        /// <summary>
        /// _lock guards _conditions and the publishing of _conditionSnapshot.
        /// </summary>
        private readonly object _lock = new object();
        private Func<DialogTarget,bool>[] _conditionSnapshot = new Func<DialogTarget,bool>[0];

        private void SetUnlocked(CitizenRef citizen, bool on)
        {
            int human = citizen.HumanId;
            // Citizens without a positive human id are ignored silently.
            if (human <= 0) return;
            // SharedWrites can refuse the write. The text names the action and the option id.
            if (!SharedWrites.Allow(Mod, (on ? "unlock dialog " : "lock dialog ") + Id)) return;
            DialogState.SetUnlocked(Key, human, on);
        }

        private static float Clamp24(float h)
        {
            if (float.IsNaN(h)) return 0f;
            // In C#, % keeps the sign of the dividend: 25 gives 1, 24 gives 0, and -1 stays -1,
            // which the next line turns into 23.
            h = h % 24f;
            return h < 0f ? h + 24f : h;
        }

        /// <summary>
        /// EnsurePreset sets PresetObject, and DialogRegistry.Release clears it together with
        /// OptionObject.
        /// </summary>
        internal DialogPreset PresetObject;
        internal EvidenceWitness.DialogOption OptionObject;
        internal Action<DialogContext> Handler;
        internal DialogOnce OnceScope;
        internal int Ranking;
        internal bool IsIllegal, PhoneAllowed, IsFollowUp;
        internal bool NeedWork, NeedHome, NeedName;
        internal string[] JobNames;
        internal float FromHour = -1f, ToHour = -1f;    //< -1 = not set
        private readonly List<Func<DialogTarget,bool>> _conditions = new List<Func<DialogTarget, bool>>();
        internal GuardSite ChosenSite { get { return _chosenSite != null ? _chosenSite : (_chosenSite = Mod.Site("Dialog " + Id)); } }
        private GuardSite ConditionSite { get { return _conditionSite != null ? _conditionSite : (_conditionSite = Mod.Site("Dialog condition " + Id)); } }

        internal DialogPreset EnsurePreset()
        {
            if (PresetObject != null) return PresetObject;
            PresetObject = DialogGame.CreatePreset(this);
            // Maps the preset's native pointer back to this option so that TryByPreset can find
            // it.
            DialogRegistry.Track(this);
            return PresetObject;
        }

        internal bool IsVisible(DialogTarget t, int citizenId, int today)
        {
            // Flags and stored state are checked first. Mod callbacks run last, and only if every
            // built-in filter passed.
            if (IsRemoved || !Mod.IsActive) return false;
            if (t.Phone && !PhoneAllowed) return false;
            // A follow-up shows only to a citizen it has already been offered to in this runtime,
            // or for whom it was unlocked.
            if (IsFollowUp && !DialogRuntime.IsOffered(this, citizenId) && !DialogState.IsUnlocked(Key, citizenId)) return false;
            if (OnceScope != DialogOnce.Never && DialogState.IsUsed(Key, citizenId, OnceScope, today)) return false;
            if (NeedWork && !t.IsAtWork) return false;
            if (NeedHome && !t.IsAtHome) return false;
            if (NeedName && !t.NameKnown) return false;
            // FromHour of 0 or more means Hours was called.
            if (FromHour >= 0 && !InHours(t.Hour)) return false;
            if (JobNames != null && !JobMatches(t.Job)) return false;
            foreach (var c in _conditionSnapshot)
            {
                bool ok;
                // A condition that throws counts as false. The first failing condition hides the
                // option and the rest are not run.
                if (!ConditionSite.TryInvoke(delegate { return c(t); }, out ok) || !ok) return false;
            }
            return true;
        }

        private bool InHours(float h)
        {
            // Equal bounds mean no restriction at all, for example Hours(5, 5).
            if (FromHour == ToHour) return true;                 //< always
            // For 9 to 17, hour 9.0 is inside and 17.0 is outside.
            if (FromHour < ToHour) return h >= FromHour && h < ToHour;
            // For 22 to 2, hours 23 and 1 are inside and 12 is outside.
            return h >= FromHour || h < ToHour;                  //< wraps midnight
        }

        private bool JobMatches(string job)
        {
            // Once a job filter is set, a citizen with no job never matches.
            if (string.IsNullOrEmpty(job)) return false;
            foreach (var j in JobNames) if (string.Equals(j, job, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        internal string ResolveText(DialogTarget t)
        {
            var fallback = _text;
            // Both fields are read into locals once, so a concurrent Text call cannot change them
            // partway through.
            var fn = _textFor;
            LocalizedText custom;
            // The per-citizen text wins only when its callback ran without throwing and returned
            // non-null.
            if (fn != null && ConditionSite.TryInvoke(delegate { return fn(t); }, out custom) && custom != null) fallback = custom;
            // If Resolve yields null or throws, the card shows the raw Id.
            try { return fallback?.Resolve() ?? Id; }
            catch { return Id; }
        }

        internal int ResolveCost(DialogTarget t)
        {
            var fn = _costFor;
            if (fn == null) return _cost;
            int value;
            // The callback's result is floored at 0, so -5 becomes 0. If the callback throws, the
            // fixed _cost is used.
            return ConditionSite.TryInvoke(delegate { return fn(t); }, out value) ? Math.Max(0, value) : _cost;
        }
    }

    /// <summary>Everything a mod has declared. Dispose rolls the whole set back.</summary>
    internal sealed class ModDialogSet : IDisposable
    {
        private readonly ModContext _mod;
        private readonly DialogSave _save;
        /// <summary>
        /// Ids are compared ordinally and case-sensitively. The dictionary is also the lock object
        /// used by Declare and DialogRegistry.Remove.
        /// </summary>
        internal readonly Dictionary<string, ModDialog> ById = new Dictionary<string, ModDialog>(StringComparer.Ordinal);

        internal ModDialogSet(ModContext mod)
        {
            _mod = mod;
            _save = new DialogSave(mod);
            // The save participant is registered when the set is created and unregistered in
            // Dispose.
            SaveHub.Register(_save);
        }

        public void Dispose()
        {
            ModDialog[] owned;
            // The values are copied first because each Remove call locks ById again to delete its
            // entry, which would change the dictionary during enumeration.
            lock (ById) { owned = new ModDialog[ById.Count]; ById.Values.CopyTo(owned, 0); }
            foreach (var d in owned) d.Remove();
            SaveHub.Unregister(_save);
        }
    }

    /// <summary>
    /// _all and its snapshot hold live options. _byPreset maps native preset pointers to options,
    /// and the retired collections remember the pointers of destroyed presets.
    /// </summary>
    internal static class DialogRegistry
    {
        private static readonly object _lock = new object();
        private static readonly List<ModDialog> _all = new List<ModDialog>();
        /// <summary>
        /// The array is replaced whole under _lock, so readers of Snapshot get a consistent array
        /// without locking.
        /// </summary>
        private static ModDialog[] _snapshot = new ModDialog[0];
        private static readonly Dictionary<IntPtr, ModDialog> _byPreset = new Dictionary<IntPtr, ModDialog>();
        private static readonly HashSet<IntPtr> _retired = new HashSet<IntPtr>();
        private static readonly List<DialogPreset> _retiredObjects = new List<DialogPreset>();

        internal static ModDialog[] Snapshot
        {
            get { return _snapshot; }
        }

        internal static ModDialog Declare(ModContext mod, string id, LocalizedText text)
        {
            if (string.IsNullOrWhiteSpace(id)) throw new ArgumentException("A dialog needs a non-empty id.", "id");
            // Declarations without a mod are filed under ModRegistry.Unknown.
            if (mod == null) mod = ModRegistry.Unknown;
            // Ids are trimmed, so " a " and "a" name the same option.
            id = id.Trim();
            // The first declaration for a mod creates its ModDialogSet, which also registers its
            // save participant.
            var set = mod.Facet<ModDialogSet>(delegate(ModContext m) { return new ModDialogSet(m); });
            ModDialog existing;
            bool becameActive;
            lock (set.ById)
            {
                // Redeclaring a live id returns the existing option with new default text. A
                // removed entry under that id is replaced by a fresh instance.
                if (set.ById.TryGetValue(id, out existing) && !existing.IsRemoved)
                {
                    mod.Log.Warning("Dialog '" + id + "' is declared twice; the second declaration returns the first option with the new text.");
                    return existing.Text(text);
                }
                existing = new ModDialog(mod, id, text);
                set.ById[id] = existing;
            }
            lock (_lock)
            {
                // Whether the registry was empty is decided under the lock, but the hooks are
                // acquired after it is released.
                becameActive = _all.Count == 0;
                _all.Add(existing);
                _snapshot = _all.ToArray();
            }
            // Every mod except SodApi's own context takes ownership of the option.
            if (!mod.IsSodApi) mod.Own(existing);
            if (becameActive) DialogHooks.AcquireCustom();
            return existing;
        }

        internal static void Remove(ModDialog d)
        {
            bool becameIdle;
            lock (_lock)
            {
                // An option that is no longer in the list, such as one already removed, ends the
                // call here.
                if (!_all.Remove(d)) return;
                _snapshot = _all.ToArray();
                becameIdle = _all.Count == 0;
            }
            ModDialogSet set;
            if (d.Mod.TryGetFacet(out set)) lock (set.ById)
                {
                    ModDialog current;
                    // The id entry is dropped only if it still points to this instance, so a newer
                    // option declared under the same id stays.
                    if (set.ById.TryGetValue(d.Id, out current) && ReferenceEquals(current, d)) set.ById.Remove(d.Id);
                }
            d.Mod.Disown(d);
            // Release the game-side preset on the main thread; its native identity is remembered as
            // retired so an old option is not picked up again through that proxy.
            if (MainThreadQueue.IsMain) Release(d);
            else MainThreadQueue.Post(Kit.Self, delegate { Release(d); });
            // Removing the last option releases the hooks that the first declaration acquired.
            if (becameIdle) DialogHooks.ReleaseCustom();
        }

        internal static void Track(ModDialog d)
        {
            var p = d.PresetObject;
            if (p == null) return;
            lock (_lock) _byPreset[p.Pointer] = d;
        }

        internal static void ForgetRetired()
        {
            lock (_lock)
            {
                _retired.Clear();
                _retiredObjects.Clear();
            }
        }

        internal static bool TryByPreset(IntPtr preset, out ModDialog d, out bool retired)
        {
            lock (_lock)
            {
                // Retired status is reported apart from the lookup, so a pointer can be retired
                // without being mapped to any option.
                retired = _retired.Contains(preset);
                return _byPreset.TryGetValue(preset, out d);
            }
        }

        private static void Release(ModDialog d)
        {
            // The runtime is notified before anything else, even when no preset was ever created.
            DialogRuntime.OnRemoved(d);
            var p = d.PresetObject;
            if (p == null) return;
            lock (_lock)
            {
                _byPreset.Remove(p.Pointer);
                _retired.Add(p.Pointer);
                _retiredObjects.Add(p);
            }
            // The fields are cleared so that Preset no longer returns an object that is about to
            // be destroyed.
            d.PresetObject = null;
            d.OptionObject = null;
            DialogGame.RemoveOptionText(d.MessageId, d.BlockId);
            DialogGame.DestroyPreset(p);
        }
    }

    public sealed class ShopTradeArgs : SodEventArgs
    {
        internal ShopTradeArgs() { }
        public CompanyRef Shop { get; internal set; }
        public string Item { get; internal set; }
        public int Price { get; internal set; }
        public override string ToString()
        {
            return "ShopTradeArgs(" + Item + " for " + Price + " at " + Shop + ")";
        }
    }

    /// <summary>
    /// A preview of a periodic collection.
    /// </summary>
    public sealed class RegularPayment
    {
        /// <summary>
        /// The interval is stored in minutes, so E = 90 gives a span of one and a half game hours.
        /// </summary>
        internal RegularPayment(string mod, EconomyEngine.PayDto d)
        {
            ModId = mod; Key = d.K; Amount = d.A;
            Every = GameSpan.FromMinutes(d.E);
        }

        /// <summary>Mod that scheduled the collection.</summary>
        public string ModId { get; private set; }
        /// <summary>The modder's label for the collection.</summary>
        public string Key { get; private set; }
        /// <summary>Currency to collect.</summary>
        public int Amount { get; private set; }
        /// <summary>Time between collections.</summary>
        public GameSpan Every { get; private set; }
        /// <summary>
        /// For example "rent: 50 every" followed by the interval's own text.
        /// </summary>
        public override string ToString() { return Key + ": " + Amount + " every " + Every; }
    }
}
