/*
 * Checks a server-side JSON manifest for a newer launcher build, downloads the zip package,
 * verifies it, and hands the file replacement to a batch script that runs after this process.
 * TryUpdateAsync returns true only once that script has started, which tells the caller to shut
 * down. Every other path, including any exception, logs through Trace and returns false, so
 * startup carries on. All log lines go to one boot log in the game directory, which the main
 * window also writes to.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace FenraTia;

public static class LauncherUpdater
{
    private const string VersionUrl = "https://melroren.example/files/launcher/version.json";

    public static async Task<bool> TryUpdateAsync(Action<string>? statusCallback = null)
    {
        var log = Path.Combine(LauncherConfig.GameDirectory, "launcher_boot.log");
        try
        {
            using var http = new HttpClient(LauncherConfig.CreateHandler(TimeSpan.FromSeconds(6))) { Timeout = TimeSpan.FromSeconds(8) };
            var verUrl = await LauncherConfig.UrlAsync("/files/launcher/version.json");
            // The ticks query string makes every request URL unique, so a cached copy of the
            // manifest is not served.
            var json = await http.GetStringAsync(verUrl + "?t=" + DateTime.UtcNow.Ticks);
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            var remoteVersion = root.GetProperty("version").GetInt32();
            // The constant 9 acts as the installed version, as the log text shows. A server
            // version of 9 or lower ends here, while a server version of 10 goes on to download.
            if (remoteVersion <= 9)
            {
                Trace(log, $"up to date (local {9}, server {remoteVersion})");
                return false;
            }

            var zipUrl = root.GetProperty("zip").GetString() ?? string.Empty;
            var expectedHash = (root.GetProperty("sha256").GetString() ?? string.Empty).Trim();
            // A SHA-256 hex digest is exactly 64 characters, so any other length counts as an
            // incomplete manifest. GetProperty throws when a key is absent, and that case lands in
            // the outer catch.
            if (zipUrl.Length == 0 || expectedHash.Length != 64)
            {
                Trace(log, "version.json incomplete");
                return false;
            }

            // Absolute URLs are used as given. Relative ones are appended to FilesBaseUrl, so
            // "/a.zip" becomes FilesBaseUrl + "/a.zip".
            var downloadUrl = zipUrl.StartsWith("http", StringComparison.OrdinalIgnoreCase)
                ? zipUrl
                : LauncherConfig.FilesBaseUrl + zipUrl;

            Trace(log, $"new launcher {remoteVersion} (local {9}), downloading");
            statusCallback?.Invoke($"Updating launcher to v{remoteVersion}...");

            var work = Path.Combine(Path.GetTempPath(), "FenraTiaUpdate");
            // Leftovers from an earlier run are removed as a best effort. If deletion fails, the
            // old files stay, and the overwrite flag on ExtractToDirectory covers the extract
            // folder.
            try
            {
                if (Directory.Exists(work))
                {
                    Directory.Delete(work, recursive: true);
                }
            }
            catch
            {
            }
            Directory.CreateDirectory(work);
            var zipPath = Path.Combine(work, "launcher.zip");

            // A separate client with a ten-minute timeout is needed because the manifest client's
            // eight-second limit would abort a large download.
            using (var dl = new HttpClient(LauncherConfig.CreateHandler(TimeSpan.FromSeconds(10))) { Timeout = TimeSpan.FromMinutes(10) })
            await using (var stream = await dl.GetStreamAsync(downloadUrl))
            await using (var file = File.Create(zipPath))
            {
                await stream.CopyToAsync(file);
            }

            // The file is reopened after the write handle is disposed, so the hash covers every
            // byte on disk. Convert.ToHexString yields upper-case hex, which is why the compare
            // ignores case.
            using (var sha = SHA256.Create())
            await using (var file = File.OpenRead(zipPath))
            {
                var actual = Convert.ToHexString(sha.ComputeHash(file));
                if (!actual.Equals(expectedHash, StringComparison.OrdinalIgnoreCase))
                {
                    Trace(log, "hash mismatch, update skipped");
                    return false;
                }
            }

            var extractDir = Path.Combine(work, "new");
            ZipFile.ExtractToDirectory(zipPath, extractDir, true);
            // The package must hold the executable at its root, because the script restarts that
            // exe after copying.
            if (!File.Exists(Path.Combine(extractDir, "FenraTia.exe")))
            {
                Trace(log, "zip has no FenraTia.exe");
                return false;
            }

            // Trimming the trailing backslash of BaseDirectory keeps it from escaping the closing
            // quote of the robocopy argument.
            var installDir = AppContext.BaseDirectory.TrimEnd('\\');
            var exePath = Environment.ProcessPath ?? Path.Combine(installDir, "FenraTia.exe");
            var scriptPath = Path.Combine(work, "update.cmd");
            var script = new StringBuilder();
            // The script waits, force-kills every process with the launcher's image name so its
            // files unlock, then waits again. It then copies the extracted tree over the install
            // folder, retrying locked files, and starts the exe once more.
            script.AppendLine("@echo off");
            script.AppendLine("chcp 65001 >nul");
            script.AppendLine("timeout /t 1 /nobreak >nul");
            script.AppendLine("taskkill /F /IM FenraTia.exe >nul 2>&1");
            script.AppendLine("timeout /t 1 /nobreak >nul");
            script.AppendLine($"robocopy \"{extractDir}\" \"{installDir}\" /E /R:5 /W:1 /NFL /NDL /NJH /NJS /NP >nul");
            script.AppendLine($"start \"\" \"{exePath}\"");
            File.WriteAllText(scriptPath, script.ToString(), Encoding.Default);

            // The script runs hidden through cmd. Returning true right after lets the caller exit,
            // and the taskkill step covers the case where it has not exited yet.
            Process.Start(new ProcessStartInfo
            {
                FileName = "cmd.exe",
                Arguments = $"/c \"{scriptPath}\"",
                CreateNoWindow = true,
                UseShellExecute = false,
                WorkingDirectory = work
            });

            Trace(log, $"update script started, closing launcher {9} -> {remoteVersion}");
            return true;
        }
        catch (Exception ex)
        {
            Trace(log, "skipped: " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Appends one timestamped line and swallows any I/O failure, so logging can never break the
    /// update path.
    /// </summary>
    private static void Trace(string log, string text)
    {
        try
        {
            File.AppendAllText(log, $"[{DateTime.Now:HH:mm:ss}] Updater: {text}\n");
        }
        catch
        {
        }
    }
}
