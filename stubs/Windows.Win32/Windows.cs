// Stand-in for the user32 window calls that the project makes on Windows (registered messages,
// foreground and active window, thread window enumeration, owner lookup): they act on Mono's
// WinForms windows, found by handle with Control.FromHandle.
using System.Windows.Forms;
using Windows.Win32.Foundation;
using Windows.Win32.UI.WindowsAndMessaging;

namespace Windows.Win32.UI.WindowsAndMessaging
{
    public enum GET_WINDOW_CMD : uint
    {
        GW_OWNER = 4,
    }

    public delegate BOOL WNDENUMPROC(HWND hWnd, LPARAM lParam);
}

namespace Windows.Win32
{
    public static partial class PInvoke
    {
        /// <summary>
        /// Registered message ids start here on Windows and are shared by every caller of one name.
        /// </summary>
        private const uint FirstRegisteredMessage = 0xC000;

        private static readonly Dictionary<string, uint> registeredMessages = new(StringComparer.OrdinalIgnoreCase);

        public static uint RegisterWindowMessage(string lpString)
        {
            lock (registeredMessages)
            {
                if (!registeredMessages.TryGetValue(lpString, out uint id))
                {
                    id = FirstRegisteredMessage + (uint)registeredMessages.Count;
                    registeredMessages.Add(lpString, id);
                }
                return id;
            }
        }

        public static uint GetCurrentThreadId() => (uint)Environment.CurrentManagedThreadId;

        /// <summary>
        /// Calls lpEnumFunc for each top-level window that the thread created, until it returns false.
        /// </summary>
        public static BOOL EnumThreadWindows(uint dwThreadId, WNDENUMPROC lpEnumFunc, LPARAM lParam)
        {
            // Another thread's windows answer InvokeRequired on this one.
            if (dwThreadId != GetCurrentThreadId())
                return false;

            foreach (Form form in Application.OpenForms.Cast<Form>().Where(f => !f.InvokeRequired).ToArray())
            {
                if (!lpEnumFunc(new HWND(form.Handle), lParam))
                    break;
            }
            return true;
        }

        public static BOOL IsWindowVisible(HWND hWnd) => Control.FromHandle(hWnd) is { Visible: true };

        public static HWND GetWindow(HWND hWnd, GET_WINDOW_CMD uCmd) =>
            uCmd == GET_WINDOW_CMD.GW_OWNER && Control.FromHandle(hWnd) is Form { Owner: Form owner } ? new HWND(owner.Handle) : HWND.Null;

        public static BOOL SetForegroundWindow(HWND hWnd)
        {
            if (Control.FromHandle(hWnd) is not Form form)
                return false;
            Activate(form);
            return true;
        }

        /// <summary>
        /// Activates the window; returns the window that was active before, or null on failure.
        /// </summary>
        public static HWND SetActiveWindow(HWND hWnd)
        {
            if (Control.FromHandle(hWnd) is not Form form)
                return HWND.Null;
            HWND previous = new(Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.ContainsFocus)?.Handle ?? IntPtr.Zero);
            Activate(form);
            return previous;
        }

        /// <summary>
        /// Activation gives a window the keyboard focus on Windows; under X11 the focus is asked for
        /// on its own, since no window manager may be there to hand it on.
        /// </summary>
        private static void Activate(Form form)
        {
            form.Activate();
            form.Focus();
        }
    }
}
