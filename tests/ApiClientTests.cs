/*
 * Tests ApiClient through the jobs MainForm calls, each test starting from the empty state folder
 * that Sandbox provides. The constructor points PRIVOTRO_API_URL at the shared StandIn process, so
 * the login and device tests run against it. Tests that need replies StandIn never gives create a
 * FakeApi, whose constructor repoints the same variable to its own port for the rest of that test.
 * Whether a session was persisted is checked by building a second ApiClient and reading its
 * HasSession, so the first instance's in-memory state cannot hide what was or was not saved.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Privotro.Win32;
using Xunit;

namespace Privotro.Tests;

/// <summary>
/// ApiClient as MainForm uses it: the jobs against the API stand-in, the error paths against a
/// scripted server.
/// </summary>
public class ApiClientTests : Sandbox, IClassFixture<StandIn>
{
    /// <summary>
    /// Canned login reply for the FakeApi scripts; its refresh token "r1" is what the logout test
    /// expects to see posted back.
    /// </summary>
    const string Tokens = "{\"tokens\":{\"access_token\":\"a1\",\"refresh_token\":\"r1\"}}";
    readonly StandIn standIn;

    public ApiClientTests(StandIn standIn)
    {
        this.standIn = standIn;
        // Set again for every test because xUnit builds a new class instance per test, and a
        // FakeApi from an earlier test may have left the variable pointing at its closed listener.
        Environment.SetEnvironmentVariable("PRIVOTRO_API_URL", standIn.Url);
    }

    [Fact]
    public async Task LoginByCodeSavesSessionAndSpentCodeShowsServerDetail()
    {
        // Each login asks StandIn for a fresh code, because a code works only once, as the failed
        // second login below shows.
        string code = standIn.NewLoginCode();
        var api = new ApiClient();
        Assert.False(api.HasSession);

        await api.LoginAsync(code);
        Assert.True(new ApiClient().HasSession);
        // The device id written at the first login is kept so a later login can be checked to
        // reuse it rather than write a new one.
        string deviceUid = File.ReadAllText(Path.Combine(StateDir, "device.id"));

        // The spent code gets a 400, and the message starts with the server's own text instead of
        // a generic one.
        var ex = await Assert.ThrowsAsync<ApiException>(() => new ApiClient().LoginAsync(code));
        Assert.Equal(400, ex.StatusCode);
        Assert.StartsWith("Код неверный", ex.Message);
        await api.LoginAsync(standIn.NewLoginCode());
        Assert.Equal(deviceUid, File.ReadAllText(Path.Combine(StateDir, "device.id")));
    }

    [Fact]
    public async Task GoogleLoginTakesTokenForTheConfiguredClientOnly()
    {
        var api = new ApiClient();
        var config = await api.GetGoogleDesktopConfigAsync();
        Assert.False(string.IsNullOrWhiteSpace(config.ClientId));

        // The two tokens differ only in aud, so the 401 here and the success below show that the
        // aud must equal the ClientId from the desktop config. The refused login also leaves no
        // session behind.
        var ex = await Assert.ThrowsAsync<ApiException>(() => api.LoginWithGoogleAsync(Jwt(new { aud = "other", email = "user@example.com" })));
        Assert.Equal(401, ex.StatusCode);
        Assert.False(api.HasSession);
        await api.LoginWithGoogleAsync(Jwt(new { aud = config.ClientId, email = "user@example.com" }));
        Assert.True(new ApiClient().HasSession);
    }

    [Fact]
    public async Task AddedDeviceIsListedAndGivesFirstLinkThatIsNotXhttp()
    {
        var api = new ApiClient();
        await api.LoginAsync(standIn.NewLoginCode());
        Assert.Empty(await api.GetDevicesAsync());

        await api.AddDeviceAsync("Windows x64");
        var device = Assert.Single(await api.GetDevicesAsync());
        // StandIn is started with zero provisioning seconds, so the device is already "ready" by
        // the time it is listed.
        Assert.Equal("Windows x64 — готово", device.DisplayName);
        string link = await api.GetVlessAsync(device.Id);
        Assert.StartsWith("vless://", link);
        Assert.Contains("type=ws", link);
    }

    [Fact]
    public async Task LogoutTellsServerAndDropsSessionEvenOffline()
    {
        var api = new ApiClient();
        // Every request gets 200 with Tokens, so login and logout both succeed. The using block
        // ends before the second logout, which therefore runs with no listener on the port.
        using (var server = new FakeApi((_, _, _) => (200, Tokens)))
        {
            await api.LoginAsync("CODE01");
            await api.LogoutAsync();
            // Recorded entries omit empty parts, so this expected string, which has no Bearer
            // part, shows the logout request carries only the refresh token in its body.
            Assert.Equal("POST /app/auth/logout {\"refresh_token\":\"r1\"}", server.Requests.Last());
            Assert.False(api.HasSession);
            // Logs in again so that a session exists once the server is gone.
            await api.LoginAsync("CODE02");
        }

        // With the listener closed, LogoutAsync still returns normally and drops the session both
        // in memory and on disk.
        await api.LogoutAsync();
        Assert.False(api.HasSession);
        Assert.False(new ApiClient().HasSession);
    }

    [Fact]
    public async Task ExpiredTokenGetsOneRefreshAndOneRetry()
    {
        bool refuseAll = false;
        // Refresh hands out a2/r2. The device list is served only to "Bearer a2" while refuseAll
        // is false, and every other request gets 401, so the first list call must refresh before
        // it can succeed.
        using var server = new FakeApi((request, _, auth) => request switch
        {
            "POST /app/auth/login-by-code" => (200, Tokens),
            "POST /app/auth/refresh" => (200, "{\"access_token\":\"a2\",\"refresh_token\":\"r2\"}"),
            "GET /me/vpn-devices" when !refuseAll && auth == "Bearer a2" => (200, "{\"devices\":[]}"),
            _ => (401, "{\"detail\":\"Требуется вход.\"}")
        });
        var api = new ApiClient();
        await api.LoginAsync("CODE01");

        Assert.Empty(await api.GetDevicesAsync());
        // Skip(1) drops the login entry, and Split('{')[0].Trim() cuts off any JSON body. For
        // example "POST /app/auth/refresh {\"refresh_token\":\"r1\"}" becomes "POST
        // /app/auth/refresh".
        Assert.Equal(new[] { "GET /me/vpn-devices Bearer a1", "POST /app/auth/refresh", "GET /me/vpn-devices Bearer a2" },
            server.Requests.Skip(1).Select(r => r.Split('{')[0].Trim()));
        // A fresh client still has a session, so the refreshed pair was saved.
        Assert.True(new ApiClient().HasSession);

        // A second 401 reaches the caller: one refresh, one retry, no more.
        refuseAll = true;
        // From here a2 is refused as well, so the sequence is GET, refresh, retried GET, and then
        // the 401 reaches the caller.
        server.Requests.Clear();
        var ex = await Assert.ThrowsAsync<ApiException>(() => api.GetDevicesAsync());
        Assert.Equal(401, ex.StatusCode);
        Assert.Equal(3, server.Requests.Count);
    }

    [Theory]
    [InlineData(401, false)]
    [InlineData(403, false)]
    [InlineData(500, true)]
    public async Task RefusedRefreshDropsSessionWhileServerErrorKeepsIt(int refreshStatus, bool kept)
    {
        // Every call other than login and refresh gets 401, so GetDevicesAsync always ends in
        // ApiException. Only the refresh status varies: 401 or 403 drop the session, while 500
        // leaves kept true for both the live client and a fresh one.
        using var server = new FakeApi((request, _, _) => request switch
        {
            "POST /app/auth/login-by-code" => (200, Tokens),
            "POST /app/auth/refresh" => (refreshStatus, ""),
            _ => (401, "")
        });
        var api = new ApiClient();
        await api.LoginAsync("CODE01");

        await Assert.ThrowsAsync<ApiException>(() => api.GetDevicesAsync());
        Assert.Equal(kept, api.HasSession);
        Assert.Equal(kept, new ApiClient().HasSession);
    }

    [Fact]
    public async Task ReplyWithEmptyTokenSavesNothing()
    {
        // The access token is empty while the refresh token is present. LoginAsync must throw
        // InvalidDataException, and session.dat must not be written.
        using var server = new FakeApi((_, _, _) => (200, "{\"tokens\":{\"access_token\":\"\",\"refresh_token\":\"r1\"}}"));

        await Assert.ThrowsAsync<InvalidDataException>(() => new ApiClient().LoginAsync("CODE01"));
        Assert.False(File.Exists(Path.Combine(StateDir, "session.dat")));
        Assert.False(new ApiClient().HasSession);
    }

    [Theory]
    [InlineData("{\"detail\":\"Нет доступа.\"}", "Нет доступа.")]
    [InlineData("Bad Gateway", "Bad Gateway")]
    [InlineData("", "Сервер Privotro недоступен.")]
    public async Task ErrorTextComesFromDetailElseBodyElseUnavailable(string body, string message)
    {
        // Every reply is a 502. A JSON detail becomes the message, a non-JSON body is used as it
        // is, and an empty body falls back to the fixed unavailable text; StatusCode stays 502 in
        // all three cases.
        using var server = new FakeApi((_, _, _) => (502, body));

        var ex = await Assert.ThrowsAsync<ApiException>(() => new ApiClient().GetGoogleDesktopConfigAsync());
        Assert.Equal(message, ex.Message);
        Assert.Equal(502, ex.StatusCode);
    }

    [Fact]
    public async Task RepliesAreReadByTheirRules()
    {
        // The lambda captures this variable, so each reassignment below changes the reply the next
        // request receives.
        string reply = "";
        using var server = new FakeApi((_, _, _) => (200, reply));
        var api = new ApiClient();

        // Omitted config values are nulls.
        reply = "{\"desktop_client_id\":null}";
        // desktop_client_id given as null and client_secret left out both come back as null
        // properties.
        var config = await api.GetGoogleDesktopConfigAsync();
        Assert.Null(config.ClientId);
        Assert.Null(config.ClientSecret);

        // A missing status is "pending"; only a JSON true revokes.
        reply = "{\"devices\":[{\"id\":7,\"name\":\"A\"},{\"id\":8,\"name\":\"B\",\"status\":\"ready\",\"is_revoked\":\"true\"}]}";
        // Device 8 carries is_revoked as the string "true", which does not count as revoked, so
        // with status "ready" IsReady is true.
        var devices = await api.GetDevicesAsync();
        Assert.Equal("pending", devices[0].Status);
        Assert.True(devices[1].IsReady);

        // Non-vless links and XHTTP ones, an encoded "type" too, are skipped.
        reply = "{\"manual_urls\":[\"trojan://u@h.example:443\",\"vless://u@h.example:443?%74ype=xhttp\"," +
            "\"vless://u@h.example:443?type=XHTTP\",\"vless://u@h.example:443?type=ws#ok\"]}";
        // The matching link is returned whole, fragment included.
        Assert.Equal("vless://u@h.example:443?type=ws#ok", await api.GetVlessAsync(8));
        reply = "{\"manual_urls\":[\"vless://u@h.example:443?type=xhttp\"]}";
        // When no usable link is left, the error is InvalidOperationException, not the
        // InvalidDataException used for malformed data.
        await Assert.ThrowsAsync<InvalidOperationException>(() => api.GetVlessAsync(8));
    }

    [Fact]
    public void JwtNonceReadsPayloadAndRefusesMalformedTokens()
    {
        // The nonce is read from the middle part. A payload without a nonce, a token with only two
        // parts, and a middle part that does not decode each give null instead of an exception.
        Assert.Equal("n-123", GoogleDesktopAuth.JwtNonce(Jwt(new { nonce = "n-123", aud = "x" })));
        Assert.Null(GoogleDesktopAuth.JwtNonce(Jwt(new { aud = "x" })));
        Assert.Null(GoogleDesktopAuth.JwtNonce("a.b"));
        Assert.Null(GoogleDesktopAuth.JwtNonce("a.%%%.c"));
    }

    /// <summary>
    /// Builds an unsigned three-part token: base64url of a fixed header and of the serialized
    /// payload, with '=' padding trimmed, '+' turned into '-' and '/' into '_', plus a literal
    /// signature part, so the token is well-formed in shape only.
    /// </summary>
    static string Jwt(object payload)
    {
        static string Part(string text) => Convert.ToBase64String(Encoding.UTF8.GetBytes(text)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        return Part("{\"alg\":\"RS256\"}") + "." + Part(new JavaScriptSerializer().Serialize(payload)) + ".signature";
    }
}
