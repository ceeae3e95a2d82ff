/*
 * Opens an HTTP listener and a TCP listener on free loopback ports and writes launcher.json so the
 * launcher's API, files and login settings point at them. A background loop answers HTTP requests
 * one at a time, recording each path and body and replying from Respond or Files. The login
 * listener never accepts connections, but while it is listening, connection attempts still succeed
 * through its backlog.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace FenraTia.Tests;

/// <summary>
/// An HTTP and a TCP listener of the tests' own on 127.0.0.1, with launcher.json in the test
/// output pointed at them. Each test sets the HTTP answer it needs and reads the requests made.
/// </summary>
public sealed class LoopbackServer : IDisposable
{
    private readonly HttpListener _http = new();
    /// <summary>
    /// Port 0 lets the OS pick a free port.
    /// </summary>
    private readonly TcpListener _login = new(IPAddress.Loopback, 0);

    /// <summary>
    /// The default answer is a 404 with an empty body; tests replace this per test.
    /// </summary>
    public Func<string, (int Status, string Body)> Respond = _ => (404, "");
    public readonly List<(string Path, string Body)> Requests = new();
    /// <summary>
    /// When a path is present here, its bytes replace the body from Respond, while the status still
    /// comes from Respond.
    /// </summary>
    public readonly Dictionary<string, byte[]> Files = new();

    public LoopbackServer()
    {
        // HttpListener cannot bind port 0, so a free port is found with a short-lived TcpListener
        // and then released for the HTTP prefix.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var httpPort = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        _http.Prefixes.Add($"http://127.0.0.1:{httpPort}/");
        _http.Start();
        _login.Start();
        _ = Task.Run(ServeAsync);

        var loginPort = ((IPEndPoint)_login.LocalEndpoint).Port;
        File.WriteAllText(Path.Combine(LauncherConfig.GameDirectory, "launcher.json"),
            $"{{\"ApiBaseUrl\":\"http://127.0.0.1:{httpPort}\",\"FilesBaseUrl\":\"http://127.0.0.1:{httpPort}/files/\",\"ServerIp\":\"127.0.0.1\",\"LoginPort\":{loginPort}}}");
    }

    /// <summary>
    /// After the stop, connection attempts to the login port are refused.
    /// </summary>
    public void StopLogin() => _login.Stop();

    private async Task ServeAsync()
    {
        while (_http.IsListening)
        {
            HttpListenerContext context;
            // GetContextAsync throws once the listener is closed, which ends the loop.
            try { context = await _http.GetContextAsync(); }
            catch { return; }
            var path = context.Request.Url!.AbsolutePath;
            // The body is read and recorded before Respond runs, so a test sees every request,
            // even one that got a 404.
            var body = await new StreamReader(context.Request.InputStream).ReadToEndAsync();
            lock (Requests) Requests.Add((path, body));
            var (status, text) = Respond(path);
            context.Response.StatusCode = status;
            await context.Response.OutputStream.WriteAsync(Files.TryGetValue(path, out var file) ? file : Encoding.UTF8.GetBytes(text));
            context.Response.Close();
        }
    }

    public void Dispose()
    {
        // Closing the HTTP listener ends ServeAsync through the exception above.
        _http.Close();
        _login.Stop();
    }
}
