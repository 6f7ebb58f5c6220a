using System;
using System.Linq;
using Il2CppSystem.Collections.Generic;
using UnityEngine;

namespace SodApi;

/// <summary>
/// What an action handler (see <see cref="ModAction"/>) is connected to, made easy.
/// </summary>
public class ActionTarget
{
    /// <summary>
    /// Wrapped game object; every getter below reads it inside try/catch and returns an inert
    /// default when it is null or the read throws.
    /// </summary>
    internal readonly Interactable? I;
    internal readonly ModAction? A;
    /// <summary>
    /// Cached by Kind on first read; the three-argument constructor fills it up front so KindOf is
    /// never called.
    /// </summary>
    private ActionTargets _kind;
    private bool _kindKnown;

    internal ActionTarget(Interactable? target, ModAction? action)
    {
        I = target;
        A = action;
    }

    internal ActionTarget(Interactable? target, ModAction? action, ActionTargets kind)
        : this(target, action)
    {
        _kind = kind;
        _kindKnown = true;
    }

    /// <summary>The ModAction this is called for (see ActionContext).</summary>
    public ModAction? Action => A;

    /// <summary>The Interactable on the floor, the person, the item - whatever it goes with.</summary>
    public Interactable? Native => I;

    /// <summary>The thing the action is done to (see InteractableRef). Inert when there is none.</summary>
    public InteractableRef Item => InteractableRef.From(I);

    /// <summary>The player.</summary>
    public PlayerRef Player => PlayerRef.Local;

    /// <summary>What the thing is - usually an item's preset name ("BookStack", "MagazineObject", ...).</summary>
    public string PresetName
    {
        get
        {
            try
            {
                return I?.preset?.name ?? "";
            }
            catch
            {
                return "";
            }
        }
    }

    /// <summary>The thing's in-game name ("Book (1)", a sign's words, a person's full name, ...).</summary>
    public string Name
    {
        get
        {
            try
            {
                return I?.GetName() ?? "";
            }
            catch
            {
                return "";
            }
        }
    }

    /// <summary>The kind of thing it goes with.</summary>
    public ActionTargets Kind
    {
        get
        {
            // KindOf runs at most once per instance, even when it returns an empty kind.
            if (!_kindKnown)
            {
                _kind = ActionGame.KindOf(I);
                _kindKnown = true;
            }
            return _kind;
        }
    }

    /// <summary>The door, when this goes with one (see DoorRef).</summary>
    public DoorRef Door
    {
        get
        {
            try
            {
                return DoorRef.From(ActionGame.DoorOf(I));
            }
            catch
            {
                return default;
            }
        }
    }

    /// <summary>The person, when it's about a person - dead or alive, or their body (see CitizenRef).</summary>
    public CitizenRef Citizen
    {
        get
        {
            try
            {
                return CitizenRef.From(ActionGame.HumanOf(I));
            }
            catch
            {
                return default;
            }
        }
    }

    /// <summary>The citizen this belongs to (see CitizenRef) - who owns it, usually; inert when nobody does.</summary>
    public CitizenRef Owner
    {
        get
        {
            try
            {
                return I == null ? default : CitizenRef.From(I.belongsTo);
            }
            catch
            {
                return default;
            }
        }
    }

    /// <summary>True when this belongs to the player.</summary>
    public bool IsOwnedByPlayer
    {
        get
        {
            try
            {
                Human? owner = I?.belongsTo;
                Player? me = global::Player.Instance;
                // Compares native pointers, not wrapper references, because two Il2CppInterop
                // wrappers can stand for the same game object.
                return owner != null && me != null && owner.Pointer == me.Pointer;
            }
            catch
            {
                return false;
            }
        }
    }

    /// <summary>Where it is, in the world.</summary>
    public Vector3 Position
    {
        get
        {
            try
            {
                return I != null ? I.GetWorldPosition(true) : Vector3.zero;
            }
            catch
            {
                return Vector3.zero;
            }
        }
    }

    /// <summary>The room it's in, marked on the game's map (see RoomRef); inert with no room marked there.</summary>
    public RoomRef Room => I is null ? default : I.Room();

    /// <summary>Where it is - the street address (see AddressRef); inert when nowhere's marked there.</summary>
    public AddressRef Address
    {
        get
        {
            try
            {
                NewNode? node = I?.node;
                return node == null ? default : AddressRef.From(node.gameLocation);
            }
            catch
            {
                return default;
            }
        }
    }

    /// <summary>True when it's in the player's own place (where they live).</summary>
    public bool IsInOwnApartment
    {
        get
        {
            try
            {
                return ActionGame.InOwnApartment(I);
            }
            catch
            {
                return false;
            }
        }
    }

    /// <summary>True when doing this where it is would count as a crime.</summary>
    public bool IsIllegalHere
    {
        get
        {
            try
            {
                return ActionGame.IllegalHere(I);
            }
            catch
            {
                return false;
            }
        }
    }

    /// <summary>How far it is from the player, in game units.</summary>
    public float Distance
    {
        get
        {
            try
            {
                Player? me = global::Player.Instance;
                // No player or no target gives infinity, so any "closer than N" check fails
                // instead of passing at zero.
                if (me == null || I == null) return float.PositiveInfinity;
                Vector3 a = me.transform.position, b = I.GetWorldPosition(true);
                float dx = a.x - b.x, dy = a.y - b.y, dz = a.z - b.z;
                return (float)Math.Sqrt(dx * dx + dy * dy + dz * dz);
            }
            catch
            {
                return float.PositiveInfinity;
            }
        }
    }
}

/// <summary>
/// What a <see cref="GameActionRule"/> handler gets when it's the player about to do the action. Set <see cref="Cancel"/> (with an optional reason) to stop it; for citizens the rule runs with <see cref="IsPlayer"/> set false.
/// </summary>
public sealed class GameActionContext : ActionTarget
{
    /// <summary>
    /// Rules have no ModAction, so the base gets null and Action stays null for rule handlers.
    /// </summary>
    internal GameActionContext(Interactable target, InteractablePreset.InteractionAction action, Actor who)
        : base(target, null)
    {
        ActionNative = action;
        Actor = who;
    }

    /// <summary>The action the menu offered ("Read", "Pick Up", "Eat", ... ; whatever the object's preset called it).</summary>
    public string ActionName
    {
        get
        {
            try
            {
                return ActionNative?.interactionName ?? "";
            }
            catch
            {
                return "";
            }
        }
    }

    /// <summary>The game's own preset for it (InteractablePreset.InteractionAction.action.presetName) - empty when there is none.</summary>
    public string ActionPreset
    {
        get
        {
            try
            {
                AIActionPreset? a = ActionNative?.action;
                // Falls back to the preset asset's name when presetName is null.
                return a?.presetName ?? a?.name ?? "";
            }
            catch
            {
                return "";
            }
        }
    }

    /// <summary>The game's own object for the action ("Pick Up", with its prompt and delay).</summary>
    public InteractablePreset.InteractionAction ActionNative { get; }

    /// <summary>Who's about to do it.</summary>
    public Actor Actor { get; }

    /// <summary>True when it's the player about to do it.</summary>
    public bool IsPlayer
    {
        get
        {
            try
            {
                return Actor != null && Actor.isPlayer;
            }
            catch
            {
                return false;
            }
        }
    }

    /// <summary>The citizen about to do it (see CitizenRef); inert for the player.</summary>
    public CitizenRef Doer
    {
        get
        {
            try
            {
                // The actor is cast to Human; an actor that is not one gives an inert CitizenRef.
                return IsPlayer ? default : CitizenRef.From(Actor?.TryCast<Human>());
            }
            catch
            {
                return default;
            }
        }
    }

    /// <summary>True once a handler cancelled it.</summary>
    public bool IsCancelled { get; private set; }

    /// <summary>Stop the action - it never starts. For the player the reason, when one is given, is shown.</summary>
    public void Cancel(LocalizedText? reason = null)
    {
        // A later Cancel overwrites the reason of an earlier one, including with null.
        IsCancelled = true;
        Reason = reason;
    }

    internal LocalizedText? Reason;
}

/// <summary>
/// A rule that changes what the game does with a named action on everything that has it - "Read", "Eat", "Talk To", "Empty", ... (InteractablePreset.InteractionAction.interactionName or its action's preset name). Hide it, block it, rename it, and join in before/after/instead.
/// </summary>
public sealed class GameActionRule : IDisposable
{
    /// <summary>
    /// Blank names are dropped and the rest trimmed, compared ignoring case. An empty set makes the
    /// rule match every action name.
    /// </summary>
    internal readonly System.Collections.Generic.HashSet<string> Names;
    /// <summary>
    /// Null means any preset. Once On has been called, only listed presets match, so On with only
    /// blank names matches nothing.
    /// </summary>
    internal System.Collections.Generic.HashSet<string>? Presets;
    /// <summary>
    /// Citizens and PlayerToo together pick the doers: by default only the player; ForCitizens adds
    /// citizens; OnlyCitizens drops the player.
    /// </summary>
    internal bool HideIt, BlockIt, Citizens;
    internal LocalizedText? BlockReason, NewName;
    internal System.Action<GameActionContext>? BeforeCb, AfterCb, InsteadCb;
    internal string? TextKey;
    internal ActionTargets Kinds = ActionTargets.Any;
    internal readonly System.Collections.Generic.List<Func<ActionTarget, bool>> Conditions = new();
    internal bool PlayerToo = true;

    internal GameActionRule(ModContext mod, System.Collections.Generic.IEnumerable<string> names)
    {
        Mod = mod;
        Names = new System.Collections.Generic.HashSet<string>(
            System.Linq.Enumerable.Select(System.Linq.Enumerable.Where(names, n => !string.IsNullOrWhiteSpace(n)), n => n.Trim()),
            StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>The mod this belongs to.</summary>
    public ModContext Mod { get; }

    /// <summary>True when it was taken away.</summary>
    public bool IsRemoved { get; private set; }

    /// <summary>Which action names it goes with (exactly as the game's menu calls them).</summary>
    public System.Collections.Generic.IReadOnlyCollection<string> ActionNames => Names;

    /// <summary>Only these kinds of thing: an item's preset name ("BookStack", "MagazineObject", ...).</summary>
    public GameActionRule On(params string[] presetNames)
    {
        Presets ??= new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (string n in presetNames ?? Array.Empty<string>())
            if (!string.IsNullOrWhiteSpace(n)) Presets.Add(n.Trim());
        // Each builder calls Changed so a prompt already on screen picks up the change right away.
        GameActionEngine.Changed();
        return this;
    }

    /// <summary>Only these kinds of target (see ActionTargets).</summary>
    public GameActionRule Targets(ActionTargets kinds)
    {
        Kinds = kinds;
        GameActionEngine.Changed();
        return this;
    }

    /// <summary>Only when this is true for the target.</summary>
    public GameActionRule When(Func<ActionTarget, bool> condition)
    {
        if (condition != null) Conditions.Add(condition);
        GameActionEngine.Changed();
        return this;
    }

    /// <summary>The player never sees it.</summary>
    public GameActionRule Hide()
    {
        HideIt = true;
        GameActionEngine.Changed();
        return this;
    }

    /// <summary>It's never allowed (citizens too, if ForCitizens) - handlers can also do this as they go.</summary>
    public GameActionRule Block(LocalizedText? reason = null)
    {
        BlockIt = true;
        BlockReason = reason;
        GameActionEngine.Changed();
        return this;
    }

    /// <summary>The player sees a different name for it.</summary>
    public GameActionRule Rename(LocalizedText text)
    {
        NewName = text;
        // GetHashCode is per instance here, which keeps the keys of two rules from one mod with
        // the same names apart. The key is RenamePrefix plus 16 hex digits, and AfterPrompts
        // relies on that prefix to spot its own overrides.
        TextKey = GameActionEngine.RenamePrefix + ActionGame.Fnv64(Mod.Id + ":" + string.Join(",", Names) + ":" + GetHashCode()).ToString("x16");
        GameActionEngine.Changed();
        return this;
    }

    /// <summary>Runs before the action - Cancel stops it.</summary>
    public GameActionRule Before(Action<GameActionContext> handler)
    {
        // One handler per slot: calling Before, After or Instead again replaces the earlier
        // handler.
        BeforeCb = handler;
        GameActionEngine.Changed();
        return this;
    }

    /// <summary>Runs after the action.</summary>
    public GameActionRule After(Action<GameActionContext> handler)
    {
        AfterCb = handler;
        GameActionEngine.Changed();
        return this;
    }

    /// <summary>Does the whole action yourself instead of the game's - the original doesn't run; After handlers still do.</summary>
    public GameActionRule Instead(Action<GameActionContext> handler)
    {
        InsteadCb = handler;
        GameActionEngine.Changed();
        return this;
    }

    /// <summary>Also for what citizens do - with IsPlayer false on the context.</summary>
    public GameActionRule ForCitizens(bool alsoCitizens = true)
    {
        Citizens = alsoCitizens;
        GameActionEngine.Changed();
        return this;
    }

    /// <summary>Only what citizens do - never the player.</summary>
    public GameActionRule OnlyCitizens()
    {
        Citizens = true;
        PlayerToo = false;
        GameActionEngine.Changed();
        return this;
    }

    /// <summary>Take this rule away.</summary>
    public void Remove()
    {
        // Repeat calls, including Dispose after Remove, do nothing.
        if (IsRemoved) return;
        IsRemoved = true;
        GameActionEngine.Drop(this);
    }

    public void Dispose() => Remove();

    internal bool Matches(Interactable? i, InteractablePreset.InteractionAction a, bool player)
    {
        // Cheap checks run first; user conditions run last and only when everything else passed.
        if (IsRemoved || Mod.IsSessionOff || Mod.IsDisabled) return false;
        if (player ? !PlayerToo : !Citizens) return false;
        if (Names.Count > 0)
        {
            string named, preset;
            try
            {
                named = a.interactionName ?? "";
                preset = a.action?.presetName ?? "";
            }
            catch
            {
                return false;
            }
            // Either the menu text or the underlying AI preset name can match.
            if (!Names.Contains(named) && !Names.Contains(preset)) return false;
        }
        if (Presets != null)
        {
            string kind;
            try
            {
                kind = i.preset?.name ?? "";
            }
            catch
            {
                return false;
            }
            if (!Presets.Contains(kind)) return false;
        }
        // Any skips the kind test; otherwise one shared flag is enough.
        if (Kinds != ActionTargets.Any && (Kinds & ActionGame.KindOf(i)) == 0) return false;
        if (Conditions.Count > 0)
        {
            // Conditions get a target with no ModAction, shared by every condition in this call.
            var target = new ActionTarget(i, null);
            foreach (var c in Conditions)
            {
                // Starts false, so the rule matches only when the condition actually returned
                // true.
                bool ok = false;
                Mod.Site("Game action rule condition").Invoke(() => ok = c(target));
                if (!ok) return false;
            }
        }
        return true;
    }

    /// <summary>A description - the mod and the actions it names.</summary>
    public override string ToString() => $"GameActionRule({Mod.Id}: {string.Join(", ", Names)})";
}

internal static partial class GameActionEngine
{
    private static readonly object _lock = new();
    /// <summary>
    /// Copy-on-write: writers swap in a new array under the lock, and hooks read one snapshot with
    /// no lock.
    /// </summary>
    private static GameActionRule[] _rules = Array.Empty<GameActionRule>();
    private static HookHandle? _prefixUpdate, _postfixUpdate, _before, _after;
    private static readonly System.Collections.Generic.List<InteractablePreset.InteractionAction> _hidden = new();
    private static readonly System.Collections.Generic.HashSet<nint> _hiddenPtrs = new();
    private static Interactable? _hiddenOn;
    private static System.Collections.Generic.List<string>? _names;
    private static bool _renamed;
    internal const string RenamePrefix = "sodapi-ren-";

    internal static System.Collections.Generic.IReadOnlyList<GameActionRule> All => _rules;

    internal static GameActionRule Add(GameActionRule r)
    {
        lock (_lock) _rules = System.Linq.Enumerable.Append(_rules, r).ToArray();
        r.Mod.Own(r);
        EnsureHooks();
        return r;
    }

    internal static void Drop(GameActionRule r)
    {
        lock (_lock) _rules = System.Linq.Enumerable.Where(_rules, x => x != r).ToArray();
        Changed();
    }

    internal static void Changed()
    {
        // Prompt objects are touched only on the main thread; calls from elsewhere are posted
        // there.
        if (!MainThreadQueue.IsMain) { MainThreadQueue.Post(Kit.Self, Changed); return; }
        try
        {
            // make the prompt redo itself now (the menu's built from what's current, whenever something asks)
            InteractionController? ic = InteractionController.Instance;
            if (ic == null) return;
            // A locked-in interaction comes before whatever the player is looking at.
            Interactable? i = ic.lockedInInteraction;
            if (i == null && ic.currentLookingAtInteractable != null) i = ic.currentLookingAtInteractable.interactable;
            if (i == null) return;
            i.UpdateCurrentActions();
            ic.UpdateInteractionText();
        }
        catch { }
    }

    private static void EnsureHooks()
    {
        // _before doubles as the "installed" flag. If setup throws before it is set, the next Add
        // tries again.
        if (_before != null) return;
        try
        {
            var m = Sod.Reflect.Method(typeof(Interactable), "UpdateCurrentActions", Type.EmptyTypes);
            _prefixUpdate = SharedHooks.Add(m, Kit.Self, "Game actions: prompts (before)", BeforePrompts, before: true);
            _postfixUpdate = SharedHooks.Add(m, Kit.Self, "Game actions: prompts", AfterPrompts, before: false);
            var a = Sod.Reflect.Method(typeof(Interactable), "OnInteraction", "action", "who", "allowDelays", "additionalDelay");
            _before = SharedHooks.Add(a, Kit.Self, "Game actions: before", BeforeAction, before: true);
            _after = SharedHooks.Add(a, Kit.Self, "Game actions: after", AfterAction, before: false);
        }
        catch (Exception e) { Kit.Log?.LogWarning("Game action rules: hooks failed: " + Guard.Unwrap(e).Message); }
    }

    /// <summary>
    /// Runs before the game builds an object's prompts: the actions a Hide rule matches for the
    /// player go onto the object's disabled list for this one refresh, so the game builds them
    /// switched off; AfterPrompts takes them off the list again and blanks them.
    /// </summary>
    private static void BeforePrompts(HookArgs a)
    {
        GameActionRule[] rules = _rules;
        if (!System.Linq.Enumerable.Any(rules, r => r.HideIt)) return;
        var i = a.InstanceAs<Interactable>();
        if (i == null) return;
        _hidden.Clear();
        _hiddenPtrs.Clear();
        _hiddenOn = i;
        try
        {
            InteractablePreset? p = i.preset;
            Il2CppSystem.Collections.Generic.List<InteractablePreset.InteractionAction>? dis = i.disabledActions;
            if (p == null || dis == null) return;
            // The same roles KnownNames reads.
            for (int role = 0; role < 4; role++)
            {
                Il2CppSystem.Collections.Generic.List<InteractablePreset.InteractionAction>? acts;
                try { acts = p.GetActions(role); }
                catch { break; }
                if (acts == null) break;
                foreach (InteractablePreset.InteractionAction? act in acts)
                {
                    if (act == null || _hiddenPtrs.Contains(act.Pointer) || dis.Contains(act)) continue;
                    foreach (GameActionRule r in rules)
                        if (r.HideIt && r.Matches(i, act, true))
                        {
                            dis.Add(act);
                            _hidden.Add(act);
                            _hiddenPtrs.Add(act.Pointer);
                            break;
                        }
                }
            }
        }
        catch { }
    }

    private static void AfterPrompts(HookArgs a)
    {
        GameActionRule[] rules = _rules;
        // Still runs with no rules while hidden actions or earlier renames need undoing.
        if (rules.Length == 0 && _hidden.Count == 0 && !_renamed) return;
        var i = a.InstanceAs<Interactable>();
        if (i == null) return;
        try
        {
            // Hidden actions apply only to the object they were recorded for. They are taken off
            // disabledActions, and any that is still disabled is turned off and blanked so it
            // isn't shown.
            if (_hidden.Count > 0 && _hiddenOn != null && _hiddenOn.Pointer == i.Pointer)
            {
                Il2CppSystem.Collections.Generic.List<InteractablePreset.InteractionAction>? dis = i.disabledActions;
                foreach (var h in _hidden) if (dis != null) dis.Remove(h);
                foreach (Il2CppSystem.Collections.Generic.KeyValuePair<InteractablePreset.InteractionKey, Interactable.InteractableCurrentAction> kv in i.currentActions)
                {
                    Interactable.InteractableCurrentAction? cur = kv.Value;
                    if (cur != null && !cur.enabled && cur.currentAction != null && _hiddenPtrs.Contains(cur.currentAction.Pointer))
                    {
                        cur.display = false;
                        cur.currentAction = null;
                    }
                }
            }
        }
        catch { }
        finally
        {
            // Cleared whatever happens, so a hide lasts for one refresh only.
            _hidden.Clear();
            _hiddenPtrs.Clear();
            _hiddenOn = null;
        }
        // _renamed stays true after the first rename, so overrides are still cleared after every
        // rule is gone.
        if (rules.Length == 0 && !_renamed) return;
        try
        {
            foreach (Il2CppSystem.Collections.Generic.KeyValuePair<InteractablePreset.InteractionKey, Interactable.InteractableCurrentAction> kv in i.currentActions)
            {
                Interactable.InteractableCurrentAction? cur = kv.Value;
                if (cur == null) continue;
                string? wanted = null;
                if (cur.currentAction != null && cur.display)
                    foreach (GameActionRule r in rules)
                        if (r.NewName != null && r.Matches(i, cur.currentAction, true))
                        {
                            ActionGame.PutText(r.TextKey!, r.NewName.Resolve());
                            wanted = r.TextKey;
                            _renamed = true;
                            break;
                        }
                string current = cur.overrideInteractionName;
                if (wanted != null)
                {
                    if (current != wanted) cur.overrideInteractionName = wanted;
                }
                else if (current != null && current.StartsWith(RenamePrefix, StringComparison.Ordinal))
                    cur.overrideInteractionName = string.Empty;
            }
        }
        catch { }
    }

    private static void BeforeAction(HookArgs a)
    {
        GameActionRule[] rules = _rules;
        if (rules.Length == 0) return;
        var i = a.InstanceAs<Interactable>();
        var action = a.Get<InteractablePreset.InteractionAction>("action");
        var who = a.Get<Actor>("who");
        if (i == null || action == null) return;
        bool player;
        try { player = who != null && who.isPlayer; }
        catch { return; }
        System.Collections.Generic.List<GameActionRule>? applying = null;
        // Rules that only hide or rename are skipped here; they act on prompts.
        foreach (GameActionRule r in rules)
            if ((r.BeforeCb != null || r.AfterCb != null || r.InsteadCb != null || r.BlockIt) && r.Matches(i, action, player))
                (applying ??= new()).Add(r);
        if (applying == null) return;
        // When a visible, living AI citizen has a usage delay plus extra delay above zero on this
        // call, no rule runs on it.
        if (!player && who != null && a.Get<bool>("allowDelays", true))
        {
            try
            {
                if (who.ai != null && action.aiUsageDelay + a.Get<float>("additionalDelay") > 0f && who.visible && !who.isDead) return;
            }
            catch { }
        }
        var ctx = new GameActionContext(i, action, who!);
        foreach (GameActionRule r in applying)
        {
            // A block stops the rules after it in added order. With no reason of its own it uses
            // NotNowText.
            if (r.BlockIt) { ctx.Cancel(r.BlockReason ?? ActionGame.NotNowText); break; }
            if (r.BeforeCb != null)
            {
                r.Mod.Site("Game action Before").Invoke(r.BeforeCb, ctx);
                // A Before handler that cancels keeps later Before handlers from running.
                if (ctx.IsCancelled) break;
            }
        }
        if (!ctx.IsCancelled)
        {
            // Only the first Instead handler runs; later ones are ignored.
            GameActionRule? instead = System.Linq.Enumerable.FirstOrDefault(applying, r => r.InsteadCb != null);
            if (instead != null)
            {
                instead.Mod.Site("Game action Instead").Invoke(instead.InsteadCb!, ctx);
                a.SkipOriginal();
                // After handlers run here because nothing is remembered on this path, so
                // AfterAction finds no context and does nothing.
                foreach (GameActionRule r in applying) if (r.AfterCb != null) r.Mod.Site("Game action After").Invoke(r.AfterCb, ctx);
                return;
            }
        }
        if (ctx.IsCancelled)
        {
            a.SkipOriginal();
            // The reason goes only to the player, and empty text is not shown.
            if (player && ctx.Reason != null)
            {
                string t = ctx.Reason.Resolve();
                if (!string.IsNullOrEmpty(t)) Sod.Hud.Notify(t);
            }
            return;
        }
        if (System.Linq.Enumerable.Any(applying, r => r.AfterCb != null))
        {
            // Remembered only when some After handler exists; otherwise AfterAction returns at
            // once.
            a.Remember("ga.ctx", ctx);
            a.Remember("ga.rules", applying);
        }
    }

    private static void AfterAction(HookArgs a)
    {
        var ctx = a.Recall<GameActionContext?>("ga.ctx");
        var rules = a.Recall<System.Collections.Generic.List<GameActionRule>?>("ga.rules");
        if (ctx == null || rules == null) return;
        foreach (GameActionRule r in rules) if (r.AfterCb != null) r.Mod.Site("Game action After").Invoke(r.AfterCb, ctx);
    }

    /// <summary>Every interaction name on the game's object presets, so a rule can name one that isn't on the thing right now.</summary>
    internal static System.Collections.Generic.IReadOnlyList<string> KnownNames()
    {
        // Cached after the first full scan. When the preset dictionary isn't there yet, nothing is
        // cached and a later call tries again.
        if (_names != null) return _names;
        // Names that differ only in case count once; the list comes out sorted.
        var found = new System.Collections.Generic.SortedSet<string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            Il2CppSystem.Collections.Generic.Dictionary<string, InteractablePreset>? presets = Toolbox.Instance?.objectPresetDictionary;
            if (presets == null) return Array.Empty<string>();
            foreach (Il2CppSystem.Collections.Generic.KeyValuePair<string, InteractablePreset> kv in presets)
            {
                InteractablePreset? p = kv.Value;
                if (p == null) continue;
                // Roles 0 to 3 in turn; a role that throws or returns null ends the scan for that
                // preset.
                for (int role = 0; role < 4; role++)
                {
                    Il2CppSystem.Collections.Generic.List<InteractablePreset.InteractionAction>? acts;
                    try { acts = p.GetActions(role); }
                    catch { break; }
                    if (acts == null) break;
                    foreach (InteractablePreset.InteractionAction? a in acts)
                        if (a != null && !string.IsNullOrEmpty(a.interactionName)) found.Add(a.interactionName);
                }
            }
        }
        catch { }
        return _names = found.ToList();
    }
}
