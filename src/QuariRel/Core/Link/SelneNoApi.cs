/*
 * Client for the SelneNo mobil/v2 endpoints used by a wired device: login, device list, polling
 * for jobs and reporting results. The access token lives only in memory. The refresh token is a
 * public property, and RefreshTokenChanged announces when it changes. Every call except login and
 * refresh goes through SendAsync, which refreshes once on a missing token or a 401 and retries
 * once. SendRawAsync turns transport failures, empty bodies, unreadable bodies and error statuses
 * into ApiException. Calls before a successful LoginAsync, or before a restored RefreshToken with
 * AllowRefresh set, fail with 401.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using QuariRel.Core.Fiscal;

namespace QuariRel.Core.Link
{
    /// <summary>
    /// SelneNo /mobil/v2 ağ katmanı — wired OKC uç noktaları.
    /// </summary>
    public sealed class SelneNoApi : IDisposable
    {
        public const string LoginPath = "mobil/v2/auth/login";
        public const string RefreshPath = "mobil/v2/auth/refresh";
        public const string DevicesPath = "mobil/v2/okc-wired/devices";
        public const string PollPath = "mobil/v2/okc-wired/poll";
        public const string ResultPath = "mobil/v2/okc-wired/result";

        private readonly HttpClient _http;
        private readonly string _clientName;
        /// <summary>
        /// Allows one refresh request at a time, so concurrent 401s refresh one after another
        /// rather than in parallel.
        /// </summary>
        private readonly SemaphoreSlim _refreshLock = new SemaphoreSlim(1, 1);
        /// <summary>
        /// An empty value means no session. SendAsync then tries a refresh before sending anything.
        /// </summary>
        private string _accessToken = string.Empty;

        /// <summary>
        /// Settable so a caller can restore a saved refresh token. It is used only when
        /// AllowRefresh is true.
        /// </summary>
        public string RefreshToken { get; set; } = string.Empty;

        public SelneNoApi(string baseUrl, string clientName)
        {
            var baseAddress = (baseUrl ?? string.Empty).Trim();
            // Without a trailing slash, relative resolution would replace the base's last path
            // segment with the endpoint path instead of appending to it.
            if (!baseAddress.EndsWith("/", StringComparison.Ordinal)) baseAddress += "/";
            // This flag is process-wide, so OR-ing in TLS 1.2 affects every connection in the
            // process.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            // When this timeout expires, HttpClient throws TaskCanceledException, which
            // SendRawAsync maps to an ApiException with status 0.
            _http = new HttpClient { BaseAddress = new Uri(baseAddress), Timeout = TimeSpan.FromSeconds(45) };
            _clientName = clientName;
        }

        /// <summary>true ise 401'de refresh-token ile yenilenir;
        /// false ise oturumu düşürür.</summary>
        public bool AllowRefresh { get; set; }

        /// <summary>
        /// Raised only when a response carries a non-blank refresh token that differs from the
        /// current one.
        /// </summary>
        public event Action<string> RefreshTokenChanged;

        /// <summary>Son devices/poll yanıtındaki teknisyen bayrağı.</summary>
        public bool? Technician { get; private set; }

        public bool HasSession => _accessToken.Length > 0;

        /// <summary>Giriş. requiresBranchSelection ise şube listesi döner.</summary>
        public async Task<LoginResult> LoginAsync(string tenantHost, string username, string password, string branchId, CancellationToken token)
        {
            // The username is sent as given, and again trimmed and lower-cased as email.
            var body = new JObject
            {
                ["host"] = tenantHost,
                ["username"] = username,
                ["email"] = (username ?? string.Empty).Trim().ToLowerInvariant(),
                ["password"] = password,
                ["clientName"] = _clientName
            };
            // The branch is sent only when non-blank. A second login with the chosen branch
            // completes a login that required branch selection.
            if (!string.IsNullOrWhiteSpace(branchId)) body["branchId"] = branchId.Trim();

            // Login goes through SendRawAsync with no bearer, so a 401 here is thrown directly,
            // without a refresh attempt.
            var json = await SendRawAsync(HttpMethod.Post, LoginPath, body, null, token).ConfigureAwait(false);
            var result = new LoginResult
            {
                RequiresBranchSelection = json.Value<bool?>("requiresBranchSelection") == true,
                BranchId = json.Value<string>("selectedBranchId") ?? string.Empty,
                BranchName = json.Value<string>("selectedBranchName") ?? string.Empty,
                Username = json.Value<string>("username") ?? username
            };
            if (json["branches"] is JArray branches)
            {
                foreach (var branch in branches.OfType<JObject>())
                {
                    result.Branches.Add(new BranchOption
                    {
                        Id = branch.Value<string>("branchId") ?? string.Empty,
                        Name = branch.Value<string>("branchName") ?? string.Empty
                    });
                }
            }
            var access = json.Value<string>("accessToken") ?? string.Empty;
            // A missing token is tolerated only while branch selection is pending. The empty token
            // is then stored, so HasSession stays false until a login with a branch succeeds.
            if (!result.RequiresBranchSelection && access.Length == 0)
            {
                throw new ApiException(500, "Giriş yanıtında oturum anahtarı yok.", false);
            }
            _accessToken = access;
            UpdateRefresh(json.Value<string>("refreshToken"));
            return result;
        }

        /// <summary>
        /// Clears only local state. The server is not called and RefreshTokenChanged is not raised.
        /// </summary>
        public void SignOut()
        {
            _accessToken = string.Empty;
            Technician = null;
            RefreshToken = string.Empty;
        }

        /// <summary>Şubedeki wired cihazlar.</summary>
        public async Task<List<WiredDevice>> DevicesAsync(CancellationToken token)
        {
            var json = await SendAsync(HttpMethod.Get, DevicesPath, null, token).ConfigureAwait(false);
            var list = new List<WiredDevice>();
            var tech = json.Value<bool?>("technician");
            if (tech.HasValue) Technician = tech;
            // The device list is read from "devices", or from "items" if "devices" is not an
            // array. Otherwise the result is an empty list.
            var array = (json["devices"] as JArray) ?? (json["items"] as JArray);
            if (array != null)
            {
                list.AddRange(array.OfType<JObject>().Select(ParseDevice));
            }
            return list;
        }

        /// <summary>Cihaz durumunu bildirir; varsa sıradaki işi alır.</summary>
        public async Task<PollReply> PollAsync(JObject state, CancellationToken token)
        {
            var json = await SendAsync(HttpMethod.Post, PollPath, state, token).ConfigureAwait(false);
            // Absent fields default to allowed, an empty message and 0 seconds. JobJson stays null
            // unless the reply carries a job object, which is kept as compact JSON text.
            var reply = new PollReply
            {
                Allowed = json.Value<bool?>("allowed") ?? true,
                Message = json.Value<string>("message") ?? string.Empty,
                Config = json["config"] as JObject,
                NextPollSeconds = json.Value<int?>("nextPollSeconds") ?? 0
            };
            var tech = json.Value<bool?>("technician");
            if (tech.HasValue) Technician = tech;
            if (json["device"] is JObject device) reply.Device = ParseDevice(device);
            if (json["job"] is JObject job) reply.JobJson = job.ToString(Formatting.None);
            return reply;
        }

        public Task ReportAsync(JobResult result, string serial, CancellationToken token)
        {
            // The response body is discarded. Only failures surface, as ApiException.
            return SendAsync(HttpMethod.Post, ResultPath, ResultJson(result, serial), token);
        }

        /// <summary>
        /// Builds the result body. The outcome is converted to its wire name by OutcomeName, and
        /// payments and notes become JSON arrays.
        /// </summary>
        public static JObject ResultJson(JobResult r, string serial)
        {
            return new JObject
            {
                ["jobId"] = r.JobId,
                ["serial"] = serial,
                ["outcome"] = OutcomeName(r.Outcome),
                ["code"] = r.Code,
                ["message"] = r.Message,
                ["document"] = r.Document,
                ["zNo"] = r.ZNo,
                ["fNo"] = r.FNo,
                ["ejNo"] = r.EJNo,
                ["total"] = r.Total,
                ["paid"] = r.Paid,
                ["date"] = r.Date,
                ["time"] = r.Time,
                ["uniqueId"] = r.UniqueId,
                ["payments"] = new JArray(r.Payments.Select(p => new JObject
                {
                    ["type"] = p.Type,
                    ["amount"] = p.Amount,
                    ["name"] = p.Name,
                    ["info"] = p.Info
                })),
                ["notes"] = new JArray(r.Notes)
            };
        }

        /// <summary>
        /// Any outcome other than Done, Interrupted or NeedsAttention is reported as "failed".
        /// </summary>
        public static string OutcomeName(JobOutcome outcome)
        {
            switch (outcome)
            {
                case JobOutcome.Done: return "done";
                case JobOutcome.Interrupted: return "interrupted";
                case JobOutcome.NeedsAttention: return "needs-attention";
                default: return "failed";
            }
        }

        /// <summary>Token'lı çağrı; 401'de bir kez refresh-token ile yenile.</summary>
        private async Task<JObject> SendAsync(HttpMethod method, string path, JObject body, CancellationToken token)
        {
            if (_accessToken.Length == 0 && !await TryRefreshAsync(token).ConfigureAwait(false))
            {
                throw new ApiException(401, "Oturum yok.", true);
            }
            try
            {
                return await SendRawAsync(method, path, body, _accessToken, token).ConfigureAwait(false);
            }
            catch (ApiException ex) when (ex.Status == 401)
            {
                if (!await TryRefreshAsync(token).ConfigureAwait(false))
                {
                    throw new ApiException(401, ex.Message, true);
                }
                return await SendRawAsync(method, path, body, _accessToken, token).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Returns false without any network call when refresh is disabled or no refresh token is
        /// held. The wait sits outside the try, so a cancelled wait never releases a lock it did
        /// not take.
        /// </summary>
        private async Task<bool> TryRefreshAsync(CancellationToken token)
        {
            if (!AllowRefresh || RefreshToken.Length == 0) return false;
            await _refreshLock.WaitAsync(token).ConfigureAwait(false);
            try
            {
                var json = await SendRawAsync(HttpMethod.Post, RefreshPath, new JObject { ["refreshToken"] = RefreshToken }, null, token).ConfigureAwait(false);
                var access = json.Value<string>("accessToken") ?? string.Empty;
                // A reply without an access token leaves the current token untouched and reports
                // failure.
                if (access.Length == 0) return false;
                _accessToken = access;
                UpdateRefresh(json.Value<string>("refreshToken"));
                return true;
            }
            catch (ApiException ex) when (ex.Status == 401 || ex.Status == 400 || ex.Status == 403)
            {
                _accessToken = string.Empty;
                return false;
            }
            finally
            {
                _refreshLock.Release();
            }
        }

        private async Task<JObject> SendRawAsync(HttpMethod method, string path, JObject body, string bearer, CancellationToken token)
        {
            using (var request = new HttpRequestMessage(method, path))
            {
                // The bearer is optional, so login and refresh requests are sent without an
                // Authorization header.
                if (!string.IsNullOrEmpty(bearer))
                {
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearer);
                }
                // The User-Agent carries the assembly version in three parts.
                request.Headers.TryAddWithoutValidation("User-Agent", "QuariRel/" + AsciiVersion());
                if (body != null)
                {
                    request.Content = new StringContent(body.ToString(Formatting.None), Encoding.UTF8, "application/json");
                }
                HttpResponseMessage response;
                try
                {
                    response = await _http.SendAsync(request, token).ConfigureAwait(false);
                }
                catch (TaskCanceledException) when (!token.IsCancellationRequested)
                {
                    throw new ApiException(0, "SelneNo sunucusu yanıt vermedi (zaman aşımı).", false);
                }
                catch (HttpRequestException ex)
                {
                    throw new ApiException(0, "SelneNo sunucusuna ulaşılamıyor: " + ex.Message, false);
                }
                using (response)
                {
                    var raw = response.Content == null ? string.Empty : await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    // A 204 or a blank body yields an empty object on success. On an error status
                    // it becomes an exception with a generic message, because there is no message
                    // to read.
                    if (response.StatusCode == HttpStatusCode.NoContent || raw.Trim().Length == 0)
                    {
                        if (!response.IsSuccessStatusCode)
                        {
                            throw new ApiException((int)response.StatusCode, $"SelneNo isteği reddetti ({(int)response.StatusCode}).", false);
                        }
                        return new JObject();
                    }
                    JObject json;
                    try
                    {
                        // A body that is not a JSON object, including a JSON array, throws a
                        // JsonException subtype here. That is reported even when the status was a
                        // success.
                        json = JObject.Parse(raw);
                    }
                    catch (JsonException)
                    {
                        throw new ApiException((int)response.StatusCode, $"SelneNo yanıtı okunamadı ({(int)response.StatusCode}).", false);
                    }
                    if (!response.IsSuccessStatusCode)
                    {
                        // The server's message is taken from "message" or "Message", falling back
                        // to a generic text with the status code.
                        var message = json.Value<string>("message")
                                      ?? json.Value<string>("Message")
                                      ?? $"SelneNo isteği reddetti ({(int)response.StatusCode}).";
                        throw new ApiException((int)response.StatusCode, message, false);
                    }
                    return json;
                }
            }
        }

        private static string AsciiVersion()
        {
            var version = typeof(SelneNoApi).Assembly.GetName().Version;
            return version == null ? "1" : version.ToString(3);
        }

        private void UpdateRefresh(string refresh)
        {
            if (!string.IsNullOrWhiteSpace(refresh) && refresh != RefreshToken)
            {
                RefreshToken = refresh;
                RefreshTokenChanged?.Invoke(refresh);
            }
        }

        private static WiredDevice ParseDevice(JObject o)
        {
            // Missing fields fall back to a tcp connection, port 7500 and baud rate 115200. The
            // COM port is upper-cased, so "com3" becomes "COM3".
            return new WiredDevice
            {
                Serial = o.Value<string>("serial") ?? string.Empty,
                Name = o.Value<string>("name") ?? string.Empty,
                Connection = (o.Value<string>("connection") ?? "tcp").Trim().ToLowerInvariant(),
                Ip = o.Value<string>("ip") ?? string.Empty,
                Port = o.Value<int?>("port") ?? 7500,
                BaudRate = o.Value<int?>("baudRate") ?? 115200,
                ComPort = (o.Value<string>("comPort") ?? string.Empty).Trim().ToUpperInvariant()
            };
        }

        /// <summary>
        /// Disposes the HttpClient and the refresh lock, so no call may be made on this instance
        /// afterwards.
        /// </summary>
        public void Dispose()
        {
            _http.Dispose();
            _refreshLock.Dispose();
        }
    }
}
