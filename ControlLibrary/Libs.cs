using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;

namespace ControlLibrary
{
	/// <summary>
	/// Value, DPI, screen and path helpers
	/// </summary>
	public static class Libs
	{
		[DllImport("user32.dll")] private static extern uint GetDpiForSystem();
		[DllImport("user32.dll")] private static extern uint GetDpiForWindow(IntPtr hwnd);
		[DllImport("user32.dll")] private static extern int GetSystemMetrics(int index);
		[DllImport("user32.dll")] private static extern IntPtr MonitorFromWindow(IntPtr hwnd, int flags);
		[DllImport("user32.dll")] private static extern bool GetMonitorInfo(IntPtr monitor, ref MONITORINFO info);
		[StructLayout(LayoutKind.Sequential)]
		private struct MONITORINFO { public int cbSize; public Win32API.RECT rcMonitor, rcWork; public int dwFlags; }

		/// <summary>
		/// The text as the fallback's type (string, int, double, bool, Version), else the fallback
		/// </summary>
		public static T CheckValue<T>(string text, T fallback)
		{
			object? value = fallback switch
			{
				string => text,
				int => int.TryParse(text, out int i) ? i : null,
				double => double.TryParse(text, out double d) ? d : null,
				bool => bool.TryParse(text, out bool b) ? b : null,
				Version => Version.TryParse(text, out Version? v) ? v : null,
				_ => null,
			};
			return value is T result ? result : fallback;
		}

		public static DpiScale GetPrimaryScreenScale()
		{
			double scale = GetDpiForSystem() / 96.0;
			return new DpiScale(scale, scale);
		}

		/// <summary>
		/// DPI of the window's monitor; the system's while the window has no handle yet
		/// </summary>
		public static DpiScale GetDpi(IntPtr hwnd)
		{
			uint dpi = GetDpiForWindow(hwnd);
			double scale = (dpi == 0 ? GetDpiForSystem() : dpi) / 96.0;
			return new DpiScale(scale, scale);
		}

		/// <summary>
		/// Absolute file Uri that keeps characters such as # and %
		/// </summary>
		public static Uri MediaUri(string path) => new (Path.GetFullPath(path));

		/// <summary>
		/// Width and height in pixels of a sizable window's frame and caption, plus extra
		/// </summary>
		public static void BorderSize(out int hz, out int vt, int extra)
		{
			int padded = GetSystemMetrics(92);		// SM_CXPADDEDBORDER
			hz = (GetSystemMetrics(32) + padded) * 2 + extra;		// SM_CXSIZEFRAME
			vt = (GetSystemMetrics(33) + padded) * 2 + GetSystemMetrics(4) + extra;	// SM_CYSIZEFRAME, SM_CYCAPTION
		}

		/// <summary>
		/// The rectangle in pixels of the monitor that holds the window
		/// </summary>
		public static Rect GetScreen(IntPtr hwnd)
		{
			MONITORINFO info = new () { cbSize = Marshal.SizeOf<MONITORINFO>() };
			GetMonitorInfo(MonitorFromWindow(hwnd, 2), ref info);		// MONITOR_DEFAULTTONEAREST
			Win32API.RECT r = info.rcMonitor;
			return new Rect(r.Left, r.Top, r.Right - r.Left, r.Bottom - r.Top);
		}
	}

	public static class TreeHelper
	{
		public static T? FindAncestor<T>(this DependencyObject element) where T : DependencyObject
		{
			DependencyObject? parent = element;
			while ((parent = VisualTreeHelper.GetParent(parent)) != null)
				if (parent is T found) return found;
			return null;
		}
	}

	public static class DpiHelper
	{
		public const int DpiChanged = 0x02E0;		// WM_DPICHANGED

		public static double GetDisplayScaleFactor(IntPtr hwnd) => Libs.GetDpi(hwnd).DpiScaleX;
	}
}
