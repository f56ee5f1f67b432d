// Stand-in for the SelneNo server (/mobil/v2 wired-device endpoints): login, devices, poll, result.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SelneNoServer
{
    public sealed class Server
    {
        private sealed class Session
        {
            public JObject User;
            public JObject Branch;
        }

        private readonly HttpListener _listener = new HttpListener();
        private readonly Dictionary<string, Session> _sessions = new Dictionary<string, Session>();
        private readonly JObject _data;
        private readonly string _basePath;
        private Thread _thread;

        public Server(string prefix, string dataFile, string jobFolder, string resultFolder)
        {
            if (!prefix.EndsWith("/", StringComparison.Ordinal)) prefix += "/";
            _basePath = new Uri(prefix).AbsolutePath;
            _data = JObject.Parse(File.ReadAllText(dataFile));
            JobFolder = jobFolder;
            ResultFolder = resultFolder;
            Directory.CreateDirectory(jobFolder);
            Directory.CreateDirectory(resultFolder);
            _listener.Prefixes.Add(prefix);
        }

        public string JobFolder { get; }
        public string ResultFolder { get; }

        public void Start()
        {
            _listener.Start();
            _thread = new Thread(Loop) { IsBackground = true, Name = "SelneNoServer" };
            _thread.Start();
        }

        public void Stop()
        {
            try { _listener.Stop(); _listener.Close(); } catch (ObjectDisposedException) { }
            _thread?.Join(2000);
        }

        private void Loop()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = _listener.GetContext(); }
                catch (Exception) { return; }
                int status;
                JObject reply;
                try
                {
                    status = Handle(ctx.Request, out reply);
                }
                catch (Exception ex)
                {
                    status = 500;
                    reply = Error("Sunucu hatası: " + ex.Message);
                }
                Console.WriteLine($"{DateTime.Now:HH:mm:ss} {ctx.Request.HttpMethod} {ctx.Request.Url.AbsolutePath} -> {status}");
                var bytes = Encoding.UTF8.GetBytes(reply.ToString(Formatting.None));
                try
                {
                    ctx.Response.StatusCode = status;
                    ctx.Response.ContentType = "application/json; charset=utf-8";
                    ctx.Response.ContentLength64 = bytes.Length;
                    ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
                    ctx.Response.Close();
                }
                catch (Exception) { }
            }
        }

        private int Handle(HttpListenerRequest request, out JObject reply)
        {
            var path = request.Url.AbsolutePath;
            path = path.StartsWith(_basePath, StringComparison.Ordinal) ? path.Substring(_basePath.Length).Trim('/') : string.Empty;
            var route = request.HttpMethod + " " + path;
            var known = new[] { "POST mobil/v2/auth/login", "GET mobil/v2/okc-wired/devices", "POST mobil/v2/okc-wired/poll", "POST mobil/v2/okc-wired/result" };
            if (!known.Contains(route))
            {
                reply = Error("Bulunamadı: " + path);
                return 404;
            }
            JObject body = new JObject();
            if (request.HasEntityBody)
            {
                using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
                {
                    var text = reader.ReadToEnd();
                    if (text.Trim().Length > 0) body = JObject.Parse(text);
                }
            }
            if (route == known[0]) return Login(body, out reply);

            var auth = request.Headers["Authorization"] ?? string.Empty;
            var token = auth.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? auth.Substring(7).Trim() : string.Empty;
            if (!_sessions.TryGetValue(token, out var session))
            {
                reply = Error("Oturum geçersiz ya da süresi dolmuş; yeniden giriş yapın.");
                return 401;
            }
            if (route == known[1])
            {
                reply = new JObject
                {
                    ["technician"] = session.User.Value<bool?>("technician") ?? false,
                    ["devices"] = new JArray(Devices(session.Branch).Select(d => d.DeepClone()))
                };
                return 200;
            }
            if (route == known[2]) return Poll(session, body, out reply);

            var name = new string((body.Value<string>("jobId") ?? string.Empty).Where(c => char.IsLetterOrDigit(c) || c == '-' || c == '_').ToArray());
            if (name.Length == 0) name = "sonuc-" + DateTime.Now.ToString("yyyyMMddHHmmssfff");
            File.WriteAllText(Path.Combine(ResultFolder, name + ".json"), body.ToString(Formatting.Indented));
            if (body.Value<string>("outcome") == "interrupted") Requeue(body.Value<string>("jobId"));
            reply = new JObject { ["ok"] = true };
            return 200;
        }

        private int Login(JObject body, out JObject reply)
        {
            var host = (_data.Value<string>("host") ?? string.Empty).Trim();
            var askedHost = (body.Value<string>("host") ?? string.Empty).Trim();
            if (host.Length > 0 && !string.Equals(host, askedHost, StringComparison.OrdinalIgnoreCase))
            {
                reply = Error("Firma bulunamadı: " + askedHost);
                return 401;
            }
            var name = (body.Value<string>("username") ?? body.Value<string>("email") ?? string.Empty).Trim();
            var user = (_data["users"] as JArray ?? new JArray()).OfType<JObject>()
                .FirstOrDefault(u => string.Equals(u.Value<string>("username"), name, StringComparison.OrdinalIgnoreCase));
            if (user == null || user.Value<string>("password") != body.Value<string>("password"))
            {
                reply = Error("Kullanıcı adı ya da şifre hatalı.");
                return 401;
            }
            var ids = (user["branches"] as JArray ?? new JArray()).Select(b => b.ToString()).ToList();
            var branches = (_data["branches"] as JArray ?? new JArray()).OfType<JObject>()
                .Where(b => ids.Contains(b.Value<string>("branchId"))).ToList();
            if (branches.Count == 0)
            {
                reply = Error("Kullanıcıya tanımlı şube yok.");
                return 403;
            }
            var asked = (body.Value<string>("branchId") ?? string.Empty).Trim();
            var branch = branches.Count == 1 ? branches[0] : branches.FirstOrDefault(b => b.Value<string>("branchId") == asked);
            if (branch == null)
            {
                reply = new JObject
                {
                    ["requiresBranchSelection"] = true,
                    ["branches"] = new JArray(branches.Select(b => new JObject { ["branchId"] = b["branchId"], ["branchName"] = b["branchName"] }))
                };
                return 200;
            }
            var token = Guid.NewGuid().ToString("N");
            _sessions[token] = new Session { User = user, Branch = branch };
            reply = new JObject
            {
                ["accessToken"] = token,
                ["refreshToken"] = Guid.NewGuid().ToString("N"),
                ["username"] = user.Value<string>("username"),
                ["selectedBranchId"] = branch["branchId"],
                ["selectedBranchName"] = branch["branchName"]
            };
            return 200;
        }

        private int Poll(Session session, JObject body, out JObject reply)
        {
            var serial = Norm(body.Value<string>("serial"));
            var next = _data.Value<int?>("nextPollSeconds") ?? 3;
            var device = Devices(session.Branch).FirstOrDefault(d => serial.Length > 0 && Norm(d.Value<string>("serial")) == serial);
            if (device == null)
            {
                reply = new JObject
                {
                    ["allowed"] = false,
                    ["message"] = $"{body.Value<string>("serial")} seri numaralı cihaz bu şubeye tanımlı değil.",
                    ["nextPollSeconds"] = next
                };
                return 200;
            }
            reply = new JObject
            {
                ["allowed"] = true,
                ["technician"] = session.User.Value<bool?>("technician") ?? false,
                ["config"] = _data["config"]?.DeepClone() ?? new JObject(),
                ["device"] = device.DeepClone(),
                ["nextPollSeconds"] = next
            };
            var job = NextJob(serial);
            if (job != null) reply["job"] = job;
            return 200;
        }

        /// <summary>İş klasöründe bu seri noya (ya da seri nosuz) ilk iş; bir kez verilir, verildi/ altına taşınır.</summary>
        private JObject NextJob(string serial)
        {
            foreach (var file in Directory.GetFiles(JobFolder, "*.json").OrderBy(f => Path.GetFileName(f), StringComparer.Ordinal))
            {
                JObject job;
                try { job = JObject.Parse(File.ReadAllText(file)); }
                catch (Exception ex)
                {
                    Console.WriteLine("İş dosyası okunamadı: " + Path.GetFileName(file) + " " + ex.Message);
                    continue;
                }
                var target = Norm(job.Value<string>("serial"));
                if (target.Length > 0 && target != serial) continue;
                var given = Path.Combine(JobFolder, "verildi");
                Directory.CreateDirectory(given);
                var moved = Path.Combine(given, Path.GetFileName(file));
                if (File.Exists(moved)) File.Delete(moved);
                File.Move(file, moved);
                return job;
            }
            return null;
        }

        /// <summary>Yarıda kalan (interrupted) iş verildi/ altından iş klasörüne geri konur; sonraki poll onu yeniden verir.</summary>
        private void Requeue(string jobId)
        {
            var given = Path.Combine(JobFolder, "verildi");
            if (string.IsNullOrWhiteSpace(jobId) || !Directory.Exists(given)) return;
            foreach (var file in Directory.GetFiles(given, "*.json"))
            {
                var job = JObject.Parse(File.ReadAllText(file));
                if (!new[] { "jobId", "id", "reference" }.Any(k => job.Value<string>(k)?.Trim() == jobId)) continue;
                var back = Path.Combine(JobFolder, Path.GetFileName(file));
                if (!File.Exists(back)) File.Move(file, back);
                return;
            }
        }

        private static IEnumerable<JObject> Devices(JObject branch) => (branch["devices"] as JArray ?? new JArray()).OfType<JObject>();

        private static string Norm(string s) => new string((s ?? string.Empty).Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();

        private static JObject Error(string message) => new JObject { ["message"] = message };
    }
}
