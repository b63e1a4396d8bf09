using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Web.Script.Serialization;

namespace Privotro.Win32;

/// <summary>
/// Runs the sing-box core on one VLESS link: the link becomes a config in the state folder, and
/// sing-box.exe from the application folder runs on it until Stop or until it ends by itself.
/// </summary>
sealed class SingBoxRuntime
{
    readonly string stateDir = Path.Combine(Environment.GetFolderPath(
        Environment.SpecialFolder.LocalApplicationData), "Privotro", "win32");
    Process? process;

    /// <summary>
    /// One line of the core's output, raised off the UI thread.
    /// </summary>
    public event Action<string>? Log;

    /// <summary>
    /// Raised once when a running core ends by itself; never after Stop.
    /// </summary>
    public event Action<string>? Exited;

    public bool IsRunning => process != null;

    public async Task StartAsync(string link)
    {
        var config = BuildConfig(link);
        string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "sing-box.exe");
        if (!File.Exists(exe)) throw new FileNotFoundException("Не найден sing-box.exe в папке приложения.", exe);
        Directory.CreateDirectory(stateDir);
        string path = Path.Combine(stateDir, "sing-box.json");
        File.WriteAllText(path, new JavaScriptSerializer().Serialize(config));

        var core = new Process
        {
            StartInfo = new ProcessStartInfo(exe, $"run -c \"{path}\"")
            {
                UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = stateDir,
                RedirectStandardOutput = true, RedirectStandardError = true
            },
            EnableRaisingEvents = true
        };
        var ended = new TaskCompletionSource<bool>();
        DataReceivedEventHandler relay = (_, e) => { if (e.Data != null) Log?.Invoke(e.Data); };
        core.OutputDataReceived += relay;
        core.ErrorDataReceived += relay;
        core.Exited += (_, _) => ended.TrySetResult(true);
        core.Start();
        core.BeginOutputReadLine();
        core.BeginErrorReadLine();

        // A core that ends within the first second failed to start: the caller gets its exit code
        // and no Exited is raised.
        if (await Task.WhenAny(ended.Task, Task.Delay(1000)) == ended.Task)
        {
            core.WaitForExit();
            int code = core.ExitCode;
            core.Dispose();
            throw new InvalidOperationException($"sing-box не запустился (код {code}).");
        }
        process = core;
        // Stop clears the field first, so only an exit that nobody asked for reaches Exited.
        _ = ended.Task.ContinueWith(_ =>
        {
            if (Interlocked.CompareExchange(ref process, null, core) != core) return;
            core.WaitForExit();
            Exited?.Invoke($"sing-box остановился (код {core.ExitCode}).");
        });
    }

    public void Stop()
    {
        var core = Interlocked.Exchange(ref process, null);
        if (core == null) return;
        try { core.Kill(); } catch (InvalidOperationException) { }
        core.WaitForExit();
    }

    /// <summary>
    /// vless://UUID@HOST:PORT?QUERY#NAME to a sing-box config: a TUN inbound that takes all
    /// traffic, and a VLESS outbound over WebSocket/TLS or TCP/Reality (or plain TCP/TLS).
    /// </summary>
    static Dictionary<string, object> BuildConfig(string link)
    {
        Uri uri;
        try { uri = new Uri(link); }
        catch (UriFormatException) { throw new InvalidDataException("Ссылка VLESS не распознана."); }
        string uuid = Uri.UnescapeDataString(uri.UserInfo);
        string host = uri.DnsSafeHost;
        if (uri.Scheme != "vless" || uuid.Length == 0 || host.Length == 0 || uri.Port <= 0)
            throw new InvalidDataException("В ссылке VLESS нет uuid, адреса или порта.");
        var query = HttpUtility.ParseQueryString(uri.Query);

        var outbound = new Dictionary<string, object>
        {
            { "type", "vless" }, { "tag", "proxy" }, { "server", host }, { "server_port", uri.Port }, { "uuid", uuid }
        };
        if (!string.IsNullOrEmpty(query["flow"])) outbound["flow"] = query["flow"];

        string security = query["security"] ?? "none";
        if (security == "tls" || security == "reality")
        {
            var tls = new Dictionary<string, object> { { "enabled", true }, { "server_name", query["sni"] ?? host } };
            if (!string.IsNullOrEmpty(query["fp"]))
                tls["utls"] = new Dictionary<string, object> { { "enabled", true }, { "fingerprint", query["fp"] } };
            if (!string.IsNullOrEmpty(query["alpn"])) tls["alpn"] = query["alpn"].Split(',');
            if (security == "reality")
                tls["reality"] = new Dictionary<string, object>
                {
                    { "enabled", true }, { "public_key", query["pbk"] ?? "" }, { "short_id", query["sid"] ?? "" }
                };
            outbound["tls"] = tls;
        }

        switch (query["type"] ?? "tcp")
        {
            case "tcp":
                break;
            case "ws":
                var ws = new Dictionary<string, object> { { "type", "ws" }, { "path", query["path"] ?? "/" } };
                if (!string.IsNullOrEmpty(query["host"]))
                    ws["headers"] = new Dictionary<string, object> { { "Host", query["host"] } };
                outbound["transport"] = ws;
                break;
            default:
                throw new InvalidDataException($"Транспорт «{query["type"]}» не поддерживается.");
        }

        return new Dictionary<string, object>
        {
            { "log", new Dictionary<string, object> { { "level", "info" } } },
            { "inbounds", new object[] { new Dictionary<string, object>
            {
                { "type", "tun" }, { "tag", "tun-in" }, { "interface_name", "Privotro" },
                { "address", new[] { "172.19.0.1/30" } }, { "auto_route", true }, { "strict_route", true }
            } } },
            { "outbounds", new object[] { outbound, new Dictionary<string, object> { { "type", "direct" }, { "tag", "direct" } } } },
            { "route", new Dictionary<string, object> { { "auto_detect_interface", true }, { "final", "proxy" } } }
        };
    }
}
