using System.Runtime.InteropServices;
using System.Text;

namespace QUAVIRA.Host.Common
{
    /// <summary>
    /// Connects the launcher's output to a console. A Windows GUI exe has no console of its own, so the
    /// process joins the console of the command that started it, or opens one of its own when asked.
    /// Nothing is wired while either output stream is redirected. Everything fails soft: output is never
    /// required, so a launch without a console is usable and silent.
    /// </summary>
    static class ConsoleWindow
    {
        private const int AttachParentProcess = -1;
        private const int StdOutputHandle = -11;
        private const int StdErrorHandle = -12;

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool AttachConsole(int processId);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool AllocConsole();

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr GetStdHandle(int which);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool SetConsoleOutputCP(uint codePage);

        /// <returns><c>"terminal"</c> when the output streams came from a terminal,
        /// <c>"window"</c> when <paramref name="ownWindow"/> caused a console to be allocated,
        /// <c>"redirected"</c> when output was redirected to a file or pipe and nothing was wired to
        /// the console, or <c>"none"</c> when the host has no console and none was allocated.</returns>
        public static string Connect(bool ownWindow)
        {
            // Off Windows the streams already reach the terminal, so there is nothing to attach.
            if (!OperatingSystem.IsWindows())
                return "terminal";

            // A handle already in place means output goes to a file or pipe; it is left as it is.
            if (HasHandle(StdOutputHandle) || HasHandle(StdErrorHandle))
                return "redirected";

            // AttachParentProcess (-1) joins the console of the parent process. This fails when
            // the parent has none, for example a launch from a desktop shortcut.
            if (AttachConsole(AttachParentProcess))
            {
                Reopen();
                return "terminal";
            }

            // No console to join: open one of its own when asked.
            if (ownWindow && AllocConsole())
            {
                // Code page 65001 is UTF-8, which matches the writer that Reopen installs.
                SetConsoleOutputCP(65001);
                Reopen();
                return "window";
            }

            return "none";
        }

        private static bool HasHandle(int which)
        {
            var handle = GetStdHandle(which);
            // GetStdHandle gives zero or -1 when no handle is set. Only a real handle counts as
            // output that is already redirected.
            return handle != IntPtr.Zero && handle != new IntPtr(-1);
        }

        private static void Reopen()
        {
            try
            {
                // Attaching does not rebind the Console streams the runtime set up without a
                // console, so CONOUT$ is opened directly. UTF8Encoding(false) writes no byte-order
                // mark, and AutoFlush shows each write at once.
                var console = new StreamWriter(new FileStream("CONOUT$", FileMode.Open, FileAccess.Write, FileShare.ReadWrite), new UTF8Encoding(false))
                {
                    AutoFlush = true,
                };
                Console.SetOut(console);
                // Output and error share one writer, so their lines interleave in the order they
                // were written.
                Console.SetError(console);
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }
}
