using System;
using UnityEngine;

namespace SodApi
{
    /// <summary>Builds one stage of a quest: its text, goal, deadline and transition (<see cref="QuestBuilder.Stage"/>).</summary>
    public sealed class QuestStageBuilder
    {
        /// <summary>
        /// Every setter below calls _b.Check() before writing, so any refusal from Check happens
        /// before this stage definition is changed.
        /// </summary>
        private readonly QuestBuilder _b;
        private readonly StageDef _s;

        internal QuestStageBuilder(QuestBuilder b, StageDef s)
        {
            _b = b;
            _s = s;
        }

        /// <summary>The text shown while this stage is current.</summary>
        public QuestStageBuilder Text(LocalizedText text)
        {
            _b.Check();
            _s.Text = text;
            return this;
        }

        /// <summary>Adds goals; by default the stage completes when ALL of them are met.</summary>
        public QuestStageBuilder Goal(params QuestGoal[] goals)
        {
            _b.Check();
            // A null array is ignored and null entries are skipped. A goal passed twice, even
            // within the same call, throws on its second use.
            if (goals == null)
                return this;
            foreach (QuestGoal g in goals)
            {
                if (g == null)
                    continue;
                // If this throws, goals added earlier in the same call stay attached to the stage.
                if (g.Used)
                    throw new ArgumentException("Quest '" + _b.Q.Id + "': a QuestGoal object can belong to one stage only; create a new one.");
                g.Used = true;
                _s.Goals.Add(g);
            }
            return this;
        }

        /// <summary>Switches the stage to "any of the goals suffices".</summary>
        public QuestStageBuilder AnyGoal()
        {
            _b.Check();
            // This switch is one-way: nothing in this builder sets it back to "all goals".
            _s.Any = true;
            return this;
        }

        /// <summary>A deadline in game time; going past it moves the quest to <paramref name="thenStage"/>.</summary>
        public QuestStageBuilder Deadline(GameSpan span, string thenStage = null)
        {
            _b.Check();
            _s.Deadline = span;
            // Whitespace around the stage name is trimmed, and a blank name is stored as null. A
            // second call replaces both the deadline and its target.
            _s.DeadlineThen = string.IsNullOrWhiteSpace(thenStage) ? null : thenStage.Trim();
            return this;
        }

        /// <summary>Failure conditions: when any of them becomes true the quest fails.</summary>
        public QuestStageBuilder FailIf(params QuestFail[] failures)
        {
            _b.Check();
            if (failures != null)
                foreach (QuestFail f in failures)
                    if (f != null)
                        _s.Fails.Add(f);
            return this;
        }

        /// <summary>The continuation when the goal is met: the stage's own identifier within the same quest.</summary>
        public QuestStageBuilder Then(string stage)
        {
            _b.Check();
            // Each call replaces the previous target. A whitespace-only name becomes an empty
            // string here, not null as in Deadline.
            _s.Next = stage?.Trim();
            return this;
        }

        /// <summary>The continuation chosen at evaluation time.</summary>
        public QuestStageBuilder Branch(Func<QuestContext, string> next)
        {
            _b.Check();
            // Each call replaces the previous branch delegate; Next set by Then is kept as well.
            _s.Branch = next;
            return this;
        }

        /// <summary>Ends the quest with success.</summary>
        public QuestStageBuilder Finish()
        {
            _b.Check();
            _s.Finish = true;
            return this;
        }

        /// <summary>Runs when the stage becomes current.</summary>
        public QuestStageBuilder OnEnter(Action<QuestContext> handler)
        {
            _b.Check();
            // Handlers accumulate, so every call adds another one and a null handler adds nothing.
            _s.Enter += handler;
            return this;
        }

        /// <summary>Runs when the stage stops being current.</summary>
        public QuestStageBuilder OnExit(Action<QuestContext> handler)
        {
            _b.Check();
            _s.Exit += handler;
            return this;
        }

        /// <summary>
        /// Adds an order for the given citizen (by role or identifier); the order itself is computed by
        /// <paramref name="order"/>. Several orders are permitted.
        /// </summary>
        public QuestStageBuilder Order(string citizen, Func<CitizenRef, QuestContext, CitizenOrder> order)
        {
            _b.Check();
            // Only the delegate is required; a null citizen is stored as null.
            if (order == null)
                throw new ArgumentNullException(nameof(order));
            _s.Orders.Add((citizen?.Trim(), order));
            return this;
        }

        /// <summary>
        /// Sends the citizen to a place, resolved through the quest context; an unresolved place yields no order.
        /// </summary>
        public QuestStageBuilder Send(string citizen, string place, CitizenOrderOptions options = null)
        {
            // The place name is trimmed once here, but it is resolved through the context each
            // time the order is computed.
            string where = place?.Trim();
            return Order(citizen, (c, ctx) =>
            {
                QuestPlace p = ctx.Place(where);
                // Returning null means this citizen gets no order this time.
                if (!p.IsValid)
                    return null;
                return p.Kind == QuestPlaceKind.Building
                    ? QuestWorld.Order(ctx.Mod, c, p.Building, options)
                    : QuestWorld.Order(ctx.Mod, c, p.Address, options);
            });
        }

        /// <summary>
        /// Offers a choice spoken by the given citizen (role or identifier) while this stage is current;
        /// <paramref name="configure"/> sets its effects.
        /// </summary>
        public QuestStageBuilder Choice(string citizen, LocalizedText option, Action<QuestChoiceBuilder> configure = null)
        {
            _b.Check();
            // Index is the count before adding, so choices are numbered 0, 1, 2 in call order.
            // configure runs before the add, so if it throws, the choice is not added and its
            // index stays free.
            var c = new ChoiceDef { Index = _s.Choices.Count, Role = citizen?.Trim(), Option = option };
            configure?.Invoke(new QuestChoiceBuilder(_b, c));
            _s.Choices.Add(c);
            return this;
        }

        /// <summary>Declares the stage an illegal action, with an optional <paramref name="reason"/>.</summary>
        public QuestStageBuilder Illegal(LocalizedText reason = null)
        {
            _b.Check();
            _s.Illegal = true;
            // Calling Illegal() without a reason clears any reason given earlier.
            _s.IllegalText = reason;
            return this;
        }

        /// <summary>Sets whether the stage shows a header.</summary>
        public QuestStageBuilder Header(bool show = true)
        {
            _b.Check();
            _s.Header = show;
            return this;
        }
    }

    /// <summary>The effects of one offered choice (<see cref="QuestStageBuilder.Choice"/>).</summary>
    public sealed class QuestChoiceBuilder
    {
        private readonly QuestBuilder _b;
        private readonly ChoiceDef _c;

        internal QuestChoiceBuilder(QuestBuilder b, ChoiceDef c)
        {
            _b = b;
            _c = c;
        }

        /// <summary>The reply line of the choice.</summary>
        public QuestChoiceBuilder Reply(LocalizedText line)
        {
            _b.Check();
            _c.Reply = line;
            return this;
        }

        /// <summary>The continuation: the stage's own identifier within the same quest.</summary>
        public QuestChoiceBuilder Then(string stage)
        {
            _b.Check();
            _c.Then = stage?.Trim();
            return this;
        }

        /// <summary>Ends the quest with success through the choice.</summary>
        public QuestChoiceBuilder Complete()
        {
            _b.Check();
            _c.Complete = true;
            return this;
        }

        /// <summary>Ends the quest with failure through the choice.</summary>
        public QuestChoiceBuilder Fail(LocalizedText reason = null)
        {
            _b.Check();
            _c.Fail = true;
            _c.FailReason = reason;
            return this;
        }

        /// <summary>An own effect of the choice.</summary>
        public QuestChoiceBuilder Do(Action<QuestContext> action)
        {
            _b.Check();
            _c.Do += action;
            return this;
        }
    }

    /// <summary>What completion gives: money, social credit, items and more (<see cref="QuestBuilder.Reward"/>).</summary>
    public sealed class QuestRewardBuilder
    {
        private readonly QuestBuilder _b;
        private readonly RewardDef _r;

        internal QuestRewardBuilder(QuestBuilder b, RewardDef r)
        {
            _b = b;
            _r = r;
        }

        /// <summary>Money, in crows.</summary>
        public QuestRewardBuilder Money(int crows)
        {
            _b.Check();
            // Amounts add up: Money(100).Money(50) gives 150. Negative values are not rejected, so
            // they subtract.
            _r.Money += crows;
            return this;
        }

        /// <summary>Lockpicks.</summary>
        public QuestRewardBuilder Lockpicks(int count)
        {
            _b.Check();
            _r.Lockpicks += count;
            return this;
        }

        /// <summary>Social credit in game points.</summary>
        public QuestRewardBuilder SocialCredit(int points)
        {
            _b.Check();
            _r.Credit += points;
            return this;
        }

        /// <summary>An item given as a <see cref="ModItem"/>.</summary>
        public QuestRewardBuilder Item(ModItem item, int count = 1)
        {
            _b.Check();
            // A null item or a count of zero or less is silently ignored. Each entry fills either
            // the item or the preset name and leaves the other null.
            if (item != null && count > 0)
                _r.Items.Add((item, null, count));
            return this;
        }

        /// <summary>An item referenced by its preset name.</summary>
        public QuestRewardBuilder Item(string presetName, int count = 1)
        {
            _b.Check();
            if (!string.IsNullOrWhiteSpace(presetName) && count > 0)
                _r.Items.Add((null, presetName.Trim(), count));
            return this;
        }

        /// <summary>A sync disk given as the reward.</summary>
        public QuestRewardBuilder SyncDisk(SyncDisk disk)
        {
            _b.Check();
            if (disk != null)
                _r.Disks.Add(disk);
            return this;
        }

        /// <summary>A handler for anything the above do not cover.</summary>
        public QuestRewardBuilder Custom(Action<QuestRun> give)
        {
            _b.Check();
            if (give != null)
                _r.Custom.Add(give);
            return this;
        }

        /// <summary>The completion split of the reward (<see cref="QuestSplit"/>).</summary>
        public QuestRewardBuilder Split(QuestSplit split)
        {
            _b.Check();
            // Each call replaces the previous split.
            _r.Split = split;
            return this;
        }
    }
}
