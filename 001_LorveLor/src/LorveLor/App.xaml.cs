using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace LorveLor
{
    public partial class App : Application
    {

        // Single-instance lock, held for the process's lifetime — exactly one
        // receiver window may be open per "target" (--connectid ID / --roomcode CODE
        // / --host HOST). The first launch wins and the rest hand control to its
        // window instead of piling another one up.
        private static Mutex    _targetMutex;          // first-claim-wins per target
        private static EventWaitHandle _activateEvent; // later launches signal this
        private static RegisteredWaitHandle _activateWait;

        private MainWindow _mainWindow;

        private const uint ASFW_ANY = 0xFFFFFFFF;
        /// <summary>
        /// A sentinel compared with ==; it cannot equal any name ClaimTargetOrSignalExisting
        /// returns, because those all begin with "Local\".
        /// </summary>
        private const string DUPLICATE = "\0duplicate\0";

        [DllImport("user32.dll", EntryPoint = "AllowSetForegroundWindow")]
        private static extern bool AllowSetForegroundWindow(uint dwProcessId);

        private static readonly string LogPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "EvsarixServer", "juppreceiver.log");

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            // Handlers are attached before anything else runs, so failures during the
            // single-instance claim are logged too.
            AppDomain.CurrentDomain.AssemblyResolve += ResolveFromAppDir;
            AppDomain.CurrentDomain.UnhandledException += OnUnhandledException;
            DispatcherUnhandledException += OnDispatcherUnhandledException;
            TaskScheduler.UnobservedTaskException += OnUnobservedTaskException;

            Log($"=== LorveLor started {DateTime.Now:yyyy-MM-dd HH:mm:ss} ===");

            string activateEventName = ClaimTargetOrSignalExisting();
            if (activateEventName == DUPLICATE)
            {
                Shutdown();
                return;
            }

            // The window exists before the wait is registered, but a signal arriving earlier is
            // still safe because the callback returns when _mainWindow is null.
            _mainWindow = new MainWindow();
            _mainWindow.Show();

            if (activateEventName != null)
                SetupActivateWait(activateEventName);
        }

        /// <summary>Claims the per-target single-instance lock for this process.</summary>
        /// <returns>
        ///   <c>DUPLICATE</c> if another receiver already holds the claim for this
        ///     target (the new process surfaced that window and must exit),
        ///   null             if there is no target or the lock couldn't be created
        ///     (the window opens without single-instance handling),
        ///   otherwise        the named event to wait on for later surface requests.
        /// </returns>
        private string ClaimTargetOrSignalExisting()
        {
            string target = ComputeTargetKey(Environment.GetCommandLineArgs());
            if (string.IsNullOrEmpty(target)) return null;   // no session target

            // Hashing keeps the kernel object name a fixed 64 hex characters whatever the target
            // text contains, including backslashes.
            string hash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
                System.Text.Encoding.UTF8.GetBytes(target)));

            // "Local\" = per-logon-session (other sessions keep their own copies);
            // won't match the screen-sharer's "Local\EvsarixShareTarget_" mutex
            string mutexName  = $@"Local\EvsarixRecvTarget_{hash}";
            string activateEv = $@"Local\EvsarixRecvTargetShow_{hash}";

            bool createdNew;
            try { _targetMutex = new Mutex(true, mutexName, out createdNew); }
            catch (Exception ex)
            {
                // e.g. UnauthorizedAccessException if the mutex is owned by another
                // account — fall back to "open anyway" rather than blocking startup
                Log($"[SingleInstance] mutex create failed ({ex.Message}) — opening anyway");
                return null;
            }

            // createdNew is false when the named mutex already existed, so another receiver for
            // this target owns it and the initial-ownership request had no effect.
            if (!createdNew)
            {
                // Someone with the same target already holds this window open — route
                // this launch to it and exit. AllowSetForegroundWindow(ANY) lets the
                // owning process bring its window to the front
                try
                {
                    // Must run before Set so the owning process may take the foreground when its
                    // wait callback fires.
                    AllowSetForegroundWindow(ASFW_ANY);
                    // If the event is not open yet (the owner is still starting up), nothing is
                    // signalled and this launch still exits.
                    if (EventWaitHandle.TryOpenExisting(activateEv, out var signal))
                    {
                        signal.Set();
                        signal.Dispose();
                    }
                }
                catch (Exception ex) { Log($"[SingleInstance] signal existing failed: {ex.Message}"); }

                Log($"[SingleInstance] receiver already open for target '{target}' — surfacing it, this launch exits");
                try { _targetMutex?.Dispose(); } catch { }
                // Nulling the field turns a later ReleaseTargetClaim into a no-op for the mutex,
                // so this process never calls ReleaseMutex on a claim it does not own.
                _targetMutex = null;   // we don't hold the claim; ReleaseTargetClaim() is a no-op
                return DUPLICATE;
            }

            Log($"[SingleInstance] first receiver for target '{target}'");
            return activateEv;
        }

        /// <summary>
        /// Releases this process's claim so a later "re-open this shared screen"
        /// launch isn't blocked by OUR stale claim.
        /// </summary>
        public static void ReleaseTargetClaim()
        {
            // Unregister comes before disposing the event so the thread pool stops waiting on a
            // handle that is about to be closed.
            try { _activateWait?.Unregister(null); } catch { }
            _activateWait = null;
            try { _activateEvent?.Dispose(); } catch { }
            _activateEvent = null;
            var m = _targetMutex;
            _targetMutex = null;
            if (m == null) return;
            // ReleaseMutex throws unless called on the thread that acquired the mutex; the empty
            // catch keeps shutdown going, and Dispose closes the handle either way.
            try { m.ReleaseMutex(); } catch { }   // we own it — release before Dispose
            try { m.Dispose(); } catch { }
            Log("[SingleInstance] target claim released (window closing)");
        }

        /// <summary>
        /// Wait on the claimed event so a later launch can surface this window.
        /// MUST NOT touch WPF from the wait thread — marshal to the Dispatcher.
        /// </summary>
        private void SetupActivateWait(string eventName)
        {
            try
            {
                // AutoReset means each Set wakes the callback once and then resets, so every
                // repeat launch surfaces the window one time.
                _activateEvent = new EventWaitHandle(false, EventResetMode.AutoReset, eventName);
                // -1 = wait forever; executeOnlyOnce=false keeps the wait armed
                _activateWait = ThreadPool.RegisterWaitForSingleObject(
                    _activateEvent, OnActivateSignaled, null, -1, false);
            }
            catch (Exception ex) { Log($"[SingleInstance] activate-wait setup failed: {ex.Message}"); }
        }

        private void OnActivateSignaled(object state, bool timedOut)
        {
            if (timedOut) return;
            try
            {
                // Invoke blocks the thread-pool wait thread until the UI thread has run the
                // restore; WPF objects may only be touched on the Dispatcher thread.
                Dispatcher.Invoke(() =>
                {
                    var w = _mainWindow;
                    if (w == null) return;   // no window yet
                    if (w.WindowState == WindowState.Minimized) w.WindowState = WindowState.Normal;
                    w.Show();
                    w.Activate();
                    // Topmost toggle is the reliable way past foreground-lock rules for a
                    // background-thread restore (Activate() alone often just flashes the taskbar)
                    w.Topmost = true;
                    w.Topmost = false;
                    w.Focus();
                });
            }
            catch (Exception ex) { Log($"[SingleInstance] surface window failed: {ex.Message}"); }
        }

        /// <summary>
        /// Derives the per-target claim key from the command line, so "already open"
        /// is judged per --connectid (P2P), --roomcode (WAN) or --host/--port.
        /// Returns null when none of them is present.
        /// </summary>
        private static string ComputeTargetKey(string[] args)
        {
            string connectId = null, roomCode = null, host = null, port = null;
            // Index 0 is the executable path. Matching ignores case, and a flag given as the last
            // argument with no value is ignored.
            for (int i = 1; i < args.Length; i++)
            {
                switch (args[i].ToLowerInvariant())
                {
                    case "--connectid":   if (i + 1 < args.Length) connectId = args[++i]; break;
                    case "--roomcode":    if (i + 1 < args.Length) roomCode  = args[++i]; break;
                    case "--host":        if (i + 1 < args.Length) host      = args[++i]; break;
                    case "--port":        if (i + 1 < args.Length) port      = args[++i]; break;
                }
            }
            if (!string.IsNullOrEmpty(connectId)) return "cid:" + connectId;
            if (!string.IsNullOrEmpty(roomCode))  return "room:" + roomCode;
            if (!string.IsNullOrEmpty(host))      return "host:" + host + ":" + (port ?? "3000");
            return null;
        }

        /// <summary>
        /// Returning null lets normal resolution failure proceed. Only "&lt;simple name&gt;.dll" in
        /// the base directory is tried; version and culture are ignored.
        /// </summary>
        private static Assembly ResolveFromAppDir(object sender, ResolveEventArgs args)
        {
            try
            {
                string name = new AssemblyName(args.Name).Name;
                if (string.IsNullOrEmpty(name)) return null;

                string path = Path.Combine(AppContext.BaseDirectory, name + ".dll");
                if (File.Exists(path))
                {
                    Log($"[AssemblyResolve] Loading {name} from app dir");
                    return Assembly.LoadFrom(path);
                }
            }
            catch (Exception ex) { Log($"[AssemblyResolve] failed for {args.Name}: {ex.Message}"); }
            return null;
        }

        private void OnUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            var ex = e.ExceptionObject as Exception;
            Log($"FATAL UNHANDLED EXCEPTION (IsTerminating={e.IsTerminating}):\n{ex}");
            // A dialog is shown only when the runtime is about to terminate; non-fatal reports are
            // just logged.
            if (e.IsTerminating)
            {
                MessageBox.Show(
                    "LorveLor crashed with an unhandled exception.\n\nDetails:\n" + ex?.Message +
                    "\n\nPlease check the log at:\n" + LogPath,
                    "Fatal Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            Log($"DISPATCHER UNHANDLED EXCEPTION:\n{e.Exception}");
            MessageBox.Show(
                "An error occurred:\n\n" + e.Exception.Message + "\n\nPlease check the log at:\n" + LogPath,
                "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            // Marking the exception handled keeps the app running after the dialog.
            e.Handled = true;
        }

        private void OnUnobservedTaskException(object sender, UnobservedTaskExceptionEventArgs e)
        {
            Log($"UNOBSERVED TASK EXCEPTION:\n{e.Exception}");
            // Marking it observed stops the runtime escalating the unobserved task exception.
            e.SetObserved();
        }

        private static void Log(string message)
        {
            try
            {
                // Every failure is swallowed, so logging never throws into a crash handler.
                Directory.CreateDirectory(Path.GetDirectoryName(LogPath));
                File.AppendAllText(LogPath, $"[{DateTime.Now:HH:mm:ss.fff}] {message}\n");
            }
            catch { }
        }
    }
}
