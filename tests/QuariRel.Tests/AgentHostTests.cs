using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using QuariRel.Core.Config;
using QuariRel.Core.Fiscal;
using QuariRel.Core.Storage;
using QuariRel.Windows;
using Xunit;

namespace QuariRel.Tests
{
    /// <summary>The whole agent as the program starts it, against both stand-ins.</summary>
    public class AgentHostTests
    {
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
            new ResultStore(rig.Dir).Add(JobResult.Fail("eski", 0, "Daha önce bildirilemedi.", JobOutcome.Failed));
            var settings = new AgentSettings { ApiBaseUrl = server.BaseUrl, TenantHost = "demo.selneno.example" };
            rig.Connect();
            rig.Device(d => d["Registrations"][0]["ExpireDate"] = DateTime.Today.AddDays(10).ToString("yyyyMMdd"));
            using var host = new AgentHost(settings);
            var notices = new ConcurrentQueue<string>();
            host.Notify += (title, text, error) => notices.Enqueue(title + ": " + text);
            host.Start();

            var login = await host.LoginAsync("kasa@demo", "kasa123", null);
            Assert.Equal("Merkez Şube", login.BranchName);
            var saved = AgentSettings.Load();
            Assert.True(saved.HasLogin);
            Assert.NotEqual("kasa123", saved.PasswordProtected);
            Assert.Equal("kasa123", Secrets.Unprotect(saved.PasswordProtected));

            WaitFor(() => host.Settings.DeviceSerial == "JI20000001" && host.Session.Paired);
            WaitFor(() => notices.Any(n => n.StartsWith("Hash süresi") && n.Contains("(10 gün)")));
            var reported = Path.Combine(server.ResultFolder, "eski.json");
            WaitFor(() => File.Exists(reported));

            var job = "{\"jobId\":\"h-1\",\"serial\":\"JI20000001\",\"items\":[{\"title\":\"Simit\",\"quantity\":3,\"unitAmount\":1000,\"taxRate\":1000}],\"payments\":[{\"type\":\"cash\",\"amount\":5000}]}";
            var result = Path.Combine(server.ResultFolder, "h-1.json");
            server.PutJob("h-1", job);
            WaitFor(() => File.Exists(result));
            var first = JObject.Parse(File.ReadAllText(result));
            Assert.Equal("done", first.Value<string>("outcome"));
            Assert.Equal(3000, first.Value<int>("total"));
            Assert.Contains("Fiş basıldı", host.Status.LastJob);
            Assert.False(host.Technician);

            File.Delete(result);
            server.PutJob("h-1-again", job);
            WaitFor(() => File.Exists(result));
            Assert.Equal(first.Value<int>("fNo"), JObject.Parse(File.ReadAllText(result)).Value<int>("fNo"));
            Assert.Single(rig.Paper.Split('\n'), l => l.Contains("Simit"));
            Assert.Empty(host.Results.Unreported());
        }
    }
}
