/*
 * Tracks whether a device is plugged in, loads the native library on the first successful connect,
 * and raises Initialise, Connected and Disconnected. Start applies the plugged-in state at once,
 * then starts a background thread that waits on the stop event and two driver event handles. Each
 * connect or disconnect signal is passed through the Threading helper, so SetPluggedInState and
 * the events it raises run on the dispatcher thread that built this object. Stop sets the shared
 * m_stopThreads event, which ends that loop.
 */
using System;
using System.Threading;
using Zalvazo.Helpers;

namespace FREQ7
{
    class ConnectionManager
    {
        Window1 m_window;
        /// <summary>
        /// Its constructor captures the dispatcher of the thread that constructs this
        /// ConnectionManager, and that is where monitor-thread callbacks run.
        /// </summary>
        Threading m_threadHelper = new Threading();
        /// <summary>
        /// A manual-reset event stays signalled once set, so a monitor thread started after Stop
        /// would leave the loop at its first wait.
        /// </summary>
        ManualResetEvent m_stopThreads = new ManualResetEvent(false);

        public event EventHandler Initialise;
        public event EventHandler Connected;
        public event EventHandler Disconnected;

		bool m_pluggedIn = false;
        /// <summary>
        /// Set once InitDll succeeds and never cleared here, so later connects skip InitDll and
        /// only raise Connected.
        /// </summary>
        bool m_dllInit = false;

        public ConnectionManager(Window1 window)
        {
            m_window = window;
        }

        public bool Start()
        {
            // The result is that of the first plug-in attempt, false if InitDll fails; the monitor
            // thread is started either way.
            bool ret = SetPluggedInState(true);

            Helpers.StartThread(Thread_DeviceConnectionMonitor);
            return ret;
        }

        public void Stop()
        {
            m_stopThreads.Set();
        }

        /// <summary>
        /// Matches Threading.ThreadSafeDelegate; args[0] must be a boxed bool.
        /// </summary>
        void SetPluggedInState(object[] args)
        {
            bool connected = (bool)args[0];
            SetPluggedInState(connected);
        }

        /// <summary>
        /// With true and the library not loaded, a successful InitDll raises Initialise then
        /// Connected and returns true, while a failed one calls FreeDll, resets m_pluggedIn and
        /// returns false with no event, so the next connect tries InitDll again. With true and the
        /// library loaded, only Connected is raised. With false, Disconnected is raised, false is
        /// returned and the library stays loaded.
        /// </summary>
        bool SetPluggedInState(bool value)
        {
            m_pluggedIn = value;
            if (m_pluggedIn)
            {
                if (m_dllInit == false)
                {
                    if (ConexantMethods.InitDll())
                    {
                        PR("m_pluggedIn: InitDll Success");
                        m_dllInit = true;
                        if (Initialise != null)
                        {
                            Initialise(this, new EventArgs());
                        }
                    }
                    else
                    {
                        PR("m_pluggedIn: InitDll failed");
                        ConexantMethods.FreeDll();
                        m_pluggedIn = false;
                    }
                }

                if (m_dllInit == true)
                {
                    if (Connected != null)
                    {
                        Connected(this, new EventArgs());
                    }
                }
            }
            else
            {
                if (Disconnected != null)
                {
                    Disconnected(this, new EventArgs());
                }
            }
            return m_pluggedIn;
        }

        void Thread_DeviceConnectionMonitor()
        {
            PR("Thread_DeviceConnectionMonitor: Starting");

            // Handles are enumerated in an indeterminate order, so 
            // attempt to enumerate it inside the thread
            Microsoft.Win32.SafeHandles.SafeWaitHandle connectHandle = ConexantMethods.GetDeviceEventHandle(ConexantMethods.DeviceEventType.Connect);
            Microsoft.Win32.SafeHandles.SafeWaitHandle disconnectHandle = ConexantMethods.GetDeviceEventHandle(ConexantMethods.DeviceEventType.Disconnect);

            if (connectHandle == null)
            {
                PR("Thread_DeviceConnectionMonitor: Failed to get the Connect event handle");
            }
            if (disconnectHandle == null)
            {
                PR("Thread_DeviceConnectionMonitor: Failed to get the Disconnect event handle");
            }

            // An event whose driver handle is missing keeps its own handle, which nothing sets.
            ManualResetEvent connectEvent = new ManualResetEvent(false);
            if (connectHandle != null)
            {
                connectEvent.SafeWaitHandle = connectHandle;
            }
            ManualResetEvent disconnectEvent = new ManualResetEvent(false);
            if (disconnectHandle != null)
            {
                disconnectEvent.SafeWaitHandle = disconnectHandle;
            }

            int ret = 0;
            bool exit = false;
            while (exit == false)
            {
                // WaitAny returns the lowest index among signalled handles, so index 0 (stop) wins
                // over a pending connect (1) or disconnect (2).
                ret = WaitHandle.WaitAny(new WaitHandle[] { m_stopThreads, connectEvent, disconnectEvent });
                if (ret == 1)
                {
                    PR("Event: Device Connected");
                    Thread.Sleep(500);

					// Dispatcher.Invoke blocks this thread until the handler has finished on the
					// dispatcher thread, so events reach listeners one at a time and in arrival
					// order.
					m_threadHelper.MakeThreadSafe(SetPluggedInState, new object[] { true });
                }
                else if (ret == 2)
                {
                    PR("Event: Device Disconnected");

					m_threadHelper.MakeThreadSafe(SetPluggedInState, new object[] { false });
                }
                else // stop requested or error
                {
                    exit = true;
                }
            }

            // Closing each wrapper also releases the driver handle assigned to it.
            connectEvent.Close();
            disconnectEvent.Close();

            PR("Thread_DeviceConnectionMonitor: Exiting");
        }

        void PR(string message)
        {
            Window1.PR("ConnectionManager", message);
        }
    }
}
