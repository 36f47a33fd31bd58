// Stand-in for Excel-DNA's log display: records lines and lists them in a Windows Forms window.
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows.Forms;

namespace ExcelDna.Logging
{
    public static class LogDisplay
    {
        static readonly List<string> _lines = new List<string>();

        public static void RecordLine(string format, params object[] args)
        {
            lock (_lines)
            {
                _lines.Add(string.Format(format, args));
            }
        }

        /// <summary>
        /// Returns at once: the window runs its own message loop on its own thread, since the
        /// callers have none.
        /// </summary>
        public static void Show()
        {
            object[] lines;
            lock (_lines)
            {
                lines = _lines.ToArray();
            }
            Thread window = new Thread(() =>
            {
                Form form = new Form { Text = "Log", Width = 600, Height = 400 };
                ListBox list = new ListBox { Dock = DockStyle.Fill };
                list.Items.AddRange(lines);
                form.Controls.Add(list);
                Application.Run(form);
            });
            window.IsBackground = true;
            window.SetApartmentState(ApartmentState.STA);
            window.Start();
        }
    }
}
