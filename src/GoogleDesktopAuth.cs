/*
 * Runs a Google sign-in for a desktop app through a loopback redirect with PKCE and returns the ID
 * token. ObtainIdTokenAsync listens on a free loopback port, opens the browser at the
 * authorization URL and waits up to three minutes for one browser request. It then checks state,
 * sends back a short HTML page, swaps the code for tokens in ExchangeCodeAsync and matches the
 * nonce through JwtNonce. The cancellation and listener fields hold the attempt in progress so
 * Cancel can abort it. A user who declines gets null rather than an exception.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Web.Script.Serialization;

namespace Privotro.Win32
{
    sealed class GoogleDesktopAuth
    {
        /// <summary>
        /// Shared by the instance methods ExchangeCodeAsync and ReadErrorDetail; the static
        /// JwtNonce creates its own serializer.
        /// </summary>
        readonly JavaScriptSerializer json = new JavaScriptSerializer();
        /// <summary>
        /// Non-null only while an attempt runs, which is what IsRunning reports; the finally block
        /// and Cancel reset it.
        /// </summary>
        CancellationTokenSource cancellation;
        TcpListener listener;

        public bool IsRunning { get { return cancellation != null; } }

        public async Task<string> ObtainIdTokenAsync(string clientId, string clientSecret)
        {
            // Aborts any earlier attempt first, so at most one listener waits for a browser at a
            // time.
            Cancel();
            var source = new CancellationTokenSource();
            cancellation = source;
            // Port 0 lets the system choose a free port, read back below; the same redirect URI
            // must be sent again in the token exchange.
            var server = new TcpListener(IPAddress.Loopback, 0);
            listener = server;
            server.Start(1);
            var port = ((IPEndPoint)server.LocalEndpoint).Port;
            var uri = "http://127.0.0.1:" + port + "/oauth2redirect";
            // With 32 bytes the token is 43 characters, since 44 Base64 characters lose one '='
            // pad; the 64-byte verifier comes to 86.
            var state = RandomToken(32);
            var nonce = RandomToken(32);
            var verifier = RandomToken(64);
            string challenge;
            // The S256 challenge is the Base64Url SHA-256 of the verifier's ASCII bytes; only the
            // verifier travels later, in the exchange.
            using (var sha256 = SHA256.Create()) challenge = Base64Url(sha256.ComputeHash(Encoding.ASCII.GetBytes(verifier)));
            var authorize = "https://accounts.google.com/o/oauth2/v2/auth?" + Form(new Dictionary<string, string> {
                { "client_id", clientId }, { "redirect_uri", uri }, { "response_type", "code" },
                { "scope", "openid email profile" }, { "state", state }, { "nonce", nonce },
                { "code_challenge", challenge }, { "code_challenge_method", "S256" }, { "prompt", "select_account" } });
            try
            {
                Process.Start(new ProcessStartInfo(authorize) { UseShellExecute = true });
                var accepted = server.AcceptTcpClientAsync();
                // The delay observes the token, so Cancel ends the wait at once instead of after
                // three minutes.
                var completed = await Task.WhenAny(accepted, Task.Delay(TimeSpan.FromMinutes(3), source.Token));
                if (completed != accepted)
                {
                    // Tells the two ways the delay can finish apart: cancellation rethrows as
                    // OperationCanceledException, and a normal finish means a timeout.
                    source.Token.ThrowIfCancellationRequested();
                    throw new TimeoutException("Время ожидания входа через Google истекло.");
                }
                TcpClient client;
                try { client = await accepted; }
                catch when (source.IsCancellationRequested) { throw new OperationCanceledException(); }
                using (client)
                using (var stream = client.GetStream())
                using (var reader = new StreamReader(stream, Encoding.ASCII, false, 4096, true))
                {
                    var requestLine = await reader.ReadLineAsync();
                    if (string.IsNullOrEmpty(requestLine)) throw new InvalidDataException("Пустой ответ браузера.");
                    // A line such as "GET /oauth2redirect?state=a&code=b HTTP/1.1" splits so that
                    // parts[1] holds the path and query, and the host is added only so Uri can
                    // parse it.
                    var parts = requestLine.Split(' ');
                    if (parts.Length < 2) throw new InvalidDataException("Некорректный ответ браузера.");
                    var callback = new Uri("http://127.0.0.1" + parts[1]);
                    // Skips the request headers up to the blank line that ends them; the body is
                    // never read.
                    while (!string.IsNullOrEmpty(await reader.ReadLineAsync())) { }
                    var query = HttpUtility.ParseQueryString(callback.Query);
                    // A wrong path or a state that does not match this attempt's random value
                    // rejects the callback before any code is used.
                    if (callback.AbsolutePath != "/oauth2redirect" || query["state"] != state)
                    {
                        await ReplyAsync(stream, "Проверка безопасности не пройдена.");
                        throw new InvalidOperationException("Google Sign-In: неверный state.");
                    }
                    var error = query["error"];
                    if (!string.IsNullOrEmpty(error))
                    {
                        await ReplyAsync(stream, "Вход отменён.");
                        // access_denied means the user declined, so null is returned; any other
                        // error value is thrown.
                        if (error == "access_denied") return null;
                        throw new InvalidOperationException("Google отклонил вход: " + error);
                    }
                    var code = query["code"];
                    if (string.IsNullOrEmpty(code)) throw new InvalidOperationException("Google не вернул код входа.");
                    // The browser gets its success page before the exchange, so an exchange
                    // failure only surfaces as an exception to the caller.
                    await ReplyAsync(stream, "Вход выполнен. Можно закрыть эту вкладку.");
                    var idToken = await ExchangeCodeAsync(code, clientId, clientSecret, uri, verifier, source.Token);
                    // The nonce must come back inside the token's payload; a missing or unreadable
                    // one yields null from JwtNonce and fails here.
                    if (JwtNonce(idToken) != nonce) throw new InvalidOperationException("Google Sign-In: неверный nonce.");
                    return idToken;
                }
            }
            finally
            {
                server.Stop();
                // Clears the fields only if they still belong to this attempt, because a newer
                // call may already have replaced them.
                if (listener == server) listener = null;
                if (cancellation == source) cancellation = null;
                source.Dispose();
            }
        }

        public void Cancel()
        {
            // Each field is cleared before its object is cancelled or stopped, so IsRunning turns
            // false at once.
            var source = cancellation; cancellation = null; if (source != null) source.Cancel();
            var active = listener; listener = null; if (active != null) active.Stop();
        }

        async Task<string> ExchangeCodeAsync(string code, string clientId, string clientSecret, string redirectUri, string verifier, CancellationToken token)
        {
            // The HttpWebRequest calls block, so they run on a pool thread. Passing the token also
            // prevents the task from starting once cancelled.
            return await Task.Run(() =>
            {
                token.ThrowIfCancellationRequested();
                var values = new Dictionary<string, string> {
                    { "code", code }, { "client_id", clientId }, { "redirect_uri", redirectUri },
                    { "grant_type", "authorization_code" }, { "code_verifier", verifier } };
                // The client secret is optional and is sent only when non-empty.
                if (!string.IsNullOrEmpty(clientSecret)) values["client_secret"] = clientSecret;
                var body = Encoding.UTF8.GetBytes(Form(values));
                var request = (HttpWebRequest)WebRequest.Create("https://oauth2.googleapis.com/token");
                request.Method = "POST";
                request.ContentType = "application/x-www-form-urlencoded";
                request.Timeout = 20000;
                request.ContentLength = body.Length;
                using (var stream = request.GetRequestStream()) stream.Write(body, 0, body.Length);
                // The blocking calls ignore the token, so cancellation is checked between steps
                // instead.
                token.ThrowIfCancellationRequested();
                try
                {
                    using (var response = request.GetResponse())
                    using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                    {
                        var result = json.Deserialize<Dictionary<string, object>>(reader.ReadToEnd());
                        var idToken = result.ContainsKey("id_token") ? Convert.ToString(result["id_token"]) : null;
                        if (string.IsNullOrEmpty(idToken)) throw new InvalidOperationException("Google не вернул ID token.");
                        token.ThrowIfCancellationRequested();
                        return idToken;
                    }
                }
                catch (WebException ex)
                {
                    // A WebException also covers HTTP error statuses; the server's error body
                    // supplies the detail added to the message.
                    var detail = ReadErrorDetail(ex);
                    var message = "Не удалось обменять код Google на токен.";
                    if (!string.IsNullOrEmpty(detail)) message += " (" + detail + ")";
                    throw new InvalidOperationException(message, ex);
                }
            }, token);
        }

        /// <summary>
        /// Returns "error: description", whichever of the two is present, the first 300 characters
        /// of a non-JSON body, or null if anything fails.
        /// </summary>
        string ReadErrorDetail(WebException ex)
        {
            try
            {
                var http = ex.Response as HttpWebResponse;
                if (http == null) return null;
                using (http)
                using (var reader = new StreamReader(http.GetResponseStream(), Encoding.UTF8))
                {
                    var text = reader.ReadToEnd();
                    if (string.IsNullOrEmpty(text)) return null;
                    try
                    {
                        var payload = json.Deserialize<Dictionary<string, object>>(text);
                        var error = payload.ContainsKey("error") ? Convert.ToString(payload["error"]) : null;
                        var description = payload.ContainsKey("error_description") ? Convert.ToString(payload["error_description"]) : null;
                        if (!string.IsNullOrEmpty(error) && !string.IsNullOrEmpty(description)) return error + ": " + description;
                        return string.IsNullOrEmpty(error) ? description : error;
                    }
                    catch { return text.Length > 300 ? text.Substring(0, 300) : text; }
                }
            }
            catch { return null; }
        }

        static async Task ReplyAsync(Stream stream, string message)
        {
            var body = Encoding.UTF8.GetBytes("<!doctype html><meta charset=utf-8><title>Privotro</title><body style='font:18px sans-serif;padding:40px'>" + HttpUtility.HtmlEncode(message) + "</body>");
            // Content-Length is the UTF-8 byte count, not the character count; each Cyrillic
            // letter in these messages takes two bytes.
            var header = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Type: text/html; charset=utf-8\r\nContent-Length: " + body.Length + "\r\nConnection: close\r\n\r\n");
            await stream.WriteAsync(header, 0, header.Length);
            await stream.WriteAsync(body, 0, body.Length);
        }

        /// <summary>
        /// Serves both the authorization query string and the token POST body. UrlEncode turns
        /// spaces into '+', so the scope becomes "openid+email+profile".
        /// </summary>
        internal static string Form(Dictionary<string, string> values)
        {
            var parts = new List<string>();
            foreach (var item in values) parts.Add(HttpUtility.UrlEncode(item.Key) + "=" + HttpUtility.UrlEncode(item.Value));
            return string.Join("&", parts);
        }

        static string RandomToken(int length)
        {
            var bytes = new byte[length];
            using (var generator = RandomNumberGenerator.Create()) generator.GetBytes(bytes);
            return Base64Url(bytes);
        }

        static string Base64Url(byte[] bytes)
        {
            // Converts Base64 to its URL-safe form without padding: bytes FB FF give "+/8=", which
            // becomes "-_8".
            return Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        internal static string JwtNonce(string token)
        {
            var parts = token.Split('.');
            if (parts.Length != 3) return null;
            try
            {
                var payload = parts[1].Replace('-', '+').Replace('_', '/');
                // Restores the padding that Base64Url removed: a 10-character segment gains "==",
                // and a 12-character one is left as it is.
                payload = payload.PadRight(payload.Length + (4 - payload.Length % 4) % 4, '=');
                var serializer = new JavaScriptSerializer();
                // Only the middle segment is decoded; a token without three segments, or with bad
                // Base64 or JSON, gives null.
                var data = serializer.Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(Convert.FromBase64String(payload)));
                return data.ContainsKey("nonce") ? Convert.ToString(data["nonce"]) : null;
            }
            catch { return null; }
        }
    }
}
