/*
 * Entry point. It takes an optional first argument as the host for Api and RequestLogMo, starts a
 * background Databank settlement unless Utils.isSettlement is set, then shows the Listener form
 * minimised and out of the taskbar. ShowDialog blocks Main until the form closes, and since the
 * service threads are background threads, closing the form ends the process.
 */
using Melnelin.Local.Client.Khaan;
using System;
using System.Threading;
using System.Windows.Forms;

namespace Melnelin.Local.Client
{
    class Program
    {
        static void Main(string[] args)
        {
            // An optional back-office address replaces the built-in one.
            if (args.Length > 0)
                Api.host = RequestLogMo.host = args[0];
            // Settlement runs on its own thread, so the listener starts without waiting for the
            // terminal.
            new Thread(() =>
            {
                try
                {
                    if (!Utils.isSettlement)
                    {
                        MyResult settled = Databank.Settlement();
                        if (!settled.status) PrintLogger.Warn("SYSTEM", "Khaan settlement failed: " + settled.message);
                    }
                }
                catch (Exception ex) { PrintLogger.Error("SYSTEM", "✗ Khaan settlement failed: " + ex.Message, ex); }
            }) { IsBackground = true }.Start();

            var f = new Listener();
            f.ShowInTaskbar = false;
            f.ControlBox = false;
            f.StartPosition = FormStartPosition.Manual;
            f.Location = new System.Drawing.Point(0, 0);

            f.Text = "Ones Local Service";
            f.ShowIcon = false;
            f.WindowState = FormWindowState.Minimized;

            // Runs the form's message loop on the main thread; the form's constructor has already
            // started the HTTP listener.
            f.ShowDialog();
        }
    }
}
