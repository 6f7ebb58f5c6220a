/*
 * Checks a quest definition and then turns it into game content. Validate walks the roles, fail
 * rules, stages, goals and offers. It adds each problem it finds to one list and then throws a
 * single exception that names all of them. It checks that each role name a field uses exists and
 * is of the right kind, and that each stage id it uses exists. Wire then builds the content: a
 * dialog line for each citizen offer, an objective for each goal, and dialog lines or actions for
 * some goal kinds and choices. Each callback captures the quest, the stage and an index and passes
 * them to QuestLocal, and each piece is added to q.Owned.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace SodApi
{
    /// <summary>
    /// Catches, at registration time, the mistakes that otherwise only show up as a quest that quietly does nothing.
    /// </summary>
    internal static class QuestSetup
    {
        /// <summary>
        /// Does not stop at the first problem. The local functions at the end share `errors` and
        /// `q`, so every check feeds the same list, and C# lets them be called above where they are
        /// declared.
        /// </summary>
        internal static void Validate(ModQuest q)
        {
            var errors = new List<string>();
            if (q.StageList.Count == 0) errors.Add("it has no stage");

            // Only more than one giver is an error, so a quest with no Giver role passes.
            int givers = 0;
            foreach (RoleDef r in q.RoleList)
            {
                if (r.Giver) givers++;

                // NeedsKind checks the kind and also that the named role comes earlier in
                // RoleList. Near accepts either a citizen role or a place role.
                NeedsKind(r, r.NearRole, "Near", RoleKind.Citizen, RoleKind.Place);
                NeedsKind(r, r.LivesAt, "LivesAt", RoleKind.Place);
                NeedsKind(r, r.WorksAt, "WorksAt", RoleKind.Place);
                NeedsKind(r, r.Knows, "Knows", RoleKind.Citizen);
                NeedsKind(r, r.HomeOf, "HomeOf", RoleKind.Citizen);
                NeedsKind(r, r.WorkplaceOf, "WorkplaceOf", RoleKind.Citizen);

                if (r.Kind == RoleKind.Item)
                {
                    // Item placement only checks kind and existence, with no ordering rule.
                    // SpawnAt must name a place role and SpawnInHome must name a citizen role.
                    if (r.Placement == ItemDelivery.SpawnAt) NeedsRoleExists(r.PlaceRole, "item '" + r.Name + "' SpawnAt", RoleKind.Place);
                    if (r.Placement == ItemDelivery.SpawnInHome) NeedsRoleExists(r.PlaceRole, "item '" + r.Name + "' SpawnInHomeOf", RoleKind.Citizen);

                    if (r.AtStage != null) NeedsStage(r.AtStage, "item '" + r.Name + "' AtStage");
                }
            }
            if (givers > 1) errors.Add("more than one role is the Giver");

            // The local functions are passed as delegates. Their params array parameter matches
            // Action<string, string, RoleKind[]>, so CheckFail can report into this same error
            // list.
            foreach (QuestFail f in q.FailList) CheckFail(f, "FailIf", NeedsRoleExists, NeedsStage);

            foreach (StageDef s in q.StageList)
            {
                string where = "stage '" + s.Id + "'";

                // NeedsStage accepts null, "$complete" and "$fail", so an unset Then or Deadline
                // target is not an error.
                NeedsStage(s.Next, where + " Then");
                NeedsStage(s.DeadlineThen, where + " Deadline");
                foreach (QuestFail f in s.Fails) CheckFail(f, where + " FailIf", NeedsRoleExists, NeedsStage);

                // Only the first element of each order, the citizen role name, is checked; the
                // second is ignored here.
                foreach ((string citizen, _) in s.Orders) NeedsRoleExists(citizen, where + " order", RoleKind.Citizen);

                foreach (ChoiceDef c in s.Choices)
                {
                    NeedsRoleExists(c.Role, where + " choice", RoleKind.Citizen);
                    NeedsStage(c.Then, where + " choice Then");
                }

                foreach (QuestGoal g in s.Goals)
                {
                    string what = where + " goal " + g.KindValue;

                    // Goal kinds not named in this switch get no argument check.
                    switch (g.KindValue)
                    {
                        case QuestGoalKind.GoTo:
                        case QuestGoalKind.Leave:
                        case QuestGoalKind.Stay:
                        case QuestGoalKind.StayNear:
                        case QuestGoalKind.StayUnseen:
                        case QuestGoalKind.UseIn:
                            NeedsRoleExists(g.A, what, RoleKind.Place);
                            break;

                        case QuestGoalKind.PickUp:
                        case QuestGoalKind.Inspect:
                        case QuestGoalKind.Use:
                            NeedsRoleExists(g.A, what, RoleKind.Item);
                            break;

                        case QuestGoalKind.Deliver:
                            NeedsRoleExists(g.A, what, RoleKind.Item);
                            // The target of Deliver may be a place or a citizen; the Fetch
                            // template delivers to the "client" citizen.
                            NeedsRoleExists(g.B, what, RoleKind.Place, RoleKind.Citizen);
                            break;

                        case QuestGoalKind.TalkTo:
                        case QuestGoalKind.Ask:
                        case QuestGoalKind.Restrain:
                            NeedsRoleExists(g.A, what, RoleKind.Citizen);
                            break;

                        case QuestGoalKind.Tail:
                            NeedsRoleExists(g.A, what, RoleKind.Citizen);
                            NeedsRoleExists(g.B, what, RoleKind.Place);
                            break;

                        case QuestGoalKind.Answer:
                            // A is optional for Answer. When it is null, Wire builds no report
                            // dialog for the goal, because its case is guarded by `goal.A !=
                            // null`.
                            if (g.A != null) NeedsRoleExists(g.A, what, RoleKind.Citizen);
                            if (g.Questions.Length == 0) errors.Add(what + ": no questions");

                            foreach (QuestQuestion a in g.Questions)
                            {
                                // A null question is reported and skipped. Question kinds other
                                // than Who and Where get no role check.
                                if (a == null) { errors.Add(what + ": a question is null"); continue; }

                                switch (a.Kind)
                                {
                                    case QuestQuestion.QuestionKind.Who:
                                        NeedsRoleExists(a.Role, what + " question", RoleKind.Citizen);
                                        break;

                                    case QuestQuestion.QuestionKind.Where:
                                        NeedsRoleExists(a.Role, what + " question", RoleKind.Place);
                                        break;
                                }
                            }
                            break;

                        case QuestGoalKind.Discover:
                            // Discover only needs A to be set, because it may hold an evidence id
                            // rather than a role, so no role lookup is done.
                            if (g.A == null) errors.Add(what + ": a role or evidence id is missing");
                            break;

                        case QuestGoalKind.Custom:
                            if (g.HostCheck == null) errors.Add(what + ": the check is null");
                            break;

                        case QuestGoalKind.CustomLocal:
                            if (g.LocalCheck == null) errors.Add(what + ": the check is null");
                            break;
                    }
                }
            }

            foreach (OfferDef o in q.OfferList)
            {
                if (o.Kind == OfferKind.AfterQuest && o.AfterQuest == null) errors.Add("an AfterQuest offer names no quest");
            }

            // All problems appear in one message, for example "Quest 'x' is not valid: it has no
            // stage; more than one role is the Giver."
            if (errors.Count > 0) throw new InvalidOperationException("Quest '" + q.Id + "' is not valid: " + string.Join("; ", errors) + ".");

            // Has three outcomes: a missing name, an unknown role, or the wrong kind. For example,
            // a Tail goal whose A names a place gives "stage 'tail' goal Tail: role 'mark' is a
            // place role".
            void NeedsRoleExists(string name, string what, params RoleKind[] kinds)
            {
                if (name == null) { errors.Add(what + ": a role name is missing"); return; }

                RoleDef r = q.RoleByName(name);
                if (r == null) { errors.Add(what + ": there is no role '" + name + "'"); return; }

                if (Array.IndexOf(kinds, r.Kind) < 0) errors.Add($"{what}: role '{name}' is a {r.Kind.ToString().ToLowerInvariant()} role");
            }

            // name and kind must match, and the referenced role has to be declared before the one that uses it
            void NeedsKind(RoleDef owner, string name, string what, params RoleKind[] kinds)
            {
                if (name == null) return;

                // An unknown name and a role declared at or after the owner give the same message.
                // With client at index 0 and drop at index 1, drop may use Near "client", but
                // client may not use Near "drop". A role naming itself also fails, because the two
                // indexes are equal.
                int where = q.RoleList.IndexOf(owner);
                RoleDef r = q.RoleByName(name);
                if (r == null || q.RoleList.IndexOf(r) >= where) { errors.Add($"role '{owner.Name}': {what} '{name}' must be declared before it"); return; }

                if (Array.IndexOf(kinds, r.Kind) < 0) errors.Add($"role '{owner.Name}': {what} '{name}' is a {r.Kind.ToString().ToLowerInvariant()} role");
            }

            void NeedsStage(string id, string what)
            {
                // "$complete" and "$fail" are reserved targets, not stage ids, so they are never
                // looked up.
                if (id == null || id == "$complete" || id == "$fail") return;

                if (q.StageById(id) == null) errors.Add($"{what}: there is no stage '{id}'");
            }
        }

        /// <summary>
        /// Takes the checks as delegates because they are local functions of Validate that write to
        /// its error list. Fail kinds not listed here, such as the role-less Spotted fail used by
        /// BreakIn, get no role check, but ThenStage is checked for every kind.
        /// </summary>
        private static void CheckFail(QuestFail f, string what, Action<string, string, RoleKind[]> role, Action<string, string> stage)
        {
            switch (f.Kind)
            {
                case QuestFail.FailKind.Dead:
                case QuestFail.FailKind.KnockedOut:
                case QuestFail.FailKind.SpottedBy:
                case QuestFail.FailKind.NoticedBy:
                case QuestFail.FailKind.TooFar:
                    // A delegate call cannot use params, so the array of allowed kinds is built
                    // explicitly.
                    role(f.Role, what + " " + f.Kind, new[] { RoleKind.Citizen });
                    break;

                case QuestFail.FailKind.ItemLost:
                    role(f.Role, what + " ItemLost", new[] { RoleKind.Item });
                    break;
            }
            stage(f.ThenStage, what + " Then");
        }

        /// <summary>
        /// Turns a quest into dialog lines, objectives and actions. Everything made here is added to the quest's owned list.
        /// </summary>
        internal static void Wire(ModQuest q)
        {
            ModContext m = q.Mod;

            foreach (OfferDef o in q.OfferList)
            {
                // Only Citizen offers get a dialog line here; other offer kinds, such as
                // AfterQuest, are skipped.
                if (o.Kind != OfferKind.Citizen) continue;

                OfferDef offer = o;
                // The key is "quest.<id>.offer<Index>". Priority 5 is below the 20 used by stage
                // dialog lines below.
                var line = Sod.Content.Dialog(m, "quest." + q.Id + ".offer" + o.Index, o.Option ?? QuestText.OfferOption)
                    .Priority(5)
                    .When(t => QuestLocal.OfferApplies(q, offer, t))
                    .OnChosen(ctx => QuestLocal.OnOfferChosen(q, offer, ctx));

                // Job restrictions are applied only when the array is non-empty.
                if (o.Jobs != null && o.Jobs.Length > 0) line.Jobs(o.Jobs);
                if (o.AtWork) line.AtWork();

                o.Dialog = line;
                q.Owned.Add(line);
            }

            foreach (StageDef s in q.StageList)
            {
                StageDef stage = s;

                for (int i = 0; i < s.Goals.Count; i++)
                {
                    QuestGoal goal = s.Goals[i];
                    // This per-iteration copy is required: the lambdas below would otherwise share
                    // `i`, which ends equal to s.Goals.Count, and every callback would use that
                    // index.
                    int g = i;
                    // Gives each goal a key such as "quest.delivery.deliver.0", unique per quest,
                    // stage and goal position.
                    string key = "quest." + q.Id + "." + s.Id + "." + i;

                    // complete manually once done, so finishing the last task actually advances the stage instead of just marking it
                    goal.Objective = m.Objectives.Define(key)
                        .Text(new LocalizedText(() => QuestText.Indexed(q, QuestText.GoalRaw(q, stage, goal))))
                        .CompleteManually()
                        .Pointer(QuestEngine.MarkerRole(goal) != null);

                    // Only Ask, Answer with a role, Inspect and Use get extra dialog or actions;
                    // every other goal gets just its objective.
                    switch (goal.KindValue)
                    {
                        case QuestGoalKind.Ask:
                        {
                            // If the goal has no OptionText, the option falls back to the raw role
                            // name in A, or to "?" when A is also null.
                            var line = Sod.Content.Dialog(m, "quest." + q.Id + "." + s.Id + ".g" + i, goal.OptionText ?? new LocalizedText(goal.A ?? "?"))
                                .Priority(20)
                                .When(t => QuestLocal.StageRun(q, stage, goal.A, t.Citizen, g) != null)
                                .OnChosen(ctx => QuestLocal.OnAsk(q, stage, g, ctx));

                            goal.Dialog = line;
                            q.Owned.Add(line);
                            break;
                        }
                        // This case skips Answer goals without a role, matching the optional check
                        // in Validate.
                        case QuestGoalKind.Answer when goal.A != null:
                        {
                            // the questions get their own dialog option at the role that takes the report
                            var line = Sod.Content.Dialog(m, "quest." + q.Id + "." + s.Id + ".g" + i, goal.OptionText ?? QuestText.ReportOption)
                                .Priority(20)
                                .When(t => QuestLocal.StageRun(q, stage, goal.A, t.Citizen, g) != null)
                                .OnChosen(ctx => QuestLocal.OnReport(q, stage, g, ctx));

                            goal.Dialog = line;
                            q.Owned.Add(line);
                            break;
                        }
                        case QuestGoalKind.Inspect:
                        case QuestGoalKind.Use:
                        {
                            // one per goal, so each has its own presets and target set
                            var act = Sod.Content.Action(m, "quest." + q.Id + "." + s.Id + ".g" + i, goal.Label ?? new LocalizedText("Use"))
                                .When(t => QuestLocal.ActionRun(q, stage, g, t.Native) != null)
                                .Illegal(goal.IllegalAction)
                                .Priority(1);

                            // Use has to match every item; whether the use counts is decided when it happens
                            if (goal.KindValue == QuestGoalKind.Use) act.Targets(ActionTargets.Any);
                            // Presets are applied only when there are any.
                            if (goal.Presets.Length > 0) act.On(goal.Presets);
                            // A positive Seconds makes a long action that reports on completion;
                            // zero or less reports as soon as the action executes.
                            if (goal.Seconds > 0) act.Long(goal.Seconds).OnCompleted(ctx => QuestLocal.OnUsed(q, stage, g, ctx));
                            else act.OnExecute(ctx => QuestLocal.OnUsed(q, stage, g, ctx));

                            goal.ActionValue = act;
                            q.Owned.Add(act);
                            break;
                        }
                    }
                }

                foreach (ChoiceDef c in s.Choices)
                {
                    // c.Index is later used to index stage.Choices, so it must equal the choice's
                    // position in that list. The -1 passed to StageRun means the call is not tied
                    // to a goal index.
                    int ci = c.Index;
                    var line = Sod.Content.Dialog(m, "quest." + q.Id + "." + s.Id + ".c" + ci, c.Option ?? new LocalizedText("..."))
                        .Priority(20)
                        .When(t => QuestLocal.StageRun(q, stage, stage.Choices[ci].Role, t.Citizen, -1) != null)
                        .OnChosen(ctx => QuestLocal.OnChoice(q, stage, ci, ctx));

                    c.Dialog = line;
                    q.Owned.Add(line);
                }
            }
        }
    }
}
