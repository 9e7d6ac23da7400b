/*
 * Brings a Windows Forms window to the foreground through user32 calls and reports whether it
 * already was there.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace RENROTOR.Utils
{
    class WindowForeground 
    {
        [DllImport("User32.dll")]
        public static extern Boolean SetForegroundWindow(IntPtr hWnd);

        [DllImport("user32.dll")]
        private static extern IntPtr GetForegroundWindow();

        [DllImport("user32.dll")]
        private static extern void keybd_event(byte bVk, byte bScan, uint dwFlags, int dwExtraInfo);

        private const int VK_LCONTROL = 0xA2;
        private const int EXTENDEDKEY = 0x0001;
        private const int KEYUP = 0x0002;

        /// <summary>
        /// Bring form to front, which allows hidden winow show in desktop directly
        /// </summary>
        /// <param name="winForm"></param>
        public static bool BringToFront(Form winForm)
        {
            bool foregroundWindow = false;
            // Returns true only when the form already had the foreground; after being brought
            // forward the result is still false.
            if (GetForegroundWindow() == winForm.Handle)
            {
                foregroundWindow = true;
            }
            else
            {
                winForm.Show();
                if (winForm.WindowState == FormWindowState.Minimized)
                {
                    winForm.WindowState = FormWindowState.Normal;
                }
                winForm.Focus();
                winForm.Activate();            

                //Simulate a key press
                keybd_event(VK_LCONTROL,0x45, EXTENDEDKEY , 0 );
                keybd_event(VK_LCONTROL,0x45,EXTENDEDKEY | KEYUP,0);
                SetForegroundWindow(winForm.Handle);
            }
            return foregroundWindow;
        }
    }
}
