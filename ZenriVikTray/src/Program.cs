/*
 * Runs a tray icon that polls a local HTTP service and reflects what it reports, using a menu, a
 * tooltip, an icon that changes with state, and balloon or window alerts. Main reads the
 * command-line options, makes sure only one normal instance runs, and then either runs a message
 * loop or does a single probe poll. TrayApplication owns all UI state: a Windows Forms timer calls
 * Poll, which reads three endpoints, updates the texts and icon, and hands any new notices to
 * Show. Menu actions post commands or open the desktop console, and after a command changes the
 * service they call Poll again.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Timer = System.Windows.Forms.Timer;

namespace ZenriVik.Tray
{
    internal static class Program
    {
        /// <summary>
        /// The shcore export may be missing on older Windows, where calling it throws and Main
        /// falls back to the older user32 call.
        /// </summary>
        [DllImport("shcore.dll")]
        private static extern int SetProcessDpiAwareness(int value);

        [DllImport("user32.dll")]
        private static extern bool SetProcessDPIAware();

        [STAThread]
        private static int Main(string[] args)
        {
            // Defaults used when the matching option is absent. The icon folder defaults to the
            // executable's own directory.
            string url = "http://127.0.0.1:4711";
            string iconDir = AppDomain.CurrentDomain.BaseDirectory;
            int probeMs = 0;
            // An option missing its value is skipped. An unparsable --probe value leaves probeMs
            // at 0, so the program runs the normal tray instead of a probe.
            for (int i = 0; i < args.Length; i++)
            {
                switch (args[i])
                {
                    case "--url":
                        if (i + 1 >= args.Length) continue;
                        url = args[++i];
                        break;
                    case "--icon":
                        if (i + 1 >= args.Length) continue;
                        iconDir = args[++i];
                        break;
                    case "--probe":
                        if (i + 1 < args.Length) int.TryParse(args[++i], out probeMs);
                        break;
                }
            }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // DPI awareness must be set before any window or icon is created. Passing 2 asks for
            // per-monitor awareness.
            try { SetProcessDpiAwareness(2); } catch (Exception) {
                try { SetProcessDPIAware(); } catch (Exception) { }
            }

            // Only normal runs take the named mutex, so a probe can run alongside a tray that is
            // already open.
            Mutex guard = null;
            if (probeMs == 0)
            {
                try
                {
                    guard = new Mutex(false, "Local\\ZenriVik.Tray");
                    bool owns;
                    try
                    {
                        // A zero timeout checks ownership without blocking. A second launch sees
                        // false and exits with code 0.
                        owns = guard.WaitOne(0);
                    }
                    catch (AbandonedMutexException)
                    {
                        // An abandoned mutex means the previous owner ended without releasing it,
                        // and this thread now owns it.
                        owns = true;
                    }
                    if (!owns)
                    {
                        guard.Dispose();
                        return 0;
                    }
                }
                catch (Exception)
                {
                    guard = null; /* prefer running over refusing to start */
                }
            }

            try
            {
                // The using block disposes the tray after the message loop ends or after the probe
                // returns, and the finally block then releases the mutex on the same thread that
                // took it.
                using (TrayApplication tray = new TrayApplication(url, iconDir))
                {
                    if (probeMs > 0) return tray.RunProbe(probeMs);
                    tray.Run();
                }
                return 0;
            }
            finally
            {
                if (guard != null)
                {
                    // ReleaseMutex throws ApplicationException when the calling thread does not
                    // own the mutex. That case is ignored so the handle is still disposed.
                    try { guard.ReleaseMutex(); } catch (ApplicationException) { }
                    guard.Dispose();
                }
            }
        }

        /// <summary>
        /// Four seconds between service polls, which gives the timer interval of 4000 ms.
        /// </summary>
        private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(4);

        /// <summary>
        /// Holds the tray UI and mirrors the service state. Every member runs on the UI thread,
        /// except the HTTP calls that are pushed to Task.Run.
        /// </summary>
        private sealed class TrayApplication : IDisposable
        {
            private readonly ApiClient api;
            private readonly string iconDir;
            private readonly NotifyIcon icon;
            private readonly Timer timer;
            private readonly ToolStripMenuItem statusItem;
            private readonly ToolStripMenuItem threatsItem;
            private readonly ToolStripMenuItem watchItem;
            /// <summary>
            /// The Icon currently shown and the file name it came from. SetState compares against
            /// the name to avoid reloading the same icon.
            /// </summary>
            private Icon currentIcon;
            private string currentIconName;
            /// <summary>
            /// Set by a failed Poll and cleared by a successful one. RunProbe reads it to choose
            /// its exit code.
            /// </summary>
            private string lastError;
            /// <summary>
            /// Chooses whether the toggle item posts stop or start. It starts as true, so a click
            /// before the first successful poll posts stop.
            /// </summary>
            private bool protectionOn = true;
            private int lastThreatCount = -1;
            /// <summary>
            /// Notice ids already handled, so each notice pops up at most once.
            /// </summary>
            private readonly HashSet<string> announced = new HashSet<string>();
            /// <summary>
            /// While true, notices are recorded without being shown. Only a notices response that
            /// was read successfully clears it.
            /// </summary>
            private bool firstPoll = true;
            /// <summary>
            /// The single critical-alert window that is open, if any. A new critical notice
            /// replaces it.
            /// </summary>
            private AlertWindow alertWindow;
            /// <summary>
            /// Tracks whether polls succeed. Poll shows a balloon only when one of its Record calls
            /// returns true.
            /// </summary>
            private readonly ServiceLiveness liveness = new ServiceLiveness();

            /// <summary>
            /// Builds the menu and the icon, starts the regular timer, and schedules a first poll
            /// after 1.5 s, so the status appears before the first four-second tick.
            /// </summary>
            public TrayApplication(string url, string iconDir)
            {
                api = new ApiClient(url);
                this.iconDir = iconDir;

                statusItem = new ToolStripMenuItem("Se conectează…") { Enabled = false };
                threatsItem = new ToolStripMenuItem("Amenințări: —") { Enabled = false };
                watchItem = new ToolStripMenuItem("Protecție în timp real: —");
                ToolStripMenuItem scanFileItem = new ToolStripMenuItem("Scanează un fișier…", null, OnScanFile);
                ToolStripMenuItem scanFolderItem = new ToolStripMenuItem("Scanează un folder…", null, OnScanFolder);
                ToolStripMenuItem noticesItem = new ToolStripMenuItem("Notificări", null, OnShowNotices);
                ToolStripMenuItem consoleItem = new ToolStripMenuItem("Deschide consola", null, OnOpenConsole);
                ToolStripMenuItem quarantineItem = new ToolStripMenuItem("Vezi carantina", null, OnOpenQuarantine);
                ToolStripMenuItem exitItem = new ToolStripMenuItem("Ieși", null, OnExit);

                ContextMenuStrip menu = new ContextMenuStrip();
                menu.Items.Add(statusItem);
                menu.Items.Add(threatsItem);
                menu.Items.Add(watchItem);
                menu.Items.Add(new ToolStripSeparator());
                menu.Items.Add(scanFileItem);
                menu.Items.Add(scanFolderItem);
                menu.Items.Add(noticesItem);
                menu.Items.Add(consoleItem);
                menu.Items.Add(quarantineItem);
                menu.Items.Add(new ToolStripSeparator());
                menu.Items.Add(exitItem);

                // The HTTP post runs on a worker thread. The await resumes on the UI thread, so
                // Poll can update the menu directly.
                watchItem.Click += async delegate
                {
                    try
                    {
                        if (protectionOn)
                        {
                            await System.Threading.Tasks.Task.Run(delegate { return api.Post("/api/watch/stop", null); });
                        }
                        else
                        {
                            await System.Threading.Tasks.Task.Run(delegate { return api.Post("/api/watch/start", null); });
                        }
                        // Refreshes at once so the toggle label and the icon follow the new state
                        // without waiting for the next tick.
                        Poll();
                    }
                    catch (Exception ex) { Notify("ZenriVik", "Nu am putut schimba protecția: " + ex.Message, ToolTipIcon.Error); }
                };

                icon = new NotifyIcon
                {
                    ContextMenuStrip = menu,
                    Visible = true,
                    Text = "ZenriVik"
                };
                icon.DoubleClick += OnOpenConsole;

                /* assume the healthy state until the first poll proves otherwise */
                SetState("zenrivik");

                // Windows Forms timers raise Tick on the UI thread, so Poll never races other UI
                // code.
                timer = new Timer { Interval = (int)PollInterval.TotalMilliseconds };
                timer.Tick += delegate { Poll(); };
                timer.Start();

                /* give the service a moment to come up before the first poll */
                Timer warmup = new Timer { Interval = 1500 };
                // A one-shot timer that stops and disposes itself on its first tick.
                warmup.Tick += delegate
                {
                    warmup.Stop();
                    warmup.Dispose();
                    Poll();
                };
                warmup.Start();
            }

            /// <summary>
            /// Blocks in the message loop until Application.Exit is called from the exit menu item.
            /// </summary>
            public void Run()
            {
                Application.Run();
            }

            /// <summary>
            /// Does one synchronous poll without a message loop. It returns 1 and writes the error
            /// when the poll failed. Otherwise it prints the status and keeps the process and icon
            /// alive for probeMs milliseconds, then returns 0. Timers do not tick during the wait.
            /// </summary>
            public int RunProbe(int probeMs)
            {
                Poll();
                if (lastError != null)
                {
                    Console.Error.WriteLine("probe: " + lastError);
                    return 1;
                }
                Console.WriteLine("tray probe ok: status=" + statusItem.Text + " state=" + currentIconName);
                int deadline = Environment.TickCount + probeMs;
                while (Environment.TickCount < deadline) Thread.Sleep(100);
                return 0;
            }

            /// <summary>
            /// Swaps the icon only when the name changes and the file loads. A failed load keeps
            /// the old icon and the old name. The old Icon is disposed only after the NotifyIcon
            /// holds the new one.
            /// </summary>
            private void SetState(string name)
            {
                if (name == currentIconName) return;
                Icon next = LoadIcon(name);
                if (next == null) return;
                Icon previous = currentIcon;
                currentIcon = next;
                currentIconName = name;
                icon.Icon = currentIcon;
                if (previous != null) previous.Dispose();
            }

            /// <summary>
            /// Looks for the named .ico file in iconDir and falls back to the executable's own
            /// icon. It returns null only when both fail.
            /// </summary>
            private Icon LoadIcon(string name)
            {
                string path = Path.Combine(iconDir, name + ".ico");
                try { if (File.Exists(path)) return new Icon(path); } catch (Exception) { }
                try { return Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch (Exception) { return null; }
            }

            /// <summary>
            /// Any exception from the three reads or from the updates sends Poll into the failure
            /// branch, which marks the service as down.
            /// </summary>
            private void Poll()
            {
                try
                {
                    // All three reads must succeed before lastError is cleared. A failure in any
                    // one leaves the previous texts in place until the catch block overwrites
                    // them.
                    Dictionary<string, object> stats = api.Get("/api/stats");
                    Dictionary<string, object> watch = api.Get("/api/watch");
                    Dictionary<string, object> incidents = api.Get("/api/incidents?status=open");
                    lastError = null;

                    int threats = ToInt(stats, "threatsToday");
                    int totalDetected = ToInt(stats, "malicious");
                    int scans = ToInt(stats, "totalScans");
                    int openIncidents = CountItems(incidents, "incidents");

                    // Protection counts as on only when "running" is present and is a boolean
                    // true. A missing key or any other type reads as off.
                    protectionOn = watch.ContainsKey("running") && watch["running"] is bool && (bool)watch["running"];
                    int watched = CountItems(watch, "paths");

                    statusItem.Text = string.Format(CultureInfo.InvariantCulture,
                        protectionOn ? "Protecție activă · {0} locații urmărite" : "Protecție oprită · {0} locații urmărite", watched);
                    threatsItem.Text = string.Format(CultureInfo.InvariantCulture,
                        "Amenințări azi: {0} · total detectate: {1} · scanări: {2}",
                        threats, totalDetected, scans);
                    watchItem.Text = protectionOn ? "Oprește protecția în timp real" : "Pornește protecția în timp real";

                    // Example: with protection on, 2 open incidents and 1 threat today, the state
                    // is zenrivik-alert. With 0 threats today it stays zenrivik. With protection off
                    // it is always zenrivik-paused.
                    string state = !protectionOn ? "zenrivik-paused"
                        : (openIncidents > 0 && threats > 0 ? "zenrivik-alert" : "zenrivik");
                    SetState(state);

                    string tooltip = string.Format(CultureInfo.InvariantCulture,
                        "ZenriVik — {0} amenințări azi, {1} incidente deschise", threats, openIncidents);
                    // NotifyIcon rejects tooltip text longer than 63 characters.
                    icon.Text = Truncate(tooltip, 63);

                    // Notices are fetched separately, and a failure there is swallowed, so it
                    // never turns a good poll into a failure.
                    AnnounceNotices();
                    lastThreatCount = threats;
                    if (liveness.RecordSuccess())
                    {
                        Notify("Protecția a revenit",
                            protectionOn ? "Serviciul ZenriVik răspunde din nou. Protecția în timp real este activă."
                                : "Serviciul ZenriVik răspunde din nou. Protecția în timp real este oprită.",
                            ToolTipIcon.Info);
                    }
                }
                catch (Exception ex)
                {
                    // The failure branch sets the offline texts and the paused icon on every
                    // failed poll, but a balloon appears only when liveness reports it.
                    lastError = ex.Message;
                    statusItem.Text = "Serviciul ZenriVik nu răspunde";
                    watchItem.Text = "Pornește protecția în timp real";
                    icon.Text = "ZenriVik — serviciu oprit";
                    SetState("zenrivik-paused");
                    if (liveness.RecordFailure())
                    {
                        Notify("Protecția este oprită",
                            "Serviciul ZenriVik nu răspunde. Fișierele deschise acum nu mai sunt verificate. Verifică serviciul din consolă.",
                            ToolTipIcon.Warning);
                    }
                }
            }

            /// <summary>
            /// Returns 0 for a null dictionary, a missing key, a null value, or a value that cannot
            /// be converted. For example, a boxed double 3.0 gives 3 and the string "abc" gives 0.
            /// </summary>
            private static int ToInt(Dictionary<string, object> source, string key)
            {
                object value;
                if (source == null || !source.TryGetValue(key, out value) || value == null) return 0;
                try { return Convert.ToInt32(value, CultureInfo.InvariantCulture); } catch (Exception) { return 0; }
            }

            /// <summary>
            /// Counts an ArrayList or an object array. A plain int is taken as the count itself, so
            /// "paths": 3 gives 3. Anything else counts as 0.
            /// </summary>
            private static int CountItems(Dictionary<string, object> source, string key)
            {
                object value;
                if (source == null || !source.TryGetValue(key, out value)) return 0;
                ArrayList list = value as ArrayList;
                if (list != null) return list.Count;
                object[] arr = value as object[];
                if (arr != null) return arr.Length;
                if (value is int) return (int)value;
                return 0;
            }

            /// <summary>
            /// Keeps max characters in total, ellipsis included. A 70-character text with max 63
            /// becomes its first 62 characters plus "…".
            /// </summary>
            private static string Truncate(string text, int max)
            {
                if (text == null) return string.Empty;
                return text.Length <= max ? text : text.Substring(0, max - 1) + "…";
            }

            /// <summary>
            /// Pops up notices from the latest 25 whose ids have not been seen. The first
            /// successful read only records ids, so notices from before launch are not replayed.
            /// </summary>
            private void AnnounceNotices()
            {
                Dictionary<string, object> response;
                // A failed fetch returns before firstPoll is cleared, so the history is still
                // suppressed on the next try.
                try { response = api.Get("/api/notices?limit=25"); }
                catch (Exception) { return; }
                List<object> list = GetList(response, "notices");
                if (list == null || list.Count == 0)
                {
                    firstPoll = false;
                    return;
                }
                // Walks the list from its last entry to its first. Entries without an id or with
                // an id already seen are skipped.
                for (int i = list.Count - 1; i >= 0; i--)
                {
                    Dictionary<string, object> notice = list[i] as Dictionary<string, object>;
                    if (notice == null) continue;
                    string id = GetString(notice, "id");
                    if (string.IsNullOrEmpty(id) || announced.Contains(id)) continue;
                    announced.Add(id);
                    if (firstPoll) continue; /* do not replay history on launch */
                    Show(notice);
                }
                firstPoll = false;
                // Once more than 400 ids are kept, the set shrinks to the ids in this latest
                // response, which holds at most 25.
                if (announced.Count > 400)
                {
                    HashSet<string> keep = new HashSet<string>();
                    foreach (object entry in list)
                    {
                        Dictionary<string, object> dict = entry as Dictionary<string, object>;
                        if (dict == null) continue;
                        string id = GetString(dict, "id");
                        if (!string.IsNullOrEmpty(id)) keep.Add(id);
                    }
                    announced.IntersectWith(keep);
                }
            }

            /// <summary>
            /// A missing title gets a default. Critical notices open the alert window. All other
            /// notices become a balloon whose title and icon come from Brand, chosen by kind and
            /// level.
            /// </summary>
            private void Show(Dictionary<string, object> notice)
            {
                string title = GetString(notice, "title");
                string body = GetString(notice, "body");
                string level = GetString(notice, "level");
                string kind = GetString(notice, "kind");
                string target = GetString(notice, "target");
                string quarantineId = GetString(notice, "quarantineId");
                if (string.IsNullOrEmpty(title)) title = "ZenriVik a intervenit";
                if (level == "critical")
                {
                    ShowAlertWindow(level, kind, title, body, target, quarantineId);
                    return;
                }
                Notify(Brand.StraplineFor(kind) + " — " + title, body, Brand.IconFor(level));
            }

            private void ShowAlertWindow(
                string level,
                string kind,
                string title,
                string body,
                string target,
                string quarantineId)
            {
                try
                {
                    // Only one alert window exists at a time. The previous one is closed and
                    // disposed before a new one is created.
                    if (alertWindow != null && !alertWindow.IsDisposed)
                    {
                        alertWindow.Close();
                        alertWindow.Dispose();
                    }
                    alertWindow = new AlertWindow(
                        level,
                        kind,
                        title,
                        body,
                        target,
                        quarantineId,
                        iconDir,
                        OnOpenConsole,
                        OnOpenQuarantine);
                    alertWindow.Show();
                }
                catch (Exception)
                {
                    /* Fallback sigur: dacă fereastra modernă nu poate fi creată, păstrăm notificarea Windows. */
                    Notify(title, body, ToolTipIcon.Error);
                }
            }

            /// <summary>
            /// Copies an ArrayList or an object array into a new List. Any other value, or a
            /// missing key, gives null.
            /// </summary>
            private static List<object> GetList(Dictionary<string, object> source, string key)
            {
                object value;
                if (source == null || !source.TryGetValue(key, out value)) return null;
                ArrayList list = value as ArrayList;
                if (list != null) return new List<object>(list.ToArray());
                object[] arr = value as object[];
                if (arr != null) return new List<object>(arr);
                return null;
            }

            /// <summary>
            /// Returns null for a missing, null or non-string value.
            /// </summary>
            private static string GetString(Dictionary<string, object> source, string key)
            {
                object value;
                if (source == null || !source.TryGetValue(key, out value) || value == null) return null;
                return value as string;
            }

            /// <summary>
            /// Balloons request a six-second display. Errors are ignored so a notice never breaks
            /// the caller.
            /// </summary>
            private void Notify(string title, string body, ToolTipIcon kind)
            {
                try { icon.ShowBalloonTip(6000, title, body, kind); } catch (Exception) { }
            }

            private void OnOpenConsole(object sender, EventArgs e)
            {
                OpenApp(null);
            }

            /// <summary>
            /// Reads the latest 50 notices and opens the list window. Only after that does it post
            /// the read marker, and a failure there is ignored. If the read fails, no window opens
            /// and an error balloon appears.
            /// </summary>
            private void OnShowNotices(object sender, EventArgs e)
            {
                /* Fereastra curată: ia lista, marchează toate ca citite, deschide lista. */
                try
                {
                    Dictionary<string, object> response = api.Get("/api/notices?limit=50");
                    List<object> list = GetList(response, "notices") ?? new List<object>();
                    NoticeListWindow window = new NoticeListWindow(list, OnOpenConsole, OnOpenQuarantine);
                    window.Show();
                    try { api.Post("/api/notices/read", null); } catch (Exception) { }
                }
                catch (Exception ex)
                {
                    Notify("ZenriVik", "Nu am putut citi notificările: " + ex.Message, ToolTipIcon.Error);
                }
            }

            /// <summary>
            /// Passes the quarantine route, which OpenApp forwards to the desktop executable or
            /// appends to the base URL.
            /// </summary>
            private void OnOpenQuarantine(object sender, EventArgs e)
            {
                OpenApp("/web#/quarantine");
            }

            /// <summary>
            /// Starts the desktop executable with the service URL and an optional route when that
            /// file exists next to the program. If the file is missing, the start throws, or the
            /// process exits with a nonzero code within 2.5 s, the browser opens at the base URL
            /// plus the route, or "/web" when there is none.
            /// </summary>
            private void OpenApp(string path)
            {
                try
                {
                    string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ZenriVikDesktop.exe");
                    if (File.Exists(exe))
                    {
                        string arguments = "--url " + api.BaseUrl;
                        if (!string.IsNullOrEmpty(path)) arguments = arguments + " --route " + path;
                        ProcessStartInfo info = new ProcessStartInfo(exe, arguments);
                        info.WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory;
                        info.UseShellExecute = true;
                        Process process = Process.Start(info);
                        try
                        {
                            if (process == null) throw new InvalidOperationException("procesul nu a pornit");
                            /* interfața asigură singură o singură instanță: procesul scurt semnalează și iese */
                            if (!process.WaitForExit(2500)) return;
                            // A process still running after 2.5 s, or one that exited with 0,
                            // counts as success. Only a nonzero exit falls through to the browser.
                            if (process.ExitCode == 0) return;
                        }
                        finally { if (process != null) process.Dispose(); }
                    }
                }
                catch (Exception) { }
                OpenUrl(api.BaseUrl + (path ?? "/web"));
            }

            /// <summary>
            /// The dialog is modal, so the timer's ticks may still run Poll while it is open.
            /// </summary>
            private void OnScanFile(object sender, EventArgs e)
            {
                using (OpenFileDialog dialog = new OpenFileDialog { Title = "Alege fișierul de scanat", CheckFileExists = true })
                {
                    if (dialog.ShowDialog() == DialogResult.OK) Scan(dialog.FileName);
                }
            }

            private void OnScanFolder(object sender, EventArgs e)
            {
                using (FolderBrowserDialog dialog = new FolderBrowserDialog { Description = "Alege folderul de scanat" })
                {
                    if (dialog.ShowDialog() == DialogResult.OK) Scan(dialog.SelectedPath);
                }
            }

            /// <summary>
            /// async void, so every failure has to be caught here. A null result from the post
            /// throws and ends in the failure balloon.
            /// </summary>
            private async void Scan(string target)
            {
                // Only the last path segment is shown. For a folder path that is the folder's
                // name.
                Notify("ZenriVik", "Scanare pornită: " + Path.GetFileName(target), ToolTipIcon.Info);
                try
                {
                    /* suntem pe firul UI — nu rula sondaje HTTP sincrone la nesfârșit */
                    Dictionary<string, object> result = await System.Threading.Tasks.Task.Run(delegate {
                        return api.Post("/api/scan", new { path = target, deep = true });
                    });
                    object value;
                    int malicious = 0;
                    int files = 0;
                    // A missing or malformed summary leaves both counts at 0, which reports a
                    // clean scan of 0 files.
                    if (result.TryGetValue("summary", out value) && value is Dictionary<string, object>)
                    {
                        Dictionary<string, object> summary = (Dictionary<string, object>)value;
                        malicious = ToInt(summary, "malicious");
                        files = ToInt(summary, "files");
                    }
                    if (malicious > 0)
                        Notify("Scanare terminată — amenințări găsite", string.Format(CultureInfo.InvariantCulture, "{0} fișiere infectate din {1} scanate.", malicious, files), ToolTipIcon.Error);
                    else
                        Notify("Scanare terminată — curat", string.Format(CultureInfo.InvariantCulture, "{0} fișiere scanate, nicio amenințare.", files), ToolTipIcon.Info);
                    // Refreshes the counts so the threat numbers include this scan's results.
                    Poll();
                }
                catch (Exception ex)
                {
                    Notify("Scanarea a eșuat", ex.Message, ToolTipIcon.Error);
                }
            }

            /// <summary>
            /// Opens the URL with the shell's default handler. Failures are ignored.
            /// </summary>
            private static void OpenUrl(string url)
            {
                try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
                catch (Exception) { }
            }

            /// <summary>
            /// Hides the icon before leaving the loop so it does not linger in the tray. The using
            /// block in Main then disposes the rest.
            /// </summary>
            private void OnExit(object sender, EventArgs e)
            {
                icon.Visible = false;
                Application.Exit();
            }

            /// <summary>
            /// Stops polling, then removes and releases the tray icon and the last Icon loaded.
            /// Errors are swallowed because this runs during shutdown.
            /// </summary>
            public void Dispose()
            {
                try
                {
                    timer.Stop();
                    timer.Dispose();
                    icon.Visible = false;
                    icon.Dispose();
                    if (currentIcon != null) currentIcon.Dispose();
                }
                catch (Exception) { }
            }
        }
    }
}
