using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace Privotro.Tests;

/// <summary>
/// stubs/api_server.py on a free loopback port, with devices ready as soon as they are added.
/// </summary>
public sealed class StandIn : IDisposable
{
    readonly Process server;
    public readonly string Url;

    public StandIn()
    {
        var info = new ProcessStartInfo("python3", $"\"{Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "api_server.py")}\" 0")
        {
            UseShellExecute = false, RedirectStandardOutput = true
        };
        info.EnvironmentVariables["PRIVOTRO_STUB_PROVISION_SECONDS"] = "0";
        server = Process.Start(info);
        Url = server.StandardOutput.ReadLine().Substring("listening on ".Length);
        _ = server.StandardOutput.BaseStream.CopyToAsync(Stream.Null);
    }

    /// <summary>
    /// What the Telegram bot hands the user after "Войти в приложение".
    /// </summary>
    public string NewLoginCode()
    {
        using var web = new WebClient();
        web.Headers[HttpRequestHeader.ContentType] = "application/json";
        var reply = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(web.UploadString(Url + "/bot/login-code", "{}"));
        return (string)reply["code"];
    }

    public void Dispose() => server.Kill();
}

/// <summary>
/// A scripted server on loopback for the replies the stand-in never gives. Each request is
/// recorded as "METHOD /path Authorization body".
/// </summary>
sealed class FakeApi : IDisposable
{
    readonly HttpListener listener = new HttpListener();
    readonly Func<string, string, string?, (int Status, string Body)> reply;
    public readonly List<string> Requests = new List<string>();

    /// <param name="reply">Takes "METHOD /path", the request body and the Authorization header.</param>
    public FakeApi(Func<string, string, string?, (int Status, string Body)> reply)
    {
        this.reply = reply;
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        listener.Prefixes.Add(Url + "/");
        listener.Start();
        _ = Task.Run(ServeAsync);
        Environment.SetEnvironmentVariable("PRIVOTRO_API_URL", Url);
    }

    public string Url { get; }

    async Task ServeAsync()
    {
        while (true)
        {
            HttpListenerContext context;
            try { context = await listener.GetContextAsync(); }
            catch (Exception) { return; }
            string request = context.Request.HttpMethod + " " + context.Request.Url.AbsolutePath;
            string body = new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd();
            string? auth = context.Request.Headers["Authorization"];
            lock (Requests) Requests.Add(string.Join(" ", new[] { request, auth, body }.Where(part => !string.IsNullOrEmpty(part))));
            var (status, text) = reply(request, body, auth);
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            context.Response.StatusCode = status;
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }
    }

    public void Dispose() => listener.Close();
}
