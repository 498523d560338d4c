/*
 * Ties the main window's controls to the audio driver through two managers. Window_Loaded starts a
 * ConnectionManager. Its Initialise event builds the ConexantEventManager and the Applet, and its
 * Connected and Disconnected events turn the controls on and off. On connection the current
 * volume, mic, Dolby and equalizer settings are queued as events on the event manager. Each
 * control handler does nothing until the event manager exists. After that it writes its new value
 * to the driver, or, for headphone volume and mute, to XPAudio when that is set.
 */
namespace FREQ7 {
    using System;
    using System.Diagnostics;
    using System.Windows;
    using FREQ7.Localization;

    /// <summary>
    /// Main window: headphone and microphone volume and mute, the equalizer presets and Dolby. Its
    /// controls pass a change on to the driver, or on Windows XP to the system mixer, once the
    /// driver is initialised, whether a person or ConexantEventManager made it.
    /// </summary>
    public partial class Window1 : Window {
        private ConnectionManager m_connectionManager;
        /// <summary>
        /// Stays null until the Initialise event, and the control handlers use it as their guard,
        /// so changes made before then reach neither the driver nor the mixer.
        /// </summary>
        private ConexantEventManager m_eventManager = null;
        /// <summary>
        /// Set in the same handler as m_eventManager, right after it, which is why Window_Closed
        /// checks only m_eventManager before closing it.
        /// </summary>
        private Applet m_applet;

        public Window1() {
            InitializeComponent();

            w_volumeGroup.Header = Localize.Volume;
            w_equalizerGroup.Header = Localize.Equalizer;
            w_eqGaming.Content = Localize.Gaming;
            w_eqVoice.Content = Localize.Voice;
            w_eqMusic.Content = Localize.Music;
            w_dolbyEnable.Content = Localize.Dolby;
        }

        /// <summary>
        /// Writes one trace line, "tag: message".
        /// </summary>
        public static void PR(string tag, string message) {
            Trace.WriteLine(message, tag);
        }

        private void Window_Loaded(object sender, RoutedEventArgs e) {
            // Created on the window's thread, so its events are raised on it.
            m_connectionManager = new ConnectionManager(this);
            m_connectionManager.Initialise += new EventHandler(Event_Initialise);
            m_connectionManager.Connected += new EventHandler(Event_Connected);
            m_connectionManager.Disconnected += new EventHandler(Event_Disconnected);
            m_connectionManager.Start();
        }

        private void Window_Closed(object sender, EventArgs e) {
            m_connectionManager.Stop();

            if(m_eventManager != null) {
                m_eventManager.Stop();
                m_applet.Close();
            }
        }

        private void Event_Initialise(object sender, EventArgs e) {
            // The event manager has to exist before the Applet, because the Applet is built over
            // it.
            m_eventManager = new ConexantEventManager(this);
            m_eventManager.Start();
            m_applet = new Applet(m_eventManager);
        }

        /// <summary>
        /// Reads m_eventManager with no check, so Initialise must have been raised first. The
        /// locals' starting values never matter: if a getter fails, nothing is queued for that
        /// setting.
        /// </summary>
        private void Event_Connected(object sender, EventArgs e) {
            ConexantMethods.Dolby dolbyMode = ConexantMethods.Dolby.Disabled;
            ConexantMethods.Equalizer equalizer = ConexantMethods.Equalizer.Gaming;

            w_controls.IsEnabled = true;

            m_eventManager.QueueEvent(ConexantEventManager.EventType.VolumeChange);
            m_eventManager.QueueEvent(ConexantEventManager.EventType.MicChange);

            if(ConexantMethods.GetDolbyMode(ref dolbyMode)) {
                // Any mode other than Enable queues DolbyOff.
                m_eventManager.QueueEvent(dolbyMode == ConexantMethods.Dolby.Enable ? ConexantEventManager.EventType.DolbyOn : ConexantEventManager.EventType.DolbyOff);
            }

            if(ConexantMethods.GetCustomEq(ref equalizer)) {
                // A preset outside these three cases queues no equalizer event.
                switch(equalizer) {
                    case ConexantMethods.Equalizer.Gaming:
                        m_eventManager.QueueEvent(ConexantEventManager.EventType.EqGaming);
                        break;
                    case ConexantMethods.Equalizer.Voice:
                        m_eventManager.QueueEvent(ConexantEventManager.EventType.EqVoice);
                        break;
                    case ConexantMethods.Equalizer.Music:
                        m_eventManager.QueueEvent(ConexantEventManager.EventType.EqMusic);
                        break;
                }
            }
        }

        private void Event_Disconnected(object sender, EventArgs e) {
            w_controls.IsEnabled = false;
        }

        private void w_volume_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e) {
            if(m_eventManager == null) {
                return;
            }

            // When XPAudio is set, headphone volume goes to the system mixer instead of the
            // driver. The slider value is truncated, so 42.9 is sent as 42.
            if(m_eventManager.XPAudio != null) {
                m_eventManager.XPAudio.MasterVolume = (int)e.NewValue;
            } else {
                ConexantMethods.SetDeviceVolume(ConexantMethods.Device.Headphone, (int)e.NewValue);
            }
        }

        private void w_volumeMute_Changed(object sender, RoutedEventArgs e) {
            if(m_eventManager == null) {
                return;
            }

            if(m_eventManager.XPAudio != null) {
                // IsChecked is a nullable bool, and comparing it with true treats an indeterminate
                // null as unmuted.
                m_eventManager.XPAudio.Mute = w_volumeMute.IsChecked == true;
            } else {
                ConexantMethods.SetDeviceMute(ConexantMethods.MuteDevice.Headphone, w_volumeMute.IsChecked == true);
            }
        }

        private void w_mic_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e) {
            // The label is updated before the guard, so it follows the slider even before
            // initialisation. Unlike headphone volume, the mic always goes to the driver and has
            // no XPAudio path.
            w_micPercent.Text = (int)e.NewValue + "%";

            if(m_eventManager != null) {
                ConexantMethods.SetDeviceVolume(ConexantMethods.Device.Mic, (int)e.NewValue);
            }
        }

        private void w_micMute_Changed(object sender, RoutedEventArgs e) {
            if(m_eventManager != null) {
                ConexantMethods.SetDeviceMute(ConexantMethods.MuteDevice.Mic, w_micMute.IsChecked == true);
            }
        }

        private void w_dolbyEnable_Changed(object sender, RoutedEventArgs e) {
            if(m_eventManager == null) {
                return;
            }

            // The redraw is asked for only after the driver holds the new mode, so the keyboard
            // panel shows the setting just written.
            ConexantMethods.SetDolbyMode(w_dolbyEnable.IsChecked == true ? ConexantMethods.Dolby.Enable : ConexantMethods.Dolby.Disabled);
            m_applet.TriggerDolbyRedraw();
        }

        private void w_eq_Checked(object sender, RoutedEventArgs e) {
            // Music is the fallback. Any sender that is neither the Gaming nor the Voice button,
            // such as w_eqMusic, selects Music.
            ConexantMethods.Equalizer equalizer = ConexantMethods.Equalizer.Music;

            if(m_eventManager == null) {
                return;
            }

            if(sender == w_eqGaming) {
                equalizer = ConexantMethods.Equalizer.Gaming;
            } else if(sender == w_eqVoice) {
                equalizer = ConexantMethods.Equalizer.Voice;
            }

            // As with Dolby, the driver is set before the applet redraws the preset icons.
            ConexantMethods.SetCustomEq(equalizer);
            m_applet.TriggerEqRedraw();
        }
    }
}
