/*
 * Drives a touch-screen applet page that shows which Dolby and equalizer modes the audio chip
 * reports and lets touches change them. The constructor registers the applet and starts a redraw
 * thread. TriggerDolbyRedraw and TriggerEqRedraw signal two events that this thread waits on, so
 * redraws asked for by other threads run on it. Each redraw reads the current mode through
 * ConexantMethods and compares it with the m_...On flags. Only icons whose state changed are
 * repainted, and an icon turned off is covered with the matching patch of background. Touch
 * releases inside an icon's rectangle toggle Dolby or pick an equalizer preset, and preset touches
 * queue a matching event on the shared ConexantEventManager.
 */
namespace FREQ7 {
    using System;
    using Strike7API;
    using System.Threading;
    using System.Drawing;
    using System.Drawing.Imaging;

    class Applet : Strike7Applet {
        private ConexantEventManager m_eventManager;

        private Thread m_redrawThread;
        /// <summary>
        /// Each Set wakes the redraw thread once; several Sets made before the thread waits again
        /// collapse into a single redraw.
        /// </summary>
        private AutoResetEvent m_redrawDolbyEvent = new AutoResetEvent(false);
        private AutoResetEvent m_redrawEqEvent = new AutoResetEvent(false);
        private Bitmap m_backgroundBitmap = Resources.AppletBackground;
        private Bitmap m_dolbyBitmap = Resources.AppletDolbyOn;
        private Bitmap m_gamingBitmap = Resources.AppletGamingOn;
        private Bitmap m_voiceBitmap = Resources.AppletVoiceOn;
        private Bitmap m_musicBitmap = Resources.AppletMusicOn;
        /// <summary>
        /// Rectangles are (x, y, width, height) in screen pixels and serve both for hit-testing
        /// touches and as the area painted; the Dolby one covers x 154–329 and y 83–189, since
        /// Contains excludes the right and bottom edges.
        /// </summary>
        private Rectangle m_dolbyRect = new Rectangle(154, 83, 176, 107);
        private Rectangle m_gamingRect = new Rectangle(19, 196, 142, 124);
        private Rectangle m_voiceRect = new Rectangle(154, 214, 176, 106);
        private Rectangle m_musicRect = new Rectangle(304, 181, 176, 139);

        /// <summary>
        /// These flags record what is currently painted, not the device state; the redraw methods
        /// compare the device state against them to decide what to repaint.
        /// </summary>
        private bool m_dolbyOn = false;
        private bool m_gamingOn = false;
        private bool m_voiceOn = false;
        private bool m_musicOn = false;

        public Applet(ConexantEventManager eventManager)
            : base() {
            m_eventManager = eventManager;

            base.Open("FREQ7", Resources.AppletIcon);

            m_redrawThread = new Thread(new ThreadStart(Thread_Redraw));
            // The thread marks itself as a background thread on entry, so its endless loop does
            // not keep the process alive.
            m_redrawThread.Start();
        }

        public void TriggerDolbyRedraw() {
            m_redrawDolbyEvent.Set();
        }

        public void TriggerEqRedraw() {
            m_redrawEqEvent.Set();
        }

        public override void Close() {
            base.Close();
        }

        public override void OnAppletActive(int endPointId, long endPointType) {
            base.OnAppletActive(endPointId, endPointType);

            Redraw();
        }

        public override void OnAppletInactive(int endPointId) {
            base.OnAppletInactive(endPointId);
        }

        public override void OnAppletReset(int endPointId) {
            base.OnAppletReset(endPointId);
        }

        /// <summary>
        /// Acts only on release, and tests the rectangles in the order Dolby, gaming, voice, music,
        /// so the first match wins where they overlap: (158, 250) lies in both the gaming and voice
        /// areas and selects gaming.
        /// </summary>
        public override void OnAppletTouch(int endPointId, int x, int y, bool pressed) {
            base.OnAppletTouch(endPointId, x, y, pressed);

            if(!pressed && m_dolbyRect.Contains(x, y)) {
                ConexantMethods.Dolby dolbyMode = ConexantMethods.Dolby.Disabled;

                // Toggles only when the current mode could be read; any mode other than Disabled,
                // Mixdown included, is switched to Disabled. RedrawDolby runs here on the caller's
                // thread and re-reads the mode instead of assuming the set succeeded.
                if(ConexantMethods.GetDolbyMode(ref dolbyMode)) {
                    if(dolbyMode == ConexantMethods.Dolby.Disabled) {
                        ConexantMethods.SetDolbyMode(ConexantMethods.Dolby.Enable);
                    } else {
                        ConexantMethods.SetDolbyMode(ConexantMethods.Dolby.Disabled);
                    }

                    RedrawDolby();
                }
            } else if(!pressed && m_gamingRect.Contains(x, y)) {
                // The preset is set and an event is queued so the event manager updates its
                // window; the applet's own icons change only when TriggerEqRedraw is called.
                ConexantMethods.SetCustomEq(ConexantMethods.Equalizer.Gaming);
                m_eventManager.QueueEvent(ConexantEventManager.EventType.EqGaming);
            } else if(!pressed && m_voiceRect.Contains(x, y)) {
                ConexantMethods.SetCustomEq(ConexantMethods.Equalizer.Voice);
                m_eventManager.QueueEvent(ConexantEventManager.EventType.EqVoice);
            } else if(!pressed && m_musicRect.Contains(x, y)) {
                ConexantMethods.SetCustomEq(ConexantMethods.Equalizer.Music);
                m_eventManager.QueueEvent(ConexantEventManager.EventType.EqMusic);
            }
        }

        /// <summary>
        /// WaitAny takes only the lowest signalled handle, so when both events are set the Dolby
        /// redraw runs first and the equalizer event stays set for the next pass.
        /// </summary>
        private void Thread_Redraw() {
            Thread.CurrentThread.IsBackground = true;

            WaitHandle[] waitHandles = new WaitHandle[]
            {
                m_redrawDolbyEvent,
                m_redrawEqEvent
            };

            int index;

            while(true) {
                index = WaitHandle.WaitAny(waitHandles);

                switch(index) {
                    case 0:
                        RedrawDolby();
                        break;
                    case 1:
                        RedrawEq();
                        break;
                }
            }
        }

        private void Redraw() {
            // Covers the whole screen with the background before the icons are laid over it. No
            // icon stands drawn then, so each lit one is drawn again.
            Draw(0, 0, 0, 0, m_backgroundBitmap.Width, m_backgroundBitmap.Height, m_backgroundBitmap);
            m_dolbyOn = m_gamingOn = m_voiceOn = m_musicOn = false;

            // Both methods compare against the flags cleared just above, so each lit icon is
            // painted; the final UpdateScreen shows the background even when no icon is lit.
            RedrawDolby();
            RedrawEq();

            UpdateScreen();
        }

        /// <summary>
        /// For the background image, the rectangle's corner is also used as the offset into the
        /// bitmap, so the same patch is copied back and erases the icon. Icon bitmaps are read from
        /// their own origin, so their top-left corner lands at the rectangle's corner. Erasing
        /// Dolby copies a 176×107 area from (154, 83) to (154, 83).
        /// </summary>
        private void DrawIcon(Bitmap image, Rectangle rectangle) {
            int offsetLeft = image == m_backgroundBitmap ? rectangle.Left : 0;
            int offsetTop = image == m_backgroundBitmap ? rectangle.Top : 0;

            Draw(rectangle.Left, rectangle.Top, offsetLeft, offsetTop, rectangle.Width, rectangle.Height, image);
        }

        /// <summary>
        /// Only Enable counts as lit, so Mixdown or a combined flag value shows no Dolby icon. When
        /// the mode cannot be read, nothing is repainted.
        /// </summary>
        private void RedrawDolby() {
            ConexantMethods.Dolby mode = ConexantMethods.Dolby.Disabled;

            try {
                if(ConexantMethods.GetDolbyMode(ref mode)) {
                    bool set = mode == ConexantMethods.Dolby.Enable;

                    if(set != m_dolbyOn) {
                        m_dolbyOn = set;
                            
                        DrawIcon(m_dolbyOn ? m_dolbyBitmap : m_backgroundBitmap, m_dolbyRect);
                        UpdateScreen();
                    }
                }
            } catch {
                // GetDolbyMode already traps its own native-call exceptions, so this handler
                // mostly covers drawing failures. It leaves the icon erased and the flag cleared
                // so the next redraw starts from a known state.
                m_dolbyOn = false;
                DrawIcon(m_backgroundBitmap, m_dolbyRect);
                UpdateScreen();
            }
        }

        private void RedrawEq() {
            // The Gaming start value is overwritten by a successful read; when the read fails,
            // nothing is repainted.
            ConexantMethods.Equalizer mode = ConexantMethods.Equalizer.Gaming;

            if(ConexantMethods.GetCustomEq(ref mode)) {
                bool gamingSet = mode == ConexantMethods.Equalizer.Gaming;
                bool voiceSet = mode == ConexantMethods.Equalizer.Voice;
                bool musicSet = mode == ConexantMethods.Equalizer.Music;
                bool updateScreen = false;

                // All erasures run before any icon is drawn. If Gaming is lit and the device
                // reports Voice, the gaming patch is cleared, then the voice icon is drawn, with
                // one UpdateScreen for both. A value matching none of the three presets only turns
                // icons off.
                if(m_gamingOn && !gamingSet) {
                    m_gamingOn = false;
                    DrawIcon(m_backgroundBitmap, m_gamingRect);
                    updateScreen = true;
                }

                if(m_voiceOn && !voiceSet) {
                    m_voiceOn = false;
                    DrawIcon(m_backgroundBitmap, m_voiceRect);
                    updateScreen = true;
                }

                if(m_musicOn && !musicSet) {
                    m_musicOn = false;
                    DrawIcon(m_backgroundBitmap, m_musicRect);
                    updateScreen = true;
                }

                if(!m_gamingOn && gamingSet) {
                    m_gamingOn = true;
                    DrawIcon(m_gamingBitmap, m_gamingRect);
                    updateScreen = true;
                }

                if(!m_voiceOn && voiceSet) {
                    m_voiceOn = true;
                    DrawIcon(m_voiceBitmap, m_voiceRect);
                    updateScreen = true;
                }

                if(!m_musicOn && musicSet) {
                    m_musicOn = true;
                    DrawIcon(m_musicBitmap, m_musicRect);
                    updateScreen = true;
                }

                if(updateScreen) {
                    UpdateScreen();
                }
            }
        }
    }
}
