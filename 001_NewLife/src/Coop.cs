/*
 * Plain data records and state classes hold partnership, life memory, start and gun data carried
 * between saves and over the network. The one class with behaviour, DetectivePanel, is a
 * fixed-size overlay. It builds its labels once, then pulls every shown value through delegates
 * given to its constructor. Show creates the canvas on first use, with Build as the layout
 * callback. Place and Update can then be called again at any time to follow corner changes and new
 * values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using SodApi;

namespace NewLife
{
    // Partners, room-mates and shared places, agreed between saves over the wire.
    public sealed record CoopPlayer(string Name, int Identity, int Home, int Work, int Company,
                                    int Office, int[] Perks, int[] Staff, int Business = -1,
                                    int[] Dating = null, string PartnerKey = "");
    public sealed record TogetherMsg(string Kind, string FromName, int AddressId = -1,
                                     int Amount = 0, string Text = "");
    public sealed record MoneyShare(int Amount, string Why);

    #region coops

    // Who each business's earnings are shared between, by who is actually playing.
    public sealed class TogetherState
    {
        public string LivesWithKey { get; set; } = "";
        public string LivesWithName { get; set; } = "";
        public Dictionary<string, string> Housemates { get; set; } = new Dictionary<string, string>();

        public string BizPartnerKey { get; set; } = "";
        public string BizPartnerName { get; set; } = "";

        /// <summary>
        /// Starts at -1, the same default CoopPlayer.Business uses.
        /// </summary>
        public int PartnerBizId { get; set; } = -1;
        public string PartnerBizName { get; set; } = "";
        public string PartnerBizOwnerKey { get; set; } = "";
        public string PartnerBizOwnerName { get; set; } = "";

        public AddressRef SharedHome { get; set; }
        public AddressRef OldGameHome { get; set; }
        public bool AddedToOwned { get; set; }
        public int Owed { get; set; }

        public int SharedTotal { get; set; }
        public int EarnedTotal { get; set; }
    }
    #endregion

    #region life memory

    // Last-seen notable people and the credit rating they carry between lives.
    public sealed class LifeMemory
    {
        public Dictionary<int, SavedLife> Lives { get; set; } = new Dictionary<int, SavedLife>();
        public Dictionary<int, long> Credit { get; set; } = new Dictionary<int, long>();
    }

    public sealed class SavedLife
    {
        public string JobTitle { get; set; } = "";
        public int HourlyWage { get; set; }
        public int Promotions { get; set; }
        public int CareerPoints { get; set; }
        public int TotalEarned { get; set; }
        /// <summary>
        /// A saved life starts with partner mood 70 unless a stored value replaces it.
        /// </summary>
        public int PartnerMood { get; set; } = 70;
        public AddressRef Work { get; set; }
        public List<string> WorkDays { get; set; } = new List<string>();
        public string WorkCode { get; set; } = "";
        public float ShiftStart { get; set; }
        public float ShiftEnd { get; set; }
        public bool SecretsRolled { get; set; }
        public List<NewLife.Secret> Secrets { get; set; } = new List<NewLife.Secret>();
        public long LastLived { get; set; }
    }
    #endregion

    #region otherworld

    public sealed class StartState
    {
        public string Path { get; set; } = "";
        public Life OwnLife { get; set; }
        public AddressRef DetectiveHome { get; set; }
        /// <summary>
        /// Stays -1 until a day is recorded.
        /// </summary>
        public long StartedDay { get; set; } = -1;
        public List<int> FreedOffices { get; set; } = new List<int>();
        public bool OfficesPrepared { get; set; }
        public int OfficesVersion { get; set; }
    }

    // Fixed size, so the player moving the window into a corner changes nothing else.
    internal sealed class DetectivePanel
    {
        /// <summary>
        /// With Pad 12 and LabelW 78, each value column is 390 - 12 - 78 - 12 = 288 wide, and the
        /// title is 366 = 390 - 2 × 12. Height 229 exactly fits the rows Build lays out, plus the
        /// bottom padding.
        /// </summary>
        private const float Width = 390f;
        private const float Height = 229f;
        private const float Margin = 20f;
        private const float Pad = 12f;
        private const float Row = 22f;
        private const float LabelW = 78f;
    
        /// <summary>
        /// Read on every Place or Update call, so the panel always shows current values without
        /// being rebuilt.
        /// </summary>
        private readonly Func<StartState> _state;
        private readonly Func<Corner> _corner;
        private readonly Func<int> _offset;
        private readonly Func<string> _credit;
        private readonly Func<(bool murders, bool kidnappings)> _cases;
        private readonly Func<string> _officeText;
        private readonly Func<string> _clientText;
    
        private OverlayCanvas _canvas;
        private UiPanel _panel;
        private UiLabel _home, _officeLabel, _creditLabel, _casesLabel, _tasks;
    
        public DetectivePanel(Func<StartState> state, Func<Corner> corner, Func<int> offset,
                              Func<string> credit,
                              Func<(bool murders, bool kidnappings)> cases,
                                          Func<string> office, Func<string> clients)
        {
            _state = state;
            _corner = corner;
            _offset = offset;
            _credit = credit;
            _cases = cases;
            _officeText = office;
            _clientText = clients;
        }
    
        public void Show()
        {
            // The canvas and its layout are made only once. Later calls just make the existing
            // canvas visible again.
            if (_canvas == null)
                _canvas = Overlay.Create("newlife-detective", Build);
            _canvas.Show = OverlayVisibility.Always;
            _canvas.Visible = true;
            // Fills the labels right away, since Build leaves most of them empty.
            Update();
        }
    
        public void Hide()
        {
            // Keeps the canvas and labels, so a later Show reuses them.
            if (_canvas != null) _canvas.Visible = false;
        }
    
        private void Build(OverlayCanvas canvas)
        {
            _panel = Widgets.Panel(canvas);
            Place();
    
            // y runs downward as negative offsets from the top. Title at -12, rows at -44, -66,
            // -88, -110 and -132, the Work block at -160. The 57-tall task text ends at -217, and
            // adding Pad gives the 229 Height.
            float y = -Pad;
            Widgets.Label(_panel, Lang.T("Detective"), 20f, UiAnchor.CenterLeft)
                   .Place(UiAnchor.TopLeft, Pad, y, 366f, 26f).Bold = true;
            y -= 32f;
    
            _home = Line("Home", ref y);
            _officeLabel = Line("Office", ref y);
            _creditLabel = Line("Credit", ref y);
            _casesLabel = Line("Cases", ref y);
            // The Job row's value is fixed, so its label is not kept in a field.
            Line("Job", ref y).Text = Lang.T("Detective (yourself)");
    
            y -= 6f;
            Widgets.Label(_panel, Lang.T("Work"), 15f, UiAnchor.CenterLeft)
                   .Place(UiAnchor.TopLeft, Pad, y, LabelW, Row).Color = UiColors.TextDim;
            _tasks = Widgets.Label(_panel, "", 14f, UiAnchor.TopLeft)
                            .Place(UiAnchor.TopLeft, Pad + LabelW, y, Width - Pad - LabelW - Pad, 57f);
            // Placeholder until Update replaces it with either client text or the default case
            // list.
            _tasks.Text = Lang.T("Solve murders – find the killer\nSolve kidnappings – find the kidnapper\nSide jobs from the city (job boards)");
        }
    
        /// <summary>
        /// Draws a dimmed caption at the left and returns the empty value label beside it. It moves
        /// y down one Row so the next call lands below.
        /// </summary>
        private UiLabel Line(string caption, ref float y)
        {
            Widgets.Label(_panel, Lang.T(caption), 15f, UiAnchor.CenterLeft)
                   .Place(UiAnchor.TopLeft, Pad, y, LabelW, Row).Color = UiColors.TextDim;
            var value = Widgets.Label(_panel, "", 15f, UiAnchor.CenterLeft)
                   .Place(UiAnchor.TopLeft, Pad + LabelW, y, Width - Pad - LabelW - Pad, Row);
            y -= Row;
            return value;
        }
    
        public void Place()
        {
            // Does nothing before Build has created the panel or after it is gone.
            if (_panel == null || !_panel.IsAlive) return;
            // Negative offsets are clamped to zero, so an offset of 30 puts the panel 50 from the
            // top or bottom edge. Top anchors use negative y and right anchors negative x to move
            // inward.
            float offset = Margin + Math.Max(0, _offset());
            switch (_corner())
            {
                case Corner.TopRight: _panel.Place(UiAnchor.TopRight, -Margin, -offset, Width, Height); break;
                case Corner.BottomLeft: _panel.Place(UiAnchor.BottomLeft, Margin, offset, Width, Height); break;
                case Corner.BottomRight: _panel.Place(UiAnchor.BottomRight, -Margin, offset, Width, Height); break;
                // Any other corner value falls back to the top left.
                default: _panel.Place(UiAnchor.TopLeft, Margin, -offset, Width, Height); break;
            }
        }
    
        public void Update()
        {
            // The _home label stands for the whole layout: while it is missing or dead, or the
            // canvas is hidden, nothing is written.
            if (_canvas == null || !_canvas.Visible || _home == null || !_home.IsAlive) return;
            var st = _state();
            _home.Text = st.DetectiveHome.IsValid ? st.DetectiveHome.Name : "-";
            _officeLabel.Text = _officeText() ?? "-";
            _creditLabel.Text = _credit() ?? "-";
            var (murders, kidnappings) = _cases();
            _casesLabel.Text = Lang.F($"Murders {(murders ? "on" : "off")} · Kidnappings {(kidnappings ? "on" : "off")}");
            // The clients delegate may be null or yield empty text. Either way the default case
            // list is shown instead.
            string clients = _clientText?.Invoke();
            _tasks.Text = string.IsNullOrEmpty(clients)
                ? Lang.T("Solve murders – find the killer\nSolve kidnappings – find the kidnapper\nClient requests on the office corkboard")
                : clients;
        }
    }
    #endregion

    public sealed class GunState
    {
        public int Rounds { get; set; }
        public int Shots { get; set; }
        public int Hits { get; set; }
        public int Kills { get; set; }
        public Dictionary<string, int> Loaded { get; set; } = new Dictionary<string, int>();
        public Dictionary<string, int> Opened { get; set; } = new Dictionary<string, int>();
    }
}
