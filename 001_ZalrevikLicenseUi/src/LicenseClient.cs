/*
 * Talks to a licence server over HTTP with JSON bodies and mirrors what it learns into a JSON
 * cache file, so the synchronous getters read only memory. SendAsync makes each request: it adds
 * the bearer token when one is cached and turns a connection failure into ZalrevikLicenseException
 * "offline". Reply.Ok then turns any answer other than 200 into that exception, carrying the
 * server's error code. Save writes the cache back in full, so a later client built on the same
 * folder starts from the saved state.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Zalrevik.License
{
    /// <summary>
    /// Client of the licence server, created by the host add-in and handed to the Ui.
    /// One cache file keeps the device id, the session, the account, the entitlements last
    /// received and the catalog of latest versions, so the synchronous reads never go online.
    /// </summary>
    public sealed class LicenseClient
    {
        /// <summary>
        /// Delay between polls of the sign-in status; with the five-minute timeout below this gives
        /// roughly 150 polls at most.
        /// </summary>
        private static readonly TimeSpan SignInPoll = TimeSpan.FromSeconds(2);
        private static readonly TimeSpan SignInTimeout = TimeSpan.FromMinutes(5);

        /// <summary>
        /// One HttpClient serves every request of this client; authorization is set per request in
        /// SendAsync, not as a default header.
        /// </summary>
        private readonly HttpClient _http = new HttpClient();
        private readonly Uri _server;
        private readonly string _cachePath;
        private readonly Cache _cache;

        public LicenseClient(string serverUrl, string cacheFolder = null)
        {
            _server = new Uri(serverUrl.EndsWith("/") ? serverUrl : serverUrl + "/");
            // By default the file is LocalApplicationData\Zalrevik\License\cache.json; a
            // cacheFolder argument replaces the whole folder part.
            _cachePath = Path.Combine(cacheFolder ?? Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Zalrevik", "License"), "cache.json");
            try
            {
                _cache = JsonConvert.DeserializeObject<Cache>(File.ReadAllText(_cachePath));
            }
            catch
            {
                // A missing or unreadable cache starts empty.
            }
            // Deserializing the text "null" also gives null without throwing, so this line covers
            // more than the exceptions caught above.
            _cache = _cache ?? new Cache();
        }

        /// <summary>
        /// Signed in means only that a token is cached; the server checks it only when
        /// LoadAccountAsync runs.
        /// </summary>
        public bool IsAuthenticated => _cache.Token != null;
        public string AccountEmail => _cache.Account?.Email;
        public string AccountDisplayName => _cache.Account?.Name;
        public string AccountCompany => _cache.Account?.Company;

        /// <summary>
        /// Opens the sign-in page in the default browser and waits until the server confirms it.
        /// False when the server refuses the sign-in or it is not completed within five minutes.
        /// </summary>
        public async Task<bool> LoginAsync()
        {
            // The answer carries a url to open and a code to poll with; an answer other than 200
            // throws here, before any browser opens.
            JToken signin = (await SendAsync(HttpMethod.Post, "signin", null).ConfigureAwait(false)).Ok();
            // A browser that fails to start is ignored, so polling still runs until the timeout.
            try
            {
                using (Process p = new Process())
                {
                    // UseShellExecute hands the url to the shell, which opens it in the default
                    // browser.
                    p.StartInfo = new ProcessStartInfo((string)signin["url"]) { UseShellExecute = true };
                    p.Start();
                }
            }
            catch
            {
            }

            Stopwatch waited = Stopwatch.StartNew();
            while (true)
            {
                Reply poll = await SendAsync(HttpMethod.Get, "signin/" + Uri.EscapeDataString((string)signin["code"]), null)
                    .ConfigureAwait(false);
                // 202 Accepted means the sign-in is not yet confirmed and loops. Any other 4xx is
                // a refusal, so 403 returns false. Anything else must be 200, or Ok throws, so a
                // 500 throws with the server's error code or "500".
                if (poll.Status != HttpStatusCode.Accepted)
                {
                    if ((int)poll.Status >= 400 && (int)poll.Status < 500)
                        return false;
                    // The token is cached before the account load so that SendAsync already sends
                    // it; if that load gets 401 it clears the token again and the method returns
                    // false.
                    _cache.Token = (string)poll.Ok()["token"];
                    await LoadAccountAsync().ConfigureAwait(false);
                    return IsAuthenticated;
                }
                // The check runs only after a poll, so a poll can start just before five minutes
                // and the whole call can take somewhat longer.
                if (waited.Elapsed >= SignInTimeout)
                    return false;
                await Task.Delay(SignInPoll).ConfigureAwait(false);
            }
        }

        /// <summary>Reloads the account when signed in, and always the catalog of latest versions.</summary>
        public async Task RefreshAsync()
        {
            if (IsAuthenticated)
                await LoadAccountAsync().ConfigureAwait(false);
            await LoadCatalogAsync().ConfigureAwait(false);
        }

        /// <summary>Claims this device online; keeps the entitlements received. False when refused.</summary>
        public async Task<bool> HeartbeatAsync()
        {
            Reply reply = await SendAsync(HttpMethod.Post, "heartbeat", new { device = DeviceId() }).ConfigureAwait(false);
            // 403 means the server refused the device claim, and the cached entitlements stay as
            // they were; other answers that are not 200 throw from Ok below.
            if (reply.Status == HttpStatusCode.Forbidden)
                return false;
            JToken body = reply.Ok();
            // A body without an entitlements field clears the cached list instead of keeping the
            // old one.
            _cache.Entitlements = body["entitlements"]?.ToObject<List<EntitlementRecord>>() ?? new List<EntitlementRecord>();
            // The new entitlements reach the disk only through the Save inside LoadCatalogAsync;
            // if the catalog request throws, they stay in memory alone.
            await LoadCatalogAsync().ConfigureAwait(false);
            return (bool?)body["claimed"] == true;
        }

        public async Task<bool> TrialAsync(string productCode)
        {
            Reply reply = await SendAsync(HttpMethod.Post, "trial", new { device = DeviceId(), product = productCode })
                .ConfigureAwait(false);
            // The && stops a 403 from reaching Ok, which would throw for it, so the 403 gives
            // false.
            return reply.Status != HttpStatusCode.Forbidden && (bool?)reply.Ok()["started"] == true;
        }

        public async Task<IReadOnlyList<LicenseSummary>> ListEntitlementsAsync()
        {
            // One timestamp for all records, so they are all judged at the same instant.
            DateTimeOffset now = DateTimeOffset.UtcNow;
            return (await FetchEntitlementsAsync().ConfigureAwait(false)).Select(e => new LicenseSummary
            {
                ProductCode = e.ProductCode,
                ProductName = e.ProductName,
                Status = e.Status,
                IsActive = e.IsActive(now),
                IsPerpetual = e.Perpetual,
                ExpiresAt = e.ExpiresAt,
            }).ToList();
        }

        /// <summary>Keeps the server's current entitlements, then reads the product's from them.</summary>
        public async Task<Entitlement> GetEntitlementStableAsync(string productCode)
        {
            // Replaces the whole cached list, dropping any product the server no longer lists; a
            // failed fetch throws before this assignment and leaves the cache as it was.
            _cache.Entitlements = await FetchEntitlementsAsync().ConfigureAwait(false);
            Save();
            return GetEntitlement(productCode);
        }

        /// <summary>
        /// The product's licence from the cache alone: licensed while its entitlement is active,
        /// not expired and its offline period has not run out.
        /// </summary>
        public Entitlement GetEntitlement(string productCode)
        {
            DateTimeOffset now = DateTimeOffset.UtcNow;
            // OfflineUntil > now is false when OfflineUntil is null, so such a record never
            // licenses. The first matching record wins. Example: an active record with
            // OfflineUntil three days ahead gives Licensed with an OfflineTimeLeft of three days.
            EntitlementRecord e = _cache.Entitlements.FirstOrDefault(r =>
                string.Equals(r.ProductCode, productCode, StringComparison.OrdinalIgnoreCase)
                && r.IsActive(now) && r.OfflineUntil > now);
            return e == null
                ? Entitlement.NotLicensed
                : new Entitlement(true, e.Perpetual, e.ExpiresAt, e.OfflineUntil.Value - now);
        }

        /// <summary>The latest version the catalog names for the product, from the cache; null when unknown.</summary>
        public string GetLatestVersion(string productCode)
        {
            // The lookup uses the dictionary's default, case-sensitive comparer, unlike the
            // case-insensitive product match in GetEntitlement.
            return _cache.Catalog.TryGetValue(productCode, out string version) ? version : null;
        }

        /// <summary>
        /// Sends nothing to the server and keeps the device id and the catalog; only the token, the
        /// account and the entitlements are cleared.
        /// </summary>
        public void SignOut()
        {
            _cache.Token = null;
            _cache.Account = null;
            _cache.Entitlements = new List<EntitlementRecord>();
            Save();
        }

        private async Task LoadAccountAsync()
        {
            Reply reply = await SendAsync(HttpMethod.Get, "account", null).ConfigureAwait(false);
            // Only 401 ends the session locally; any other answer that is not 200 throws from Ok
            // and leaves the token and account untouched.
            if (reply.Status == HttpStatusCode.Unauthorized)
            {
                // The session is gone on the server.
                _cache.Token = null;
                _cache.Account = null;
            }
            else
            {
                _cache.Account = reply.Ok().ToObject<Account>();
            }
            Save();
        }

        private async Task LoadCatalogAsync()
        {
            // The whole catalog is replaced, so a product the server drops loses its latest
            // version here.
            _cache.Catalog = (await SendAsync(HttpMethod.Get, "catalog", null).ConfigureAwait(false)).Ok()
                .ToObject<Dictionary<string, string>>();
            Save();
        }

        private async Task<List<EntitlementRecord>> FetchEntitlementsAsync()
        {
            return (await SendAsync(HttpMethod.Get, "entitlements", null).ConfigureAwait(false)).Ok()
                .ToObject<List<EntitlementRecord>>();
        }

        private string DeviceId()
        {
            // Created once and saved at once, so later runs send the same id; SignOut keeps it.
            if (_cache.Device == null)
            {
                _cache.Device = Guid.NewGuid().ToString();
                Save();
            }
            return _cache.Device;
        }

        private async Task<Reply> SendAsync(HttpMethod method, string path, object body)
        {
            // The path is relative and resolves under _server's path, which is why the constructor
            // adds the trailing slash.
            using (var request = new HttpRequestMessage(method, new Uri(_server, path)))
            {
                if (_cache.Token != null)
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _cache.Token);
                if (body != null)
                    request.Content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
                try
                {
                    using (HttpResponseMessage response = await _http.SendAsync(request).ConfigureAwait(false))
                    {
                        // The status is kept for every answer, and Body stays null when the text
                        // is not JSON, such as an empty body, since that parse throws a
                        // JsonException.
                        var reply = new Reply { Status = response.StatusCode };
                        try
                        {
                            reply.Body = JToken.Parse(await response.Content.ReadAsStringAsync().ConfigureAwait(false));
                        }
                        catch (JsonException)
                        {
                        }
                        return reply;
                    }
                }
                catch (Exception ex) when (ex is HttpRequestException || ex is TaskCanceledException)
                {
                    throw new ZalrevikLicenseException("offline", ex);
                }
            }
        }

        private void Save()
        {
            try
            {
                // Creates the folder on the first save, then rewrites the file in full each time.
                Directory.CreateDirectory(Path.GetDirectoryName(_cachePath));
                File.WriteAllText(_cachePath, JsonConvert.SerializeObject(_cache));
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                throw new ZalrevikLicenseException("cache", ex);
            }
        }

        private sealed class Reply
        {
            public HttpStatusCode Status;
            public JToken Body;

            /// <summary>The body of a 200 answer; anything else throws with the server's error code.</summary>
            public JToken Ok()
            {
                // Example: a 403 with body {"error":"license_refused"} throws with Code
                // "license_refused", and a 500 with no JSON body throws with Code "500".
                if (Status != HttpStatusCode.OK)
                    throw new ZalrevikLicenseException((string)(Body as JObject)?["error"] ?? ((int)Status).ToString());
                return Body;
            }
        }

        /// <summary>
        /// Serialized as a whole with Json.NET; the list and the dictionary start empty, so a new
        /// cache has empty collections rather than null ones.
        /// </summary>
        private sealed class Cache
        {
            public string Device { get; set; }
            public string Token { get; set; }
            public Account Account { get; set; }
            public List<EntitlementRecord> Entitlements { get; set; } = new List<EntitlementRecord>();
            public Dictionary<string, string> Catalog { get; set; } = new Dictionary<string, string>();
        }

        private sealed class Account
        {
            public string Email { get; set; }
            public string Name { get; set; }
            public string Company { get; set; }
        }

        private sealed class EntitlementRecord
        {
            public string ProductCode { get; set; }
            public string ProductName { get; set; }
            public string Status { get; set; }
            public bool Perpetual { get; set; }
            public DateTimeOffset? ExpiresAt { get; set; }
            public DateTimeOffset? OfflineUntil { get; set; }

            public bool IsActive(DateTimeOffset now)
            {
                // ExpiresAt <= now is false when ExpiresAt is null, so a record without an expiry
                // is active whenever its status is "active"; an ExpiresAt one hour ago gives
                // false.
                return Status == "active" && !(ExpiresAt <= now);
            }
        }
    }
}
