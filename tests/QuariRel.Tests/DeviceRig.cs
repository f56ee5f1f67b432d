using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Newtonsoft.Json.Linq;
using QuariRel.Core.Config;
using QuariRel.Core.Fiscal;
using QuariRel.Core.Jobs;
using QuariRel.Core.Storage;
using QuariRel.Windows;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace QuariRel.Tests
{
    /// <summary>
    /// The program's data folder set aside for one test (the device stand-in keeps its memory there),
    /// and the device joined as AgentHost joins it: GmpDevice, DeviceSession, ReceiptRunner, FileJobJournal.
    /// </summary>
    public sealed class DeviceRig : IRunnerHost, IDisposable
    {
        private readonly string _backup;

        public DeviceRig()
        {
            Dir = AgentSettings.DataDirectory;
            _backup = Dir + ".test-backup";
            if (Directory.Exists(_backup)) Directory.Delete(_backup, true);
            Directory.Move(Dir, _backup);
            Directory.CreateDirectory(Dir);
            Journal = new FileJobJournal(Dir);
            Restart();
        }

        public string Dir { get; }
        public FileJobJournal Journal { get; }
        public DeviceSession Session { get; private set; }
        public ReceiptRunner Runner { get; private set; }
        public List<string> Statuses { get; } = new List<string>();
        public string Paper => File.Exists(Path.Combine(Dir, "okc-kagit.txt")) ? File.ReadAllText(Path.Combine(Dir, "okc-kagit.txt")) : string.Empty;

        /// <summary>What a person at the device does while the runner waits; false cancels the wait.</summary>
        public Func<bool> OnWait { get; set; } = () => true;
        public Action<string> OnStatus { get; set; } = _ => { };

        public static ConnectionPlan Tcp(int port = 7500) => new ConnectionPlan { Ip = "127.0.0.1", Port = port };

        /// <summary>A fresh program: new session, tables and runner on the same data folder.</summary>
        public void Restart(ConnectionPlan plan = null)
        {
            var device = new GmpDevice(() => 10000, () => 20000, () => 60000);
            Session = new DeviceSession(device, Statuses.Add);
            DeviceSession.PrepareDll(plan ?? Tcp());
            Runner = new ReceiptRunner(device, Journal, this, new RunnerOptions(), Session.Tables, () => Session.Identity.Serial);
        }

        public uint Connect(ConnectionPlan plan = null) => Session.Connect(plan ?? Tcp(), string.Empty, string.Empty);

        public JobResult Run(string json) => Runner.Execute(FiscalJob.Parse(json), CancellationToken.None);

        /// <summary>Changes the device stand-in's data file, as a person would.</summary>
        public void Device(Action<JObject> change)
        {
            var path = Path.Combine(Dir, "okc-sim.json");
            var state = JObject.Parse(File.ReadAllText(path));
            change(state);
            File.WriteAllText(path, state.ToString());
        }

        public EchoInfo Echo()
        {
            Assert.Equal(0u, Session.Device.Echo(out var echo));
            return echo;
        }

        void IRunnerHost.Status(string message)
        {
            Statuses.Add(message);
            OnStatus(message);
        }

        void IRunnerHost.Log(string message) => Statuses.Add(message);

        bool IRunnerHost.Wait(int milliseconds, CancellationToken token) => OnWait();

        public void Dispose()
        {
            Directory.Delete(Dir, true);
            Directory.Move(_backup, Dir);
        }
    }
}
