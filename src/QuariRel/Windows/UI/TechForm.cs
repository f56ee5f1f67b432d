/*
 * Builds a technician window whose tabs drive the shared AgentHost: override and test the device
 * connection, read the device tables, send a test fiscal job or cancel an open ticket, view the
 * log and recent results, and edit API and tenant settings. Device work is passed to `_host.Run`
 * and awaited, which is why the button handlers are `async void`. Every outcome goes into one
 * read-only output box through Write, which stamps the time and marshals to the UI thread. Each
 * tab's controls sit in a top-down flow panel stored in the page's Tag, so a page must be made by
 * Page before Body can fetch that panel.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Windows.Forms;
using Newtonsoft.Json;
using QuariRel.Core;
using QuariRel.Core.Config;
using QuariRel.Core.Fiscal;
using QuariRel.Core.Jobs;
using QuariRel.Core.Link;

namespace QuariRel.Windows.UI
{
    /// <summary>
    /// Technician panel: read the device, print a small test receipt, see the
    /// journal. Reached through the tray icon, only when the host reports a
    /// technician login.
    /// </summary>
    internal sealed class TechForm : Form
    {
        /// <summary>
        /// Shared by every tab: settings, session, runner, log and results are all reached through
        /// this host.
        /// </summary>
        private readonly AgentHost _host;
        private readonly TextBox _output;

        public TechForm(AgentHost host)
        {
            _host = host;
            Text = "QuariRel — Teknik ekran";
            Font = Ui.Base;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new System.Drawing.Size(820, 620);
            MinimumSize = new System.Drawing.Size(700, 520);

            _output = new TextBox
            {
                Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both,
                WordWrap = false, Font = Ui.Mono, Dock = DockStyle.Fill,
                BackColor = System.Drawing.Color.White,
            };

            // Tab order here is the order the technician sees; each builder returns a finished
            // page.
            var tabs = new TabControl { Dock = DockStyle.Fill };
            tabs.TabPages.Add(ConnectionTab());
            tabs.TabPages.Add(DeviceTab());
            tabs.TabPages.Add(TestTab());
            tabs.TabPages.Add(LogTab());
            tabs.TabPages.Add(SettingsTab());

            // Horizontal split puts the tabs on top and the shared output box underneath, with
            // about 330 pixels for the tabs.
            var split = new SplitContainer { Dock = DockStyle.Fill, Orientation = Orientation.Horizontal, SplitterDistance = 330 };
            split.Panel1.Controls.Add(tabs);
            var output = new GroupBox { Text = "Sonuç", Dock = DockStyle.Fill, Padding = new Padding(6) };
            output.Controls.Add(_output);
            split.Panel2.Controls.Add(output);
            Shown += (s, e) => output.PerformLayout(); // Mono: iç içe Dock ilk açılışta yeniden yerleşmiyor
            Controls.Add(split);
        }

        // ---------- Connection (field service when the panel is down) --------

        private TabPage ConnectionTab()
        {
            var page = Page("Bağlantı");
            // With no saved override, a fresh LocalConnection supplies the defaults; Ip and
            // ComPort are read through Length below, so they must be non-null.
            var local = _host.Settings.Override ?? new LocalConnection();
            var grid = Ui.Grid();

            // TCP is selected for any Connection value other than "usb", including empty, so
            // exactly one of the two radios starts checked.
            var tcp = new RadioButton { Text = "Ağ (TCP)", Checked = local.Connection != "usb", AutoSize = true };
            var usb = new RadioButton { Text = "USB / COM", Checked = local.Connection == "usb", AutoSize = true };
            var connPanel = new FlowLayoutPanel { AutoSize = true };
            connPanel.Controls.Add(tcp);
            connPanel.Controls.Add(usb);

            // Blank override fields fall back to the panel's DeviceIp and to port 7500 when Port
            // is zero or negative.
            var ip = Ui.Text(local.Ip.Length > 0 ? local.Ip : _host.Settings.DeviceIp, false, 160);
            var port = Ui.Text((local.Port > 0 ? local.Port : 7500).ToString(), false, 80);
            var com = new ComboBox { Width = 160, DropDownStyle = ComboBoxStyle.DropDown, Font = Ui.Base };
            // The placeholder item is the only entry starting with "(", which the save handler
            // stores as an empty ComPort.
            com.Items.Add("(otomatik)");
            // Port names are listed once, when the tab is built, and are not refreshed while the
            // window is open.
            com.Items.AddRange(SerialPort.GetPortNames().Cast<object>().ToArray());
            com.Text = local.ComPort.Length > 0 ? local.ComPort : "(otomatik)";
            var use = new CheckBox { Text = "Paneldeki ayar yerine bunu kullan (geçici)", Checked = local.Enabled, AutoSize = true };

            Ui.Row(grid, "Bağlantı", connPanel);
            Ui.Row(grid, "IP", ip);
            Ui.Row(grid, "Port", port);
            Ui.Row(grid, "COM port", com);
            Ui.Row(grid, string.Empty, use);

            Body(page).Controls.Add(Ui.Buttons(
                Ui.Button("Kaydet ve bağlan", (s, e) =>
                {
                    // A new override is saved on every click, even with the checkbox off, so the
                    // typed values are kept while disabled; a port such as "abc" that fails to
                    // parse is stored as 7500.
                    var st = _host.Settings;
                    int p;
                    st.Override = new LocalConnection
                    {
                        Enabled = use.Checked,
                        Connection = usb.Checked ? "usb" : "tcp",
                        Ip = ip.Text.Trim(), Port = int.TryParse(port.Text, out p) ? p : 7500,
                        ComPort = com.Text.StartsWith("(") ? string.Empty : com.Text.Trim(),
                    };
                    st.Save();
                    // CurrentPlan is read after Save, so the message shows the plan built from the
                    // override just stored.
                    Write("Geçici bağlantı " + (use.Checked ? "açık" : "kapalı") + ": " + _host.CurrentPlan());
                    Connect();
                }, true),
                Ui.Button("Yalnız sına (cihaz seçmeden)", (s, e) => Connect(false), false),
                Ui.Button("Cihaz yanıt veriyor mu? (Echo)", (s, e) => Echo(), false)));

            Body(page).Controls.Add(grid);
            var hint = Ui.Label("Paneldeki ayar yanlışsa ya da internet yokken sahada deneme gerekirse kullanın. İş bitince geçici ayarı kapatın.", null, Ui.Muted);
            hint.MaximumSize = new System.Drawing.Size(760, 0);
            Body(page).Controls.Add(hint);
            return page;
        }

        /// <summary>
        /// With expectSerial true the saved DeviceSerial is passed to Session.Connect; with false
        /// an empty string is passed instead. A zero return means connected and paired, anything
        /// else is shown with Session.LastError.
        /// </summary>
        private async void Connect(bool expectSerial = true)
        {
            Write("Bağlanılıyor: " + _host.CurrentPlan()?.ToString() + " …");
            var expected = expectSerial ? _host.Settings.DeviceSerial : string.Empty;
            uint rc = await _host.Run(() => _host.Session.Connect(_host.CurrentPlan(), expected, _host.Settings.LastComPort));
            if (rc == 0)
            {
                var id = _host.Session.Identity;
                Write("Bağlandı ve eşleşti: " + id.Brand + " " + id.Model
                    + " seri " + id.Serial + ", sürüm " + id.Version + ", hash bitişi " + id.HashExpireDate
                    + (_host.Session.FoundComPort.Length > 0 ? ", port " + _host.Session.FoundComPort : string.Empty));

                // In the no-serial test a different device is kept connected and only a warning is
                // written, e.g. chosen ABC123 but connected XYZ789.
                if (!expectSerial && _host.Settings.DeviceSerial.Length > 0 && id.Serial != _host.Settings.DeviceSerial)
                {
                    Write("Dikkat: bu bilgisayar için seçilen cihaz " + _host.Settings.DeviceSerial + "; bağlanan " + id.Serial + ".");
                }
            }
            else
            {
                Write("Bağlanamadı (" + rc + "): " + _host.Session.LastError);
            }
        }

        /// <summary>
        /// The whole Echo call and the formatting of its answer run inside the delegate given to
        /// Run, and only the finished string is written; a non-zero OpenHandle is reported as an
        /// open ticket.
        /// </summary>
        private async void Echo()
        {
            Write(await _host.Run(() =>
            {
                EchoInfo info;
                uint rc = _host.Session.Device.Echo(out info);
                return rc == 0
                    ? "Cihaz yanıt verdi: Z " + info.ZNo + ", son fiş " + info.FNo + ", açık fiş " + (info.OpenHandle != 0 ? "VAR" : "yok") + ", kasiyer " + info.ActiveCashier + "."
                    : "Yanıt yok: " + _host.Session.Device.Describe(rc);
            }));
        }

        // ---------- Device info ---------------------------------------------

        private TabPage DeviceTab()
        {
            var page = Page("Cihaz");
            Body(page).Controls.Add(Ui.Buttons(
                Ui.Button("Cihaz bilgisini oku", async (s, e) =>
                    Write(await _host.Run(() =>
                    {
                        // An unpaired session returns this hint without touching the device.
                        if (!_host.Session.Paired) return "Cihaz bağlı / eşleşmiş değil. Önce Bağlantı sekmesinden bağlanın.";
                        // ReadInfo must run before DeviceReport, which only formats the tables and
                        // app lists the session already holds.
                        _host.Session.ReadInfo();
                        return DeviceReport();
                    })), true)));
            var note = Ui.Label("KDV / departman tablosu, banka ve yemek kartı uygulamaları cihazdan okunur. Fişte KDV oranına uyan departman otomatik seçilir.", null, Ui.Muted);
            note.MaximumSize = new System.Drawing.Size(760, 0);
            Body(page).Controls.Add(note);
            return page;
        }

        /// <summary>
        /// Builds a multi-line report from Session state. Tax rates are shown with their zero-based
        /// index, departments with a one-based number, e.g. Index 0 prints as " 1.", the number
        /// padded to width 2 and the name left-aligned to 20.
        /// </summary>
        private string DeviceReport()
        {
            var s = _host.Session;
            var t = s.Tables;
            var lines = new List<string>
            {
                "Cihaz: " + s.Identity.Brand + " " + s.Identity.Model + "  Seri: " + s.Identity.Serial + "  Sürüm: " + s.Identity.Version + "  Hash bitişi: " + s.Identity.HashExpireDate,
                "Bağlantı: " + s.Plan + (s.FoundComPort.Length > 0 ? " (" + s.FoundComPort + ")" : string.Empty) + "   Z no: " + t.ZNo,
                "KDV oranları: " + string.Join(", ", t.TaxRates.Select((r, i) => "[" + i + "] " + DeviceTables.FormatRate(r))),
                "Departmanlar:",
            };
            lines.AddRange(t.Departments.Select(d => string.Format("  {0,2}. {1,-20} KDV {2,-5} {3}",
                d.Index + 1, d.Name, DeviceTables.FormatRate(t.RateOf(d)), d.MealVoucher ? "yemek çekine açık" : string.Empty)));
            // An empty bank or meal app list prints "yok" instead of an empty join.
            lines.Add("Banka uygulamaları: " + (s.BankApps.Count == 0 ? "yok" : string.Join(", ", s.BankApps.Select(a => a.Name + " (BKM " + a.BkmId + ")"))));
            lines.Add("Yemek kartı uygulamaları: " + (s.MealApps.Count == 0 ? "yok" : string.Join(", ", s.MealApps.Select(a => a.Name + " (BKM " + a.BkmId + ")"))));
            return string.Join(Environment.NewLine, lines);
        }

        // ---------- Test receipt --------------------------------------------

        private TabPage TestTab()
        {
            var page = Page("Test fişi");
            // Starts filled with the 1,00 TL cash sample so the run button works without editing.
            var json = new TextBox
            {
                Multiline = true, ScrollBars = ScrollBars.Vertical, Font = Ui.Mono,
                Width = 760, Height = 150, Text = SampleJob(100, "cash"),
            };

            Body(page).Controls.Add(Ui.Buttons(
                Ui.Button("Örnek: 1,00 TL nakit", (s, e) => json.Text = SampleJob(100, "cash"), false),
                Ui.Button("Örnek: 1,00 TL kart", (s, e) => json.Text = SampleJob(100, "card"), false),
                Ui.Button("Dosyadan yükle…", (s, e) =>
                {
                    using (var open = new OpenFileDialog { Filter = "İş dosyası (*.json)|*.json|Tümü|*.*" })
                    {
                        if (open.ShowDialog(this) == DialogResult.OK) json.Text = File.ReadAllText(open.FileName);
                    }
                }, false)));

            Body(page).Controls.Add(json);
            Body(page).Controls.Add(Ui.Buttons(
                Ui.Button("Cihazda çalıştır", (s, e) => RunJob(json.Text), true),
                Ui.Button("Cihazdaki açık fişi iptal et", (s, e) => CancelOpen(), false)));

            var note = Ui.Label("Dikkat: canlı cihazda bu fiş gerçek mali fiştir. Tutarlar kuruş (100 = 1,00 TL), KDV ×100 (1000 = %10).", null, Ui.Muted);
            note.MaximumSize = new System.Drawing.Size(760, 0);
            Body(page).Controls.Add(note);
            return page;
        }

        /// <summary>
        /// Parses the text, asks for confirmation, connects if needed, executes and prints the
        /// result as indented JSON. A parse error is written with its message and nothing is sent.
        /// </summary>
        private async void RunJob(string text)
        {
            FiscalJob job;
            try { job = FiscalJob.Parse(text); }
            catch (Exception ex) { Write("İş okunamadı: " + ex.Message); return; }

            // The prompt shows the item count and the money total; any answer but Yes stops before
            // the device is touched.
            if (MessageBox.Show(this,
                    job.Lines.Count + " kalem, " + JobPlanner.Money(job.Total) + " cihazda basılacak. Devam?",
                    "Test fişi", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                return;

            Write("Test fişi gönderiliyor: " + job.JobId);
            var result = await _host.Run(() =>
            {
                // Connecting inside the same Run delegate as Execute means an unpaired session is
                // paired just before the job; failure becomes a Failed JobResult, so it is printed
                // by the same JSON path as a real result.
                if (!_host.Session.Paired)
                {
                    uint rc = _host.Session.Connect(_host.CurrentPlan(), string.Empty, _host.Settings.LastComPort);
                    if (rc != 0) return JobResult.Fail(job.JobId, rc, "Cihaza bağlanılamadı: " + _host.Session.LastError, JobOutcome.Failed);
                }
                // A token that is never cancelled, so a test job cannot be stopped from this
                // window once started.
                return _host.Runner.Execute(job, new System.Threading.CancellationToken(false));
            });
            // The result JSON carries the serial of the currently identified device.
            Write(SelneNoApi.ResultJson(result, _host.Session.Identity.Serial).ToString(Formatting.Indented));
        }

        private async void CancelOpen()
        {
            if (MessageBox.Show(this, "Cihazdaki açık fiş (alınmış ödemeleriyle) iptal edilecek. Devam?", "Açık fiş", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
                return;
            // The job id is the time to the second, e.g. 14:05:09 gives "teknik-iptal-140509".
            var result = await _host.Run(() => _host.Runner.CancelOpenTicket("teknik-iptal-" + DateTime.Now.ToString("HHmmss"), new System.Threading.CancellationToken(false)));
            Write(result.Message);
        }

        /// <summary>
        /// Builds one-item, one-payment job JSON whose payment equals the item total, so the
        /// receipt balances; e.g. 100 kuruş with "card" gives a 1,00 TL item at tax rate 1000 paid
        /// by card. The jobId is the current time to the second.
        /// </summary>
        private static string SampleJob(long amount, string payment)
        {
            return new Newtonsoft.Json.Linq.JObject
            {
                ["jobId"] = "test-" + DateTime.Now.ToString("yyyyMMdd-HHmmss"),
                ["items"] = new Newtonsoft.Json.Linq.JArray(new Newtonsoft.Json.Linq.JObject
                {
                    ["title"] = "Test ürün", ["quantity"] = 1, ["unitAmount"] = amount, ["taxRate"] = 1000,
                }),
                ["payments"] = new Newtonsoft.Json.Linq.JArray(new Newtonsoft.Json.Linq.JObject
                {
                    ["type"] = payment, ["amount"] = amount,
                }),
                ["footer"] = new Newtonsoft.Json.Linq.JArray("SelneNo test fişi"),
            }.ToString(Formatting.Indented);
        }

        // ---------- Log, settings -------------------------------------------

        private TabPage LogTab()
        {
            var page = Page("Günlük");
            Body(page).Controls.Add(Ui.Buttons(
                Ui.Button("Son 200 satır", (s, e) => Write(_host.Log.Tail(200)), true),
                Ui.Button("Günlük klasörünü aç", (s, e) =>
                {
                    System.Diagnostics.Process.Start("explorer.exe", AgentSettings.DataDirectory);
                }, false),
                Ui.Button("Son sonuçlar", (s, e) =>
                {
                    // One line per result for the 20 most recent, with outcome name, Z and receipt
                    // numbers and message.
                    Write(string.Join(Environment.NewLine,
                        _host.Results.Recent(20).Select(r => r.JobId + "  " + SelneNoApi.OutcomeName(r.Outcome) + "  Z " + r.ZNo + " Fiş " + r.FNo + "  " + r.Message)));
                }, false)));
            var hint = Ui.Label("Program günlüğü ve DLL günlükleri: " + AgentSettings.DataDirectory, null, Ui.Muted);
            hint.MaximumSize = new System.Drawing.Size(760, 0);
            Body(page).Controls.Add(hint);
            return page;
        }

        private TabPage SettingsTab()
        {
            var page = Page("Ayarlar");
            var s = _host.Settings;
            var grid = Ui.Grid();
            var api = Ui.Text(s.ApiBaseUrl, false, 360);
            var firm = Ui.Text(s.TenantHost, false, 360);
            var auto = new CheckBox { Text = "Windows açılınca başlat", Checked = AutoStart.IsEnabled(), AutoSize = true };
            Ui.Row(grid, "API adresi", api);
            Ui.Row(grid, "Firma alan adı", firm);
            Ui.Row(grid, string.Empty, auto);
            Body(page).Controls.Add(grid);
            Body(page).Controls.Add(Ui.Buttons(
                Ui.Button("Kaydet", (o, e) =>
                {
                    // Values are trimmed and saved first, then autostart is switched on or off to
                    // match the checkbox on every save.
                    s.ApiBaseUrl = api.Text.Trim();
                    s.TenantHost = firm.Text.Trim();
                    s.Save();
                    if (auto.Checked) AutoStart.Enable(Application.ExecutablePath);
                    else AutoStart.Disable();
                    Write("Ayarlar kaydedildi. API adresi değiştiyse programı yeniden başlatın.");
                }, true),
                Ui.Button("SelneNo oturumunu kapat", (o, e) => { _host.SignOut(); Write("Oturum kapatıldı; ana pencereden yeniden giriş yapılmalı."); }, false)));
            return page;
        }

        // ---------- Plumbing --------------------------------------------------

        private static TabPage Page(string title)
        {
            // The flow panel stacks controls top to bottom without wrapping and scrolls when they
            // overflow the page.
            var page = new TabPage(title) { Padding = new Padding(12), BackColor = Ui.Back };
            var flow = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true };
            page.Controls.Add(flow);
            // Body reads this back, so any page not made here would fail the cast there.
            page.Tag = flow; // body
            return page;
        }

        private static FlowLayoutPanel Body(TabPage page) { return (FlowLayoutPanel)page.Tag; }

        private void Write(string text)
        {
            // A call from a background thread re-posts itself to the UI thread without waiting and
            // returns.
            if (InvokeRequired) { BeginInvoke(new Action<string>(Write), text); return; }
            _output.AppendText("[" + DateTime.Now.ToString("HH:mm:ss") + "] " + text + Environment.NewLine);
        }
    }
}
