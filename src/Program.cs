/*
 * Keeps the app to a single instance per session. The first process to create the named mutex runs
 * BinsApplication. Later launches forward their request to that process over a named pipe and then
 * exit. Arguments become one pipe-delimited text command, such as OPEN_BIN or SHOW_MANAGER, that
 * is either sent or handed to BinsApplication along with the background flag.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using System.Windows;
using WinBins.Interop;

namespace WinBins
{
    public static class Program
    {
        /// <summary>
        /// The Local\\ prefix scopes the mutex to the current logon session, so each session can
        /// run its own instance.
        /// </summary>
        private const string MutexName = "Local\\WinBins_SingleInstance_Mutex_v1";
        /// <summary>
        /// Forwarded commands reach a running instance only if it serves a pipe with this same
        /// name.
        /// </summary>
        private const string PipeName = "WinBins_IPC_Pipe_v1";

        [STAThread]
        public static void Main(string[] args)
        {
            // Any exception here is swallowed so startup continues without the DPI setting.
            try { Win32Interop.SetProcessDpiAwarenessContext(new IntPtr(-4)); }
            catch { }

            Win32Interop.ClearAppStartingCursor();

            // Captured before argument parsing so an OPEN_BIN command carries where the pointer
            // was at launch.
            Win32Interop.POINT launchCursor;
            Win32Interop.GetCursorPos(out launchCursor);

            bool background;
            bool requestQuit;
            string payload = ParseArgsToPayload(args, launchCursor, out background, out requestQuit);

            bool createdNew;
            // createdNew is false when another process already made this mutex, and that process
            // is the one running the app.
            using (new Mutex(true, MutexName, out createdNew)) {
                if (!createdNew) {
                    if (requestQuit) {
                        SendIpcMessage("EXIT_APP");
                    } else {
                        // Grants foreground permission before sending, so the receiving instance
                        // may bring a window to the front.
                        Win32Interop.AllowSetForegroundWindow(-1);
                        SendIpcMessage(payload);
                    }
                    return;
                }

                // With no instance running, a quit request has nothing to close, so this process
                // just ends.
                if (requestQuit)
                    return;

                Win32Interop.SetCurrentProcessExplicitAppUserModelID("WinBins.Manager.App");
                BinsApplication app = new BinsApplication(payload, background);
                app.Run();
            }
        }

        /// <summary>
        /// Scans left to right and returns on the first command that has all its values, so flags
        /// count only when they come earlier. For example, --background --bin abc returns OPEN_BIN
        /// with background true, but --bin abc --background returns before the flag is seen. A
        /// command missing its values is skipped and scanning goes on. With the cursor at (100,
        /// 200), --bin abc yields OPEN_BIN|abc|100|200.
        /// </summary>
        private static string ParseArgsToPayload(string[] args, Win32Interop.POINT launchCursor, out bool background, out bool requestQuit)
        {
            background = false;
            requestQuit = false;
            if (args == null || args.Length == 0)
                return "SHOW_MANAGER";

            for (int i = 0; i < args.Length; i++)
            {
                string arg = args[i] ?? string.Empty;
                if (string.Equals(arg, "--bin", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(arg, "--open-bin", StringComparison.OrdinalIgnoreCase))
                {
                    if (i + 1 < args.Length)
                        return "OPEN_BIN|" + args[++i] + "|" + launchCursor.X + "|" + launchCursor.Y;
                }
                else if (string.Equals(arg, "--launch-item", StringComparison.OrdinalIgnoreCase))
                {
                    if (i + 2 < args.Length)
                    {
                        string binId = args[++i];
                        string itemId = args[++i];
                        return "LAUNCH_ITEM|" + binId + "|" + itemId;
                    }
                }
                else if (string.Equals(arg, "--open-all", StringComparison.OrdinalIgnoreCase))
                {
                    if (i + 1 < args.Length)
                        return "OPEN_ALL|" + args[++i];
                }
                else if (string.Equals(arg, "--add-item", StringComparison.OrdinalIgnoreCase))
                {
                    if (i + 1 < args.Length)
                        return "ADD_ITEM|" + args[++i];
                }
                else if (string.Equals(arg, "--add-path", StringComparison.OrdinalIgnoreCase))
                {
                    if (i + 2 < args.Length)
                    {
                        string binId = args[++i];
                        string path = args[++i];
                        return "ADD_PATH|" + binId + "|" + path;
                    }
                }
                else if (string.Equals(arg, "--profile", StringComparison.OrdinalIgnoreCase))
                {
                    if (i + 1 < args.Length)
                        return "SWITCH_PROFILE|" + args[++i];
                }
                else if (string.Equals(arg, "--flyout-options", StringComparison.OrdinalIgnoreCase))
                {
                    if (i + 1 < args.Length)
                        return "FLYOUT_OPTIONS|" + args[++i];
                }
                else if (string.Equals(arg, "--customize", StringComparison.OrdinalIgnoreCase))
                {
                    if (i + 1 < args.Length)
                        return "CUSTOMIZE_BIN|" + args[++i];
                }
                else if (string.Equals(arg, "--new-bin", StringComparison.OrdinalIgnoreCase))
                {
                    return "NEW_BIN";
                }
                else if (string.Equals(arg, "--search", StringComparison.OrdinalIgnoreCase))
                {
                    return "OPEN_SEARCH";
                }
                else if (string.Equals(arg, "--settings", StringComparison.OrdinalIgnoreCase))
                {
                    return "SHOW_SETTINGS";
                }
                else if (string.Equals(arg, "--background", StringComparison.OrdinalIgnoreCase))
                {
                    background = true;
                }
                else if (string.Equals(arg, "--quit", StringComparison.OrdinalIgnoreCase) ||
                         string.Equals(arg, "--exit", StringComparison.OrdinalIgnoreCase))
                {
                    requestQuit = true;
                }
            }

            // No command was found: a background-only launch gets an empty payload, and anything
            // else, including --quit alone, asks to show the manager.
            return background ? string.Empty : "SHOW_MANAGER";
        }

        /// <summary>
        /// Sends one newline-terminated message per connection. If no instance accepts within 400
        /// ms or writing fails, the error is swallowed and the message is dropped.
        /// </summary>
        private static void SendIpcMessage(string message)
        {
            try
            {
                using (var client = new NamedPipeClientStream(".", PipeName, PipeDirection.Out))
                {
                    client.Connect(400);
                    // Disposing the writer also closes the pipe stream, since StreamWriter owns it
                    // by default.
                    using (StreamWriter writer = new StreamWriter(client)) { writer.AutoFlush = true; writer.WriteLine(message); }
                }
            }
            catch { }
        }
    }
}
