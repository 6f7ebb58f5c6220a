/*
 * Turns the game's current murder or kidnap plan into a paid client case, lets the player answer
 * it by naming the killer, and shows the agency's tabbed window. CheckMurderClients adds each
 * victim's id to the office's MurderOffered list, and that list stops a second offer for the same
 * victim. A guess typed into AskKillerName's prompt goes to Accuse, which either solves the case
 * or counts the wrong guess. OpenAgencyWindow creates the overlay on first use, holds an input
 * capture while it is open and refills the list on every tab change. Buttons that open popups
 * close the window first through FromWindow. After any failure in the window, the popup board is
 * used for the rest of the session.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.Json;
using BepInEx;
using SodApi;
using UnityEngine;
using UnityEngine.UI;
using Citizen = Human;

namespace NewLife;

public sealed partial class Plugin : SodPlugin<Plugin>
{
    /// <summary>
    /// Builds at most one client request per victim, and only once the case has reached the point
    /// where someone would ask for help.
    /// </summary>
    private void CheckMurderClients()
    {
        MurderPlanInfo m;
        // Any exception while reading the plan counts as having no plan, so the check does
        // nothing.
        try { m = Sod.Murders.Current; }
        catch { return; }
        if (!m.IsKnown || !m.Victim.IsValid || !m.Killer.IsValid) return;
        int victim = m.Victim.Id;
        // The victim's id stays in MurderOffered after the offer, so later calls return here for
        // the same victim.
        if (_office.Value.MurderOffered.Contains(victim)) return;
        Human? v = m.Victim.Native;
        if (v == null) return;
        bool kidnap = m.CaseKind == MurderCaseKind.Kidnap;
        // A missing-person request comes only while the victim is alive, the case is running and
        // the phase is past Executing. A murder request comes once the victim is dead.
        bool due = kidnap ? !v.isDead && m.IsRunning && m.Phase > MurderPhase.Executing
                          : v.isDead;
        if (!due) return;
        // A family member who asks: the spouse first, then any living relative
        var client = Native.Get(v, "partner") as Human;
        // If there is no partner or the partner is dead, the client is the living relative with
        // the lowest id. With none at all, client stays null, and the case gets a family name and
        // a ClientId of -1.
        if (client == null || client.isDead)
            foreach (int peer in KnownIds(v).Where(id => id != victim).OrderBy(id => id))
            {
                Human? h = ((CitizenRef)peer).Native;
                if (h != null && !h.isDead) { client = h; break; }
            }
        // The base reward is 1000 to 1500 for a kidnap or 1500 to 2500 for a murder, in steps of
        // 100. It is scaled by PayFactor and rounded to the nearest 10. With a PayFactor of 1 and
        // a roll of 4, a murder pays 1900. The Id ties the case to the victim.
        var c = new ClientCase
        {
            Id = $"{(kidnap ? "kidnap" : "murder")}-{victim}",
            Kind = kidnap ? "kidnap" : "murder",
            ClientName = client != null ? client.DisplayName() : Lang.F($"The family of {m.Victim.Name}"),
            ClientId = client?.humanID ?? -1,
            TargetId = victim, TargetName = m.Victim.Name, KillerId = m.Killer.Id,
            Reward = (int)(Math.Round((kidnap ? 1000 + _rng.Next(6) * 100
                                              : 1500 + _rng.Next(11) * 100) * PayFactor / 10.0) * 10),
            Credit = kidnap ? 40 : 50,
        };
        // The victim is recorded before the notice and the mail go out, so the next check cannot
        // offer this victim again.
        _office.Update(o => { o.MurderOffered = [.. o.MurderOffered, victim]; return o; });
        Sod.Hud.Notify(Lang.F($"{c.ClientName} wants to hire your agency: {CaseShort(c)} – {c.Reward:N0} Crows (Ctrl+Alt+C)."), NotifyStyle.Urgent);
        MailPlayer(c.ClientId,
            kidnap ? Lang.F($"Please find {c.TargetName}") : Lang.F($"Who killed {c.TargetName}?"),
            (kidnap ? Lang.F($"Detective,\n\n{c.TargetName} has been taken. The police are getting nowhere. Please find them – I will pay {c.Reward:N0} Crows.")
                    : Lang.F($"Detective,\n\n{c.TargetName} is dead, and I need to know who did this. I will pay {c.Reward:N0} Crows when you find the killer."))
            + "\n\n" + c.ClientName);
        Mod.Log.Info($"Clients: {c.Kind} request for {c.TargetName} from {c.ClientName} (killer #{c.KillerId})");
    }
    // ---- The named-suspect case -----------------------------------------------------------------
    private void Accuse(int citizenId, ClientCase? forCase = null)
    {
        // Without an explicit case, the first open murder case whose victim is not the accused
        // person is used.
        var c = forCase
            ?? OpenCases().FirstOrDefault(x => x.Kind == "murder" && x.TargetId != citizenId);
        // A case that is gone or no longer open ignores the accusation.
        if (c == null || c.Status != "open") return;
        string who = NameOf(citizenId);
        if (citizenId == c.KillerId)
        {
            SolveCase(c, Lang.F($"You named {who} as {c.TargetName}'s killer – the family believes you."));
            return;
        }
        // The guess counter is raised inside the office update, next to the office's other state.
        _office.Update(o => { c.WrongGuesses++; return o; });
        // The first wrong name costs 5 reputation and brings a warning. The second fails the case
        // with a 10-point loss. WrongGuesses going from 0 to 1 warns, and from 1 to 2 fails.
        if (c.WrongGuesses >= 2)
        {
            FailCase(c, -10,
                Lang.F($"Wrong again – {c.ClientName} doesn't believe {who} did it and goes elsewhere."),
                Lang.T("wrong killer twice"));
            return;
        }
        ChangeReputation(-5, Lang.F($"wrong killer named for {CaseShort(c)}"));
        Sod.Hud.Notify(Lang.F($"{c.ClientName} doesn't believe {who} did it. One more wrong name and they go elsewhere."),
            NotifyStyle.Urgent);
    }

    /// <summary>
    /// Shows a text prompt and turns the typed name into exactly one citizen before calling Accuse.
    /// </summary>
    private void AskKillerName(ClientCase c)
    {
        _officePopup = Sod.Hud.Prompt(Lang.F($"Who killed {c.TargetName}?"),
            Lang.F($"Tell {c.ClientName} the killer's name (full name, or surname):"), text =>
            {
                // A null answer is treated as an empty one and then ignored by the length check.
                text = (text ?? "").Trim();
                // The case can close while the prompt is open, so its status is checked again when
                // the answer comes back.
                if (text.Length < 2 || c.Status != "open") return;
                // The victim is left out, so typing the victim's name never counts as an
                // accusation.
                var candidates = Sod.World.Citizens.Where(h => h != null && h.humanID != c.TargetId).ToList();
                var matches = candidates.Where(h => string.Equals(h.DisplayName(), text, StringComparison.OrdinalIgnoreCase)).ToList();
                // Only the last space-separated word is compared. Typing "Smith" or "Ann Smith"
                // matches every citizen whose name ends in Smith.
                if (matches.Count == 0)   // also accept a surname match
                    matches = candidates.Where(h => h.DisplayName().Split(' ').Last()
                        .Equals(text.Split(' ').Last(), StringComparison.OrdinalIgnoreCase)).ToList();
                // No match or several matches only bring a reply from the client. Neither counts
                // as a wrong guess.
                if (matches.Count == 1) Accuse(matches[0].humanID, c);
                else Sod.Hud.Notify(matches.Count == 0
                        ? Lang.F($"{c.ClientName}: \"Who? I've never heard that name.\"")
                        : Lang.F($"{c.ClientName}: \"There are {matches.Count} people called that – their full name, please.\""),
                    NotifyStyle.Urgent);
            });
    }

    // ---- The client board ---------------------------------------------------------------------
    private static int DaysFor(ClientCase c) => c.Kind == "murder" ? 5
        : c.Kind is "kidnap" or "burglary" ? 3 : CaseDays;

    private void OpenAgencyWindow(string tab)
    {
        if (!HasOffice)
        {
            Sod.Hud.Notify(Lang.T("You need an office first – clients look for a detective agency."));
            return;
        }
        // Once the window has failed, every later request opens the popup board.
        if (_agencyWindowFailed) { ShowClientBoard(0); return; }
        try
        {
            // Asking for the tab that is already showing closes the window, so a shortcut toggles
            // it. A different tab just switches.
            if (_agencyCapture != null && tab == _agencyTab) { CloseAgencyWindow(); return; }
            _agencyTab = tab;
            // A destroyed overlay is dropped, so the next line builds a new one.
            if (_agencyWindow is { IsAlive: false }) _agencyWindow = null;
            _agencyWindow ??= Overlay.Create("newlife-agency", BuildAgencyWindow, OverlayLayer.HudPop);
            _agencyWindow.Show = OverlayVisibility.Always;
            _agencyWindow.Visible = true;
            _agencyWindow.BringToFront();
            // The capture is taken only once. CloseAgencyWindow releases it, and a null capture
            // marks the window as closed.
            _agencyCapture ??= InputCapture.Acquire(Lang.T("NewLife agency window"), true, true, true);
            FillAgencyWindow();
        }
        catch (Exception e)
        {
            // The flag makes the popup fallback permanent for this session.
            _agencyWindowFailed = true;
            Mod.Log.Warning("Agency window failed, using the popups: " + e.Message);
            CloseAgencyWindow();
            ShowClientBoard(0);
        }
    }

    /// <summary>
    /// Hides the overlay instead of destroying it, so the next open can reuse it and skip building
    /// it again.
    /// </summary>
    private void CloseAgencyWindow()
    {
        if (_agencyWindow is { IsAlive: true }) _agencyWindow.Visible = false;
        _agencyCapture?.Dispose();
        _agencyCapture = null;
    }

    /// <summary>Close the window and remember <paramref name="open"/> as the popup to reopen.</summary>
    private void FromWindow(Action open) { CloseAgencyWindow(); _reopen = open; }

    /// <summary>
    /// Called by Overlay.Create to lay out the window. The title and list fields it sets are what
    /// FillAgencyWindow writes into.
    /// </summary>
    private void BuildAgencyWindow(OverlayCanvas canvas)
    {
        var panel = Widgets.Panel(canvas).Place(UiAnchor.Center, 0, 0, 720, 600);
        _agencyTitle = Widgets.Label(panel, Lang.T("Agency"), 24, UiAnchor.Center).Place(UiAnchor.Top, 0, -10, 680, 34);
        _agencyTitle.Bold = true;
        // The tab buttons are placed 136 units apart, starting 20 units from the left edge.
        for (int i = 0; i < AgencyTabs.Length; i++)
        {
            // Each button's closure captures its own copy of the tab id. Capturing i instead would
            // give every closure the same loop variable.
            string id = AgencyTabs[i].Id;
            Widgets.Button(panel, Lang.T(AgencyTabs[i].Label), () => { _agencyTab = id; FillAgencyWindow(); })
                .Place(UiAnchor.TopLeft, 20 + i * 136, -54, 128, 34);
        }
        _agencyList = Widgets.List(panel, spacing: 4, padding: 6).Fill(20, 100, 20, 64);
        Widgets.Button(panel, Lang.T("Close"), CloseAgencyWindow).Place(UiAnchor.Bottom, 0, 14, 180, 38);
    }

    private void FillAgencyWindow()
    {
        // Returns before the layout exists or after the overlay dies.
        if (_agencyList is not { IsAlive: true }) return;
        _agencyList.Clear();
        var o = _office.Value;
        long now = Sod.Time.Now.AbsoluteMinute;
        // _agencyTab must be one of the AgencyTabs ids, or First throws here.
        _agencyTitle!.Text = o.Name + " – " + Lang.T(AgencyTabs.First(t => t.Id == _agencyTab).Label);
        switch (_agencyTab)
        {
            case "requests":
            {
                // New offers are generated before they are read, so the tab shows today's
                // requests.
                MakeOffers();
                var offers = o.Offers.Where(c => c.Status == "offer").ToList();
                _agencyList.AddLabel(Lang.F($"{RepLine()} · {OpenCases().Count()}/{MaxOpen} cases open · solved {o.CasesSolved}"));
                if (offers.Count == 0)
                    _agencyList.AddLabel(Lang.T("No new requests today – come back tomorrow."));
                // At most ten offers are listed.
                foreach (var c in offers.Take(10))
                    _agencyList.AddButton(Lang.F($"{CaseShort(c)} – {c.Reward:N0} Crows (from {c.ClientName})"),
                        () => FromWindow(() => ShowOffer(c)));
                break;
            }
            case "cases":
            {
                var open = OpenCases().ToList();
                if (open.Count == 0)
                    _agencyList.AddLabel(Lang.T("No open cases. Take one on the Requests tab."));
                foreach (var c in open)
                    _agencyList.AddButton(Lang.F($"{CaseShort(c)} – {Left(c.Deadline - now)} left{(c.AssistantId >= 0 ? Lang.T(" · assistant on it") : "")}"),
                        () => FromWindow(() => ShowCase(c)));
                // These are the last four closed cases in list order, shown last first. Only
                // "done" reads as solved, and every other closed status reads as failed.
                var done = o.Cases.Where(c => c.Status != "open").Reverse().Take(4).ToList();
                if (done.Count > 0)
                    _agencyList.AddLabel(Lang.T("Recently: ") + string.Join(" · ",
                        done.Select(c => CaseShort(c) + " (" + (c.Status == "done" ? "solved" : "failed") + ")")));
                break;
            }
            case "staff":
            {
                var staff = o.Staff.ToList();
                if (staff.Count == 0)
                    _agencyList.AddLabel(Lang.T("Nobody works for you yet."));
                // At most nine staff members are listed, and the hire button always follows them.
                foreach (var s in staff.Take(9))
                {
                    string role = s.Role.Length > 0 ? RoleName(s.Role) : s.Status == "staff" ? Lang.T("no role") : Lang.T("not decided");
                    string mood = MoodOn && s.Status == "staff" ? " · " + MoodName(s.Mood) : "";
                    // The id is copied so that each button opens its own staff member.
                    int id = s.CitizenId;
                    _agencyList.AddButton(Lang.F($"{s.Name} – {role} · {s.DailyWage}/day{mood}"),
                        () => FromWindow(() => ShowStaffMember(id)));
                }
                _agencyList.AddButton(Lang.T("Hire new staff…"), () => FromWindow(ShowApplicants));
                break;
            }
            case "office":
            {
                _agencyList.AddLabel(Lang.F($"Your money: {Sod.Player.Money:N0} Crows · wages {WageBill:N0} a day"));
                _agencyList.AddLabel(Lang.F($"This week: fees +{o.WeekIncome:N0}, wages −{o.WeekWages:N0}, upgrades and courses −{o.WeekSpent:N0}"));
                _agencyList.AddLabel(Lang.F($"Cases this week: {o.WeekSolved} solved, {o.WeekFailed} failed"));
                if (RivalOn) _agencyList.AddLabel(RivalLine());
                foreach (var u in Upgrades)
                    _agencyList.AddLabel((Has(u.Id) ? "✓" : "•") + " " + u.Name + ": " + u.Help
                        + (Has(u.Id) ? "" : Lang.F($" – {u.Price:N0} Crows")));
                _agencyList.AddButton(Lang.T("Buy upgrades…"), () => FromWindow(ShowUpgrades));
                _agencyList.AddButton(Lang.T("Rename the office…"), () => FromWindow(AskOfficeName));
                _agencyList.AddButton(Lang.T("Office type…"), () => FromWindow(ShowUnitKinds));
                if (Has("surveillance"))
                    _agencyList.AddButton(Lang.F($"Buy a Linked Bloodhound tracker ({HiddenCamPrice} Crows)"),
                        () =>
                        {
                            BuyHiddenCamera(t => Sod.Hud.Notify(t));
                            // The list is refilled so that the new money figure shows.
                            FillAgencyWindow();
                        });
                break;
            }
            case "reports":
            {
                var field = o.Staff.Where(s => s.Role is "assistant" or "guard").ToList();
                if (field.Count == 0)
                    _agencyList.AddLabel(Lang.T("Assistants and guards write reports here."));
                foreach (var s in field)
                {
                    string busy = s.TailId >= 0 ? Lang.F($"tailing {s.TailName}")
                        : s.WatchAddressId >= 0 ? Lang.F($"watching {s.WatchName}")
                        : s.Role == "guard" ? Lang.T("guarding the office") : Lang.T("free");
                    _agencyList.AddLabel($"{s.Name} ({RoleName(s.Role)}, {busy}):", fontSize: 18);
                    // The three most recent log lines are shown, newest first. A missing log is
                    // treated as empty.
                    foreach (var line in (s.Log ?? new List<string>()).AsEnumerable().Reverse().Take(3))
                        _agencyList.AddLabel("   " + line, height: 22, fontSize: 15);
                }
                break;
            }
        }
    }

    /// <summary>
    /// Closing on world unload hides the window and releases the input capture when the world goes
    /// away.
    /// </summary>
    private void DeclareAgencyWindow()
    {
        Sod.Game.WorldUnloaded += _ => CloseAgencyWindow();
    }
}
