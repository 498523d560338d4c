namespace FREQ7.Tests {
    using ValnoLio.XP;
    using Xunit;

    /// <summary>
    /// The Windows XP mixer path over the winmm stand-in. Its hidden window needs an X display.
    /// </summary>
    public class XPAudioTests {
        [Fact]
        public void MasterVolumeAndMuteReachTheMixer() {
            using(XPAudio audio = new XPAudio()) {
                audio.MasterVolume = 50;
                Assert.Equal(32750, audio.MasterVolume);

                audio.Mute = true;
                Assert.True(audio.Mute);
                audio.Mute = false;
                Assert.False(audio.Mute);
            }
        }
    }
}
