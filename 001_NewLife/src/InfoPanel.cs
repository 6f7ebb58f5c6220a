using SodApi;
using UnityEngine;

namespace NewLife;

/// <summary>The screen corner a panel sits in.</summary>
public enum Corner
{
    TopLeft,
    TopRight,
    BottomLeft,
    BottomRight,
}

/// <summary>
/// The identity card — the character's account: job, places, hours, partner,
/// budget, shop, skills, codes, today's plan and tasks. Built once and toggled
/// after that.
/// </summary>
internal sealed class InfoPanel
{
    private const float Width = 390f, Margin = 20f, Pad = 12f, Row = 22f, LabelW = 78f;
    private const float TaskRow = 19f;
    private const int MaxTaskLines = 5;
    /// <summary>One row per skill.</summary>
    private const int SkillRows = 7;
    private const float SkillRow = 19f, SkillNameW = 116f, SkillLevelW = 46f;
    /// <summary>
    /// Must match what Build stacks: y reaches -624 after the task block, then the 20-high status
    /// row and the 12 bottom pad give 624 + 20 + 12 = 656. Adding rows without raising this lets
    /// the bottom spill past the panel.
    /// </summary>
    private const float Height = 656f;

    private readonly Func<Life> _life;
    private readonly Func<Corner> _corner;
    private readonly Func<int> _offset;
    private readonly Func<string[]> _taskLines;
    /// <summary>Actually working the shift right now.</summary>
    private readonly Func<bool> _atWork;
    /// <summary>The day's plan, one line per trigger — read live, since it changes as the hours go by.</summary>
    private readonly Func<string[]> _today;
    /// <summary>The partnership verdict, or its reason for not existing.</summary>
    private readonly Func<string> _partnerLine;
    private readonly Func<string> _perk;
    /// <summary>The budget posture and the new day's stamp — read live, since it changes overnight.</summary>
    private readonly Func<string> _credit;
    /// <summary>The shop — read live.</summary>
    private readonly Func<string> _business;
    /// <summary>Every skill, named, and where it sits 0–100.</summary>
    private readonly Func<(string Name, int Level)[]> _skills;

    private OverlayCanvas _canvas;
    private UiPanel _panel;
    private UiLabel _title, _job, _home, _work, _building, _hours, _days, _partner, _perkLabel, _creditLabel, _businessLabel, _codes, _today2, _tasks, _status;
    private readonly UiLabel[] _skillNames = new UiLabel[SkillRows];
    private readonly UiLabel[] _skillLevels = new UiLabel[SkillRows];
    private readonly UiProgressBar[] _skillBars = new UiProgressBar[SkillRows];
    /// <summary>The name the card was last filled for — a new one refills.</summary>
    private string _shownName;

    public InfoPanel(
        Func<Life> life,
        Func<Corner> corner,
        Func<int> offset,
        Func<string[]> taskLines,
        Func<bool> atWork,
        Func<string[]> today,
        Func<string> partnerLine,
        Func<string> perk,
        Func<string> credit,
        Func<string> business = null,
        Func<(string Name, int Level)[]> skills = null)
    {
        _skills = skills; _business = business; _credit = credit; _today = today; _partnerLine = partnerLine; _perk = perk; _atWork = atWork; _taskLines = taskLines; _life = life; _corner = corner; _offset = offset;
    }

    // The account changes when the life does, not when the frame turns over, so
    // Fill() runs on show and on refresh rather than every frame.
    public void Show()
    {
        // Build runs only on the first Show, and later calls reuse the same canvas.
        _canvas ??= Overlay.Create("newlife-identity", Build);
        _canvas.Show = OverlayVisibility.InWorld;
        _canvas.Visible = true;
        Fill();
    }

    /// <summary>
    /// Redraw only if the card is already up.
    /// </summary>
    public void Refresh()
    {
        if (_canvas != null && _canvas.Visible) Fill();
    }

    public void Hide()
    {
        if (_canvas != null) _canvas.Visible = false;
    }

    private void Build(OverlayCanvas canvas)
    {
        _panel = Widgets.Panel(canvas);
        // Place returns early while _panel is null, so it has to come after the panel exists.
        Place();

        float y = -Pad;
        _title = UiLayout.Place(Widgets.Label(_panel, "", fontSize: 20f, align: UiAnchor.MiddleLeft), UiAnchor.TopLeft, Pad, y, Width - 2 * Pad, 26f);
        _title.Bold = true;
        y -= 32f;

        _job = Line("Job", ref y);
        _home = Line("Home", ref y);
        _work = Line("Work", ref y);
        _building = Line("Building", ref y);
        _hours = Line("Hours", ref y);
        _days = Line("Days", ref y);
        _partner = Line("Partner", ref y);
        _perkLabel = Line("Perk", ref y);
        _creditLabel = Line("Credit", ref y);
        _businessLabel = Line("Business", ref y);

        y -= 4f;
        UiLayout.Place(Widgets.Label(_panel, Lang.T("Skills"), fontSize: 15f, align: UiAnchor.MiddleLeft), UiAnchor.TopLeft, Pad, y, LabelW, Row).Color = UiColors.TextDim;
        // The bar sits right of the level text: 206 + 46 = 252, leaving 390 - 252 - 12 = 126 wide.
        float barX = 206f + SkillLevelW, barW = Width - barX - Pad;
        for (int i = 0; i < SkillRows; i++)
        {
            _skillNames[i] = UiLayout.Place(Widgets.Label(_panel, "", fontSize: 14f, align: UiAnchor.MiddleLeft), UiAnchor.TopLeft, 90f, y, SkillNameW, SkillRow);
            _skillLevels[i] = UiLayout.Place(Widgets.Label(_panel, "", fontSize: 14f, align: UiAnchor.MiddleLeft), UiAnchor.TopLeft, 206f, y, SkillLevelW, SkillRow);
            // A 9-high bar dropped 5 below the row top is centred in the 19-high row.
            var bar = UiLayout.Place(Widgets.ProgressBar(_panel, 0f, UiColors.Success), UiAnchor.TopLeft, barX, y - 5f, barW, 9f);
            bar.BackColor = new Color(1f, 1f, 1f, 0.12f);
            _skillBars[i] = bar;
            y -= SkillRow;
        }
        y -= 6f;

        UiLayout.Place(Widgets.Label(_panel, Lang.T("Codes"), fontSize: 15f, align: UiAnchor.MiddleLeft), UiAnchor.TopLeft, Pad, y, LabelW, Row).Color = UiColors.TextDim;
        _codes = UiLayout.Place(Widgets.Label(_panel, "", fontSize: 15f, align: UiAnchor.TopLeft), UiAnchor.TopLeft, Pad + LabelW, y, Width - LabelW - 2 * Pad, 66f);
        y -= 72f;

        UiLayout.Place(Widgets.Label(_panel, Lang.T("Today"), fontSize: 15f, align: UiAnchor.MiddleLeft), UiAnchor.TopLeft, Pad, y, LabelW, Row).Color = UiColors.TextDim;
        _today2 = UiLayout.Place(Widgets.Label(_panel, "", fontSize: 14f, align: UiAnchor.TopLeft), UiAnchor.TopLeft, Pad + LabelW, y, Width - LabelW - 2 * Pad, 38f);
        y -= 44f;

        UiLayout.Place(Widgets.Label(_panel, Lang.T("Tasks"), fontSize: 15f, align: UiAnchor.MiddleLeft), UiAnchor.TopLeft, Pad, y, LabelW, Row).Color = UiColors.TextDim;
        _tasks = UiLayout.Place(Widgets.Label(_panel, "", fontSize: 14f, align: UiAnchor.TopLeft), UiAnchor.TopLeft, Pad + LabelW, y, Width - LabelW - 2 * Pad, MaxTaskLines * TaskRow);
        y -= MaxTaskLines * TaskRow + 6f;

        _status = UiLayout.Place(Widgets.Label(_panel, "", fontSize: 14f, align: UiAnchor.MiddleLeft), UiAnchor.TopLeft, Pad, y, Width - 2 * Pad, 20f);
    }

    private UiLabel Line(string caption, ref float y)
    {
        UiLabel l = UiLayout.Place(Widgets.Label(_panel, Lang.T(caption), fontSize: 15f, align: UiAnchor.MiddleLeft), UiAnchor.TopLeft, Pad, y, LabelW, Row);
        UiLabel v = UiLayout.Place(Widgets.Label(_panel, "", fontSize: 15f, align: UiAnchor.MiddleLeft), UiAnchor.TopLeft, Pad + LabelW, y, Width - LabelW - 2 * Pad, Row);
        l.Color = UiColors.TextDim;
        y -= Row;
        return v;
    }

    public void Place()
    {
        if (_panel == null || !_panel.IsAlive) return;
        // Stacking offsets the gap, never the corner.
        float gap = Margin + Math.Max(0, _offset());
        switch (_corner())
        {
            // Top anchors measure downward with negative y and bottom anchors upward with positive
            // y, so only the sign of gap changes.
            case Corner.TopRight: UiLayout.Place(_panel, UiAnchor.TopRight, -Margin, -gap, Width, Height); break;
            case Corner.BottomLeft: UiLayout.Place(_panel, UiAnchor.BottomLeft, Margin, gap, Width, Height); break;
            case Corner.BottomRight: UiLayout.Place(_panel, UiAnchor.BottomRight, -Margin, gap, Width, Height); break;
            default: UiLayout.Place(_panel, UiAnchor.TopLeft, Margin, -gap, Width, Height); break;
        }
    }

    private void Fill()
    {
        Life l = _life();
        if (_title == null || !_title.IsAlive) return;
        if (!l.IsActive) return;

        _title.Text = l.Name;
        // Recorded before UpdateLive runs, so its name check passes and it does not call Fill
        // again.
        _shownName = l.Name;
        bool paid = Plugin.IsPaidJob(l.JobTitle);
        _job.Text = l.JobTitle == "unemployed" ? Lang.T("Unemployed") : Format.Job(l.JobTitle);
        _home.Text = l.Home.IsValid ? l.Home.Name : "-";
        // A stall reads as the shop, not as the empty seat behind it.
        _work.Text = Plugin.StallText(l) ?? (l.Work.IsValid ? l.Work.Name : (paid ? Lang.T("on the street") : "-"));
        _building.Text = Plugin.HasStall(l) ? "-" : (l.Work.IsValid && l.Work.Building.IsValid ? l.Work.Building.Name : "-");
        _hours.Text = paid ? Format.Hm(l.ShiftStart) + " – " + Format.Hm(l.ShiftEnd) : "-";
        _days.Text = paid ? Format.Days(l.WorkDays) : "-";
        string persona = _perk() ?? "";
        _perkLabel.Text = persona.Length > 0 ? persona : "-";
        _codes.Text = Lang.F($"Home  <b>{Code(l.HomeCode)}</b>\nWork  <b>{Code(l.WorkCode)}</b>\nPC/safe  <b>{Code(l.PersonalCode)}</b>");

        string[] tasks = _taskLines() ?? Array.Empty<string>();
        _tasks.Text = tasks.Length == 0
            ? (paid ? Lang.T("No work tasks for this job yet") : "-")
            : string.Join("\n", tasks.Length > MaxTaskLines ? tasks[..MaxTaskLines] : tasks);

        // Fill also writes the live rows. If the player is not ready yet, UpdateLive returns early
        // and those rows keep their old text.
        UpdateLive();
    }

    /// <summary>Where they are, partner, budget, plan, skills, earnings — polled by Update.</summary>
    public void UpdateLive()
    {
        if (_canvas == null || !_canvas.Visible || _status == null || !_status.IsAlive || !Sod.Player.IsReady) return;
        Life l = _life();
        if (!l.IsActive) return;
        // A different life than the one shown refills the whole card.
        if (_shownName != l.Name) { Fill(); return; }
        bool working = _atWork();
        bool home = !working && l.Home.IsValid && Sod.Player.Address == l.Home;
        string state = working ? Lang.T("At work") : (home ? Lang.T("At home") : "Out");
        _partner.Text = _partnerLine() ?? "none";
        _creditLabel.Text = _credit() ?? "-";
        _businessLabel.Text = _business?.Invoke() ?? "-";
        // One line per entry of the day's plan.
        _today2.Text = string.Join("\n", _today() ?? Array.Empty<string>());
        UpdateSkills();
        string tasks = l.TasksToday > 0
            ? Lang.F($" · {l.TasksToday} tasks (+{l.BonusToday})")
            : "";
        _status.Text = Lang.F($"{state} · earned {l.TotalEarned} Crows")
            + (l.UnpaidWage > 0 ? Lang.F($" (+{l.UnpaidWage} wage)") : "")
            + tasks;
        _status.Color = working ? UiColors.Success : UiColors.TextDim;
    }

    /// <summary>
    /// Every skill on its own row: name, level out of 10, and a bar for the progress
    /// toward the next level.
    /// </summary>
    private void UpdateSkills()
    {
        var skills = _skills?.Invoke() ?? Array.Empty<(string Name, int Level)>();
        for (int i = 0; i < SkillRows; i++)
        {
            if (_skillNames[i] == null || !_skillNames[i].IsAlive) continue;
            bool has = i < skills.Length;
            // Levels are clamped to 0–100, so an out-of-range value cannot push the text or bar
            // past its scale.
            int n = has ? Math.Max(0, Math.Min(100, skills[i].Level)) : 0;
            _skillNames[i].Text = has ? skills[i].Name + ":" : "";
            _skillLevels[i].Text = has ? $"{n / 10}/10" : "";
            // Rows with no skill are blanked and their bars hidden, which leaves no stale entry
            // from a longer list.
            _skillBars[i].Visible = has;
            // The bar shows progress inside the current tenth. For example, level 47 reads "4/10"
            // with the bar at 0.7. At 100 it reads "10/10" with a full bar in the warning colour.
            _skillBars[i].Value = n >= 100 ? 1f : (n % 10) / 10f;
            _skillBars[i].FillColor = n >= 100 ? UiColors.Warning : UiColors.Success;
        }
    }

    /// <summary>
    /// A missing code shows as "?" and never leaves the slot blank.
    /// </summary>
    private static string Code(string c) => string.IsNullOrEmpty(c) ? "?" : c;
}
