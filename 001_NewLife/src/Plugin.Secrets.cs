/*
 * Runs the romance side of the plugin: break-ups with an NPC partner, the partner's evening
 * visits, player-to-player partnerships negotiated over network messages, a text dump of romance
 * state, and the hidden secrets of the life being lived. Secrets are rolled once from a seeded
 * random generator, revealed one at a time as game minutes pass, worsened or exposed by the daily
 * check, and closed through citizen actions registered in DeclareSecrets. Player partnerships pass
 * through _partnerMsg. An ask records _partnerAskedKey, and only a matching "yes" or "no" reply is
 * acted on. Keys to the partner's home are then handed out by a ten-second tick.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SodApi;

namespace NewLife;

public sealed partial class Plugin : SodPlugin<Plugin>
{
    /// <summary>
    /// Does nothing without a valid partner. Otherwise it drops the partner's trust, cuts their
    /// affection by 60, clears the partner on L when L is active or on the romance record
    /// otherwise, and always clears LivesWithYou before ending any marriage and telling the player
    /// why.
    /// </summary>
    private void BreakUp(string why)
    {
        CitizenRef partner = PartnerRef;
        if (!partner.IsValid)
            return;

        TrustedIds.Remove(partner.Id);
        AddAffection(partner.Id, -60);
        if (L.IsActive)
        {
            L.Partner = CitizenRef.None;
            L.PartnerName = "";
            // The lambda returns L unchanged. The fields were already edited in place, so this
            // call only pushes those edits through _life's update path.
            _life.Update(l => l);
        }
        else
        {
            _romance.Update(r =>
            {
                r.PartnerId = -1;
                r.PartnerName = "";
                r.LivesWithYou = false;
                return r;
            });
        }
        // Runs in both branches, because the L branch above leaves the romance record's
        // LivesWithYou untouched.
        _romance.Update(r =>
        {
            r.LivesWithYou = false;
            return r;
        });
        MarriageEnded();
        RefreshPanel();
        Sod.Hud.Notify(why, NotifyStyle.Warning);
        Mod.Log.Info("Dating: break-up – " + why);
    }

    private void PartnerLeaves()
    {
        BreakUp(Lang.F($"{PartnerFirstName} has had enough and left you."));
    }

    /// <summary>
    /// Acts only at hour 20 and only while the partner lives with you. At hour 19, or with
    /// LivesWithYou false, it returns at once.
    /// </summary>
    private void PartnerVisits(int hour)
    {
        if (!R.LivesWithYou || hour != 20)
            return;

        CitizenRef partner = PartnerRef;
        AddressRef home = L.IsActive ? L.Home : Sod.Player.Home;
        if (partner.IsValid && home.IsValid)
        {
            // Any exception from the move order is swallowed, so the visit simply does not happen.
            try
            {
                CitizenOrders.GoTo(partner, home);
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Key of the player this client last asked to be partners, or empty when no ask is pending.
    /// Only replies from that exact key are accepted.
    /// </summary>
    private string _partnerAskedKey = "";

    private void DeclarePlayerPartners()
    {
        // The check rejects null messages and any Kind of 10 or more characters. The four kinds
        // handled in OnPartnerMsg are all shorter than that.
        _partnerMsg = Mod.Net.Message<PartnerMsg>("partner", Senders.Anyone, NetDelivery.Reliable)
            .Validate((from, m) => m != null && m.Kind.Length < 10)
            .Handle((from, m) => OnPartnerMsg(from, m));

        // Offered only in multiplayer, only on a citizen that is another player, and only while
        // this player has no player partner.
        Sod.Content.Action("player-partner", Lang.TL("Ask to be partners"))
            .Targets(ActionTargets.Citizens)
            .Priority(9)
            .When(t => Sod.Session.IsMultiplayer
                && t.Citizen.Native != null
                && Sod.Session.IsPlayer(t.Citizen.Native)
                && R.PlayerPartnerKey.Length == 0)
            .Long(1d, Lang.TL("Asking"))
            .OnCompleted(ctx =>
            {
                PlayerRef player = Sod.Session.PlayerOf(((ActionTarget)ctx).Citizen.Native);
                if (!player.IsValid)
                    return;
                // A null key is stored as empty, which leaves no ask pending, so any reply is then
                // ignored.
                _partnerAskedKey = KeyOf(player) ?? "";
                _partnerMsg.ToPlayer(player, new PartnerMsg("ask", Sod.Session.LocalPlayer.Name ?? Lang.T("Someone")));
                Sod.Hud.Notify(Lang.F($"You asked {player.Name}. Waiting for an answer…"), NotifyStyle.Info);
            });

        // The target must be the current player partner and must not also be the player spouse, so
        // a married partner cannot be dropped through this action.
        Sod.Content.Action("player-breakup", Lang.TL("Break up"))
            .Targets(ActionTargets.Citizens)
            .Priority(1)
            .When(t => t.Citizen.Native != null
                && Sod.Session.IsPlayer(t.Citizen.Native)
                && R.PlayerPartnerKey.Length > 0
                && KeyOf(Sod.Session.PlayerOf(t.Citizen.Native)) == R.PlayerPartnerKey
                && M.PlayerSpouseKey != R.PlayerPartnerKey)
            .Long(1d, Lang.TL("Saying it"))
            .OnCompleted(ctx =>
            {
                PlayerRef player = Sod.Session.PlayerOf(((ActionTarget)ctx).Citizen.Native);
                // The other side is told first, and then the partnership is ended locally, without
                // waiting for an answer.
                _partnerMsg.ToPlayer(player, new PartnerMsg("breakup", Sod.Session.LocalPlayer.Name ?? ""));
                EndPlayerPartner(Lang.F($"You broke up with {player.Name}."));
            });

        Sod.Players.KnockedOut += e =>
        {
            try
            {
                // Only the partner's knock-out is announced, and never the local player's own. Any
                // exception is swallowed.
                if (e.IsLocalPlayer || R.PlayerPartnerKey.Length == 0 || KeyOf(e.Player) != R.PlayerPartnerKey)
                    return;
                Sod.Hud.Notify(Lang.F($"{e.Player.Name} is down!"), NotifyStyle.Warning);
            }
            catch
            {
            }
        };

        Mod.Ticks.Every(10d, Lang.T("partner keys"), PartnerKeysTick);
    }

    /// <summary>
    /// Echoes of this client's own messages are dropped. Replies and break-ups count only when the
    /// sender's key matches the pending ask or the current partner.
    /// </summary>
    private void OnPartnerMsg(PlayerRef from, PartnerMsg m)
    {
        if (from.IsLocal)
            return;

        switch (m.Kind)
        {
            case "ask":
                _bizPopup = Sod.Hud.Confirm(
                    Lang.F($"{from.Name} asks you to be partners"),
                    Lang.T("Partners get keys to each other's homes and are never trespassers there."),
                    yes =>
                    {
                        // The answer goes back to the asker. On "yes" both sides then record the
                        // partnership: this side here, and the asker when the "yes" arrives.
                        _partnerMsg.ToPlayer(from, new PartnerMsg(yes ? "yes" : "no", Sod.Session.LocalPlayer.Name ?? ""));
                        if (yes)
                            StartPlayerPartner(from);
                    },
                    Lang.T("Yes"),
                    Lang.T("No"));
                break;
            case "yes":
                if (_partnerAskedKey.Length == 0 || KeyOf(from) != _partnerAskedKey)
                    break;
                // The pending ask is cleared before starting, so a duplicate "yes" from the same
                // player is ignored.
                _partnerAskedKey = "";
                StartPlayerPartner(from);
                break;
            case "no":
                if (_partnerAskedKey.Length == 0 || KeyOf(from) != _partnerAskedKey)
                    break;
                _partnerAskedKey = "";
                Sod.Hud.Notify(Lang.F($"{from.Name} said no."), NotifyStyle.Info);
                break;
            case "breakup":
                if (R.PlayerPartnerKey.Length == 0 || KeyOf(from) != R.PlayerPartnerKey)
                    break;
                EndPlayerPartner(Lang.F($"{from.Name} broke up with you."));
                break;
        }
    }

    /// <summary>
    /// Stores the partner's key and name on the romance record. EndPlayerPartner clears the same
    /// two fields.
    /// </summary>
    private void StartPlayerPartner(PlayerRef p)
    {
        _romance.Update(r =>
        {
            r.PlayerPartnerKey = KeyOf(p);
            r.PlayerPartnerName = p.Name ?? "";
            return r;
        });
        _lastPublished = "";
        Sod.Hud.Notify(Lang.F($"You and {p.Name} are partners now."), NotifyStyle.Success);
        Mod.Log.Info("Dating: partners with player " + p.Name);
    }

    private void EndPlayerPartner(string why)
    {
        _romance.Update(r =>
        {
            r.PlayerPartnerKey = "";
            r.PlayerPartnerName = "";
            return r;
        });
        _lastPublished = "";
        Sod.Hud.Notify(why, NotifyStyle.Warning);
    }

    /// <summary>
    /// Skips the tick when there is no romance record, no player partner, no player list, or the
    /// player is not ready.
    /// </summary>
    private void PartnerKeysTick()
    {
        if (_romance is null || R.PlayerPartnerKey.Length == 0 || _players is null || !Sod.Player.IsReady)
            return;

        // _partnerKeysGiven.Add returns false for a home already handled, so each partner home id
        // triggers the key grant at most once. A negative Home means no home is known.
        if (!_players.TryGetValue(R.PlayerPartnerKey, out CoopPlayer partner) || partner == null || partner.Home < 0
            || !_partnerKeysGiven.Add(partner.Home))
            return;

        // The id was recorded just above, so an id whose address turns out invalid is not tried
        // again.
        AddressRef home = AddressById(partner.Home);
        if (!home.IsValid)
            return;

        // Gives both the key and the passcode for the same address.
        Sod.Player.AddKey(home, false);
        Sod.Player.AddPasscode(home, false);
        Sod.Hud.Notify(Lang.F($"You have the keys to {R.PlayerPartnerName}'s home: {home.Name}."), NotifyStyle.Info);
    }

    /// <summary>
    /// Builds a multi-line debug block. It returns an empty string when no romance record exists.
    /// </summary>
    private string DumpRomance()
    {
        if (_romance is null)
            return "";

        RomanceState romance = R;
        string partner = PartnerRef.IsValid ? $"{PName} ({MoodWord(PMood)}, mood {PMood})" : "none";
        string playerPartner = romance.PlayerPartnerName.Length > 0 ? romance.PlayerPartnerName : "-";
        string date = romance.DateWith >= 0
            ? $"{NameOf(romance.DateWith)} at {romance.DatePlaceName}, minute {romance.DateMinute}"
            : "none";
        // Lists up to eight people, highest affection first. With scores 40, 90 and 10 it prints
        // the 90 entry, then 40, then 10.
        string affection = string.Join(", ", romance.Affection
            .OrderByDescending(kv => kv.Value)
            .Take(8)
            .Select(kv => $"{NameOf(kv.Key)} {kv.Value}"));

        return "== Romance\n"
            + $"  partner: {partner}, lives with you {romance.LivesWithYou}, player partner {playerPartner}\n"
            + MarriageLine()
            + "  date: "
            + date
            + "\n  affection: "
            + affection
            + "\n";
    }

    /// <summary>
    /// Gives the first secret of that kind that is revealed but not resolved, or null. Unrevealed
    /// and finished secrets never match.
    /// </summary>
    private Secret Open(string kind)
    {
        return L.Secrets.FirstOrDefault(s => s.Kind == kind && s.Revealed && !s.Resolved);
    }

    /// <summary>
    /// Uses the first space-separated word of L.Name, with a null name treated as empty.
    /// </summary>
    private string OriginalFirstName => (L.Name ?? "").Split(' ').FirstOrDefault() ?? "They";

    /// <summary>
    /// Runs once per life, guarded by SecretsRolled. The generator is seeded from the target id (id
    /// 3 gives 3*7919+17 = 23774), so the same NPC in the same world draws the same numbers. Which
    /// draws happen still depends on which branches below run.
    /// </summary>
    private void RollSecrets(Human npc)
    {
        if (L.SecretsRolled || npc == null)
            return;

        Random rng = new Random(L.Target.Id * 7919 + 17);
        List<Secret> secrets = new List<Secret>();

        Human lover = FindLover(npc);
        if (lover != null)
            secrets.Add(new Secret { Kind = "affair", WhoId = lover.humanID, WhoName = lover.DisplayName() });

        Human enemy = FindEnemy(npc, lover);
        // A grudge needs a disliked acquaintance and then passes a 70% roll.
        if (enemy != null && rng.NextDouble() < 0.7)
            secrets.Add(new Secret { Kind = "grudge", WhoId = enemy.humanID, WhoName = enemy.DisplayName() });

        // There is a 45% chance of a debt of 50 times 3..10, that is 150 to 500 Crows. With no
        // collector found, WhoId is -1 and the name is a generic loan shark.
        if (rng.NextDouble() < 0.45)
        {
            Human collector = PickCollector(rng);
            secrets.Add(new Secret
            {
                Kind = "debt",
                Amount = 50 * rng.Next(3, 11),
                WhoId = collector?.humanID ?? -1,
                WhoName = (collector is not null ? collector.DisplayName() : null) ?? Lang.T("the loan shark"),
            });
        }

        string spot = PickStashSpot(rng);
        // A stash amount runs 80 to 300 Crows. It is added for certain when nothing else was
        // rolled, and otherwise on a 50% roll.
        if (spot != null && (secrets.Count == 0 || rng.NextDouble() < 0.5))
            secrets.Add(new Secret { Kind = "stash", Item = spot, Amount = 10 * rng.Next(8, 31) });

        // A fallback debt of 100 to 250 Crows guarantees at least one secret.
        if (secrets.Count == 0)
        {
            Human collector = PickCollector(rng);
            secrets.Add(new Secret
            {
                Kind = "debt",
                Amount = 50 * rng.Next(2, 6),
                WhoId = collector?.humanID ?? -1,
                WhoName = (collector is not null ? collector.DisplayName() : null) ?? Lang.T("the loan shark"),
            });
        }

        // Sorting by random keys shuffles the list, and then at most two secrets are kept.
        secrets = secrets.OrderBy(_ => rng.Next()).Take(2).ToList();

        // The first secret surfaces 60 game minutes from now and the second one day (1440 minutes)
        // later.
        long revealAt = Sod.Time.Now.AbsoluteMinute + 60;
        foreach (Secret secret in secrets)
        {
            secret.RevealAt = revealAt;
            revealAt += 1440;
        }

        L.Secrets = secrets;
        L.SecretsRolled = true;
        _life.Update(l => l);
        Mod.Log.Info("Secrets for " + L.Name + ": " + (secrets.Count == 0
            ? "none"
            : string.Join(", ", secrets.Select(s => s.Kind + (s.WhoName.Length > 0 ? " (" + s.WhoName + ")" : "")))));
    }

    /// <summary>
    /// Prefers a living "paramour". Otherwise it returns the first living, non-player acquaintance
    /// other than the partner whose connections include "paramour" or "lover", compared
    /// case-insensitively. Any exception yields null.
    /// </summary>
    private static Human FindLover(Human npc)
    {
        try
        {
            if (Native.Get(npc, "paramour") is Human paramour && paramour.IsAlive())
                return paramour;

            Human partner = Native.Get(npc, "partner") as Human;
            foreach (object acquaintance in Native.Items(Native.Get(npc, "acquaintances")))
            {
                if (Native.Get(acquaintance, "with") is not Human other || other.isPlayer || !other.IsAlive())
                    continue;
                if (partner != null && other.humanID == partner.humanID)
                    continue;

                foreach (object connection in Native.Items(Native.Get(acquaintance, "connections")))
                {
                    string kind = connection?.ToString() ?? "";
                    if (kind.Equals("paramour", StringComparison.OrdinalIgnoreCase) || kind.Equals("lover", StringComparison.OrdinalIgnoreCase))
                        return other;
                }
            }
        }
        catch
        {
        }
        return null;
    }

    /// <summary>
    /// Picks the acquaintance with the lowest "like" below 0.25 among those known at least 0.3,
    /// excluding players, the dead, the partner and the lover. Someone with like 0.1 and known 0.5
    /// wins over like 0.2. Ties keep the earlier one.
    /// </summary>
    private static Human FindEnemy(Human npc, Human lover)
    {
        Human enemy = null;
        float lowestLike = 0.25f;
        try
        {
            Human partner = Native.Get(npc, "partner") as Human;
            foreach (object acquaintance in Native.Items(Native.Get(npc, "acquaintances")))
            {
                if (Native.Get(acquaintance, "with") is not Human other || other.isPlayer || !other.IsAlive())
                    continue;
                if (partner != null && other.humanID == partner.humanID)
                    continue;
                if (lover != null && other.humanID == lover.humanID)
                    continue;

                if (Native.TryFloat(acquaintance, "like", out float like) && Native.TryFloat(acquaintance, "known", out float known)
                    && known >= 0.3f && like < lowestLike)
                {
                    enemy = other;
                    lowestLike = like;
                }
            }
        }
        catch
        {
        }
        return enemy;
    }

    /// <summary>
    /// Picks uniformly among citizens that pass CouldCollectDebt. It returns null when there are
    /// none or the query throws, and in that case no random number is drawn.
    /// </summary>
    private Human PickCollector(Random rng)
    {
        try
        {
            List<Citizen> candidates = Sod.World.Citizens.Where(CouldCollectDebt).ToList();
            if (candidates.Count > 0)
                return candidates[rng.Next(candidates.Count)];
        }
        catch
        {
        }
        return null;
    }

    /// <summary>
    /// Needs a valid home on L. Names are made distinct, so each preset type is equally likely
    /// however many copies the home holds.
    /// </summary>
    private string PickStashSpot(Random rng)
    {
        if (!L.Home.IsValid)
            return null;

        try
        {
            List<string> spots = Sod.World.InteractablesIn(L.Home)
                .Select(i => i.PresetName())
                .Where(p => !string.IsNullOrEmpty(p) && MatchesWords(p, StashSpots))
                .Distinct()
                .ToList();
            if (spots.Count > 0)
                return spots[rng.Next(spots.Count)];
        }
        catch
        {
        }
        return null;
    }

    /// <summary>
    /// Reveals at most one due secret per call and returns right after it. Secrets due later wait
    /// for a following call.
    /// </summary>
    private void RevealSecrets()
    {
        if (!L.IsActive || L.Secrets == null)
            return;

        long now = Sod.Time.Now.AbsoluteMinute;
        foreach (Secret secret in L.Secrets)
        {
            if (secret.Revealed || secret.RevealAt > now)
                continue;

            secret.Revealed = true;
            // A debt falls due three days after it is revealed. SecretStory names that same day
            // through WeekdayIn(3).
            if (secret.Kind == "debt")
                secret.DueDay = Sod.Time.Now.DayIndex + 3;
            _life.Update(l => l);

            string story = SecretStory(secret);
            Mod.Log.Info("Secret found: " + secret.Kind + " – " + story);
            // While another popup is open, the story goes into a notice instead and the reveal
            // still counts.
            if (PopupBusy || (_secretPopup is not null && !_secretPopup.IsDone))
            {
                Sod.Hud.Notify(Lang.T("A secret: ") + story, NotifyStyle.Warning);
                return;
            }

            _secretPopup = Sod.Hud.Message(
                Lang.F($"{OriginalFirstName}'s secret"),
                story + Lang.T("\n\n(Ctrl+Alt+K lists your secrets.)"),
                null,
                null);
            return;
        }
    }

    /// <summary>
    /// Builds the player-facing text for a secret. "who" is the first word of WhoName, and an
    /// unknown kind gives an empty string.
    /// </summary>
    private string SecretStory(Secret s)
    {
        string first = OriginalFirstName;
        string partner = L.PartnerName.Length > 0 ? PartnerFirstName : "";
        string who = s.WhoName.Split(' ').FirstOrDefault() ?? s.WhoName;

        switch (s.Kind)
        {
            case "affair":
            {
                string note = Lang.F($"A folded note in {first}'s coat: \"Same place Thursday? I miss you. – {who}\"\n");
                string truth = partner.Length > 0
                    ? Lang.F($"{first} was seeing {s.WhoName} behind {partner}'s back.")
                    : Lang.F($"{first} was secretly seeing {s.WhoName}.");
                return note + truth + Lang.F($"\nTalk to {who} to end it – or keep it going.");
            }
            case "debt":
            {
                string letter = Lang.F($"A letter under the door: \"{first} still owes us {s.Amount} Crows. You have until {WeekdayIn(3)}.\" – {s.WhoName}\n");
                string pay = Lang.T("Pay with Ctrl+Alt+K");
                // With WhoId -1 there is no person to pay. This matches the pay action, which
                // requires WhoId >= 0.
                string inPerson = s.WhoId >= 0 ? Lang.F($" or hand it to {who} in person.") : ".";
                return letter + pay + inPerson;
            }
            case "grudge":
                return Lang.F($"{s.WhoName} hasn't spoken to {first} in months. Whatever happened between them, it isn't forgiven.\n")
                    + Lang.F($"Talk to {who} to make peace.");
            case "stash":
                return Lang.F($"Scribbled in {first}'s notebook: \"Rainy-day money – {Format.Job(s.Item).ToLowerInvariant()}.\"\nIt must be somewhere at home.");
            default:
                return "";
        }
    }

    /// <summary>
    /// The daily generator is seeded by day and target, so day 10 and id 3 give 313.
    /// </summary>
    private void SecretsNewDay()
    {
        if (!L.IsActive || L.Secrets == null)
            return;

        long today = Sod.Time.Now.DayIndex;
        Random rng = new Random((int)(today * 31 + L.Target.Id));

        Secret debt = Open("debt");
        // A debt counts as overdue from the day after DueDay.
        if (debt != null && today > debt.DueDay)
        {
            // The beating takes up to 30% of max health but never pushes health below 20% of max.
            // With max 100: health 90 loses 30, health 35 loses 15, and health 15 loses nothing.
            float beating = Math.Min(Sod.Player.MaxHealth * 0.3f, Math.Max(0f, Sod.Player.Health - Sod.Player.MaxHealth * 0.2f));
            if (beating > 0f)
                Sod.Player.Hurt(beating, false, true);
            // The debt grows by a quarter, rounded, so 200 becomes 250. It is then due two days
            // later.
            debt.Amount = (int)Math.Round(debt.Amount * 1.25);
            debt.DueDay = today + 2;
            Sod.Hud.Notify(Lang.F($"{debt.WhoName}'s people paid you a visit. You now owe {debt.Amount} Crows, due {WeekdayIn(2)}."), NotifyStyle.Warning);
            GiveCredit(-15, Lang.T("an unpaid debt"));
            Mod.Log.Info($"Secret: debt overdue → {debt.Amount}");
        }

        Secret affair = Open("affair");
        // An affair kept going while L has a valid partner carries a 12% chance each day of being
        // found out, which closes it.
        if (affair != null && affair.Kept && L.Partner.IsValid && rng.NextDouble() < 0.12)
        {
            affair.Resolved = true;
            affair.Outcome = Lang.T("found out");
            ChangeMood(-40, Lang.F($"{PartnerFirstName} found {affair.WhoName.Split(' ')[0]}'s letters."));
            GiveCredit(-30, Lang.T("an affair came out"));
            Mod.Log.Info("Secret: the partner found out about the affair");
        }

        _life.Update(l => l);
    }

    /// <summary>
    /// Finds today's position in WeekdayNames by comparing names case-insensitively and wraps with
    /// % 7, so index 5 plus 3 gives index 1. When no name matches it falls back to a plain day
    /// count.
    /// </summary>
    private static string WeekdayIn(int days)
    {
        int today = Array.FindIndex(WeekdayNames,
            n => string.Equals(n, Sod.Time.Now.Weekday.ToString(), StringComparison.OrdinalIgnoreCase));
        if (today >= 0)
            return Lang.T(WeekdayNames[(today + days) % 7]);
        return Lang.F($"{days} days from now");
    }

    /// <summary>
    /// Registers four actions. Each appears only while the matching secret is open, and only on the
    /// person named in it, or for the stash only on a home item whose preset equals the stored
    /// spot.
    /// </summary>
    private void DeclareSecrets()
    {
        Sod.Content.Action("secret-affair", Lang.TL("Talk about us"))
            .Targets(ActionTargets.Citizens)
            .Priority(7)
            .When(target =>
            {
                Secret secret = Open("affair");
                return secret != null && target.Citizen.IsValid && target.Citizen.Id == secret.WhoId;
            })
            .Long(1.5, Lang.TL("Taking them aside"))
            .OnCompleted(ctx => AffairTalk());

        Sod.Content.Action("secret-peace", Lang.TL("Make peace"))
            .Targets(ActionTargets.Citizens)
            .Priority(7)
            .When(target =>
            {
                Secret secret = Open("grudge");
                return secret != null && target.Citizen.IsValid && target.Citizen.Id == secret.WhoId;
            })
            .Long(6d, Lang.TL("Clearing the air"))
            .OnCompleted(ctx => MakePeace());

        Sod.Content.Action("secret-pay", Lang.TL("Pay what you owe"))
            .Targets(ActionTargets.Citizens)
            .Priority(7)
            .When(target =>
            {
                Secret secret = Open("debt");
                return secret != null && secret.WhoId >= 0 && target.Citizen.IsValid && target.Citizen.Id == secret.WhoId;
            })
            .Require(target =>
            {
                Secret secret = Open("debt");
                return secret != null && Sod.Player.Money >= secret.Amount;
            }, new LocalizedText(Lang.T("Not enough Crows")))
            .Long(2d, Lang.TL("Counting it out"))
            .OnCompleted(ctx => PayDebt());

        Sod.Content.Action("secret-stash", Lang.TL("Search for the stash"))
            .Targets(ActionTargets.Furniture | ActionTargets.Items | ActionTargets.Other)
            .Priority(7)
            .When(target =>
            {
                Secret secret = Open("stash");
                return secret != null && target.Address == L.Home && target.PresetName == secret.Item;
            })
            .Long(5d, Lang.TL("Searching"))
            .OnCompleted(ctx => FindStash());
    }

    /// <summary>
    /// Option 0 changes nothing, option 1 closes the affair and sets the lover's like to 0.2, and
    /// option 2 marks it kept with like 1. Kept is what exposes it to the daily discovery roll in
    /// SecretsNewDay.
    /// </summary>
    private void AffairTalk()
    {
        Secret s = Open("affair");
        if (s == null || PopupBusy)
            return;

        string who = s.WhoName.Split(' ')[0];
        string ending = L.Partner.IsValid ? PartnerFirstName + Lang.T(" never has to know") : Lang.T("it's over");
        string keeping = L.Partner.IsValid
            ? Lang.F($"Keep it secret: {who} stays close – but every day there's a chance {PartnerFirstName} finds out.")
            : Lang.T("Keep it: you go on seeing each other.");

        _secretPopup = Sod.Hud.Popup(
            who ?? "",
            Lang.F($"{who} looks at you, waiting.\n\nEnd it: {who} will be hurt, but {ending}.\n") + keeping,
            new[] { Lang.T("Not now"), Lang.T("End it"), s.Kept ? Lang.T("Keep going") : Lang.T("Keep it secret") },
            i =>
            {
                if (i == 1)
                {
                    s.Resolved = true;
                    s.Outcome = "ended";
                    Relationships.SetLike(((CitizenRef)s.WhoId).Native, Sod.Player.Native, 0.2f);
                    Sod.Hud.Notify(Lang.F($"You ended it with {who}."), NotifyStyle.Info);
                    GiveCredit(15, Lang.T("ended the affair"));
                }
                else if (i == 2)
                {
                    s.Kept = true;
                    Relationships.SetLike(((CitizenRef)s.WhoId).Native, Sod.Player.Native, 1f);
                    Sod.Hud.Notify(Lang.F($"You and {who} keep your secret."), NotifyStyle.Info);
                }
                // The save runs for every choice, including "Not now".
                _life.Update(l => l);

                string outcome = i switch
                {
                    2 => "kept",
                    1 => "ended",
                    _ => Lang.T("not now"),
                };
                Mod.Log.Info("Secret: affair → " + outcome);
            });
    }

    /// <summary>
    /// Closes the grudge, sets the other person's like toward the player to 0.65 and adds 20
    /// credit. The person is added to TrustedIds only when _relations.Value is true.
    /// </summary>
    private void MakePeace()
    {
        Secret secret = Open("grudge");
        if (secret == null)
            return;

        secret.Resolved = true;
        secret.Outcome = Lang.T("made peace");
        Relationships.SetLike(((CitizenRef)secret.WhoId).Native, Sod.Player.Native, 0.65f);
        if (_relations.Value)
            TrustedIds.Add(secret.WhoId);
        _life.Update(l => l);
        Sod.Hud.Notify(Lang.F($"You and {secret.WhoName.Split(' ')[0]} put it behind you."), NotifyStyle.Success);
        GiveCredit(20, Lang.T("made peace"));
        Mod.Log.Info("Secret: grudge → made peace");
    }
}
