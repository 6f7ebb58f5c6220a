/*
 * Shows HUD text on the game's own rails (notification, header, location banner, player speech),
 * with a KitToast fallback when a route fails. Send runs on the main thread and draws the local
 * copy when the audience includes this machine. In multiplayer it also serialises a Wire as JSON
 * over Channel. OnRemote is the receiving end that Init registers: it rate-limits each sender,
 * validates and clamps every field, then calls ShowLocal. Poll and the _say fields carry a
 * requested duration over to a speech bubble that appears after Say returns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using BepInEx.Logging;
using SodApi.Net.Abstractions;
using UnityEngine;

namespace SodApi
{
    /// <summary>
    /// HUD messages ride the same text rails the game's own notifications and location banners use, so they look
    /// identical to built-in text. Last layer of <see cref="Hud"/>.
    ///
    /// Everything here must run on the game thread (the TextRegistry value only changes at session load, and these
    /// controllers are MonoBehaviours), so <see cref="Send"/> marshals there first.
    ///
    /// Text is always a <see cref="LocalizedText"/>, never a plain string.
    /// </summary>
    internal static class HudService
    {
        /// <summary>
        /// Send and OnRemote both use this channel name, so every machine must agree on it.
        /// </summary>
        internal const string Channel = "sodapi.hud.notify";
        /// <summary>
        /// Used with the 10-tick window in OnRemote, this caps each sender at 20 shown messages per
        /// window.
        /// </summary>
        const int MaxRemotePerWindow = 20;

        /// <summary>
        /// The byte values travel over the wire in Wire.k. OnRemote accepts only values up to
        /// Location.
        /// </summary>
        internal enum Kind : byte { Notify = 0, Header = 1, Location = 2, Say = 3 }

        /// <summary>
        /// Both are cached by ??= on the first lookup that succeeds. A null result is looked up
        /// again on the next call.
        /// </summary>
        static MethodInfo _newGameMessage, _speak;
        /// <summary>
        /// Cycles the speech keys through sodapi.say.0 to sodapi.say.7, so a registry entry is
        /// reused after eight more calls to Say.
        /// </summary>
        static int _sayRing;
        static string _sayKey;
        static float _saySeconds;
        /// <summary>
        /// The Ticks.Now value after which Poll stops waiting for the bubble tagged _sayKey.
        /// </summary>
        static double _sayDeadline;
        /// <summary>
        /// Holds the window start and message count per sender id.
        /// </summary>
        static readonly Dictionary<ushort, (double Start, int Count)> _remoteRate = new();

        internal static void Init()
        {
            KitChannels.On(Channel, OnRemote, null);
        }

        internal static void Send(ModContext mod, Kind kind, LocalizedText text, NotifyStyle style,
            HudIcon? icon = null, Color? color = null, float seconds = 0f, Audience to = default)
        {
            mod ??= Kit.Self;
            text ??= new LocalizedText("");
            // Calls from other threads are re-posted with the same arguments, so every step below
            // runs on the game thread.
            if (!MainThreadQueue.IsMain)
            {
                MainThreadQueue.Post(mod, () => Send(mod, kind, text, style, icon, color, seconds, to));
                return;
            }

            // In ClientSide policy only this machine shows UI (its Run.HostOnly handlers never ran).
            if (to.Who != Audience.Kind.Local && mod.Coop == CoopPolicy.ClientSide)
            {
                mod.Log.Once("hud-clientside", mod.Name
                    + " is CoopPolicy.ClientSide, so HUD messages are shown locally only (audience " + to + " ignored).", LogLevel.Warning);
                to = Audience.Local;
            }

            // The Run.Everywhere machine-affinity rule also binds here. A handler running as a reaction to
            // another machine's message (ExecScope.InMirror) owns the local copy, but its re-sent copies would
            // otherwise show up a second time at every receiver.
            if (to.Who != Audience.Kind.Local && ExecScope.InMirror)
            {
                if (KitConfig.IsDev)
                    mod.Log.Once("hud-mirror", $"Hud message to {to} from a Run.Everywhere handler of '{ExecScope.MirrorEvent}' "
                        + "reacting to another machine was skipped: the originating machine already sent it. Use "
                        + "Audience.Local to show it on every machine.", LogLevel.Warning);
                return;
            }

            // The local copy for All, Host (when this machine is the host) and Player (when it is
            // this machine) is drawn here. The network code below therefore never targets this
            // machine.
            if (to.IncludesLocal)
                ShowLocal(mod, kind, text, style, icon, color, seconds);

            // In single player there is no one else to send to.
            if (!Sod.Session.IsMultiplayer) return;

            Target target;
            ushort playerId = 0;
            switch (to.Who)
            {
                // All becomes Target.Others because this machine's copy was already drawn above.
                case Audience.Kind.All: target = Target.Others; break;   // our copy is drawn above
                case Audience.Kind.Others: target = Target.Others; break;
                case Audience.Kind.Host:
                    // The host's own copy was already shown through IncludesLocal.
                    if (Sod.Session.IsAuthority) return;
                    target = Target.Host;
                    break;
                case Audience.Kind.Player:
                    // Nothing is sent for this machine's own id, which was already shown locally,
                    // or for id 0.
                    if (to.PlayerId == SessionState.LocalId || to.PlayerId == 0) return;
                    target = Target.Player;
                    playerId = to.PlayerId;
                    break;
                default: return;
            }

            try
            {
                // Absent values use sentinels: i is -1 when there is no icon, and c is null when
                // there is no colour. OnRemote turns these back into nulls.
                var wire = new Wire
                {
                    k = (byte)kind, s = (byte)style, i = icon is null ? -1 : (byte)icon,
                    c = color is { } c ? new[] { c.r, c.g, c.b, c.a } : null,
                    d = seconds, t = TextWire.Pack(text)
                };
                KitChannels.Send(Channel, JsonSerializer.SerializeToUtf8Bytes(wire), target, playerId, true);
            }
            catch (Exception e)
            {
                mod.Log.Once("hud-send", "HUD message could not be sent to " + to + ": " + Guard.Unwrap(e).Message, LogLevel.Warning);
            }
        }

        static void OnRemote(PlayerRef from, byte[] payload)
        {
            // Empty payloads and payloads over 16 KiB are dropped before any other work.
            if (payload == null || payload.Length == 0 || payload.Length > 16 * 1024) return;
            if (!MainThreadQueue.IsMain)
            {
                MainThreadQueue.Post(Kit.Self, () => OnRemote(from, payload));
                return;
            }
            // Rate window keyed on the sender.
            double now = Ticks.Now;
            // Example: a first message at Ticks.Now 100 starts the window at (100, 1). Messages up
            // to count 20 before tick 110 are shown, and later ones are dropped. At tick 110, 110
            // - 100 < 10 is false, so the window restarts at (110, 1).
            if (_remoteRate.TryGetValue(from.Id, out var win) && now - win.Start < 10)
            {
                if (win.Count >= MaxRemotePerWindow) return;
                _remoteRate[from.Id] = (win.Start, win.Count + 1);
            }
            else _remoteRate[from.Id] = (now, 1);

            Wire w;
            // Malformed JSON is dropped silently.
            try { w = JsonSerializer.Deserialize<Wire>(payload); }
            catch { return; }
            if (w == null || w.k > (byte)Kind.Location) return;
            // Only icon indices 0 to 37 are kept. Any other value, including the -1 sentinel,
            // means no icon.
            HudIcon? icon = w.i >= 0 && w.i <= 37 ? (HudIcon)(byte)w.i : null;
            // A colour needs exactly four finite floats. Each channel is clamped to 0..1.
            Color? color = w.c is { Length: 4 } && Array.TrueForAll(w.c, float.IsFinite)
                ? new Color(Mathf.Clamp01(w.c[0]), Mathf.Clamp01(w.c[1]), Mathf.Clamp01(w.c[2]), Mathf.Clamp01(w.c[3]))
                : null;
            var style = w.s <= 3 ? (NotifyStyle)w.s : NotifyStyle.Normal;
            // NaN or non-positive values become 0, meaning the route's default. Values are capped
            // at 30, so 45 becomes 30.
            float seconds = float.IsNaN(w.d) || w.d <= 0 ? 0 : MathF.Min(w.d, 30f);
            // Remote messages are shown under Kit.Self, so failures are logged against SOD API
            // rather than the sending mod.
            ShowLocal(Kit.Self, (Kind)w.k, TextWire.Unpack(w.t), style, icon, color, seconds);
        }

        internal static void ShowLocal(ModContext mod, Kind kind, LocalizedText text,
            NotifyStyle style, HudIcon? icon = null, Color? color = null, float seconds = 0f)
        {
            string msg;
            // A resolve that throws counts as empty text, and empty text shows nothing at all.
            try { msg = text.Resolve(TextRegistry.Language) ?? ""; }
            catch { msg = ""; }
            if (msg.Length == 0) return;

            // Each native route returns false when it cannot run, such as outside a world or with
            // a missing controller. That case, or an exception, falls through to the toast below.
            try
            {
                switch (kind)
                {
                    case Kind.Notify:
                        if (NewGameMessage(InterfaceController.GameMessageType.notification, msg, style, icon, color)) return;
                        break;
                    case Kind.Header:
                        if (NewGameMessage(InterfaceController.GameMessageType.header, msg, style, null, color)) return;
                        break;
                    case Kind.Location:
                        if (LocationText(msg, seconds)) return;
                        break;
                    case Kind.Say:
                        if (Say(msg, seconds)) return;
                        break;
                }
            }
            catch (Exception e)
            {
                mod.Log.Once("hud-native:" + kind, $"HUD {kind} failed in the game ({Guard.Unwrap(e).Message}); showing a SOD API toast instead.", LogLevel.Warning);
            }
            // Header fallbacks use a 1.4 text scale so they stand out from ordinary notifications.
            KitToast.Show(msg, style, kind == Kind.Header ? 1.4f : 1f, seconds > 0 ? seconds : 0f);
        }

        static bool NewGameMessage(InterfaceController.GameMessageType type, string msg,
            NotifyStyle style, HudIcon? icon, Color? color)
        {
            if (!UiGame.InWorld) return false;
            var ic = InterfaceController.Instance;
            if (ic == null) return false;
            // The lookup is by parameter names, and the method is invoked with a dictionary of
            // named arguments.
            _newGameMessage ??= Sod.Reflect.Method(typeof(InterfaceController), nameof(InterfaceController.NewGameMessage),
                "newType", "newMessage");
            if (_newGameMessage is null) return false;

            var gameIcon = ToGameIcon(icon ?? StyleIcon(style));
            // The game's colour override is on only with an explicit colour or a non-Normal style.
            // A Normal message with no colour keeps the game's default text colour.
            var hasColour = color is not null || style != NotifyStyle.Normal;
            var colour = color ?? StyleColour(style);

            var config = new Dictionary<string, object>
            {
                ["newType"] = type, ["newNumerical"] = 0, ["newMessage"] = msg, ["newIcon"] = gameIcon,
                ["colourOverride"] = hasColour, ["col"] = colour, ["newMergeType"] = -1,
                ["newMessageDelay"] = 0f, ["ping"] = GameMessageController.PingOnComplete.none,
            };
            Sod.Reflect.Invoke(ic, _newGameMessage, config);
            return true;
        }

        static bool LocationText(string msg, float seconds)
        {
            if (!UiGame.InWorld) return false;
            var ic = InterfaceController.Instance;
            if (ic == null || ic.locationText == null) return false;
            ic.locationText.text = msg;
            // With no duration given, the banner stays for 4 seconds.
            ic.DisplayLocationText(seconds > 0 ? seconds : 4f, false);
            return true;
        }

        static bool Say(string msg, float seconds)
        {
            if (!UiGame.InWorld) return false;
            var player = Player.Instance;
            var sc = player != null ? player.speechController : null;
            if (sc == null) return false;
            _speak ??= Sod.Reflect.Method(typeof(SpeechController), nameof(SpeechController.Speak), "dictionary", "speechEntryRef");
            if (_speak is null) return false;

            // Speak() reads from the Speech() indexer, so the text goes into a registry dictionary, not the argument.
            var key = "sodapi.say." + (_sayRing++ % 8);
            TextRegistry.Add(Kit.Self, "sodapi", key, new LocalizedText(msg));
            Sod.Reflect.Invoke(sc, _speak, new Dictionary<string, object>
            {
                ["dictionary"] = "sodapi", ["speechEntryRef"] = key,
                ["useParsing"] = false, ["shout"] = false, ["interupt"] = true, ["delay"] = 0f,
            });
            // Only an explicit duration is tracked. Poll then has 20 ticks to find the bubble and
            // apply it.
            if (seconds > 0)
            {
                _sayKey = key; _saySeconds = seconds; _sayDeadline = Ticks.Now + 20;
            }
            return true;
        }

        /// <summary>Holds a chosen speech bubble on screen for as long as asked (main thread only).</summary>
        internal static void Poll()
        {
            if (_sayKey == null) return;
            if (Ticks.Now > _sayDeadline) { _sayKey = null; return; }
            try
            {
                var bubble = Player.Instance?.speechController?.activeSpeechBubble;
                var q = bubble != null ? bubble.speech : null;
                // Poll keeps waiting until the active bubble is the one created from _sayKey. A
                // bubble belonging to other speech is left untouched.
                if (q == null || !string.Equals(q.entryRef, _sayKey, StringComparison.OrdinalIgnoreCase)) return;
                // The duration is applied once, and then tracking ends.
                bubble.oncreenTime = _saySeconds;
                _sayKey = null;
            }
            catch { _sayKey = null; }
        }

        /// <summary>
        /// A bubble from the old world can no longer be found, so the pending duration is dropped.
        /// </summary>
        internal static void OnWorldUnloaded() => _sayKey = null;

        static HudIcon StyleIcon(NotifyStyle s) => s switch
        {
            NotifyStyle.Success => HudIcon.Tick,
            NotifyStyle.Warning => HudIcon.QuestionMark,
            NotifyStyle.Error => HudIcon.Cross,
            _ => HudIcon.LightBulb,
        };

        /// <summary>
        /// The game's message colours are preferred. UiColors are used when InterfaceControls is
        /// missing or throws.
        /// </summary>
        static Color StyleColour(NotifyStyle s)
        {
            try
            {
                var ic = InterfaceControls.Instance;
                if (ic != null) return s switch
                {
                    NotifyStyle.Success => ic.messageGreen,
                    NotifyStyle.Warning => ic.messageYellow,
                    NotifyStyle.Error => ic.messageRed,
                    _ => ic.defaultTextColour,
                };
            }
            catch { }
            return s switch
            {
                NotifyStyle.Success => UiColors.Success,
                NotifyStyle.Warning => UiColors.Warning,
                NotifyStyle.Error => UiColors.Error,
                _ => UiColors.Text,
            };
        }

        static InterfaceControls.Icon ToGameIcon(HudIcon icon)
        {
            var name = icon.ToString();
            // This turns the HudIcon name into the game's camel-case form, for example LightBulb
            // to lightBulb. An undefined HudIcon value prints as a number, and IsDefined rejects
            // what that parses to, so it falls back to tickBox.
            name = char.ToLowerInvariant(name[0]) + name.Substring(1);
            return Enum.TryParse<InterfaceControls.Icon>(name, ignoreCase: true, out var g)
                   && Enum.IsDefined(typeof(InterfaceControls.Icon), g)
                ? g
                : InterfaceControls.Icon.tickBox;
        }

        /// <summary>
        /// The one-letter property names are the JSON keys. Renaming them breaks messages between
        /// machines.
        /// </summary>
        sealed class Wire
        {
            public byte k { get; set; }
            public byte s { get; set; }
            public int i { get; set; } = -1;
            public float[] c { get; set; }
            public float d { get; set; }
            public Dictionary<string, string> t { get; set; }
        }
    }
}
