/*
 * Runs a slash-command console for mods. Each command is registered under "modid:name", and the
 * first mod to claim a bare name keeps it. A submitted line is trimmed, capped, split and looked
 * up, then either run locally through the mod's guarded invoke or, for a host-only command on a
 * client without authority, sent as JSON over a channel to the host. The host rate-limits each
 * sender, runs the line again and sends replies back for the client to print. Output is kept in a
 * capped log drawn in an overlay with history, paging and tab completion. Init registers the
 * channel handler, so replies from the host are only received after it runs.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.Json;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.UI;

namespace SodApi
{
    /// <summary>
    /// Slash commands. 'help', 'clear' and 'mods' are built in;
    /// anything else belongs to a mod.
    /// </summary>
    internal static class CommandEngine
    {
        /// <summary>
        /// Send and the handler registered in Init both use this channel name, so host and clients
        /// must use the same one.
        /// </summary>
        private const string Channel = "sodapi.commands";
        /// <summary>
        /// Caps the local line, the text entry's length and remote lines; a remote line over this
        /// length is dropped rather than cut.
        /// </summary>
        private const int MaxLine = 256;
        /// <summary>
        /// Replies are cut to this length both by the host before sending and by the client before
        /// printing.
        /// </summary>
        private const int MaxReply = 1024;
        /// <summary>
        /// Number of log lines shown at once; paging moves by one less, so one line overlaps
        /// between pages.
        /// </summary>
        private const int MaxLog = 14;

        /// <summary>
        /// Keyed by "modid:name" and case-insensitive; this map is also the lock for both
        /// dictionaries.
        /// </summary>
        private static readonly Dictionary<string, ModCommand> FullNames = new Dictionary<string, ModCommand>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Maps a bare name to the command of the first mod that registered it.
        /// </summary>
        private static readonly Dictionary<string, ModCommand> ShortNames = new Dictionary<string, ModCommand>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Host side: the Ticks.Now value of the last accepted line from each remote player id.
        /// </summary>
        private static readonly Dictionary<ushort, double> Rate = new Dictionary<ushort, double>();

        private static OverlayCanvas _ui;
        private static UiLabel _logLabel;
        private static UiLabel _prompt;
        private static UiLabel _hint;
        private static TextEntry _entry;
        /// <summary>
        /// Display lines, already escaped and coloured, capped at 200 with the oldest dropped.
        /// </summary>
        private static readonly List<string> _log = new List<string>();
        private static readonly List<string> _history = new List<string>();
        /// <summary>
        /// Position in _history while browsing with the arrow keys; -1 means not browsing.
        /// </summary>
        private static int _back = -1;
        /// <summary>
        /// Number of lines scrolled back from the newest; 0 keeps the view on the newest output.
        /// </summary>
        private static int _scroll;
        /// <summary>
        /// Set by OnSubmit before running a line; a Close during the command clears it so the
        /// console stays shut.
        /// </summary>
        private static bool _reopen;

        private static LocalizedText T(string en, string ru)
        {
            return new LocalizedText(en, ("Russian", ru));
        }

        internal static void Init()
        {
            KitChannels.On(Channel, OnReceive, Kit.Self);

            // Allowed while typing so the same hotkey can close the console while its text entry
            // has focus.
            HotkeyAllow keep = HotkeyAllow.WhileTyping | HotkeyAllow.InMenus | HotkeyAllow.InPopups;
            Kit.Self.Hotkeys.Register(
                "console", "Ctrl+Shift+BackQuote", T("Open the mod console", "Открыть консоль модов"),
                delegate
                {
                    if (IsOpen)
                    {
                        Close();
                    }
                    else
                    {
                        Open();
                    }
                },
                keep);
            // Keys runs every Update to handle history, paging and Tab while the console is open.
            Kit.Self.Ticks.Update("Console", Keys);

            Kit.Self.Commands.Add("help", T("Lists the commands, or explains one", "Список команд или описание одной"), delegate(CommandContext c)
            {
                if (c.Args.Count > 0)
                {
                    // Find also accepts "modid:name", and commands of disabled mods count as
                    // missing.
                    ModCommand one = Find(c.Arg(0));
                    if (one == null)
                    {
                        c.Fail(string.Format(T("No command '{0}'.", "Команды '{0}' нет.").Resolve(), c.Arg(0)));
                        return;
                    }
                    c.Reply(one.Name + " " + one.UsageHint + "  (" + one.Mod.Name + ")");
                    c.Reply(one.Description);
                    return;
                }
                foreach (ModCommand one in All())
                {
                    // A null description leaves the text after the colon empty.
                    c.Reply(one.Name + " " + one.UsageHint + ": " + one.Description?.Resolve());
                }
            }).Usage("[command]");

            Kit.Self.Commands.Add("clear", T("Clears the console", "Очищает консоль"), delegate(CommandContext _)
            {
                _log.Clear();
                _scroll = 0;
                Redraw();
            });

            Kit.Self.Commands.Add("mods", T("Lists the mods using SOD API", "Список модов на SOD API"), delegate(CommandContext c)
            {
                foreach (ModContext mod in Sod.Mods.Registered)
                {
                    c.Reply(mod.Id + ": " + mod.Name);
                }
            });
        }

        internal static ModCommand Add(ModContext mod, string name, LocalizedText description, Action<CommandContext> run)
        {
            ModCommand command = new ModCommand(mod, name, description, run);
            lock (FullNames)
            {
                // The full name is always overwritten, so a mod registering the same name again
                // replaces its earlier command.
                FullNames[mod.Id + ":" + name] = command;
                ModCommand existing;
                // If mod A adds "spawn" and mod B then adds "spawn", "spawn" runs A's command, B's
                // is reachable only as "B:spawn", and B gets a one-time warning; A registering it
                // again keeps the bare name.
                if (!ShortNames.TryGetValue(name, out existing) || ReferenceEquals(existing.Mod, mod))
                {
                    ShortNames[name] = command;
                }
                else
                {
                    // The shared name stays with whoever registered it first.
                    mod.Log.Once("cmd:" + name, "Commands: '" + name + "' belongs to " + existing.Mod.Name + "; yours is '" + mod.Id + ":" + name + "'.", LogLevel.Warning);
                }
            }
            return command;
        }

        internal static void Remove(ModCommand c)
        {
            lock (FullNames)
            {
                FullNames.Remove(c.Mod.Id + ":" + c.Name);
                ModCommand existing;
                // The bare name is freed only if this exact command holds it; it is not handed to
                // another mod's same-named command, which stays reachable by its full name only.
                if (ShortNames.TryGetValue(c.Name, out existing) && ReferenceEquals(existing, c))
                {
                    ShortNames.Remove(c.Name);
                }
            }
        }

        internal static ModCommand Find(string word)
        {
            if (string.IsNullOrEmpty(word))
            {
                return null;
            }
            lock (FullNames)
            {
                ModCommand one;
                // A word containing ':' is looked up by full name, anything else by bare name.
                if (!(word.IndexOf(':') >= 0 ? FullNames : ShortNames).TryGetValue(word, out one))
                {
                    return null;
                }
                // Commands of a disabled or session-off mod behave as if they were not registered.
                return one.Mod.IsDisabled || one.Mod.IsSessionOff ? null : one;
            }
        }

        internal static List<ModCommand> All()
        {
            List<ModCommand> list;
            lock (FullNames)
            {
                // The snapshot is copied under the lock, then filtered and sorted outside it.
                list = new List<ModCommand>(FullNames.Values);
            }
            list.RemoveAll(delegate(ModCommand c) { return c.Mod.IsDisabled || c.Mod.IsSessionOff; });
            // Sorted by bare name; same-named commands from two mods are both listed.
            list.Sort(delegate(ModCommand a, ModCommand b) { return string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase); });
            return list;
        }

        // The opening of a line becomes the command ('"' keeps spaces together); the rest stays verbatim.
        internal static string[] Split(string line, out string word, out string rest)
        {
            // Example: 'say "hello world" now' gives word "say", args ["hello world", "now"] and
            // rest '"hello world" now'.
            List<string> all = new List<string>();
            StringBuilder piece = new StringBuilder();
            bool quoted = false;
            bool any = false;
            foreach (char c in line)
            {
                if (c == '"')
                {
                    // A quote also marks the piece as present, so "" yields an empty argument.
                    quoted = !quoted;
                    any = true;
                }
                else if (c == ' ' && !quoted)
                {
                    if (any)
                    {
                        all.Add(piece.ToString());
                    }
                    piece.Clear();
                    any = false;
                }
                else
                {
                    piece.Append(c);
                    any = true;
                }
            }
            if (any)
            {
                all.Add(piece.ToString());
            }
            word = all.Count > 0 ? all[0] : "";
            string trimmed = line.TrimStart();
            int sep = trimmed.IndexOf(' ');
            // rest starts after the first raw space, whether or not that space is inside quotes.
            rest = sep >= 0 ? trimmed.Substring(sep + 1).Trim() : "";
            if (all.Count > 0)
            {
                all.RemoveAt(0);
            }
            return all.ToArray();
        }

        internal static void Execute(string line)
        {
            // Commands and the UI are only touched on the main thread, so calls from other threads
            // are posted there.
            if (!MainThreadQueue.IsMain)
            {
                MainThreadQueue.Post(Kit.Self, delegate { Execute(line); });
                return;
            }
            line = (line ?? "").Trim();
            if (line.Length == 0)
            {
                return;
            }
            if (line.Length > MaxLine)
            {
                // An overlong line is cut to MaxLine rather than rejected.
                line = line.Substring(0, MaxLine);
            }
            Print("> " + line, false);

            string word, rest;
            string[] args = Split(line, out word, out rest);
            ModCommand command = Find(word);
            if (command == null)
            {
                Print(string.Format(T("Unknown command '{0}'. Try help.", "Неизвестная команда '{0}'. Попробуйте help.").Resolve(), word), true);
                return;
            }
            // Without authority, a host-only command is either refused or forwarded; its output
            // arrives later through OnReceive.
            if (command.Host && !Sod.Session.IsAuthority)
            {
                if (!command.ClientsAllowed)
                {
                    Print(T("Only the host can run this.", "Это может только хост.").Resolve(), true);
                    return;
                }
                // The whole line is sent, not the parsed arguments; the host splits it again.
                Send(new Msg { L = line }, Net.Abstractions.Target.Host, 0);
                return;
            }
            Run(command, args, rest, PlayerRef.Local, Print);
        }

        private static void Run(ModCommand cmd, string[] args, string rest, PlayerRef player, Action<string, bool> reply)
        {
            CommandContext context = new CommandContext(cmd, args, rest, player, reply);
            // If the guarded invoke reports failure, the caller gets a generic error line.
            if (!cmd.Mod.Site("Command " + cmd.Name).Invoke(cmd.Run, context))
            {
                reply(T("The command failed; see the log.", "Команда не сработала, см. лог.").Resolve(), true);
            }
        }

        private static bool Send(Msg m, Net.Abstractions.Target to, ushort player)
        {
            try
            {
                // Serialization or send exceptions become false; the callers in this class ignore
                // the result.
                return KitChannels.Send(Channel, JsonSerializer.SerializeToUtf8Bytes(m), to, player, true);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// L carries a command line from client to host, R a reply from host to client, and E marks
        /// the reply as an error.
        /// </summary>
        private sealed class Msg
        {
            public string L { get; set; }
            public string R { get; set; }
            public bool E { get; set; }
        }

        private static void OnReceive(PlayerRef from, byte[] data)
        {
            // Oversized payloads over 4096 bytes and the sender's own messages are dropped before
            // any parsing.
            if (data == null || data.Length > 4096 || from.IsLocal)
            {
                return;
            }
            if (!MainThreadQueue.IsMain)
            {
                MainThreadQueue.Post(Kit.Self, delegate { OnReceive(from, data); });
                return;
            }
            Msg m;
            try
            {
                m = JsonSerializer.Deserialize<Msg>(data);
            }
            catch
            {
                return;
            }
            if (m == null)
            {
                return;
            }
            // A non-host only prints replies that come from the host and ignores command lines.
            if (!Sod.Session.IsHost)
            {
                // Answers from the host's commands.
                if (from.IsHost && m.R != null)
                {
                    Print(m.R.Length > MaxReply ? m.R.Substring(0, MaxReply) : m.R, m.E);
                }
                return;
            }
            double now = Ticks.Now;
            double last;
            // The host drops missing or overlong lines and lines arriving under 0.5 after the
            // sender's last accepted one; accepted at 10.0, a line at 10.3 is dropped and one at
            // 10.6 is accepted, since only accepted lines update Rate.
            if (m.L == null || m.L.Length > MaxLine || (Rate.TryGetValue(from.Id, out last) && now - last < 0.5))
            {
                return;
            }
            Rate[from.Id] = now;
            string word, rest;
            string[] args = Split(m.L, out word, out rest);
            ModCommand command = Find(word);
            // Host-only and allowed here; the command decides who may use it.
            if (command == null || !command.Host || !command.ClientsAllowed)
            {
                return;
            }
            // Each reply goes back only to the sender, cut to MaxReply.
            Run(command, args, rest, from, delegate(string text, bool error)
            {
                Send(new Msg { R = text.Length > MaxReply ? text.Substring(0, MaxReply) : text, E = error }, Net.Abstractions.Target.Player, from.Id);
            });
        }

        internal static void Print(string text, bool error)
        {
            if (!MainThreadQueue.IsMain)
            {
                MainThreadQueue.Post(Kit.Self, delegate { Print(text, error); });
                return;
            }
            // Each printed text is also written to Kit.Log when that logger exists.
            Kit.Log?.LogInfo("[Console] " + text);
            // Text is escaped first, then split into lines, so each error line gets its own colour
            // tags.
            foreach (string text2 in Plain(text).Split('\n'))
            {
                _log.Add(error ? "<color=#ff7a70>" + text2 + "</color>" : text2);
            }
            if (_log.Count > 200)
            {
                _log.RemoveRange(0, _log.Count - 200);
            }
            // New output moves the view back to the newest lines.
            _scroll = 0;
            Redraw();
        }

        // Output is markup to TextMeshPro, so anything angle-bracketed in it must be shown literally.
        private static string Plain(string s)
        {
            return (s ?? "").Replace("<", "<noparse><</noparse>");
        }

        internal static bool IsOpen
        {
            // Open means an entry exists and is still active.
            get { return _entry != null && _entry.IsActive; }
        }

        internal static void Open()
        {
            if (IsOpen)
            {
                return;
            }
            if (!MainThreadQueue.IsMain)
            {
                MainThreadQueue.Post(Kit.Self, Open);
                return;
            }
            EnsureUi();
            _ui.Visible = true;
            // History browsing restarts from the newest entry each time the console opens.
            _back = -1;
            _entry = TextEntry.Begin("", OnSubmit, OnCancel, MaxLine, true);
            // Redraws after each change so the prompt and suggestions follow the typing.
            _entry.OnChanged = delegate { Redraw(); };
            Redraw();
        }

        internal static void Close()
        {
            if (!MainThreadQueue.IsMain)
            {
                MainThreadQueue.Post(Kit.Self, Close);
                return;
            }
            _reopen = false;
            // _entry is cleared before Dispose so IsOpen is already false while the entry is being
            // disposed.
            TextEntry entry = _entry;
            _entry = null;
            entry?.Dispose();
            if (_ui != null)
            {
                _ui.Visible = false;
            }
        }

        private static void OnSubmit(string line)
        {
            _entry = null;
            if (!string.IsNullOrWhiteSpace(line))
            {
                // Remove then Add moves a repeated line to the end without duplicates; history [a,
                // b] after submitting a becomes [b, a].
                _history.Remove(line);
                _history.Add(line);
            }
            _reopen = true;
            Execute(line);
            if (_reopen)
            {
                // The console stays up for the next command.
                MainThreadQueue.Post(Kit.Self, Open);
            }
        }

        private static void OnCancel()
        {
            _entry = null;
            if (_ui != null)
            {
                _ui.Visible = false;
            }
        }

        private static void Keys()
        {
            if (!IsOpen)
            {
                return;
            }
            if (Input.GetKeyDown(KeyCode.UpArrow) && _history.Count > 0)
            {
                // Up starts at the newest entry, then steps back and stays at the oldest; with 3
                // entries it gives 2, 1, 0, 0.
                _back = _back < 0 ? _history.Count - 1 : Math.Max(0, _back - 1);
                _entry.Text = _history[_back];
                Redraw();
            }
            else if (Input.GetKeyDown(KeyCode.DownArrow) && _back >= 0)
            {
                // Down past the newest entry stops browsing and empties the entry.
                _back = _back + 1 >= _history.Count ? -1 : _back + 1;
                _entry.Text = _back < 0 ? "" : _history[_back];
                Redraw();
            }
            else if (Input.GetKeyDown(KeyCode.PageUp))
            {
                // PageUp moves back 13 lines, capped so the oldest lines fill the top page; with
                // 30 lines the cap is 16.
                _scroll = Math.Min(_scroll + MaxLog - 1, Math.Max(0, _log.Count - MaxLog));
                Redraw();
            }
            else if (Input.GetKeyDown(KeyCode.PageDown))
            {
                _scroll = Math.Max(0, _scroll - (MaxLog - 1));
                Redraw();
            }
            else if (Input.GetKeyDown(KeyCode.Tab))
            {
                // Tab completes only when exactly one command matches, and adds a space so the
                // next key starts the arguments.
                List<ModCommand> hits = Matches(_entry.Text);
                if (hits.Count == 1)
                {
                    _entry.Text = hits[0].Name + " ";
                    Redraw();
                }
            }
        }

        // Commands that start with what is typed, while nothing beyond the word yet.
        private static List<ModCommand> Matches(string typed)
        {
            List<ModCommand> hits = new List<ModCommand>();
            typed = (typed ?? "").TrimStart();
            // Suggestions stop once a space is typed, and none are given for empty input.
            if (typed.Length == 0 || typed.IndexOf(' ') >= 0)
            {
                return hits;
            }
            // Only enabled commands and their bare names are matched.
            foreach (ModCommand command in All())
            {
                if (command.Name.StartsWith(typed, StringComparison.OrdinalIgnoreCase))
                {
                    hits.Add(command);
                }
            }
            return hits;
        }

        private static void EnsureUi()
        {
            // The overlay is built once, on the first Open, and then shown or hidden through
            // Visible.
            if (_ui != null)
            {
                return;
            }
            _ui = Overlay.Create("console", delegate(OverlayCanvas canvas)
            {
                UiPanel panel = UiLayout.Place(Widgets.Panel(canvas, new Color(0.03f, 0.03f, 0.07f, 0.9f)), UiAnchor.Top, 0, 0, 1100, 420);
                _logLabel = UiLayout.Fill(WidgetFactory.Label(Kit.Self, panel, "", 14, UiAnchor.BottomLeft, true), 14, 10, 14, 78);
                _hint = UiLayout.Place(Widgets.Label(panel, "", 12, UiAnchor.Left), UiAnchor.BottomLeft, 14, 42, 1072, 26);
                _prompt = UiLayout.Place(Widgets.Label(panel, "", 16, UiAnchor.Left), UiAnchor.BottomLeft, 14, 12, 1072, 28);
            }, OverlayLayer.Modal);
            _ui.Show = OverlayVisibility.Always;
        }

        private static void Redraw()
        {
            if (_ui == null)
            {
                return;
            }
            int end = Math.Max(0, _log.Count - _scroll);
            int start = Math.Max(0, end - MaxLog);
            _logLabel.Text = string.Join("\n", _log.GetRange(start, end - start));

            string typed = _entry?.Text ?? "";
            // The typed text is escaped so markup is shown as typed, and "_" marks the cursor.
            _prompt.Text = "> " + Plain(typed) + "_";

            List<ModCommand> hits = Matches(typed);
            StringBuilder suggestions = new StringBuilder();
            // At most 6 suggestions are shown, each as a name and its usage hint.
            for (int i = 0; i < hits.Count && i < 6; i++)
            {
                suggestions.Append(i > 0 ? "   " : "").Append(Plain(hits[i].Name)).Append(' ').Append(Plain(hits[i].UsageHint));
            }
            _hint.Text = suggestions.ToString();
        }
    }
}
