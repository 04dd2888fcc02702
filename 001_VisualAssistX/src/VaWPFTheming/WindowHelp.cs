/*
 * Turns a WPF window's minimize and maximize boxes on or off. It reads the Win32 window style,
 * sets or clears each box's bit, and writes the style back.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace VaWPFTheming
{
	public static class WindowHelp
	{
		private const int GWL_STYLE = -16;
		private const int WS_MAXIMIZEBOX = 0x10000;
		private const int WS_MINIMIZEBOX = 0x20000;

		[DllImport("user32.dll", SetLastError = true)]
		private static extern int GetWindowLong(IntPtr hwnd, int index);

		[DllImport("user32.dll", SetLastError = true)]
		private static extern int SetWindowLong(IntPtr hwnd, int index, int newLong);

		/// <summary>Shows or hides the minimize and maximize boxes of the window's system menu.</summary>
		public static void SetSysMenu(Window window, bool minimizeBox, bool maximizeBox)
		{
			IntPtr hwnd = new WindowInteropHelper(window).Handle;
			// The handle is zero until the window's Win32 source exists, and then the call does
			// nothing.
			if (hwnd == IntPtr.Zero)
				return;

			int style = GetWindowLong(hwnd, GWL_STYLE);
			// For example, clearing the minimize box computes style & ~0x20000, which leaves every
			// other style bit as it was.
			style = minimizeBox ? style | WS_MINIMIZEBOX : style & ~WS_MINIMIZEBOX;
			style = maximizeBox ? style | WS_MAXIMIZEBOX : style & ~WS_MAXIMIZEBOX;
			SetWindowLong(hwnd, GWL_STYLE, style);
		}
	}
}
