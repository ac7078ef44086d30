using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Text;
using System.Windows;
using System.Windows.Interop;

namespace ControlLibrary
{
	public static class Win32API
	{
		public enum WM { SETTINGCHANGE = 0x001A, COPYDATA = 0x004A, NCRBUTTONUP = 0x00A5, SYSCOMMAND = 0x0112 }
		public const uint WM_SYSCOMMAND = (uint)WM.SYSCOMMAND;
		public const int SC_SIZE = 0xF000, SC_MOVE = 0xF010, SC_MINIMIZE = 0xF020, SC_MAXIMIZE = 0xF030,
			SC_MOUSEMENU = 0xF090, SC_RESTORE = 0xF120;
		private const int HTCAPTION = 2;

		[StructLayout(LayoutKind.Sequential)]
		public struct RECT { public int Left, Top, Right, Bottom; }
		[StructLayout(LayoutKind.Sequential)]
		public struct COPYDATASTRUCT { public IntPtr dwData; public int cbData; public IntPtr lpData; }
		[StructLayout(LayoutKind.Sequential)]
		private struct WINDOWPLACEMENT { public int length, flags, showCmd, minX, minY, maxX, maxY; public RECT normal; }

		[DllImport("user32.dll")]
		public static extern IntPtr SendMessage(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);
		[DllImport("user32.dll")] private static extern bool GetWindowPlacement(IntPtr hwnd, ref WINDOWPLACEMENT wp);
		[DllImport("user32.dll")] private static extern bool SetWindowPlacement(IntPtr hwnd, ref WINDOWPLACEMENT wp);

		/// <summary>
		/// The title bar's right click and the icon's menu open the caller's themed menu instead
		/// </summary>
		public static void SystemMenu(Action show, int msg, IntPtr wParam, ref bool handled)
		{
			if ((msg == (int)WM.NCRBUTTONUP && wParam == HTCAPTION)
			 || (msg == (int)WM.SYSCOMMAND && ((int)wParam & 0xFFF0) == SC_MOUSEMENU))
			{
				show();
				handled = true;
			}
		}

		/// <summary>
		/// The text of a WM_COPYDATA
		/// </summary>
		public static string ReceiveString(IntPtr lParam)
		{
			COPYDATASTRUCT data = Marshal.PtrToStructure<COPYDATASTRUCT>(lParam);
			return (Marshal.PtrToStringUni(data.lpData, data.cbData / 2) ?? string.Empty).TrimEnd('\0');
		}

		/// <summary>
		/// Sends a text to a window by WM_COPYDATA
		/// </summary>
		public static void SendString(IntPtr hwnd, string text)
		{
			COPYDATASTRUCT data = new () { cbData = (text.Length + 1) * 2, lpData = Marshal.StringToHGlobalUni(text) };
			IntPtr lParam = Marshal.AllocHGlobal(Marshal.SizeOf(data));
			try
			{
				Marshal.StructureToPtr(data, lParam, false);
				SendMessage(hwnd, (uint)WM.COPYDATA, IntPtr.Zero, lParam);
			}
			finally
			{
				Marshal.FreeHGlobal(data.lpData);
				Marshal.FreeHGlobal(lParam);
			}
		}

		/// <summary>
		/// Window placement as "show,left,top,right,bottom" (pixels)
		/// </summary>
		public static string GetWindowPosition(Window window)
		{
			WINDOWPLACEMENT wp = new () { length = Marshal.SizeOf<WINDOWPLACEMENT>() };
			GetWindowPlacement(new WindowInteropHelper(window).Handle, ref wp);
			return $"{wp.showCmd},{wp.normal.Left},{wp.normal.Top},{wp.normal.Right},{wp.normal.Bottom}";
		}

		/// <param name="resize">True: the stored size too, else the position only</param>
		/// <param name="maximize">True: a window stored maximized is shown maximized</param>
		public static void SetWindowPosition(string position, Window window, bool resize, bool maximize)
		{
			int[] v = position.Split(',').Select(s => int.TryParse(s, out int i) ? i : int.MinValue).ToArray();
			if (v.Length != 5 || v.Contains(int.MinValue)) return;
			IntPtr hwnd = new WindowInteropHelper(window).Handle;
			WINDOWPLACEMENT wp = new () { length = Marshal.SizeOf<WINDOWPLACEMENT>() };
			GetWindowPlacement(hwnd, ref wp);
			int width = resize ? v[3] - v[1] : wp.normal.Right - wp.normal.Left;
			int height = resize ? v[4] - v[2] : wp.normal.Bottom - wp.normal.Top;
			wp.normal = new RECT { Left = v[1], Top = v[2], Right = v[1] + width, Bottom = v[2] + height };
			wp.showCmd = maximize && v[0] == 3 ? 3 : 1;		// SW_SHOWMAXIMIZED : SW_SHOWNORMAL
			SetWindowPlacement(hwnd, ref wp);
		}
	}

	/// <summary>
	/// Shell links (IShellLink)
	/// </summary>
	public static class ShortCut
	{
		[ComImport, Guid("00021401-0000-0000-C000-000000000046")]
		private class ShellLink { }

		[ComImport, Guid("000214F9-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
		private interface IShellLinkW
		{
			void GetPath([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder file, int cch, IntPtr data, int flags);
			void GetIDList(out IntPtr pidl);
			void SetIDList(IntPtr pidl);
			void GetDescription([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder name, int cch);
			void SetDescription([MarshalAs(UnmanagedType.LPWStr)] string name);
			void GetWorkingDirectory([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder dir, int cch);
			void SetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] string dir);
			void GetArguments([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder args, int cch);
			void SetArguments([MarshalAs(UnmanagedType.LPWStr)] string args);
			void GetHotkey(out short hotkey);
			void SetHotkey(short hotkey);
			void GetShowCmd(out int cmd);
			void SetShowCmd(int cmd);
			void GetIconLocation([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder path, int cch, out int icon);
			void SetIconLocation([MarshalAs(UnmanagedType.LPWStr)] string path, int icon);
			void SetRelativePath([MarshalAs(UnmanagedType.LPWStr)] string path, int reserved);
			void Resolve(IntPtr hwnd, int flags);
			void SetPath([MarshalAs(UnmanagedType.LPWStr)] string file);
		}

		/// <summary>
		/// The target path of a .lnk file
		/// </summary>
		public static string GetLinkFile(string lnk)
		{
			IShellLinkW link = (IShellLinkW)new ShellLink();
			((IPersistFile)link).Load(lnk, 0);
			StringBuilder target = new (260);
			link.GetPath(target, target.Capacity, IntPtr.Zero, 0);
			return target.ToString();
		}

		/// <summary>
		/// Writes a .lnk file that starts target
		/// </summary>
		public static void CreateLink(string lnk, string target)
		{
			IShellLinkW link = (IShellLinkW)new ShellLink();
			link.SetPath(target);
			((IPersistFile)link).Save(lnk, true);
		}
	}
}
