/*
 * Fetches a JSON list of path, size and SHA-256 entries from the files server, then walks it in
 * order and replaces each local copy whose size or hash differs. After each step it reports a
 * fresh progress snapshot, both through the event and for polling through GetCurrentProgress. The
 * counts run from 0/0 while the manifest loads to Count/Count at the end. A failed request or an
 * unparsable manifest leaves the progress at its last step and propagates to the caller.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;

namespace FenraTia;

/// <summary>
/// A snapshot of one step; Report always builds a new one, so a snapshot already handed out never
/// changes.
/// </summary>
public class DownloadProgress
{
    public string Status { get; set; } = string.Empty;
    public string CurrentFile { get; set; } = string.Empty;
    public int TotalFiles { get; set; }
    public int FilesCompleted { get; set; }
}

/// <summary>
/// Checks the game files under the game directory against the manifest at FilesBaseUrl +
/// "game/manifest.json" and downloads each file that is missing or differs. A manifest or
/// download that fails throws.
/// </summary>
public class FileDownloadManager
{
    /// <summary>
    /// System.Text.Json matches these names case-sensitively by default, so the manifest's keys
    /// must be spelled Path, Size and Sha256 exactly.
    /// </summary>
    private sealed class ManifestEntry
    {
        public string Path { get; set; } = string.Empty;
        public long Size { get; set; }
        public string Sha256 { get; set; } = string.Empty;
    }

    /// <summary>
    /// The reference is swapped whole and is volatile, so a reader on another thread gets the
    /// latest complete snapshot.
    /// </summary>
    private volatile DownloadProgress _progress = new() { Status = "checking" };

    /// <summary>
    /// Raised inline from Report, so handlers run before the check moves on to the next file.
    /// </summary>
    public event Action<DownloadProgress>? OnProgressChanged;

    public DownloadProgress GetCurrentProgress() => _progress;

    public async Task StartUpdateAsync()
    {
        using var http = new HttpClient(LauncherConfig.CreateHandler(TimeSpan.FromSeconds(10))) { Timeout = TimeSpan.FromMinutes(10) };
        var gameUrl = LauncherConfig.FilesBaseUrl + "game/";
        Report("checking", "manifest.json", 0, 0);
        // GetStringAsync throws HttpRequestException on a non-success status; a body of JSON null
        // yields an empty list, which ends at completed 0 of 0.
        var manifest = JsonSerializer.Deserialize<List<ManifestEntry>>(await http.GetStringAsync(gameUrl + "manifest.json")) ?? new();

        var completed = 0;
        foreach (var entry in manifest)
        {
            Report("checking", entry.Path, manifest.Count, completed);
            var localPath = Path.Combine(LauncherConfig.GameDirectory, entry.Path);
            // Missing or wrong-size files are caught before any hashing; a same-size file with
            // other bytes fails on the hash.
            if (!IsCurrent(localPath, entry))
            {
                Report("downloading", entry.Path, manifest.Count, completed);
                Directory.CreateDirectory(Path.GetDirectoryName(localPath)!);
                await using var stream = await http.GetStreamAsync(gameUrl + entry.Path);
                // File.Create truncates an existing file before the download is copied in.
                await using var file = File.Create(localPath);
                await stream.CopyToAsync(file);
            }
            // This counts every entry, current or downloaded, so with three entries and two
            // downloads the run still ends at 3 of 3.
            completed++;
        }
        Report("completed", string.Empty, manifest.Count, completed);
    }

    private static bool IsCurrent(string localPath, ManifestEntry entry)
    {
        if (!File.Exists(localPath) || new FileInfo(localPath).Length != entry.Size) return false;
        using var file = File.OpenRead(localPath);
        // ToHexString gives uppercase hex, so the case-insensitive compare accepts either case
        // from the manifest.
        return Convert.ToHexString(SHA256.HashData(file)).Equals(entry.Sha256, StringComparison.OrdinalIgnoreCase);
    }

    private void Report(string status, string currentFile, int totalFiles, int filesCompleted)
    {
        _progress = new DownloadProgress { Status = status, CurrentFile = currentFile, TotalFiles = totalFiles, FilesCompleted = filesCompleted };
        OnProgressChanged?.Invoke(_progress);
    }
}
