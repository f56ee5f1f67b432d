/*
 * Bridges the SelneNo server and a fiscal device, with every device command run on one background
 * thread started by Start. Other threads never touch the device directly: Run, LoginAsync,
 * SelectDevice and Reconnect put actions on a blocking queue, and the loop thread executes them
 * between steps or while idling; a null entry only wakes an idle wait early. Each loop step checks
 * login, device choice and connection, resumes a journaled receipt, flushes unreported results,
 * then polls the server and either runs the returned job or echoes the device and sleeps. Status
 * text and the traffic-light colour are shared with the UI under a lock and handed out only as
 * copies.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using QuariRel.Core.Config;
using QuariRel.Core.Fiscal;
using QuariRel.Core.Jobs;
using QuariRel.Core.Link;
using QuariRel.Core.Storage;
using QuariRel.Core.Util;

namespace QuariRel.Windows
{
    /// <summary>
    /// Programın kalbi: SelneNo ↔ cihaz köprüsü. Bütün cihaz işlemleri <b>tek iş parçacığında</b> sırayla
    /// yapılır; yüzey <see cref="Run{T}"/> ile iş kuyruğuna yazar.
    /// Her turda: yarım fiş varsa sürdür → bekleyen sonuçları gönder → iş iste → ya da nabız ver.
    /// </summary>
    public sealed class AgentHost : IRunnerHost, IDisposable
    {
        /// <summary>
        /// Three components of the assembly version (major.minor.build); it is reused in the log
        /// line, the API client string and the state JSON sent with each poll.
        /// </summary>
        public static readonly string Version =
            System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString(3);

        /// <summary>
        /// Actions here run only on the loop thread, from Drain or Idle. A null entry is the wake
        /// signal: Idle returns on it and Drain skips it.
        /// </summary>
        private readonly BlockingCollection<Action> _queue = new BlockingCollection<Action>();
        /// <summary>
        /// Cancelled only by Dispose; it ends Loop, breaks Idle waits and makes IRunnerHost.Wait
        /// return early.
        /// </summary>
        private readonly CancellationTokenSource _stop = new CancellationTokenSource();
        /// <summary>
        /// Mutated only while holding _statusLock; every reader gets a Copy().
        /// </summary>
        private readonly AgentStatus _status = new AgentStatus();
        private readonly object _statusLock = new object();
        /// <summary>
        /// Shared by reference with the device timeout lambdas and the runner, and refreshed from
        /// each poll reply's Config, so new timeouts apply from the next command without rebuilding
        /// anything.
        /// </summary>
        private readonly RunnerOptions _options = new RunnerOptions();

        private Thread _thread;
        private SelneNoApi _api;
        /// <summary>
        /// Set when stored credentials are missing or rejected; while true, Step does no server
        /// work until LoginAsync clears it.
        /// </summary>
        private bool _loginInvalid;
        /// <summary>
        /// MinValue makes the first KeepAlive echo immediately unless EnsureDevice has already
        /// stamped a connect time.
        /// </summary>
        private DateTime _lastEcho = DateTime.MinValue;
        /// <summary>
        /// Seconds to idle after a failed connect; doubles per failure, 3 → 6 → 12 → 15, then stays
        /// at 15 until a successful connect resets it to 3.
        /// </summary>
        private int _deviceBackoff = 3;

        public AgentHost(AgentSettings settings)
        {
            Settings = settings;
            Log = new FileLog(Path.Combine(AgentSettings.DataDirectory, "gunluk"));
            Journal = new FileJobJournal(AgentSettings.DataDirectory);
            Results = new ResultStore(AgentSettings.DataDirectory);
            // Timeouts are passed as delegates so each command reads the current _options value;
            // the card timeout is held in seconds and converted to milliseconds here.
            var device = new GmpDevice(
                () => _options.CommandTimeoutMs,
                () => _options.PrintMfTimeoutMs,
                () => _options.CardTimeoutSeconds * 1000);
            Session = new DeviceSession(device, m => Log.Write("[cihaz] " + m));
            // The host passes itself as IRunnerHost for status, log and cancellable waits; the
            // serial is read from the session identity at call time, so it follows whatever device
            // is currently paired.
            Runner = new ReceiptRunner(device, Journal, this, _options, Session.Tables,
                () => Session.Identity.Serial);
        }

        public AgentSettings Settings { get; }
        public FileLog Log { get; }
        public FileJobJournal Journal { get; }
        public ResultStore Results { get; }
        public DeviceSession Session { get; }
        public ReceiptRunner Runner { get; }

        public event Action<AgentStatus> StatusChanged;

        /// <summary>başlık / ileti / hata mı — ikon balonu için.</summary>
        public event Action<string, string, bool> Notify;

        public AgentStatus Status
        {
            // A copy is returned so the UI cannot change the shared status outside the lock.
            get { lock (_statusLock) return _status.Copy(); }
        }

        // ------------------------------------------------------------------ başlatma

        public void Start()
        {
            // The device library is prepared with the plan built from the current settings, before
            // the API client or loop thread exist.
            DeviceSession.PrepareDll(CurrentPlan());
            _api = NewApi();
            // A background thread does not keep the process alive on exit; Dispose still cancels
            // and joins it.
            _thread = new Thread(Loop) { IsBackground = true, Name = "IxriVia" };
            _thread.Start();
            Log.Write("QuariRel " + Version + " başladı (" + Environment.MachineName + ").");
        }

        // ------------------------------------------------ UI / cihaz arası (hepsi iş parçacığı üstünden)

        /// <summary>Bir olayı köprünün canlı oturumunda sırada çalıştırır (cihaz komutları tek iş parçacığı üstünden akar).</summary>
        public Task<T> Run<T>(Func<T> action)
        {
            // The action runs later on the loop thread, when Drain or Idle takes it; its return
            // value or exception is forwarded to the returned task.
            var tcs = new TaskCompletionSource<T>();
            _queue.Add(() =>
            {
                try
                {
                    tcs.SetResult(action());
                }
                catch (Exception ex)
                {
                    tcs.SetException(ex);
                }
            });
            return tcs.Task;
        }

        /// <summary>Ayarlar penceresinden SelneNo girişi; şube seçimi gerekiyorsa kaydedilmeden döner, başarılıysa ana döngü uyandırılır.</summary>
        public async Task<LoginResult> LoginAsync(string username, string password, string branchId)
        {
            // A separate client is used so a failed or incomplete login leaves the client the loop
            // thread is using untouched.
            var api = NewApi();
            LoginResult response;
            try
            {
                response = await api.LoginAsync(Settings.TenantHost, username, password, branchId,
                    CancellationToken.None).ConfigureAwait(false);
            }
            catch
            {
                api.Dispose();
                throw;
            }
            // The server wants a branch: nothing is saved and the client is dropped; the caller is
            // expected to call again with a branchId.
            if (response.RequiresBranchSelection)
            {
                api.Dispose();
                return response;
            }
            // Only a complete login reaches here: the username is trimmed, the password is stored
            // in protected form, and the branch comes from the server response.
            Settings.Username = username.Trim();
            Settings.PasswordProtected = Secrets.Protect(password);
            Settings.BranchId = response.BranchId;
            Settings.BranchName = response.BranchName;
            Settings.Save();
            _loginInvalid = false;
            // The new client is swapped in at once; the old one is disposed through the queue, so
            // disposal happens on the loop thread between steps rather than under a running
            // request.
            var previous = _api;
            _api = api;
            _queue.Add(() => previous?.Dispose()); // iş parçacığı elindeki isteği bitirince bırakılır
            Log.Write("SelneNo girişi: " + Settings.Username + " / " + Settings.BranchName + ".");
            // Cuts any current Idle short so the next Step uses the new login immediately.
            Wake();
            return response;
        }

        /// <summary>Panelde bu şubeye tanımlı kablolu cihazlar.</summary>
        public Task<List<WiredDevice>> DevicesAsync()
        {
            // Before Start has created a client there is nothing to ask, so an empty list is
            // returned.
            return _api != null
                ? _api.DevicesAsync(CancellationToken.None)
                : Task.FromResult(new List<WiredDevice>());
        }

        /// <summary>Teknisyen hesabı mı; sunucu bildirmediyse kullanıcı adının alan adına bakılır.</summary>
        public bool Technician => Settings.HasLogin && !_loginInvalid && (_api?.Technician ?? Settings.Username.EndsWith("@selneno.example", StringComparison.OrdinalIgnoreCase));

        /// <summary>Panelden seçilen cihaz bağlantı parametreleriyle kaydolur; aktif bağlantı kapatılır.</summary>
        public void SelectDevice(WiredDevice device)
        {
            // A port or baud rate of zero or less from the panel falls back to 7500 and 115200,
            // the same defaults used by UpdateDevice and ConnectionPlan.
            Settings.DeviceSerial = device.Serial;
            Settings.DeviceName = device.Name;
            Settings.DeviceConnection = device.Connection;
            Settings.DeviceIp = device.Ip;
            Settings.DevicePort = device.Port > 0 ? device.Port : 7500;
            Settings.DeviceBaudRate = device.BaudRate > 0 ? device.BaudRate : 115200;
            Settings.DeviceComPort = device.ComPort;
            Settings.Save();
            // The disconnect runs on the loop thread; the next EnsureDevice then connects with the
            // newly saved parameters. When called from AutoSelectDevice, the Drain that follows
            // runs it straight away.
            _queue.Add(() => Session.Disconnect());
            Log.Write("Cihaz seçildi: " + device.Serial + " " + device.Name + " (" + device.Connection + " " + device.Ip + ").");
        }

        /// <summary>Çıkış: hesap kapatılır, ana döngü giriş bekler.</summary>
        public void SignOut()
        {
            // Stored username, password and refresh token are cleared and saved before the live
            // client signs out; Wake then makes the loop re-evaluate the login state.
            Settings.Username = string.Empty;
            Settings.PasswordProtected = string.Empty;
            Settings.RefreshTokenProtected = string.Empty;
            Settings.Save();
            _api?.SignOut();
            Log.Write("SelneNo oturumu kapatıldı.");
            Wake();
        }

        /// <summary>Ayarlar kaydedildi: aktif köprü kapanır, yeni seçimle yeniden bağlanılır.</summary>
        public void Reconnect()
        {
            // Queued rather than called so the disconnect never overlaps a device command on the
            // loop thread.
            _queue.Add(() => Session.Disconnect());
        }

        // ------------------------------------------------------------------ ana döngü

        private void Loop()
        {
            // Step runs repeatedly until Dispose cancels; an OperationCanceledException ends the
            // thread, while any other exception is logged and followed by a 10-second idle before
            // the next step.
            var token = _stop.Token;
            while (!token.IsCancellationRequested)
            {
                try
                {
                    Step(token);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                catch (Exception ex)
                {
                    Log.Write("Beklenmeyen hata: " + ex);
                    Idle(10);
                }
            }
        }

        private void Step(CancellationToken token)
        {
            // Pending UI actions such as queued disconnects, client disposal and Run calls are
            // applied before this step's checks read settings or the session.
            Drain();
            if (!Settings.HasLogin || _loginInvalid)
            {
                SetSelneNo(_loginInvalid
                    ? "Giriş geçersiz (şifre değişmiş ya da kullanıcı kapalı) — yeniden giriş yapın."
                    : "SelneNo girişi yapılmadı.", Light.Red);
                // Even without a usable login the device is connected, with no serial check, so
                // the device status line stays live; the step is retried every 5 seconds.
                EnsureDevice(false); // cihaz durumu da izlenmeli
                Idle(5);
                return;
            }
            // Without a server session a silent login is tried with the saved password; on failure
            // the next attempt is 30 seconds later.
            if (!_api.HasSession && !SilentLogin())
            {
                Idle(30);
                return;
            }
            // No device chosen yet: try automatic selection from the panel list; otherwise wait 15
            // seconds.
            if (Settings.DeviceSerial.Length == 0 && !AutoSelectDevice(token))
            {
                Idle(15);
                return;
            }
            // Connection failures back off. For example, three failures in a row idle 3, 6 and 12
            // seconds, and later ones 15 seconds each.
            if (!EnsureDevice(true))
            {
                Idle(_deviceBackoff);
                _deviceBackoff = Math.Min(_deviceBackoff * 2, 15);
                return;
            }
            _deviceBackoff = 3;

            // 1) Yarım kalan iş varsa (program kapandıysa) sürdür.
            var progress = Journal.Load();
            // A saved progress record means a receipt was left unfinished; it is resumed before
            // anything else, and returning here leaves flushing and polling to the next step.
            if (progress != null)
            {
                SetActivity("Yarım kalan fiş sürdürülüyor…", Light.Yellow);
                Finish(Runner.Resume(progress, token), fromApi: true);
                return;
            }

            // 2) Birikmiş sonuçları dök.
            FlushResults(token);

            // 3) Panele sor.
            PollReply reply;
            try
            {
                // The poll blocks the loop thread and carries the current device state; the step's
                // token lets Dispose abort it.
                reply = _api.PollAsync(StateJson(), token).GetAwaiter().GetResult();
            }
            catch (ApiException ex)
            {
                HandleApiError(ex);
                return;
            }
            // Config and device settings from the reply are applied even when the server refuses
            // work.
            _options.Apply(reply.Config);
            UpdateDevice(reply.Device);

            if (!reply.Allowed)
            {
                SetSelneNo(reply.Message.Length > 0 ? reply.Message : "SelneNo bu cihaza iş göndermiyor.", Light.Red);
                // When refused, the wait is the server's requested interval but never less than 60
                // seconds: a request of 10 gives 60, a request of 120 gives 120.
                Idle(Math.Max(reply.NextPollSeconds, 60));
                return;
            }
            SetSelneNo("Bağlı — " + Settings.Username + " / " + Settings.BranchName);

            // With a job there is no idle, so the next step polls again right after the job
            // finishes.
            if (reply.JobJson != null)
            {
                RunJob(reply.JobJson, token);
            }
            else
            {
                KeepAlive();
                SetActivity("Fiş bekleniyor.", Light.Green);
                // A NextPollSeconds of zero or less means no wait, and the next step polls again
                // at once.
                if (reply.NextPollSeconds > 0) Idle(reply.NextPollSeconds);
            }
        }

        private void RunJob(string json, CancellationToken token)
        {
            FiscalJob job;
            try
            {
                // An unparseable job is only logged; no result is stored or reported for it.
                job = FiscalJob.Parse(json);
            }
            catch (Exception ex)
            {
                Log.Write("İş okunamadı: " + ex.Message);
                return;
            }
            // Aynı iş ikinci kez geliyorsa elimizdeki sonuç tekrar bildirilir; fiş yeniden basılmaz.
            var cached = Results.Find(job.JobId);
            if (cached != null)
            {
                Log.Write($"İş {job.JobId} daha önce sonuçlandı; fiş yeniden basılmadı, sonuç tekrar bildirildi.");
                Report(cached, token);
                return;
            }
            Log.Write($"İş alındı: {job.JobId} ({job.Lines.Count} kalem, {JobPlanner.Money(job.Total)}{(job.Invoice ? ", fatura" : string.Empty)}).");
            SetActivity("Fiş basılıyor…", Light.Yellow);
            Finish(Runner.Execute(job, token), fromApi: true);
        }

        /// <summary>
        /// Logs the result, records a short LastJob line such as "14:05 &lt;message&gt; Fiş 12",
        /// sets the activity and light from the outcome, and only when fromApi is true stores the
        /// result and reports it.
        /// </summary>
        private void Finish(JobResult result, bool fromApi)
        {
            Log.Write("Sonuç " + result.JobId + ": " + SelneNoApi.OutcomeName(result.Outcome) + " — "
                      + result.Message + " " + (result.FNo > 0 ? $"(Z {result.ZNo} / Fiş {result.FNo})" : string.Empty)
                      + " " + string.Join(" ", result.Notes));
            lock (_statusLock)
                _status.LastJob = $"{DateTime.Now:HH:mm} {result.Message}{(result.FNo > 0 ? $" Fiş {result.FNo}" : string.Empty)}";
            switch (result.Outcome)
            {
                case JobOutcome.Done:
                    SetActivity("Fiş basıldı.", Light.Green);
                    break;
                case JobOutcome.Interrupted:
                    // An interrupted job drops the device connection so the next step reconnects
                    // before doing anything else.
                    Session.Disconnect();
                    SetActivity(result.Message, Light.Red);
                    Notify?.Invoke("Cihaz bağlantısı", result.Message, true);
                    break;
                default: // Failed / NeedsAttention
                    SetActivity(result.Message, Light.Red);
                    Notify?.Invoke(result.Outcome == JobOutcome.NeedsAttention ? "Cihazda yarım fiş" : "Fiş basılamadı",
                        result.Message, true);
                    break;
            }
            if (!fromApi) return; // sonuç API'ye gitmez, kaydedilmez
            // The result is stored before reporting, so if the report fails it stays unreported
            // and FlushResults retries it on later steps.
            Results.Add(result);
            Report(result, _stop.Token);
        }

        /// <summary>Sonucu SelneNo'a bildirir; başarılıysa bildirildi olarak işaretlenir (ulaşmadıysa kalır, sonra yeniden denenir).</summary>
        private void Report(JobResult result, CancellationToken token)
        {
            try
            {
                // The report carries the serial of the paired device; only a successful call marks
                // the result as reported.
                _api.ReportAsync(result, Session.Identity.Serial, token).GetAwaiter().GetResult();
                Results.MarkReported(result.JobId);
            }
            catch (ApiException ex)
            {
                Log.Write($"Sonuç gönderilemedi ({ex.Status}): {ex.Message} — sonra yeniden denenecek.");
                if (ex.AuthLost) _api.SignOut(); // yeni girişten sonra yeniden denenir
            }
        }

        private void FlushResults(CancellationToken token)
        {
            // Results with an Interrupted outcome are never sent from here, so they stay in the
            // unreported list.
            foreach (var pending in Results.Unreported().Where(r => r.Outcome != JobOutcome.Interrupted))
                Report(pending, token);
        }

        // ------------------------------------------------------------------ oturum / cihaz yardımcıları

        /// <summary>Kayıtlı şifreyle sessiz giriş.</summary>
        private bool SilentLogin()
        {
            // An empty unprotected password means nothing usable is stored; the login is flagged
            // invalid rather than retried.
            var password = Secrets.Unprotect(Settings.PasswordProtected);
            if (password.Length == 0)
            {
                _loginInvalid = true;
                return false;
            }
            try
            {
                var result = _api.LoginAsync(Settings.TenantHost, Settings.Username, password, Settings.BranchId,
                    _stop.Token).GetAwaiter().GetResult();
                // A login that now needs a branch choice counts as invalid, since the saved branch
                // can no longer be used silently.
                if (result.RequiresBranchSelection)
                {
                    _loginInvalid = true; // şube silindi/değişti → yeniden giriş
                    return false;
                }
                SetSelneNo("Bağlı — " + Settings.Username + " / " + Settings.BranchName);
                return true;
            }
            catch (ApiException ex)
            {
                // 400, 401 and 403 are treated as rejected credentials and stop further silent
                // attempts; any other status is treated as the server being unreachable, and Step
                // retries after 30 seconds.
                if (ex.Status == 400 || ex.Status == 401 || ex.Status == 403)
                {
                    _loginInvalid = true;
                    Log.Write("Kayıtlı bilgilerle giriş reddedildi: " + ex.Message);
                    Notify?.Invoke("SelneNo girişi", "Giriş reddedildi; programa yeniden giriş yapın. Bu arada fiş basılmaz.", true);
                }
                else
                {
                    SetSelneNo("SelneNo'a ulaşılamıyor: " + ex.Message, Light.Red);
                }
                return false;
            }
        }

        /// <summary>
        /// Lost authorisation signs out with no wait, so the next step goes straight to a silent
        /// login; a 404 waits 60 seconds and any other error 15.
        /// </summary>
        private void HandleApiError(ApiException ex)
        {
            if (ex.AuthLost)
            {
                _api.SignOut();
                return; // bir sonraki turda sessiz giriş tekrar denenir
            }
            if (ex.Status == 404)
            {
                SetSelneNo("SelneNo sunucusunda kablolu cihaz desteği henüz açık değil.", Light.Red);
                Idle(60);
                return;
            }
            SetSelneNo("SelneNo'a ulaşılamıyor: " + ex.Message, Light.Red);
            Idle(15);
        }

        /// <summary>İlk kurulum: panelde tek cihaz varsa otomatik seçilir.</summary>
        private bool AutoSelectDevice(CancellationToken token)
        {
            List<WiredDevice> devices;
            try
            {
                devices = _api.DevicesAsync(token).GetAwaiter().GetResult();
            }
            catch (ApiException ex)
            {
                HandleApiError(ex);
                return false;
            }
            // With exactly one device, selection happens here and its queued disconnect is drained
            // on this thread; returning true lets the same step continue to EnsureDevice.
            if (devices.Count == 1)
            {
                Log.Write("Panelde tek kablolu cihaz tanımlı; otomatik seçildi.");
                SelectDevice(devices[0]);
                Drain();
                return true;
            }
            // With zero or several devices nothing is chosen; the reason is shown in red and Step
            // waits 15 seconds.
            SetDevice(devices.Count == 0
                ? "Panelde bu şubeye tanımlı kablolu cihaz yok (POS Entegrasyonu → Ingenico → Bağlantı tipi: Kablolu)."
                : $"Panelde {devices.Count} kablolu cihaz var; 'Cihaz seç' ile bu bilgisayara bağlı olanı seçin.", Light.Red);
            return false;
        }

        /// <summary>Cihazla eşleşme yoksa bağlanır; istenirse kayıtlı seri no beklenir.</summary>
        private bool EnsureDevice(bool expectSerial)
        {
            // An already paired session needs no work; connection attempts happen only when
            // pairing has been lost.
            if (Session.Paired) return true;
            var plan = CurrentPlan();
            // A network plan without an IP cannot be tried, so it fails before the device library
            // is called.
            if (plan.Tcp && plan.Ip.Length == 0)
            {
                SetDevice("Cihazın IP adresi tanımlı değil (SelneNo panelinde cihaz ayarı).", Light.Red);
                return false;
            }
            SetDevice($"Bağlanıyor: {plan}…", Light.Yellow);
            // A nonzero return from Connect is a failure; the stored serial is passed only when
            // expectSerial is true, otherwise an empty string.
            if (Session.Connect(plan, expectSerial ? Settings.DeviceSerial : string.Empty, Settings.LastComPort) != 0)
            {
                SetDevice(Session.LastError, Light.Red);
                return false;
            }
            // A COM port found during the connect is remembered in the settings, which are saved
            // only when the port differs from the stored one.
            if (Session.FoundComPort.Length > 0 && Session.FoundComPort != Settings.LastComPort)
            {
                Settings.LastComPort = Session.FoundComPort;
                Settings.Save();
            }
            // Counting from the connect time keeps KeepAlive from echoing right after a fresh
            // connection.
            _lastEcho = DateTime.UtcNow;
            var identity = Session.Identity;
            SetDevice("Bağlı — " + identity.Brand + " " + identity.Model + " " + identity.Serial + " (" +
                      (Session.FoundComPort.Length > 0 ? "USB " + Session.FoundComPort : plan.ToString()) + ")");
            // Runs after every successful connect, so the expiry warning repeats on each
            // reconnect.
            WarnHash(identity.HashExpireDate);
            return true;
        }

        /// <summary>Cihaz boşken en fazla 30 saniyede bir yoklanır; yanıt yoksa bağlantı kapatılır.</summary>
        private void KeepAlive()
        {
            // Echoes at most once per 30 seconds; KeepAlive is called only on polls that bring no
            // job.
            if ((DateTime.UtcNow - _lastEcho).TotalSeconds < 30) return;
            _lastEcho = DateTime.UtcNow;
            // A nonzero code is a failed echo; the connection is dropped and the next step
            // reconnects.
            var rc = Session.Device.Echo(out _);
            if (rc != 0)
            {
                Log.Write("Cihaz yanıt vermiyor: " + Session.Device.Describe(rc));
                Session.Disconnect(); // bir sonraki turda yeniden bağlanılır
                SetDevice("Cihaz yanıt vermiyor — yeniden bağlanılıyor.", Light.Red);
            }
        }

        /// <summary>
        /// An enabled local override replaces the panel settings entirely. In both branches any
        /// connection value other than "usb" means TCP; the panel branch passes a COM port only for
        /// USB, while the override copies its port as is.
        /// </summary>
        public ConnectionPlan CurrentPlan()
        {
            var over = Settings.Override;
            if (over != null && over.Enabled)
            {
                return new ConnectionPlan
                {
                    Tcp = over.Connection != "usb",
                    Ip = over.Ip,
                    Port = over.Port,
                    ComPort = over.ComPort,
                    BaudRate = over.BaudRate
                };
            }
            return new ConnectionPlan
            {
                Tcp = Settings.DeviceConnection != "usb",
                Ip = Settings.DeviceIp,
                Port = Settings.DevicePort,
                ComPort = Settings.DeviceConnection == "usb" ? Settings.DeviceComPort : string.Empty,
                BaudRate = Settings.DeviceBaudRate
            };
        }

        /// <summary>Panelde cihaz ayarı değişmişse bir sonraki bağlantı yeni parametrelerle kurulur.</summary>
        private void UpdateDevice(WiredDevice device)
        {
            // Replies without a device or with an empty serial leave the stored settings
            // unchanged.
            if (device == null || device.Serial.Length == 0) return;
            // The same defaults as SelectDevice are applied before comparing, so a panel value of
            // 0 does not register as a change against a stored 7500.
            var port = device.Port > 0 ? device.Port : 7500;
            var baudRate = device.BaudRate > 0 ? device.BaudRate : 115200;
            var changed = device.Connection != Settings.DeviceConnection ||
                          device.Ip != Settings.DeviceIp ||
                          port != Settings.DevicePort ||
                          baudRate != Settings.DeviceBaudRate ||
                          device.ComPort != Settings.DeviceComPort;
            if (!changed) return;
            Log.Write($"Panelde bağlantı ayarı değişti: {device.Connection} {device.Ip}:{device.Port} {device.ComPort}.");
            Settings.DeviceConnection = device.Connection;
            Settings.DeviceComPort = device.ComPort;
            Settings.DeviceIp = device.Ip;
            Settings.DevicePort = port;
            Settings.DeviceBaudRate = baudRate;
            Settings.Save();
            // With an override enabled the live connection does not use these values, so it is
            // kept open; the new panel values are still saved.
            if (Settings.Override?.Enabled != true)
                Session.Disconnect(); // panelden gelen yeni bağlantıyla yeniden kur
        }

        /// <summary>
        /// Parses a yyyyMMdd string and notifies when expiry is 30 days away or less, including
        /// dates already past, for which the day count shown is clamped to 0; an unparseable string
        /// produces no notice.
        /// </summary>
        private void WarnHash(string yyyymmdd)
        {
            if (DateTime.TryParseExact(yyyymmdd, "yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.None, out var expire) && (expire - DateTime.Today).TotalDays <= 30)
                Notify?.Invoke("Hash süresi", $"Programın cihazdaki izni {expire:dd.MM.yyyy} tarihinde bitiyor ({Math.Max(0, (int)(expire - DateTime.Today).TotalDays)} gün). SelneNo'a haber verin.", true);
        }

        /// <summary>
        /// The top-level serial prefers the identity read from the device and falls back to the
        /// stored serial before any device has been identified.
        /// </summary>
        private JObject StateJson()
        {
            var identity = Session.Identity;
            var tables = Session.Tables;
            return new JObject
            {
                ["serial"] = identity.Serial.Length > 0 ? identity.Serial : Settings.DeviceSerial,
                ["agent"] = new JObject
                {
                    ["name"] = "QuariRel",
                    ["version"] = Version,
                    ["machine"] = Environment.MachineName,
                    ["windowsUser"] = Environment.UserName
                },
                ["device"] = new JObject
                {
                    ["paired"] = Session.Paired,
                    ["brand"] = identity.Brand,
                    ["model"] = identity.Model,
                    ["serial"] = identity.Serial,
                    ["version"] = identity.Version,
                    ["hashExpireDate"] = identity.HashExpireDate,
                    ["connection"] = Session.Plan?.ToString() ?? string.Empty,
                    ["comPort"] = Session.FoundComPort,
                    ["zNo"] = tables.ZNo,
                    ["taxRates"] = new JArray(tables.AvailableRates()),
                    ["departments"] = new JArray(tables.Departments.Select(d => new JObject
                    {
                        ["index"] = d.Index,
                        ["name"] = d.Name,
                        ["taxRate"] = tables.RateOf(d),
                        ["mealVoucher"] = d.MealVoucher
                    })),
                    ["bankApps"] = new JArray(Session.BankApps.Select(a => new JObject { ["name"] = a.Name, ["bkmId"] = a.BkmId })),
                    ["mealApps"] = new JArray(Session.MealApps.Select(a => new JObject { ["name"] = a.Name, ["bkmId"] = a.BkmId })),
                    ["lastError"] = Session.LastError
                }
            };
        }

        // ------------------------------------------------------------------ IRunnerHost

        void IRunnerHost.Status(string message) => SetActivity(message, Light.Yellow);
        /// <summary>
        /// Runner messages get a "[fiş] " prefix to tell them apart in the shared log.
        /// </summary>
        void IRunnerHost.Log(string message) => Log.Write("[fiş] " + message);

        /// <summary>İptal edilebilir bekleme: iptal ya da program kapanışında erken döner.</summary>
        bool IRunnerHost.Wait(int milliseconds, CancellationToken token)
        {
            // WaitOne returns true when the token is cancelled, so this returns true only if the
            // full time passed without cancellation, and false on cancellation or a disposed token
            // source.
            try { return !token.WaitHandle.WaitOne(milliseconds); }
            catch (ObjectDisposedException) { return false; }
        }

        // ------------------------------------------------------------------ durum / zamanlama

        private void SetSelneNo(string text, Light? light = null) => Update(s => s.SelneNo = text, light);
        /// <summary>
        /// Each setter changes one status field; passing no light lets Update decide whether the
        /// light may recover.
        /// </summary>
        private void SetDevice(string text, Light? light = null) => Update(s => s.Device = text, light);
        private void SetActivity(string text, Light? light = null) => Update(s => s.Activity = text, light);

        /// <summary>
        /// Applies the change and light under the lock; without an explicit light, a red light
        /// turns green only when the device is paired and the login is present and valid. The event
        /// is raised outside the lock with a snapshot copy.
        /// </summary>
        private void Update(Action<AgentStatus> change, Light? light = null)
        {
            AgentStatus snapshot;
            lock (_statusLock)
            {
                change(_status);
                if (light != null)
                    _status.Light = light.Value;
                else if (Session.Paired && Settings.HasLogin && !_loginInvalid && _status.Light == Light.Red)
                    _status.Light = Light.Green; // otomatik toparlanma: SelneNo ve cihaz tamam ise yeşile dön
                snapshot = _status.Copy();
            }
            StatusChanged?.Invoke(snapshot);
        }

        private void Drain()
        {
            // Takes only what is already queued and never blocks; null wake entries are skipped.
            while (_queue.TryTake(out var action))
                action?.Invoke();
        }

        /// <summary>
        /// Sleeps in slices of at most one second while still running queued actions as they
        /// arrive, so UI work is not held up for the whole idle. A null entry ends the wait early,
        /// and a cancellation while waiting surfaces from TryTake as an OperationCanceledException.
        /// </summary>
        private void Idle(int seconds)
        {
            var until = DateTime.UtcNow.AddSeconds(seconds);
            while (DateTime.UtcNow < until && !_stop.IsCancellationRequested)
            {
                // At least 1 ms, so the final slice never passes a zero or negative timeout.
                var wait = (int)Math.Max(1, (until - DateTime.UtcNow).TotalMilliseconds);
                if (_queue.TryTake(out var action, Math.Min(wait, 1000), _stop.Token))
                {
                    if (action == null) return;
                    action();
                }
            }
        }

        /// <summary>
        /// The null entry serves only as a wake-up; Idle returns on it.
        /// </summary>
        private void Wake() => _queue.Add(null);

        /// <summary>
        /// Each client is built from the configured base URL and an identifying string that
        /// includes the version.
        /// </summary>
        private SelneNoApi NewApi() => new SelneNoApi(Settings.ApiBaseUrl, "Windows · QuariRel v" + Version);

        public void Dispose()
        {
            // Cancel first so Idle, waits and in-flight calls on the loop thread end; the join
            // waits up to 3 seconds before the client is disposed.
            _stop.Cancel();
            try { _thread?.Join(3000); } catch { }
            _api?.Dispose();
        }
    }

    /// <summary>Tek cihaz bağlantı denemesinin ayarları (panelden ya da yerel override).</summary>
    public sealed class ConnectionPlan
    {
        /// <summary>
        /// Defaults match those applied in SelectDevice and UpdateDevice: TCP, port 7500 and 115200
        /// baud.
        /// </summary>
        public bool Tcp { get; set; } = true;
        public string Ip { get; set; } = string.Empty;
        public int Port { get; set; } = 7500;
        public string ComPort { get; set; } = string.Empty;
        public int BaudRate { get; set; } = 115200;

        /// <summary>
        /// Used in status text and in the state JSON; a USB plan with no COM port shows the
        /// automatic-detection label.
        /// </summary>
        public override string ToString() => Tcp ? $"Ağ {Ip}:{Port}" : $"USB {(ComPort.Length > 0 ? ComPort : "(otomatik)")}";
    }
}
