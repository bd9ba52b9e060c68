/*
 * Tries a settlement step at startup, then opens the service window. A failed settlement is logged
 * either way. The window is a minimized form with no taskbar entry, icon or control box, shown
 * modally.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using Melnelin.Business;

namespace Melnelin.Local.Client
{
    class Program
    {
        static void Main(string[] args)
        {
            try
            {
                // Settlement runs only when the flag is false; a failure is logged and the
                // listener still opens.
                if (!Utils.isSettlement)
                {
                    MyResult settled = Databank.Settlement();
                    if (!settled.status) PrintLogger.Warn("SYSTEM", "Khaan settlement failed: " + settled.message);
                }
            }
            catch (Exception ex)
            {
                // Thrown exceptions are logged with their type and message, and startup goes on.
                PrintLogger.Error("SYSTEM", "✗ Khaan settlement failed: " + ex.Message, ex);
            }
            Listener listener = new Listener()
            {
                ShowInTaskbar = false,
                ControlBox = false,
                StartPosition = FormStartPosition.Manual,
                Location = new Point(0, 0),
                Text = "Ones Local Service",
                ShowIcon = false,
                WindowState = FormWindowState.Minimized,
            };
            // ShowDialog runs the form's message loop and blocks Main, so the process lives until
            // the form closes.
            listener.ShowDialog();
        }
    }
}
