/*
 * Shows a read-only table of notice dictionaries that the caller has already fetched, one row per
 * entry in the order given, with title, message, level and time columns. Entries that are not
 * dictionaries are skipped, and an empty result shows a single placeholder row. The console and
 * quarantine buttons call the caller's handlers but do not close the window. Only the close button
 * or Escape closes it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;

namespace ZenriVik.Tray
{
    /// <summary>
    /// The menu's "Notificări": the service's latest notices, newest first, with buttons for the
    /// console and the quarantine.
    /// </summary>
    internal sealed class NoticeListWindow : Form
    {
        public NoticeListWindow(List<object> notices, EventHandler openConsole, EventHandler openQuarantine)
        {
            Text = "ZenriVik — Notificări";
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(720, 400);
            Font = new Font("Segoe UI", 9f);

            ListView list = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true };
            list.Columns.Add("Titlu", 190);
            list.Columns.Add("Mesaj", 290);
            list.Columns.Add("Nivel", 70);
            list.Columns.Add("Ora", 150);
            foreach (object entry in notices)
            {
                Dictionary<string, object> notice = entry as Dictionary<string, object>;
                if (notice == null) continue;
                list.Items.Add(new ListViewItem(new[] { Field(notice, "title"), Field(notice, "body"), Field(notice, "level"), Time(Field(notice, "time")) }));
            }
            // The placeholder also appears when every entry was skipped, not only when the list
            // itself is empty.
            if (list.Items.Count == 0) list.Items.Add(new ListViewItem(new[] { "Nicio notificare", string.Empty, string.Empty, string.Empty }));

            FlowLayoutPanel buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 44, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(6) };
            Button close = new Button { Text = "Închide", AutoSize = true };
            close.Click += delegate { Close(); };
            Button quarantine = new Button { Text = "Vezi carantina", AutoSize = true };
            // Unlike the alert window, this button does not add a closing delegate, so the list
            // stays open after the handler runs.
            quarantine.Click += openQuarantine;
            Button console = new Button { Text = "Deschide consola", AutoSize = true };
            console.Click += openConsole;
            buttons.Controls.Add(close);
            buttons.Controls.Add(quarantine);
            buttons.Controls.Add(console);

            // The Fill list is added before the bottom panel, so it is docked last and takes only
            // the space the buttons leave.
            Controls.Add(list);
            Controls.Add(buttons);
            CancelButton = close;
        }

        private static string Field(Dictionary<string, object> notice, string key)
        {
            object value;
            // A missing key or a null value gives an empty cell. Anything else is converted with
            // the invariant culture, so a numeric level 3 shows as "3".
            return notice.TryGetValue(key, out value) && value != null ? Convert.ToString(value, CultureInfo.InvariantCulture) : string.Empty;
        }

        /// <summary>
        /// Shows an ISO time in local time; anything else as it came.
        /// </summary>
        private static string Time(string value)
        {
            DateTime time;
            // RoundtripKind keeps a trailing Z or offset, so such a time is converted to the
            // machine's local zone before it is formatted. A string that does not parse, including
            // an empty one, is shown unchanged.
            return DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out time)
                ? time.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)
                : value;
        }
    }
}
