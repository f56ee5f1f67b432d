/*
 * Gives each test its own SelneNo server on a free loopback port, with its own temporary folder
 * for jobs and results. The constructor first settles which demo data file to use. If a change is
 * given, it edits a parsed copy of the shipped data and writes that copy into the temporary
 * folder. It then reserves a port and calls Restart, which every later restart reuses with the
 * same URL, data file and folders. Dispose stops the server and deletes the folder.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Newtonsoft.Json.Linq;

namespace QuariRel.Tests
{
    /// <summary>Starts the SelneNo stand-in on a free loopback port with its demo data (changed as asked) and empty job/result folders.</summary>
    public sealed class SelneNoFixture : IDisposable
    {
        /// <summary>
        /// Points at the demo data shipped beside the test binaries; the constructor replaces it
        /// only when a change is passed.
        /// </summary>
        private readonly string _dataFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "selneno.json");

        public SelneNoFixture(Action<JObject> change = null)
        {
            Dir = Path.Combine(Path.GetTempPath(), "quarirel-selneno-" + Guid.NewGuid().ToString("N"));
            if (change != null)
            {
                // The change is applied to a parsed copy, so the shipped file stays the same for
                // every other test.
                var data = JObject.Parse(File.ReadAllText(_dataFile));
                change(data);
                Directory.CreateDirectory(Dir);
                _dataFile = Path.Combine(Dir, "selneno.json");
                File.WriteAllText(_dataFile, data.ToString());
            }
            // Binding port 0 makes the OS choose a free port. Stopping the listener releases that
            // port so the server can bind it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            BaseUrl = $"http://127.0.0.1:{port}/api/";
            Restart();
        }

        public string Dir { get; }
        public string BaseUrl { get; }
        public SelneNoServer.Server Server { get; private set; }
        public string JobFolder => Path.Combine(Dir, "isler");
        public string ResultFolder => Path.Combine(Dir, "sonuclar");

        /// <summary>A new server on the same port: earlier sessions are forgotten.</summary>
        public void Restart()
        {
            Server?.Stop();
            // The URL, data file and folders are the same as before, so only in-memory state such
            // as sessions starts over.
            Server = new SelneNoServer.Server(BaseUrl, _dataFile, JobFolder, ResultFolder);
            Server.Start();
        }

        public void PutJob(string name, string json) => File.WriteAllText(Path.Combine(JobFolder, name + ".json"), json);

        public void Dispose()
        {
            Server.Stop();
            Directory.Delete(Dir, true);
        }
    }
}
