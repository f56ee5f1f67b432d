/*
 * The main status window shows the host's AgentStatus as a coloured dot, a headline and four value
 * rows. It also offers buttons for login, device choice, reconnecting and a technical screen
 * supplied by the caller. ShowStatus is the single refresh path: the constructor calls it with the
 * current status, and both dialogs call it after they close. A successful login leads straight
 * into device selection. A close by the user only hides the window unless AllowClose is set, so
 * the program keeps running from the tray icon.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using QuariRel.Core.Config;

namespace QuariRel.Windows.UI;

/// <summary>Ana pencere; kullanıcı kapattığında gizlenir.</summary>
internal sealed class MainForm : Form
{
    /// <summary>
    /// Must be set to true before closing if the window should really close on a user close;
    /// otherwise it is only hidden.
    /// </summary>
    public bool AllowClose { get; set; }
    private readonly AgentHost _host;
    private readonly Panel _dot = new() { Size = new Size(18, 18), Margin = new Padding(0, 6, 10, 0) };
    private readonly Label _headline = Ui.Label("Başlıyor…", Ui.Title);
    private readonly Label _selneno = Value(), _device = Value(), _activity = Value(), _last = Value();
    private readonly Button _login;
    private readonly Button _select;
    /// <summary>
    /// Colour state read by the dot's Paint handler and written only in ShowStatus.
    /// </summary>
    private Light _light;

    public MainForm(AgentHost host, Action openTech)
    {
        _host = host;
        Text = "QuariRel — Ingenico ÖKC bağlantısı";
        Font = Ui.Base;
        BackColor = Ui.Back;
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        ClientSize = new Size(560, 330);

        var root = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(20, 16, 20, 12), ColumnCount = 1 };
        Controls.Add(root);

        var top = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Top, WrapContents = false };
        // The dot repaints from _light each time it is painted, which is why ShowStatus
        // invalidates it after changing _light.
        _dot.Paint += (_, e) =>
        {
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            using var brush = new SolidBrush(Ui.ColorOf(_light));
            e.Graphics.FillEllipse(brush, 0, 0, 17, 17);
        };
        top.Controls.Add(_dot);
        top.Controls.Add(_headline);
        root.Controls.Add(top);

        var grid = Ui.Grid();
        Ui.Row(grid, "SelneNo", _selneno);
        Ui.Row(grid, "Cihaz", _device);
        Ui.Row(grid, "Durum", _activity);
        Ui.Row(grid, "Son fiş", _last);
        root.Controls.Add(grid);

        _login = Ui.Button("SelneNo'a giriş yap", (_, _) => OpenLogin(), primary: true);
        _select = Ui.Button("Cihaz seç", (_, _) => OpenDevices());
        var reconnect = Ui.Button("Yeniden bağlan", (_, _) => _host.Reconnect());
        var tech = Ui.Button("Teknik ekran", (_, _) => openTech());
        root.Controls.Add(Ui.Buttons(_login, _select, reconnect, tech));

        var hint = Ui.Label("Bu pencereyi kapatabilirsiniz; program saatin yanındaki simgede çalışmaya devam eder.", muted: Ui.Muted);
        hint.MaximumSize = new Size(510, 0);
        root.Controls.Add(hint);
        ShowStatus(host.Status);
    }

    public void ShowStatus(AgentStatus status)
    {
        _light = status.Light;
        _dot.Invalidate();
        _headline.Text = Ui.TextOf(status.Light);
        _selneno.Text = status.SelneNo;
        _device.Text = status.Device;
        _activity.Text = status.Activity;
        // An empty LastJob is shown as a dash rather than a blank row.
        _last.Text = status.LastJob.Length > 0 ? status.LastJob : "—";
        var settings = _host.Settings;
        // Both texts depend on HasLogin, so they are refreshed whenever the status is shown,
        // including right after the login dialog closes.
        _login.Text = settings.HasLogin ? "Kullanıcıyı değiştir" : "SelneNo'a giriş yap";
        // Choosing a device is possible only once a login exists.
        _select.Enabled = settings.HasLogin;
    }

    private void OpenLogin()
    {
        using var form = new LoginForm(_host);
        // Device selection opens only when login returns OK. The status refresh runs whether or
        // not the login succeeded.
        if (form.ShowDialog(this) == DialogResult.OK) OpenDevices();
        ShowStatus(_host.Status);
    }

    private void OpenDevices()
    {
        using var form = new DeviceSelectForm(_host);
        form.ShowDialog(this);
        ShowStatus(_host.Status);
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // Only closes started by the user are intercepted. Other reasons, such as Windows shutting
        // down or Application.Exit, fall through to the base handler.
        if (!AllowClose && e.CloseReason == CloseReason.UserClosing)
        {
            e.Cancel = true;
            Hide();
            return;
        }
        base.OnFormClosing(e);
    }

    private static Label Value()
    {
        var label = Ui.Label("");
        // A maximum height of 0 leaves the height unlimited while capping the width at 440.
        label.MaximumSize = new Size(440, 0);
        return label;
    }
}
