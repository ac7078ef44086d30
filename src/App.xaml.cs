/*
 * Reads the command line into static fields that the rest of the program reads, picks the resource
 * culture, creates a per-user work folder and loads the settings. Then, in single mode, it hands
 * the requested file to a window of an already running copy and exits; otherwise it opens the main
 * window. Later arguments override earlier ones, so the last path and the last resume switch win.
 */
using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls.Primitives;
using ControlLibrary;
using VideoLibrary;

namespace MView
{
	/// <summary>
	/// Resume style: from the start, from the stored position, ask, or as the Continue setting says
	/// </summary>
	public enum PlayStyle { Begin, Contini, Confirm, None }

	/// <summary>
	/// The start: MView.exe [media or .mvap file[&gt;time]] [/sec] [/auto] [/ja|/en] [/begin|/continue|/confirm]
	/// </summary>
	public partial class App : Application
	{
		/// <summary>
		/// These are set in OnStartup before MainWindow is created, so the window sees the parsed
		/// values.
		/// </summary>
		public static bool MvapMode, SecretMode, DarkMode, AutoMode;
		public static string WorkPath = string.Empty, argName = string.Empty;
		public static TimeSpan StartTime = TimeSpan.Zero;
		/// <summary>
		/// None means no resume switch was given.
		/// </summary>
		public static PlayStyle Playback = PlayStyle.None;
		public static readonly AssemblyName VerInfo = Assembly.GetExecutingAssembly().GetName();

		[DllImport("user32.dll", CharSet = CharSet.Unicode)]
		private static extern int MessageBoxW(IntPtr hWnd, string text, string caption, uint type);

		protected override void OnStartup(StartupEventArgs e)
		{
			base.OnStartup(e);
			// This is set before the loop so that a later /ja or /en replaces it.
			MView.Properties.Resources.Culture = CultureInfo.CurrentUICulture;
			foreach (string arg in e.Args)
			{
				// Only the switch match is case-insensitive; the default case keeps the argument's
				// original case.
				switch (arg.ToLower())
				{
					case "/ja": MView.Properties.Resources.Culture = new CultureInfo("ja-JP"); break;
					case "/en": MView.Properties.Resources.Culture = new CultureInfo("en-US"); break;
					case "/sec": SecretMode = true; break;
					case "/auto": AutoMode = true; break;
					case "/begin": Playback = PlayStyle.Begin; break;
					case "/continue": Playback = PlayStyle.Contini; break;
					case "/confirm": Playback = PlayStyle.Confirm; break;
					// For example, "C:\a.mp4>00:01:30" gives argName "C:\a.mp4" and StartTime
					// 1:30. A time that does not parse leaves StartTime unchanged, but the path is
					// still cut at '>'.
					default:		// "path" or "path>time"
						int ss = arg.IndexOf('>');
						argName = ss < 0 ? arg : arg[..ss];
						if (0 <= ss && TimeSpan.TryParse(arg[(ss + 1)..], out TimeSpan time))
							StartTime = time;
						break;
				}
			}
			// With no file argument, GetExtension of the empty name is empty, so MvapMode stays
			// false.
			MvapMode = 0 <= Array.IndexOf(MediaExtensions.Mvap, Path.GetExtension(argName).ToLower());
			DarkMode = ColorTheme.WindowsDark;
			WorkPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MView");
			// This does nothing when the folder already exists.
			Directory.CreateDirectory(WorkPath);
			MView.Properties.Settings.Default.LoadSetting();

			// Single mode: the file goes to the running window
			if (MView.Properties.Settings.Default.SingleMode)
			{
				Process current = Process.GetCurrentProcess();
				// Processes that have no main window yet give a zero handle and are skipped.
				IntPtr running = Process.GetProcessesByName(current.ProcessName).Where(p => p.Id != current.Id)
					.Select(p => p.MainWindowHandle).FirstOrDefault(h => h != IntPtr.Zero);
				if (running != IntPtr.Zero)
				{
					// The time is appended only when it is positive, in the same "path>time" form
					// the default case parses.
					Win32API.SendString(running, TimeSpan.Zero < StartTime ? $"{argName}>{StartTime}" : argName);
					// The return stops a second MainWindow from opening in this process.
					Shutdown();
					return;
				}
			}
			new MainWindow().Show();
		}

		/// <summary>
		/// Adds (or removes) the program's shortcut in the Send To folder
		/// </summary>
		public static void SendToFile(bool remove, Window owner)
		{
			// The link is named after the AppName resource, so removal finds the same file that
			// creation made.
			string lnk = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.SendTo),
				MView.Properties.Resources.AppName + @".lnk");
			if (remove)
				File.Delete(lnk);
			else
				ShortCut.CreateLink(lnk, Environment.ProcessPath!);
			MsgBox.PopupTip(owner, remove ? MView.Properties.Resources.M_SendtoDel : MView.Properties.Resources.M_Sendto,
				PlacementMode.Center, 2000);
		}

		public static void AboutDlg(IntPtr owner)
			=> MessageBoxW(owner, $"{MView.Properties.Resources.AppName}\nVersion {VerInfo.Version}",
				MView.Properties.Resources.AppName, 0x40);		// MB_ICONINFORMATION
	}
}
