/*
 * Talks to a JSON HTTP API for a Windows desktop client. It logs in with a one-time code or a
 * Google ID token, lists and adds VPN devices, fetches a device's VLESS link and logs out. Every
 * public call goes through RequestAsync, which runs the blocking Request on a thread-pool task.
 * For authenticated calls that get a 401, it retries once after Refresh exchanges the refresh
 * token for a new pair. The two token fields are shared by all calls: the constructor loads them
 * from a DPAPI-encrypted session file, and each login or refresh writes them back.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace Privotro.Win32 {
    sealed class ApiClient
    {
        /// <summary>
        /// Read on every access, so a changed environment variable affects the next request; when
        /// the variable is unset the built-in default is used.
        /// </summary>
        static string BaseUrl { get { return Environment.GetEnvironmentVariable("PRIVOTRO_API_URL") ?? "https://privotro.example"; } }
        string accessToken;
        string refreshToken;
        readonly JavaScriptSerializer json = new JavaScriptSerializer();
        /// <summary>
        /// Per-user local application data folder that holds session.dat and device.id;
        /// GetDeviceUid and SaveTokens create it on demand.
        /// </summary>
        readonly string stateDir = Path.Combine(Environment.GetFolderPath(
            Environment.SpecialFolder.LocalApplicationData), "Privotro", "win32");

        public ApiClient()
        {
            // A missing session file leaves both tokens null; an unreadable one is deleted through
            // Logout.
            LoadTokens();
        }

        public bool HasSession
        {
            get
            {
                // Both tokens are required because Refresh returns false without a refresh token,
                // so an access token alone could not be renewed.
                return !string.IsNullOrEmpty(accessToken) && !string.IsNullOrEmpty(refreshToken);
            }
        }

        public async Task LoginAsync(string code)
        {
            var payload = new Dictionary<string, object>
            {
                { "code", code },
                { "device_uid", GetDeviceUid() },
                { "platform", "windows" },
                { "device_name", Environment.MachineName + " (x86)" },
                { "app_version", "1.2.1-win" },
                { "os_version", Environment.OSVersion.VersionString }
            };
            // auth and retry are false because no session exists yet, so a 401 here surfaces as an
            // ApiException instead of triggering Refresh.
            var root = await RequestAsync("POST", "/app/auth/login-by-code", payload, false, false);
            // This endpoint nests the pair under tokens, while the refresh endpoint returns it at
            // the top level; a missing key throws from the indexer before the check below runs.
            var tokens = Dict(root["tokens"]);
            accessToken = Convert.ToString(tokens["access_token"]);
            refreshToken = Convert.ToString(tokens["refresh_token"]);
            // The fields are already overwritten here, so a failed check leaves HasSession false
            // and does not touch the saved file.
            if (string.IsNullOrEmpty(accessToken) || string.IsNullOrEmpty(refreshToken))
            {
                throw new InvalidDataException("Сервер вернул неполную сессию.");
            }
            SaveTokens();
        }

        public async Task<GoogleDesktopConfig> GetGoogleDesktopConfigAsync()
        {
            var root = await RequestAsync("GET", "/web/auth/google/config", null, false, false);
            // Either value is null when the server omits it or sends null.
            return new GoogleDesktopConfig(GetString(root, "desktop_client_id", null),
                GetString(root, "desktop_client_secret", null));
        }

        /// <summary>
        /// Same flow as LoginAsync, but it posts the Google ID token as credential to a different
        /// endpoint; token handling and saving are identical.
        /// </summary>
        public async Task LoginWithGoogleAsync(string idToken)
        {
            var payload = new Dictionary<string, object> {
                { "credential", idToken },
                { "device_uid", GetDeviceUid() },
                { "platform", "windows" },
                { "device_name", Environment.MachineName + " (x86)" },
                { "app_version", "1.2.1-win" },
                { "os_version", Environment.OSVersion.VersionString }
            };
            var root = await RequestAsync("POST", "/app/auth/google", payload, false, false);
            var tokens = Dict(root["tokens"]);
            accessToken = Convert.ToString(tokens["access_token"]);
            refreshToken = Convert.ToString(tokens["refresh_token"]);
            if (string.IsNullOrEmpty(accessToken) || string.IsNullOrEmpty(refreshToken)) {
                throw new InvalidDataException("Сервер вернул неполную сессию.");
            }
            SaveTokens();
        }

        public async Task<List<VpnDevice>> GetDevicesAsync()
        {
            // With auth and retry true, an expired access token gets one Refresh and a single
            // replay of the request.
            var root = await RequestAsync("GET", "/me/vpn-devices", null, true, true);
            var result = new List<VpnDevice>();
            foreach (object item in List(root["devices"])) {
                // id and name must be present and convertible; status defaults to pending, and
                // is_revoked counts only when it is a JSON boolean true, so a string "true" reads
                // as false.
                var d = Dict(item); result.Add(new VpnDevice {
                    Id = Convert.ToInt32(d["id"]), Name = Convert.ToString(d["name"]),
                    Status = GetString(d, "status", "pending"), Revoked = GetBool(d, "is_revoked")
                });
            }
            return result;
        }

        public async Task AddDeviceAsync(string name)
        {
            await RequestAsync("POST", "/me/vpn-devices", new Dictionary<string, object>{
                { "name", name }, { "platform", "windows" }}, true, true);
        }

        public async Task<string> GetVlessAsync(int id)
        {
            // The id is appended as decimal text, e.g. 7 gives /me/vpn-devices/7/subscription.
            var root = await RequestAsync("GET", "/me/vpn-devices/" + id + "/subscription", null, true, true);
            foreach (object item in List(root["manual_urls"])) {
                string url = Convert.ToString(item);
                if (url.StartsWith("vless://", StringComparison.OrdinalIgnoreCase) && !IsXhttp(url)) return url;
            }
            // Reached when manual_urls is absent or empty, or holds only non-VLESS or XHTTP links.
            throw new InvalidOperationException("Нет совместимого VLESS-сервера. Win32-клиент поддерживает WebSocket/TLS и TCP/Reality, но не XHTTP.");
        }

        /// <summary>
        /// Purely local: it clears both tokens and deletes session.dat, and keeps device.id so the
        /// next login reuses the same device uid.
        /// </summary>
        public void Logout()
        {
            accessToken = refreshToken = null;
            string path = Path.Combine(stateDir, "session.dat");
            if (File.Exists(path)) File.Delete(path);
        }

        public async Task LogoutAsync()
        {
            // With no refresh token the server call is skipped and only local state is cleared.
            string token = refreshToken;
            try {
                if (!string.IsNullOrEmpty(token)) {
                    await RequestAsync("POST", "/app/auth/logout",
                        new Dictionary<string, object>{{ "refresh_token", token }}, false, false);
                }
            } catch {
                // The local session must disappear even when the network is unavailable.
            } finally {
                Logout();
            }
        }

        async Task<Dictionary<string, object>> RequestAsync(string method, string path,
            object payload, bool auth, bool retry)
        {
            // Task.Run moves the synchronous HttpWebRequest work off the caller's thread; the
            // retry runs inside the same task.
            return await Task.Run(() => {
                try {
                    return Request(method, path, payload, auth);
                } catch (ApiException ex) {
                    // Retries only once, because the second Request is not wrapped and a further
                    // 401 propagates. When Refresh fails with 401 or 403 it has already logged
                    // out, and the original 401 is rethrown.
                    if (ex.StatusCode == 401 && auth && retry && Refresh()) {
                        return Request(method, path, payload, true);
                    }
                    throw;
                }
            });
        }

        Dictionary<string, object> Request(string method, string path, object payload, bool auth)
        {
            var req = (HttpWebRequest)WebRequest.Create(BaseUrl + path);
            req.Method = method;
            req.Accept = "application/json";
            req.ContentType = "application/json; charset=utf-8";
            req.UserAgent = "Privotro-Win32/1.2.1";
            // Both values are in milliseconds: 20 seconds for getting the request stream or
            // response, and 20 seconds for each stream read or write.
            req.Timeout = 20000;
            req.ReadWriteTimeout = 20000;
            // With auth set but no token, the request goes out without Authorization, and a
            // resulting 401 goes through the refresh path in RequestAsync.
            if (auth && !string.IsNullOrEmpty(accessToken)) {
                req.Headers[HttpRequestHeader.Authorization] = "Bearer " + accessToken;
            }
            if (payload != null) {
                // GET calls pass null and send no body; other bodies are serialized JSON with an
                // explicit Content-Length.
                byte[] body = Encoding.UTF8.GetBytes(json.Serialize(payload));
                req.ContentLength = body.Length;
                using (Stream stream = req.GetRequestStream()) {
                    stream.Write(body, 0, body.Length);
                }
            }

            try {
                using (var response = (HttpWebResponse)req.GetResponse())
                using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8)) {
                    // A body that is not a JSON object makes Deserialize throw something other
                    // than ApiException, so it is never retried.
                    return json.Deserialize<Dictionary<string, object>>(reader.ReadToEnd());
                }
            } catch (WebException wx) {
                // Response is null for transport failures such as DNS errors or timeouts, which
                // gives StatusCode 0; HTTP error statuses arrive here with their body.
                var response = wx.Response as HttpWebResponse;
                string body = "";
                if (response != null) using (var reader = new StreamReader(
                    response.GetResponseStream(), Encoding.UTF8)) body = reader.ReadToEnd();
                string message = body;
                // The JSON detail field is preferred. If the body is not JSON or has no detail,
                // the raw body is kept; a null detail or an empty body falls back to the generic
                // unreachable message.
                try { message = Convert.ToString(json.Deserialize<Dictionary<string, object>>(body)["detail"]); }
                catch { }
                throw new ApiException(string.IsNullOrWhiteSpace(message) ? "Сервер Privotro недоступен." : message,
                    response == null ? 0 : (int)response.StatusCode);
            }
        }

        bool Refresh()
        {
            // Runs inside the RequestAsync task, so it calls the synchronous Request with auth
            // false and cannot recurse into another refresh.
            if (string.IsNullOrEmpty(refreshToken)) return false;
            try {
                var root = Request("POST", "/app/auth/refresh",
                    new Dictionary<string, object>{{ "refresh_token", refreshToken }}, false);
                // The new refresh token replaces the old one, so both are saved together.
                accessToken = Convert.ToString(root["access_token"]);
                refreshToken = Convert.ToString(root["refresh_token"]);
                SaveTokens();
                return true;
            } catch (ApiException ex) {
                // Only 401 or 403 ends the session; other statuses, including 0 for network
                // failures, keep the tokens for a later attempt.
                if (ex.StatusCode == 401 || ex.StatusCode == 403) Logout();
                return false;
            }
        }

        string GetDeviceUid()
        {
            Directory.CreateDirectory(stateDir);
            string path = Path.Combine(stateDir, "device.id");
            // Trimmed so that whitespace around the stored id is not sent.
            if (File.Exists(path)) return File.ReadAllText(path).Trim();
            // The N format is 32 hex digits without hyphens.
            string id = Guid.NewGuid().ToString("N");
            File.WriteAllText(path, id, Encoding.ASCII);
            return id;
        }

        void SaveTokens()
        {
            Directory.CreateDirectory(stateDir);
            // The short keys a and r must match the ones LoadTokens reads.
            byte[] plain = Encoding.UTF8.GetBytes(json.Serialize(new Dictionary<string, string>
                { { "a", accessToken }, { "r", refreshToken } }));
            // CurrentUser scope ties decryption to the same Windows user; null entropy adds no
            // extra secret.
            byte[] protectedData = ProtectedData.Protect(plain, null, DataProtectionScope.CurrentUser);
            File.WriteAllBytes(Path.Combine(stateDir, "session.dat"), protectedData);
        }

        void LoadTokens()
        {
            try {
                string path = Path.Combine(stateDir, "session.dat");
                if (!File.Exists(path)) return;
                byte[] data = ProtectedData.Unprotect(File.ReadAllBytes(path), null,
                    DataProtectionScope.CurrentUser);
                var values = json.Deserialize<Dictionary<string, string>>(Encoding.UTF8.GetString(data));
                accessToken = values["a"]; refreshToken = values["r"];
            } catch {
                // Any failure, such as decryption under another user, malformed JSON or a missing
                // a or r key, deletes the file and starts without a session.
                Logout();
            }
        }

        static Dictionary<string, object> Dict(object value)
        {
            return (Dictionary<string, object>)value;
        }

        static IEnumerable List(object value)
        {
            // A missing or null value iterates as empty instead of throwing.
            return (value as IEnumerable) ?? new object[0];
        }

        static string GetString(Dictionary<string, object> d, string key, string fallback)
        {
            // An absent key and a null value both give the fallback; other values, including
            // numbers, are converted to text.
            if (!d.ContainsKey(key) || d[key] == null) return fallback;
            return Convert.ToString(d[key]);
        }

        static bool GetBool(Dictionary<string, object> d, string key)
        {
            return d.ContainsKey(key) && d[key] is bool && (bool)d[key];
        }

        static bool IsXhttp(string url)
        {
            try {
                // Only the query is inspected, and name and value compare case-insensitively after
                // unescaping, e.g. ?security=tls&type=XHTTP matches.
                string query = new Uri(url).Query.TrimStart('?');
                foreach (string part in query.Split(new[] { '&' })) {
                    string[] pair = part.Split(new[] { '=' }, 2);
                    if (pair.Length == 2 &&
                        Uri.UnescapeDataString(pair[0]).Equals("type", StringComparison.OrdinalIgnoreCase) &&
                        Uri.UnescapeDataString(pair[1]).Equals("xhttp", StringComparison.OrdinalIgnoreCase)) return true;
                }
            } catch { }
            // A URL that Uri cannot parse counts as not XHTTP, so GetVlessAsync may still return
            // it.
            return false;
        }
    }

    /// <summary>
    /// Carries the HTTP status from Request, or 0 when no response arrived; RequestAsync and
    /// Refresh branch on this value.
    /// </summary>
    sealed class ApiException : Exception
    {
        public ApiException(string message, int statusCode) : base(message)
        {
            StatusCode = statusCode;
        }

        public int StatusCode { get; private set; }
    }

    /// <summary>
    /// Holds the desktop OAuth client id and secret as returned by the config endpoint; either may
    /// be null.
    /// </summary>
    sealed class GoogleDesktopConfig
    {
        public readonly string ClientId;
        public readonly string ClientSecret;
        public GoogleDesktopConfig(string clientId, string clientSecret)
        {
            ClientId = clientId;
            ClientSecret = clientSecret;
        }
    }
}
