/*
 * A tool strip docked at the top that shows the current connection route and lets the user switch
 * between the official site, a LAN accelerator and automatic route selection. The bar stays
 * disabled until Attach supplies a LanConnection, restores its saved route, subscribes UpdateMenu
 * to Changed and starts a one-second timer that calls CheckPreferred. The official item calls
 * SwitchToOfficial directly, while the other two items open a modal dialog that calls SwitchToLan.
 * The menu's Enabled flag is the shared guard between manual switches, timer checks and the
 * dialog, and UpdateMenu redraws everything from the connection's Mode, Enabled and Diagnostic.
 */
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;

internal sealed class ConnectionBar : ToolStrip
{
    // 自定义颜色表避免系统高亮或复选框强调色破坏同调菜单。
    private static readonly Color Surface = Color.FromArgb(40, 31, 58);
    private static readonly Color Field = Color.FromArgb(29, 23, 43);
    private static readonly Color Ink = Color.FromArgb(241, 231, 255);
    private static readonly Color Mint = Color.FromArgb(178, 229, 207);
    private static readonly Color Hover = Color.FromArgb(75, 55, 99);
    private static readonly Color Border = Color.FromArgb(105, 80, 126);
    /// <summary>
    /// Every selected, pressed and hover state maps to Hover and the image margin to Surface, so
    /// items stay flat on the dark background, and the check mark of the active route is backed by
    /// Mint.
    /// </summary>
    private sealed class ConnectionColors : ProfessionalColorTable
    {
        /// <summary>
        /// Without turning off UseSystemColors, the professional colour table would return system
        /// colours instead of these overrides.
        /// </summary>
        internal ConnectionColors() { UseSystemColors = false; }
        public override Color ToolStripDropDownBackground { get { return Surface; } }
        public override Color ImageMarginGradientBegin { get { return Surface; } }
        public override Color ImageMarginGradientMiddle { get { return Surface; } }
        public override Color ImageMarginGradientEnd { get { return Surface; } }
        public override Color MenuBorder { get { return Border; } }
        public override Color MenuItemBorder { get { return Border; } }
        public override Color MenuItemSelected { get { return Hover; } }
        public override Color MenuItemSelectedGradientBegin { get { return Hover; } }
        public override Color MenuItemSelectedGradientEnd { get { return Hover; } }
        public override Color MenuItemPressedGradientBegin { get { return Hover; } }
        public override Color MenuItemPressedGradientMiddle { get { return Hover; } }
        public override Color MenuItemPressedGradientEnd { get { return Hover; } }
        public override Color ButtonSelectedGradientBegin { get { return Hover; } }
        public override Color ButtonSelectedGradientMiddle { get { return Hover; } }
        public override Color ButtonSelectedGradientEnd { get { return Hover; } }
        public override Color ButtonSelectedBorder { get { return Border; } }
        public override Color CheckBackground { get { return Mint; } }
    }

    private sealed class ConnectionRenderer : ToolStripProfessionalRenderer
    {
        /// <summary>
        /// RoundedEdges is turned off so the bar and drop-down are drawn with square corners.
        /// </summary>
        internal ConnectionRenderer() : base(new ConnectionColors()) { RoundedEdges = false; }
        protected override void OnRenderArrow(ToolStripArrowRenderEventArgs args)
        {
            args.ArrowColor = Ink; base.OnRenderArrow(args);
        }
    }

    private readonly ToolStripDropDownButton menu;
    /// <summary>
    /// This stays null until Attach is called. The click and tick handlers dereference it, so they
    /// depend on the menu being disabled and the timer being stopped until then.
    /// </summary>
    private LanConnection connection;
    private readonly ToolStripMenuItem official = new ToolStripMenuItem("正式站 · portal.example");
    private readonly ToolStripMenuItem automatic = new ToolStripMenuItem("自动选线…");
    private readonly ToolStripMenuItem lan = new ToolStripMenuItem("局域网加速…");
    private readonly ToolStripLabel status = new ToolStripLabel();
    /// <summary>
    /// The timer is started only in Attach and is disposed together with the bar.
    /// </summary>
    private readonly Timer refresh = new Timer { Interval = 1000 };
    internal ConnectionBar()
    {
        Dock = DockStyle.Top; GripStyle = ToolStripGripStyle.Hidden;
        BackColor = Surface; Renderer = new ConnectionRenderer(); ForeColor = Ink;
        Font = new Font("Microsoft YaHei UI", 9f); Padding = new Padding(8, 2, 12, 2);
        AccessibleName = "连接设置栏";
        // The menu starts disabled and is enabled only at the end of Attach. BelowLeft opens the
        // right-aligned drop-down toward the inside of the window.
        menu = new ToolStripDropDownButton("连接 · 正式站")
        { Alignment = ToolStripItemAlignment.Right, AccessibleName = "连接", Enabled = false, Padding = new Padding(8, 2, 5, 2), DropDownDirection = ToolStripDropDownDirection.BelowLeft };
        official.ForeColor = lan.ForeColor = automatic.ForeColor = Ink;
        menu.DropDownItems.Add(official); menu.DropDownItems.Add(lan);
        menu.DropDownItems.Add(automatic);
        status.Alignment = ToolStripItemAlignment.Right; status.ForeColor = Mint;
        status.Margin = new Padding(0, 0, 10, 0);
        Items.Add(menu); Items.Add(status);
        official.Click += async (sender, args) =>
        {
            // Modes are compared as the literals "official", "lan" and "auto". Clicking the
            // official route while it is already active does nothing.
            if (connection.Mode == "official") return;
            // Disabling the menu makes timer ticks skip and blocks a second click. Only an
            // InvalidOperationException is shown in the status label, and a successful switch
            // clears the label.
            menu.Enabled = false; status.Text = "正在检测正式站…";
            try { await connection.SwitchToOfficial(); status.Text = ""; }
            catch (InvalidOperationException ex) { status.Text = ex.Message; }
            finally { menu.Enabled = true; }
        };
        // Both items open the same dialog, and the flag selects its wording and is passed on to
        // SwitchToLan.
        lan.Click += (sender, args) => ShowLanDialog(false);
        automatic.Click += (sender, args) => ShowLanDialog(true);
        // Ticks are skipped while the menu is disabled, which covers the time before Attach and
        // any manual switch in progress. A tick whose check is still running disables the menu
        // itself, so a preferred-route check never overlaps a manual switch.
        refresh.Tick += async (sender, args) => { if (menu.Enabled) { Task check = connection.CheckPreferred(); menu.Enabled = check.IsCompleted; try { await check; } finally { menu.Enabled = true; } } };
    }

    /// <summary>
    /// Subscribing before Restore lets changes raised during the restore update the menu. The
    /// explicit UpdateMenu covers the case where none are raised. Calling this twice would
    /// subscribe UpdateMenu twice.
    /// </summary>
    internal async Task Attach(LanConnection route)
    {
        connection = route;
        connection.Changed += UpdateMenu;
        await connection.Restore(); UpdateMenu(); menu.Enabled = true; refresh.Start();
    }

    private void UpdateMenu()
    {
        // Changed is never unsubscribed, so the connection may still call this after the bar is
        // disposed.
        if (IsDisposed) return;
        official.Checked = connection.Mode == "official";
        lan.Checked = connection.Mode == "lan";
        automatic.Checked = connection.Mode == "auto";
        // For example, auto with Enabled true gives "自动 · 局域网", lan with Enabled false gives "局域网
        // · 正式站回退", any other mode with Enabled true gives "局域网加速", and everything else gives
        // "正式站".
        var label = connection.Mode == "auto" ? (connection.Enabled ? "自动 · 局域网" : "自动 · 正式站") : connection.Enabled ? "局域网加速" : connection.Mode == "lan" ? "局域网 · 正式站回退" : "正式站";
        // A non-null Diagnostic fills the status label and replaces the tooltip. When it is null,
        // the status is cleared and the tooltip shows the route label.
        status.Text = connection.Diagnostic ?? ""; menu.ToolTipText = connection.Diagnostic ?? label;
        // Text is assigned only when it differs, so repeated Changed events for the same route
        // leave the button untouched.
        var next = "连接 · " + label; if (menu.Text != next) menu.Text = next;
    }

    private void ShowLanDialog(bool auto)
    {
        // The dialog and its controls are disposed by the using block once ShowDialog returns. The
        // address box is prefilled from LastAddress.
        using (var dialog = new Form
        {
            Text = auto ? "自动选线" : "局域网加速", FormBorderStyle = FormBorderStyle.FixedDialog,
            StartPosition = FormStartPosition.CenterParent, MinimizeBox = false, MaximizeBox = false,
            ShowInTaskbar = false, AutoScaleMode = AutoScaleMode.Font, ClientSize = new Size(410, 138),
            BackColor = Surface, ForeColor = Ink, Font = new Font("Microsoft YaHei UI", 9f)
        })
        {
            var layout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill, Padding = new Padding(16), ColumnCount = 1, RowCount = 3
            };
            // The title and the button row size to their content, and the address area takes the
            // remaining height.
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            var label = new Label { Text = "加速服务地址", AutoSize = true, Margin = new Padding(0, 0, 0, 6) };
            var text = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2, Margin = Padding.Empty };
            text.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            text.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            var address = new TextBox
            { Dock = DockStyle.Top, Text = connection.LastAddress ?? "", Margin = Padding.Empty,
              AccessibleName = "加速服务地址", BackColor = Field, ForeColor = Ink, BorderStyle = BorderStyle.FixedSingle };
            var hint = new Label
            { Text = "例如 http://192.168.1.20:8787\n请向团队管理员索取地址。", Dock = DockStyle.Fill, Margin = new Padding(0, 8, 0, 0) };
            // Editing the address replaces any earlier error message with the example text in the
            // normal colour.
            address.TextChanged += (sender, args) => { hint.ForeColor = Ink; hint.Text = "例如 http://192.168.1.20:8787\n请向团队管理员索取地址。"; };
            // With right-to-left flow, apply, which is added first, sits at the right edge and
            // cancel sits to its left.
            var buttons = new FlowLayoutPanel { FlowDirection = FlowDirection.RightToLeft, Dock = DockStyle.Fill, WrapContents = false, AutoSize = true, Margin = Padding.Empty };
            var apply = new Button { Text = auto ? "启用自动选线" : "检测并切换", AccessibleName = auto ? "启用自动选线" : "检测并切换", AutoSize = true, BackColor = Mint, ForeColor = Field, FlatStyle = FlatStyle.Flat, Padding = new Padding(8, 4, 8, 4) };
            var cancel = new Button { Text = "取消", AutoSize = true, DialogResult = DialogResult.Cancel, BackColor = Field, ForeColor = Ink, FlatStyle = FlatStyle.Flat, Padding = new Padding(8, 4, 8, 4) };
            // 检测期间禁止关闭窗口。
            bool checking = false;
            // The flag is cleared before DialogResult is set, because FormClosing would otherwise
            // cancel the close that setting OK triggers. On an argument or invalid-operation
            // error, the message appears in the hint and the dialog stays open with its controls
            // re-enabled.
            apply.Click += async (sender, args) =>
            {
                checking = true; menu.Enabled = address.Enabled = apply.Enabled = cancel.Enabled = false;
                hint.ForeColor = Mint; hint.Text = "正在检测服务…";
                try
                {
                    await connection.SwitchToLan(address.Text, auto);
                    UpdateMenu(); checking = false; dialog.DialogResult = DialogResult.OK;
                }
                catch (Exception ex) when (ex is ArgumentException || ex is InvalidOperationException)
                { hint.ForeColor = Color.FromArgb(255, 196, 177); hint.Text = ex.Message; }
                finally { checking = false; menu.Enabled = address.Enabled = apply.Enabled = cancel.Enabled = true; }
            };
            // This keeps the dialog open while a check runs, including closes from the title bar
            // or Escape.
            dialog.FormClosing += (sender, args) => { if (checking) args.Cancel = true; };
            buttons.Controls.Add(apply); buttons.Controls.Add(cancel);
            text.Controls.Add(address, 0, 0); text.Controls.Add(hint, 0, 1);
            layout.Controls.Add(label, 0, 0); layout.Controls.Add(text, 0, 1); layout.Controls.Add(buttons, 0, 2);
            // Enter triggers apply and Escape triggers cancel.
            dialog.Controls.Add(layout); dialog.AcceptButton = apply; dialog.CancelButton = cancel; dialog.ActiveControl = address;
            // FindForm supplies the owner that CenterParent positions against.
            dialog.ShowDialog(FindForm());
        }
    }

    /// <summary>
    /// Disposing the timer stops further ticks from reaching the connection after the bar is gone.
    /// </summary>
    protected override void Dispose(bool disposing) { if (disposing) refresh.Dispose(); base.Dispose(disposing); }
}
