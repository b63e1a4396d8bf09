/*
 * Drives SingBoxRuntime through a normal start and Stop, a kill from outside, a start whose core
 * exits at once, and links rejected before any process runs. Log lines and Exited messages are
 * collected into lists under locks, because the runtime raises both events off the test thread.
 * Checks read the written sing-box.json back through JavaScriptSerializer and poll the log for the
 * line the core prints about the server, transport and security it was given.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Privotro.Win32;
using Xunit;

namespace Privotro.Tests;

/// <summary>
/// SingBoxRuntime as MainForm drives it, with the sing-box stand-in beside the test assembly.
/// </summary>
public class SingBoxRuntimeTests : Sandbox
{
    const string Uuid = "8f3e2a1c-5b7d-4e9f-a0b1-c2d3e4f5a6b7";
    readonly SingBoxRuntime runtime;
    readonly List<string> lines = new List<string>();
    readonly List<string> exits = new List<string>();

    public SingBoxRuntimeTests()
    {
        // Made after Sandbox has moved the state folder.
        runtime = new SingBoxRuntime();
        // Log is raised from the process's output and error reader threads, so the list is locked
        // on each write and read.
        runtime.Log += line => { lock (lines) lines.Add(line); };
        runtime.Exited += message => { lock (exits) exits.Add(message); };
    }

    [Fact]
    public async Task WsTlsLinkReachesCoreAndStopRaisesNoExited()
    {
        await runtime.StartAsync($"vless://{Uuid}@ws.host.example:443?type=ws&security=tls&sni=cdn.example" +
            "&host=front.example&path=%2Fvless&fp=chrome&alpn=h2,http%2F1.1#WS");

        Assert.True(runtime.IsRunning);
        // Core output arrives asynchronously after StartAsync returns, so this goes through
        // LogShows, which polls instead of checking once.
        Assert.True(LogShows("server ws.host.example:443 transport=ws security=tls"));
        var outbound = VlessOutbound();
        Assert.Equal(Uuid, outbound["uuid"]);
        var transport = (Dictionary<string, object>)outbound["transport"];
        Assert.Equal("/vless", transport["path"]);
        Assert.Equal("front.example", ((Dictionary<string, object>)transport["headers"])["Host"]);
        var tls = (Dictionary<string, object>)outbound["tls"];
        Assert.Equal("cdn.example", tls["server_name"]);
        Assert.Equal("chrome", ((Dictionary<string, object>)tls["utls"])["fingerprint"]);
        // The query value "h2,http%2F1.1" is decoded and split on commas into two entries. The
        // serializer reads arrays back as object lists, hence the Cast before comparing.
        Assert.Equal(new object[] { "h2", "http/1.1" }, ((IEnumerable)tls["alpn"]).Cast<object>());

        runtime.Stop();
        Assert.False(runtime.IsRunning);
        // The wait gives a late Exited time to show up. Stop has already cleared the field, so the
        // exit continuation should return early and add nothing.
        await Task.Delay(500);
        Assert.Empty(exits);
    }

    [Fact]
    public async Task RealityLinkReachesCore()
    {
        await runtime.StartAsync($"vless://{Uuid}@rl.host.example:8443?type=tcp&security=reality&sni=www.example.com" +
            "&pbk=PUBLICKEY&sid=ab12&fp=chrome&flow=xtls-rprx-vision#Reality");

        Assert.True(LogShows("server rl.host.example:8443 transport=tcp security=reality"));
        var outbound = VlessOutbound();
        Assert.Equal("xtls-rprx-vision", outbound["flow"]);
        // type=tcp adds no transport key; only ws does.
        Assert.False(outbound.ContainsKey("transport"));
        var reality = (Dictionary<string, object>)((Dictionary<string, object>)outbound["tls"])["reality"];
        Assert.Equal("PUBLICKEY", reality["public_key"]);
        Assert.Equal("ab12", reality["short_id"]);
        runtime.Stop();
    }

    [Fact]
    public async Task CoreKilledFromOutsideRaisesExitedOnce()
    {
        await runtime.StartAsync($"vless://{Uuid}@ws.host.example:443?type=ws&security=tls");
        // Reflection reads the private process field so the core can be killed from outside, the
        // way a core that dies on its own would end.
        var core = (Process)typeof(SingBoxRuntime).GetField("process", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(runtime);
        core.Kill();

        // Polls up to about five seconds for IsRunning to turn false. The extra 300 ms covers the
        // gap between the field being cleared and Exited being invoked after WaitForExit.
        for (int i = 0; i < 50 && runtime.IsRunning; i++) await Task.Delay(100);
        await Task.Delay(300);
        Assert.False(runtime.IsRunning);
        var message = Assert.Single(exits);
        Assert.True(message.Length < 50);
    }

    [Fact]
    public async Task CoreThatEndsAtOnceFailsTheStart()
    {
        // The stand-in refuses a Reality outbound without a public key and exits with code 1.
        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            runtime.StartAsync($"vless://{Uuid}@rl.host.example:443?type=tcp&security=reality&sni=www.example.com"));

        // The core exits within the first second, so StartAsync throws with its exit code and
        // never stores the process. Lines it printed before exiting still reached Log, and Exited
        // stays silent.
        Assert.Contains("код 1", ex.Message);
        Assert.False(runtime.IsRunning);
        Assert.True(LogShows("FATAL"));
        Assert.Empty(exits);
    }

    [Theory]
    [InlineData("vless://ws.host.example:443?type=ws")]
    [InlineData("vless://" + Uuid + "@ws.host.example?type=ws")]
    [InlineData("vless://" + Uuid + "@ws.host.example:443?type=grpc")]
    [InlineData("vless://" + Uuid + "@ws.host.example:443?type=xhttp")]
    [InlineData("trojan://" + Uuid + "@ws.host.example:443")]
    [InlineData("not a link")]
    public async Task UnusableLinkThrowsBeforeTheCoreStarts(string link)
    {
        // The rejected links are: a link with no uuid, a vless link with no port (Uri.Port is -1
        // for a scheme without a default port), the grpc and xhttp transports, a non-vless scheme,
        // and text that is not a URI. Each fails in BuildConfig, before sing-box.json is written.
        await Assert.ThrowsAsync<InvalidDataException>(() => runtime.StartAsync(link));
        Assert.False(runtime.IsRunning);
        Assert.False(File.Exists(Path.Combine(StateDir, "sing-box.json")));
    }

    /// <summary>
    /// Checks up to 50 times, 100 ms apart (about five seconds), blocking the thread with
    /// Thread.Sleep between checks.
    /// </summary>
    bool LogShows(string text)
    {
        for (int i = 0; i < 50; i++)
        {
            lock (lines) if (lines.Any(l => l.Contains(text))) return true;
            Thread.Sleep(100);
        }
        return false;
    }

    static Dictionary<string, object> VlessOutbound()
    {
        var config = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(
            File.ReadAllText(Path.Combine(StateDir, "sing-box.json")));
        // Single fails if there is not exactly one vless outbound; the direct outbound is passed
        // over by the type filter.
        return ((IEnumerable)config["outbounds"]).Cast<Dictionary<string, object>>().Single(o => (string)o["type"] == "vless");
    }
}
