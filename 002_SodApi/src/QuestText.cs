/*
 * Holds the quests' player-facing lines as English/Russian pairs and turns goal templates, role
 * values, rewards, spans and failure codes into display text. A goal's text is produced in steps.
 * GoalTemplate picks the template, and GoalRaw rewrites {A}/{B} into {roleName} placeholders and
 * fills span, label and target. Then either Indexed turns those names into numbered slots matching
 * the ObjectiveArgs array, or Format substitutes live values for a run directly. Reason decodes
 * stored outcome codes into sentences. Briefing assembles the offer summary from the same helpers.
 */
namespace SodApi
{
    /// <summary>
    /// The player-facing text of the quests, in English and Russian: task goals, offers, the
    /// briefing, the tracker, failure reasons and the built-in NPC dialog. The engine fills the
    /// <c>{role}</c> (also <c>{title}</c>, <c>{reward}</c>, <c>{acceptor}</c>, <c>{deadline}</c>,
    /// <c>{timeleft}</c>) placeholders.
    /// </summary>
    internal static class QuestText
    {
        internal static readonly LocalizedText OfferOption = T("Got any work for me?", "Есть для меня работа?");
        internal static readonly LocalizedText OfferReply = T("Maybe. Here's the deal.", "Может быть. Слушай.");
        internal static readonly LocalizedText NoWork = T("Nothing for you right now.", "Сейчас ничего нет.");
        internal static readonly LocalizedText Accept = T("Accept", "Взяться");
        internal static readonly LocalizedText Decline = T("Decline", "Отказаться");
        internal static readonly LocalizedText ReportOption = T("About the job...", "Насчёт работы...");
        internal static readonly LocalizedText ReportReply = T("Well? What did you find out?", "Ну? Что удалось узнать?");
        internal static readonly LocalizedText WrongReport = T("That doesn't add up.", "Что-то не сходится.");
        internal static readonly LocalizedText Seen = T("You were seen. Start over.", "Вас заметили. Начните заново.");
        /// <summary>
        /// {0} here is a string.Format slot that callers fill, not a named placeholder.
        /// </summary>
        internal static readonly LocalizedText BoardFull = T("Your case board is full: \"{0}\" is shown in the tracker only.",
            "Доска дел заполнена: «{0}» видно только в трекере.");
        internal static readonly LocalizedText NewJob = T("New job: {0}", "Новое задание: {0}");
        internal static readonly LocalizedText JobDone = T("Job complete: {0}", "Задание выполнено: {0}");
        internal static readonly LocalizedText JobFailed = T("Job failed: {0} ({1})", "Задание провалено: {0} ({1})");
        internal static readonly LocalizedText JobAbandoned = T("Job abandoned: {0}", "Задание брошено: {0}");
        internal static readonly LocalizedText Difficulty = T("Difficulty", "Сложность");
        internal static readonly LocalizedText RewardLabel = T("Reward", "Награда");
        internal static readonly LocalizedText TimeLimit = T("Time limit", "Срок");
        internal static readonly LocalizedText FromLabel = T("From", "От кого");
        internal static readonly LocalizedText Left = T("{0} left", "осталось {0}");
        internal static readonly LocalizedText Lockpicks = T("{0} lockpicks", "отмычки: {0}");
        internal static readonly LocalizedText Credit = T("{0} social credit", "соц. рейтинг: {0}");
        internal static readonly LocalizedText Items = T("items", "предметы");

        /// <summary>
        /// The failure sentences are private and are reached only through Reason and FailReason.
        /// </summary>
        private static readonly LocalizedText RDeadline = T("time ran out", "время вышло");
        private static readonly LocalizedText RDead = T("{0} is dead", "{0} мёртв(а)");
        private static readonly LocalizedText RKo = T("{0} was knocked out", "{0} без сознания");
        private static readonly LocalizedText RLost = T("{0} was lost", "{0}: потеряно");
        private static readonly LocalizedText RSpotted = T("you were spotted", "вас заметили");
        private static readonly LocalizedText RSpottedBy = T("{0} spotted you", "{0} вас заметил(а)");
        private static readonly LocalizedText RNoticed = T("{0} noticed you", "{0} заметил(а) слежку");
        private static readonly LocalizedText RPlayerKo = T("you were knocked out", "вас вырубили");
        private static readonly LocalizedText RFar = T("you lost {0}", "вы упустили: {0}");
        private static readonly LocalizedText RAbandoned = T("abandoned", "брошено");
        private static readonly LocalizedText RCaseClosed = T("the case was closed", "дело закрыто");
        private static readonly LocalizedText RWrong = T("the report was wrong", "доклад неверный");
        private static readonly LocalizedText RDeclined = T("declined", "отказ");
        private static readonly LocalizedText RTimeout = T("no answer", "нет ответа");
        private static readonly LocalizedText RFailed = T("failed", "провал");
        private static readonly LocalizedText RRemoved = T("the quest's mod was removed", "мод задания удалён");

        /// <summary>
        /// Kinds missing from this table, such as Answer, fall through in GoalTemplate to the stage
        /// text or the generic Task line.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<QuestGoalKind, LocalizedText> GoalTexts =
            new System.Collections.Generic.Dictionary<QuestGoalKind, LocalizedText>
            {
                [QuestGoalKind.Go] = T("Go to {A}", "Отправляйтесь в {A}"),
                [QuestGoalKind.At] = T("Reach {target}", "Доберитесь: {target}"),
                [QuestGoalKind.Leave] = T("Get out of {A}", "Покиньте {A}"),
                [QuestGoalKind.Get] = T("Pick up {A}", "Возьмите: {A}"),
                [QuestGoalKind.Bring] = T("Deliver {A} to {B}", "Доставьте {A}: {B}"),
                [QuestGoalKind.Inspect] = T("Inspect {A}", "Осмотрите: {A}"),
                [QuestGoalKind.TalkTo] = T("Talk to {A}", "Поговорите: {A}"),
                [QuestGoalKind.Ask] = T("Ask {A}", "Расспросите: {A}"),
                [QuestGoalKind.Discover] = T("Find out about {A}", "Разузнайте: {A}"),
                [QuestGoalKind.Stay] = T("Stay in {A} for {span}", "Пробудьте в {A}: {span}"),
                [QuestGoalKind.StayWatching] = T("Watch {A} for {span}", "Наблюдайте за {A}: {span}"),
                [QuestGoalKind.StayUnseen] = T("Stay in {A} unseen for {span}", "Пробудьте в {A} незамеченным: {span}"),
                [QuestGoalKind.Follow] = T("Follow {A} to {B} unnoticed", "Проследите за {A} до {B}"),
                [QuestGoalKind.Visit] = T("{label}: {A}", "{label}: {A}"),
                [QuestGoalKind.VisitAt] = T("{label} in {A}", "{label}: {A}"),
                [QuestGoalKind.Report] = T("Report to {A}", "Доложите: {A}"),
                [QuestGoalKind.Restrain] = T("Restrain {A}", "Задержите: {A}"),
                [QuestGoalKind.Wait] = T("Wait {span}", "Подождите: {span}")
            };

        private static readonly LocalizedText AnswerAlone = T("Answer the questions", "Ответьте на вопросы");
        private static readonly LocalizedText DiscoverEvidence = T("Find the evidence", "Найдите улику");
        private static readonly LocalizedText Task = T("Complete the task", "Выполните задание");

        internal static readonly LocalizedText[] Levels = { T("Easy", "Легко"), T("Normal", "Средне"), T("Hard", "Сложно") };

        /// <summary>
        /// Each entry is English by default plus a "Russian" variant. Span compares against the
        /// same language name.
        /// </summary>
        private static LocalizedText T(string en, string ru) =>
            new LocalizedText(en, new System.ValueTuple<string, string>("Russian", ru));

        /// <summary>The template of a goal's text: its own text, the stage's, or its kind's;
        /// a bare Answer/Discover fall back to a generic line.</summary>
        internal static LocalizedText GoalTemplate(ModQuest q, StageDef s, QuestGoal g)
        {
            // Precedence: the goal's own text first. The stage text is used only when the stage
            // has exactly one goal, so a multi-goal stage does not repeat one sentence for every
            // goal.
            if (g.TextValue != null)
                return g.TextValue;
            if (s.Goals.Count == 1 && s.Text != null)
                return s.Text;

            // Answer with no A role, and Discover whose A names no role of the quest, get generic
            // lines instead of a sentence with an empty name.
            if (g.KindValue == QuestGoalKind.Answer && g.A == null)
                return AnswerAlone;
            if (g.KindValue == QuestGoalKind.Discover && q.RoleByName(g.A) == null)
                return DiscoverEvidence;
            // Last resort: the kind's table text, then the stage text, then "Complete the task".
            return GoalTexts.TryGetValue(g.KindValue, out var fallback) ? fallback : s.Text ?? Task;
        }

        /// <summary>One goal's template text with its roles as named placeholders and its
        /// span, label and target filled in.</summary>
        internal static string GoalRaw(ModQuest q, StageDef s, QuestGoal g)
        {
            // A null resolution becomes empty. Text without '{' has nothing to fill, so it is
            // returned as is.
            string t = GoalTemplate(q, s, g).Resolve() ?? "";
            if (t.IndexOf('{') < 0) return t;
            // Worked example: "Deliver {A} to {B}" with A = Package and B = Client becomes
            // "Deliver {Package} to {Client}". That form is left for Indexed or Format to resolve.
            t = t.Replace("{A}", "{" + g.A + "}").Replace("{B}", "{" + g.B + "}");
            // Each Contains test avoids formatting a span, label or target that the template does
            // not use.
            if (t.Contains("{span}")) t = t.Replace("{span}", Span(g.Span));
            if (t.Contains("{label}")) t = t.Replace("{label}", g.Label?.Resolve() ?? "");
            if (t.Contains("{target}")) t = t.Replace("{target}", g.Raw.TargetName);
            return t;
        }

        /// <summary>The labeled form of a goal template: named placeholders become argument
        /// slots, in the order of the role list first, then deadline/reward/title/acceptor.</summary>
        internal static string Indexed(ModQuest q, string t)
        {
            if (string.IsNullOrEmpty(t) || t.IndexOf('{') < 0) return t ?? "";
            var sb = new System.Text.StringBuilder(t.Length + 8);
            int i = 0;
            while (i < t.Length)
            {
                char c = t[i];
                // A '{' counts as a placeholder only when a '}' follows. Names that ArgIndex does
                // not know are copied character by character, so their braces stay literal.
                int close = c == '{' ? t.IndexOf('}', i + 1) : -1;
                if (close > i)
                {
                    string name = t.Substring(i + 1, close - i - 1);
                    int ix = ArgIndex(q, name);
                    // With roles [Client, Package], "Deliver {Package} to {Client}" becomes
                    // "Deliver {1} to {0}", and "{reward}" becomes "{3}".
                    if (ix >= 0) { sb.Append('{').Append(ix).Append('}'); i = close + 1; continue; }
                }
                sb.Append(c);
                i++;
            }
            return sb.ToString();
        }

        private static int ArgIndex(ModQuest q, string name)
        {
            // Role names match case-insensitively and the first match wins. Because roles are
            // tried first, a role named like a fixed placeholder shadows it.
            for (int i = 0; i < q.RoleList.Count; i++)
                if (string.Equals(q.RoleList[i].Name, name, System.StringComparison.OrdinalIgnoreCase)) return i;
            // The fixed names take the four slots after the roles. This is the same layout that
            // ObjectiveArgs fills.
            int b = q.RoleList.Count;
            switch (name)
            {
                case "deadline": return b;
                case "reward": return b + 1;
                case "title": return b + 2;
                case "acceptor": return b + 3;
                case "timeleft": return b;
                default: return -1;
            }
        }

        /// <summary>The runtime args for the labeled <see cref="Indexed"/> templates, in the
        /// same order.</summary>
        internal static string[] ObjectiveArgs(QuestRun run)
        {
            var q = run.Def;
            // The array length, role count plus 4, lines up with ArgIndex, so args[ArgIndex(name)]
            // is that name's value. Acceptor is empty until someone has accepted.
            var args = new string[q.RoleList.Count + 4];
            for (int i = 0; i < q.RoleList.Count; i++)
                args[i] = RoleName(run, q.RoleList[i].Name);
            int b = q.RoleList.Count;
            args[b] = Deadline(run);
            args[b + 1] = RewardText(q);
            args[b + 2] = run.Title;
            args[b + 3] = run.Acceptor.IsValid ? run.Acceptor.Name : "";
            return args;
        }

        /// <summary>Fill {deadline}/{reward}/{acceptor}/{title}/{timeleft}/{role} placeholders
        /// in player-facing text. A {role} renders as the name of the assigned citizen, the
        /// place, or the item.</summary>
        internal static string Format(QuestRun run, string t)
        {
            // Uses the same scan as Indexed but substitutes values directly. Names for which Value
            // returns null stay in the text literally.
            if (string.IsNullOrEmpty(t) || t.IndexOf('{') < 0) return t ?? "";
            var sb = new System.Text.StringBuilder(t.Length + 16);
            int i = 0;
            while (i < t.Length)
            {
                char c = t[i];
                int close = c == '{' ? t.IndexOf('}', i + 1) : -1;
                if (close > i)
                {
                    string name = t.Substring(i + 1, close - i - 1);
                    var arg = Value(run, name);
                    if (arg != null) { sb.Append(arg); i = close + 1; continue; }
                }
                sb.Append(c);
                i++;
            }
            return sb.ToString();
        }

        private static string Value(QuestRun run, string name)
        {
            switch (name)
            {
                case "title": return run.Title;
                // Before acceptance, the player the quest was offered to is named instead. If
                // neither is set, the result is empty.
                case "acceptor": return run.Acceptor.IsValid ? run.Acceptor.Name
                    : run.OfferedTo.IsValid ? run.OfferedTo.Name : "";
                case "reward": return run.Def != null ? RewardText(run.Def) : "";
                case "deadline": return Deadline(run);
                // Empty when the run has no time left to show.
                case "timeleft": return run.TimeLeft is GameSpan s ? Span(s) : "";
            }
            // Names are normalized with QuestRun.Norm. A role that is declared but not yet
            // assigned still resolves, to an empty string rather than a leftover placeholder.
            string key = QuestRun.Norm(name);
            if (run.D.L.ContainsKey(key) || (run.Def != null && run.Def.RoleByName(key) != null))
                return RoleName(run, key);
            return null;
        }

        // ---- values as text ----

        internal static string Deadline(QuestRun run)
        {
            // D.D is an absolute game minute, and zero or below means no deadline. Otherwise the
            // time prints as zero-padded hours and minutes, such as "09:05".
            if (run.D.D <= 0) return "";
            var d = GameDate.FromAbsoluteMinute(run.D.D);
            return $"{d.Hour:00}:{d.Minute:00}";
        }

        /// <summary>A quest role as text: the citizen's name, the place's name or the item's.</summary>
        internal static string RoleName(QuestRun run, string role)
        {
            // Any exception while reading game objects yields an empty name. An unknown role kind
            // also yields empty.
            try
            {
                string key = FindKey(run, role);
                if (key == null || !run.D.L.TryGetValue(key, out var e)) return "";
                switch ((RoleKind)e.K)
                {
                    case RoleKind.Citizen:
                        return CitizenRef.FromRaw(e.I).Name;
                    case RoleKind.Place:
                        // Only the name is needed, so the place is rebuilt from the stored kind
                        // and id without a position.
                        return new QuestPlace((QuestPlaceKind)e.P, e.I, default).Name;
                    case RoleKind.Item:
                        var rd = run.Def?.RoleByName(key);
                        // For items, a custom item's name from the definition comes first, then
                        // the stored string S. Otherwise the live item's name is used, falling
                        // back to S when that name is empty.
                        if (rd?.Custom != null) return rd.Custom.Name?.Resolve() ?? e.S ?? "";
                        var it = run.Item(key);
                        var itemName = it.IsValid ? it.Name : "";
                        return string.IsNullOrEmpty(itemName) ? e.S ?? "" : itemName;
                }
            }
            catch { /* a dead game object */ }
            return "";
        }

        private static string FindKey(QuestRun run, string role)
        {
            // An exact key match is preferred. Otherwise the first case-insensitive match in
            // dictionary enumeration order is used.
            if (run.D.L.ContainsKey(role)) return role;
            foreach (var k in run.D.L.Keys)
                if (string.Equals(k, role, System.StringComparison.OrdinalIgnoreCase)) return k;
            return null;
        }

        internal static string RewardText(ModQuest q)
        {
            // Only nonzero parts are listed, so negative amounts appear too. Items and disks
            // collapse into the single word "items". For example, Money 50 and Lockpicks 2 give
            // "¢50, 2 lockpicks". An all-zero reward gives "", which Briefing uses to skip its
            // line.
            var r = q.RewardValue;
            var parts = new System.Collections.Generic.List<string>();
            if (r.Money != 0) parts.Add(Currency() + r.Money);
            if (r.Lockpicks != 0) parts.Add(string.Format(Lockpicks.Resolve(), r.Lockpicks));
            if (r.Credit != 0) parts.Add(string.Format(Credit.Resolve(), r.Credit));
            if (r.Items.Count > 0 || r.Disks.Count > 0) parts.Add(Items.Resolve());
            return string.Join(", ", parts);
        }

        internal static string Currency()
        {
            try
            {
                // The sign is "¢" when there is no city, the city's currency is empty, or reading
                // it throws.
                var city = CityControls.Instance;
                var c = city != null ? city.cityCurrency : null;
                return string.IsNullOrEmpty(c) ? "¢" : c;
            }
            catch { return "¢"; }
        }

        /// <summary>An in-game span: "9 h", "5 h 30 min", "40 min" — in the game's language.</summary>
        internal static string Span(GameSpan s)
        {
            // Negative spans clamp to 0 and print "0 min". Worked examples: 330 minutes gives h =
            // 5 and min = 30, so "5 h 30 min"; 540 gives "9 h"; 40 gives "40 min".
            bool ru = string.Equals(LocalizedText.CurrentLanguage, "Russian", System.StringComparison.OrdinalIgnoreCase);
            long m = System.Math.Max(0, s.TotalMinutes);
            long h = m / 60, min = m % 60;
            string H = ru ? "ч" : "h", M = ru ? "мин" : "min";
            if (h > 0 && min > 0) return $"{h} {H} {min} {M}";
            if (h > 0) return $"{h} {H}";
            return $"{min} {M}";
        }

        internal static string Reason(QuestRun run, string code)
        {
            // A code starting with '!' carries literal text after the mark. Other codes are split
            // on '|'. The first part selects the sentence, "f" and "c" also read a stage and an
            // index, and any unknown code reads as "failed".
            if (string.IsNullOrEmpty(code)) return "";
            if (code[0] == '!') return code.Substring(1);
            var p = code.Split('|');
            if (p.Length > 1) RoleName(run, p[1]);
            switch (p[0])
            {
                case "deadline": return RDeadline.Resolve();
                case "abandoned": return RAbandoned.Resolve();
                case "caseclosed": return RCaseClosed.Resolve();
                case "wrong": return RWrong.Resolve();
                case "declined": return RDeclined.Resolve();
                case "timeout": return RTimeout.Resolve();
                case "removed": return RRemoved.Resolve();
                case "f": return FailReason(run, p);
                case "c": return ChoiceReason(run, p);
            }
            return RFailed.Resolve();
        }

        private static string FailReason(QuestRun run, string[] p)
        {
            // A missing stage part becomes "*". A missing or non-numeric index becomes -1, as in
            // "f|stage" versus "f|stage|2". The rule's own reason text wins. Otherwise the
            // sentence is chosen by fail kind, with the role's name filled in.
            var f = QuestEngine.FailAt(run.Def, p.Length > 1 ? p[1] : "*", p.Length > 2 && int.TryParse(p[2], out var n) ? n : -1);
            if (f == null) return RFailed.Resolve();
            if (f.ReasonText != null) return run.Format(f.ReasonText);
            string who = f.Role != null ? RoleName(run, f.Role) : "";
            switch (f.Kind)
            {
                case QuestFail.FailKind.Dead: return string.Format(RDead.Resolve(), who);
                case QuestFail.FailKind.KnockedOut: return string.Format(RKo.Resolve(), who);
                case QuestFail.FailKind.ItemLost: return string.Format(RLost.Resolve(), who);
                case QuestFail.FailKind.Spotted: return RSpotted.Resolve();
                case QuestFail.FailKind.SpottedBy: return string.Format(RSpottedBy.Resolve(), who);
                case QuestFail.FailKind.NoticedBy: return string.Format(RNoticed.Resolve(), who);
                case QuestFail.FailKind.PlayerKo: return RPlayerKo.Resolve();
                case QuestFail.FailKind.TooFar: return string.Format(RFar.Resolve(), who);
                default: return RFailed.Resolve();
            }
        }

        private static string ChoiceReason(QuestRun run, string[] p)
        {
            var s = run.Def?.StageById(p.Length > 1 ? p[1] : null);
            // The choice index is bounds-checked. Only a choice that has its own fail reason
            // produces custom text.
            if (s != null && p.Length > 2 && int.TryParse(p[2], out var i) && i >= 0 && i < s.Choices.Count && s.Choices[i].FailReason != null)
                return run.Format(s.Choices[i].FailReason);
            return RFailed.Resolve();
        }

        /// <summary>The offer text: sender, summary, difficulty, reward and the first
        /// stage's time limit.</summary>
        internal static string Briefing(QuestRun run, OfferDef offer)
        {
            var q = run.Def;
            var sb = new System.Text.StringBuilder();
            // The sender line appears only for message offers that have a sender. It and the
            // summary are each followed by a blank line.
            if (offer != null && offer.Kind == OfferKind.Message && offer.Sender != null)
                sb.Append(FromLabel.Resolve()).Append(": ").Append(run.Format(offer.Sender)).Append("\n\n");
            if (q.SummaryValue != null)
                sb.Append(run.Format(q.SummaryValue)).Append("\n\n");
            sb.Append(Difficulty.Resolve()).Append(": ")
              .Append(Levels[System.Math.Clamp((int)q.LevelValue, 0, 2)].Resolve());
            string reward = RewardText(q);
            if (reward.Length > 0)
                sb.Append('\n').Append(RewardLabel.Resolve()).Append(": ").Append(reward);
            var first = q.StageList.Count > 0 ? q.StageList[0] : null;
            // The time limit comes only from the first stage, and only when its deadline is
            // positive.
            if (first != null && first.Deadline.TotalMinutes > 0)
                sb.Append('\n').Append(TimeLimit.Resolve()).Append(": ").Append(Span(first.Deadline));
            return sb.ToString();
        }
    }
}
