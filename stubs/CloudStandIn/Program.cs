// Stand-in for the kiosk's cloud API (the server behind the program's Cloud:ApiBase setting).
// It listens on 127.0.0.1 only and knows no keys: activation and machine/serial validation
// (bridge/validate.php, bridge/validate_serial.php) always refuse, so the licence check stays in
// force. Every other endpoint answers the way the server answers a machine that is not activated.
// Usage: mono CloudStandIn.exe [port]   (default 8787; then set Cloud:ApiBase=http://127.0.0.1:<port>)
using System;
using System.IO;
using System.Net;
using System.Text;

namespace CloudStandIn;

internal static class Program
{
    private static int Main(string[] args)
    {
        var port = args.Length > 0 && int.TryParse(args[0], out var p) ? p : 8787;
        var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        Console.WriteLine($"Cloud stand-in listening on http://127.0.0.1:{port}/ (activation always refused)");
        while (listener.IsListening)
        {
            var context = listener.GetContext();
            try
            {
                Answer(context);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.Message);
            }
        }

        return 0;
    }

    internal static (int Status, string Body) Reply(string path)
    {
        var name = Path.GetFileName(path ?? string.Empty);
        return name switch
        {
            // The key is not active here: ok:false with no tenant data.
            "validate.php" => (200, "{\"ok\":false,\"upload_allowed\":false}"),
            "validate_serial.php" => (200, "{\"ok\":false,\"pin_set\":false,\"bridge_online\":false}"),
            _ => (403, "{\"ok\":false,\"success\":false,\"error_code\":\"not_activated\","
                       + "\"message\":\"This machine is not activated.\",\"upload_allowed\":false}"),
        };
    }

    private static void Answer(HttpListenerContext context)
    {
        using (var reader = new StreamReader(context.Request.InputStream))
        {
            reader.ReadToEnd();
        }

        var (status, body) = Reply(context.Request.Url.AbsolutePath);
        Console.WriteLine($"{context.Request.HttpMethod} {context.Request.Url.AbsolutePath} -> {status}");
        var bytes = Encoding.UTF8.GetBytes(body);
        context.Response.StatusCode = status;
        context.Response.ContentType = "application/json";
        context.Response.ContentLength64 = bytes.Length;
        context.Response.OutputStream.Write(bytes, 0, bytes.Length);
        context.Response.Close();
    }
}
