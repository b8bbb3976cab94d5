using ZenriVel.DotNetShared;
using ZenriVel.DotNetShared.OS.Interfaces;
using Microsoft.Extensions.Logging;
using System;
using System.Runtime.InteropServices;
using Windows.Win32;
using Windows.Win32.Media;


namespace ZenriVel.OS.Windows
{
    /// <summary>
    /// Wraps a Windows multimedia timer. The callback runs on a system thread, so Elapsed handlers
    /// run off the caller's thread.
    /// </summary>
    public class MultimediaTimer : IHighResTimer, IDisposable
    {
        private readonly ILogger logger = Global.LogFactory.CreateLogger<MultimediaTimer>();
        [Flags]
        private enum fuEvent : uint
        {
            /// <summary>
            /// TIME_ONESHOT and TIME_CALLBACK_FUNCTION are both zero, so OR-ing them adds nothing.
            /// Only TIME_PERIODIC changes the mode.
            /// </summary>
            TIME_ONESHOT = 0,
            TIME_PERIODIC = 1,
            TIME_CALLBACK_FUNCTION = 0,
        }

        public event EventHandler Elapsed;

        /// <summary>
        /// Kept in a field and held by a GCHandle so the delegate stays alive while native code can
        /// call into it.
        /// </summary>
        private readonly LPTIMECALLBACK timerCallback;
        private readonly object syncLock = new();

        private bool disposed = false;

        // Use this to keep proper ref counting on the timerCallback deleagte.
        private GCHandle gchandle;

        // The ID of the timer event (system wide unique), 0 until started.
        private uint id = 0;

        // Creates a new Multimedia timer with default settings.
        public MultimediaTimer(int interval)
        {
            Interval = interval;

            AutoReset = true;
            Enabled = false;

            // Created once; every timer started from this instance reuses the same delegate.
            timerCallback = new LPTIMECALLBACK(CallbackFunction);

            // GCHandle keeps proper ref counting on the timerCallback delegate.
            gchandle = GCHandle.Alloc(timerCallback);
        }

        // Finalizes an instance of the MultimediaTimer class.
        ~MultimediaTimer()
        {
            Dispose(false);
        }

        public bool AutoReset { get; set; }

        public bool Enabled { get; private set; }

        public int Interval { get; set; }

        public void Dispose()
        {
            // Clearing Elapsed first means a callback still in flight after this point invokes
            // nothing.
            Elapsed = null;

            Dispose(true);
            GC.SuppressFinalize(this);
        }

        // Starts the timer.
        public void Start()
        {
            lock (syncLock)
            { 
                // Kill any existing timer.
                Stop();

                // Set the Enabled state before we start the timer (as we could get a 
                // timercallback before we know it.
                Enabled = false;

                // Set up the timer event type: periodic when AutoReset is set, otherwise one-shot.
                fuEvent fuEvent = fuEvent.TIME_CALLBACK_FUNCTION | (AutoReset ? fuEvent.TIME_PERIODIC : fuEvent.TIME_ONESHOT);

                // Create and start our timer by calling the timeSetEvent function.
                id = PInvoke.timeSetEvent((uint)Interval, 0, timerCallback, UIntPtr.Zero, (uint)fuEvent);

                // timeSetEvent returns 0 on failure. In that case id stays 0, so a later Stop does
                // nothing.
                if (id == 0)
                    throw new Exception("timeSetEvent error");

                logger.LogInformation("Timer {id} started", id);

                // Update enabled state if success.
                Enabled = true;
            }
        }

        // Stop the timer.
        public void Stop()
        {
            lock (syncLock)
            {
                // An id of 0 means no timer is running, so repeated Stop calls are harmless.
                if (id != 0)
                {
                    PInvoke.timeKillEvent(id);
                    logger.LogInformation("Timer {id} stopped", id);
                    // Resetting id prevents the same timer from being killed twice.
                    id = 0;

                    Enabled = false;
                }
            }
        }

        private void CallbackFunction(uint timerId, uint umsg, nuint dwuser, nuint dw1, nuint dw2)
        {
            // Callback from the multimedia timer stub that calls the external delegate;

            try
            {
                // Exceptions are swallowed because nothing above this native timer thread would
                // catch them.
                Elapsed?.Invoke(this, EventArgs.Empty);
            }
            catch (Exception) { }
        }

        // For the IDisposable.
        private void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    // Cleanup managed objects by calling their Dispose() methods.                      
                    Stop();
                    Elapsed = null;
                }

                // Freed on both the dispose and the finalizer paths. The disposed flag prevents a
                // second Free.
                gchandle.Free();
            }
            disposed = true;
        }
    }
}
