// Stand-in for the Windows multimedia timer (winmm timeSetEvent/timeKillEvent), which is not
// here: each timer event is a System.Threading.Timer that calls the callback, periodic or
// one-shot as fuEvent says.
using Windows.Win32.Media;

namespace Windows.Win32.Media
{
    public delegate void LPTIMECALLBACK(uint uTimerID, uint uMsg, nuint dwUser, nuint dw1, nuint dw2);
}

namespace Windows.Win32
{
    public static partial class PInvoke
    {
        private const uint TIME_PERIODIC = 1;
        private const uint MMSYSERR_INVALPARAM = 11;

        private static readonly Dictionary<uint, Timer> timerEvents = new();
        private static uint lastTimerId;

        /// <summary>
        /// Starts a timer event; returns its id (from 1), or 0 when the delay or the callback is
        /// not valid.
        /// </summary>
        public static uint timeSetEvent(uint uDelay, uint uResolution, LPTIMECALLBACK lpTimeProc, nuint dwUser, uint fuEvent)
        {
            if (uDelay == 0 || lpTimeProc == null)
                return 0;

            bool periodic = (fuEvent & TIME_PERIODIC) != 0;
            lock (timerEvents)
            {
                uint id = ++lastTimerId;
                timerEvents[id] = new Timer(_ =>
                {
                    // A one-shot event is over once it has fired, as on Windows.
                    if (!periodic)
                        _ = timeKillEvent(id);
                    lpTimeProc(id, 0, dwUser, 0, 0);
                }, null, uDelay, periodic ? uDelay : Timeout.Infinite);
                return id;
            }
        }

        /// <summary>
        /// Cancels a timer event; 0 on success, MMSYSERR_INVALPARAM for an id that is not running.
        /// </summary>
        public static uint timeKillEvent(uint uTimerID)
        {
            lock (timerEvents)
            {
                if (!timerEvents.TryGetValue(uTimerID, out Timer? timer))
                    return MMSYSERR_INVALPARAM;
                timerEvents.Remove(uTimerID);
                timer.Dispose();
                return 0;
            }
        }
    }
}
