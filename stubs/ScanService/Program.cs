// Stand-in for the detector service: takes IxdeTec's scans and answers its version check, over HttpListener.
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Threading;

namespace ScanService;

public static class Program
{
    /// <summary>Arguments: the prefix to listen on, then the release record's JSON file.</summary>
    public static void Main(string[] args)
    {
        Start(
            args.Length > 0 ? args[0] : "http://127.0.0.1:5080/",
            args.Length > 1 ? args[1] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "detector-version.json"));
        Thread.Sleep(Timeout.Infinite);
    }

    /// <summary>Listens on the prefix and answers the requests one by one on a background thread until the listener stops.</summary>
    public static HttpListener Start(string prefix, string versionFile)
    {
        var listener = new HttpListener();
        listener.Prefixes.Add(prefix);
        listener.Start();
        Console.WriteLine(prefix);
        var root = new Uri(prefix).AbsolutePath;
        new Thread(() =>
        {
            try
            {
                while (true)
                {
                    var context = listener.GetContext();
                    var (status, body) = Answer(context.Request, context.Request.Url.AbsolutePath.Substring(root.Length), versionFile);
                    var bytes = Encoding.UTF8.GetBytes(body);
                    context.Response.StatusCode = status;
                    context.Response.ContentType = "application/json";
                    context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                    context.Response.Close();
                }
            }
            catch (Exception) when (!listener.IsListening)
            {
            }
        }) { IsBackground = true }.Start();
        return listener;
    }

    private static (int Status, string Body) Answer(HttpListenerRequest request, string path, string versionFile)
    {
        if (request.HttpMethod == "GET" && path == "api/detector/version")
            return (200, File.ReadAllText(versionFile));
        if (request.HttpMethod != "POST" || path != "api/scans")
            return (404, "");

        using var reader = new StreamReader(request.InputStream, Encoding.UTF8);
        var received = reader.ReadToEnd();
        try
        {
            using var json = JsonDocument.Parse(received);
            if (json.RootElement.ValueKind != JsonValueKind.Object)
                return (400, "");
        }
        catch (JsonException)
        {
            return (400, "");
        }

        var scanId = Guid.NewGuid().ToString("N");
        Console.WriteLine($"Scan {scanId}: {received}");
        return (200, $"{{\"scanId\":\"{scanId}\",\"expiresInSeconds\":900}}");
    }
}
