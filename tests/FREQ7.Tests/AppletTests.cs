/*
 * Checks that the keyboard panel draws the equalizer and Dolby icons to match the driver's current
 * settings. Each test sets the state through ConexantMethods, builds an Applet with no event
 * manager and activates it. It then reads single pixels of the Applet's Screen bitmap and compares
 * each with the top-left pixel of a resource image.
 */
namespace FREQ7.Tests {
    using System.Drawing;
    using System.Threading;
    using Xunit;

    /// <summary>
    /// The keyboard panel over the driver's stand-in. The placeholders' fills tell the icons apart
    /// on the stand-in's screen.
    /// </summary>
    public class AppletTests {
        private static readonly Point DolbyPoint = new Point(240, 130);
        private static readonly Point GamingPoint = new Point(80, 260);
        private static readonly Point VoicePoint = new Point(240, 260);
        private static readonly Point MusicPoint = new Point(400, 200);

        private static int Shown(Applet applet, Point point) {
            // Locked because the applet may copy into Screen from its redraw thread while the test
            // reads it.
            lock(applet.Screen) {
                return applet.Screen.GetPixel(point.X, point.Y).ToArgb();
            }
        }

        private static int Fill(Bitmap image) {
            return image.GetPixel(0, 0).ToArgb();
        }

        /// <summary>
        /// Waits, bounded, for the redraw thread to show fill at point.
        /// </summary>
        private static void WaitForShown(Applet applet, Point point, int fill) {
            // Polls at most 100 times, 50 ms apart, so about 5 seconds. The assert after the loop
            // turns a timeout into a failure that reports the last pixel seen.
            for(int i = 0; i < 100 && Shown(applet, point) != fill; i++) {
                Thread.Sleep(50);
            }

            Assert.Equal(fill, Shown(applet, point));
        }

        [Fact]
        public void PresetIconFollowsTheDriver() {
            ConexantMethods.SetCustomEq(ConexantMethods.Equalizer.Gaming);
            Applet applet = new Applet(null);
            applet.OnAppletActive(0, 0);

            ConexantMethods.SetCustomEq(ConexantMethods.Equalizer.Voice);
            applet.TriggerEqRedraw();
            WaitForShown(applet, VoicePoint, Fill(Resources.AppletVoiceOn));
            // The previous preset's spot must be back to the background, which shows the old lit
            // icon was erased and not left beside the new one.
            Assert.Equal(Fill(Resources.AppletBackground), Shown(applet, GamingPoint));

            ConexantMethods.SetCustomEq(ConexantMethods.Equalizer.Music);
            applet.TriggerEqRedraw();
            WaitForShown(applet, MusicPoint, Fill(Resources.AppletMusicOn));
            Assert.Equal(Fill(Resources.AppletBackground), Shown(applet, VoicePoint));
        }

        [Fact]
        public void SecondActivationShowsTheLitIconsAgain() {
            ConexantMethods.SetDolbyMode(ConexantMethods.Dolby.Enable);
            ConexantMethods.SetCustomEq(ConexantMethods.Equalizer.Gaming);
            Applet applet = new Applet(null);
            applet.OnAppletActive(0, 0);
            // Activated twice and checked at once, with no wait, so the second activation must
            // itself redraw both lit icons before it returns.
            applet.OnAppletActive(0, 0);

            Assert.Equal(Fill(Resources.AppletDolbyOn), Shown(applet, DolbyPoint));
            Assert.Equal(Fill(Resources.AppletGamingOn), Shown(applet, GamingPoint));
        }
    }
}
