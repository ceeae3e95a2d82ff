using System;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

namespace FenraTia;

/// <summary>
/// The launcher's settings, read from launcher.json in the launcher's folder at each use, so a
/// saved language is seen at once. A missing file or setting gives the default.
/// </summary>
public static class LauncherConfig
{
    private const string DefaultLanguage = "tr";

    public static string GameDirectory => AppContext.BaseDirectory;

    public static string FilesBaseUrl => Load()["FilesBaseUrl"]?.GetValue<string>() ?? "https://melroren.example/files/";

    public static string ServerIp => Load()["ServerIp"]?.GetValue<string>() ?? "melroren.example";

    public static int LoginPort => Load()["LoginPort"]?.GetValue<int>() ?? 15001;

    private static string SettingsPath => Path.Combine(GameDirectory, "launcher.json");

    public static Task<string> UrlAsync(string path)
    {
        var baseUrl = Load()["ApiBaseUrl"]?.GetValue<string>() ?? "https://melroren.example";
        return Task.FromResult(baseUrl.TrimEnd('/') + path);
    }

    public static HttpMessageHandler CreateHandler(TimeSpan connectTimeout)
    {
        return new SocketsHttpHandler { ConnectTimeout = connectTimeout };
    }

    public static string GetSelectedLanguage()
    {
        var code = Load()["SelectedLanguage"]?.GetValue<string>();
        return string.IsNullOrWhiteSpace(code) ? DefaultLanguage : code;
    }

    /// <summary>
    /// Saves the game language into launcher.json. False for a blank code or a file that can't be
    /// written.
    /// </summary>
    public static bool SetSelectedLanguage(string languageCode)
    {
        if (string.IsNullOrWhiteSpace(languageCode)) return false;
        try
        {
            var settings = Load();
            settings["SelectedLanguage"] = languageCode;
            File.WriteAllText(SettingsPath, settings.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
            return true;
        }
        catch
        {
            return false;
        }
    }

    private static JsonObject Load()
    {
        try
        {
            return JsonNode.Parse(File.ReadAllText(SettingsPath)) as JsonObject ?? new JsonObject();
        }
        catch
        {
            return new JsonObject();
        }
    }
}
