/*
 * Builds a fixed, always-on-top dialog for one critical notice from the values the tray passes in:
 * a red title, the body, an optional file line and a row of buttons. Nothing is fetched here, and
 * every text comes from the constructor arguments. The console and quarantine buttons run the
 * caller's handlers and then close the dialog.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace ZenriVik.Tray
{
    /// <summary>
    /// The window a critical notice opens: its title, text and target, with buttons for the
    /// console, the quarantine (when the notice names a quarantined file) and closing.
    /// </summary>
    internal sealed class AlertWindow : Form
    {
        public AlertWindow(
            string level,
            string kind,
            string title,
            string body,
            string target,
            string quarantineId,
            string iconDir,
            EventHandler openConsole,
            EventHandler openQuarantine)
        {
            Text = "ZenriVik — " + Brand.StraplineFor(kind);
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            TopMost = true;
            ClientSize = new Size(480, 230);
            BackColor = Color.White;
            Font = new Font("Segoe UI", 9f);
            try
            {
                // Only the "critical" level picks the alert icon. A missing file, or an icon that
                // fails to load, leaves the form's default icon because the catch swallows the
                // error.
                string path = Path.Combine(iconDir, level == "critical" ? "zenrivik-alert.ico" : "zenrivik.ico");
                if (File.Exists(path)) Icon = new Icon(path);
            }
            catch (Exception) { }

            Label titleLabel = new Label { Text = title, Dock = DockStyle.Top, Height = 40, Font = new Font("Segoe UI", 13f), ForeColor = Color.FromArgb(160, 24, 24), Padding = new Padding(12, 10, 12, 0) };
            Label bodyLabel = new Label { Text = body, Dock = DockStyle.Top, Height = 64, Padding = new Padding(12, 6, 12, 0) };
            // An empty or null target still adds the 40-pixel label, only without text, so the
            // layout is the same either way.
            Label targetLabel = new Label { Text = string.IsNullOrEmpty(target) ? string.Empty : "Fișier: " + target, Dock = DockStyle.Top, Height = 40, Padding = new Padding(12, 0, 12, 0), ForeColor = Color.FromArgb(96, 108, 124) };

            // RightToLeft flow puts the first button added at the right edge, so from right to
            // left the row reads close, quarantine (when present), console.
            FlowLayoutPanel buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 48, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(8) };
            Button close = new Button { Text = "Închide", AutoSize = true };
            close.Click += delegate { Close(); };
            buttons.Controls.Add(close);
            if (!string.IsNullOrEmpty(quarantineId))
            {
                Button quarantine = new Button { Text = "Vezi carantina", AutoSize = true };
                // The caller's handler is attached before the closing delegate, so it runs first
                // and the window closes afterwards.
                quarantine.Click += openQuarantine;
                quarantine.Click += delegate { Close(); };
                buttons.Controls.Add(quarantine);
            }
            Button console = new Button { Text = "Deschide consola", AutoSize = true };
            console.Click += openConsole;
            console.Click += delegate { Close(); };
            buttons.Controls.Add(console);

            // Docked controls are laid out from the last one added to the first. Adding the
            // buttons last pins them to the bottom, and adding target, body, then title stacks the
            // labels with the title on top.
            Controls.Add(targetLabel);
            Controls.Add(bodyLabel);
            Controls.Add(titleLabel);
            Controls.Add(buttons);
            CancelButton = close;
        }
    }
}
