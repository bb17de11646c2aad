/*
 * Drives the tray program in-process through reflection and as a separate process, against a
 * StandInService. Tests that need windows run on their own STA thread through OnUiThread. On that
 * thread, Pump spins the message loop until the tray's polling has updated the menu text or the
 * icon state. Menu items are picked by position and read or clicked, and the private fields behind
 * the icon and its state are read directly. Service state is then checked over HTTP.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace ZenriVik.Tests
{
    // One UI thread at a time: a test's windows are closed when its UI thread ends (Application.OpenForms is the whole process's).
    [Collection("Windows Forms")]
    public class TrayTests
    {
        /// <summary>
        /// Despite the name, this binds instance members of any visibility, so the tray's private
        /// fields and methods can be reached.
        /// </summary>
        private const BindingFlags Private = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        /// <summary>
        /// A tray made the way Main makes it (TrayApplication with the URL and the icon folder),
        /// loaded from bin/ and driven through its own menu on a UI thread of the test.
        /// </summary>
        private sealed class Tray : IDisposable
        {
            private readonly Type type;
            private readonly object app;
            public readonly NotifyIcon Icon;

            public Tray(string url)
            {
                // Passing true to GetType makes a missing nested type fail here with an exception,
                // instead of failing later with a null.
                type = Assembly.LoadFrom(Path.Combine(Programs.Bin, "ZenriVikTray.exe")).GetType("ZenriVik.Tray.Program+TrayApplication", true);
                app = Activator.CreateInstance(type, Private, null, new object[] { url, Programs.Bin }, null);
                Icon = (NotifyIcon)type.GetField("icon", Private).GetValue(app);
            }

            /// <summary>
            /// The tests rely on these positions: 0 is the status line, 1 holds the counts, 2 is
            /// the protection toggle, 6 is the notice list, 7 and 8 open the desktop app, and the
            /// last item is exit.
            /// </summary>
            public ToolStripItem Item(int index) { return Icon.ContextMenuStrip.Items[index]; }
            public string State { get { return (string)type.GetField("currentIconName", Private).GetValue(app); } }
            public object Call(string method, params object[] args) { return type.GetMethod(method, Private).Invoke(app, args); }
            public void Dispose() { ((IDisposable)app).Dispose(); }
        }

        /// <summary>
        /// The thread is STA because Windows Forms needs it. Any exception, including a failed
        /// assertion, is rethrown on the calling thread by ExceptionDispatchInfo with its original
        /// stack. Open forms are closed on the UI thread before that thread ends.
        /// </summary>
        internal static void OnUiThread(Action action)
        {
            Exception failure = null;
            var thread = new Thread(() =>
            {
                try { action(); }
                catch (Exception e) { failure = e; }
                // Windows the tray opened stay open after it is disposed.
                foreach (Form form in Application.OpenForms.Cast<Form>().ToList()) form.Close();
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            thread.Join();
            if (failure != null) ExceptionDispatchInfo.Capture(failure).Throw();
        }

        /// <summary>Runs the message loop until the condition holds.</summary>
        internal static void Pump(Func<bool> condition, int timeoutMs = 15000)
        {
            DateTime end = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            while (!condition())
            {
                Assert.True(DateTime.UtcNow < end, "timed out");
                Application.DoEvents();
                Thread.Sleep(25);
            }
        }

        /// <summary>A tray on a UI thread against a new service, once its first poll has come back.</summary>
        private static void WithPolledTray(Action<StandInService, Tray> test)
        {
            using (var service = new StandInService())
            {
                OnUiThread(() =>
                {
                    using (var tray = new Tray(service.Url))
                    {
                        // The test body starts only after the first successful poll has set the
                        // status line.
                        Pump(() => tray.Item(0).Text.StartsWith("Protecție activă"));
                        test(service, tray);
                    }
                });
            }
        }

        /// <summary>
        /// Programs.Run starts the tray executable as its own process. The result supplies the exit
        /// code and the captured output that the tests check.
        /// </summary>
        private static Result Probe(string url)
        {
            return Programs.Run("ZenriVikTray.exe", "--probe 100 --url " + url);
        }

        [Fact]
        public void ProbeReportsTheStatusAndTheIconState()
        {
            using (var service = new StandInService())
            {
                // The three probes trace the icon state from zenrivik at rest, to zenrivik-alert
                // after an infected scan, to zenrivik-paused once watching stops. The trailing \n
                // pins the end of the line.
                Result run = Probe(service.Url);
                Assert.Equal(0, run.Code);
                Assert.Contains("tray probe ok: status=Protecție activă · 1 locații urmărite state=zenrivik\n", run.Out);

                string file;
                service.Post("/api/scan", "{\"path\":\"" + StandInService.InfectedFolder(out file) + "\",\"deep\":true}");
                Assert.Contains("state=zenrivik-alert", Probe(service.Url).Out);

                service.Post("/api/watch/stop", "");
                Assert.Contains("status=Protecție oprită · 1 locații urmărite state=zenrivik-paused", Probe(service.Url).Out);
            }
        }

        [Fact]
        public void ProbeWithoutServiceFails()
        {
            // Nothing listens on a port that has just been freed, so the probe cannot connect and
            // must exit with code 1.
            Result run = Probe("http://127.0.0.1:" + StandInService.FreePort());
            Assert.Equal(1, run.Code);
            Assert.Contains("probe: ", run.Err);
        }

        [Fact]
        public void MenuTogglesProtectionAndExits()
        {
            WithPolledTray((service, tray) =>
            {
                Assert.Equal("Amenințări azi: 0 · total detectate: 0 · scanări: 0", tray.Item(1).Text);
                Assert.Equal("Oprește protecția în timp real", tray.Item(2).Text);
                Assert.Equal("ZenriVik — 0 amenințări azi, 0 incidente deschise", tray.Icon.Text);

                // After each click, the test waits for the icon state to change and then checks
                // the service itself, so the menu and the server are shown to agree.
                tray.Item(2).PerformClick();
                Pump(() => tray.State == "zenrivik-paused");
                Assert.Equal(false, service.Get("/api/watch")["running"]);
                Assert.Equal("Pornește protecția în timp real", tray.Item(2).Text);

                tray.Item(2).PerformClick();
                Pump(() => tray.State == "zenrivik");
                Assert.Equal(true, service.Get("/api/watch")["running"]);

                // "Ieși" ends the message loop that Run started.
                var exit = new System.Windows.Forms.Timer { Interval = 200 };
                exit.Tick += delegate { exit.Stop(); tray.Item(tray.Icon.ContextMenuStrip.Items.Count - 1).PerformClick(); };
                exit.Start();
                tray.Call("Run");
                Assert.False(tray.Icon.Visible);
            });
        }

        [Fact]
        public void ServiceGoingAwayAndComingBackShowsInTheMenu()
        {
            // The fixed port lets the second service answer at the URL the tray is already
            // polling.
            int port = StandInService.FreePort();
            var service = new StandInService(port);
            OnUiThread(() =>
            {
                using (var tray = new Tray(service.Url))
                {
                    Pump(() => tray.Item(0).Text.StartsWith("Protecție activă"));
                    // Killing node makes the next polls fail, and the tray switches to its
                    // service-down text and the paused icon.
                    service.Dispose();
                    Pump(() => tray.Item(0).Text == "Serviciul ZenriVik nu răspunde");
                    Assert.Equal("zenrivik-paused", tray.State);
                    Assert.Equal("ZenriVik — serviciu oprit", tray.Icon.Text);
                    // Reusing the service variable in using means the restarted service is the one
                    // that gets disposed.
                    using (service = new StandInService(port))
                    {
                        Pump(() => tray.Item(0).Text.StartsWith("Protecție activă"));
                        Assert.Equal("zenrivik", tray.State);
                    }
                }
            });
        }

        [Fact]
        public void ScanQuarantinesTheThreatAndRefreshesTheCounts()
        {
            WithPolledTray((service, tray) =>
            {
                string file;
                string folder = StandInService.InfectedFolder(out file);
                // The clean file shows that the scan removes only the infected file.
                File.WriteAllText(Path.Combine(folder, "clean.txt"), "nimic");
                tray.Call("Scan", folder);
                Pump(() => tray.Item(1).Text == "Amenințări azi: 1 · total detectate: 1 · scanări: 1");
                Assert.False(File.Exists(file));
                Assert.True(File.Exists(Path.Combine(folder, "clean.txt")));
                // Exactly one file must have moved into the quarantine folder under the service's
                // data folder.
                Assert.Single(Directory.GetFiles(Path.Combine(service.Data, "quarantine")));
                Assert.Equal("zenrivik-alert", tray.State);
            });
        }

        [Fact]
        public void NewNoticesOpenTheAlertAndTheListMarksThemRead()
        {
            WithPolledTray((service, tray) =>
            {
                string file;
                service.Post("/api/scan", "{\"path\":\"" + StandInService.InfectedFolder(out file) + "\",\"deep\":true}");
                // Windows are found by type name, because their types are only reachable through
                // the loaded assembly.
                Pump(() => Application.OpenForms.Cast<Form>().Any(f => f.GetType().Name == "AlertWindow"));
                Form alert = Application.OpenForms.Cast<Form>().First(f => f.GetType().Name == "AlertWindow");
                Assert.Contains("Vezi carantina", Texts(alert));
                Assert.Contains("Fișier: " + file, Texts(alert));

                // Stopping the watch adds a second notice. The list then holds two entries, with
                // the stop notice first.
                service.Post("/api/watch/stop", "");
                tray.Item(6).PerformClick();
                Form list = Application.OpenForms.Cast<Form>().First(f => f.GetType().Name == "NoticeListWindow");
                ListView items = list.Controls.OfType<ListView>().Single();
                Assert.Equal(2, items.Items.Count);
                Assert.Equal("Protecția în timp real a fost oprită", items.Items[0].Text);
                // Opening the list must have marked every notice as read on the service.
                foreach (Dictionary<string, object> notice in (object[])service.Get("/api/notices?limit=50")["notices"])
                    Assert.Equal(true, notice["read"]);
            });
        }

        [Fact]
        public void ConsoleAndQuarantineOpenTheDesktopBesideTheTray()
        {
            using (var service = new StandInService())
            {
                OnUiThread(() =>
                {
                    using (var tray = new Tray(service.Url))
                    {
                        // Items 7 and 8 start separate desktop processes, which are found
                        // afterwards through /proc.
                        tray.Item(7).PerformClick();
                        tray.Item(8).PerformClick();
                    }
                });
                List<string> started = new List<string>();
                foreach (string dir in Directory.GetDirectories("/proc"))
                {
                    string command;
                    // cmdline separates arguments with NUL bytes, turned here into spaces. Entries
                    // that cannot be read, such as those of processes that have exited, are
                    // skipped.
                    try { command = File.ReadAllText(Path.Combine(dir, "cmdline")).Replace('\0', ' '); }
                    catch (Exception) { continue; }
                    if (!command.Contains("ZenriVikDesktop.exe --url " + service.Url)) continue;
                    // Everything from "--url" on is kept, and Trim removes the space left by the
                    // final NUL.
                    started.Add(command.Substring(command.IndexOf("--url", StringComparison.Ordinal)).Trim());
                    // The matched processes are killed so they do not outlive the test.
                    System.Diagnostics.Process.GetProcessById(int.Parse(Path.GetFileName(dir))).Kill();
                }
                // The order of /proc entries is not the order of starting, so sorting gives a
                // fixed order. The bare "--url X" is a prefix of the route variant and sorts
                // first.
                started.Sort();
                Assert.Equal(new[] { "--url " + service.Url, "--url " + service.Url + " --route /web#/quarantine" }, started);
            }
        }

        /// <summary>
        /// Collects the text of the control and all its descendants depth-first, so assertions can
        /// match a label anywhere in a window.
        /// </summary>
        private static List<string> Texts(Control control)
        {
            var texts = new List<string> { control.Text };
            foreach (Control child in control.Controls) texts.AddRange(Texts(child));
            return texts;
        }
    }
}
