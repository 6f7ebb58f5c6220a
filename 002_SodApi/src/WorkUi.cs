/*
 * Adds the work interface on top of the Sod work system: world actions to clock in, clock out and
 * take a break at the player's workplace, a hiring dialog line, a jobs-board computer app, and a
 * work-terminal app that runs the current task's computer minigame. A HUD panel is refreshed by a
 * periodic tick, and the same tick calls Access, which grants or removes the workplace key and
 * updates the flag that the registered trespass rule reads. Every check asks Sod.Work.Of for the
 * local player's current employment, so nothing is cached except the keyed address, the staff flag
 * and the rule handle. Each minigame counts correct answers up to the task's rounds and then calls
 * the done callback that Terminal builds.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace SodApi;

/// <summary>
/// The shift surface: clock in / out at the workplace, the take-a-break action, the hiring dialog
/// line, the jobs board and the work terminal, and the small HUD with the shift timer. Plain UI,
/// nothing to look at, kept apart from the engine.
/// </summary>
internal static class WorkUi
{
    /// <summary>
    /// One shared generator feeds every minigame: form codes, documents, sales, letter lines and
    /// invoices.
    /// </summary>
    static readonly System.Random _rng = new();
    // Whether the player counts as staff: remembered so the trespass rule is one delegate, not a
    // closure allocated per frame.
    static UiPanel? _panel;
    /// <summary>
    /// Address id of the workplace whose key the player currently holds; 0 means no key is held.
    /// Access compares it with the wanted id to decide whether to swap keys.
    /// </summary>
    static int _keyed;
    /// <summary>
    /// Set by Access each tick and read by Staff, so the trespass rule itself does no work lookups.
    /// </summary>
    static bool _staffNow;
    /// <summary>
    /// Handle returned when the trespass rule is registered; it is only used as a marker so the
    /// rule is added once.
    /// </summary>
    static System.IDisposable? _staffRule;

    /// <summary>
    /// English is the default text and Russian is the variant keyed "Russian"; every player-facing
    /// string in this class goes through here.
    /// </summary>
    static LocalizedText T(string en, string ru) => new(en, ("Russian", ru));

    internal static void Install()
    {
        var self = Kit.Self;

        // The HUD overlay is built once, when the main menu first becomes ready.
        Sod.Game.MainMenuReady.Once(self, _ => Hud());

        Sod.Content.Action(self, "work.clock", T("Start shift", "Начать смену"))
            .Text(_ => Sod.Work.Of(new PlayerRef())?.OnShift == true
                ? T("End shift", "Закончить смену")
                : T("Start shift", "Начать смену"))
            .When(t =>
            {
                var w = Sod.Work.Of(new PlayerRef());
                // The action shows only on an object whose address is the player's own workplace;
                // an unemployed player never sees it.
                if (w is null || t.Address.Id != w.Workplace.Id) return false;
                // On shift it always shows, so the player can clock out; off shift it shows only
                // while WorkEngine allows clocking in at the current minute.
                return w.OnShift || WorkEngine.CanClockIn(w.Job, Sod.Time.Now.AbsoluteMinute, out _);
            })
            .Targets(ActionTargets.Furniture | ActionTargets.Doors | ActionTargets.Other)
            .Priority(-5)
            .OnExecute(ctx =>
            {
                var w = Sod.Work.Of(new PlayerRef());
                if (w is null) return;
                // OnShift is read again at execution, so the choice follows the state at the
                // moment of the click, not the state when the menu opened.
                if (w.OnShift) Sod.Work.ClockOut(new PlayerRef());
                else Sod.Work.ClockIn(new PlayerRef());
            });

        Sod.Content.Action(self, "work.break", T("Take a break", "Перерыв"))
            .Targets(ActionTargets.Furniture | ActionTargets.Other)
            .When(t =>
            {
                var w = Sod.Work.Of(new PlayerRef());
                // Breaks are only offered on shift, while not already on a break, with breaks
                // remaining and no task running; the same workplace-address rule as clocking
                // applies.
                return w is { OnShift: true, OnBreak: false, BreaksLeft: > 0, Task: null }
                    && t.Address.Id == w!.Workplace.Id;
            })
            .Priority(-6)
            .OnExecute(_ => Sod.Work.TakeBreak(new PlayerRef()));

        Sod.Content.Dialog(self, "work.ask", T("Are you hiring?", "Вам нужны работники?"))
            .AtWork()
            .When(t => Hiring(t.Workplace).Count > 0)
            .OnChosen(ctx =>
            {
                var jobs = Hiring(ctx.Workplace);
                var place = ctx.Workplace;
                // With a single job the NPC describes it directly; for example, pay 12 and hours
                // "9–17" would read "We need a Clerk. 12 cr an hour, shift 9–17". A job's own
                // HireReplyValue replaces that text.
                if (jobs.Count == 1)
                {
                    var j = jobs[0];
                    ctx.Reply(j.HireReplyValue
                        ?? new LocalizedText(() => string.Format(
                            T("We need a {0}. {1} cr an hour, shift {2}. Start whenever.",
                              "Нужен {0}. {1} кр. в час, смена {2}. Можете начинать.").Resolve(),
                            j.Title.Resolve(), j.PayValue, WorkEngine.Hours(j))));
                    // Hiring is deferred through ctx.Then so it runs after the reply, not before
                    // it is shown.
                    ctx.Then(() => j.Hire(PlayerRef.Local, place));
                    return;
                }
                ctx.Reply(T("Pick what suits you.", "Выбирайте, что подходит."));
                ctx.Then(() =>
                {
                    // One extra slot holds "Not now", which always sits at index jobs.Count.
                    var labels = new LocalizedText[jobs.Count + 1];
                    for (int i = 0; i < jobs.Count; i++)
                    {
                        var j = jobs[i];
                        labels[i] = new LocalizedText(() =>
                            $"{j.Title.Resolve()} · {j.PayValue}/h · {WorkEngine.Hours(j)}");
                    }
                    labels[jobs.Count] = T("Not now", "Не сейчас");
                    Sod.Hud.Popup(T("Jobs", "Работа"), place.Name, labels,
                        i => { if (i >= 0 && i < jobs.Count) jobs[i].Hire(PlayerRef.Local, place); });
                });
            });

        Sod.Content.ComputerApp(self, "work.board", T("Jobs", "Работа"), b => b
            .IconLike("VMail").OnOpen(Board));

        Sod.Content.ComputerApp(self, "work.terminal", T("Work terminal", "Рабочий терминал"), b => b
            .Where(c =>
            {
                var w = Sod.Work.Of(new PlayerRef());
                // The terminal app appears only on computers at the player's current workplace.
                return w is not null && c.Address.Id == w.Workplace.Id;
            })
            .IconLike("VMail").OnOpen(Terminal));
    }

    /// <summary>Jobs a place hires for through the dialog, the player not already working there in it.</summary>
    static List<ModJob> Hiring(AddressRef place)
    {
        var list = new List<ModJob>();
        // A place with no native object yields an empty list, so the dialog line stays hidden.
        var nat = place.Native;
        if (nat == null) return list;
        var player = Sod.Work.Of(new PlayerRef());
        foreach (var job in Sod.Work.Jobs)
        {
            // A job must allow dialog hiring and belong to a mod that is neither disabled nor
            // switched off for the session.
            if ((job.HiringValue & JobHiring.Dialog) == 0 || job.Mod.IsDisabled || job.Mod.IsSessionOff) continue;
            if (!WorkEngine.Fits(job, nat)) continue;
            // The job the player already holds at this same place is skipped; the same job at
            // another place still counts.
            if (player is not null && ReferenceEquals(player.Job, job) && player.Workplace.Id == place.Id) continue;
            list.Add(job);
        }
        return list;
    }

    // ------------------------------------------- hud and access ---

    static void Hud()
    {
        Overlay.Create("work", c =>
        {
            // A dark, mostly opaque 360 by 58 panel is anchored bottom-left, 20 across and 120 up.
            _panel = UiLayout.Place(Widgets.Panel(c, new Color(0.05f, 0.04f, 0.09f, 0.72f)),
                UiAnchor.BottomLeft, 20, 120, 360, 58);
            // The label text is the Line method itself, and AutoRefresh = 1 makes it re-read as
            // the shift timer changes.
            UiLayout.Fill(Widgets.Label(_panel, new LocalizedText(Line), 15, UiAnchor.Left),
                    10, 6, 10, 6).AutoRefresh = 1;
            // The panel starts hidden; the tick below shows it only when the world is ready and
            // the player has a job.
            _panel.Visible = false;
        }).Show = OverlayVisibility.InWorld;

        Kit.Self.Ticks.Every(1, "Work HUD", () =>
        {
            try
            {
                // Show/Hide per panel, not the whole canvas.
                if (_panel is not null) _panel.Visible = GameState.WorldReady && Sod.Work.Of(new PlayerRef()) is not null;
                // Key and trespass state are kept up to date on the same tick as the HUD.
                Access();
            }
            catch { }
        });
    }

    /// <summary>
    /// Keeps the player in staff: a key while employed at a staff job, so the company doors are
    /// theirs; and the trespass exemption while on shift, while the shift can start or while the
    /// place is open, so losing the job lifts it all. Crime scenes and detention keep the game's
    /// own verdict.
    /// </summary>
    static void Access()
    {
        // Outside the world the held key and staff flag are forgotten, so after loading an
        // employed player gets the key added again.
        if (!GameState.WorldReady) { _keyed = 0; _staffNow = false; return; }
        var w = Sod.Work.Of(new PlayerRef());
        // Only jobs marked StaffOn want a key; the wanted value is the workplace id, or 0 for
        // none.
        int want = w is { Job.StaffOn: true } ? w.Workplace.Id : 0;
        if (want != _keyed)
        {
            // The old key is removed before the new one is added, so changing workplace never
            // leaves two keys held.
            if (_keyed != 0) PlayerImpl.RemoveKey(new AddressRef(_keyed).Native);
            if (want != 0) PlayerImpl.AddKey(w!.Workplace.Native, false);
            _keyed = want;
            // Built once, on the first keyed job: without one the engine evaluates nothing extra.
            _staffRule ??= RulesEngine.AddTrespass(Kit.Self, Staff);
        }
        // Staff status needs a held key and then one of three things: being on shift, being within
        // clock-in time, or the place's company being open for business.
        _staffNow = want != 0 && (w!.OnShift || WorkEngine.CanClockIn(w.Job, Sod.Time.Now.AbsoluteMinute, out _)
            || w.Workplace.Native?.company is { openForBusinessActual: true });
    }

    static bool? Staff(TrespassInfo t)
    {
        // Returning null leaves the game's own decision in place. The rule only steps in when the
        // game would flag trespass, the address is the keyed workplace and the player counts as
        // staff.
        if (!_staffNow || !t.GameSays || t.Address.Id != _keyed) return null;
        var loc = t.NativeRoom?.gameLocation;
        // Without a known location, at a crime scene or while detained, the game's verdict stands.
        if (loc == null || loc.isCrimeScene || StatusController.Instance.GetCurrentDetainedStatus()) return null;
        // False overrides the game and marks the player as not trespassing.
        return false;
    }

    static string Line()
    {
        var w = Sod.Work.Of(new PlayerRef());
        // An unemployed player gets an empty string; the panel is hidden then anyway.
        if (w is null) return "";
        var now = Sod.Time.Now;
        // On shift the window is taken from the clock-in minute, so the countdown follows the
        // shift actually started; otherwise it is taken from now, which gives the next or current
        // window.
        var (from, to) = WorkEngine.Window(w.Job, w.OnShift ? w.ShiftStart.AbsoluteMinute : now.AbsoluteMinute);
        var sb = new StringBuilder();
        sb.Append("<b>").Append(w.Job.Title.Resolve()).Append("</b> · ")
          .Append(w.RankName?.Resolve()).Append(" · ").Append(w.Workplace.Name);
        sb.Append('\n');
        if (w.OnShift && w.OnBreak) sb.Append(T("On a break", "Перерыв").Resolve());
        else if (w.OnShift)
        {
            // Clamped at 0 so an overrun shift reads 0:00 rather than a negative time; 95 minutes
            // left shows as "1:35".
            long left = Math.Max(0, to - now.AbsoluteMinute);
            sb.Append(string.Format(T("On shift · {0}:{1:00} left · {2} cr · tasks {3}",
                "На смене · осталось {0}:{1:00} · {2} кр. · заданий {3}").Resolve(),
                left / 60, left % 60, w.ShiftTaskPay, w.ShiftTasks));
        }
        else if (now.AbsoluteMinute < from - 60)
            sb.Append(string.Format(T("Shift {0} · in {1} h", "Смена {0} · через {1} ч").Resolve(),
                WorkEngine.Hours(w.Job), (from - now.AbsoluteMinute + 59) / 60));
        // Inside the window but not clocked in: once past its start, say so.
        else if (now.AbsoluteMinute < to)
            sb.Append(now.AbsoluteMinute > from
                ? T("<color=#FF8A8A>Your shift has started!</color>", "<color=#FF8A8A>Смена уже идёт!</color>").Resolve()
                : string.Format(T("Shift {0} · clock in at work", "Смена {0} · отметьтесь на работе").Resolve(),
                    WorkEngine.Hours(w.Job)));
        else sb.Append(string.Format(T("Shift {0} · tomorrow", "Смена {0} · завтра").Resolve(),
            WorkEngine.Hours(w.Job)));
        return sb.ToString();
    }

    // ------------------------------------------- computer apps ---

    static void Board(ComputerScreen s)
    {
        // Only jobs with board hiring from active mods are listed; the player's own job is
        // described separately above the list.
        var panel = s.Window(T("Jobs", "Работа"), true).Content;
        var jobs = new List<ModJob>();
        foreach (var job in Sod.Work.Jobs)
            if ((job.HiringValue & JobHiring.Board) != 0 && !job.Mod.IsDisabled && !job.Mod.IsSessionOff) jobs.Add(job);
        var mine = Sod.Work.Of(new PlayerRef());
        panel.Label(mine != null
            ? new LocalizedText(() => string.Format(
                T("Your job: {0}, {1} · {2} · earned {3} cr · shifts {4} · tasks {5} · best shift {6} cr · strikes {7}",
                  "Ваша работа: {0}, {1} · {2} · заработано {3} кр. · смен {4} · заданий {5} · лучшая смена {6} кр. · прогулов {7}").Resolve(),
                mine.Job.Title.Resolve(), mine.RankName?.Resolve(), mine.Workplace.Name, mine.Earned,
                mine.ShiftsWorked, mine.TasksDone, mine.BestShift, mine.Strikes))
            : T("You have no job.", "У вас нет работы."),
            0, 0.92f, .75f, .08f, 8, TMPro.TextAlignmentOptions.MidlineLeft);
        // Quitting closes the screen at once instead of redrawing the board.
        if (mine != null) panel.Button(T("Quit", "Уволиться"), () =>
        {
            mine.Job.Quit(new PlayerRef());
            s.Close();
        }, .77f, .92f, .23f, .075f, 8);

        // With nothing posted, the job summary and Quit button still show above the message.
        if (jobs.Count == 0) { panel.Text(T("No jobs posted.", "Вакансий нет."), 0, .4f, 1, .2f, 8); return; }

        var list = panel.List(0, 0, .36f, .9f, .09f, 8);
        var detail = panel.Panel(.38f, 0, .62f, .9f);
        // Rebuilds the right-hand pane for one job each time a list entry is picked.
        void Detail(ModJob j)
        {
            detail.Clear();
            var sb = new StringBuilder();
            sb.Append(j.Description?.Resolve() ?? "").Append("\n\n");
            sb.Append(string.Format(T("Pay: {0} cr an hour + tasks\nShift: {1}", "Оплата: {0} кр. в час + задания\nСмена: {1}").Resolve(),
                j.PayValue, WorkEngine.Hours(j)));
            // Ranks are listed only when there is more than one, joined by arrows in list order,
            // for example "Junior → Senior".
            if (j.RankList.Count > 1)
            {
                sb.Append('\n').Append(T("Ranks: ", "Ранги: ").Resolve());
                for (int i = 0; i < j.RankList.Count; i++) sb.Append(i > 0 ? " → " : "").Append(j.RankList[i].Name.Resolve());
            }
            detail.Text(new LocalizedText(sb.ToString()), .03f, .45f, .94f, .53f, 8);
            // The workplace list is asked for with a limit of 4; each Apply button sits 0.1 lower
            // than the last, so four rows run from .33 down to .03.
            var places = j.Workplaces(PlayerRef.Local, 4);
            if (places.Count == 0) { detail.Text(T("No workplace nearby.", "Рядом нет мест."), .03f, .3f, .94f, .1f, 8); return; }
            for (int i = 0; i < places.Count; i++)
            {
                var place = places[i];
                detail.Button(new LocalizedText(() => string.Format(T("Apply: {0}", "Устроиться: {0}").Resolve(), place.Name)),
                    () => { j.Hire(PlayerRef.Local, place); s.Close(); }, .03f, .33f - i * .1f, .94f, .085f, 8);
            }
        }
        // Each entry holds its own job so the label reads at its own row every frame: a shared
        // captured variable would show the same (the last) job on all of them.
        foreach (var job in jobs)
            list.Add(new LocalizedText(() => $"{job.Title.Resolve()} · {job.PayValue}/h"), () => Detail(job));
        // The first job is shown before any click, so the pane is never empty.
        Detail(jobs[0]);
    }

    static void Terminal(ComputerScreen s)
    {
        var panel = s.Window(T("Work terminal", "Рабочий терминал"), true).Content;
        var w = Sod.Work.Of(new PlayerRef());
        // The job's computer task is a task with Pc set: PcRounds for its size, PcCustom for
        // the surface itself.
        JobTaskDef? step = null;
        // The task definition is looked up by the player's current task id; if several share the
        // id, the last one wins.
        if (w?.TaskId != null)
            foreach (var st in w.Job.TaskList)
                if (st.Id == w.TaskId) step = st;
        // The minigame runs only for an active, unfinished task on shift whose definition has a
        // computer kind; anything else shows a message instead.
        if (w is null || !w.OnShift || step is null || step.Pc == WorkPcTask.None || w.Task is null || w.Task.IsEnded)
        {
            // The message tells an on-shift player that there is no computer work, and anyone else
            // to clock in first.
            panel.Text(w is { OnShift: true } ? T("No computer work right now.", "Сейчас работы на компьютере нет.") : T("Clock in first.", "Сначала начните смену."),
                0, .4f, 1, .2f, 8);
            return;
        }
        var run = w.Task;
        // The shared completion callback marks the task's "pc" goal and plays the success sound;
        // each minigame calls it once, after its last round.
        Action done = () =>
        {
            run.CompleteGoal("pc");
            s.Sound("success");
        };
        switch (step.Pc)
        {
            case WorkPcTask.Custom:
                // A custom task gets the whole screen rather than the content panel and draws its
                // own interface.
                step.PcCustom?.Invoke(s, done);
                return;
            case WorkPcTask.DataEntry: DataEntry(panel, step.PcRounds, done); break;
            case WorkPcTask.Sorting: Sorting(panel, step.PcRounds, done); break;
            case WorkPcTask.Invoices: Invoices(panel, step.PcRounds, done); break;
            case WorkPcTask.Register: Register(panel, step.PcRounds, done); break;
            case WorkPcTask.Typing: Typing(panel, step.PcRounds, done); break;
        }
    }

    // ------------------------------------------- computer tasks ---

    static string Code()
    {
        // A form code is three letters from this set, a dash and four digits, such as "KMR-0472".
        const string L = "ABCDEFGHJKLMNPRSTUVWXYZ";
        var sb = new StringBuilder();
        for (int i = 0; i < 3; i++) sb.Append(L[_rng.Next(L.Length)]);
        sb.Append('-');
        for (int i = 0; i < 4; i++) sb.Append((char)('0' + _rng.Next(10)));
        return sb.ToString();
    }

    static void DataEntry(PcPanel c, int rounds, Action done)
    {
        // Counts correctly entered codes; the progress label reads it each time it is shown.
        int n = 0;
        c.Label(T("Enter the form numbers into the register.", "Внесите номера бланков в реестр."), 0, .86f, 1, .1f, 9, TMPro.TextAlignmentOptions.MidlineLeft);
        var code = Code();
        var shown = c.Label(new LocalizedText(code), .1f, .55f, .8f, .2f, 22, TMPro.TextAlignmentOptions.Center);
        var prog = c.Label("", 0, 0, 1, .08f, 8, TMPro.TextAlignmentOptions.MidlineLeft);
        void Show() => prog.Text = new LocalizedText(() => string.Format(T("Done {0} of {1}", "Готово {0} из {1}").Resolve(), n, rounds));
        Show();
        PcTextField? field = null;
        // The field is declared first so the submit handler can clear and refocus the very field
        // it belongs to.
        field = c.TextField("", T("Type the number, then Enter", "Наберите номер и Enter"), v =>
        {
            // Matching ignores surrounding spaces and letter case, so "kmr-0472 " counts.
            if (string.Equals(v.Trim(), code, StringComparison.OrdinalIgnoreCase))
            {
                n++;
                Show();
                // On the last round the handler returns before clearing the field, leaving the
                // final entry visible.
                if (n >= rounds) { shown.Text = T("All entered.", "Всё внесено."); done(); return; }
                else { code = Code(); shown.Text = new LocalizedText(code); }
            }
            else shown.Color = PcColors.Error;
            // After every other submission the field is emptied and refocused for the next code.
            field!.Value = "";
            field.Focus();
        }, .15f, .3f, .7f, .12f, 10);
        field.Focus();
    }

    // Folders a document can be filed into, by name in both tongues.
    static readonly (string En, string Ru)[] Folders =
    {
        ("Accounts", "Бухгалтерия"), ("Staff", "Кадры"), ("Stock", "Склад"),
    };
    // A document: its name and the id of the folder it goes into.
    static readonly (string En, string Ru, int Folder)[] Docs =
    {
        ("Electricity bill", "Счёт за электричество", 0), ("Supplier invoice", "Счёт поставщика", 0),
        ("Tax notice", "Налоговое уведомление", 0), ("Bank statement", "Выписка из банка", 0),
        ("Holiday request", "Заявление на отпуск", 1), ("Sick note", "Больничный", 1),
        ("CV of an applicant", "Резюме соискателя", 1), ("Timesheet", "Табель", 1),
        ("Delivery note", "Накладная", 2), ("Inventory list", "Опись товара", 2),
        ("Return slip", "Акт возврата", 2), ("Order form", "Бланк заказа", 2),
    };

    static void Sorting(PcPanel c, int rounds, Action done)
    {
        // cur indexes Docs; each document's Folder value indexes Folders, 0 to 2.
        int n = 0, cur = _rng.Next(Docs.Length);
        c.Label(T("File each document into the right folder.", "Разложите документы по папкам."), 0, .86f, 1, .1f, 9, TMPro.TextAlignmentOptions.MidlineLeft);
        var doc = c.Label("", .1f, .55f, .8f, .2f, 16, TMPro.TextAlignmentOptions.Center);
        var prog = c.Label("", 0, 0, 1, .08f, 8, TMPro.TextAlignmentOptions.MidlineLeft);
        void Show()
        {
            var t = Docs[cur];
            doc.Text = new LocalizedText(t.En, ("Russian", t.Ru));
            prog.Text = new LocalizedText(() => string.Format(T("Filed {0} of {1}", "Разложено {0} из {1}").Resolve(), n, rounds));
        }
        Show();
        for (int f = 0; f < Folders.Length; f++)
        {
            // The loop variable is copied, because a for loop shares one variable across
            // iterations and every button would otherwise see the final value.
            int folder = f;
            c.Button(new LocalizedText(Folders[f].En, ("Russian", Folders[f].Ru)), () =>
            {
                // Once all rounds are filed, further clicks are ignored.
                if (n >= rounds) return;
                // A wrong folder marks the document red and keeps it; the right one resets the
                // colour and moves on.
                if (Docs[cur].Folder != folder) { doc.Color = PcColors.Error; return; }
                doc.Color = PcColors.Text;
                if (++n >= rounds) { doc.Text = T("All filed.", "Всё разложено."); prog.Text = new LocalizedText(""); done(); }
                else { cur = _rng.Next(Docs.Length); Show(); }
            }, .05f + f * .31f, .25f, .28f, .12f, 9);
        }
    }

    static void Register(PcPanel c, int rounds, Action done)
    {
        // change holds the answer for the current customer; Show sets it and the submit handler
        // compares against it.
        int n = 0, change = 0;
        c.Label(T("Ring up the sale and give the right change.", "Пробейте покупку и дайте правильную сдачу."), 0, .86f, 1, .1f, 9, TMPro.TextAlignmentOptions.MidlineLeft);
        var sale = c.Label("", .1f, .5f, .8f, .3f, 14, TMPro.TextAlignmentOptions.Center);
        var prog = c.Label("", 0, 0, 1, .08f, 8, TMPro.TextAlignmentOptions.MidlineLeft);
        void Show()
        {
            // The total runs from 3 to 62 and the payment exceeds it by 1 to 40.
            int total = 3 + _rng.Next(60), paid = total + 1 + _rng.Next(40);
            // One time in three the customer pays a round ten instead: a total of 47 gives
            // (4+1+0..4)*10, 50 to 90, so the change is 3 to 43. The payment always exceeds the
            // total, so the change is never zero.
            if (_rng.Next(3) == 0) paid = (total / 10 + 1 + _rng.Next(5)) * 10;
            change = paid - total;
            sale.Text = new LocalizedText(() => string.Format(T("Total {0} cr\nCustomer pays {1} cr", "К оплате {0} кр.\nКлиент даёт {1} кр.").Resolve(), total, paid));
            sale.Color = PcColors.Text;
            prog.Text = new LocalizedText(() => string.Format(T("Customers {0} of {1}", "Покупателей {0} из {1}").Resolve(), n, rounds));
        }
        Show();
        PcTextField? field = null;
        field = c.TextField("", T("Change, then Enter", "Сдача и Enter"), v =>
        {
            // Input that is not an integer counts as wrong, just like a wrong amount.
            if (int.TryParse(v.Trim(), out int g) && g == change)
            {
                if (++n >= rounds) { sale.Text = T("Till closed.", "Касса закрыта."); prog.Text = new LocalizedText(""); done(); return; }
                else Show();
            }
            else sale.Color = PcColors.Error;
            field!.Value = "";
            field.Focus();
        }, .25f, .22f, .5f, .12f, 10);
        field.Focus();
    }

    // A line to retype, in both tongues so the active language reads.
    static readonly (string En, string Ru)[] Letters =
    {
        ("Dear sir, your order has been shipped.", "Уважаемый клиент, ваш заказ отправлен."),
        ("Please find the invoice attached.", "Счёт прилагается к письму."),
        ("We regret to inform you of a delay.", "С сожалением сообщаем о задержке."),
        ("Payment is due by Friday.", "Оплата до пятницы."),
        ("Thank you for your patience.", "Спасибо за терпение."),
        ("The meeting is moved to Monday.", "Встреча переносится на понедельник."),
        ("Your account is now closed.", "Ваш счёт закрыт."),
        ("Kind regards, the management.", "С уважением, администрация."),
    };

    static void Typing(PcPanel c, int rounds, Action done)
    {
        int n = 0;
        // Holds the line as resolved in the active language at the moment it was drawn, so the
        // check matches what was shown.
        string want = "";
        c.Label(T("Type the letter line exactly as written.", "Наберите строку письма точно как написано."),
            0, .86f, 1, .1f, 9, TMPro.TextAlignmentOptions.MidlineLeft);
        var line = c.Label("", .05f, .5f, .9f, .25f, 11, TMPro.TextAlignmentOptions.Center);
        var prog = c.Label("", 0, 0, 1, .08f, 8, TMPro.TextAlignmentOptions.MidlineLeft);
        void Show()
        {
            var pick = Letters[_rng.Next(Letters.Length)];
            // The line is resolved once and shown as fixed text; changing language mid-round does
            // not change it.
            want = new LocalizedText(pick.En, ("Russian", pick.Ru)).Resolve();
            line.Text = new LocalizedText(want);
            line.Color = PcColors.Text;
            prog.Text = new LocalizedText(() => string.Format(T("Lines {0} of {1}", "Строк {0} из {1}").Resolve(), n, rounds));
        }
        Show();
        PcTextField? field = null;
        field = c.TextField("", T("Type, then Enter", "Наберите и Enter"), v =>
        {
            // The comparison ignores case and surrounding spaces; every other character must
            // match.
            if (string.Equals(v.Trim(), want, StringComparison.OrdinalIgnoreCase))
            {
                if (++n >= rounds) { line.Text = T("Letter sent.", "Письмо отправлено."); prog.Text = new LocalizedText(""); done(); return; }
                else Show();
            }
            else line.Color = PcColors.Error;
            field!.Value = "";
            field.Focus();
        }, .05f, .22f, .9f, .12f, 9);
        field.Focus();
    }

    /// <summary>
    /// Invoice item names in both languages, drawn at random for each invoice line.
    /// </summary>
    static readonly (string En, string Ru)[] Goods =
    {
        ("Coffee", "Кофе"), ("Paper", "Бумага"), ("Light bulbs", "Лампочки"), ("Soap", "Мыло"),
        ("Ink", "Чернила"), ("Batteries", "Батарейки"), ("Tape", "Скотч"),
    };

    static void Invoices(PcPanel c, int rounds, Action done)
    {
        // total is recomputed by each Show, so the answer always belongs to the invoice on screen.
        int n = 0, total = 0;
        c.Label(T("Check the invoice and enter the total.", "Проверьте счёт и введите сумму."), 0, .86f, 1, .1f, 9, TMPro.TextAlignmentOptions.MidlineLeft);
        var lines = c.Label("", .1f, .42f, .8f, .42f, 10, TMPro.TextAlignmentOptions.MidlineLeft);
        var prog = c.Label("", 0, 0, 1, .08f, 8, TMPro.TextAlignmentOptions.MidlineLeft);
        void Show()
        {
            var sb = new StringBuilder();
            total = 0;
            int count = 2 + _rng.Next(3);
            for (int i = 0; i < count; i++)
            {
                var g = Goods[_rng.Next(Goods.Length)];
                int qty = 1 + _rng.Next(6), price = 2 + _rng.Next(15);
                total += qty * price;
                sb.Append(new LocalizedText(g.En, ("Russian", g.Ru)).Resolve())
                  .Append("  ").Append(qty).Append(" × ").Append(price).Append('\n');
            }
            lines.Text = new LocalizedText(sb.ToString());
            lines.Color = PcColors.Text;
            prog.Text = new LocalizedText(() => string.Format(T("Checked {0} of {1}", "Проверено {0} из {1}").Resolve(), n, rounds));
        }
        Show();
        PcTextField? field = null;
        field = c.TextField("", T("Total, then Enter", "Сумма и Enter"), v =>
        {
            // Only the whole total is checked; a wrong or unreadable entry turns the lines red and
            // keeps the same invoice.
            if (int.TryParse(v.Trim(), out int g) && g == total)
            {
                if (++n >= rounds) { lines.Text = T("All invoices checked.", "Все счета проверены."); prog.Text = new LocalizedText(""); done(); return; }
                else Show();
            }
            else lines.Color = PcColors.Error;
            field!.Value = "";
            field.Focus();
        }, .25f, .22f, .5f, .12f, 10);
        field.Focus();
    }
}
