/*
 * Runs ZenriVikService.exe with /usr/bin/node and a small child.js in console, probe and service
 * modes. It checks exit codes, service.log, and which processes stay alive. Children that must be
 * found later write their pid to "<script>.pid". StartService runs the host under mono-service and
 * takes the host's pid from the lock file, and Programs.Alive and WaitFor then follow both
 * lifetimes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace ZenriVik.Tests
{
    public class ServiceHostTests
    {
        private const string Node = "/usr/bin/node";

        /// <summary>
        /// Each call writes child.js in the given folder, so a second call there replaces the first
        /// script.
        /// </summary>
        private static string Script(string folder, string body)
        {
            string path = Path.Combine(folder, "child.js");
            File.WriteAllText(path, body);
            return path;
        }

        [Fact]
        public void ConsoleLogsTheChildAndEndsWithItsExitCode()
        {
            string work = Programs.NewFolder();
            string script = Script(work, "console.log('child out'); console.error('child err'); process.exit(3);");
            // The arguments are the node path, the script and the work folder. The child's exit
            // code 3 becomes the host's, and both of the child's streams end up in
            // work/data/logs/service.log.
            Result run = Programs.Run("ZenriVikService.exe", "--console " + Node + " " + script + " " + work);
            Assert.Equal(3, run.Code);
            Assert.Contains("host: child exited with code 3", run.Out);
            string log = File.ReadAllText(Path.Combine(work, "data", "logs", "service.log"));
            Assert.Contains("child out", log);
            Assert.Contains("child err", log);

            string data = Programs.NewFolder();
            // ZENRIVIK_DATA moves the log to <data>/logs/service.log.
            run = Programs.Run("ZenriVikService.exe", "--console " + Node + " " + script + " " + work,
                new Dictionary<string, string> { { "ZENRIVIK_DATA", data } });
            Assert.Contains("child out", File.ReadAllText(Path.Combine(data, "logs", "service.log")));
        }

        [Fact]
        public void CtrlCInTheConsoleStopsTheChildAndExits0()
        {
            string work = Programs.NewFolder();
            // process.argv[1] is the script's own path, so the pid is written beside it as
            // <script>.pid.
            string script = Script(work, "require('fs').writeFileSync(process.argv[1] + '.pid', String(process.pid)); setInterval(function () {}, 1000);");
            // script(1) gives the host a terminal, where Ctrl+C is a keystroke as for a user; exec keeps
            // script's shell out of the way, since a plain sh would itself die of the Ctrl+C.
            var info = new ProcessStartInfo("script", "-qfec \"exec mono " + Path.Combine(Programs.Bin, "ZenriVikService.exe") + " --console " + Node + " " + script + " " + work + "\" /dev/null");
            info.UseShellExecute = false;
            info.RedirectStandardInput = true;
            info.RedirectStandardOutput = true;
            // Under TERM=dumb Mono's console never takes SIGINT; a user's terminal has a real TERM.
            info.EnvironmentVariables["TERM"] = "xterm";
            using (Process host = Process.Start(info))
            {
                var seen = new System.Text.StringBuilder();
                // Reading one character at a time stops as soon as both the prompt and the pid
                // file are present; -1 means the host's output ended first.
                while (!seen.ToString().Contains("press Ctrl+C") || !File.Exists(script + ".pid"))
                {
                    int next = host.StandardOutput.Read();
                    Assert.NotEqual(-1, next);
                    seen.Append((char)next);
                }
                int child = int.Parse(File.ReadAllText(script + ".pid"));
                host.StandardInput.Write("\u0003");
                host.StandardInput.Flush();
                Assert.True(host.WaitForExit(20000), "the host did not end on Ctrl+C");
                Assert.Equal(0, host.ExitCode);
                // The host's exit is not enough on its own: the child must be gone as well, and a
                // zombie counts as gone.
                Assert.True(Programs.WaitFor(() => !Programs.Alive(child), 10000), "the child outlived the host");
            }
        }

        [Fact]
        public void ProbeReportsWhetherTheChildStayedAlive()
        {
            string work = Programs.NewFolder();
            // A 1500 ms probe gives exit 0 when the child is still alive and exit 1 when it has
            // exited.
            Result alive = Programs.Run("ZenriVikService.exe", "--probe 1500 " + Node + " " + Script(work, "setInterval(function () {}, 1000);") + " " + work);
            Assert.Equal(0, alive.Code);
            Assert.Contains("child alive during probe: True", alive.Out);

            Result gone = Programs.Run("ZenriVikService.exe", "--probe 1500 " + Node + " " + Script(work, "process.exit(0);") + " " + work);
            Assert.Equal(1, gone.Code);
            Assert.Contains("child alive during probe: False", gone.Out);
        }

        [Fact]
        public void MissingPathsGiveUsageAndExit2()
        {
            var env = new Dictionary<string, string> { { "ZENRIVIK_HOME", Programs.NewFolder() } };
            // An empty argument line, with ZENRIVIK_HOME set to an empty folder, prints usage on
            // standard error and exits with 2.
            Result none = Programs.Run("ZenriVikService.exe", "", env);
            Assert.Equal(2, none.Code);
            Assert.Contains("usage:", none.Err);

            string work = Programs.NewFolder();
            Result noNode = Programs.Run("ZenriVikService.exe", "--console /nonexistent/node " + Script(work, "") + " " + work);
            Assert.Equal(2, noNode.Code);
            Assert.Contains("node not found", noNode.Err);
        }

        [Fact]
        public void ServiceModeStartsTheChildAndStopsIt()
        {
            string work = Programs.NewFolder();
            // Without CHILD_EXIT the child stays until it is killed; with CHILD_EXIT set, it exits
            // with code 3 after 1.5 s.
            string script = Script(work, "require('fs').writeFileSync(process.argv[1] + '.pid', String(process.pid)); if (process.env.CHILD_EXIT) setTimeout(function () { process.exit(3); }, 1500); setInterval(function () {}, 1000);");
            int host, child;
            StartService(work, script, null, out host, out child);
            Assert.True(Programs.Alive(child), "the child is not running");
            // mono-service takes SIGTERM (bit 0x4000 of SigCgt) only once OnStart has returned.
            string status = "/proc/" + host + "/status";
            // SigCgt is a hex mask with bit n-1 for signal n, so 0x4000, which is 1 << 14, stands
            // for signal 15, SIGTERM. Substring(7) drops the "SigCgt:" label.
            Assert.True(Programs.WaitFor(() => (Convert.ToUInt64(File.ReadAllLines(status).First(l => l.StartsWith("SigCgt:")).Substring(7).Trim(), 16) & 0x4000) != 0, 20000), "the service does not take SIGTERM");

            // kill with no signal option sends SIGTERM, the signal the host was just confirmed to
            // catch.
            Process.Start("kill", host.ToString()).WaitForExit();
            Assert.True(Programs.WaitFor(() => !Programs.Alive(child) && !Programs.Alive(host), 20000), "the service did not stop");
            Assert.Contains("host: stopping pid " + child, File.ReadAllText(Path.Combine(work, "data", "logs", "service.log")));

            // An unexpected child exit ends the host itself.
            work = Programs.NewFolder();
            // The same script is copied to a new folder, so the second run has its own pid file
            // and log.
            script = Script(work, File.ReadAllText(script));
            StartService(work, script, "1", out host, out child);
            Assert.True(Programs.WaitFor(() => !Programs.Alive(host), 20000), "the host did not end with its child");
            Assert.Contains("host: unexpected child exit", File.ReadAllText(Path.Combine(work, "data", "logs", "service.log")));
        }

        private static void StartService(string work, string script, string childExit, out int host, out int child)
        {
            string lockFile = Path.Combine(work, "service.lock");
            var info = new ProcessStartInfo("mono-service", "-l:" + lockFile + " \"" + Path.Combine(Programs.Bin, "ZenriVikService.exe") + "\" " + Node + " " + script + " " + work);
            info.UseShellExecute = false;
            if (childExit != null) info.EnvironmentVariables["CHILD_EXIT"] = childExit;
            // The mono-service command is waited for, and the host keeps running after it ends, so
            // both pids are read from files.
            Process.Start(info).WaitForExit();
            string childPid = script + ".pid";
            // An empty lock file counts as not started, because its text is parsed as the host
            // pid.
            Assert.True(Programs.WaitFor(() => File.Exists(childPid) && File.Exists(lockFile) && File.ReadAllText(lockFile).Trim().Length > 0, 20000), "the service did not start");
            host = int.Parse(File.ReadAllText(lockFile).Trim());
            child = int.Parse(File.ReadAllText(childPid));
        }
    }
}
