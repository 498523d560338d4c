namespace FREQ7.Tests {
    using System;
    using System.Runtime.InteropServices;
    using System.Threading;
    using System.Windows.Forms;
    using ValnoLio.XP;
    using Xunit;

    /// <summary>
    /// The Windows XP mixer path over the winmm stand-in. Its hidden window needs an X display.
    /// </summary>
    public class XPAudioTests {
        [StructLayout(LayoutKind.Sequential)]
        private struct MallInfo2 {
            public UIntPtr arena, ordblks, smblks, hblks, hblkhd, usmblks, fsmblks, uordblks, fordblks, keepcost;
        }

        /// <summary>
        /// glibc's count of the bytes that malloc has handed out, which CoTaskMem takes from.
        /// </summary>
        [DllImport("libc")]
        private static extern MallInfo2 mallinfo2();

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

        [Fact]
        public void MixerReadsAndWritesFreeTheirBuffers() {
            using(XPAudio audio = new XPAudio()) {
                long[] growth = new long[5];

                // Other threads allocate and free too, so the median of five rounds is taken.
                for(int round = 0; round < growth.Length; round++) {
                    long before = (long)mallinfo2().uordblks;

                    for(int i = 0; i < 4000; i++) {
                        audio.Mute = i % 2 == 0;
                    }

                    growth[round] = (long)mallinfo2().uordblks - before;
                }

                // A toggle reads the mixer twice, with two buffers each, and writes once, with one.
                // Any of them left behind adds at least 32 bytes a toggle, so 128000 a round.
                Array.Sort(growth);
                Assert.InRange(growth[2], long.MinValue, 32000);
            }
        }

        [Fact]
        public void AHandlerThatThrowsLeavesTheHiddenWindowUsable() {
            HiddenWindow window = new HiddenWindow();
            Control form = Control.FromHandle(window.WindowHandle);
            EventHandler<MessageReceivedEventArgs> handler = delegate { throw new InvalidOperationException(); };

            HiddenWindow.WindowsMessageReceived += handler;
            form.Invoke((MethodInvoker)delegate { form.Width += 10; });
            HiddenWindow.WindowsMessageReceived -= handler;

            Thread watcher = new Thread(delegate() { window.WatchMessage(0x3D1); });
            watcher.IsBackground = true;
            watcher.Start();
            Assert.True(watcher.Join(5000));
        }
    }
}
