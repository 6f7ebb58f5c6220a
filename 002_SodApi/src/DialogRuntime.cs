/*
 * Injects registered dialog options into a witness's option list for the length of the game's
 * refresh call, and runs a chosen registered option in place of the game's own handler.
 * RefreshBefore adds the options and RefreshAfter removes them again, so they never stay in the
 * witness's list between refreshes. ExecBefore skips the game body for registered presets and
 * calls Choose, which charges the price, records the once-rule, raises the event and stores a
 * Script. A per-frame Tick then plays that script step by step, and it also drops offers and
 * per-conversation marks once their conversation closes. Offers and marks belong to the
 * conversation pointer in _offerTalk, and Tick stops itself when there is no script, no offer, no
 * mark and no pending refresh.
 */
using BepInEx.Logging;
using Il2CppInterop.Runtime.InteropTypes;
using SodApi.Net.Abstractions;
using UnityEngine;

namespace SodApi;

// Adds registered options to the dialog list and runs a chosen one: its handler, price and
// once-rule, then its lines, waits and actions one at a time, and the conversation closed if
// the script asked for that.
internal static class DialogRuntime
{
    /// <summary>
    /// Stored by ExecBefore and read back in ExecAfter, so an option this class handled is not
    /// reported a second time as a game option.
    /// </summary>
    private const string CustomMark = "sodapi.dialogs.custom";
    /// <summary>
    /// Seconds after which a spoken line counts as finished even if its speaker never reports idle.
    /// </summary>
    private const double LineTimeout = 30;

    /// <summary>The running script, or null.</summary>
    private static Script _script;
    /// <summary>
    /// Per-frame update handle. EnsureTick creates it only when none is active, and StopTick
    /// disposes it.
    /// </summary>
    private static TickHandle _tick;

    // The options added to the list being shown now, and the pointer of the conversation the
    // current offers belong to.
    private static Il2CppSystem.Collections.Generic.List<EvidenceWitness.DialogOption> _injectedInto;
    /// <summary>
    /// Option objects added by the last RefreshBefore. CleanInjected matches them by native pointer
    /// and removes them from _injectedInto.
    /// </summary>
    private static readonly List<EvidenceWitness.DialogOption> _injected = new();
    private static nint _offerTalk;

    /// <summary>Game day now, or 0 when it cannot be read.</summary>
    internal static int Today()
    {
        try
        {
            SessionData s = SessionData.Instance;
            // Subtracts decimalClock from gameTime, divides by 24 and rounds. For example, 50 and
            // 2 give 48 / 24 = day 2. A missing session or any exception gives 0.
            return s == null ? 0 : (int)System.Math.Round((s.gameTime - s.decimalClock) / 24.0);
        }
        catch { return 0; }
    }

    /// <summary>
    /// The key is the dialog plus the citizen's humanID. The set is emptied whenever a different
    /// conversation is noted.
    /// </summary>
    internal static bool IsOffered(ModDialog d, int citizen) => _offers.Contains((d, citizen));
    private static readonly HashSet<(ModDialog, int)> _offers = new();

    internal static void AddOffer(ModDialog d, Citizen cit)
    {
        if (d == null || cit == null) return;
        InteractionController ic = InteractionController.Instance;
        Interactable talk = ic != null ? ic.talkingTo : null;
        // Without an open conversation nothing is recorded, because an offer only lives as long as
        // one conversation.
        if (talk == null) return;
        NoteConversation(talk.Pointer);
        _offers.Add((d, cit.humanID));
        // The tick is what notices the conversation closing and clears the offer.
        EnsureTick();
    }

    /// <summary>PerConversation options used in the conversation in _offerTalk, dropped with it like the offers.</summary>
    private static readonly HashSet<(string, int)> _usedInTalk = new();
    internal static bool UsedInTalk(string key, int citizen) => _usedInTalk.Contains((key, citizen));
    /// <summary>
    /// Like AddOffer, this records nothing when no conversation is open, and switching conversation
    /// first drops every earlier mark.
    /// </summary>
    internal static void MarkUsedInTalk(string key, int citizen)
    {
        InteractionController ic = InteractionController.Instance;
        Interactable talk = ic != null ? ic.talkingTo : null;
        if (talk == null) return;
        NoteConversation(talk.Pointer);
        _usedInTalk.Add((key, citizen));
        EnsureTick();
    }

    /// <summary>
    /// When the same conversation is noted again, everything is kept. A new pointer empties both
    /// the offers and the per-conversation marks.
    /// </summary>
    private static void NoteConversation(nint talk)
    {
        if (_offerTalk == talk) return;
        _offerTalk = talk;
        _offers.Clear();
        _usedInTalk.Clear();
    }

    // ----- adding options to the dialog screen ------------------------------

    /// <summary>Option-list prefix: the options added last time are removed from the witness's
    /// list, then every registered option visible for this citizen is prepared and added.</summary>
    internal static void RefreshBefore(HookArgs a)
    {
        // Calls made off the main thread do nothing, including the cleanup.
        if (!a.IsMainThread) return;

        // The cleanup runs before any early return, so options from an earlier refresh are removed
        // even when nothing is added this time.
        CleanInjected();

        if (!GameState.WorldReady || !DialogHooks.CustomAvailable) return;
        ModDialog[] all = DialogRegistry.Snapshot;
        if (all.Length == 0) return;

        var ic = a.InstanceAs<InteractionController>();
        if (ic == null || !ic.dialogMode) return;
        Interactable talk = ic.talkingTo;
        if (talk == null) return;

        // While a script runs in this conversation, nothing is added.
        if (_script != null && _script.TalkPtr == talk.Pointer) return;

        Actor isActor = talk.isActor;
        Citizen cit = isActor != null ? isActor.TryCast<Citizen>() : null;
        if (cit == null || IsPlayerBody(cit)) return;

        Evidence evidence = talk.evidence;
        EvidenceWitness witness = evidence != null ? evidence.TryCast<EvidenceWitness>() : null;
        if (witness == null) return;

        // This runs before any visibility check, so state left over from another conversation is
        // already gone when options are judged.
        NoteConversation(talk.Pointer);
        int human = cit.humanID;
        int today = Today();
        var target = new DialogTarget { Cit = cit, Phone = ic.isRemote };

        Il2CppSystem.Collections.Generic.List<EvidenceWitness.DialogOption> list = null;
        foreach (ModDialog d in all)
        {
            // One target object is reused for every dialog, and only its Opt changes.
            target.Opt = d;
            if (!d.IsVisible(target, human, today)) continue;

            EvidenceWitness.DialogOption opt;
            // A failing Prepare is logged once per dialog key and only that option is skipped. The
            // loop goes on with the others.
            try { opt = Prepare(d, target); }
            catch (System.Exception x)
            {
                d.Mod.Log.Once("dialog-prepare:" + d.Key,
                    "Dialog '" + d.Id + "' could not be shown: " + Guard.Unwrap(x).Message, LogLevel.Warning);
                continue;
            }

            // The list is fetched, or created, only when the first visible option needs it.
            list ??= OptionList(witness);
            if (list == null) return;  // the witness holds no option lists
            list.Add(opt);
            _injected.Add(opt);
        }
        // The list is recorded only when something was added, so CleanInjected has nothing to do
        // otherwise.
        if (_injected.Count > 0) _injectedInto = list;
    }

    internal static void RefreshAfter(HookArgs a)
    {
        if (!a.IsMainThread) return;
        // This runs right after the game's refresh body, so the injected options were present only
        // while that body ran.
        CleanInjected();
        if (_script == null) return;

        // While a script runs in this conversation, the option buttons stay hidden.
        var ic = a.InstanceAs<InteractionController>();
        Interactable talk = ic != null ? ic.talkingTo : null;
        if (talk != null && talk.Pointer == _script.TalkPtr) DialogGame.HideButtons(ic);
    }

    private static void CleanInjected()
    {
        // The field is cleared before removing anything, so a failure part-way through does not
        // leave a stale list behind.
        Il2CppSystem.Collections.Generic.List<EvidenceWitness.DialogOption> into = _injectedInto;
        _injectedInto = null;
        if (into == null || _injected.Count == 0) { _injected.Clear(); return; }
        try
        {
            // The loop walks backwards so that RemoveAt never shifts an index that is still to be
            // visited. Entries are compared by native pointer, not by wrapper reference.
            for (int i = into.Count - 1; i >= 0; i--)
            {
                var candidate = into[i];
                if (candidate == null) continue;
                nint ptr = candidate.Pointer;
                foreach (var mine in _injected)
                    if (mine.Pointer == ptr) { into.RemoveAt(i); break; }
            }
        }
        catch { }
        // Cleared even when the removal threw.
        _injected.Clear();
    }

    private static bool IsPlayerBody(Citizen cit)
    {
        // Ids at or above 200000 count as the player, and so does any exception, which leaves that
        // citizen without added options.
        try { return cit.humanID >= 200000 || Sod.Session.IsPlayer(cit); }
        catch { return true; }
    }

    // ----- choosing an option ------------------------------------------------

    /// <summary>Option-chosen prefix: the option chosen is one of the registered ones. Its handler
    /// runs and the game's own body never does.</summary>
    internal static void ExecBefore(HookArgs a)
    {
        var opt = a.Get<EvidenceWitness.DialogOption>("dialog");
        DialogPreset preset = null;
        // Reading the preset can throw; in that case the call is treated as carrying no preset.
        try { preset = opt?.preset; } catch { }
        if (preset == null) return;

        if (!DialogRegistry.TryByPreset(preset.Pointer, out ModDialog d, out bool installed))
        {
            // No registered dialog matches and installed is false, so this is a game option and
            // its body runs as normal.
            if (!installed) return;
            // No dialog matched, but installed is true: the game body is still skipped and nothing
            // else runs.
            a.SkipOriginal();
            a.Remember(CustomMark, true);
            return;
        }

        a.SkipOriginal();
        a.Remember(CustomMark, true);
        // The original is skipped even here; off the main thread or before the world is ready, the
        // option does nothing.
        if (!a.IsMainThread || !GameState.WorldReady) return;
        Choose(d, a.Get<Interactable>("saysTo"), preset);
    }

    /// <summary>Option-chosen postfix: a game option that ran is reported to the subscribers.</summary>
    internal static void ExecAfter(HookArgs a)
    {
        // RanOriginal is false when a prefix skipped the body, as ExecBefore does for registered
        // options.
        if (!a.IsMainThread || !GameState.WorldReady || !a.RanOriginal) return;
        if (a.Recall<bool>(CustomMark)) return;
        if (!Sod.Content.DialogOptionChosenEvent.HasSubscribers) return;

        var opt = a.Get<EvidenceWitness.DialogOption>("dialog");
        DialogPreset preset = opt != null ? opt.preset : null;
        if (preset == null) return;

        Interactable saysTo = a.Get<Interactable>("saysTo");
        Actor talking = saysTo != null ? saysTo.isActor : null;
        Citizen cit = talking != null ? talking.TryCast<Citizen>() : null;

        int cost = 0;
        // The cost stays 0 if the preset cannot compute it.
        try { cost = preset.GetCost(talking, a.Get<Actor>("saidBy")); } catch { }

        InteractionController ic = InteractionController.Instance;
        var args = new DialogOptionChosenArgs
        {
            Citizen = cit != null && !IsPlayerBody(cit) ? CitizenRef.From(cit) : CitizenRef.None,
            Option = preset.name ?? "",
            IsPhone = ic != null && ic.isRemote,
            Cost = cost,
            Succeeded = !a.HasResult || a.ResultAs<bool>(true),
        }.Stamp(Origin.Local, PlayerRef.Local, true);
        Sod.Content.DialogOptionChosenEvent.Raise(args);
    }

    // ----- the conversation script -------------------------------------------

    /// <summary>Runs a chosen option: handler, price, once-rule and event, then its script of
    /// lines, waits and actions.</summary>
    private static void Choose(ModDialog d, Interactable saysTo, DialogPreset preset)
    {
        InteractionController ic = InteractionController.Instance;
        Actor talking = saysTo != null ? saysTo.isActor : null;
        Citizen cit = talking != null ? talking.TryCast<Citizen>() : null;
        if (cit == null || ic == null) return;

        bool phone = ic.isRemote;
        var ctx = new DialogContext { Cit = cit, Phone = phone, Opt = d };
        // The preset's cost is clamped to at least 0, and the handler may still change ctx.Cost
        // before it is charged.
        try { ctx.Cost = System.Math.Max(0, preset.cost); } catch { }

        // With no handler the choice counts as ok. Otherwise the handler's return value decides.
        bool ok = d.Handler == null || d.ChosenSite.Invoke(d.Handler, ctx);

        if (ok && !ctx.IsFailed && ctx.Cost > 0)
        {
            // The game's own body is skipped, so the price is charged here.
            try { GameplayController.Instance.AddMoney(-ctx.Cost, true, "dialog_cost"); }
            catch (System.Exception x)
            {
                d.Mod.Log.Once("dialog-cost:" + d.Key,
                    "Dialog '" + d.Id + "': the price could not be charged: " + Guard.Unwrap(x).Message, LogLevel.Warning);
            }
        }

        // The once-rule is recorded whenever ok is true. For PerConversation this ends in
        // MarkUsedInTalk.
        if (ok && d.OnceScope != DialogOnce.None)
            DialogState.MarkUsed(d.Key, cit.humanID, d.OnceScope, Today());

        if (Sod.Content.DialogOptionChosenEvent.HasSubscribers)
        {
            var args = new DialogOptionChosenArgs
            {
                Citizen = ctx.Citizen,
                Option = d.Key,
                Dialog = d,
                IsPhone = phone,
                Cost = ctx.Cost,
                Succeeded = ok && !ctx.IsFailed,
            }.Stamp(Origin.Local, PlayerRef.Local, true);
            Sod.Content.DialogOptionChosenEvent.Raise(args);
        }

        Interactable talk = ic.talkingTo;
        if (talk == null) return;
        // The earlier script is aborted first, which still runs its remaining actions, before the
        // new script replaces it.
        if (_script != null) Abort(_script);

        Player player = Player.Instance;
        Interactable remote = ic.remoteOverride;
        _script = new Script
        {
            Ctx = ctx,
            Dialog = d,
            TalkPtr = talk.Pointer,
            PlayerSc = player != null ? player.speechController : null,
            CitizenSc = phone && remote != null ? remote.speechController : (talk.speechController ?? cit.speechController),
        };
        // Buttons are hidden only when there are steps; a script with no steps finishes on its
        // first tick.
        if (ctx.Steps.Count > 0) DialogGame.HideButtons(ic);
        EnsureTick();
    }

    private static void Tick()
    {
        InteractionController ic = InteractionController.Instance;

        // Offers and marks are dropped as soon as their conversation is no longer the one being
        // shown.
        if ((_offers.Count > 0 || _usedInTalk.Count > 0) && !Open(ic, _offerTalk)) { _offers.Clear(); _usedInTalk.Clear(); }

        if (_refreshPending)
        {
            _refreshPending = false;
            // A refresh requested by OnRemoved is done here, and only while no script is running
            // and a conversation is open.
            if (_script == null && ic != null && ic.dialogMode && ic.talkingTo != null) Refresh(ic);
        }

        Script s = _script;
        if (s != null) Advance(s, ic);

        // Nothing left to watch, so the tick stops. EnsureTick starts it again when needed.
        if (_script == null && _offers.Count == 0 && _usedInTalk.Count == 0 && !_refreshPending) StopTick();
    }

    private static void Advance(Script s, InteractionController ic)
    {
        if (!Open(ic, s.TalkPtr)) { Abort(s); return; }

        if (s.Current != null)
        {
            if (!IsPlaying()) return;  // a sentence is never chopped short by the game stopping
            // Unscaled time is used, so waits and the line timeout do not stretch or shrink with
            // the game's time scale.
            s.Elapsed += Time.unscaledDeltaTime;
            bool done;
            if (s.Current.Kind == DialogStepKind.Wait)
                done = s.Elapsed >= s.Current.Seconds;
            else
                done = (KitRunner.Frame > s.StartFrame && DialogGame.Idle(s.Waiting)) || s.Elapsed > LineTimeout;
            if (!done) return;
            s.Current = null;
        }

        var steps = s.Ctx.Steps;
        // Steps that finish at once, such as actions, zero waits and skipped lines, all run in the
        // same tick. The loop stops at the first step that has to be waited on.
        while (s.Next < steps.Count)
        {
            DialogStep step = steps[s.Next++];
            switch (step.Kind)
            {
                case DialogStepKind.Wait:
                    // A wait of zero or less is skipped.
                    if (step.Seconds <= 0) continue;
                    s.Current = step;
                    s.Elapsed = 0;
                    return;
                case DialogStepKind.Action:
                    // The step's handler runs here.
                    s.Dialog.ChosenSite.Invoke(step.Action);
                    if (!ReferenceEquals(_script, s)) return;  // it ended or replaced the script
                    // The action may have closed the conversation; in that case the script is
                    // aborted instead of going on.
                    if (Open(ic, s.TalkPtr)) continue;
                    Abort(s);
                    return;
                default:
                {
                    // Say lines go to the player's speaker, and every other line kind to the
                    // citizen's.
                    var sc = step.Kind == DialogStepKind.Say ? s.PlayerSc : s.CitizenSc;
                    string words = Resolve(step.Text);
                    // A missing speaker or an empty resolved text skips the line without waiting.
                    if (sc == null || string.IsNullOrEmpty(words)) continue;
                    bool started = false;
                    try { started = DialogGame.Speak(sc, DialogGame.PutLine(words), step.Shout); }
                    catch (System.Exception x)
                    {
                        Kit.Self?.Log.Once("dialog-speak", "Dialogs: a line could not be spoken: " + Guard.Unwrap(x).Message, LogLevel.Warning);
                    }
                    // A line that did not start is passed over rather than waited on.
                    if (!started) continue;
                    s.Current = step;
                    s.Waiting = sc;
                    s.Elapsed = 0;
                    s.StartFrame = KitRunner.Frame;
                    return;
                }
            }
        }
        // Every step has been used up.
        Finish(s, ic);
    }

    private static void Finish(Script s, InteractionController ic)
    {
        // The script is cleared before Refresh, because RefreshBefore adds nothing while a script
        // runs in this conversation.
        _script = null;
        s.Ctx.Closed = true;
        if (s.Ctx.EndRequested)
        {
            try { DialogGame.EndConversation(); }
            catch (System.Exception x)
            {
                Kit.Self?.Log.Once("dialog-end", "Dialogs: the conversation could not be closed: " + Guard.Unwrap(x).Message, LogLevel.Warning);
            }
        }
        else
        {
            Refresh(ic);
        }
    }

    private static void Abort(Script s)
    {
        // The script is cleared only if it is still the current one; Choose aborts the old script
        // before setting the new one.
        if (ReferenceEquals(_script, s)) _script = null;
        // Actions not yet reached still run.
        var steps = s.Ctx.Steps;
        while (s.Next < steps.Count)
        {
            DialogStep step = steps[s.Next++];
            if (step.Kind == DialogStepKind.Action) s.Dialog.ChosenSite.Invoke(step.Action);
        }
        // Marked closed whether or not any action ran.
        s.Ctx.Closed = true;
    }

    private static void Refresh(InteractionController ic)
    {
        if (ic == null || !ic.dialogMode || ic.talkingTo == null) return;
        try { ic.RefreshDialogOptions(); }
        catch (System.Exception x)
        {
            Kit.Self?.Log.Once("dialog-refresh", "Dialogs: the option list could not be refreshed: " + Guard.Unwrap(x).Message, LogLevel.Warning);
        }
    }

    // ----- lifecycle ---------------------------------------------------------

    /// <summary>A dialog was removed: its running script closes, its offers are forgotten, and an
    /// open list is refreshed.</summary>
    internal static void OnRemoved(ModDialog d)
    {
        // Unlike Abort, this closes the script without running its remaining actions.
        if (_script != null && ReferenceEquals(_script.Dialog, d))
        {
            _script.Ctx.Closed = true;
            _script = null;
        }
        // Only offers are dropped here; per-conversation marks stay until the conversation
        // changes.
        _offers.RemoveWhere(o => ReferenceEquals(o.Item1, d));

        InteractionController ic = InteractionController.Instance;
        if (ic != null && ic.dialogMode)
        {
            // The refresh is left to Tick instead of being done here.
            _refreshPending = true;
            EnsureTick();
        }
    }

    private static bool _refreshPending;

    internal static void OnWorldGone()
    {
        if (_script != null)
        {
            // Leaving the world, the script simply closes.
            _script.Ctx.Closed = true;
        }
        _script = null;
        _offers.Clear();
        _usedInTalk.Clear();
        _offerTalk = System.IntPtr.Zero;
        _refreshPending = false;
        _injected.Clear();
        _injectedInto = null;
        StopTick();
        // Every piece of runtime state is reset, and then the registry forgets its retired
        // entries.
        DialogRegistry.ForgetRetired();
    }

    // ----- option preparation and the witness's list --------------------------

    /// <summary>The option a registered definition offers for the current conversation.</summary>
    private static EvidenceWitness.DialogOption Prepare(ModDialog d, DialogTarget t)
    {
        // The preset is reused for the dialog, while its text and cost are resolved again for this
        // target on every refresh.
        DialogPreset preset = d.EnsurePreset();
        DialogGame.PutOptionText(d.MessageId, d.BlockId, d.ResolveText(t));
        preset.msgID = d.MessageId;
        preset.cost = d.ResolveCost(t);
        preset.ranking = d.Ranking;
        preset.displayAsIllegal = d.IsIllegal;
        // The option object is cached on the dialog, so each refresh adds the same native object.
        var opt = d.OptionObject ??= new EvidenceWitness.DialogOption();
        opt.preset = preset;
        return opt;
    }

    private static Il2CppSystem.Collections.Generic.List<EvidenceWitness.DialogOption> OptionList(EvidenceWitness witness)
    {
        var byType = witness.dialogOptions;
        if (byType == null) return null;
        Il2CppSystem.Collections.Generic.List<EvidenceWitness.DialogOption> list;
        // A key that is missing or holds null is given a new empty list.
        if (!byType.TryGetValue(Evidence.DataKey.dialogOption, out list) || list == null)
        {
            // The witness holds no list under this key yet, so one is added.
            list = new Il2CppSystem.Collections.Generic.List<EvidenceWitness.DialogOption>();
            byType[Evidence.DataKey.dialogOption] = list;
        }
        return list;
    }

    private static bool Open(InteractionController ic, nint talk)
    {
        if (ic == null || !ic.dialogMode) return false;
        Interactable t = ic.talkingTo;
        // Open only while dialog mode is on and the game is talking to the same native object.
        return t != null && t.Pointer == talk;
    }

    private static bool IsPlaying()
    {
        // A missing session counts as playing, and so does an exception, so the script is not left
        // stuck.
        try { SessionData s = SessionData.Instance; return s == null || s.play; }
        catch { return true; }
    }

    private static string Resolve(LocalizedText t)
    {
        if (t == null) return "";
        // If resolving throws, the English text is used instead.
        try { return t.Resolve() ?? ""; } catch { return t.English ?? ""; }
    }

    /// <summary>A running option script: its context, the conversation it belongs to, the two
    /// speakers, and the step it is on.</summary>
    private sealed class Script
    {
        public DialogContext Ctx;
        public ModDialog Dialog;
        public nint TalkPtr;
        public SpeechController PlayerSc;
        public SpeechController CitizenSc;
        /// <summary>
        /// Index of the next step to start.
        /// </summary>
        public int Next;
        /// <summary>
        /// The step being waited on, or null when the next one can start.
        /// </summary>
        public DialogStep Current;
        /// <summary>
        /// The speaker whose idleness ends the current line.
        /// </summary>
        public SpeechController Waiting;
        public double Elapsed;
        /// <summary>
        /// Frame in which the current line started, used so that idleness is never checked in that
        /// same frame.
        /// </summary>
        public int StartFrame;
    }

    private static void EnsureTick()
    {
        // At most one update is registered at a time.
        if (_tick != null && _tick.IsActive) return;
        ModContext self = Kit.Self;
        // Without the mod's own context no tick can be registered, and then nothing advances.
        if (self == null) return;
        _tick = self.Ticks.Update("Dialogs", Tick);
    }

    private static void StopTick()
    {
        TickHandle t = _tick;
        _tick = null;
        // The field is cleared before disposing, so a later EnsureTick registers a new update.
        t?.Dispose();
    }
}
