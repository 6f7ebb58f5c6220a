using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using BepInEx.Logging;
using Il2CppInterop.Runtime;
using TMPro;
using UnityEngine;

namespace SodApi;

/// <summary>
/// The game's own popup, asked for by a mod: OK, Yes/No, a pick, or a typed name.
///
/// One at a time, like the game: while one is open a second one waits in the
/// queue. When the scene goes away an open one is ended with -1.
/// </summary>
enum PopupState : byte { Queued, Open, Done }

/// <summary>
/// One per mod call, from Open until Finish. Result stays -1 unless a button decides it.
/// </summary>
sealed class PopupRequest
{
    public ModContext Mod;
    public LocalizedText Title, Body;
    public LocalizedText[] Buttons;
    public Action<int> OnResult;
    public bool HasInput;
    public string Initial;
    public (Action<string> Submit, Action Cancel)? Prompt;

    // Written from the main thread and read from a mod's thread, so the state
    // is volatile.
    public volatile PopupState State;
    public int Result = -1;
    public string InputText;

    /// <summary>The result has been decided but the mod's call has not run yet.</summary>
    public bool Pressed;

    /// <summary>
    /// Taken from an interlocked counter, so it is unique across threads. It only names the popup
    /// in guard-site messages.
    /// </summary>
    public int Seq;
    public int OpenedFrame;
    /// <summary>
    /// The controller that showed this request. Close removes the game's message only while that
    /// same controller still holds it.
    /// </summary>
    public IntPtr Controller;
}

/// <summary>
/// A popup a mod asked for. The result is -1 when it was closed without a button.
/// </summary>
public sealed class PopupHandle
{
    internal PopupRequest Request;

    internal PopupHandle()
    {
    }

    public bool IsOpen => Request.State == PopupState.Open;
    public bool IsQueued => Request.State == PopupState.Queued;
    public bool IsDone => Request.State == PopupState.Done;

    /// <summary>
    /// 0 is the first button, 1 the second, and so on. -1 is "closed without a
    /// button" and otherwise a result that is not done yet.
    /// </summary>
    public int Result => Request.Result;

    /// <summary>What was typed, for a Prompt. Unset until a result arrives.</summary>
    public string InputText => Request.InputText;

    /// <summary>Close it with no result. Safe to call when it is queued or already done.</summary>
    public void Close()
    {
        PopupService.Close(Request);
    }
}

internal static partial class PopupService
{
    // The message key handed to the game, and the prefix of our label keys.
    private const string Key = "sodapi_popup";

    private static readonly System.Collections.Generic.Queue<PopupRequest> _queue = new();
    private static readonly object _lock = new();
    private static PopupRequest _open;
    private static System.Reflection.MethodInfo _popupMessage;
    private static HookHandle _hook;
    private static bool _hookTried;
    private static int _seq;

    /// <summary>The default button labels.</summary>
    internal static readonly LocalizedText Ok = new("OK",
        ("Russian", "ОК"), ("German", "OK"), ("French", "OK"), ("Spanish", "Aceptar"));
    internal static readonly LocalizedText Yes = new("Yes",
        ("Russian", "Да"), ("German", "Ja"), ("French", "Oui"), ("Spanish", "Sí"));
    internal static readonly LocalizedText No = new("No",
        ("Russian", "Нет"), ("German", "Nein"), ("French", "Non"), ("Spanish", "No"));
    internal static readonly LocalizedText Cancel = new("Cancel",
        ("Russian", "Отмена"), ("German", "Abbrechen"), ("French", "Annuler"), ("Spanish", "Cancelar"));
    internal static readonly LocalizedText Confirm = new("Confirm",
        ("Russian", "Подтвердить"), ("German", "Bestätigen"), ("French", "Confirmer"), ("Spanish", "Confirmar"));

    /// <summary>
    /// A null array stays null, so Open falls back to a single OK. A null label becomes an empty
    /// one.
    /// </summary>
    internal static LocalizedText[] ToLocalized(string[] buttons)
    {
        if (buttons == null) return null;
        var result = new LocalizedText[buttons.Length];
        for (int i = 0; i < buttons.Length; i++) result[i] = buttons[i] ?? "";
        return result;
    }

    internal static PopupHandle Open(ModContext mod, LocalizedText title, LocalizedText body,
        LocalizedText[] buttons, Action<int> onResult, bool input = false, string initial = null,
        (Action<string> submit, Action cancel)? prompt = null)
    {
        // No buttons at all gives one OK button, so the popup can always be dismissed.
        if (buttons == null || buttons.Length == 0) buttons = new[] { Ok };
        // The game has five button slots: left, right, second left, second right and option.
        // Labels past the fifth are dropped, and the warning is logged once.
        if (buttons.Length > 5)
        {
            (mod ?? Kit.Self).Log.Once("popup-buttons", "A game popup has at most 5 buttons; the extra ones were dropped.", LogLevel.Warning);
            Array.Resize(ref buttons, 5);
        }
        var r = new PopupRequest
        {
            Mod = mod ?? Kit.Self,
            Title = title ?? new LocalizedText(""),
            Body = body ?? new LocalizedText(""),
            Buttons = buttons,
            OnResult = onResult,
            HasInput = input,
            Initial = initial ?? "",
            Prompt = prompt,
        };
        r.State = PopupState.Queued;
        // Open may run on any thread, so the counter is incremented atomically and the queue is
        // only touched under the lock.
        r.Seq = Interlocked.Increment(ref _seq);
        lock (_lock) _queue.Enqueue(r);
        // The hook is only installed from the main thread. A first call from another thread leaves
        // it for a later main-thread call.
        if (MainThreadQueue.IsMain) TryHook();
        return new PopupHandle { Request = r };
    }

    /// <summary>Closes a request from any thread: a queued one ends at once, an open one is taken off the game's controller.</summary>
    internal static void Close(PopupRequest r)
    {
        if (r == null || r.State == PopupState.Done) return;
        // Off the main thread the close is posted and handled later, so the state checked here can
        // change before it runs.
        if (!MainThreadQueue.IsMain) { MainThreadQueue.Post(r.Mod, () => Close(r)); return; }
        if (r.State == PopupState.Queued) { Finish(r, -1); return; }
        // The button was already decided, so that result is delivered instead of -1.
        if (r.Pressed) { Finish(r, r.Result); return; }
        try
        {
            var pmc = PopupMessageController.Instance;
            // Another popup may have replaced ours, so the message is only removed when this
            // request's controller is still showing it.
            if (pmc != null && pmc.Pointer == r.Controller && pmc.active) pmc.RemoveMessage();
        }
        catch { }
        // `RemoveMessage` does not restore the pause state: `PopupMessage`
        // pushed one and the result path pops it, and that path is never run
        // when the popup is removed instead. Leaving the game with a mod's
        // popup up stranded the cap. `IsGameplayOrDialogueActive` is the game's
        // own check and is not open while any pause layer is, so this cannot
        // pop one that is somebody else's.
        try
        {
            var gc = GameController.Instance;
            if (gc != null && !gc.IsGameplayOrDialogueActive()) gc.RestoreSimSpeed();
        }
        catch { }
        Finish(r, -1);
    }

    private static void TryHook()
    {
        // Tried only once. If it fails, button presses are not seen and results arrive as -1.
        if (_hookTried) return;
        _hookTried = true;
        try
        {
            _hook = SharedHooks.Add(Sod.Reflect.Method(typeof(PopupMessageController), "OnButtonPress", "buttonVal"),
                Kit.Self, "Popup.OnButtonPress", OnButtonPress, true);
            if (!_hook.IsInstalled)
                Kit.Log?.LogWarning($"Popups: OnButtonPress not hooked ({_hook.Outcome} {_hook.Detail}); results arrive as -1.");
        }
        catch (Exception e)
        {
            Kit.Log?.LogWarning($"Popups: hook failed: {Guard.Unwrap(e).Message}");
        }
    }

    /// <summary>
    /// Runs before the game's button handler: a press on our popup decides its result (and takes
    /// the typed text); the mod hears of it from the next Poll, once the game has closed it.
    /// </summary>
    private static void OnButtonPress(HookArgs a)
    {
        var r = _open;
        if (r == null || r.Pressed || !a.IsMainThread) return;
        var pmc = a.InstanceAs<PopupMessageController>();
        // A popup the controller shows for someone else is left to them.
        if (pmc == null || pmc.Pointer != r.Controller) return;
        int v = a.Get("buttonVal", -1);
        r.Result = v >= 0 && v < r.Buttons.Length ? v : -1;
        if (r.HasInput)
        {
            try { r.InputText = pmc.inputField != null ? pmc.inputField.text : ""; }
            catch { r.InputText = ""; }
        }
        r.Pressed = true;
    }

    /// <summary>
    /// The UI tick: delivers a decided result, ends an open popup the game closed without a
    /// button, and shows the next queued one once the game's popup controller is free.
    /// </summary>
    internal static void Poll()
    {
        if (!MainThreadQueue.IsMain) return;
        TryHook();
        var r = _open;
        if (r != null)
        {
            if (r.Pressed) Finish(r, r.Result);
            else
            {
                bool showing = false;
                try { var c = PopupMessageController.Instance; showing = c != null && c.Pointer == r.Controller && c.active; } catch { }
                if (!showing && KitRunner.Frame > r.OpenedFrame) Finish(r, -1);
            }
            if (_open != null) return;
        }
        PopupRequest next = null;
        lock (_lock)
        {
            // Requests closed while queued are already done and are dropped here.
            while (_queue.Count > 0 && _queue.Peek().State == PopupState.Done) _queue.Dequeue();
            if (_queue.Count > 0) next = _queue.Peek();
        }
        if (next == null) return;
        var pmc = PopupMessageController.Instance;
        // The game's own popup goes first; ours waits until the controller is free.
        if (pmc == null || pmc.active) return;
        lock (_lock) _queue.Dequeue();
        Show(pmc, next);
    }

    private static void Show(PopupMessageController pmc, PopupRequest r)
    {
        // Labels are resolved once, in the language current when the popup opens. A switch while
        // it is open does not relabel it.
        var lang = TextRegistry.Language;
        var title = Resolve(r.Title, lang);
        var body = Resolve(r.Body, lang);
        int n = r.Buttons.Length;
        var labels = new string[n];
        for (int i = 0; i < n; i++) labels[i] = Resolve(r.Buttons[i], lang);

        // One dictionary, one key per slot: every popup after the first
        // overwrites the same entries instead of adding new ones.
        TextRegistry.Add(Kit.Self, "ui.popups", Key + "_title", new LocalizedText(title));
        // Every popup reuses the same fixed keys, so the game's message and button keys below
        // always point at this popup's text.
        TextRegistry.Add(Kit.Self, "ui.popups", Key + "_body", new LocalizedText(body.Length > 0 ? body : " "));
        for (int i = 0; i < n; i++)
            TextRegistry.Add(Kit.Self, "ui.popups", Key + "_b" + i, new LocalizedText(labels[i]));

        try
        {
            // Looked up by parameter names and cached after the first success.
            if (_popupMessage == null)
                _popupMessage = Sod.Reflect.Method(typeof(PopupMessageController), "PopupMessage", "newMsgString", "LButton");
            if (_popupMessage == null) throw new MissingMethodException("PopupMessageController", "PopupMessage");

            // Named, so the call does not hang on the order of the game's
            // many parameters.
            Sod.Reflect.Invoke(pmc, _popupMessage, new Dictionary<string, object>
            {
                { "newMsgString", Key },
                { "enableLeftButton", n >= 1 },
                { "enableRightButton", n >= 2 },
                { "LButton", Key + "_b0" },
                { "RButton", n >= 2 ? Key + "_b1" : "" },
                { "anyButtonClosesMsg", true },
                { "newPauseState", default(PopupMessageController.AffectPauseState) },
                { "enableInputField", r.HasInput },
                { "inputFieldDefault", r.Initial ?? "" },
                { "enableSecondaryLeftButton", n >= 3 },
                { "LButton2", n >= 3 ? Key + "_b2" : "" },
                { "enableSecondaryRightButton", n >= 4 },
                { "RButton2", n >= 4 ? Key + "_b3" : "" },
                { "enableOptionButton", n >= 5 },
                { "OButton", n >= 5 ? Key + "_b4" : "" },
                { "mainTextPreWrittenOverride", body.Length > 0 ? body : " " },
                { "newAllowEmptyInputField", true },
            });

            // The game's controller not being active after the call is taken as a refusal, and the
            // request ends with -1.
            if (!pmc.active)
                throw new InvalidOperationException("the game refused to open the popup");

            // The state is set only after the game accepted the popup, so a refused one never
            // counts as open.
            r.State = PopupState.Open;
            r.Controller = pmc.Pointer;
            r.OpenedFrame = KitRunner.Frame;
            _open = r;

            // The title is set unconditionally, so an empty one does not keep
            // the previous popup's heading.
            SetText(pmc.titleText, title);
            // Labels are also written straight onto the buttons. A null label leaves an unused
            // slot untouched.
            SetButton(pmc.leftButton, n >= 1 ? labels[0] : null);
            SetButton(pmc.rightButton, n >= 2 ? labels[1] : null);
            SetButton(pmc.leftButton2, n >= 3 ? labels[2] : null);
            SetButton(pmc.rightButton2, n >= 4 ? labels[3] : null);
            SetButton(pmc.optionButton, n >= 5 ? labels[4] : null);
        }
        catch (Exception e)
        {
            r.Mod.Log.Warning($"Popup '{title}' could not be shown: {Guard.Unwrap(e).Message}");
            Finish(r, -1);
        }
    }

    private static string Resolve(LocalizedText t, string lang)
    {
        try { return t?.Resolve(lang) ?? ""; }
        catch { return ""; }
    }

    private static void SetText(TextMeshProUGUI t, string s)
    {
        try { if (t != null) t.text = s; } catch { }
    }

    private static void SetButton(ButtonController b, string label)
    {
        if (label == null) return;
        try { if (b != null && b.text != null) b.text.text = label; } catch { }
    }

    /// <summary>Hands the result to the mod and ends the request. A Prompt's handlers are called through here too.</summary>
    private static void Finish(PopupRequest r, int result)
    {
        // Finish runs at most once per request. The state is set to Done before any callback, so a
        // Close from inside a callback returns at once.
        if (r.State == PopupState.Done) return;
        r.State = PopupState.Done;
        r.Result = result;
        if (ReferenceEquals(_open, r)) _open = null;
        if (r.Prompt.HasValue)
        {
            var (submit, cancel) = r.Prompt.Value;
            // For a Prompt, result 1 (the second button) submits the typed text, or "" if none.
            // Every other result, including -1, cancels.
            if (result == 1) { if (submit != null) Run(r, site => site.Invoke(submit, r.InputText ?? "")); }
            else if (cancel != null) Run(r, site => site.Invoke(cancel));
            return;
        }
        var onResult = r.OnResult;
        if (onResult != null) Run(r, site => site.Invoke(onResult, result));
    }

    /// <summary>
    /// The guard site is named by sequence number and the first 40 characters of the English title,
    /// for example "Popup #7 'Save game'". It is retired even when the call throws.
    /// </summary>
    private static void Run(PopupRequest r, Action<GuardSite> call)
    {
        string title;
        try { title = r.Title?.English ?? ""; }
        catch { title = ""; }
        if (title.Length > 40) title = title.Substring(0, 40);
        var site = new GuardSite(r.Mod, $"Popup #{r.Seq} '{title}'");
        try { call(site); }
        finally
        {
            site.Retire();
        }
    }

    /// <summary>Scene teardown: ends an open one and tells its mod.</summary>
    internal static void OnSceneGone()
    {
        var r = _open;
        // A popup already pressed keeps its result. One still waiting for a button ends with -1.
        if (r != null) Finish(r, r.Pressed ? r.Result : -1);
    }
}
