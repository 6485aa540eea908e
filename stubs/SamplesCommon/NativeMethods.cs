// Replaces the Lidgren samples' helper library (SamplesCommon): its NativeMethods, written for
// WinForms under Mono, which has no PeekMessage to ask whether a window message waits.
using System;
using System.Windows.Forms;

namespace SamplesCommon
{
    public static class NativeMethods
    {
        [ThreadStatic] private static Timer s_ticker;
        [ThreadStatic] private static bool s_passDone;

        public static void AppendText(RichTextBox box, string line)
        {
            box.AppendText(line + "\n");
            box.SelectionStart = box.TextLength;
            box.ScrollToCaret();
        }

        /// <summary>
        /// True once for each idle period, so that an Application.Idle loop does one pass and hands
        /// back to the message loop. A timer starts a new idle period every few milliseconds, so the
        /// loop keeps running while the window is left alone, and the window stays responsive.
        /// </summary>
        public static bool AppStillIdle
        {
            get
            {
                if (s_ticker == null)
                {
                    s_ticker = new Timer { Interval = 5 };
                    s_ticker.Tick += delegate { s_passDone = false; };
                    s_ticker.Start();
                }
                bool idle = !s_passDone;
                s_passDone = true;
                return idle;
            }
        }
    }
}
