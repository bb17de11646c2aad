/*
 * Shows the local service's web console in an embedded WebView2 inside a single form, with a
 * status overlay covering it until the console page has loaded. Startup runs in a fixed order. The
 * Shown event calls StartAsync, which builds a WebView2 environment. OnCoreInitialized then locks
 * down the browser settings and starts a one-second timer, whose ticks check the health
 * endpoint on a worker thread and navigate once it answers. A successful navigation hides the
 * overlay and, when probeMs is positive, runs a script-based self-check that prints a report, sets
 * ProbeExitCode and closes the window. Window geometry is read from a semicolon-separated file
 * before the form shows and written back when it closes.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Net;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace ZenriVik.Desktop
{
    /// <summary>
    /// The whole desktop surface: one window, one WebView2 onto the local console, with a small
    /// status overlay while the service and WebView2 come up. The browser is a control the shell
    /// owns: no address bar, no refresh, no devtools, new windows open in the default browser.
    /// </summary>
    internal sealed class MainWindow : Form
    {
        /// <summary>
        /// Trailing slashes are trimmed, so appending route or "/api/health" never produces a
        /// double slash.
        /// </summary>
        private readonly string baseUrl;
        /// <summary>
        /// Null or empty falls back to "/web". The value is concatenated directly after baseUrl, so
        /// it is expected to begin with a slash.
        /// </summary>
        private readonly string route;
        private readonly string iconDir;
        /// <summary>
        /// Only compared with zero here: a positive value turns on the self-check after a
        /// successful navigation.
        /// </summary>
        private readonly int probeMs;

        private readonly Microsoft.Web.WebView2.WinForms.WebView2 view;
        private readonly Panel overlay;
        private readonly Label overlayTitle;
        private readonly Label overlayBody;
        private readonly Button overlayAction;
        /// <summary>
        /// A Windows Forms timer ticks on the UI thread, so OnPoll can touch controls directly;
        /// only the health request runs elsewhere.
        /// </summary>
        private readonly Timer pollTimer;

        /// <summary>
        /// Counts timer ticks since polling last started and is reset to 0 on every start, so the
        /// countdown and the 180-second limit begin afresh.
        /// </summary>
        private int elapsedSeconds;
        /// <summary>
        /// Set only after WebView2 initialization succeeds; Retry uses it to choose between
        /// rebuilding the environment and merely polling again.
        /// </summary>
        private bool coreReady;
        /// <summary>
        /// Once true, UpdateWaiting stops rewriting the overlay, so a late tick cannot cover the
        /// loaded console.
        /// </summary>
        private bool navigated;
        private string probeReport;
        /// <summary>
        /// True while a health check started by OnPoll has not reported back.
        /// </summary>
        private bool checking;

        /// <summary>
        /// Stays 0 unless the self-check catches an exception, which sets it to 1.
        /// </summary>
        public int ProbeExitCode { get; private set; }

        public MainWindow(string baseUrl, string route, string iconDir, int probeMs)
        {
            // baseUrl must not be null, because TrimEnd is called on it directly.
            this.baseUrl = baseUrl.TrimEnd('/');
            this.route = string.IsNullOrEmpty(route) ? "/web" : route;
            this.iconDir = iconDir;
            this.probeMs = probeMs;

            Text = "ZenriVik";
            StartPosition = FormStartPosition.CenterScreen;
            MinimumSize = new Size(940, 620);
            BackColor = Color.White;
            Font = new Font("Segoe UI", 9f);
            ApplyIcon();
            // Runs after MinimumSize is set, because the saved size is clamped against it.
            LoadWindowBounds();

            view = new Microsoft.Web.WebView2.WinForms.WebView2();
            view.Dock = DockStyle.Fill;
            view.DefaultBackgroundColor = Color.White;
            // Subscribed before StartAsync can call EnsureCoreWebView2Async, so the completion
            // event cannot be missed.
            view.CoreWebView2InitializationCompleted += OnCoreInitialized;
            Controls.Add(view);

            overlayTitle = new Label();
            overlayTitle.AutoSize = false;
            overlayTitle.Dock = DockStyle.Top;
            overlayTitle.Height = 46;
            overlayTitle.TextAlign = ContentAlignment.MiddleCenter;
            overlayTitle.Font = new Font("Segoe UI", 15f, FontStyle.Regular);
            overlayTitle.ForeColor = Color.FromArgb(24, 32, 44);

            overlayBody = new Label();
            overlayBody.AutoSize = false;
            overlayBody.Dock = DockStyle.Fill;
            overlayBody.TextAlign = ContentAlignment.MiddleCenter;
            overlayBody.Font = new Font("Segoe UI", 9.5f);
            overlayBody.ForeColor = Color.FromArgb(96, 108, 124);

            overlayAction = new Button();
            overlayAction.Text = "Reîncearcă";
            overlayAction.AutoSize = false;
            overlayAction.Size = new Size(170, 34);
            overlayAction.Visible = false;
            overlayAction.FlatStyle = FlatStyle.System;
            overlayAction.Click += delegate { Retry(); };

            Panel actionHost = new Panel();
            actionHost.Dock = DockStyle.Bottom;
            actionHost.Height = 92;
            overlayAction.Anchor = AnchorStyles.None;
            actionHost.Controls.Add(overlayAction);
            actionHost.Resize += delegate
            {
                // Centres the button horizontally and sets it 10 px above vertical centre, never
                // closer than 8 px to the top. With the 92 px strip and the 34 px button, y = (92
                // - 34) / 2 - 10 = 19; at width 1180, x = (1180 - 170) / 2 = 505.
                overlayAction.Location = new Point(
                    Math.Max(0, (actionHost.Width - overlayAction.Width) / 2),
                    Math.Max(8, (actionHost.Height - overlayAction.Height) / 2 - 10));
            };

            overlay = new Panel();
            overlay.Dock = DockStyle.Fill;
            overlay.BackColor = Color.White;
            // Docked controls are laid out from the last added to the first. The Fill body is
            // added first, so it takes only the space left by the title and the button strip.
            overlay.Controls.Add(overlayBody);
            overlay.Controls.Add(actionHost);
            overlay.Controls.Add(overlayTitle);
            Controls.Add(overlay);
            // Both the view and the overlay fill the form; bringing the overlay to the front hides
            // the view until HideOverlay runs.
            overlay.BringToFront();

            pollTimer = new Timer();
            pollTimer.Interval = 1000;
            // The timer is created stopped; only OnCoreInitialized and Retry start it.
            pollTimer.Tick += delegate { OnPoll(); };

            ShowOverlay("Se pornește ZenriVik…", "Pregătesc fereastra aplicației.", false);
            // Initialization waits for Shown, so the window handle exists when SafeInvoke later
            // checks IsHandleCreated.
            Shown += delegate { StartAsync(); };
            FormClosed += delegate { SaveBounds(); };
        }

        /// <summary>
        /// Tries an icon file in iconDir first, then the executable's associated icon. Any failure,
        /// including a null iconDir making Path.Combine throw, falls through and leaves the default
        /// icon.
        /// </summary>
        private void ApplyIcon()
        {
            try
            {
                string candidate = Path.Combine(iconDir, "zenrivik.ico");
                if (File.Exists(candidate))
                {
                    Icon = new Icon(candidate);
                    return;
                }
            }
            catch (Exception) { }
            try
            {
                Icon assoc = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
                if (assoc != null) Icon = assoc;
            }
            catch (Exception) { }
        }

        private string BoundsPath()
        {
            string basePath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            // Falls back to the temp folder when the local application data path comes back empty.
            if (string.IsNullOrEmpty(basePath)) basePath = Path.GetTempPath();
            return Path.Combine(basePath, "ZenriVik", "window.txt");
        }

        /// <summary>
        /// Expects "width;height;x;y" with an optional fifth field for the maximized state. A
        /// missing file, fewer than four fields or any exception leaves the size at 1180x780 and
        /// the window centred.
        /// </summary>
        private void LoadWindowBounds()
        {
            try
            {
                string path = BoundsPath();
                if (!File.Exists(path))
                {
                    Size = new Size(1180, 780);
                    return;
                }
                var parts = File.ReadAllText(path).Split(';');
                if (parts.Length < 4)
                {
                    Size = new Size(1180, 780);
                    return;
                }
                int width, height;
                if (!int.TryParse(parts[0], out width)) width = 1180;
                if (!int.TryParse(parts[1], out height)) height = 780;
                // Clamps to the minimum size: for example, "800;500;..." yields 940x620.
                if (width < MinimumSize.Width) width = MinimumSize.Width;
                if (height < MinimumSize.Height) height = MinimumSize.Height;
                Size = new Size(width, height);

                int x, y;
                if (int.TryParse(parts[2], out x) && int.TryParse(parts[3], out y))
                {
                    // The overlap test uses the clamped size. If no screen's working area
                    // intersects the rectangle, for example after a monitor is removed,
                    // StartPosition stays CenterScreen.
                    var rect = new Rectangle(x, y, width, height);
                    bool visible = false;
                    foreach (var screen in Screen.AllScreens)
                    {
                        if (screen.WorkingArea.IntersectsWith(rect)) { visible = true; break; }
                    }
                    if (visible)
                    {
                        StartPosition = FormStartPosition.Manual;
                        Location = new Point(x, y);
                    }
                }
                // Only a fifth field that trims to exactly "1" maximizes the window.
                if (parts.Length > 4 && parts[4].Trim() == "1")
                    WindowState = FormWindowState.Maximized;
            }
            catch (Exception)
            {
                Size = new Size(1180, 780);
            }
        }

        private void SaveBounds()
        {
            try
            {
                // When maximized or minimized, RestoreBounds supplies the normal geometry, so the
                // next launch restores a sensible size; the maximized state is saved as a separate
                // flag.
                Rectangle normal = WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
                string path = BoundsPath();
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, string.Format(CultureInfo.InvariantCulture, "{0};{1};{2};{3};{4}",
                    normal.Width, normal.Height, normal.X, normal.Y,
                    WindowState == FormWindowState.Maximized ? 1 : 0));
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Every state change goes through here. The overlay is re-shown and raised each time,
        /// because a successful navigation hides it.
        /// </summary>
        private void ShowOverlay(string title, string body, bool showAction)
        {
            overlayTitle.Text = title;
            overlayBody.Text = body;
            overlayAction.Visible = showAction;
            // Resets the caption and the click that ShowRuntimeMissing replaces.
            if (showAction)
            {
                overlayAction.Text = "Reîncearcă";
                overlayAction.Click -= OpenInBrowserClick;
            }
            overlay.Visible = true;
            overlay.BringToFront();
        }

        private void HideOverlay()
        {
            overlay.Visible = false;
        }

        /// <summary>
        /// Before the core is ready, Retry rebuilds the whole environment. Afterwards it restarts
        /// polling from zero, so the next tick repeats the health check, and the console counts as
        /// not loaded until it navigates again.
        /// </summary>
        private void Retry()
        {
            if (!coreReady)
            {
                StartAsync();
                return;
            }
            elapsedSeconds = 0;
            navigated = false;
            ShowOverlay("Se conectează la serviciul ZenriVik…", "Aștept ca serviciul să răspundă.", false);
            pollTimer.Start();
        }

        /// <summary>
        /// WebView2 needs an environment with a writable user-data folder; the shared runtime
        /// otherwise tries to create one next to the executable, which fails under Program Files.
        /// </summary>
        private async void StartAsync()
        {
            string browserVersion = RuntimeCheck.BrowserVersion();
            // A null browser version shows the missing-runtime screen without attempting to create
            // an environment.
            if (browserVersion == null)
            {
                ShowRuntimeMissing();
                return;
            }
            ShowOverlay("Se pornește ZenriVik…", "Pregătesc fereastra aplicației.", false);
            try
            {
                string folder = RuntimeCheck.UserDataFolder();
                Directory.CreateDirectory(folder);
                // An explicit user-data folder is passed; the browser folder and options are left
                // at their defaults.
                CoreWebView2Environment env = await CoreWebView2Environment.CreateAsync(null, folder, null);
                // On success the result arrives through OnCoreInitialized; an exception here
                // leaves a retry overlay.
                await view.EnsureCoreWebView2Async(env);
            }
            catch (Exception ex)
            {
                ShowOverlay("Fereastra nu a putut porni", "Motorul de randare nu a putut fi inițializat: " + ex.Message, true);
            }
        }

        private void OnCoreInitialized(object sender, CoreWebView2InitializationCompletedEventArgs e)
        {
            if (!e.IsSuccess || view.CoreWebView2 == null)
            {
                ShowOverlay("Fereastra nu a putut porni",
                    e.InitializationException != null
                        ? "Motorul de randare a raportat: " + e.InitializationException.Message
                        : "Motorul de randare nu a fost disponibil.",
                    true);
                return;
            }
            // Set only on success, so Retry keeps rebuilding the environment until initialization
            // works.
            coreReady = true;

            CoreWebView2Settings settings = view.CoreWebView2.Settings;
            settings.AreDevToolsEnabled = false;
            settings.AreDefaultContextMenusEnabled = false;
            settings.IsStatusBarEnabled = false;
            settings.IsZoomControlEnabled = false;
            // With accelerator keys off, browser shortcuts such as reload or find do nothing
            // inside the view.
            settings.AreBrowserAcceleratorKeysEnabled = false;

            view.CoreWebView2.NewWindowRequested += delegate(object s, CoreWebView2NewWindowRequestedEventArgs args)
            {
                // Marking the request handled suppresses the popup; OpenExternal passes only http
                // and https URLs to the default browser.
                args.Handled = true;
                OpenExternal(args.Uri);
            };
            view.CoreWebView2.NavigationCompleted += OnNavigationCompleted;

            // The counter is reset so the countdown starts afresh.
            elapsedSeconds = 0;
            ShowOverlay("Se conectează la serviciul ZenriVik…", "Aștept ca serviciul să răspundă.", false);
            pollTimer.Start();
        }

        private void OnNavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            // A failed load shows a retry button. Because the core is ready by then, retrying
            // re-polls and navigates again.
            if (!e.IsSuccess)
            {
                ShowOverlay("Consola nu s-a încărcat",
                    "Fișierele interfeței nu au putut fi citite. Verifică jurnalul serviciului.", true);
                return;
            }
            navigated = true;
            HideOverlay();

            // The self-check runs only after a successful navigation and closes the window when
            // done.
            if (probeMs > 0)
            {
                FinishProbe();
            }
        }

        private void OnPoll()
        {
            elapsedSeconds++;
            // A tick starts a health check when none is running, so the blocking request of up to
            // 4 s stays off the UI thread and at most one is in flight. Ticks in between just
            // advance the countdown until Navigate stops the timer or the limit is reached.
            if (!checking)
            {
                checking = true;
                Task<bool> health = Task.Run(delegate { return Healthy(); });
                health.ContinueWith(delegate(Task<bool> task)
                {
                    // A faulted or cancelled task counts as unhealthy; the continuation returns to
                    // the UI thread through SafeInvoke.
                    bool ok = task.Status == TaskStatus.RanToCompletion && task.Result;
                    SafeInvoke(delegate
                    {
                        checking = false;
                        if (ok) Navigate();
                        else UpdateWaiting();
                    });
                });
                return;
            }
            UpdateWaiting();
        }

        private void UpdateWaiting()
        {
            if (navigated) return;
            // Ticks come about once a second, so above 180 the timer stops and a retry screen
            // appears.
            if (elapsedSeconds > 180)
            {
                pollTimer.Stop();
                ShowOverlay("Serviciul nu răspunde",
                    "ZenriVik nu a răspuns în 3 minute. Verifică dacă serviciul \"ZenriVik\" rulează.", true);
                return;
            }
            // The hint changes at 20 s; at tick 25 the title reads "(25s)" with the longer startup
            // message.
            string hint = elapsedSeconds < 20
                ? "Aștept ca serviciul să răspundă."
                : "Încarc motoarele de scanare. Prima pornire durează mai mult.";
            ShowOverlay(string.Format(CultureInfo.InvariantCulture, "Se conectează la serviciul ZenriVik… ({0}s)", elapsedSeconds), hint, false);
        }

        private void Navigate()
        {
            // Stopped first, so no further tick rewrites the overlay while the page loads.
            pollTimer.Stop();
            if (view.CoreWebView2 == null) return;
            try
            {
                view.CoreWebView2.Navigate(baseUrl + route);
            }
            catch (Exception ex)
            {
                ShowOverlay("Consola nu s-a încărcat", ex.Message, true);
            }
        }

        /// <summary>
        /// Plain GET against the console's health endpoint, without a proxy.
        /// </summary>
        private bool Healthy()
        {
            try
            {
                // A non-2xx status and any error both return false. GetResponse throws for error
                // statuses, and the catch turns that into false.
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(baseUrl + "/api/health");
                request.Method = "GET";
                request.Timeout = 4000;
                request.ReadWriteTimeout = 4000;
                // With no proxy set, the request to the local service is not sent through a
                // system-configured proxy.
                request.Proxy = null;
                using (var response = (HttpWebResponse)request.GetResponse())
                {
                    return (int)response.StatusCode >= 200 && (int)response.StatusCode < 300;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        private void SafeInvoke(MethodInvoker action)
        {
            try
            {
                // Results that arrive after the form is disposed, or before it has a handle, are
                // dropped. BeginInvoke queues the action without blocking the worker thread, and
                // exceptions from a form that is closing are swallowed.
                if (IsDisposed || !IsHandleCreated) return;
                if (InvokeRequired) BeginInvoke(action);
                else action();
            }
            catch (Exception)
            {
            }
        }

        private void ShowRuntimeMissing()
        {
            ShowOverlay("Motorul de randare lipsește",
                "Componenta WebView2 Runtime de la Microsoft nu este instalată.\n"
                + "Instaleaz-o din windowsupdate.microsoft.com și pornește ZenriVik din nou.", true);
            overlayAction.Text = "Deschide în browser";
            // ShowOverlay has just removed the handler, so this keeps a single subscription however
            // often this screen is shown.
            overlayAction.Click += OpenInBrowserClick;
        }

        private void OpenInBrowserClick(object sender, EventArgs e)
        {
            // Always opens "/web", not the configured route.
            OpenExternal(baseUrl + "/web");
        }

        /// <summary>Opens an http(s) URL in the default browser; anything else is ignored.</summary>
        private static void OpenExternal(string url)
        {
            Uri uri;
            // Relative URLs and any scheme other than http or https are dropped.
            if (!Uri.TryCreate(url, UriKind.Absolute, out uri)
                || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)) return;
            try
            {
                // UseShellExecute hands the URL to the shell so the default browser opens it; a
                // failure is ignored.
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch (Exception) { }
        }

        private void FinishProbe()
        {
            // A one-shot timer gives the page 1.2 s after navigation before it is inspected.
            Timer capture = new Timer();
            capture.Interval = 1200;
            capture.Tick += async delegate
            {
                // The timer is stopped and disposed on its first tick, so the check runs only
                // once.
                capture.Stop();
                capture.Dispose();
                try
                {
                    // ExecuteScriptAsync returns JSON text, so the counts appear as numbers and
                    // the title keeps its surrounding quotes in the report.
                    string text = await view.CoreWebView2.ExecuteScriptAsync(
                        "(document.body && document.body.innerText) ? document.body.innerText.length : 0");
                    string shell = await view.CoreWebView2.ExecuteScriptAsync(
                        "String(!!document.querySelector('main, #app, .app, [data-page]'))");
                    string title = await view.CoreWebView2.ExecuteScriptAsync("document.title");
                    probeReport = string.Format(CultureInfo.InvariantCulture,
                        "desktop probe ok: title={0} text={1} shell={2} browser={3}",
                        title, text, shell, RuntimeCheck.BrowserVersion());
                    ProbeExitCode = 0;
                }
                catch (Exception ex)
                {
                    probeReport = "desktop probe failed: " + ex.GetType().Name + ": " + ex.Message;
                    ProbeExitCode = 1;
                }
                // ProbeExitCode is set before the report is printed, flushed to standard output
                // and the window closed.
                Console.WriteLine(probeReport);
                Console.Out.Flush();
                Close();
            };
            capture.Start();
        }
    }
}
