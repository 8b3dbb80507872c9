/*
 * The launcher's window. It offers every action of the controller: the game folder, consent,
 * start, pause or resume, stop, and the map view (overview, follow, the six follow zooms, the
 * seven routes, English or Chinese). A 50 ms timer ticks the controller and redraws: the text of
 * OrdinaryText.Read in the selected language, the folder, the remaining time, each control enabled
 * by the policy, and the zoom and route the helper confirmed. Closing asks the controller to close
 * and goes through only once the policy allows it, so an owned session ends first.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Expedition.PlayerLauncher.Ordinary {
    /// <summary>
    /// Builds the window as stacked rows of auto-sized controls, where each click forwards to one
    /// OrdinaryController call and then redraws at once. Checked and Enabled are written only in
    /// RefreshState, from the controller's policy, language, remaining time and confirmed view, so
    /// the check box and radio buttons (AutoCheck off) show only what the controller reports. Each
    /// timer tick calls controller.Tick before reading the policy. Whenever CanCloseNow holds, the
    /// tick calls Close, which finishes a close that OnFormClosing had cancelled.
    /// </summary>
    internal sealed class OrdinaryForm : Form {
        /// <summary>
        /// Index i here matches zooms[i], and ConfirmedZoomIndex indexes this same order, so 2.0 is
        /// index 2.
        /// </summary>
        private static readonly double[] Zooms = { 0.5, 1.0, 2.0, 4.0, 8.0, 16.0 };
        /// <summary>
        /// Each entry is the action string passed to controller.View, then the English label, then
        /// the Chinese label; RefreshState picks column 1 or 2 by language and compares column 0
        /// with the confirmed route.
        /// </summary>
        private static readonly string[][] Routes = {
            new[] { "route-auto", "Auto", "自动" }, new[] { "route-four-maidens", "Four Maidens", "四少女" }, new[] { "route-library", "Library", "图书馆" },
            new[] { "route-library-center", "Library centre", "图书馆中心" }, new[] { "route-abbey", "Abbey", "修道院" },
            new[] { "route-masonry-rope", "Masonry rope", "石工绳索" }, new[] { "route-library-crack", "Library crack", "图书馆裂缝" } };
        private readonly OrdinaryController controller;
        private readonly FlowLayoutPanel rows = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, WrapContents = false, Dock = DockStyle.Fill, Padding = new Padding(8) };
        private readonly Label heading, detail, source, remaining, viewLabel, zoomLabel, routeLabel;
        private readonly Button choose, start, pause, stop, overview, follow;
        private readonly CheckBox consent;
        private readonly RadioButton english, chinese;
        private readonly RadioButton[] zooms = new RadioButton[6], routes = new RadioButton[7];
        /// <summary>
        /// At 50 ms the form calls controller.Tick about twenty times a second, and every tick
        /// either closes the form or redraws it.
        /// </summary>
        private readonly Timer timer = new Timer { Interval = 50 };

        internal OrdinaryForm(OrdinaryController owner) {
            controller = owner;
            FormBorderStyle = FormBorderStyle.FixedSingle; MaximizeBox = false; ClientSize = new Size(600, 300);
            heading = Add(Row(), new Label { Font = new Font(Font.FontFamily, 12f, FontStyle.Bold) }, null);
            detail = Add(Row(), new Label { MaximumSize = new Size(560, 0) }, null);
            source = Add(Row(), new Label { MaximumSize = new Size(560, 0) }, null);
            FlowLayoutPanel row = Row();
            choose = Add(row, new Button(), controller.ChooseSource);
            // With AutoCheck off, a click does not flip the box itself; it asks the controller to
            // invert its consent, and RefreshState then copies p.Consent into Checked.
            consent = Add(row, new CheckBox { AutoCheck = false }, delegate { controller.SetConsent(!controller.Policy.Consent); });
            row = Row();
            start = Add(row, new Button(), controller.Start);
            pause = Add(row, new Button(), controller.PauseOrResume);
            stop = Add(row, new Button(), controller.Stop);
            remaining = Add(row, new Label { Padding = new Padding(0, 6, 0, 0) }, null);
            row = Row();
            viewLabel = Add(row, new Label { Padding = new Padding(0, 6, 0, 0) }, null);
            overview = Add(row, new Button(), delegate { controller.View("overview", 0); });
            follow = Add(row, new Button(), delegate { controller.View("restore-follow", 0); });
            row = Row();
            zoomLabel = Add(row, new Label { Padding = new Padding(0, 4, 0, 0) }, null);
            // The zoom is copied into a fresh local on each pass so every delegate keeps its own
            // value; capturing i instead would see 6 after the loop and index past Zooms.
            for (int i = 0; i < zooms.Length; i++) { double zoom = Zooms[i]; zooms[i] = Add(row, new RadioButton { AutoCheck = false, Text = zoom.ToString(System.Globalization.CultureInfo.InvariantCulture) + "×" }, delegate { controller.View("follow-zoom", zoom); }); }
            row = Row();
            routeLabel = Add(row, new Label { Padding = new Padding(0, 4, 0, 0) }, null);
            // Capping this row at 580 px inside the 600 px client lets the label and seven route
            // buttons wrap onto further lines.
            row.MaximumSize = new Size(580, 0);
            // As with the zooms, the action string is copied per pass so each button sends its own
            // route, such as "route-abbey".
            for (int i = 0; i < routes.Length; i++) { string action = Routes[i][0]; routes[i] = Add(row, new RadioButton { AutoCheck = false }, delegate { controller.View(action, 0); }); }
            row = Row();
            english = Add(row, new RadioButton { AutoCheck = false, Text = "English" }, delegate { controller.View("language-en", 0); });
            chinese = Add(row, new RadioButton { AutoCheck = false, Text = "中文" }, delegate { controller.View("language-zh", 0); });
            Controls.Add(rows);
            // Tick runs first so the close check sees the policy after this step; Close then
            // re-enters OnFormClosing, which lets the close through now that CanCloseNow holds.
            timer.Tick += delegate { controller.Tick(); if (controller.Policy.CanCloseNow) { Close(); } else { RefreshState(); } };
            RefreshState();
            timer.Start();
        }
        /// <summary>
        /// Each row is appended to the top-down panel, so rows appear in the order the constructor
        /// creates them.
        /// </summary>
        private FlowLayoutPanel Row() { FlowLayoutPanel row = new FlowLayoutPanel { AutoSize = true, WrapContents = true, Margin = new Padding(0) }; rows.Controls.Add(row); return row; }
        /// <summary>
        /// Every click acts through the controller and then redraws.
        /// </summary>
        private T Add<T>(FlowLayoutPanel row, T control, Action click) where T : Control {
            control.AutoSize = true; row.Controls.Add(control);
            // Redrawing right after the action shows its effect without waiting up to 50 ms for
            // the next tick.
            if (click != null) { control.Click += delegate { click(); RefreshState(); }; }
            return control;
        }
        /// <summary>
        /// Text is assigned only when it differs, so the redraw every 50 ms does not reset
        /// unchanged text on auto-sized controls; Enabled is set every time.
        /// </summary>
        private static void Set(Control control, string text, bool enabled) { if (control.Text != text) { control.Text = text; } control.Enabled = enabled; }

        internal void RefreshState() {
            // Only the exact value "zh" selects Chinese; any other value, null included, shows
            // English.
            OrdinaryPolicy p = controller.Policy; bool zh = controller.SelectedLanguage == "zh";
            SessionText text = OrdinaryText.Read(p, zh); int ms = controller.DisplayRemainingMs;
            Set(this, OrdinaryText.T(zh, "Expedition Map Assistant", "Expedition 地图助手"), true);
            Set(heading, text.Heading, true); Set(detail, text.Detail, true);
            Set(source, OrdinaryText.T(zh, "Game folder: ", "游戏目录：") + (controller.SourceLabel ?? OrdinaryText.T(zh, "not chosen", "未选择")), true);
            Set(choose, OrdinaryText.T(zh, "Choose game folder…", "选择游戏目录……"), p.CanChoose);
            Set(consent, OrdinaryText.T(zh, "I confirm: read only my own position from this game", "我确认：只从此游戏读取本人位置"), p.CanChoose && p.SourceChosen);
            consent.Checked = p.Consent;
            Set(start, OrdinaryText.T(zh, "Start", "开始"), p.CanStart);
            Set(pause, p.CanResume ? OrdinaryText.T(zh, "Resume", "恢复") : OrdinaryText.T(zh, "Pause", "暂停"), p.CanPause || p.CanResume);
            Set(stop, OrdinaryText.T(zh, "Stop", "停止"), p.CanStop);
            // Whole hours, then minutes and seconds mod 60, each padded to two digits: 3725000 ms
            // gives 1, 62 % 60 = 2 and 3725 % 60 = 5, shown as "1:02:05".
            Set(remaining, OrdinaryText.T(zh, "Time left ", "剩余时间 ") + string.Format("{0}:{1:00}:{2:00}", ms / 3600000, ms / 60000 % 60, ms / 1000 % 60), true);
            Set(viewLabel, OrdinaryText.T(zh, "Map:", "地图："), true);
            Set(overview, OrdinaryText.T(zh, "Overview", "总览"), p.CanView);
            Set(follow, OrdinaryText.T(zh, "Follow me", "跟随本人"), p.CanView);
            Set(zoomLabel, OrdinaryText.T(zh, "Follow zoom:", "跟随缩放："), true);
            // Only the button at ConfirmedZoomIndex is checked; an index outside 0 to 5 leaves all
            // six unchecked.
            for (int i = 0; i < zooms.Length; i++) { zooms[i].Enabled = p.CanView; zooms[i].Checked = i == controller.ConfirmedZoomIndex; }
            Set(routeLabel, OrdinaryText.T(zh, "Route:", "路线："), true);
            // A route is checked only when its action string equals ConfirmedRouteAction, so a
            // null or unknown value leaves none checked.
            for (int i = 0; i < routes.Length; i++) { Set(routes[i], zh ? Routes[i][2] : Routes[i][1], p.CanView); routes[i].Checked = Routes[i][0] == p.ConfirmedRouteAction; }
            english.Checked = !zh; chinese.Checked = zh;
        }

        /// <summary>
        /// With nothing owned the close goes through at once; otherwise the timer closes again once
        /// the policy's CanCloseNow holds.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e) {
            controller.Close(); RefreshState();
            // Cancelling keeps the window open while an owned session is still ending; the tick
            // retries the close.
            if (!controller.Policy.CanCloseNow) { e.Cancel = true; }
            base.OnFormClosing(e);
        }
        /// <summary>
        /// The timer is not in the form's control tree, so it is disposed here to stop further
        /// ticks.
        /// </summary>
        protected override void Dispose(bool disposing) { if (disposing) { timer.Dispose(); } base.Dispose(disposing); }
    }
}
