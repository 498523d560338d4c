/*
 * Runs an invisible Windows Forms window with its own message loop on a background thread and
 * forwards every message it receives to the static WindowsMessageReceived event. The first use of
 * WatchMessage or WindowHandle creates that thread and blocks until the window handle exists. All
 * of this state is static, so every HiddenWindow instance shares one window, one handle and one
 * event, and handlers run on the window's thread rather than the caller's.
 */
using System;
using System.Threading;
using System.Windows.Forms;
using System.ComponentModel;
using System.Collections.Generic;

namespace ValnoLio.XP
{
    public class MessageReceivedEventArgs : EventArgs
    {
        readonly Message _message;

        public MessageReceivedEventArgs(Message message)
        {
            _message = message;
        }

        public Message Message
        {
            get { return _message; }
        }
    }

    public class HiddenWindow
    {
        private class MessageWindow : Form
        {
            private ReaderWriterLock _lock = new ReaderWriterLock();
            private Dictionary<int, bool> _messageSet = new Dictionary<int, bool>();

            public void RegisterEventForMessage(int messageID)
            {
                // A timeout of -1 waits for the lock without limit.
                _lock.AcquireWriterLock(-1);
                _messageSet[messageID] = true;
                _lock.ReleaseWriterLock();
            }

            protected override void WndProc(ref Message m)
            {
                _lock.AcquireReaderLock(-1);
                try
                {
                    if (HiddenWindow.WindowsMessageReceived != null)
                    {
                        HiddenWindow.WindowsMessageReceived(this, new MessageReceivedEventArgs(m));
                    }
                    base.WndProc(ref m);
                }
                finally
                {
                    _lock.ReleaseReaderLock();
                }
                GC.Collect();
            }
        }


        static MessageWindow _window;
        static IntPtr _windowHandle;
        static SynchronizationContext _context;
        /// <summary>
        /// Signalled by the loop thread once the window handle exists, which releases the thread
        /// waiting in EnsureInitialized.
        /// </summary>
        static ManualResetEvent m_windowCreated;

        public static event EventHandler<MessageReceivedEventArgs> WindowsMessageReceived;
        static Thread _thread;

        // You need to keep the HiddenWindow object itself alive as long as you want events delievered 
        public void WatchMessage(int message)
        {
            EnsureInitialized();
            _window.RegisterEventForMessage(message);
        }

        public IntPtr WindowHandle
        {
            get
            {
                EnsureInitialized();
                return HiddenWindow._windowHandle;
            }
        }

        void StartLoop()
        {
            _window = new MessageWindow();
            // Reading Handle creates the native window on this thread, so its messages are pumped
            // by the Application.Run loop that follows.
            _windowHandle = _window.Handle;
            m_windowCreated.Set();
            // Application.Run with no form pumps messages without showing any window.
            Application.Run();
        }

        static object _lock = new object();

        void EnsureInitialized()
        {
            // The lock lets only one caller create the loop thread; later callers find _window
            // already set, because it is assigned before the creator is released.
            lock (_lock)
            {
                if (HiddenWindow._window == null)
                {
                    HiddenWindow._context = AsyncOperationManager.SynchronizationContext;
                    // The event is disposed only after WaitOne returns, by which time the loop
                    // thread has already called Set.
                    using (m_windowCreated = new ManualResetEvent(false))
                    {
                        _thread = new Thread(new ThreadStart(StartLoop));
                        _thread.Name = "SimConnect Notification Loop";
                        _thread.IsBackground = true;
                        _thread.Start();
                        m_windowCreated.WaitOne();
                    }
                }
            }
        }
    }
}
