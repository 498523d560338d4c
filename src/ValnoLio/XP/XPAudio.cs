/*
 * Reads and sets speaker and microphone volume and mute through the Windows mixer API. The
 * constructor opens mixer 0 twice, one handle for playback and one for recording, with change
 * notifications sent to the shared hidden window; a control-change message there raises
 * MasterVolumeChanged. Each property calls GetMixer, which finds a line by component type, then
 * one control on it, then reads that control's value, and each setter writes through SetMixer.
 * Volume setters turn a percentage into the control's range and read the value back to check that
 * it took. Dispose unsubscribes from the window and closes both handles.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace ValnoLio.XP
{
    internal class XPAudio : IDisposable
    {
        private const int MM_MIXM_CONTROL_CHANGE = 0x3D1;
        private const int CALLBACK_WINDOW = 0x00010000;
        private const int MMSYSERR_NOERROR = 0;
        private const int MIXER_GETLINEINFOF_COMPONENTTYPE = 3;
        private const int MIXER_GETLINECONTROLSF_ONEBYTYPE = 2;
        private const int MIXER_SETCONTROLDETAILSF_VALUE = 0;
        private const int CONST_LINE_COMPONENT_SPEAKERS = 4;
        private const int CONST_LINE_COMPONENT_MICROPHONE = 0x1003;
        private const int CONST_VOLUME = 0x50030001;
        private const int CONST_MUTE = 0x20010002;
        private const int CONST_MUTE_MUTED = 1;
        private const int CONST_MUTE_UNMUTED = 0;

        /// <summary>
        /// Raised on the hidden window's thread for any control-change message; both handles notify
        /// the same window and only the message ID is checked, so a microphone change raises it
        /// too.
        /// </summary>
        public event EventHandler<EventArgs> MasterVolumeChanged;
        /// <summary>
        /// A single EventArgs instance is reused for every notification.
        /// </summary>
        private EventArgs m_eventArgs = new EventArgs();

        /// <summary>
        /// Handles filled by mixerOpen, passed to GetMixer and SetMixer as mixerId and closed in
        /// Dispose.
        /// </summary>
        private int m_MixerControl;
        private int m_MicrophoneMixerControl;

        HiddenWindow m_Window;
        IntPtr hwnd;

        public XPAudio()
        {
            m_Window = new HiddenWindow();
            hwnd = m_Window.WindowHandle;
            // The event is static, so this subscription keeps the instance reachable until Dispose
            // removes it.
            HiddenWindow.WindowsMessageReceived += new EventHandler<MessageReceivedEventArgs>(HiddenWindow_WindowsMessage);

            // Playback
            NativeMethods.mixerOpen(out m_MixerControl, 0, hwnd, 0, CALLBACK_WINDOW);

            // Recording
            NativeMethods.mixerOpen(out m_MicrophoneMixerControl, 0, hwnd, 0, CALLBACK_WINDOW);
        }

        // Mixers
        private static Boolean GetMixer(int mixerId, int type, int ctrlType, out Mixer mixerControl, out int value)
        {
            // Finds the line of the given component type, then its control of type ctrlType, and
            // reads that control's current value. Returns true only when both lookups succeed. If
            // the line or the control is not found, or the read fails, value stays -1.
            int result;
            Boolean mixerStatus = false;
            value = -1;

            LineControls lineControls = new LineControls();
            MixerLine lineInfo = new MixerLine();
            MixerDetails mixerDetails = new MixerDetails();
            UnsignedMixerDetails mixerVolDetails = new UnsignedMixerDetails();
            mixerControl = new Mixer();

            lineInfo.cbStruct = Marshal.SizeOf(lineInfo);
            lineInfo.dwComponentType = type;

            result = NativeMethods.mixerGetLineInfoA(mixerId, ref lineInfo, MIXER_GETLINEINFOF_COMPONENTTYPE);

            if (result == MMSYSERR_NOERROR)
            {
                // The same 152 is used for the buffer allocated for the one control and for the
                // per-entry size given in cbmxctrl and mixerControl.cbStruct, so these values must
                // stay equal.
                int size = 152;
                lineControls.pamxctrl = Marshal.AllocCoTaskMem(size);
                lineControls.cbStruct = Marshal.SizeOf(lineControls);
                lineControls.dwLineID = lineInfo.dwLineID;
                lineControls.dwControl = ctrlType;
                lineControls.cControls = 1;
                lineControls.cbmxctrl = size;

                mixerControl.cbStruct = size;

                result = NativeMethods.mixerGetLineControlsA(mixerId, ref lineControls, MIXER_GETLINECONTROLSF_ONEBYTYPE);

                if (result == MMSYSERR_NOERROR)
                {
                    mixerStatus = true;
                    // The control record is copied out before the buffer is freed on the next
                    // line.
                    mixerControl = (Mixer)Marshal.PtrToStructure(lineControls.pamxctrl, typeof(Mixer));
                }
                else
                {
                    mixerStatus = false;
                }
                Marshal.FreeCoTaskMem(lineControls.pamxctrl);

                int detailSize = Marshal.SizeOf(typeof(MixerDetails));
                int volSize = Marshal.SizeOf(typeof(UnsignedMixerDetails));
                mixerDetails.cbStruct = detailSize;
                mixerDetails.dwControlID = mixerControl.dwControlID;
                // One UnsignedMixerDetails buffer with cChannels 1 and item 0 reads a single value
                // shared by all channels.
                mixerDetails.paDetails = Marshal.AllocCoTaskMem(volSize);
                mixerDetails.cChannels = 1;
                mixerDetails.item = 0;
                mixerDetails.cbDetails = volSize;

                result = NativeMethods.mixerGetControlDetailsA(mixerId, ref mixerDetails, MIXER_SETCONTROLDETAILSF_VALUE);
                // Copied out before FreeCoTaskMem, since the buffer is no longer valid after it.
                mixerVolDetails = (UnsignedMixerDetails)Marshal.PtrToStructure(mixerDetails.paDetails, typeof(UnsignedMixerDetails));
                Marshal.FreeCoTaskMem(mixerDetails.paDetails);
                if (mixerStatus && result == MMSYSERR_NOERROR)
                {
                    value = mixerVolDetails.dwValue;
                }

                return mixerStatus;
            }
            return false;
        }

        /// <summary>
        /// Writes value as a single-channel detail to the control named by
        /// mixerControl.dwControlID, using a temporary unmanaged buffer freed after the call, and
        /// returns true only when the API reports no error.
        /// </summary>
        private static Boolean SetMixer(int mixerId, Mixer mixerControl, int ctrlType, int value)
        {
            int result;
            MixerDetails mixerDetails = new MixerDetails();
            UnsignedMixerDetails mixerVolDetails = new UnsignedMixerDetails();

            mixerDetails.item = 0;
            mixerDetails.dwControlID = mixerControl.dwControlID;
            mixerDetails.cbStruct = Marshal.SizeOf(mixerDetails);
            mixerDetails.cbDetails = Marshal.SizeOf(mixerVolDetails);
            mixerDetails.cChannels = 1;
            mixerVolDetails.dwValue = value;
            mixerDetails.paDetails = Marshal.AllocCoTaskMem(Marshal.SizeOf(typeof(UnsignedMixerDetails)));
            // false because the new buffer holds no earlier structure to release.
            Marshal.StructureToPtr(mixerVolDetails, mixerDetails.paDetails, false);
            result = NativeMethods.mixerSetControlDetails(mixerId, ref mixerDetails, MIXER_SETCONTROLDETAILSF_VALUE);
            Marshal.FreeCoTaskMem(mixerDetails.paDetails);

            if (result == MMSYSERR_NOERROR)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// The getter returns the raw control value in the control's own range, or -1 when lookup
        /// fails, while the setter takes a percentage.
        /// </summary>
        public int MasterVolume
        {
            get
            {
                int value;
                Mixer mixer;
                XPAudio.GetMixer(m_MixerControl, CONST_LINE_COMPONENT_SPEAKERS, CONST_VOLUME, out mixer, out value);
                return value;
            }
            set
            {
                try
                {
                    int currentValue;
                    Mixer mix;
                    XPAudio.GetMixer(m_MixerControl, CONST_LINE_COMPONENT_SPEAKERS, CONST_VOLUME, out mix, out currentValue);
                    // The division is done first, in integers: with lMaximum 65535 the step is
                    // 655, so 50 gives 32750 and 100 gives 65500, just under the maximum; values
                    // above 100 are clamped to lMaximum and negative values to lMinimum.
                    int newValue = (mix.lMaximum / 100) * value;
                    if (newValue > mix.lMaximum)
                    {
                        newValue = mix.lMaximum;
                    }
                    else if (newValue < mix.lMinimum)
                    {
                        newValue = mix.lMinimum;
                    }
                    XPAudio.SetMixer(m_MixerControl, mix, CONST_VOLUME, newValue);
                    XPAudio.GetMixer(m_MixerControl, CONST_LINE_COMPONENT_SPEAKERS, CONST_VOLUME, out mix, out currentValue);
                    int delta = newValue - currentValue;
                    // Squaring gives the absolute difference without Math.Abs: a difference of 1
                    // (1 squared is 1) is allowed, while 2 or more (4 and above) throws.
                    if (delta * delta > 2)
                    {
                        throw new Exception("Cannot Set Volume");
                    }
                }
                catch (Exception e)
                {
                    // Errors in the master-volume setter are shown in a message box and not passed
                    // to the caller.
                    MessageBox.Show(e.Message);
                }
            }
        }
        public Boolean Mute
        {
            get
            {
                int value;
                Mixer mix;
                XPAudio.GetMixer(m_MixerControl, CONST_LINE_COMPONENT_SPEAKERS, CONST_MUTE, out mix, out value);
                // A failed lookup leaves value at -1, which reads as not muted.
                if (CONST_MUTE_MUTED == value)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            set
            {
                // Nothing is written when the requested state already holds, or when the mute
                // control cannot be found.
                if (value != Mute)
                {
                    int muteVal = CONST_MUTE_UNMUTED;
                    if (value)
                    {
                        muteVal = CONST_MUTE_MUTED;
                    }
                    Mixer mix;
                    int curVal;
                    Boolean found = XPAudio.GetMixer(m_MixerControl, CONST_LINE_COMPONENT_SPEAKERS, CONST_MUTE, out mix, out curVal);
                    if (found && curVal != muteVal)
                    {
                        XPAudio.SetMixer(m_MixerControl, mix, CONST_MUTE, muteVal);
                    }
                }
            }
        }

        public int MicrophoneVolume
        {
            get
            {
                int value;
                Mixer mixer;
                // As for MasterVolume, a raw value in the control's range, or -1 on failure.
                XPAudio.GetMixer(m_MicrophoneMixerControl, CONST_LINE_COMPONENT_MICROPHONE, CONST_VOLUME, out mixer, out value);
                return value;
            }
            set
            {
                try
                {
                    int currentValue;
                    Mixer mix;
                    XPAudio.GetMixer(m_MicrophoneMixerControl, CONST_LINE_COMPONENT_MICROPHONE, CONST_VOLUME, out mix, out currentValue);
                    // The same percentage scaling and clamping as in MasterVolume.
                    int newValue = (mix.lMaximum / 100) * value;
                    if (newValue > mix.lMaximum)
                    {
                        newValue = mix.lMaximum;
                    }
                    else if (newValue < mix.lMinimum)
                    {
                        newValue = mix.lMinimum;
                    }
                    XPAudio.SetMixer(m_MicrophoneMixerControl, mix, CONST_VOLUME, newValue);
                    XPAudio.GetMixer(m_MicrophoneMixerControl, CONST_LINE_COMPONENT_MICROPHONE, CONST_VOLUME, out mix, out currentValue);
                    int delta = newValue - currentValue;
                    if (delta * delta > 2)
                    {
                        throw new Exception("Cannot Set Volume");
                    }
                }
                catch (Exception e)
                {
                    // Unlike the master-volume setter, failures reach the caller, as a new
                    // Exception that keeps only the original message.
                    throw new Exception("Microphone volume problem:- " + e.Message);
                }
            }
        }
        public Boolean MicrophoneMute
        {
            get
            {
                int value;
                Mixer mix;
                XPAudio.GetMixer(m_MicrophoneMixerControl, CONST_LINE_COMPONENT_MICROPHONE, CONST_MUTE, out mix, out value);
                if (CONST_MUTE_MUTED == value)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            set
            {
                // Follows the same steps as the Mute setter, but on the microphone handle and
                // line.
                if (value != MicrophoneMute)
                {
                    int muteVal = CONST_MUTE_UNMUTED;
                    if (value)
                    {
                        muteVal = CONST_MUTE_MUTED;
                    }
                    Mixer mix;
                    int curVal;
                    Boolean found = XPAudio.GetMixer(m_MicrophoneMixerControl, CONST_LINE_COMPONENT_MICROPHONE, CONST_MUTE, out mix, out curVal);
                    if (found && curVal != muteVal)
                    {
                        XPAudio.SetMixer(m_MicrophoneMixerControl, mix, CONST_MUTE, muteVal);
                    }
                }
            }
        }

        private void HiddenWindow_WindowsMessage(object sender, MessageReceivedEventArgs e)
        {
            if ((MM_MIXM_CONTROL_CHANGE == e.Message.Msg) && (MasterVolumeChanged != null))
            {
                MasterVolumeChanged(this, m_eventArgs);
            }
        }

        public void Dispose()
        {
            // Delegate equality compares target and method, so this new delegate removes the one
            // added in the constructor.
            HiddenWindow.WindowsMessageReceived -= new EventHandler<MessageReceivedEventArgs>(HiddenWindow_WindowsMessage);
            NativeMethods.mixerClose(m_MixerControl);
            NativeMethods.mixerClose(m_MicrophoneMixerControl);
        }
    }
}
