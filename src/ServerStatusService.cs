/*
 * Measures login-server reachability by timing a TCP connect to LauncherConfig.ServerIp on
 * LoginPort. CheckServer returns the cached result at once and starts a background probe only when
 * none is running, guarded by an interlocked flag. Each probe overwrites the cache, and until the
 * first one finishes callers get a placeholder that reports online at 25 ms.
 */
using System;
using System.Diagnostics;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace FenraTia
{
    public class ServerStatusResult
    {
        public bool IsOnline { get; set; }
        public long PingMs { get; set; }
        public string Message { get; set; } = string.Empty;
    }

    public static class ServerStatusService
    {
        /// <summary>
        /// Volatile, so a result written by a pool thread is seen by callers on other threads.
        /// </summary>
        private static volatile ServerStatusResult? _cachedResult;
        /// <summary>
        /// Holds 0 when idle and 1 while a probe runs, and is changed only through Interlocked.
        /// </summary>
        private static int _isPolling;

        static ServerStatusService()
        {
            // Start in a non-blocking state, the background polling will update it
            _cachedResult = new ServerStatusResult { IsOnline = true, PingMs = 25, Message = "Bağlanıyor..." };
            _isPolling = 0;
        }

        /// <summary>
        /// Stores its result in the cache and returns it. Online results carry the elapsed
        /// milliseconds, at least 1; offline results carry PingMs -1.
        /// </summary>
        public static async Task<ServerStatusResult> CheckServerAsync()
        {
            var sw = Stopwatch.StartNew();
            try
            {
                using (var tcpClient = new TcpClient())
                {
                    // When the 2.5 seconds run out, the connect is cancelled and throws, so a
                    // timeout shows up through the catch as a connection error.
                    using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(2.5)))
                    {
                        await tcpClient.ConnectAsync(LauncherConfig.ServerIp, LauncherConfig.LoginPort, cts.Token);
                        
                        if (tcpClient.Connected)
                        {
                            sw.Stop();
                            long ping = sw.ElapsedMilliseconds;
                            var onlineResult = new ServerStatusResult
                            {
                                IsOnline = true,
                                PingMs = Math.Max(1, ping),
                                Message = $"Çevrimiçi ({ping} ms)"
                            };
                            _cachedResult = onlineResult;
                            return onlineResult;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                var errorResult = new ServerStatusResult
                {
                    IsOnline = false,
                    PingMs = -1,
                    Message = $"Bağlantı hatası: {ex.Message}"
                };
                _cachedResult = errorResult;
                return errorResult;
            }

            // Reached only when ConnectAsync completes but the client does not report Connected.
            var offlineResult = new ServerStatusResult
            {
                IsOnline = false,
                PingMs = -1,
                Message = "Zaman aşımı (Sunucu Kapalı veya Bakımda)"
            };
            _cachedResult = offlineResult;
            return offlineResult;
        }

        public static ServerStatusResult CheckServer()
        {
            // Only the caller that switches the flag from 0 to 1 starts a probe; concurrent
            // callers just read the cache.
            if (Interlocked.CompareExchange(ref _isPolling, 1, 0) == 0)
            {
                Task.Run(async () =>
                {
                    try { await CheckServerAsync(); }
                    catch { }
                    finally { Interlocked.Exchange(ref _isPolling, 0); }
                });
            }
            // Never null, because the static constructor sets it before any call.
            return _cachedResult!;
        }
    }
}
