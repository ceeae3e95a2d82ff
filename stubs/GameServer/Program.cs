// Stand-in for the game's server, which can't be had here: on 127.0.0.1 only, it answers the
// launcher's device check and login from accounts.json, serves the files under files/ (with the
// game-file manifest computed from files/game/), and accepts and closes connections on the login
// port, so that the launcher runs against this machine.
// Usage: dotnet run --project stubs/GameServer -- [httpPort] [loginPort]
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

var httpPort = args.Length > 0 ? int.Parse(args[0]) : 8088;
var loginPort = args.Length > 1 ? int.Parse(args[1]) : 15001;
var filesDir = Path.Combine(AppContext.BaseDirectory, "files");

var login = new TcpListener(IPAddress.Loopback, loginPort);
login.Start();
_ = Task.Run(async () =>
{
    while (true) (await login.AcceptTcpClientAsync()).Dispose();
});

var http = new HttpListener();
http.Prefixes.Add($"http://127.0.0.1:{httpPort}/");
http.Start();
Console.WriteLine($"Game server stand-in on http://127.0.0.1:{httpPort}/, login port {loginPort}");

while (true)
{
    var context = await http.GetContextAsync();
    _ = Task.Run(async () =>
    {
        try { await HandleAsync(context); }
        catch (Exception ex) { Console.WriteLine(ex.Message); }
        finally { context.Response.Close(); }
    });
}

async Task HandleAsync(HttpListenerContext context)
{
    var request = context.Request;
    var path = request.Url!.AbsolutePath;
    Console.WriteLine($"{request.HttpMethod} {path}");

    if (request.HttpMethod == "POST" && (path == "/api/hwid/check" || path == "/api/login"))
    {
        JsonObject? body;
        try { body = JsonNode.Parse(await new StreamReader(request.InputStream).ReadToEndAsync()) as JsonObject; }
        catch (JsonException) { body = null; }
        if (body == null)
        {
            await SendAsync(context, 400, new { message = "The request body is not JSON." });
            return;
        }

        var accounts = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "accounts.json")))!;
        if (path == "/api/hwid/check")
        {
            var banned = accounts["bannedHwids"]!.AsArray().Any(h => string.Equals((string?)h, (string?)body["hwid"], StringComparison.OrdinalIgnoreCase));
            await SendAsync(context, banned ? 403 : 200, banned ? new { allowed = false, message = "This device is banned." } : new { allowed = true });
            return;
        }

        var known = accounts["accounts"]!.AsArray().Any(a => (string?)a!["username"] == (string?)body["username"] && (string?)a["password"] == (string?)body["password"]);
        if (known)
            await SendAsync(context, 200, new { data = new { gameTicket = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)) } });
        else
            await SendAsync(context, 401, new { message = "Wrong username or password." });
        return;
    }

    if (request.HttpMethod == "GET" && path.StartsWith("/files/"))
    {
        var relative = Uri.UnescapeDataString(path.Substring("/files/".Length));
        if (relative == "game/manifest.json")
        {
            await SendAsync(context, 200, Manifest());
            return;
        }

        var file = Path.Combine(filesDir, relative);
        if (File.Exists(file))
        {
            await using var stream = File.OpenRead(file);
            await stream.CopyToAsync(context.Response.OutputStream);
            return;
        }
    }

    await SendAsync(context, 404, new { message = "Not found." });
}

object[] Manifest()
{
    var gameDir = Path.Combine(filesDir, "game");
    return Directory.GetFiles(gameDir, "*", SearchOption.AllDirectories).Select(file => (object)new
    {
        Path = Path.GetRelativePath(gameDir, file).Replace('\\', '/'),
        Size = new FileInfo(file).Length,
        Sha256 = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(file))),
    }).ToArray();
}

async Task SendAsync(HttpListenerContext context, int status, object body)
{
    context.Response.StatusCode = status;
    context.Response.ContentType = "application/json";
    await context.Response.OutputStream.WriteAsync(JsonSerializer.SerializeToUtf8Bytes(body));
}
