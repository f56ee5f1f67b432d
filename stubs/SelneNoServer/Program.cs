// Stand-in for the SelneNo server (/mobil/v2 wired-device endpoints).
// SelneNoServer.exe [prefix-or-port] [dataFile] [jobFolder] [resultFolder]
using System;
using System.IO;
using System.Linq;
using System.Threading;

namespace SelneNoServer
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            var prefix = args.Length > 0 ? args[0] : "http://127.0.0.1:5080/api/";
            if (prefix.All(char.IsDigit)) prefix = "http://127.0.0.1:" + prefix + "/api/";
            var data = Path.GetFullPath(args.Length > 1 ? args[1] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "selneno.json"));
            var dir = Path.GetDirectoryName(data);
            var jobs = args.Length > 2 ? args[2] : Path.Combine(dir, "isler");
            var results = args.Length > 3 ? args[3] : Path.Combine(dir, "sonuclar");

            var server = new Server(prefix, data, jobs, results);
            server.Start();
            Console.WriteLine($"SelneNo stand-in dinliyor: {prefix} (veri {data}, işler {jobs}, sonuçlar {results})");
            var stop = new ManualResetEvent(false);
            Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Set(); };
            stop.WaitOne();
            server.Stop();
            return 0;
        }
    }
}
