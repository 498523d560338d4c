// Stand-in for the keyboard SDK's Strike7Applet (a device, not rebuilt): it keeps the keyboard's
// 480 x 320 touch screen as a bitmap, so the panel's code runs without the keyboard. Touches reach
// an applet only through calls to its On... methods.
namespace Strike7API {
    using System.Drawing;
    using System.Drawing.Drawing2D;

    public class Strike7Applet {
        private Bitmap m_drawn = new Bitmap(480, 320);

        /// <summary>
        /// What the keyboard's screen shows: what was drawn, as of the last UpdateScreen. Lock it
        /// while reading, as UpdateScreen may run on another thread.
        /// </summary>
        public Bitmap Screen = new Bitmap(480, 320);

        /// <summary>
        /// Registers the applet with the keyboard under its name and icon; there is no keyboard here.
        /// </summary>
        public void Open(string name, Bitmap icon) {
        }

        public virtual void Close() {
        }

        public virtual void OnAppletActive(int endPointId, long endPointType) {
        }

        public virtual void OnAppletInactive(int endPointId) {
        }

        public virtual void OnAppletReset(int endPointId) {
        }

        public virtual void OnAppletTouch(int endPointId, int x, int y, bool pressed) {
        }

        /// <summary>
        /// Copies the width by height area of image at srcX, srcY to x, y of the screen. It shows
        /// once UpdateScreen is called.
        /// </summary>
        public void Draw(int x, int y, int srcX, int srcY, int width, int height, Bitmap image) {
            lock(m_drawn) {
                Copy(image, new Rectangle(srcX, srcY, width, height), m_drawn, x, y);
            }
        }

        public void UpdateScreen() {
            lock(m_drawn) {
                lock(Screen) {
                    Copy(m_drawn, new Rectangle(0, 0, 480, 320), Screen, 0, 0);
                }
            }
        }

        private static void Copy(Bitmap source, Rectangle area, Bitmap target, int x, int y) {
            using(Graphics graphics = Graphics.FromImage(target)) {
                graphics.CompositingMode = CompositingMode.SourceCopy;
                graphics.DrawImage(source, new Rectangle(x, y, area.Width, area.Height), area, GraphicsUnit.Pixel);
            }
        }
    }
}
