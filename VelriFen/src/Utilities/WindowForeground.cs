using System.Runtime.InteropServices;
using System.Windows.Forms;
using System;
using IXVEVO.SupportFramework.Common.Utilities;

namespace VelriFen.Utilities
{
	internal class WindowForeground
	{
		[DllImport("user32.dll", EntryPoint = "SetForegroundWindow")]
		public static extern bool SetForegroundWindow(IntPtr hWnd);

		[DllImport("user32.dll", EntryPoint = "GetForegroundWindow")]
		private static extern IntPtr GetForegroundWindow();

		[DllImport("user32.dll", EntryPoint = "keybd_event")]
		private static extern void keybd_event(byte bVk, byte bScan, uint dwFlags, int dwExtraInfo);

		private const int VK_LCONTROL = 0xA2;

		private const int EXTENDEDKEY = 1;
		private const int KEYUP = 2;

		/// <summary>
		/// Brings the provided Windows Form's window to front if it isn't the current foreground window.
		/// </summary>
		/// <param name="winForm">Windows Form of which window process should be brought to front.</param>
		/// <returns>True if its the foreground window already. False and brings the Window's process to front if its not.</returns>
		public static bool BringToFront(Form winForm)
		{
			if (DebugLog.IsDebug)
				DebugLog.LogDebugMessage("Enter into BringToFront", DebugLog.IndentType.None);

			if (Environment.OSVersion.Platform == PlatformID.Unix)
			{
				// This host (Mono) has no user32: WinForms alone brings the window to the front
				winForm.Activate();
				return false;
			}

			// Returning true means nothing was done. False is also returned for a minimized form,
			// which is left untouched.
			if (GetForegroundWindow() == winForm.Handle)
				return true;
			else
			{
				if (winForm.WindowState != FormWindowState.Minimized)
				{
					winForm.Show();
					winForm.Focus();
					winForm.Activate();

					// Sends a synthetic key press and release right before SetForegroundWindow.
					// Keep the order: show and activate first, then the key events, then the
					// foreground call.
					keybd_event(VK_LCONTROL, 0x45, EXTENDEDKEY, 0);
					keybd_event(VK_LCONTROL, 0x45, EXTENDEDKEY | KEYUP, 0);

					SetForegroundWindow(winForm.Handle);
					if (DebugLog.IsDebug)
						DebugLog.LogDebugMessage("BringToFront Executed", DebugLog.IndentType.None);
				}
				return false;
			}
		}
	}
}
