/*
 * The desktop's start: reads the options the tray passes (--url, --route), --icon and --probe,
 * and runs MainWindow. In probe mode the time is the probe's budget: a window still open when it
 * runs out is closed, and the program ends with a non-zero code.
 */
using System;
using System.Windows.Forms;

namespace ZenriVik.Desktop
{
    internal static class Program
    {
        [STAThread]
        private static int Main(string[] args)
        {
            string url = "http://127.0.0.1:4711";
            string route = null;
            string iconDir = AppDomain.CurrentDomain.BaseDirectory;
            int probeMs = 0;
            for (int i = 0; i + 1 < args.Length; i++)
            {
                switch (args[i])
                {
                    case "--url": url = args[++i]; break;
                    case "--route": route = args[++i]; break;
                    case "--icon": iconDir = args[++i]; break;
                    case "--probe": int.TryParse(args[++i], out probeMs); break;
                }
            }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            using (MainWindow window = new MainWindow(url, route, iconDir, probeMs))
            {
                bool expired = false;
                if (probeMs > 0)
                {
                    Timer budget = new Timer { Interval = probeMs };
                    budget.Tick += delegate
                    {
                        budget.Stop();
                        expired = true;
                        window.Close();
                    };
                    budget.Start();
                }
                Application.Run(window);
                if (expired)
                {
                    Console.Error.WriteLine("desktop probe: no page within " + probeMs + " ms");
                    return 2;
                }
                return window.ProbeExitCode;
            }
        }
    }
}
