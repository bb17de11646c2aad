/*
 * Runs ZenriVikFilterHelper.exe against zenrivik-filterdriver and checks both sides of the
 * exchange: the JSON lines the helper writes and the reply lines the driver prints. Run first
 * writes the driver's scripted messages to its standard input. It then starts the helper with a
 * 2000 ms budget, answers the helper's request lines by seq from a reader thread, and ends with a
 * stop line. Both processes get the same fresh ZENRIVIK_PORT_DIR, so each run has a folder of its
 * own.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Xunit;

namespace ZenriVik.Tests
{
    public class FilterHelperTests
    {
        /// <summary>
        /// The lists are filled from the reader thread and from the driver's output events. Each
        /// list is therefore locked on every add, and each read copies it under the same lock.
        /// </summary>
        private sealed class Session
        {
            public readonly List<string> Helper = new List<string>();
            public readonly List<string> Driver = new List<string>();
            public int Exit;

            public string[] HelperLines { get { lock (Helper) return Helper.ToArray(); } }
            public string[] Replies { get { lock (Driver) return Driver.FindAll(l => l.StartsWith("reply", StringComparison.Ordinal)).ToArray(); } }
        }

        /// <summary>
        /// Runs the stand-in driver with the given messages and the helper against it, as a
        /// controller would: request lines are answered from answers by seq, and once the driver
        /// has its replies (or the helper has ended) a stop line follows.
        /// </summary>
        private static Session Run(string driverArgs, string[] messages, Dictionary<int, string> answers)
        {
            var session = new Session();
            var env = new Dictionary<string, string> { { "ZENRIVIK_PORT_DIR", Programs.NewFolder() } };
            // The wait below compares the reply count with this number; e.g. three messages with
            // two request lines mean two replies are expected.
            int requests = Array.FindAll(messages, m => m.StartsWith("request", StringComparison.Ordinal)).Length;
            using (Process driver = Programs.Start("zenrivik-filterdriver", driverArgs, env))
            {
                driver.OutputDataReceived += (s, e) => { if (e.Data != null) lock (session.Driver) session.Driver.Add(e.Data); };
                driver.BeginOutputReadLine();
                // Any first line from the driver is taken to mean it is listening, and the helper
                // starts only after that.
                Assert.True(Programs.WaitFor(() => { lock (session.Driver) return session.Driver.Count > 0; }, 10000), "the driver did not start listening");
                foreach (string message in messages) driver.StandardInput.WriteLine(message);
                // Closing input after the messages gives the driver end-of-file, so it holds the
                // whole script before the helper starts.
                driver.StandardInput.Close();
                using (Process helper = Programs.Start("ZenriVikFilterHelper.exe", "--budget-ms 2000", env))
                {
                    // A thread of its own, so that a busy thread pool cannot hold an answer past the budget.
                    var reader = new System.Threading.Thread(() =>
                    {
                        string line;
                        while ((line = helper.StandardOutput.ReadLine()) != null)
                        {
                            lock (session.Helper) session.Helper.Add(line);
                            foreach (var answer in answers)
                                if (line.Contains("\"seq\":" + answer.Key + ",")) helper.StandardInput.WriteLine(answer.Value);
                        }
                    });
                    reader.Start();
                    // The return value is ignored; the asserts in each test decide what a short
                    // run means.
                    Programs.WaitFor(() => session.Replies.Length >= requests || helper.HasExited, 20000);
                    // Once the helper has ended, this write can throw, so the error is dropped and
                    // the exit wait below decides the outcome.
                    try { helper.StandardInput.WriteLine("{\"type\":\"stop\"}"); }
                    catch (Exception) { }
                    Assert.True(helper.WaitForExit(20000), "the helper did not stop");
                    // Joining after the exit ensures every helper line is in the list before the
                    // test reads it.
                    reader.Join();
                    session.Exit = helper.ExitCode;
                }
                driver.WaitForExit(10000);
            }
            return session;
        }

        [Fact]
        public void SelfTestPasses()
        {
            Result run = Programs.Run("ZenriVikFilterHelper.exe", "--self-test");
            Assert.Equal(0, run.Code);
            Assert.Contains("{\"type\":\"self-test\",\"ok\":true", run.Out);
        }

        [Fact]
        public void BridgesRequestsNotificationsAndTimeouts()
        {
            Session session = Run("", new[]
            {
                "request 42 \\Device\\HarddiskVolume3\\Users\\a\\x.exe",
                "notify 43 \\Device\\HarddiskVolume3\\b.txt",
                "request 44 \\Device\\HarddiskVolume9\\c.exe",
            }, new Dictionary<int, string> { { 1, "{\"seq\":1,\"verdict\":\"block\"}" } });
            Assert.Equal(0, session.Exit);
            // seq counts all driver messages, so the notify takes 2 and the second request takes
            // 3. Only seq 1 is answered, so seq 3 runs out the 2000 ms budget and gets verdict 0,
            // while the notify gets no reply line.
            Assert.Equal(new[] { "reply id=1001 status=0x00000000 verdict=1 seq=1", "reply id=1003 status=0xC00000E5 verdict=0 seq=3" }, session.Replies);
            string[] lines = session.HelperLines;
            Assert.StartsWith("{\"type\":\"connected\",\"port\":\"\\\\ZenriVikFilterPort\"", lines[0]);
            Assert.StartsWith("{\"type\":\"request\",\"seq\":1,\"driverSeq\":1,\"messageType\":1,\"pid\":42,", lines[1]);
            Assert.EndsWith("\"path\":\"C:\\\\Users\\\\a\\\\x.exe\"}", lines[1]);
            Assert.Equal("{\"type\":\"notify\",\"messageType\":2,\"pid\":43,\"threadId\":43,\"path\":\"C:\\\\b.txt\"}", lines[2]);
            // A device with no drive letter keeps its NT path.
            Assert.Contains("\"seq\":3,", lines[3]);
            Assert.EndsWith("\"path\":\"\\\\Device\\\\HarddiskVolume9\\\\c.exe\"}", lines[3]);
            // The counts are scanned 2 for the two requests, blocked 1 for seq 1, timedOut 1 for
            // seq 3, and notified 1 for pid 43.
            Assert.Equal("{\"type\":\"stats\",\"scanned\":2,\"blocked\":1,\"timedOut\":1,\"notified\":1}", lines[4]);
            Assert.Equal("{\"type\":\"stopped\"}", lines[5]);
        }

        [Fact]
        public void QuarantineVerdictReachesTheDriver()
        {
            Session session = Run("", new[] { "request 7 \\Device\\HarddiskVolume3\\q.exe" },
                new Dictionary<int, string> { { 1, "{\"seq\":1,\"verdict\":\"quarantine\"}" } });
            // A quarantine answer reaches the driver as verdict 2, and the stats still count it as
            // blocked.
            Assert.Equal(new[] { "reply id=1001 status=0x00000000 verdict=2 seq=1" }, session.Replies);
            Assert.Contains("{\"type\":\"stats\",\"scanned\":1,\"blocked\":1,\"timedOut\":0,\"notified\":0}", session.HelperLines);
        }

        [Fact]
        public void PortReadAndProtocolErrorsSetTheExitCode()
        {
            var env = new Dictionary<string, string> { { "ZENRIVIK_PORT_DIR", Programs.NewFolder() } };
            // Each failure has its own exit code: 2 for a port nobody listens on, 5 for a failed
            // read, and 6 for a driver of another protocol version.
            Result missing = Programs.Run("ZenriVikFilterHelper.exe", "--port \\NobodyListens", env);
            Assert.Equal(2, missing.Code);
            Assert.Contains("\"code\":\"port-not-found\"", missing.Out);

            // A driver that goes away while the helper waits for a message.
            using (Process driver = Programs.Start("zenrivik-filterdriver", "", env))
            {
                Assert.StartsWith("listening", driver.StandardOutput.ReadLine());
                using (Process helper = Programs.Start("ZenriVikFilterHelper.exe", "", env))
                {
                    Assert.Contains("\"type\":\"connected\"", helper.StandardOutput.ReadLine());
                    // The driver is killed only after the connected line, so the helper is already
                    // waiting for a message when it goes away.
                    driver.Kill();
                    Assert.Contains("\"code\":\"read-failed\"", helper.StandardOutput.ReadLine());
                    Assert.True(helper.WaitForExit(20000), "the helper did not end after the driver went away");
                    Assert.Equal(5, helper.ExitCode);
                }
            }

            // No answers are given, so Run's wait ends only when the helper exits on the mismatch.
            Session session = Run("--version 3", new[] { "request 1 \\Device\\HarddiskVolume3\\a.exe" }, new Dictionary<int, string>());
            Assert.Equal(6, session.Exit);
            Assert.Contains("\"code\":\"protocol-mismatch\"", string.Join("\n", session.HelperLines));
            Assert.Empty(session.Replies);
        }
    }
}
