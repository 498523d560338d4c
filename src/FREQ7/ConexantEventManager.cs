/*
 * Keeps the main window's audio controls in step with the audio chip. Thread_WaitForEvents waits
 * on native event handles and on a stop event, and turns each signal into an EventType pushed onto
 * a locked queue. The applet and the XP mixer's volume notification also call QueueEvent. Each
 * QueueEvent call and each 100 ms timer tick removes at most one event and passes the matching
 * handler to the Threading helper's MakeThreadSafe; these handlers read or write the window's
 * controls. Start launches the thread and the timer, and Stop signals the stop event and halts the
 * timer.
 */
namespace FREQ7 {
    using System;
    using System.Collections.Generic;
    using System.Timers;
    using System.Threading;
    using Zalvazo.Helpers;
    using ValnoLio.XP;
    using System.Windows;
    using System.Windows.Controls;

    class ConexantEventManager {
        public enum EventType {
            DolbyOn,
            DolbyOff,
            EqGaming,
            EqVoice,
            EqMusic,
            VolumeChange,
            MicChange,
            HardwareMicOn,
            HardwareMicMute,
        }

        private Threading m_threadHelper = new Threading();
        /// <summary>
        /// Timer interval is 100 ms; since each tick removes at most one event, it drains any
        /// backlog at up to ten events a second. Its Elapsed handler runs on pool threads and can
        /// overlap direct QueueEvent calls, which is why the queue sits behind m_eventQueueLock.
        /// </summary>
        private System.Timers.Timer m_eventExecutionTimer = new System.Timers.Timer(100);
        private Object m_eventQueueLock = new Object();
        private Queue<EventType> m_eventQueue = new Queue<EventType>();

        /// <summary>
        /// Nothing resets this event, so once Stop has run, a wait thread started by a later Start
        /// sees it signalled and exits at once.
        /// </summary>
        private ManualResetEvent m_stopThreads = new ManualResetEvent(false);

        //XP
        private bool m_useXPmethods;
        private XPAudio m_xpAudio = null;

        /// <summary>
        /// The system mixer on Windows XP, else null.
        /// </summary>
        internal XPAudio XPAudio {
            get { return m_xpAudio; }
        }


        /// <summary>
        /// The handlers read and write its w_... controls.
        /// </summary>
        private Window1 m_window;
        
        /// <summary>
        /// The timer handler is attached here, but the timer runs only after Start.
        /// </summary>
        public ConexantEventManager(Window1 window) {
            m_window = window;

            m_eventExecutionTimer.Elapsed += new ElapsedEventHandler(Event_ExecutionTimer_Elapsed);

            //XP
            if(Zalvazo.DetectOperatingSystem.GetOS() == Zalvazo.DetectOperatingSystem.OS.XP) {
                m_useXPmethods = true;
                m_xpAudio = new XPAudio();

                m_window.w_mic.Visibility = Visibility.Hidden;
                m_window.w_micMute.Visibility = Visibility.Hidden;
                m_window.w_micPercent.Visibility = Visibility.Hidden;

                m_xpAudio.MasterVolumeChanged += new EventHandler<EventArgs>(Event_xpAudio_MasterVolumeChanged);
            }
        }

        public void Start() {
            // Helpers.StartThread starts the wait thread, which pulls the native handles and fills
            // its wait list before waiting.
            Helpers.StartThread(new ThreadStart(Thread_WaitForEvents));

            m_eventExecutionTimer.Start();
        }

        /// <summary>
        /// Events still in the queue stay there; only later QueueEvent calls drain them once the
        /// timer is stopped.
        /// </summary>
        public void Stop() {
            m_stopThreads.Set();

            m_eventExecutionTimer.Stop();
        }

        /// <summary>
        /// After enqueuing, one event is processed at once on the caller's thread, which is the
        /// oldest queued event and not necessarily the one just added. The handler ignores its null
        /// arguments.
        /// </summary>
        public void QueueEvent(EventType eventType) {
            lock(m_eventQueueLock) {
                m_eventQueue.Enqueue(eventType);
            }

            Event_ExecutionTimer_Elapsed(null, null);
        }

        private void GetVolumeState() {
            int headphoneVolume = 0;
            double headphoneVolumeDouble = 0;
            bool headphoneMute = false;

            // The XP mixer scale of 0–65535 is divided by 655.35 and truncated to 0–100: 32768
            // gives 50.
            if(m_useXPmethods) {
                headphoneVolume = (int)(m_xpAudio.MasterVolume / 655.35);
                headphoneMute = m_xpAudio.Mute;
            } else {

                // If either native read fails, the method returns without touching any control.
                if(!ConexantMethods.GetDeviceVolume(ConexantMethods.Device.Headphone, ref headphoneVolume)) {
                    PR("SetVolumeState: GetDeviceVolume: Failed");
                    return;
                }
                if(!ConexantMethods.GetDeviceMute(ConexantMethods.MuteDevice.Headphone, ref headphoneMute)) {
                    PR("SetVolumeState: GetDeviceMute: Failed");
                    return;
                }
            }

            headphoneVolumeDouble = headphoneVolume;
            // The slider is assigned only when its value differs, while the mute box is always
            // assigned.
            if(headphoneVolumeDouble != m_window.w_volume.Value) {
                m_window.w_volume.Value = headphoneVolumeDouble;
            }
            m_window.w_volumeMute.IsChecked = headphoneMute;
        }

        private void GetMicState() {
            int micVolume = 0;
            double micVolumeDouble = 0;
            bool micMute = false;

            if(m_useXPmethods) {
                //convert XPMic volume range from 0-65535 to 0-100
                micVolume = (int)(m_xpAudio.MicrophoneVolume / 655.35);
                micMute = m_xpAudio.MicrophoneMute;
            } else {
                if(!ConexantMethods.GetDeviceVolume(ConexantMethods.Device.Mic, ref micVolume)) {
                    PR("SetMicState: GetDeviceVolume: Failed");
                    return;
                }
                if(!ConexantMethods.GetDeviceMute(ConexantMethods.MuteDevice.Mic, ref micMute)) {
                    PR("SetMicState: GetDeviceMute: Failed");
                    return;
                }
            }
        
            micVolumeDouble = micVolume;
            if(micVolumeDouble != m_window.w_mic.Value) {
                m_window.w_mic.Value = micVolumeDouble;
            }
            m_window.w_micMute.IsChecked = micMute;
        }

        /// <summary>
        /// args[0] must be a boxed bool. The hardware-button signal is applied to the system mic
        /// (MuteDevice.Mic), and the check box follows the requested state even when the native
        /// call fails.
        /// </summary>
        private void SetSystemMuteState(object[] args) {
            bool mute = (bool)args[0];

            PR("SetSystemMuteState: " + mute);

            if(!ConexantMethods.SetDeviceMute(ConexantMethods.MuteDevice.Mic, mute)) {
                PR("SetSystemMuteState: Failed to set System Microphone");
            }

            m_window.w_micMute.IsChecked = mute;
        }

        private void SetDolbyState(object[] args) {
            ConexantMethods.DolbyEventType eventType = (ConexantMethods.DolbyEventType)args[0];

            // Only On checks the Dolby box; every other event type unchecks it.
            if(ConexantMethods.DolbyEventType.On == eventType) {
                m_window.w_dolbyEnable.IsChecked = true;
            } else {
                m_window.w_dolbyEnable.IsChecked = false;
            }
        }

        private void SetEqState(object[] args) {
            ConexantMethods.Equalizer equalizer = (ConexantMethods.Equalizer)args[0];

            // Each preset checks exactly one of the three boxes; a value outside the three leaves
            // all boxes unchanged.
            switch(equalizer) {
                case ConexantMethods.Equalizer.Gaming:
                    m_window.w_eqGaming.IsChecked = true;
                    m_window.w_eqVoice.IsChecked = false;
                    m_window.w_eqMusic.IsChecked = false;
                    break;
                case ConexantMethods.Equalizer.Voice:
                    m_window.w_eqGaming.IsChecked = false;
                    m_window.w_eqVoice.IsChecked = true;
                    m_window.w_eqMusic.IsChecked = false;
                    break;
                case ConexantMethods.Equalizer.Music:
                    m_window.w_eqGaming.IsChecked = false;
                    m_window.w_eqVoice.IsChecked = false;
                    m_window.w_eqMusic.IsChecked = true;
                    break;
            }
        }

        void Thread_WaitForEvents() {
            // Starts at 6, one slot per native handle requested below, and drops by one for each
            // handle that comes back null.
            int handleSize = 6;
            int index = 0;
            int returnIndex = 0;
            bool exitLoop = false;
            WaitHandle[] waitHandles;
            ManualResetEvent dolbyOnEvent = new ManualResetEvent(false);
            ManualResetEvent dolbyOffEvent = new ManualResetEvent(false);
            ManualResetEvent deviceMonEvent = new ManualResetEvent(false);
            ManualResetEvent volumeMonEvent = new ManualResetEvent(false);
            ManualResetEvent hardwareMicOn = new ManualResetEvent(false);
            ManualResetEvent hardwareMicMute = new ManualResetEvent(false);

            PR("Thread_WaitForEvents: Starting");

            Microsoft.Win32.SafeHandles.SafeWaitHandle dolbyOn = ConexantMethods.GetDolbyEventHandle(ConexantMethods.DolbyEventType.On);
            Microsoft.Win32.SafeHandles.SafeWaitHandle dolbyOff = ConexantMethods.GetDolbyEventHandle(ConexantMethods.DolbyEventType.Off);
            Microsoft.Win32.SafeHandles.SafeWaitHandle deviceMonHandle = ConexantMethods.GetMonitorEventHandle(ConexantMethods.Device.Mic);
            Microsoft.Win32.SafeHandles.SafeWaitHandle volumeMonHandle = ConexantMethods.GetMonitorEventHandle(ConexantMethods.Device.Headphone);
            Microsoft.Win32.SafeHandles.SafeWaitHandle hardwareMicOnHandle = ConexantMethods.GetHardwareMicMuteEventHandle(ConexantMethods.HardwareMicMuteEventType.Unmute);
            Microsoft.Win32.SafeHandles.SafeWaitHandle hardwareMicOffHandle = ConexantMethods.GetHardwareMicMuteEventHandle(ConexantMethods.HardwareMicMuteEventType.Mute);

            if(dolbyOn == null) {
                handleSize--;
                PR("Thread_DeviceConnectionMonitor: Failed to get the Dolby on event handle");
            }
            if(dolbyOff == null) {
                handleSize--;
                PR("Thread_DeviceConnectionMonitor: Failed to get the Dolby off event handle");
            }
            if(deviceMonHandle == null) {
                handleSize--;
                PR("Thread_DeviceConnectionMonitor: Failed to get the Mic monitor event handle");
            }
            if(volumeMonHandle == null) {
                handleSize--;
                PR("Thread_DeviceConnectionMonitor: Failed to get the Volume Monitor event handle");
            }
            if(hardwareMicOnHandle == null) {
                handleSize--;
                PR("Thread_DeviceConnectionMonitor: Failed to get the Hardware Mic On (Mic unmute) event handle");
            }
            if(hardwareMicOffHandle == null) {
                handleSize--;
                PR("Thread_DeviceConnectionMonitor: Failed to get the Hardware Mic Off (Mic mute) event handle");
            }

            // With no native handle at all, the thread ends without waiting, even on the stop
            // event.
            if(handleSize <= 0) {
                PR("No event handles to monitor. Exiting thread");
                return;
            }

            // One extra slot holds the stop event at index 0. With two handles missing, the array
            // has 4 + 1 = 5 slots, filled in the fixed order below.
            handleSize++;
            waitHandles = new WaitHandle[handleSize];

            waitHandles[index++] = m_stopThreads;

            if(dolbyOn != null) {
                // The ManualResetEvent only serves as a WaitHandle shell: giving it the native
                // SafeWaitHandle lets WaitAny wait on the native event.
                dolbyOnEvent.SafeWaitHandle = dolbyOn;
                waitHandles[index++] = dolbyOnEvent;
            }

            if(dolbyOff != null) {
                dolbyOffEvent.SafeWaitHandle = dolbyOff;
                waitHandles[index++] = dolbyOffEvent;
            }

            if(deviceMonHandle != null) {
                deviceMonEvent.SafeWaitHandle = deviceMonHandle;
                waitHandles[index++] = deviceMonEvent;
            }

            if(volumeMonHandle != null) {
                volumeMonEvent.SafeWaitHandle = volumeMonHandle;
                waitHandles[index++] = volumeMonEvent;
            }

            if(hardwareMicOnHandle != null) {
                hardwareMicOn.SafeWaitHandle = hardwareMicOnHandle;
                waitHandles[index++] = hardwareMicOn;
            }

            if(hardwareMicOffHandle != null) {
                hardwareMicMute.SafeWaitHandle = hardwareMicOffHandle;
                waitHandles[index++] = hardwareMicMute;
            }

            while(!exitLoop) {
                // WaitAny returns the lowest signalled index, so the stop event at 0 wins over any
                // native signal. Later slots are matched by object reference, not by index,
                // because positions shift when handles are missing.
                returnIndex = WaitHandle.WaitAny(waitHandles);

                if(returnIndex == 0) {
                    exitLoop = true;
                } else if(waitHandles[returnIndex] == dolbyOnEvent) {
                    this.QueueEvent(EventType.DolbyOn);
                } else if(waitHandles[returnIndex] == dolbyOffEvent) {
                    this.QueueEvent(EventType.DolbyOff);
                } else if(waitHandles[returnIndex] == deviceMonEvent) {
                    this.QueueEvent(EventType.MicChange);
                } else if(waitHandles[returnIndex] == volumeMonEvent) {
                    this.QueueEvent(EventType.VolumeChange);
                } else if(waitHandles[returnIndex] == hardwareMicOn) {
                    this.QueueEvent(EventType.HardwareMicOn);
                } else if(waitHandles[returnIndex] == hardwareMicMute) {
                    this.QueueEvent(EventType.HardwareMicMute);
                }
            }

            // Each wrapper owns its native handle through a SafeWaitHandle created with ownsHandle
            // true, so closing the wrapper also releases that handle.
            dolbyOnEvent.Close();
            dolbyOffEvent.Close();
            deviceMonEvent.Close();
            volumeMonEvent.Close();
            hardwareMicOn.Close();
            hardwareMicMute.Close();

            PR("Thread_WaitForEvents: Exiting");
        }

        private void Event_xpAudio_MasterVolumeChanged(object sender, EventArgs e) {
            this.QueueEvent(EventType.VolumeChange);
        }

        /// <summary>
        /// Dequeues under the lock but runs the handler outside it, so a slow handler does not
        /// block QueueEvent callers; it returns at once on an empty queue.
        /// </summary>
        void Event_ExecutionTimer_Elapsed(object sender, ElapsedEventArgs e) {
            EventType eventType;

            lock(m_eventQueueLock) {
                if(0 == m_eventQueue.Count) {
                    return;
                }

                eventType = m_eventQueue.Dequeue();
            }
                
            switch(eventType) {
                case EventType.DolbyOff:
                    m_threadHelper.MakeThreadSafe(new Threading.ThreadSafeDelegate(SetDolbyState), new object[1]{ConexantMethods.DolbyEventType.Off});
                    break;
                case EventType.DolbyOn:
                    m_threadHelper.MakeThreadSafe(new Threading.ThreadSafeDelegate(SetDolbyState), new object[1] { ConexantMethods.DolbyEventType.On });
                    break;
                case EventType.EqGaming:
                    m_threadHelper.MakeThreadSafe(new Threading.ThreadSafeDelegate(SetEqState), new object[1]{ConexantMethods.Equalizer.Gaming});
                    break;
                case EventType.EqVoice:
                    m_threadHelper.MakeThreadSafe(new Threading.ThreadSafeDelegate(SetEqState), new object[1] { ConexantMethods.Equalizer.Voice });
                    break;
                case EventType.EqMusic:
                    m_threadHelper.MakeThreadSafe(new Threading.ThreadSafeDelegate(SetEqState), new object[1] { ConexantMethods.Equalizer.Music });
                    break;
                case EventType.MicChange:
                    m_threadHelper.MakeThreadSafe(new Threading.ThreadSafeDelegateNoArgs(GetMicState));
                    break;
                case EventType.VolumeChange:
                    m_threadHelper.MakeThreadSafe(new Threading.ThreadSafeDelegateNoArgs(GetVolumeState));
                    break;
                case EventType.HardwareMicOn:
                    m_threadHelper.MakeThreadSafe(new Threading.ThreadSafeDelegate(SetSystemMuteState), new object[1] { false });
                    break;
                case EventType.HardwareMicMute:
                    m_threadHelper.MakeThreadSafe(new Threading.ThreadSafeDelegate(SetSystemMuteState), new object[1] { true });
                    break;
                default:
                    break;
            }
        }

        private void PR(string message) {
            // Tags each message with this class's name as its source.
            Window1.PR("ConexantEventManager", message);
        }
    }
}
