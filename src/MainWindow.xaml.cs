/*
 * Hosts the launcher's HTML interface in a WPF window backed by WebView2. On load it first runs
 * the self-updater, and if an update script was started it shuts the app down. Otherwise it
 * ensures a desktop shortcut, writes the embedded UI files to the game directory and sets up the
 * WebView2 environment. It then exposes a LauncherBridge object to page script and navigates to
 * the local index.html. Startup milestones, close events and page console output are appended to
 * log files in the game directory, and every write ignores failures.
 */
using Microsoft.Web.WebView2.Core;
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;

namespace FenraTia;

public partial class MainWindow : Window
{
    /// <summary>
    /// ReleaseCapture and SendMessage let a mouse press anywhere on the window act like a press on
    /// a title bar, so Windows runs its native drag loop.
    /// </summary>
    [DllImport("user32.dll")]
    public static extern bool ReleaseCapture();

    [DllImport("user32.dll")]
    public static extern nint SendMessage(nint hWnd, int Msg, nint wParam, nint lParam);

    /// <summary>
    /// Message and hit-test code sent by Window_MouseDown to start that drag.
    /// </summary>
    public const int WM_NCLBUTTONDOWN = 0xA1;
    public const int HTCAPTION = 0x2;

    public MainWindow()
    {
        var bootLog = Path.Combine(LauncherConfig.GameDirectory, "launcher_boot.log");
        try { File.AppendAllText(bootLog, $"[{DateTime.Now:HH:mm:ss}] MainWindow ctor start\n"); } catch {}

        InitializeComponent();
        this.Loaded += MainWindow_Loaded;
        // Closing and Closed write the current stack trace to the boot log, so the log shows which
        // code path closed the window.
        this.Closing += (s, e) => {
            try { File.AppendAllText(bootLog, $"[{DateTime.Now:HH:mm:ss}] MainWindow Closing! Cancel={e.Cancel}\n{Environment.StackTrace}\n"); } catch {}
        };
        this.Closed += (s, e) => {
            try { File.AppendAllText(bootLog, $"[{DateTime.Now:HH:mm:ss}] MainWindow Closed!\n{Environment.StackTrace}\n"); } catch {}
        };

        try { File.AppendAllText(bootLog, $"[{DateTime.Now:HH:mm:ss}] MainWindow ctor end\n"); } catch {}
    }

    private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
    {
        var bootLog = Path.Combine(LauncherConfig.GameDirectory, "launcher_boot.log");
        try { File.AppendAllText(bootLog, $"[{DateTime.Now:HH:mm:ss}] MainWindow_Loaded start\n"); } catch {}
        try { LoadingStatusText.Text = "Checking for updates..."; } catch {}
        // The status callback goes through Dispatcher.Invoke, so it can update the text block from
        // whatever thread calls it.
        if (await LauncherUpdater.TryUpdateAsync(msg =>
            Dispatcher.Invoke(() => { try { LoadingStatusText.Text = msg; } catch { } })))
        {
            // True means the update script is already running and will kill and replace this exe.
            // The app therefore exits and skips the shortcut and browser setup.
            Application.Current.Shutdown();
            return;
        }

        try { LoadingStatusText.Text = "Starting launcher..."; } catch { }
        EnsureDesktopShortcut();
        await InitializeBrowserAsync();

        try { File.AppendAllText(bootLog, $"[{DateTime.Now:HH:mm:ss}] MainWindow_Loaded end\n"); } catch {}
    }

    private void NativeCloseButton_Click(object sender, RoutedEventArgs e)
    {
        Application.Current.Shutdown();
    }

    /// <summary>
    /// Creates the shortcut once, through late-bound dynamic calls on the WScript.Shell COM object.
    /// An existing shortcut is never overwritten, and a missing exe or any COM failure simply
    /// leaves no shortcut.
    /// </summary>
    private void EnsureDesktopShortcut()
    {
        try
        {
            var lnkPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "MelroRen.lnk");
            var exePath = Environment.ProcessPath ?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "FenraTia.exe");
            if (!File.Exists(lnkPath) && File.Exists(exePath))
            {
                var wshType = Type.GetTypeFromProgID("WScript.Shell");
                if (wshType != null)
                {
                    dynamic? wsh = Activator.CreateInstance(wshType);
                    if (wsh != null)
                    {
                        dynamic sc = wsh.CreateShortcut(lnkPath);
                        sc.TargetPath = exePath;
                        sc.WorkingDirectory = Path.GetDirectoryName(exePath);
                        sc.Description = "MelroRen MMORPG Launcher";
                        sc.Save();
                    }
                }
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Order matters here. UI files and the loader DLL are written before the environment is
    /// created. Settings, logging, the host object and the handlers are attached only after
    /// EnsureCoreWebView2Async, because CoreWebView2 is available only from then on.
    /// </summary>
    private async System.Threading.Tasks.Task InitializeBrowserAsync()
    {
        try
        {
            var targetUiDir = Path.Combine(LauncherConfig.GameDirectory, "ui");
            Directory.CreateDirectory(targetUiDir);
            ExtractEmbeddedUiResources(targetUiDir);

            var userDataFolder = Path.Combine(LauncherConfig.GameDirectory, "WebView2Data");
            Directory.CreateDirectory(userDataFolder);

            // A null browser folder selects the installed WebView2 runtime. Profile data such as
            // cache and storage lives under the game directory.
            var env = await CoreWebView2Environment.CreateAsync(null, userDataFolder);
            await BrowserControl.EnsureCoreWebView2Async(env);

            BrowserControl.CoreWebView2.Settings.IsZoomControlEnabled = false;
            BrowserControl.CoreWebView2.Settings.AreBrowserAcceleratorKeysEnabled = false;
            BrowserControl.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;

            var jsLogPath = Path.Combine(LauncherConfig.GameDirectory, "js_console.log");
            BrowserControl.CoreWebView2.Settings.AreDevToolsEnabled = true;
            // Console calls from page script arrive as Runtime.consoleAPICalled events, and their
            // raw JSON payload is appended to js_console.log. The Runtime.enable call below is
            // what makes that domain emit those events.
            BrowserControl.CoreWebView2.GetDevToolsProtocolEventReceiver("Runtime.consoleAPICalled").DevToolsProtocolEventReceived += (s, args) =>
            {
                try { File.AppendAllText(jsLogPath, $"[{DateTime.Now:HH:mm:ss}] {args.ParameterObjectAsJson}\n"); } catch { }
            };
            await BrowserControl.CoreWebView2.CallDevToolsProtocolMethodAsync("Runtime.enable", "{}");

            // Page script reaches the LauncherBridge instance under the name nativeBridge through
            // the WebView2 host-objects API.
            BrowserControl.CoreWebView2.AddHostObjectToScript("nativeBridge", new LauncherBridge(this));

            // Every popup request is cancelled. Only absolute http or https targets are opened, in
            // the default browser through the shell, so other schemes never launch anything.
            BrowserControl.CoreWebView2.NewWindowRequested += (s, args) =>
            {
                args.Handled = true;
                try
                {
                    if (Uri.TryCreate(args.Uri, UriKind.Absolute, out var target) &&
                        (target.Scheme == Uri.UriSchemeHttp || target.Scheme == Uri.UriSchemeHttps))
                    {
                        Process.Start(new ProcessStartInfo
                        {
                            FileName = target.AbsoluteUri,
                            UseShellExecute = true
                        });
                    }
                }
                catch { }
            };

            // NavigationCompleted fires on both success and failure, so the loading overlay hides
            // after the first navigation either way. BeginInvoke queues the change on the UI
            // thread.
            BrowserControl.NavigationCompleted += (s, args) =>
            {
                Dispatcher.BeginInvoke(() =>
                {
                    try { LoadingOverlay.Visibility = Visibility.Collapsed; } catch { }
                });
            };

            // The copy extracted into the game directory wins, and the ui folder beside the exe is
            // the fallback. If neither exists, no navigation happens and the overlay stays
            // visible.
            var panelPath = Path.Combine(targetUiDir, "index.html");
            if (!File.Exists(panelPath))
            {
                panelPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ui", "index.html");
            }

            if (File.Exists(panelPath))
            {
                // The ticks query string gives each launch a fresh URL, so a cached page is not
                // reused.
                BrowserControl.CoreWebView2.Navigate(new Uri(panelPath).AbsoluteUri + "?v=" + DateTime.UtcNow.Ticks);
            }
        }
        catch (Exception ex)
        {
            // Any failure during setup lands here, not only a missing runtime. The Turkish message
            // shows the error and offers to open the runtime download page in the default browser.
            var result = MessageBox.Show(
                "Launcher başlatılırken Microsoft Edge WebView2 bileşeni açılamadı veya bilgisayarınızda eksik.\n\n" +
                "Hata: " + ex.Message + "\n\n" +
                "Microsoft resmi indirme sayfasından WebView2 Runtime yüklemek ister misiniz?",
                "MelroRen Launcher",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);

            if (result == MessageBoxResult.Yes)
            {
                try
                {
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = "https://go.microsoft.com/fwlink/p/?LinkId=2124703",
                        UseShellExecute = true
                    });
                }
                catch
                {
                }
            }
        }
    }

    /// <summary>
    /// The loader DLL resource is written beside the exe and into the ui folder, but only where no
    /// copy exists yet. UI resources are always overwritten, so each launch refreshes them from the
    /// assembly.
    /// </summary>
    private void ExtractEmbeddedUiResources(string targetDir)
    {
        try
        {
            var assembly = System.Reflection.Assembly.GetExecutingAssembly();
            var resourceNames = assembly.GetManifestResourceNames();

            var sideLoaderPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "WebView2Loader.dll");
            var targetLoaderPath = Path.Combine(targetDir, "WebView2Loader.dll");
            using var loaderStream = assembly.GetManifestResourceStream("FenraTia.WebView2Loader.dll");
            if (loaderStream != null)
            {
                var loaderBytes = new byte[loaderStream.Length];
                loaderStream.Read(loaderBytes, 0, loaderBytes.Length);
                try { if (!File.Exists(sideLoaderPath)) File.WriteAllBytes(sideLoaderPath, loaderBytes); } catch { }
                try { if (!File.Exists(targetLoaderPath)) File.WriteAllBytes(targetLoaderPath, loaderBytes); } catch { }
            }

            foreach (var resourceName in resourceNames)
            {
                if (resourceName.Contains(".ui."))
                {
                    // Manifest names flatten folders into dots, so everything after the first
                    // ".ui." becomes the file name. For example, "X.ui.index.html" becomes
                    // "index.html", and nested folders end up as dotted names in targetDir.
                    var relativePath = resourceName.Substring(resourceName.IndexOf(".ui.") + 4);
                    var destinationPath = Path.Combine(targetDir, relativePath);
                    try
                    {
                        using (var stream = assembly.GetManifestResourceStream(resourceName))
                        {
                            if (stream != null)
                            {
                                using (var fileStream = new FileStream(destinationPath, FileMode.Create, FileAccess.Write))
                                {
                                    stream.CopyTo(fileStream);
                                }
                            }
                        }
                    }
                    catch { }
                }
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Only left presses start a drag. ReleaseCapture first drops WPF's mouse capture, so the
    /// window manager can run its move loop.
    /// </summary>
    private void Window_MouseDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton == MouseButton.Left)
        {
            try
            {
                var helper = new WindowInteropHelper(this);
                ReleaseCapture();
                SendMessage(helper.Handle, WM_NCLBUTTONDOWN, HTCAPTION, 0);
            }
            catch
            {
            }
        }
    }
}
