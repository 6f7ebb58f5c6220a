using System;
using System.Collections.Generic;
using UnityEngine;

namespace SodApi
{
    // Reusable work tasks. Each is Action<JobTaskBuilder>.
    // Every task text has an English default plus a Russian translation.
    public static class WorkTasks
    {
        /// <summary>
        /// The Russian text is attached under the language name "Russian"; the English text is the
        /// default.
        /// </summary>
        private static LocalizedText T(string en, string ru) => new LocalizedText(en, ("Russian", ru));

        /// <summary>Deliver a parcel from the shift's workplace to a citizen's residence (or a business).</summary>
        public static Action<JobTaskBuilder> Deliver(ModItem parcel, float maxDistance = 300f, bool toBusiness = false)
        {
            // The parcel is checked when the task is defined, not when a shift runs it.
            if (parcel == null) throw new ArgumentNullException(nameof(parcel));
            return t => t.Quest(q => q
                .Item("parcel", i => i.Custom(parcel).GiveOnStart(false))
                .Place("to", p => { if (toBusiness) p.Business(); else p.Residence(); p.Near("work", maxDistance); })
                .Stage("deliver", s => s
                    .Text(T("Take {parcel} to {to}.", "Отнесите {parcel}: {to}."))
                    .Goal(QuestGoal.Deliver("parcel", "to"))));
        }

        /// <summary>
        /// Carry new boxes from the workplace to a nearby business. The boxes appear at the
        /// workplace when the stage starts; the task ends once the required boxes are BROUGHT
        /// into the target (boxes already lying there do not count).
        /// </summary>
        public static Action<JobTaskBuilder> Carry(int count = 3, string boxPreset = "CardboardBoxMedium",
            float maxDistance = 150f, LocalizedText text = null)
        {
            // The count is kept between 1 and 12 before it reaches the text, the spawn loop and
            // the goal.
            count = Math.Clamp(count, 1, 12);
            return t => t.Quest(q => q
                .Place("to", p => p.Business().Near("work", maxDistance))
                .Stage("carry", s => s
                    .Text(text ?? new LocalizedText(() => string.Format(
                        T("Carry {0} boxes from {{work}} to {{to}}.", "Перенесите коробки ({0} шт.) из {{work}} в {{to}}.").Resolve(),
                        count)))
                    .OnEnter(ctx => { for (int i = 0; i < count; i++) ctx.Spawn(boxPreset, "work", true); })
                    .Goal(QuestGoal.WhenLocal(run => Brought(run, boxPreset, run.Place("to").Id) >= count)
                        .Text(new LocalizedText(() => string.Format(
                            T("Boxes delivered: {0}", "Перенесено: {0}").Resolve(), count))))));
        }

        // Boxes brought in: current count minus the count seen when this run first checked the
        // target (baseline per run+target; the table is cleared once it grows past 200 entries).
        private static readonly Dictionary<string, int> _baseline = new();

        private static readonly (string en, string ru)[] Orders =
        {
            ("Just looking, thanks.", "Просто смотрю, спасибо."),
            ("Do you have this in another size?", "А есть другой размер?"),
            ("A coffee, black.", "Кофе, чёрный."),
            ("Where do I pay?", "Где касса?"),
            ("I'd like to return this.", "Хочу это вернуть."),
            ("Is the manager in?", "Управляющий на месте?"),
            ("Two of those, please.", "Два таких, пожалуйста."),
            ("You're new here, aren't you?", "Вы тут новенький?"),
        };

        private static int Brought(QuestRun run, string preset, int address)
        {
            int now = LyingIn(preset, address);
            string key = $"{run.Id}|{address}";
            // The baseline is the count seen the first time this run checks this address, so boxes
            // already lying there never count. For example, 2 at the first check and 5 later gives
            // 3 brought.
            if (!_baseline.TryGetValue(key, out int baseline)) { _baseline[key] = baseline = now; if (_baseline.Count > 200) _baseline.Clear(); }
            return now - baseline;
        }

        // Objects of the preset lying around the address (not in inventory or in carrier's hand).
        private static int LyingIn(string preset, int address)
        {
            var b = new AddressRef(address).Native;
            // An address that does not resolve counts as zero boxes.
            if (b == null) return 0;
            IntPtr carried = IntPtr.Zero;
            // The box currently carried is excluded, so it only counts once it is set down inside
            // the target. If reading the controller throws, carried stays zero and nothing is
            // excluded.
            try { var co = InteractionController.Instance != null ? InteractionController.Instance.carryingObject : null; if (co != null && co.interactable != null) carried = co.interactable.Pointer; } catch { }
            int n = 0;
            foreach (var it in WorldOps.InteractablesIn(b))
            {
                try
                {
                    // Items in an inventory, the carried item and objects without a preset never
                    // count. An object whose fields throw is skipped by the catch below.
                    if (it == null || it.inInventory != null || it.Pointer == carried || it.preset == null) continue;
                    if (string.Equals(it.preset.name, preset, StringComparison.OrdinalIgnoreCase)) n++;
                }
                catch { }
            }
            return n;
        }

        /// <summary>
        /// Bring freshly spawned boxes into any of the workplace's rooms whose preset name is in
        /// <paramref name="roomPresets"/> (back room etc.). Boxes already lying in those rooms
        /// when the goal is first checked don't count.
        /// Sentence: "Put 3 boxes away in the back room."
        /// </summary>
        public static Action<JobTaskBuilder> CarryToRoom(int count, string boxPreset, params string[] roomPresets)
        {
            count = Math.Clamp(count, 1, 12);
            // A null or empty room list matches no room, so the count stays at zero. Room names
            // are compared without regard to case.
            var rooms = new HashSet<string>(roomPresets ?? Array.Empty<string>(), StringComparer.OrdinalIgnoreCase);
            return t => t.Quest(q => q
                .Stage("carry", s => s
                    .Text(new LocalizedText(() => string.Format(
                        T("Put {0} boxes away in the back room.", "Отнесите коробки ({0} шт.) в подсобку.").Resolve(), count)))
                    .OnEnter(ctx => { for (int i = 0; i < count; i++) ctx.Spawn(boxPreset, "work", true); })
                    .Goal(QuestGoal.WhenLocal(run => BroughtToRooms(run, boxPreset, run.Place("work").Id, rooms) >= count))));
        }

        // Boxes of the preset anywhere in the target rooms of the building, minus this run's
        // baseline (like Brought, but classified through each box's own room).
        private static int BroughtToRooms(QuestRun run, string preset, int address, HashSet<string> rooms)
        {
            var b = new AddressRef(address).Native;
            // If the address does not resolve to a building, nothing counts and no baseline is
            // recorded on this check.
            if (b == null) return 0;
            int n = 0;
            foreach (var it in WorldOps.InteractablesIn(b))
            {
                try
                {
                    if (it == null || it.inInventory != null || it.preset == null ||
                        !string.Equals(it.preset.name, preset, StringComparison.OrdinalIgnoreCase))
                        continue;
                    // Each box is classified by the room of its own node. A box elsewhere in the
                    // building, or with no room, is not counted.
                    var room = it.node?.room;
                    if (room != null && room.preset != null && rooms.Contains(room.preset.name)) n++;
                }
                catch { }
            }
            string key = run.Id + "|rooms";
            // This baseline is keyed by run alone, so a run has one rooms baseline whichever
            // building is checked. It is taken from the first count, so boxes already in the rooms
            // are excluded.
            if (!_baseline.TryGetValue(key, out int baseline)) _baseline[key] = baseline = n;
            return n - baseline;
        }

        /// <summary>
        /// Use objects at the workplace <paramref name="count"/> times with a modded action; each
        /// object counts once per task and completes the next goal. <paramref name="presets"/>
        /// restricts which presets count. <paramref name="seconds"/> > 0 makes it a timed action
        /// that completes the goal when it finishes, otherwise it completes at once.
        /// </summary>
        public static Action<JobTaskBuilder> Service(LocalizedText label, double seconds, int count, params string[] presets)
        {
            // Between 1 and 10 goals, named s0 to s9.
            count = Math.Clamp(count, 1, 10);
            var set = new HashSet<string>(presets ?? Array.Empty<string>(), StringComparer.OrdinalIgnoreCase);
            return t =>
            {
                var def = t.T;
                var done = new Dictionary<string, HashSet<int>>();
                var act = Sod.Content.Action(def.Job.Mod, "work-" + def.Job.Id + "-" + def.Id + "-use", label)
                    .Targets(ActionTargets.Furniture | ActionTargets.Items | ActionTargets.Other)
                    .When(x =>
                    {
                        var w = Sod.Work.Of();
                        // The action is offered only on a shift whose current task is this exact
                        // definition of this exact job, and only while that task is active.
                        if (w == null || !w.OnShift || w.TaskId != def.Id || !ReferenceEquals(w.Job, def.Job)) return false;
                        if (w.Task == null || !w.Task.IsActive) return false;
                        if (x.Address.Id != w.Workplace.Id) return false;
                        // An empty preset set means objects of any preset count.
                        if (set.Count > 0 && !set.Contains(x.PresetName)) return false;
                        // The used set is keyed by task id. An object already used in this task is
                        // no longer offered, but it is offered again in a later task.
                        return !done.TryGetValue(w.Task.Id, out var used) || !used.Contains(x.Item.Id);
                    });
                Action<ActionContext> complete = ctx =>
                {
                    var w = Sod.Work.Of();
                    if (w?.Task == null) return;
                    if (!done.TryGetValue(w.Task.Id, out var used)) done[w.Task.Id] = used = new HashSet<int>();
                    // Using the same object twice in one task returns here without completing
                    // another goal.
                    if (!used.Add(ctx.Item.Id)) return;
                    // Goals complete in order of first use. The first object completes s0 and the
                    // second completes s1, regardless of which goal the object would seem to
                    // belong to.
                    w.Task.CompleteGoal("s" + (used.Count - 1));
                };
                // With seconds greater than 0, the goal completes when the timed action finishes.
                // Otherwise it completes as soon as the action executes.
                if (seconds > 0) act.Long(seconds).OnCompleted(complete); else act.OnExecute(complete);
                t.Quest(q => q.Stage("service", s =>
                {
                    s.Text(new LocalizedText(() => string.Format(T("{0} at {{work}}: {1}.", "{0} в {{work}}: {1} шт.").Resolve(), label.Resolve(), count)));
                    for (int i = 0; i < count; i++)
                    {
                        // A for-loop variable is shared across iterations, so each goal text
                        // captures its own copy. The texts read "label 1", "label 2", and so on.
                        int n = i + 1;
                        s.Goal(QuestGoal.Manual("s" + i).Text(new LocalizedText(() => label.Resolve() + " " + n)));
                    }
                }));
            };
        }

        /// <summary>
        /// Tidy up: when the stage starts, <paramref name="count"/> marked objects looking like
        /// <paramref name="look"/> are spawned onto furniture of the workplace (tables by default),
        /// each with a glow. Using a marked object completes one goal and removes its spot.
        /// </summary>
        public static Action<JobTaskBuilder> Surfaces(LocalizedText label, LocalizedText mark, double seconds,
            int count, string look = "DirtyNapkinFlat", params string[] furniture)
        {
            // With no furniture words given, marks go on tables. Mop passes null instead, which
            // switches spawning to rooms.
            var words = furniture != null && furniture.Length > 0 ? furniture : new[] { "Table" };
            return t => Marked(t, label, mark, look, seconds, count, words, new Color(1f, 0.82f, 0.3f), null);
        }

        /// <summary>
        /// Mop rooms: like <see cref="Surfaces"/>, but the marked objects are spawned in the
        /// workplace's rooms, and using one requests a mop of the room it stands in.
        /// </summary>
        public static Action<JobTaskBuilder> Mop(LocalizedText label, LocalizedText mark, double seconds,
            int rooms, string look = "MopBucket")
        {
            return t => Marked(t, label, mark, look, seconds, rooms, null, new Color(0.4f, 0.85f, 1f, 1f),
                ctx =>
                {
                    // A mark with no room still completes its goal; only the mop request is
                    // skipped.
                    var room = ctx.Native?.node?.room;
                    if (room != null) WorkEngine.Request(Kit.Self, "mop", PlayerRef.Local, null, RoomRef.From(room).Id);
                });
        }

        // Shared body for Surfaces/Mop: a mark item and its spot kind, an action on the marks that
        // completes one goal per object, and a stage that spawns the marks on entry.
        private static void Marked(JobTaskBuilder t, LocalizedText label, LocalizedText mark, string look,
            double seconds, int wanted, string[] furniture, Color glow, Action<ActionContext> done)
        {
            // Between 1 and 10 marks and goals, whatever the caller asks for.
            int count = Math.Clamp(wanted, 1, 10);
            var def = t.T;
            var mod = def.Job.Mod;
            var item = Sod.Content.Item(mod, "work-" + def.Job.Id + "-" + def.Id + "-mark", mark, i => i.Like(look));
            WorkSpots.Declare(def, new SpotKind { Preset = item.PresetName, Furniture = furniture, Glow = glow });
            var done0 = new Dictionary<string, HashSet<int>>();
            var act = Sod.Content.Action(mod, "work-" + def.Job.Id + "-" + def.Id + "-use", label)
                .Targets(ActionTargets.Furniture | ActionTargets.Items | ActionTargets.Other)
                .When(x =>
                {
                    var w = Sod.Work.Of();
                    if (w == null || !w.OnShift || w.TaskId != def.Id || !ReferenceEquals(w.Job, def.Job)) return false;
                    if (w.Task == null || !w.Task.IsActive) return false;
                    if (x.Address.Id != w.Workplace.Id) return false;
                    if (!string.Equals(x.PresetName, item.PresetName, StringComparison.OrdinalIgnoreCase)) return false;
                    // Only the spawned mark items qualify. Each counts once per task.
                    return !done0.TryGetValue(w.Task.Id, out var used) || !used.Contains(x.Item.Id);
                });
            Action<ActionContext> complete = ctx =>
            {
                var w = Sod.Work.Of();
                if (w?.Task == null) return;
                if (!done0.TryGetValue(w.Task.Id, out var used)) done0[w.Task.Id] = used = new HashSet<int>();
                if (!used.Add(ctx.Item.Id)) return;
                // The extra callback runs before the spot is removed and before the goal
                // completes. This way the mop request still sees the object's room.
                done?.Invoke(ctx);
                WorkSpots.Done(ctx.Native);
                w.Task.CompleteGoal("s" + (used.Count - 1));
            };
            if (seconds > 0) act.Long(seconds).OnCompleted(complete); else act.OnExecute(complete);
            t.Quest(q => q.Stage("service", s =>
            {
                s.Text(new LocalizedText(() => string.Format(T("{0} at {{work}}: {1}.", "{0} в {{work}}: {1} шт.").Resolve(), label.Resolve(), count)));
                s.OnEnter(ctx =>
                {
                    // Nothing placed fails the task; goals beyond what was placed complete right away.
                    int placed = furniture != null
                        ? WorkSpots.SpawnOnFurniture(ctx, item, furniture, count)
                        : WorkSpots.SpawnInRooms(ctx, item, count);
                    // If nothing is placed, the task fails immediately and no goal is completed.
                    if (placed == 0) { ctx.Fail("Nothing to do here"); return; }
                    // Goals past the number placed complete at once. For example, with count 4 and
                    // 2 placed, s2 and s3 are completed here.
                    for (int i = placed; i < count; i++) ctx.CompleteGoal("s" + i);
                });
                for (int i = 0; i < count; i++)
                {
                    int n = i + 1;
                    s.Goal(QuestGoal.Manual("s" + i).Text(new LocalizedText(() => label.Resolve() + " " + n)));
                }
            }));
        }

        /// <summary>Visit N buildings around the workplace, then report back: a patrol or an inspection round.</summary>
        public static Action<JobTaskBuilder> Patrol(int points = 3, float radius = 120f)
        {
            points = Math.Clamp(points, 1, 6);
            return t => t.Quest(q =>
            {
                for (int i = 0; i < points; i++)
                {
                    var idx = i;
                    // The patrol points are separate places, each a building within the radius of
                    // the workplace.
                    q.Place("p" + idx, p => p.Near("work", radius).Building());
                }
                for (int i = 0; i < points; i++)
                {
                    // The triple braces yield a literal placeholder. With role "p0", the text
                    // becomes "Patrol: check {p0}.", which the quest fills with place p0.
                    var role = "p" + i;
                    q.Stage("go" + i, s => s
                        .Text(T($"Patrol: check {{{role}}}.", $"Обход: проверьте {{{role}}}."))
                        .Goal(QuestGoal.GoTo(role)));
                }
                // The last stage brings the player back to the workplace after every point has
                // been visited.
                q.Stage("back", s => s.Text(T("Report back at {work}.", "Вернитесь в {work}.")).Goal(QuestGoal.GoTo("work")));
            });
        }

        /// <summary>Serve customers near the workplace: each is asked and answers with a random order.</summary>
        public static Action<JobTaskBuilder> Customers(int count = 2, float radius = 25f, LocalizedText greeting = null)
        {
            count = Math.Clamp(count, 1, 5);
            var rng = new System.Random();
            return t => t.Quest(q =>
            {
                for (int i = 0; i < count; i++)
                    q.Citizen("c" + i, c => c.Near("work", radius).Where(x => !x.IsAtWork));
                q.Stage("serve", s =>
                {
                    s.Text(T("Serve the customers at {work}: {c0} and the others.", "Обслужите посетителей в {work}: {c0} и других."));
                    for (int i = 0; i < count; i++)
                    {
                        // Each customer's order is drawn independently, so two customers may get
                        // the same line.
                        var o = Orders[rng.Next(Orders.Length)];
                        s.Goal(QuestGoal.Ask("c" + i,
                            greeting ?? T("Can I help you?", "Чем могу помочь?"),
                            new LocalizedText(o.en, ("Russian", o.ru))));
                    }
                });
            });
        }

        /// <summary>Stay at the workplace for a duration (keep watch).</summary>
        public static Action<JobTaskBuilder> Guard(GameSpan duration)
            => t => t.Quest(q => q.Stage("guard", s => s
                .Text(T("Keep watch at {work}.", "Дежурство в {work}."))
                .Goal(QuestGoal.Stay("work", duration))));

        /// <summary>
        /// Desk work on a shift at the workplace's computer terminal.
        /// <paramref name="rounds"/> = how many rounds of work to do (1 to 20).
        /// </summary>
        public static Action<JobTaskBuilder> Computer(WorkPcTask kind, int rounds = 5)
            => t =>
            {
                t.T.Pc = kind;
                // Rounds are kept between 1 and 20.
                t.T.PcRounds = Math.Clamp(rounds, 1, 20);
                PcStage(t);
            };

        /// <summary>
        /// Desk work on a custom computer screen: <paramref name="build"/> fills the screen and
        /// calls the given action when the work is done.
        /// </summary>
        public static Action<JobTaskBuilder> Computer(Action<ComputerScreen, Action> build)
        {
            // The check happens at definition time, so a missing builder fails early.
            if (build == null) throw new ArgumentNullException(nameof(build));
            return t =>
            {
                t.T.Pc = WorkPcTask.Custom;
                t.T.PcCustom = build;
                PcStage(t);
            };
        }

        /// <summary>
        /// Both Computer overloads share this single manual goal "pc". The terminal work decides
        /// when to complete it.
        /// </summary>
        private static void PcStage(JobTaskBuilder t)
            => t.Quest(q => q.Stage("pc", s => s
                .Text(T("Do the paperwork on a computer at {work} (Work terminal).", "Сделайте работу на компьютере в {work} (Рабочий терминал)."))
                .Goal(QuestGoal.Manual("pc").Text(T("Work done at the terminal", "Работа на терминале")))));
    }
}
