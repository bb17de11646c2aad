/*
 * Checks ZenriVikDesktop.exe in two ways: its probe mode runs as a separate process against a
 * StandInService, and its MainWindow is loaded by reflection on the UI thread so the retry overlay
 * can be driven directly. Probe points XDG_DATA_HOME at a fresh folder for each run, which keeps
 * one test's window.txt and WebView2 folder apart from another's. The class belongs to the
 * "Windows Forms" xUnit collection, so it does not run in parallel with other classes in that
 * collection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace ZenriVik.Tests
{
    [Collection("Windows Forms")]
    public class DesktopTests
    {
        /// <summary>A desktop run with its own local application data folder, where window.txt lives.</summary>
        private static Result Probe(string url, string dataHome, int probeMs)
        {
            // The probe budget is passed as a program argument, e.g. probeMs 30000 gives "--probe
            // 30000 --url <url>". It is separate from Programs.Run's own 60 s limit.
            return Programs.Run("ZenriVikDesktop.exe", "--probe " + probeMs + " --url " + url,
                new Dictionary<string, string> { { "XDG_DATA_HOME", dataHome } });
        }

        [Fact]
        public void ProbeLoadsTheConsoleAndKeepsTheWindowBounds()
        {
            using (var service = new StandInService())
            {
                string dataHome = Programs.NewFolder();
                string bounds = Path.Combine(dataHome, "ZenriVik", "window.txt");
                Directory.CreateDirectory(Path.GetDirectoryName(bounds));
                // The bounds are written before the run and read back after it, so the probe must
                // leave them exactly as they were.
                File.WriteAllText(bounds, "1000;700;40;30;0");

                Result run = Probe(service.Url, dataHome, 30000);
                Assert.Equal(0, run.Code);
                Assert.Contains("desktop probe ok: title=\"ZenriVik — Consolă\" text=", run.Out);
                Assert.Contains("shell=\"true\"", run.Out);
                Assert.Equal("1000;700;40;30;0", File.ReadAllText(bounds));
                Assert.True(Directory.Exists(Path.Combine(dataHome, "ZenriVik", "WebView2")));
            }
        }

        [Fact]
        public void WaitsForAServiceThatStartsLater()
        {
            int port = StandInService.FreePort();
            // Nothing listens on the port when the probe starts, and the service appears there
            // only after 4 s. The probe therefore passes only if it keeps trying within its 30 s
            // budget.
            var later = Task.Run(() => { Thread.Sleep(4000); return new StandInService(port); });
            Result run = Probe("http://127.0.0.1:" + port, Programs.NewFolder(), 30000);
            // Result blocks until the late service exists, and the service is disposed after the
            // asserts.
            using (later.Result)
            {
                Assert.Equal(0, run.Code);
                Assert.Contains("desktop probe ok:", run.Out);
            }
        }

        [Fact]
        public void RetryAfterALaterFailedLoadGivesUpWhenTheServiceStaysAway()
        {
            using (var service = new StandInService())
            {
                TrayTests.OnUiThread(() =>
                {
                    // Public is included as well, so this one set of flags finds the constructor,
                    // the fields and Navigate whatever their access.
                    const BindingFlags Private = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
                    Type type = Assembly.LoadFrom(Path.Combine(Programs.Bin, "ZenriVikDesktop.exe")).GetType("ZenriVik.Desktop.MainWindow", true);
                    using (var window = (Form)Activator.CreateInstance(type, Private, null, new object[] { service.Url, null, Programs.Bin, 0 }, null))
                    {
                        Func<string, object> field = name => type.GetField(name, Private).GetValue(window);
                        var action = (Button)field("overlayAction");
                        // The console loads once; a later load fails while the service is away, and the user retries.
                        window.Show();
                        // Waiting on navigated ensures that one load has succeeded before the
                        // service goes away. The explicit Navigate call is then the later load
                        // that fails.
                        TrayTests.Pump(() => (bool)field("navigated"));
                        service.Dispose();
                        type.GetMethod("Navigate", Private).Invoke(window, null);
                        TrayTests.Pump(() => action.Visible);
                        action.PerformClick();
                        // The 180 s limit, reached by the next tick.
                        type.GetField("elapsedSeconds", Private).SetValue(window, 180);
                        TrayTests.Pump(() => ((Label)field("overlayTitle")).Text == "Serviciul nu răspunde");
                        Assert.True(action.Visible);
                    }
                });
            }
        }

        [Fact]
        public void ProbeWithoutServiceRunsOutOfTime()
        {
            // The port is free with nothing on it and the budget is only 3 s, so the probe must
            // end with a nonzero code and no ok line.
            Result run = Probe("http://127.0.0.1:" + StandInService.FreePort(), Programs.NewFolder(), 3000);
            Assert.NotEqual(0, run.Code);
            Assert.DoesNotContain("desktop probe ok", run.Out);
        }
    }
}
