/*
 * Supervises one Node.js child process. Main takes the node, script and working-directory paths
 * from arguments, or finds them beside the executable and falls back to ZENRIVIK_HOME, then runs in
 * one of three ways: under the service control manager, in a console loop until Ctrl+C, or as a
 * timed probe. StartChild launches node with the script as its only argument and sends both output
 * streams line by line to Append. The shared flags decide what a child exit means: stopping marks
 * a requested kill, and scmManaged makes an unexpected exit end the whole host. childGone and
 * childExitCode carry the exit back to the console loop.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.ServiceProcess;
using System.Text;
using System.Threading;

/// <summary>
/// ZenriVik Windows service supervisor.
///
/// Runs `node\node.exe server.js` as its child process. The child's output
/// goes to `data\logs\service.log`, or under ZENRIVIK_DATA when that is set.
/// The child is killed when the service is asked to stop or the machine
/// shuts down.
///
/// Under the SCM, an unexpected child exit makes the host exit non-zero, so
/// the SCM's failure actions restart the service. `--console` runs the child
/// until Ctrl+C. `--probe <ms>` reports whether the child stayed alive for the
/// given time.
/// </summary>
public sealed class ZenriVikHost : ServiceBase
{
    private readonly string nodePath;
    private readonly string scriptPath;
    private readonly string workDir;
    private readonly string serviceName;
    /// <summary>
    /// Null before StartChild and again after StopChild disposes it; ChildAlive and StopChild both
    /// depend on that null.
    /// </summary>
    private Process child;
    private string logPath;
    /// <summary>
    /// Set before every deliberate kill; the Exited handler reads it to tell a requested stop from
    /// a crash. No code here sets it back to false.
    /// </summary>
    private volatile bool stopping;
    private volatile bool scmManaged;
    /// <summary>
    /// Written only for an unexpected exit, so it stays 0 when the child was stopped on request.
    /// </summary>
    private volatile int childExitCode;
    /// <summary>
    /// Signalled on every child exit, expected or not; the console loop waits on it together with
    /// Ctrl+C.
    /// </summary>
    private readonly ManualResetEvent childGone = new ManualResetEvent(false);
    /// <summary>
    /// Serializes Append across the stdout, stderr and Exited callback threads, so the size check,
    /// the delete and the append never interleave.
    /// </summary>
    private static readonly object Gate = new object();

    public ZenriVikHost(string nodePath, string scriptPath, string workDir, string serviceName)
    {
        this.nodePath = nodePath;
        this.scriptPath = scriptPath;
        this.workDir = workDir;
        this.serviceName = serviceName;
        this.ServiceName = serviceName;
        // These flags make the SCM deliver the OnStop and OnShutdown calls below.
        this.CanStop = true;
        this.CanShutdown = true;
        this.AutoLog = true;
    }

    protected override void OnStart(string[] args)
    {
        StartChild();
    }

    protected override void OnStop()
    {
        // Must be set before StopChild kills the process, or the Exited handler would log a crash
        // and, under the SCM, call Environment.Exit.
        stopping = true;
        StopChild();
    }

    protected override void OnShutdown()
    {
        stopping = true;
        StopChild();
    }

    private void StartChild()
    {
        // If the log directory cannot be created, this is null and Append silently does nothing.
        this.logPath = ResolveLogPath();
        // The quotes keep a script path that contains spaces together as one argument.
        var psi = new ProcessStartInfo(nodePath, "\"" + scriptPath + "\"");
        psi.WorkingDirectory = workDir;
        psi.UseShellExecute = false;
        psi.CreateNoWindow = true;
        psi.RedirectStandardOutput = true;
        psi.RedirectStandardError = true;
        child = new Process();
        child.StartInfo = psi;
        // Data is null when a stream closes; Append ignores null, so end-of-stream writes no line.
        child.OutputDataReceived += delegate(object sender, DataReceivedEventArgs e) { Append(e.Data); };
        child.ErrorDataReceived += delegate(object sender, DataReceivedEventArgs e) { Append(e.Data); };
        // Captured so the handler reads the exit code of this process even after StopChild has set
        // the field to null.
        var started = this.child;
        // Without this, Exited never fires and childGone is never set.
        child.EnableRaisingEvents = true;
        child.Exited += delegate
        {
            if (stopping)
            {
                childGone.Set();
                return;
            }
            int code;
            // If reading ExitCode throws, the exit is recorded as code 1.
            try { code = started.ExitCode; }
            catch { code = 1; }
            childExitCode = code;
            Append("host: child exited with code " + code);
            childGone.Set();
            if (!scmManaged)
            {
                return;
            }
            // Supervised mode only: with the interactive/probe hosts the
            // caller decides whether a child exit is normal. Under the SCM an
            // unexpected exit must surface so the SCM's failure actions
            // restart the service.
            Append("host: unexpected child exit; exiting so the SCM applies failure actions");
            // An exit code of 0 still counts as a failure here: the child exiting with 3 makes the
            // host exit 3, and 0 makes it exit 1.
            Environment.Exit(code == 0 ? 1 : code);
        };
        // Handlers are attached before Start so no exit is missed; the asynchronous reads can only
        // begin once the process has started.
        child.Start();
        child.BeginOutputReadLine();
        child.BeginErrorReadLine();
        Append("host: started pid " + child.Id);
    }

    private void StopChild()
    {
        if (child == null)
        {
            return;
        }
        try
        {
            if (!child.HasExited)
            {
                Append("host: stopping pid " + child.Id);
                child.Kill();
                // Waits at most 15 seconds; the Exited handler sees stopping set and only signals
                // childGone.
                child.WaitForExit(15000);
            }
        }
        catch (Exception e)
        {
            Append("host: stop failed: " + e.Message);
        }
        finally
        {
            // Runs even if Kill threw, so a second StopChild call returns at the null check and
            // ChildAlive reports false.
            child.Dispose();
            child = null;
        }
    }

    // -- logging -------------------------------------------------------------

    private string ResolveLogPath()
    {
        string data = Environment.GetEnvironmentVariable("ZENRIVIK_DATA");
        if (String.IsNullOrEmpty(data))
        {
            data = Path.Combine(workDir, "data");
        }
        try
        {
            string dir = Path.Combine(data, "logs");
            Directory.CreateDirectory(dir);
            return Path.Combine(dir, "service.log");
        }
        catch
        {
            return null;
        }
    }

    private void Append(string line)
    {
        if (line == null || logPath == null)
        {
            return;
        }
        lock (Gate)
        {
            try
            {
                var fi = new FileInfo(logPath);
                // Once the file passes 8 MiB (8,388,608 bytes), it is deleted and this line starts
                // a new file, so no older history is kept.
                if (fi.Exists && fi.Length > 8 * 1024 * 1024)
                {
                    File.Delete(logPath);
                }
                // Timestamps are UTC, one line per call.
                File.AppendAllText(logPath,
                    DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss") + " " + line + Environment.NewLine,
                    Encoding.UTF8);
            }
            catch
            {
                // logging must never take the service down
            }
        }
    }

    // -- entry point ---------------------------------------------------------

    public static int Main(string[] argv)
    {
        // Only the first argument is checked for a mode switch, and either switch shifts the
        // positional arguments.
        bool console = argv.Length > 0 && argv[0] == "--console";
        bool probe = argv.Length > 0 && argv[0] == "--probe";
        int offset = (console || probe) ? 1 : 0;
        int probeMs = 0;
        if (probe)
        {
            // A missing or non-numeric value falls back to 20000 ms, and offset becomes 2 either
            // way, so the argument after --probe is always taken as the time.
            if (argv.Length < 2 || !Int32.TryParse(argv[1], out probeMs))
            {
                probeMs = 20000;
            }
            offset = 2;
        }

        string nodePath, scriptPath, workDir;
        string serviceName;
        // Fewer positional arguments than three triggers auto-detection: for example, `--console a
        // b` has length 3 with offset 1, needs 4, and so ignores a and b.
        if (argv.Length < offset + 3)
        {
            // No arguments: resolve the layout beside this executable and,
            // when it is incomplete, fall back to ZENRIVIK_HOME.
            var baseDir = AppDomain.CurrentDomain.BaseDirectory;
            nodePath = Path.Combine(Path.Combine(baseDir, "node"), "node.exe");
            scriptPath = Path.Combine(baseDir, "server.js");
            workDir = baseDir;
            serviceName = "ZenriVik";
            if (!File.Exists(nodePath) || !File.Exists(scriptPath))
            {
                var home = Environment.GetEnvironmentVariable("ZENRIVIK_HOME");
                if (!String.IsNullOrEmpty(home))
                {
                    var homeNode = Path.Combine(Path.Combine(home, "node"), "node.exe");
                    var homeScript = Path.Combine(home, "server.js");
                    if (File.Exists(homeNode) && File.Exists(homeScript))
                    {
                        nodePath = homeNode;
                        scriptPath = homeScript;
                        workDir = home;
                        baseDir = home;
                    }
                }
            }
            if (!File.Exists(nodePath) || !File.Exists(scriptPath))
            {
                Console.Error.WriteLine("usage: ZenriVikService.exe [--console|--probe <ms>] <node.exe> <server.js> <workDir> [serviceName]");
                Console.Error.WriteLine("auto-detect failed under " + baseDir + " (node.exe / server.js missing)");
                return 2;
            }
        }
        else
        {
            nodePath = argv[offset];
            scriptPath = argv[offset + 1];
            workDir = argv[offset + 2];
            serviceName = argv.Length > offset + 3 ? argv[offset + 3] : "ZenriVik";
        }
        // Explicit paths are checked here; auto-detected ones have already passed the same test.
        // Both failures return 2.
        if (!File.Exists(nodePath))
        {
            Console.Error.WriteLine("node not found: " + nodePath);
            return 2;
        }
        if (!File.Exists(scriptPath))
        {
            Console.Error.WriteLine("server not found: " + scriptPath);
            return 2;
        }

        var svc = new ZenriVikHost(nodePath, scriptPath, workDir, serviceName);
        if (probe)
        {
            svc.StartChildForConsole();
            Console.WriteLine("host: probing for " + probeMs + " ms");
            // The child is not watched during the sleep; only its state at the end is sampled.
            Thread.Sleep(probeMs);
            bool alive = svc.ChildAlive;
            svc.StopChildForConsole();
            Console.WriteLine("host: child alive during probe: " + alive);
            return alive ? 0 : 1;
        }
        if (console)
        {
            svc.StartChildForConsole();
            var stop = new ManualResetEvent(false);
            Console.CancelKeyPress += delegate(object sender, ConsoleCancelEventArgs e)
            {
                e.Cancel = true;
                stop.Set();
            };
            Console.WriteLine("host: running; press Ctrl+C to stop");
            var handles = new WaitHandle[] { stop, svc.ChildGoneEvent };
            // Index 0 means Ctrl+C was pressed, and index 1 means the child exited by itself.
            int which = WaitHandle.WaitAny(handles);
            if (which == 1)
            {
                // The Exited handler writes childExitCode before it sets childGone, so the value
                // is current here.
                Console.WriteLine("host: child exited with code " + svc.ChildExitCode);
                svc.StopChildForConsole();
                // Interactive/probe hosts leave the exit policy to the caller:
                // the supervised path is the SCM branch below, where exiting
                // non-zero is what triggers the service failure actions.
                return svc.ChildExitCode != 0 ? svc.ChildExitCode : 1;
            }
            // After Ctrl+C, stopping is set before the kill, so the exit counts as expected and
            // the host returns 0.
            svc.StopChildForConsole();
            return 0;
        }
        // Marked before ServiceBase.Run blocks the main thread: once the child
        // reports an unexpected exit the host exits non-zero so the SCM
        // failure actions restart the service rather than leaving it
        // half-stopped.
        svc.MarkScmManaged();
        // Blocks until the service stops; an unexpected child exit leaves through Environment.Exit
        // instead of returning here.
        ServiceBase.Run(svc);
        return 0;
    }

    /// <summary>whether the child process is currently running</summary>
    public bool ChildAlive
    {
        // Once StopChild has run, the field is null and this reports false.
        get { return child != null && !child.HasExited; }
    }

    public void StartChildForConsole()
    {
        StartChild();
    }

    public void StopChildForConsole()
    {
        // Marks the stop as requested, the same way OnStop does, so the Exited handler treats the
        // kill as expected.
        stopping = true;
        StopChild();
    }

    public void MarkScmManaged()
    {
        this.scmManaged = true;
    }

    public WaitHandle ChildGoneEvent
    {
        get { return childGone; }
    }

    public int ChildExitCode
    {
        get { return childExitCode; }
    }
}
