/*
 * Checks two rules of the ConexantMethods wrappers: volume is accepted only from 0 to 100, and a
 * raw mute value of 2 reads back as unmuted.
 */
namespace FREQ7.Tests {
    using System.Runtime.InteropServices;
    using Xunit;

    /// <summary>
    /// The rules of the driver wrappers that the window's calls rest on, over the driver's stand-in.
    /// </summary>
    public class ConexantMethodsTests {
        /// <summary>
        /// Binds the driver's SetMute directly, so a test can store a raw mute value of its own
        /// choosing, bypassing SetDeviceMute.
        /// </summary>
        [DllImport("CxEEDHAPI.dll")]
        private static extern int SetMute(int device, int mute);

        [Fact]
        public void SetDeviceVolumeRefusesValuesOutsideZeroToHundred() {
            // Starts at -1, outside the valid range, so a read that leaves it untouched cannot
            // pass the check for 100.
            int volume = -1;

            Assert.True(ConexantMethods.SetDeviceVolume(ConexantMethods.Device.Headphone, 0));
            Assert.True(ConexantMethods.SetDeviceVolume(ConexantMethods.Device.Headphone, 100));
            Assert.False(ConexantMethods.SetDeviceVolume(ConexantMethods.Device.Headphone, 101));
            Assert.False(ConexantMethods.SetDeviceVolume(ConexantMethods.Device.Headphone, -1));

            // 100 was the last accepted value, so the refused 101 and -1 left the stored volume
            // unchanged.
            Assert.True(ConexantMethods.GetDeviceVolume(ConexantMethods.Device.Headphone, ref volume));
            Assert.Equal(100, volume);
        }

        [Fact]
        public void GetDeviceMuteReportsMuteOnlyForOne() {
            bool mute = false;

            Assert.True(ConexantMethods.SetDeviceMute(ConexantMethods.MuteDevice.Mic, true));
            Assert.True(ConexantMethods.GetDeviceMute(ConexantMethods.MuteDevice.Mic, ref mute));
            Assert.True(mute);

            mute = false;
            // Stores the raw value 2 behind the wrapper, which GetDeviceMute must then report as
            // not muted.
            SetMute((int)ConexantMethods.MuteDevice.Mic, 2);
            Assert.True(ConexantMethods.GetDeviceMute(ConexantMethods.MuteDevice.Mic, ref mute));
            Assert.False(mute);
        }
    }
}
