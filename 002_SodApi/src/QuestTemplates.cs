/*
 * Provides ready-made quest shapes. Each public method checks or defaults its arguments at once
 * and returns an Action<QuestBuilder> that declares roles, items, stages, goals and fail rules
 * when it is run. Names in braces in the texts, such as {client}, match the role names the same
 * template declares. Roles are declared before the roles whose filters refer to them, which is the
 * order that QuestSetup.Validate requires. Close is a helper for Tail's first, locally checked
 * goal.
 */
using System;

namespace SodApi
{
    /// <summary>
    /// Ready-made quest shapes built on the game's own dialog and mission systems.
    /// </summary>
    public static class QuestTemplates
    {
        /// <summary>
        /// Pairs an English text with a "Russian" translation.
        /// </summary>
        private static LocalizedText T(string en, string ru) => new(en, ("Russian", ru));

        /// <summary>Take a package from the giver to a nearby business before the deadline, then collect the pay from the giver.</summary>
        public static Action<QuestBuilder> Delivery(ModItem package, GameSpan? deadline = null, float maxDistance = 400f)
        {
            // Throws when the template is created, before any builder runs.
            if (package == null) throw new ArgumentNullException(nameof(package));
            // The deadline defaults to three hours.
            GameSpan limit = deadline ?? GameSpan.FromHours(3);

            // The drop point is a business within maxDistance of the client but more than 40 from
            // them. Losing the package or the client's death fails the quest in any stage.
            return q => q
                .Summary(T("{client} needs {package} taken to {drop} before {deadline}. Don't open it, don't lose it.",
                           "{client} просит доставить {package} в {drop} до {deadline}. Не открывать, не терять."))
                .Citizen("client", c => c.Giver())
                .Place("drop", p => p.Business().Near("client", maxDistance).Where(pl => pl.DistanceTo("client") > 40f))
                .Item("package", i => i.Custom(package).GiveOnStart(false))
                .Stage("deliver", s => s
                    .Text(T("Bring {package} to {drop} before {deadline}.", "Доставьте {package} в {drop} до {deadline}."))
                    .Goal(QuestGoal.Deliver("package", "drop"))
                    .Deadline(limit, null))
                .Stage("paid", s => s
                    .Text(T("Collect your pay from {client}.", "Заберите оплату у {client}."))
                    .Goal(QuestGoal.TalkTo("client")))
                .FailIf(QuestFail.ItemLost("package"), QuestFail.CitizenDead("client"));
        }

        /// <summary>Pick up an item spawned in a residence near the giver and bring it back to them.</summary>
        public static Action<QuestBuilder> Fetch(ModItem item, float maxDistance = 400f)
        {
            // Throws when the template is created, before any builder runs.
            if (item == null) throw new ArgumentNullException(nameof(item));

            // The residence lies between 40 and maxDistance from the client. The item uses SpawnAt
            // on a place role, which is the kind Validate requires for it.
            return q => q
                .Summary(T("{client} left {item} at {place} and can't go back. Fetch it.",
                           "{client} оставил(а) {item} в {place} и не может вернуться. Принесите."))
                .Citizen("client", c => c.Giver())
                .Place("place", p => p.Residence().Near("client", maxDistance).Where(pl => pl.DistanceTo("client") > 40f))
                .Item("item", i => i.Custom(item).SpawnAt("place"))
                .Stage("find", s => s.Text(T("Find {item} in {place}.", "Найдите {item} в {place}.")).Goal(QuestGoal.PickUp("item")))
                .Stage("return", s => s.Text(T("Bring {item} to {client}.", "Отнесите {item}: {client}.")).Goal(QuestGoal.Deliver("item", "client")))
                .FailIf(QuestFail.ItemLost("item"), QuestFail.CitizenDead("client"));
        }

        /// <summary>Find a person close by, follow them to a business without being noticed, and report where they went.</summary>
        public static Action<QuestBuilder> Tail(float maxDistance = 30f)
        {
            // The mark is someone within 80 of the player, and the destination is a business
            // between 60 and 500 from the mark. The find stage ends once Close sees the player
            // within 20 of the mark. The tail stage sends the mark to the destination for 30
            // minutes and fails if the mark notices the player or the TooFar rule triggers.
            // Validate requires a Tail goal's A to be a citizen and its B a place, as here.
            return q => q
                .Summary(T("{client} wants to know where {mark} goes. Follow them. Don't get noticed.",
                           "{client} хочет знать, куда ходит {mark}. Проследите. Не попадитесь."))
                .Citizen("client", c => c.Giver())
                .Citizen("mark", c => c.NearPlayer(80f))
                .Place("destination", p => p.Business().Near("mark", 500f).Where(pl => pl.DistanceTo("mark") > 60f))
                .Stage("find", s => s
                    .Text(T("Find {mark}. They are close by.", "Найдите: {mark}. Где-то рядом."))
                    .Goal(QuestGoal.WhenLocal(run => Close(run, "mark", 20f)).Text(T("Get close to {mark}", "Подберитесь к {mark}"))))
                .Stage("tail", s => s
                    .Text(T("Follow {mark} without being noticed.", "Следуйте за {mark} незаметно."))
                    .Send("mark", "destination", new CitizenOrderOptions { StayFor = GameSpan.FromMinutes(30) })
                    .Goal(QuestGoal.Tail("mark", "destination", maxDistance))
                    .FailIf(QuestFail.NoticedBy("mark"), QuestFail.TooFar("mark", 90f, 45)))
                .Stage("report", s => s
                    .Text(T("Tell {client} where {mark} went.", "Расскажите {client}, куда ходил(а) {mark}."))
                    .Goal(QuestGoal.Answer("client", QuestQuestion.Where(T("Where did {mark} go?", "Куда ходил(а) {mark}?"), "destination"))))
                .FailIf(QuestFail.CitizenDead("client"), QuestFail.CitizenDead("mark"));
        }

        /// <summary>Watch a place near the player for a while and report who visited it. The visitor is sent there during the watch.</summary>
        public static Action<QuestBuilder> Stakeout(GameSpan? watch = null)
        {
            // The watch defaults to one hour. The visitor's stay at the place is set to one hour
            // in the code below, separately from `span`.
            GameSpan span = watch ?? GameSpan.FromHours(1);

            // The visitor is declared after the place because its Near filter refers to "place".
            return q => q
                .Summary(T("{client} thinks someone visits {place}. Watch it and report who comes.", "{client} уверен(а), что к {place} кто-то ходит. Понаблюдайте и доложите."))
                .Citizen("client", c => c.Giver())
                .Place("place", p => p.NearPlayer(400f))
                .Citizen("visitor", c => c.Near("place", 300f))
                .Stage("watch", s => s
                    .Text(T("Watch {place}.", "Наблюдайте за {place}."))
                    .Send("visitor", "place", new CitizenOrderOptions { StayFor = GameSpan.FromHours(1) })
                    .Goal(QuestGoal.StayNear("place", span)))
                .Stage("report", s => s
                    .Text(T("Tell {client} who came to {place}.", "Расскажите {client}, кто приходил в {place}."))
                    .Goal(QuestGoal.Answer("client", QuestQuestion.Who(T("Who came to {place}?", "Кто приходил в {place}?"), "visitor"))))
                .FailIf(QuestFail.CitizenDead("client"));
        }

        /// <summary>
        /// Returns false if the role has no native Human or the player is not ready; otherwise it
        /// compares their distance with `metres`.
        /// </summary>
        private static bool Close(QuestRun run, string role, float metres)
        {
            Human h = run.Citizen(role).Native;
            return h != null && Sod.Player.IsReady && QuestWorld.Dist(Sod.Player.Position, h.Position()) <= metres;
        }

        /// <summary>Ask up to three people near the player what they saw; the first witness names the suspect. Then tell the giver who it was.</summary>
        public static Action<QuestBuilder> Interview(int witnesses = 3)
        {
            // Keeps between one and three witnesses: 5 gives 3, and 0 gives 1.
            int n = Math.Clamp(witnesses, 1, 3);
            LocalizedText ask = T("Seen anything strange around here lately?", "Не замечали здесь ничего странного?");

            return q =>
            {
                // "suspect" is declared with no filter.
                q.Summary(T("{client} wants to know who has been snooping around. Ask the people nearby.",
                            "{client} хочет знать, кто тут вынюхивает. Расспросите людей поблизости."))
                    .Citizen("client", c => c.Giver())
                    .Citizen("suspect");

                // Declares the roles witness1 to witnessN, each chosen within 60 of the player.
                for (int i = 1; i <= n; i++) q.Citizen("witness" + i, c => c.NearPlayer(60f));

                q.Stage("interview", s =>
                {
                    s.Text(T("Ask the witnesses what they saw.", "Расспросите свидетелей."));
                    // Only witness1 names the suspect; the others answer that they saw nothing.
                    // Wire turns each Ask goal into its own dialog line, keyed by the goal's
                    // index.
                    for (int i = 1; i <= n; i++) s.Goal(QuestGoal.Ask("witness" + i, ask, i == 1 ? T("Yeah. {suspect}. Kept looking over their shoulder.", "Да. {suspect}. Всё время озирался(ась).") : T("Can't say I did.", "Не припомню.")).Text(T("Ask {witness" + i + "}", "Расспросите: {witness" + i + "}")));
                });

                q.Stage("report", s => s
                    .Text(T("Tell {client} who it was.", "Скажите {client}, кто это был."))
                    .Goal(QuestGoal.Answer("client", QuestQuestion.Who(T("Who has been snooping around?", "Кто тут вынюхивал?"), "suspect"))));

                // Only the client's death fails this quest.
                q.FailIf(QuestFail.CitizenDead("client"));
            };
        }

        /// <summary>Get into someone's home, take an item spawned there without being spotted, get out unseen and bring it to the giver.</summary>
        public static Action<QuestBuilder> BreakIn(ModItem item)
        {
            // Throws when the template is created, before any builder runs.
            if (item == null) throw new ArgumentNullException(nameof(item));

            // The mark must have a valid home, and the place is that home. Being spotted fails the
            // quest only during the take and escape stages, while losing the item or the client's
            // death fails it in any stage.
            return q => q
                .Summary(T("{mark} has something that belongs to {client}: {item}. Get into {place} and take it back.",
                            "У {mark} есть вещь {client}: {item}. Проникните в {place} и заберите."))
                .Citizen("client", c => c.Giver())
                .Citizen("mark", c => c.Where(x => x.Home.IsValid))
                .Place("place", p => p.HomeOf("mark"))
                .Item("item", i => i.Custom(item).SpawnAt("place"))
                .Stage("enter", s => s
                    .Text(T("Get into {place}.", "Проникните в {place}."))
                    .Goal(QuestGoal.GoTo("place")))
                .Stage("take", s => s
                    .Text(T("Find {item}.", "Найдите {item}."))
                    .Goal(QuestGoal.PickUp("item"))
                    .FailIf(QuestFail.Spotted()))
                .Stage("escape", s => s
                    .Text(T("Get out of {place} unseen.", "Выберитесь из {place} незамеченным."))
                    .Goal(QuestGoal.Leave("place"))
                    .FailIf(QuestFail.Spotted()))
                .Stage("return", s => s
                    .Text(T("Bring {item} to {client}.", "Отнесите {item}: {client}."))
                    .Goal(QuestGoal.Deliver("item", "client")))
                .FailIf(QuestFail.ItemLost("item"), QuestFail.CitizenDead("client"));
        }
    }
}
