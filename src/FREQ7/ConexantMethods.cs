/*
 * Wraps the native CxEEDHAPI.dll entry points in typed static methods. Getters and setters return
 * true only when the native call returns S_OK (0). Event-handle getters turn a zero IntPtr into
 * null, and otherwise wrap the handle in a SafeWaitHandle that owns it, so disposing that object
 * closes the native handle. The enums supply the integer codes passed to the native side.
 */
namespace FREQ7 {
    using System;
    using System.Runtime.InteropServices;
    using Microsoft.Win32.SafeHandles;

    class ConexantMethods {
        public enum DeviceEventType {
            Disconnect = 0x0,
            Connect = 0x1,
        }

        public enum DolbyEventType {
            Off,
            On
        }

        /// <summary>
        /// Flag values. A combined mode such as 0x0A equals neither Enable nor Mixdown.
        /// </summary>
        public enum Dolby : ulong {
            Disabled = SOUNDSOURCE_DOLBY_DISABLE,
            Enable = SOUNDSOURCE_VHP_ENABLE,
            Mixdown = SOUNDSOURCE_MIXDOWN_ENABLE
        }

        /// <summary>
        /// Values are widened to ulong for SetCustomEQ.
        /// </summary>
        public enum Equalizer : int {
            /// <summary>
            /// The native codes are 1, 3 and 5. A value read back that is none of these casts to an
            /// unnamed Equalizer value, which matches no case in callers.
            /// </summary>
            Music = SOUNDSOURCE_CUSTOMEQ_MUSIC,
            Voice = SOUNDSOURCE_CUSTOMEQ_VOICE,
            Gaming = SOUNDSOURCE_CUSTOMEQ_GAMING,
        }

        public enum Device : int {
            /// <summary>
            /// The same codes select the device for volume calls and for GetEventHandle monitoring.
            /// </summary>
            Headphone = 0x00000000,
            Mic = 0x00000001,
        }

        public enum HardwareMicMuteEventType {
            Unmute,
            Mute,
        }

        public enum MuteDevice : int {
            Headphone = 0x00000000,
            Mic = 0x00000001,
            /// <summary>
            /// This code exists only for mute calls; volume and monitoring know just the first two
            /// devices.
            /// </summary>
            HardwareMicrophone = 0x00000002,
        }

        private const int S_OK = 0;
        private const int E_FAIL = -2147467259;
        private const int SOUNDSOURCE_CUSTOMEQ_MUSIC = 1;
        private const int SOUNDSOURCE_CUSTOMEQ_VOICE = 3;
        private const int SOUNDSOURCE_CUSTOMEQ_GAMING = 5;
        private const ulong SOUNDSOURCE_DOLBY_DISABLE = 0x00000000;
        private const ulong SOUNDSOURCE_VHP_ENABLE = 0x00000002;
        private const ulong SOUNDSOURCE_MIXDOWN_ENABLE = 0x00000008;

        /// <summary>
        /// SetLastError makes the marshaller save the native error code, which
        /// Marshal.GetLastWin32Error can read after a call.
        /// </summary>
        [DllImport("CxEEDHAPI.dll", SetLastError = true, EntryPoint="InitEEDHDLL")]
        private static extern int InitEEDHDLL();

        [DllImport("CxEEDHAPI.dll", SetLastError = true, EntryPoint = "FreeEEDHDLL")]
        private static extern void FreeEEDHDLL();

        [DllImport("CxEEDHAPI.dll", SetLastError = true, EntryPoint = "GetEventHandle")]
        private static extern IntPtr GetEventHandle(int device);

        [DllImport("CxEEDHAPI.dll", SetLastError = true, EntryPoint = "GetDeviceEventHandle")]
        private static extern IntPtr GetDeviceEventHandle(int bIn);

        [DllImport("CxEEDHAPI.dll", SetLastError = true, EntryPoint = "GetDolbyEventHandle")]
        private static extern IntPtr GetDolbyEventHandle(int eventType);

        [DllImport("CxEEDHAPI.dll", SetLastError = true, EntryPoint = "SetCurrentMode")]
        private static extern int SetCurrentMode(ulong mode);

        [DllImport("CxEEDHAPI.dll", SetLastError = true, EntryPoint = "GetCurrentMode")]
        private static extern int GetCurrentMode(ref ulong mode);

        [DllImport("CxEEDHAPI.dll", SetLastError = true, EntryPoint = "SetVolume")]
        private static extern int SetVolume(int device, int volume);

        [DllImport("CxEEDHAPI.dll", SetLastError = true, EntryPoint = "GetVolume")]
        private static extern int GetVolume(int device, ref int volume);

        [DllImport("CxEEDHAPI.dll", SetLastError = true, EntryPoint = "SetMute")]
        private static extern int SetMute(int device, int mute);

        [DllImport("CxEEDHAPI.dll", SetLastError = true, EntryPoint = "GetMute")]
        private static extern int GetMute(int device, ref int mute);

        [DllImport("CxEEDHAPI.dll", SetLastError = true, EntryPoint = "SetCustomEQ")]
        private static extern int SetCustomEQ(ulong mode);

        [DllImport("CxEEDHAPI.dll", SetLastError = true, EntryPoint = "GetCustomEQ")]
        private static extern int GetCustomEQ(ref ulong mode);

        [DllImport("CxEEDHAPI.dll", SetLastError = true, EntryPoint = "GetHwMicMuteEventHandle")]
        private static extern IntPtr GetHwMicMuteEventHandle(int type);

        internal static bool InitDll() {
            // True only when the native init returns 0.
            return InitEEDHDLL() == S_OK;
        }

        internal static void FreeDll() {
            FreeEEDHDLL();
        }

        /// <summary>
        /// A zero handle comes back as null, so callers must null-check; the event manager counts
        /// such handles out of its wait list.
        /// </summary>
        internal static SafeWaitHandle GetMonitorEventHandle(Device device) {
            IntPtr handle = GetEventHandle((int)device);

            if(handle == IntPtr.Zero) {
                return null;
            }

            return new SafeWaitHandle(handle, true);
        }

        internal static SafeWaitHandle GetDeviceEventHandle(DeviceEventType type) {
            IntPtr handle = GetDeviceEventHandle((int)type);

            if(handle == IntPtr.Zero) {
                return null;
            }

            return new SafeWaitHandle(handle, true);
        }

        internal static SafeWaitHandle GetDolbyEventHandle(DolbyEventType type) {
            IntPtr handle = GetDolbyEventHandle((int)type);

            if(handle == IntPtr.Zero) {
                return null;
            }

            return new SafeWaitHandle(handle, true);
        }

        internal static bool SetDolbyMode(Dolby mode) {
            return SetCurrentMode((ulong)mode) == S_OK;
        }

        /// <summary>
        /// The catch traps exceptions from the native call, such as a missing DLL or entry point,
        /// and then reports Disabled with false. If the call returns an error instead, the value it
        /// wrote is still cast into mode while the result is false.
        /// </summary>
        internal static bool GetDolbyMode(ref Dolby mode) {
            ulong ulongMode = 0;
            bool resultOk = false;

            try {
                resultOk = (GetCurrentMode(ref ulongMode) == S_OK);
                mode = (Dolby)ulongMode;
            } catch {
                mode = Dolby.Disabled;
            }

            return resultOk;
        }

        internal static bool SetDeviceVolume(Device device, int volume) {
            // Make sure the volume is between 0 and 100
            if(volume < 0 || volume > 100) {
                return false;
            }

            return SetVolume((int)device, volume) == S_OK;
        }

        internal static bool GetDeviceVolume(Device device, ref int volume) {
            return GetVolume((int)device, ref volume) == S_OK;
        }

        internal static bool SetDeviceMute(MuteDevice device, bool mute) {
            return SetMute((int)device, mute ? 1 : 0) == S_OK;
        }

        internal static bool GetDeviceMute(MuteDevice device, ref bool mute) {
            int muteInt = 0;
            int returnValue = GetMute((int)device, ref muteInt);
            
            // Only a native 1 sets mute to true; any other value leaves the caller's initial value
            // in place rather than forcing false. mute is updated even when the call fails.
            switch (muteInt) {
                case 1:
                    mute = true;
                    break;
                default:
                    break;
            }

            return (returnValue == S_OK);
        }

        internal static bool SetCustomEq(Equalizer mode) {
            return SetCustomEQ((ulong)mode) == S_OK;
        }

        internal static bool GetCustomEq(ref Equalizer mode) {
            ulong ulongMode = 0;
            int result = GetCustomEQ(ref ulongMode);

            // mode is overwritten even when the call fails. A read of 3 gives Voice.
            mode = (Equalizer)ulongMode;

            return result == S_OK;
        }

        internal static SafeWaitHandle GetHardwareMicMuteEventHandle(HardwareMicMuteEventType type) {
            // Unmute passes 0 and Mute passes 1 as the event type.
            IntPtr handle = GetHwMicMuteEventHandle((int)type);

            if(handle == IntPtr.Zero) {
                return null;
            }

            return new SafeWaitHandle(handle, true);
        }
    }
}
