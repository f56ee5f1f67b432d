using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using QuariRel.Core.Config;
using QuariRel.Core.Fiscal;
using QuariRel.Core.Storage;
using QuariRel.Windows;
using QuariRel.Windows.UI;
using Xunit;

namespace QuariRel.Tests
{
    /// <summary>The whole agent as the program starts it, against both stand-ins.</summary>
    public class AgentHostTests
    {
        /// <summary>
        /// Polls the condition every 200 ms and fails with "zaman aşımı" once it is still false
        /// after the given seconds (40 by default). The time check runs only after a false poll, so
        /// a condition that turns true late still passes.
        /// </summary>
        private static void WaitFor(Func<bool> done, int seconds = 40)
        {
            var watch = Stopwatch.StartNew();
            while (!done())
            {
                Assert.True(watch.Elapsed.TotalSeconds < seconds, "zaman aşımı");
                Thread.Sleep(200);
            }
        }

        [Fact]
        public async Task Signs_in_picks_the_only_device_prints_a_job_and_reports_it_once()
        {
            using var rig = new DeviceRig();
            using var server = new SelneNoFixture();
            // Stores a failed result for job "eski" before the host exists, as one not yet
            // reported. The stub server writes each result under its jobId, so eski.json appearing
            // further down shows that the host sends the old result once it has a session.
            new ResultStore(rig.Dir).Add(JobResult.Fail("eski", 0, "Daha önce bildirilemedi.", JobOutcome.Failed));
            var settings = new AgentSettings { ApiBaseUrl = server.BaseUrl, TenantHost = "demo.selneno.example" };
            rig.Connect();
            rig.Device(d => d["Registrations"][0]["ExpireDate"] = DateTime.Today.AddDays(10).ToString("yyyyMMdd"));
            using var host = new AgentHost(settings);
            var notices = new ConcurrentQueue<string>();
            host.Notify += (title, text, error) => notices.Enqueue(title + ": " + text);
            host.Start();

            // No branch is passed. When the user has exactly one branch, the stub server's Login
            // picks it without asking, so the reply names Merkez Şube.
            var login = await host.LoginAsync("kasa@demo", "kasa123", null);
            Assert.Equal("Merkez Şube", login.BranchName);
            // Settings are read back from disk. The stored password must differ from the plain
            // text, yet Secrets.Unprotect must give it back.
            var saved = AgentSettings.Load();
            Assert.True(saved.HasLogin);
            Assert.NotEqual("kasa123", saved.PasswordProtected);
            Assert.Equal("kasa123", Secrets.Unprotect(saved.PasswordProtected));

            // The settings name no device, so JI20000001 is chosen by the host itself.
            WaitFor(() => host.Settings.DeviceSerial == "JI20000001" && host.Session.Paired);
            WaitFor(() => notices.Any(n => n.StartsWith("Hash süresi") && n.Contains("(10 gün)")));
            var reported = Path.Combine(server.ResultFolder, "eski.json");
            WaitFor(() => File.Exists(reported));

            // One line of 3 × 1000 = 3000 with a cash payment of 5000, so the result must carry a
            // total of 3000.
            var job = "{\"jobId\":\"h-1\",\"serial\":\"JI20000001\",\"items\":[{\"title\":\"Simit\",\"quantity\":3,\"unitAmount\":1000,\"taxRate\":1000}],\"payments\":[{\"type\":\"cash\",\"amount\":5000}]}";
            var result = Path.Combine(server.ResultFolder, "h-1.json");
            server.PutJob("h-1", job);
            WaitFor(() => File.Exists(result));
            var first = JObject.Parse(File.ReadAllText(result));
            Assert.Equal("done", first.Value<string>("outcome"));
            Assert.Equal(3000, first.Value<int>("total"));
            Assert.Contains("Fiş basıldı", host.Status.LastJob);
            Assert.False(host.Technician);

            // Deleting the first result lets the wait below see the file written for the repeat.
            // The repeat has the same body, so its jobId is still h-1 and its result lands in
            // h-1.json again. A matching fNo and a single Simit line on the paper show that the
            // job is reported again without a second receipt.
            File.Delete(result);
            server.PutJob("h-1-again", job);
            WaitFor(() => File.Exists(result));
            Assert.Equal(first.Value<int>("fNo"), JObject.Parse(File.ReadAllText(result)).Value<int>("fNo"));
            Assert.Single(rig.Paper.Split('\n'), l => l.Contains("Simit"));
            // Every stored result, including the old "eski" failure, must be reported by now.
            Assert.Empty(host.Results.Unreported());
        }

        [Fact]
        public void Device_moved_by_the_panel_to_the_network_with_no_port_is_reached_on_7500_without_a_local_override()
        {
            using var rig = new DeviceRig();
            // The server's device entry gets port 0, while the local settings still say USB on
            // COM3 with no override. The host is expected to follow the panel, reach the device
            // over TCP on 7500 and save that port.
            using var server = new SelneNoFixture(d => d["branches"][0]["devices"][0]["port"] = 0);
            var settings = new AgentSettings
            {
                ApiBaseUrl = server.BaseUrl, TenantHost = "demo.selneno.example", Username = "kasa@demo",
                PasswordProtected = Secrets.Protect("kasa123"), BranchId = "merkez", BranchName = "Merkez Şube",
                DeviceSerial = "JI20000001", DeviceConnection = "usb", DeviceComPort = "COM3", Override = null
            };
            using var host = new AgentHost(settings);
            host.Start();

            WaitFor(() => host.Session.Paired && host.Session.Plan.Tcp);
            Assert.Equal("Ağ 127.0.0.1:7500", host.Session.Plan.ToString());
            Assert.Equal(7500, AgentSettings.Load().DevicePort);
        }

        [Fact]
        public void Hidden_start_keeps_the_window_on_the_ui_thread_while_the_agent_reports_from_its_own()
        {
            using var rig = new DeviceRig();
            using var server = new SelneNoFixture();
            var settings = new AgentSettings
            {
                ApiBaseUrl = server.BaseUrl, TenantHost = "demo.selneno.example", Username = "kasa@demo",
                PasswordProtected = Secrets.Protect("kasa123"), BranchId = "merkez", DeviceSerial = "JI20000001", DeviceIp = "127.0.0.1"
            };
            using var host = new AgentHost(settings);
            // true starts the tray hidden. The tray is built on the test thread, which plays the
            // UI thread here.
            using var tray = new TrayApp(host, true);
            var updates = 0;
            host.StatusChanged += _ => Interlocked.Increment(ref updates); // after the tray's own handler
            host.Start();

            // StatusChanged comes from the agent's own thread, so once the count moves, the tray
            // has handled at least one update.
            WaitFor(() => updates > 0);
            // _main is private, so it is read by reflection. The window must still be hidden and
            // must not need Invoke from the test thread that built the tray.
            var main = (Form)typeof(TrayApp).GetField("_main", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(tray);
            Assert.False(main.Visible);
            Assert.False(main.InvokeRequired);
        }

        [Fact]
        public void Technician_screen_turns_autostart_off_when_the_box_is_cleared()
        {
            using var rig = new DeviceRig();
            using var host = new AgentHost(new AgentSettings());
            // Autostart is switched on first, so that clearing the box has something to turn off.
            AutoStart.Enable(Application.ExecutablePath);
            using var form = new TechForm(host);
            form.Show();
            var controls = All(form).ToList();
            var tabs = controls.OfType<TabControl>().Single();
            // The Ayarlar tab is selected first because Button.PerformClick does nothing for a
            // control that cannot be selected, and controls on a page that is not shown are not
            // visible.
            tabs.SelectedTab = tabs.TabPages.Cast<TabPage>().Single(p => p.Text == "Ayarlar");
            controls.OfType<CheckBox>().Single(c => c.Text == "Windows açılınca başlat").Checked = false;
            controls.OfType<Button>().Single(b => b.Text == "Kaydet").PerformClick();
            Assert.False(AutoStart.IsEnabled());
        }

        /// <summary>
        /// Walks the whole control tree depth first, each parent before its children, so controls
        /// on tab pages that are not shown are found as well.
        /// </summary>
        private static IEnumerable<Control> All(Control parent) =>
            parent.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));
    }
}
