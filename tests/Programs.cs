/*
 * Finds the repository by walking up to ZenriVik.slnx and starts the built programs from its bin
 * folder, with all three standard streams redirected; .exe files run through mono on Unix. Run
 * drains both output streams while the program runs and kills it at the time limit. The test
 * classes combine WaitFor, which polls a condition, with Alive, which reads /proc, to follow
 * process lifetimes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace ZenriVik.Tests
{
    /// <summary>Starts the built programs from bin/ the way their users do, under Mono off Windows.</summary>
    internal static class Programs
    {
        public static readonly string Root = FindRoot();
        public static readonly string Bin = Path.Combine(Root, "bin");

        private static string FindRoot()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "ZenriVik.slnx"))) dir = Path.GetDirectoryName(dir.TrimEnd('/', '\\'));
            return dir;
        }

        public static string NewFolder()
        {
            string dir = Path.Combine(Path.GetTempPath(), "zenrivik-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        public static Process Start(string program, string arguments, IDictionary<string, string> env = null, string workDir = null)
        {
            string exe = Path.Combine(Bin, program);
            bool mono = Environment.OSVersion.Platform == PlatformID.Unix && program.EndsWith(".exe", StringComparison.Ordinal);
            // For Unix .exe programs, mono is the file to run and the quoted exe path leads the
            // arguments. Other programs, such as zenrivik-filterdriver, start directly.
            var info = new ProcessStartInfo(mono ? "mono" : exe, mono ? "\"" + exe + "\" " + arguments : arguments);
            info.UseShellExecute = false;
            info.RedirectStandardInput = true;
            info.RedirectStandardOutput = true;
            info.RedirectStandardError = true;
            info.WorkingDirectory = workDir ?? Bin;
            // The given variables add to, or replace, those inherited from the test process.
            if (env != null) foreach (var pair in env) info.EnvironmentVariables[pair.Key] = pair.Value;
            return Process.Start(info);
        }

        /// <summary>Runs a program to its end; the result holds the exit code and both streams.</summary>
        public static Result Run(string program, string arguments, IDictionary<string, string> env = null, string workDir = null, string input = null, int timeoutMs = 60000)
        {
            using (Process process = Start(program, arguments, env, workDir))
            {
                // Both reads start before any input is written and before the wait, so a child
                // that fills an output pipe does not stall.
                var stderr = process.StandardError.ReadToEndAsync();
                var stdout = process.StandardOutput.ReadToEndAsync();
                if (input != null) process.StandardInput.Write(input);
                process.StandardInput.Close();
                if (!process.WaitForExit(timeoutMs))
                {
                    process.Kill();
                    throw new TimeoutException(program + " " + arguments + " did not end");
                }
                process.WaitForExit();
                return new Result { Code = process.ExitCode, Out = stdout.Result, Err = stderr.Result };
            }
        }

        /// <summary>A process that exists and is not a zombie.</summary>
        public static bool Alive(int pid)
        {
            // The stat file reads "pid (comm) state ...", so the text after the first ')' begins
            // with the state; e.g. "1234 (node) Z 1" yields "Z 1" and counts as dead. For a
            // vanished pid the read fails with an IOException, which gives false.
            try { return !File.ReadAllText("/proc/" + pid + "/stat").Split(')')[1].Trim().StartsWith("Z", StringComparison.Ordinal); }
            catch (IOException) { return false; }
        }

        public static bool WaitFor(Func<bool> condition, int timeoutMs)
        {
            DateTime end = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            // The condition is tried before the first sleep and then every 50 ms until the
            // deadline has passed.
            while (!condition())
            {
                if (DateTime.UtcNow > end) return false;
                Thread.Sleep(50);
            }
            return true;
        }
    }

    internal sealed class Result
    {
        public int Code;
        public string Out;
        public string Err;
    }
}
