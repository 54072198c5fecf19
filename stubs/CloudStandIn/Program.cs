// Stand-in for the kiosk's cloud API (the server behind the program's Cloud:ApiBase setting).
// It listens on 127.0.0.1 only and knows no keys: activation and machine/serial validation
// (bridge/validate.php, bridge/validate_serial.php) always refuse, so the licence check stays in
// force. Every other endpoint answers the way the server answers a machine that is not activated.
// Usage: mono CloudStandIn.exe [port]   (default 8787; then set Cloud:ApiBase=http://127.0.0.1:<port>)
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

namespace CloudStandIn;

/// <summary>The refusing cloud server; also started in-process by tests.</summary>
public sealed class CloudStandInServer : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly ConcurrentDictionary<string, int> _requests = new(StringComparer.OrdinalIgnoreCase);

    public CloudStandInServer(int port)
    {
        BaseAddress = $"http://127.0.0.1:{port}";
        _listener.Prefixes.Add(BaseAddress + "/");
    }

    public string BaseAddress { get; }

    /// <summary>Requests answered so far for one endpoint file name, e.g. "validate.php".</summary>
    public int Requests(string endpoint) => _requests.TryGetValue(endpoint, out var count) ? count : 0;

    public void Start()
    {
        _listener.Start();
        new Thread(Serve) { IsBackground = true, Name = "CloudStandIn" }.Start();
    }

    public void Dispose() => _listener.Close();

    private void Serve()
    {
        while (_listener.IsListening)
        {
            try
            {
                Answer(_listener.GetContext());
            }
            catch (HttpListenerException)
            {
                return;
            }
            catch (ObjectDisposedException)
            {
                return;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.Message);
            }
        }
    }

    private static (int Status, string Body) Reply(string path) => Path.GetFileName(path) switch
    {
        // The key is not active here: ok:false with no tenant data.
        "validate.php" => (200, "{\"ok\":false,\"upload_allowed\":false}"),
        "validate_serial.php" => (200, "{\"ok\":false,\"pin_set\":false,\"bridge_online\":false}"),
        _ => (403, "{\"ok\":false,\"success\":false,\"error_code\":\"not_activated\","
                   + "\"message\":\"This machine is not activated.\",\"upload_allowed\":false}"),
    };

    private void Answer(HttpListenerContext context)
    {
        using (var reader = new StreamReader(context.Request.InputStream))
        {
            reader.ReadToEnd();
        }

        var path = context.Request.Url.AbsolutePath;
        _requests.AddOrUpdate(Path.GetFileName(path), 1, (_, count) => count + 1);
        var (status, body) = Reply(path);
        Console.WriteLine($"{context.Request.HttpMethod} {path} -> {status}");
        var bytes = Encoding.UTF8.GetBytes(body);
        context.Response.StatusCode = status;
        context.Response.ContentType = "application/json";
        context.Response.ContentLength64 = bytes.Length;
        context.Response.OutputStream.Write(bytes, 0, bytes.Length);
        context.Response.Close();
    }
}

internal static class Program
{
    private static int Main(string[] args)
    {
        var port = args.Length > 0 && int.TryParse(args[0], out var p) ? p : 8787;
        using var server = new CloudStandInServer(port);
        server.Start();
        Console.WriteLine($"Cloud stand-in listening on {server.BaseAddress}/ (activation always refused)");
        Thread.Sleep(Timeout.Infinite);
        return 0;
    }
}
