/*
 * Runs the launcher's sign-in, game start, language, server status, file check and self-update
 * against a fresh LoopbackServer. xUnit builds a new instance for each test, so every test gets
 * new ports and a rewritten launcher.json. Each test sets the server's answer for each path and
 * then checks both the bridge's pipe-separated reply and the requests that reached the server.
 * Tests run one at a time because they share the game directory, launcher.json and the TMPDIR
 * variable.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FenraTia.Tests;

/// <summary>
/// The launcher's jobs as its page calls them, against the loopback listeners. The bridge is made
/// without its window, which WPF can't show here, and only methods that don't touch it are called.
/// </summary>
public class LauncherTests : IDisposable
{
    private const string Allowed = "{\"allowed\":true}";
    private const string Ticket = "{\"data\":{\"gameTicket\":\"ticket-42\"}}";

    private static readonly string GameDir = LauncherConfig.GameDirectory;
    private static readonly string ClientPath = Path.Combine(GameDir, "MelroRen.exe");

    private readonly LoopbackServer _server = new();
    /// <summary>
    /// GetUninitializedObject runs no constructor, so every field of the bridge keeps its default
    /// value.
    /// </summary>
    private readonly LauncherBridge _bridge = (LauncherBridge)RuntimeHelpers.GetUninitializedObject(typeof(LauncherBridge));

    /// <summary>
    /// xUnit calls this after each test, closing both listeners before the next test's server
    /// opens.
    /// </summary>
    public void Dispose() => _server.Dispose();

    [Fact]
    public void Authenticate_SignsInAfterTheDeviceCheck()
    {
        _server.Respond = path => path == "/api/hwid/check" ? (200, Allowed) : (200, Ticket);

        Assert.Equal("OK|Login successful!", _bridge.Authenticate("ali", "secret"));
        // The device check must come first, and the login only after it is allowed.
        Assert.Equal(new[] { "/api/hwid/check", "/api/login" }, _server.Requests.Select(r => r.Path));
        // The login body must carry the same device id that GetHwid reports.
        Assert.Contains(_bridge.GetHwid(), _server.Requests[1].Body);
    }

    /// <summary>
    /// A refusal can come as a 200 with allowed false, which passes the server's message through,
    /// or as a 403, which gives a fixed text; either way no login request is sent.
    /// </summary>
    [Theory]
    [InlineData(200, "{\"allowed\": false, \"message\":\"Cihaz yasaklı\"}", "ERROR|Cihaz yasaklı")]
    [InlineData(403, "", "ERROR|Your device has been banned from the server!")]
    public void Authenticate_RefusedDevice_SendsNoLogin(int status, string body, string expected)
    {
        _server.Respond = _ => (status, body);

        Assert.Equal(expected, _bridge.Authenticate("ali", "secret"));
        Assert.DoesNotContain(_server.Requests, r => r.Path == "/api/login");
    }

    /// <summary>
    /// On a 401 from login, the message field is shown when the body is JSON that has one;
    /// otherwise a default text is used.
    /// </summary>
    [Theory]
    [InlineData("{\"message\":\"Wrong password\"}", "ERROR|Wrong password")]
    [InlineData("not json", "ERROR|Invalid username or password!")]
    public void Authenticate_WrongPassword_GivesTheServersMessageOrADefault(string body, string expected)
    {
        _server.Respond = path => path == "/api/hwid/check" ? (200, Allowed) : (401, body);

        Assert.Equal(expected, _bridge.Authenticate("ali", "wrong"));
    }

    [Fact]
    public void BlankFields_SendNothing()
    {
        // A username of only a space counts as blank. The other two calls fail on an empty
        // password and a blank language.
        Assert.Equal("ERROR|Lütfen kullanıcı adı ve şifrenizi girin!", _bridge.Authenticate(" ", "secret"));
        Assert.EndsWith("|Lütfen tekrar giriş yapın.", _bridge.LaunchGame("ali", "", "tr"));
        Assert.EndsWith("|Could not save the selected game language.", _bridge.LaunchGame("ali", "secret", " "));
        // None of the three blank inputs may reach the server.
        Assert.Empty(_server.Requests);
    }

    [Fact]
    public async Task LaunchGame_StartsTheClientWithTheServersTicket()
    {
        // The test expects this client copy to write its two arguments, separated by a space, to
        // MelroRen.log.
        File.Copy(Path.Combine(GameDir, "game-client", "MelroRen.exe"), ClientPath, true);
        var log = Path.Combine(GameDir, "MelroRen.log");
        // The old log is removed so the polling below waits for this launch's output.
        File.Delete(log);
        _server.Respond = _ => (200, Ticket);

        // The reply is split into success, running count and message.
        var result = _bridge.LaunchGame("veli", "secret", "en").Split('|');

        Assert.Equal("True", result[0]);
        Assert.True(_bridge.IsAccountRunning("veli"));
        Assert.False(_bridge.IsAccountRunning("nobody"));
        // At least this client must still be running, and no more than the count reported at
        // launch, since entries are only ever pruned.
        Assert.InRange(_bridge.GetActiveClientCount(), 1, int.Parse(result[1]));
        // Polls for up to 50 times 100 ms, about five seconds.
        for (var i = 0; i < 50 && !File.Exists(log); i++) await Task.Delay(100);
        Assert.Equal("veli ticket-42", File.ReadAllText(log).Trim());
    }

    [Fact]
    public void LaunchGame_WithoutTheClient_SaysSo()
    {
        // Removing the executable sends LaunchGame down the not-found branch, and the message
        // arrives in the third field.
        File.Delete(ClientPath);
        _server.Respond = _ => (200, Ticket);

        var result = _bridge.LaunchGame("ali", "secret", "tr").Split('|');

        Assert.Equal("False", result[0]);
        Assert.StartsWith("Game client not found", result[2]);
    }

    /// <summary>
    /// A 401 uses the server's message or, for an empty object, a default; a 200 that is not JSON
    /// is reported as a connection failure.
    /// </summary>
    [Theory]
    [InlineData(401, "{\"message\":\"Wrong password\"}", "|Wrong password")]
    [InlineData(401, "{}", "|Giriş bileti alınamadı, lütfen tekrar deneyin.")]
    [InlineData(200, "<html>", "|Cannot connect to authentication server: ")]
    public void LaunchGame_WithoutATicket_SaysWhy(int status, string body, string expected)
    {
        _server.Respond = _ => (status, body);

        var result = _bridge.LaunchGame("ali", "secret", "tr");

        Assert.StartsWith("False|", result);
        Assert.Contains(expected, result);
    }

    [Fact]
    public void Language_IsSavedIntoTheSettings()
    {
        // launcher.json from LoopbackServer has no language, so the default must be tr.
        Assert.Equal("tr", _bridge.GetSelectedLanguage());
        Assert.True(_bridge.SetSelectedLanguage("en"));
        Assert.Equal("en", _bridge.GetSelectedLanguage());
        // Saving the language must keep the server addresses already in launcher.json.
        Assert.Contains("127.0.0.1", File.ReadAllText(Path.Combine(GameDir, "launcher.json")));
    }

    [Fact]
    public async Task ServerStatus_FollowsTheLoginPort()
    {
        var status = _bridge.CheckServerStatus();
        // Polls for about five seconds until the status check sees the login port open.
        for (var i = 0; i < 50 && !status.Contains("Çevrimiçi"); i++)
        {
            await Task.Delay(100);
            status = _bridge.CheckServerStatus();
        }
        Assert.StartsWith("True|", status);
        Assert.Contains("Çevrimiçi", status);

        // Once the login listener stops, the status must turn offline, so the status follows that
        // port.
        _server.StopLogin();
        Assert.False((await ServerStatusService.CheckServerAsync()).IsOnline);
    }

    [Fact]
    public async Task FileCheck_DownloadsMissingAndChangedFiles()
    {
        // Sets up one of each case: a.txt is missing, b.txt has the right length (4) but the wrong
        // bytes, and c.txt is already current.
        Directory.CreateDirectory(Path.Combine(GameDir, "data"));
        File.Delete(Path.Combine(GameDir, "data", "a.txt"));
        File.WriteAllText(Path.Combine(GameDir, "b.txt"), "bet4");
        File.WriteAllText(Path.Combine(GameDir, "c.txt"), "gamma");
        // Any path not listed here gets a 404.
        _server.Respond = path => path switch
        {
            "/files/game/manifest.json" => (200, "[" + Entry("data/a.txt", "alpha") + "," + Entry("b.txt", "beta") + "," + Entry("c.txt", "gamma") + "]"),
            "/files/game/data/a.txt" => (200, "alpha"),
            "/files/game/b.txt" => (200, "beta"),
            _ => (404, ""),
        };

        // StartFileCheck hands progress to the window, which WPF can't make here: the check runs
        // through the manager that it starts, and the bridge answers "null" before any check.
        Assert.Equal("null", _bridge.GetDownloadProgress());
        var manager = new FileDownloadManager();
        var statuses = new List<string>();
        manager.OnProgressChanged += progress => statuses.Add(progress.Status);

        await manager.StartUpdateAsync();

        // The final snapshot shows completed with no current file and 3 of 3, even though only two
        // files were fetched.
        Assert.Equal("{\"Status\":\"completed\",\"CurrentFile\":\"\",\"TotalFiles\":3,\"FilesCompleted\":3}", JsonSerializer.Serialize(manager.GetCurrentProgress()));
        Assert.Equal(2, statuses.Count(s => s == "downloading"));
        Assert.Equal("alpha", File.ReadAllText(Path.Combine(GameDir, "data", "a.txt")));
        Assert.Equal("beta", File.ReadAllText(Path.Combine(GameDir, "b.txt")));
        // The file that was already current must not be downloaded.
        Assert.DoesNotContain(_server.Requests, r => r.Path == "/files/game/c.txt");
    }

    [Fact]
    public async Task FileCheck_WithoutAManifest_Throws()
    {
        // No Respond is set, so the manifest request gets the default 404 and GetStringAsync
        // throws.
        await Assert.ThrowsAsync<HttpRequestException>(() => new FileDownloadManager().StartUpdateAsync());
    }

    [Fact]
    public async Task Updater_UpToDate_StaysPut()
    {
        var log = Path.Combine(GameDir, "launcher_boot.log");
        File.Delete(log);
        // The server's version equals the local 9, so no update is attempted and the log says so.
        _server.Respond = _ => (200, "{\"version\":9,\"zip\":\"\",\"sha256\":\"\"}");

        Assert.False(await LauncherUpdater.TryUpdateAsync());
        Assert.Contains("up to date (local 9, server 9)", File.ReadAllText(log));
    }

    [Fact]
    public async Task Updater_HashMismatch_SkipsTheUpdate()
    {
        var log = Path.Combine(GameDir, "launcher_boot.log");
        File.Delete(log);
        // The version file names a zip and a hash that the served bytes "not the zip" do not have.
        _server.Respond = path => path == "/files/launcher/version.json"
            ? (200, "{\"version\":10,\"zip\":\"launcher/launcher-10.zip\",\"sha256\":\"" + new string('0', 64) + "\"}")
            : (200, "not the zip");

        Assert.False(await LauncherUpdater.TryUpdateAsync());
        // The zip must still be fetched, and it is rejected only after hashing.
        Assert.Contains(_server.Requests, r => r.Path == "/files/launcher/launcher-10.zip");
        Assert.Contains("hash mismatch, update skipped", File.ReadAllText(log));
    }

    [Fact]
    public async Task Updater_UpdateScript_ReadsFolderNamesWithTurkishLetters()
    {
        // The folder name has non-ASCII letters and a space, which the update script must pass to
        // cmd intact.
        var temp = Path.Combine(GameDir, "Geçici Çağrı");
        Directory.CreateDirectory(temp);
        var zip = new MemoryStream();
        using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, true)) archive.CreateEntry("FenraTia.exe");
        // Bytes in Files replace the Respond body for this path, so the real zip is served while
        // Respond gives the status.
        _server.Files["/files/launcher/launcher-10.zip"] = zip.ToArray();
        // The hash matches the zip, so the updater goes on to write its update script.
        _server.Respond = _ => (200, "{\"version\":10,\"zip\":\"launcher/launcher-10.zip\",\"sha256\":\"" + Convert.ToHexString(SHA256.HashData(zip.ToArray())) + "\"}");
        var previous = Environment.GetEnvironmentVariable("TMPDIR");
        // The test expects the updater to put its FenraTiaUpdate folder under TMPDIR; the old
        // value is restored so later tests are unaffected.
        Environment.SetEnvironmentVariable("TMPDIR", temp);
        try { await LauncherUpdater.TryUpdateAsync(); }
        finally { Environment.SetEnvironmentVariable("TMPDIR", previous); }

        // cmd reads a script in the console's code page, so the UTF-8 text must follow a switch to it.
        var script = File.ReadAllLines(Path.Combine(temp, "FenraTiaUpdate", "update.cmd"), new UTF8Encoding(false, true)).ToList();
        var robocopy = script.FindIndex(line => line.StartsWith("robocopy") && line.Contains(temp));
        // The chcp line must come before the first robocopy line that names the folder; a missing
        // chcp gives -1 and fails the range.
        Assert.InRange(script.IndexOf("chcp 65001 >nul"), 0, robocopy - 1);
    }

    /// <summary>
    /// Size is the character count, which equals the UTF-8 byte count only for ASCII content like
    /// these files.
    /// </summary>
    private static string Entry(string path, string content) =>
        $"{{\"Path\":\"{path}\",\"Size\":{content.Length},\"Sha256\":\"{Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(content)))}\"}}";
}
