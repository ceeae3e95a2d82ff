/*
 * Starts the game client as a child process and keeps a shared list of username and process pairs
 * for each client it started. That list answers how many clients still run and whether an account
 * already has one running. A missing executable or a failed start does not throw: it comes back as
 * a result with Success false and a message, alongside the current running count.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace FenraTia;

public class GameLaunchResult
{
    public bool Success { get; set; }
    public int RunningCount { get; set; }
    public string Message { get; set; } = string.Empty;
}

/// <summary>
/// Starts the game client, MelroRen.exe in the game directory, with the account and its ticket on
/// the command line, and keeps each client it started to tell which still run.
/// </summary>
public static class GameProcessManager
{
    /// <summary>
    /// Read and changed only under lock on itself. Exited entries stay until GetRunningClientCount
    /// prunes them.
    /// </summary>
    private static readonly List<(string Username, Process Process)> _clients = new();

    public static GameLaunchResult LaunchGame(string username, string ticket)
    {
        var exePath = Path.Combine(LauncherConfig.GameDirectory, "MelroRen.exe");
        if (!File.Exists(exePath))
            return new GameLaunchResult { RunningCount = GetRunningClientCount(), Message = "Game client not found: " + exePath };

        try
        {
            // ArgumentList quotes each item, so a username or ticket with spaces still arrives as
            // one argument.
            var startInfo = new ProcessStartInfo { FileName = exePath, WorkingDirectory = LauncherConfig.GameDirectory, UseShellExecute = false };
            startInfo.ArgumentList.Add(username);
            startInfo.ArgumentList.Add(ticket);
            // A null from Process.Start becomes an exception here, so it takes the same failure
            // path as a start that throws.
            var process = Process.Start(startInfo) ?? throw new InvalidOperationException("no process was started");
            lock (_clients) _clients.Add((username, process));
            return new GameLaunchResult { Success = true, RunningCount = GetRunningClientCount(), Message = "Game started." };
        }
        catch (Exception ex)
        {
            return new GameLaunchResult { RunningCount = GetRunningClientCount(), Message = "Could not start the game: " + ex.Message };
        }
    }

    public static int GetRunningClientCount()
    {
        lock (_clients)
        {
            // This is the only place entries are removed, so the count never includes a client
            // that has exited.
            _clients.RemoveAll(c => c.Process.HasExited);
            return _clients.Count;
        }
    }

    public static bool IsAccountCurrentlyRunning(string username)
    {
        // Does not prune; it skips exited entries itself. Usernames match ignoring case.
        lock (_clients)
            return _clients.Exists(c => !c.Process.HasExited && string.Equals(c.Username, username, StringComparison.OrdinalIgnoreCase));
    }
}
