/*
 * Runs a single-instance WinForms app. A named mutex marks the first process; any later launch
 * signals a named event and exits. The first instance runs the form, and a background thread
 * brings the form forward each time that event fires.
 */
namespace ObmeTix;

internal static class Program
{
    [STAThread]
    private static void Main()
    {
        // first is true only when this call created the mutex; the using keeps it owned until Main
        // returns.
        using var mutex = new Mutex(true, @"Local\ObmeTix.SingleInstance", out bool first);
        using var activateEvent = new EventWaitHandle(false, EventResetMode.AutoReset, @"Local\ObmeTix.Activate");

        if (!first)
        {
            // The event is AutoReset, so each later launch wakes the waiting thread once.
            activateEvent.Set();
            return;
        }

        Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
        Application.ThreadException += (_, e) => IxbeNex.TrayLog.Info($"[crash] UI: {e.Exception}");
        AppDomain.CurrentDomain.UnhandledException += (_, e) => IxbeNex.TrayLog.Info($"[crash] {e.ExceptionObject}");

        ApplicationConfiguration.Initialize();
        var form = new MainForm();

        new Thread(() =>
        {
            while (true)
            {
                activateEvent.WaitOne();
                try
                {
                    // BeginInvoke moves the work onto the UI thread; any exception is swallowed so
                    // the loop keeps waiting.
                    form.BeginInvoke(() =>
                    {
                        if (form.WindowState == FormWindowState.Minimized) form.WindowState = FormWindowState.Normal;
                        form.Show();
                        form.Activate();
                        // Setting TopMost on and then off raises the window above others without
                        // leaving it pinned.
                        form.TopMost = true;
                        form.TopMost = false;
                    });
                }
                catch { }
            }
        }) { IsBackground = true }.Start();

        Application.Run(form);
    }
}
