/*
 * Runs the program as an ApplicationContext whose tray icon is the entry point: it owns the main
 * window, one coloured icon per Light value, and a menu to open the main window, open the
 * technician panel or exit. Host status and notification events can arrive from background work
 * and are routed through OnUiThread before touching the icon, tooltip or main window. The main
 * window's handle is created in the constructor so BeginInvoke has a target from the start. Exit
 * hides the icon, closes the main form, disposes the host and then ends the message loop, in that
 * order.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using QuariRel.Core.Config;

namespace QuariRel.Windows.UI
{
    /// <summary>
    /// The tray icon is the program. The main window opens when needed
    /// (login, failures); everything else is reachable from this menu.
    /// </summary>
    internal sealed class TrayApp : ApplicationContext
    {
        private readonly AgentHost _host;
        private readonly NotifyIcon _tray;
        private readonly MainForm _main;
        /// <summary>
        /// Icons are built once per Light value, reused on every status change and disposed in
        /// Dispose.
        /// </summary>
        private readonly Dictionary<Light, Icon> _icons = new Dictionary<Light, Icon>();
        /// <summary>
        /// Starts at the enum's default value; the first status with a different Light swaps both
        /// icons.
        /// </summary>
        private Light _light;

        public TrayApp(AgentHost host, bool startHidden)
        {
            _host = host;
            // Every Light value gets a 32-pixel dot icon, so the lookups below cannot miss a key.
            foreach (Light light in Enum.GetValues(typeof(Light))) _icons[light] = Ui.DotIcon(light, 32);

            // The main window gets OpenTech as a callback, so it opens the technician panel
            // through the same login check.
            _main = new MainForm(host, OpenTech);
            _main.Icon = _icons[Light.Gray];
            _ = _main.Handle; // created here, on the UI thread, before background updates arrive

            var menu = new ContextMenuStrip();
            menu.Items.Add("Aç", null, (s, e) => ShowMain());
            menu.Items.Add("Teknik ekran…", null, (s, e) => OpenTech());
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add("Çıkış", null, (s, e) => Exit());

            _tray = new NotifyIcon
            {
                Icon = _icons[Light.Gray],
                Text = "QuariRel — başlıyor",
                Visible = true,
                ContextMenuStrip = menu,
            };
            _tray.DoubleClick += (s, e) => ShowMain();
            _tray.BalloonTipClicked += (s, e) => ShowMain();

            // Subscribed after the tray icon exists, since both handlers use it.
            host.StatusChanged += OnStatus;
            host.Notify += OnNotify;

            // The main window is shown unless started hidden with both a saved login and a chosen
            // device serial.
            if (!startHidden || !host.Settings.HasLogin || host.Settings.DeviceSerial.Length == 0)
                ShowMain();
        }

        private void OnStatus(AgentStatus status)
        {
            OnUiThread(() =>
            {
                // Icons are replaced only when the light changes; the tooltip and main window
                // update on every status.
                if (status.Light != _light)
                {
                    _light = status.Light;
                    _tray.Icon = _icons[_light];
                    _main.Icon = _icons[_light];
                }
                var text = "QuariRel — " + Ui.TextOf(status.Light);
                if (status.Light == Light.Red && status.Device.Length > 0) text += "\n" + status.Device;
                _tray.Text = text.Length > 63 ? text.Substring(0, 63) : text; // NotifyIcon limit
                _main.ShowStatus(status);
            });
        }

        private void OnNotify(string title, string text, bool error)
        {
            // The balloon is requested for 8000 ms, with an error icon when error is true.
            OnUiThread(() => _tray.ShowBalloonTip(8000, title, text, error ? ToolTipIcon.Error : ToolTipIcon.Info));
        }

        private void ShowMain()
        {
            _main.Show();
            if (_main.WindowState == FormWindowState.Minimized) _main.WindowState = FormWindowState.Normal;
            _main.Activate();
        }

        private void OpenTech()
        {
            // Only a host reporting a technician opens the panel; the message box is owned by the
            // main window only when it is visible.
            if (!_host.Technician)
            {
                Ui.Error(_main.Visible ? _main : null,
                    _host.Settings.HasLogin
                        ? "Teknik ekran yalnız SelneNo ekibinin (@selneno.example) girişiyle açılır."
                        : "Teknik ekran için önce SelneNo ekibinden (@selneno.example) bir kullanıcıyla giriş yapın.");
                return;
            }
            _host.Log.Write("Teknik ekran açıldı (" + _host.Settings.Username + ").");
            // Each call opens a new TechForm, so several can be open at once, each showing the
            // current light's icon.
            new TechForm(_host) { Icon = _icons[_light] }.Show();
        }

        private void Exit()
        {
            if (MessageBox.Show(
                    "Programdan çıkarsanız bu bilgisayardaki ÖKC'ye SelneNo'tan fiş ve ödeme gönderilemez.\n\nÇıkmak istiyor musunuz?",
                    "QuariRel", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                return;
            _host.Log.Write("Kullanıcı programdan çıktı.");
            _tray.Visible = false;
            _main.AllowClose = true;
            _main.Close();
            // The host is disposed after both windows are gone and before the message loop ends.
            _host.Dispose();
            ExitThread();
        }

        /// <summary>Run on the form's thread; status and notifications arrive from background work.</summary>
        private void OnUiThread(Action action)
        {
            // Three cases: handle exists on another thread so post; no handle yet so create it and
            // post; already on the UI thread so run directly.
            if (_main.IsHandleCreated && _main.InvokeRequired) _main.BeginInvoke(action);
            else if (!_main.IsHandleCreated)
            {
                _ = _main.Handle; // force creation on the UI thread
                _main.BeginInvoke(action);
            }
            else action();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Releases the tray icon and the icons this class created.
                _tray.Dispose();
                foreach (var ico in _icons.Values) ico.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
