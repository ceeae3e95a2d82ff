/*
 * Implements the launcher's operations as a COM-visible object whose public methods return
 * pipe-delimited strings such as "OK|...", "ERROR|..." or "Success|Count|Message". The login calls
 * wrap async JSON posts through one shared HttpClient in Task.Run and block until they finish.
 * LaunchGame saves the language first, then gets a game ticket from the login endpoint, then
 * passes it to GameProcessManager. Window actions are marshalled onto the WPF dispatcher. File
 * checking reuses a single FileDownloadManager in the background and pushes each progress update
 * into the window's web view as JSON.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Text;
using System.Threading.Tasks;
using System.Windows;

namespace FenraTia
{
    /// <summary>
    /// AutoDual with ComVisible makes COM expose a dual interface, so COM clients can call the
    /// public methods either by name or through the generated interface.
    /// </summary>
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [ComVisible(true)]
    public class LauncherBridge
    {
        /// <summary>
        /// Supplies the dispatcher for UI-thread work, the native handle for dragging and the
        /// browser control for progress scripts.
        /// </summary>
        private readonly MainWindow _window;
        /// <summary>
        /// Shared by every instance and call. The handler from LauncherConfig is built with an
        /// 8-second value, while each whole request is capped at 15 seconds.
        /// </summary>
        private static readonly HttpClient _apiClient = new HttpClient(LauncherConfig.CreateHandler(TimeSpan.FromSeconds(8))) { Timeout = TimeSpan.FromSeconds(15) };

        public LauncherBridge(MainWindow window)
        {
            _window = window;
        }

        /// <summary>
        /// Stays null until StartFileCheck first runs, then is reused so its progress handler is
        /// attached only once.
        /// </summary>
        private FileDownloadManager? _downloadManager;
        /// <summary>
        /// Set on the calling thread and cleared in the background task's finally, so only one
        /// check runs per started task.
        /// </summary>
        private bool _isCheckingFiles = false;

        public string GetHwid()
        {
            return HwidManager.GetHwid();
        }

        public int GetActiveClientCount()
        {
            return GameProcessManager.GetRunningClientCount();
        }

        public string GetSelectedLanguage()
        {
            return LauncherConfig.GetSelectedLanguage();
        }

        public bool SetSelectedLanguage(string languageCode)
        {
            return LauncherConfig.SetSelectedLanguage(languageCode);
        }

        public bool IsAccountRunning(string username)
        {
            return GameProcessManager.IsAccountCurrentlyRunning(username);
        }

        /// <summary>
        /// For example, a ticket result of "OK|abc" launches with ticket "abc". A result of
        /// "ERROR|Bad password" with two clients running returns "False|2|Bad password".
        /// </summary>
        public string LaunchGame(string username, string password, string languageCode)
        {
            // The language is stored before any network call, so a failed save ends the launch
            // without contacting the server.
            if (!LauncherConfig.SetSelectedLanguage(languageCode))
                return $"False|{GameProcessManager.GetRunningClientCount()}|Could not save the selected game language.";


            var ticketResult = RequestGameTicket(username, password);
            if (!ticketResult.StartsWith("OK|"))
            {
                // Keeps everything after the first pipe, which drops the "ERROR" prefix. A result
                // with no pipe is passed on whole.
                string err = ticketResult.Contains('|') ? ticketResult.Substring(ticketResult.IndexOf('|') + 1) : ticketResult;
                return $"False|{GameProcessManager.GetRunningClientCount()}|{err}";
            }

            // Substring(3) removes exactly the "OK|" prefix checked above.
            string ticket = ticketResult.Substring(3);
            var result = GameProcessManager.LaunchGame(username, ticket);
            return $"{result.Success}|{result.RunningCount}|{result.Message}";
        }

        /// <summary>
        /// Returns "OK|ticket" when the login response carries data.gameTicket, otherwise
        /// "ERROR|message". Blank credentials fail without a request.
        /// </summary>
        private static string RequestGameTicket(string username, string password)
        {
            if (string.IsNullOrWhiteSpace(username) || string.IsNullOrWhiteSpace(password))
                return "ERROR|Lütfen tekrar giriş yapın.";

            try
            {
                // The async work runs on the thread pool and is waited synchronously, so the
                // caller blocks until a response arrives or the client timeout throws.
                return Task.Run(async () =>
                {
                    var hwid = HwidManager.GetHwid();
                    var payload = JsonSerializer.Serialize(new { username, password, hwid, source = "launcher", launcherVersion = 9 });
                    var content = new StringContent(payload, Encoding.UTF8, "application/json");
                    var response = await _apiClient.PostAsync(await LauncherConfig.UrlAsync("/api/login"), content);
                    // A body that is not JSON throws here and is reported by the catch as a
                    // connection failure.
                    using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
                    var root = doc.RootElement;

                    // A ticket needs both a success status and a non-blank data.gameTicket. A
                    // non-string gameTicket makes GetString throw, which ends in the catch.
                    if (response.IsSuccessStatusCode && root.TryGetProperty("data", out var data) && data.TryGetProperty("gameTicket", out var ticketProp) && !string.IsNullOrWhiteSpace(ticketProp.GetString()))
                        return "OK|" + ticketProp.GetString();

                    // Falls back to the server's message field, even when the status was
                    // successful but no ticket came back.
                    if (root.TryGetProperty("message", out var messageProp) && !string.IsNullOrWhiteSpace(messageProp.GetString()))
                        return "ERROR|" + messageProp.GetString();

                    return "ERROR|Giriş bileti alınamadı, lütfen tekrar deneyin.";
                }).GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                return "ERROR|Cannot connect to authentication server: " + ex.Message;
            }
        }

        /// <summary>
        /// Returns at once with the cached "IsOnline|PingMs|Message", which may come from an
        /// earlier probe.
        /// </summary>
        public string CheckServerStatus()
        {
            var status = ServerStatusService.CheckServer();
            return $"{status.IsOnline}|{status.PingMs}|{status.Message}";
        }

        /// <summary>
        /// Checks the credentials without launching: first the HWID check, then the login post.
        /// Returns "OK|..." or "ERROR|...".
        /// </summary>
        public string Authenticate(string username, string password)
        {
            if (string.IsNullOrWhiteSpace(username) || string.IsNullOrWhiteSpace(password))
                return "ERROR|Lütfen kullanıcı adı ve şifrenizi girin!";

            try
            {
                return Task.Run(async () =>
                {
                    var hwid = HwidManager.GetHwid();

                    // ── HWID Kontrolü (Login'den Önce) ──
                    try
                    {
                        var hwidPayload = JsonSerializer.Serialize(new { username, hwid });
                        var hwidContent = new StringContent(hwidPayload, Encoding.UTF8, "application/json");
                        // The HWID check gets its own 5-second cancellation, separate from the
                        // client's 15-second timeout.
                        using (var ctsHwid = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(5)))
                        {
                            var hwidResp = await _apiClient.PostAsync(await LauncherConfig.UrlAsync("/api/hwid/check"), hwidContent, ctsHwid.Token);
                            var hwidRespText = await hwidResp.Content.ReadAsStringAsync();
                            // Rejection is a non-success status or a raw body containing allowed
                            // false, matched as text with and without a space after the colon.
                            if (!hwidResp.IsSuccessStatusCode || hwidRespText.Contains("\"allowed\": false") || hwidRespText.Contains("\"allowed\":false"))
                            {
                                // This default stays unless the body parses and has a non-null
                                // message field.
                                string msg = "Your device has been banned from the server!";
                                try
                                {
                                    using var doc = JsonDocument.Parse(hwidRespText);
                                    if (doc.RootElement.TryGetProperty("message", out var mProp))
                                        msg = mProp.GetString() ?? msg;
                                }
                                catch { }
                                return $"ERROR|{msg}";
                            }
                        }
                    }
                    catch { }

                    // An exception anywhere in the HWID step, including its 5-second cancellation,
                    // is swallowed and login continues.
                    var payload = JsonSerializer.Serialize(new { username, password, hwid, source = "launcher", launcherVersion = 9 });
                    var content = new StringContent(payload, Encoding.UTF8, "application/json");
                    var response = await _apiClient.PostAsync(await LauncherConfig.UrlAsync("/api/login"), content);

                    // Success depends only on the status code; the body of a successful response
                    // is not read.
                    if (response.IsSuccessStatusCode)
                    {
                        return "OK|Login successful!";
                    }
                    else
                    {
                        try
                        {
                            // If the error body is not JSON or has no message field, the fixed
                            // invalid-credentials text below is returned.
                            var text = await response.Content.ReadAsStringAsync();
                            using var doc = JsonDocument.Parse(text);
                            if (doc.RootElement.TryGetProperty("message", out var messageProp))
                                return $"ERROR|{messageProp.GetString()}";
                        }
                        catch { }
                        return "ERROR|Invalid username or password!";
                    }
                }).GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                return "ERROR|Cannot connect to authentication server: " + ex.Message;
            }
        }

        /// <summary>
        /// Releasing mouse capture and sending a non-client left-button-down on the caption makes
        /// Windows start a window move, as if the title bar had been pressed.
        /// </summary>
        public void DragWindow()
        {
            // Invoke runs synchronously on the UI thread, which owns the window handle and the
            // window state.
            _window.Dispatcher.Invoke(() =>
            {
                try
                {
                    var helper = new System.Windows.Interop.WindowInteropHelper(_window);
                    MainWindow.ReleaseCapture();
                    MainWindow.SendMessage(helper.Handle, MainWindow.WM_NCLBUTTONDOWN, MainWindow.HTCAPTION, 0);
                }
                catch { }
            });
        }

        public void MinimizeWindow()
        {
            _window.Dispatcher.Invoke(() => _window.WindowState = WindowState.Minimized);
        }

        public void CloseWindow()
        {
            // Shutdown is dispatched to the UI thread, because the Application object belongs to
            // it.
            _window.Dispatcher.Invoke(() => Application.Current.Shutdown());
        }

        public void OpenUrl(string url)
        {
            try
            {
                // Güvenlik kontrolü: Sadece http/https protokollerine izin ver
                if (Uri.TryCreate(url, UriKind.Absolute, out Uri? validatedUri))
                {
                    // Any other scheme, a relative URL or a launch failure does nothing and
                    // reports nothing.
                    if (validatedUri.Scheme == Uri.UriSchemeHttp || validatedUri.Scheme == Uri.UriSchemeHttps)
                    {
                        Process.Start(new ProcessStartInfo
                        {
                            FileName = url,
                            UseShellExecute = true
                        });
                    }
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Looks for the config executable in the game directory, then in the launcher's base
        /// directory. The warning shows the last path tried.
        /// </summary>
        public void OpenSettings()
        {
            try
            {
                string gameDir = LauncherConfig.GameDirectory;
                string configExePath = Path.Combine(gameDir, "NtConfig.exe");
                
                if (!File.Exists(configExePath))
                {
                    configExePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "NtConfig.exe");
                }

                if (File.Exists(configExePath))
                {
                    // The working directory is set to the executable's own folder so it runs from
                    // where it was found.
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = configExePath,
                        WorkingDirectory = Path.GetDirectoryName(configExePath) ?? gameDir,
                        UseShellExecute = true
                    });
                }
                else
                {
                    MessageBox.Show("NtConfig.exe bulunamadı!\nAranan konum: " + configExePath, "MelroRen", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
            catch (Exception exception)
            {
                MessageBox.Show("Ayarlar (NtConfig.exe) başlatılamadı: " + exception.Message, "Hata", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Returns at once while the check runs on the thread pool. Calls made while a check is
        /// running are ignored.
        /// </summary>
        public void StartFileCheck()
        {
            if (_isCheckingFiles) return;
            _isCheckingFiles = true;

            Task.Run(async () =>
            {
                try
                {
                    if (_downloadManager == null)
                    {
                        _downloadManager = new FileDownloadManager();
                        _downloadManager.OnProgressChanged += (progress) =>
                        {
                            try
                            {
                                // Serializes on the raising thread, then queues the script call
                                // with BeginInvoke so the download work never waits on the UI.
                                var jsonProgress = JsonSerializer.Serialize(progress);
                                _window.Dispatcher.BeginInvoke(new Action(() =>
                                {
                                    try
                                    {
                                        // CoreWebView2 is null until the web view has initialized,
                                        // and until then the update is dropped.
                                        _window.BrowserControl.CoreWebView2?.ExecuteScriptAsync($"updateDownloadProgress({jsonProgress})");
                                    }
                                    catch { }
                                }));
                            }
                            catch { }
                        };
                    }

                    await _downloadManager.StartUpdateAsync();
                }
                catch (Exception ex)
                {
                    try
                    {
                        // Backslashes and double quotes are replaced and line breaks escaped so the
                        // message can sit inside the JSON literal in the script string.
                        string safeMsg = ex.Message.Replace("\\", "/").Replace("\"", "'").Replace("\r", "\\r").Replace("\n", "\\n");
                        // Reports the failure in the same shape as a progress object, with Status
                        // "error" and the message in CurrentFile.
                        _window.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            try
                            {
                                _window.BrowserControl.CoreWebView2?.ExecuteScriptAsync($"updateDownloadProgress({{\"Status\":\"error\",\"CurrentFile\":\"{safeMsg}\",\"TotalFiles\":0,\"FilesCompleted\":0}})");
                            }
                            catch { }
                        }));
                    }
                    catch { }
                }
                finally
                {
                    // Cleared on both success and failure, so a later call can start a new check.
                    _isCheckingFiles = false;
                }
            });
        }

        public string GetDownloadProgress()
        {
            // The string "null" reads as the JSON null literal when no check has started yet.
            if (_downloadManager == null) return "null";
            return JsonSerializer.Serialize(_downloadManager.GetCurrentProgress());
        }
    }
}
