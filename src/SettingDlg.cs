/*
 * Loads stored playback history and per-file settings from the current user's registry, and runs a
 * WPF settings dialog for choosing a video from a recent-file list, setting shortcut options and
 * setting playback flags. MViewReg reads the recent-file list first, then one fixed-size binary
 * record per listed file, a four-byte flag block and two path values. SettingDlg fills its
 * controls from Settings.Default in its constructor. Once loaded, it applies the theme, hooks the
 * window procedure and fills the combo box from the MRU manager. OK checks the file and folder,
 * writes the choices back and merges the edited list. Two converters give each list entry its
 * colour and icon.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;

using Microsoft.Win32;

using FileThumbnail;

using ControlLibrary;
using MView.Properties;

namespace MView
{
	//========================================================================================
	/// <summary>
	/// Video Selector Registory Class
	/// </summary>
	//========================================================================================

	public class MViewReg
	{
		public MViewReg()
		{
		}

		public string MediaPath;                        // Media Path
		public string ShortCutF;                        // Short Cut Folder

		public List<PlayFile> vPlayFile = [];               // Play File List
		/// <summary>
		/// Record N here belongs to file N in vPlayFile, but this list can be shorter because
		/// loading stops at the first bad record.
		/// </summary>
		public List<PlayData> vPlayData = [];               // Play Data List
		public PlayFlag Flag = new();                   // Play Flag Data

		/// <summary>
		/// Stays all zeros unless the registry holds a SetData value of exactly four bytes.
		/// </summary>
		public class PlayFlag                           // Play Flag Data
		{
			public byte shortCut;                           // ShortCut Mode
			public byte alpha;                              // Alpha Flag
			public byte volume;                             // Fist Volume
			public byte topMost;                            // Top Most Flag
		}

		public class PlayFile                           // Play File List
		{
			public string file;                             // File Name
			public ulong time;                              // Last Access Time
			//----------

			public PlayFile(string str)
			{
				file = str;
				time = 0;
				// A stored value such as "clip.mp4>1234" gives file "clip.mp4" and time 1234; with
				// no '>' or a '>' at index 0 the whole string is the file, and a time that fails
				// to parse leaves 0.
				int i = str.IndexOf(">");
				if (0 < i)
				{
					file = str.Substring(0, i);
					ulong.TryParse(str.Substring(i + 1), out var l);
					time = 0 < l ? l : 0;
				}
			}
		}

		public class PlayData                           // Play Data List
		{
			/// <summary>
			/// Reads a 72-byte record: x at 0-3, y at 4-7, flags and levels at 8-13, mark count at
			/// 14, spare byte at 15, stop time at 16-23, and six 8-byte mark times at 24-71 (24 + 6
			/// × 8 = 72).
			/// </summary>
			public PlayData(byte[] strByte)
			{
				arMarkTime = new ulong[MAX_MARKCOUNT];

				x = BitConverter.ToInt32(strByte, 0);		// x
				y = BitConverter.ToInt32(strByte, 4);		// y
				bTopMost = BitConverter.ToBoolean(strByte, 8);  // Top Most Flag
				bContinue = BitConverter.ToBoolean(strByte, 9); // Continue Play Flag
				bMute = BitConverter.ToBoolean(strByte, 10);    // Mute Flag
				Volume = strByte[11];                           // Volume
				bAlpha = BitConverter.ToBoolean(strByte, 12);   // Alpha Flag
				Alpha = strByte[13];                            // Alpha

				nMark = strByte[14];                            // Mark Count
				Dummy = strByte[15];                            // Dummy

				llStopTime = BitConverter.ToUInt64(strByte, 16);// Stop Time

				// Mark Time
				for (int i = 0; i < MAX_MARKCOUNT; i++)
					arMarkTime[i] = BitConverter.ToUInt64(strByte, 24 + i * 8);
			}

			public int x;                                   // x
			public int y;                                   // y
			public bool bTopMost;                           // Top Most Flag
			public bool bContinue;                          // Continue Play
			public bool bMute;                              // Mute Flag
			public byte Volume;                             // Volume
			public bool bAlpha;                             // Alpha Flag
			public byte Alpha;                              // Alpha

			public byte nMark;                              // Mark data Count
			public byte Dummy;                              // Dummy
			public ulong llStopTime;                        // Stop Time
			public ulong[] arMarkTime;                      // Mark Time

			/// <summary>
			/// All six mark slots are always read, whatever nMark holds; six slots are what make
			/// the record 72 bytes long.
			/// </summary>
			private const int MAX_MARKCOUNT = 6;
		}

		/// <summary>
		/// Returns false if either key is missing or any read throws, for example a value of the
		/// wrong type failing its cast. The lists may already be partly filled when that happens.
		/// The file list is read first because its count limits how many data records are read.
		/// </summary>
		public bool LoadRegistry()
		{
			try
			{
				// Recent File List

				using (RegistryKey? rk = Registry.CurrentUser.OpenSubKey("Software\\MelvoLia\\MView\\1.00\\Recent File List"))
				{
					if (rk == null)
						return false;

					// Reads File01 to File16 and stops at the first missing or empty value, so a
					// gap ends the list.
					for (int m = 1; m <= 16; m++)
					{
						string? strValue = (string?)rk.GetValue($"File{m:00}", "");
						if (string.IsNullOrEmpty(strValue))
							break;
						vPlayFile.Add(new PlayFile(strValue));
					}
				}

				using (RegistryKey? rk = Registry.CurrentUser.OpenSubKey("Software\\MelvoLia\\MView\\1.00\\Settings"))
				{
					if (rk == null)
						return false;

					// Individual setting
					for (int m = 1; m <= vPlayFile.Count; m++)
					{
						byte[]? strByte = (byte[]?)rk.GetValue($"Data{m:00}");
						// A missing value gives a null length, which also fails this check, so the
						// first missing or wrongly sized record ends the loop.
						if (72 != strByte?.Length)
							break;
						vPlayData.Add(new PlayData(strByte));
					}

					// Operation setting
					byte[]? strUsed = (byte[]?)rk.GetValue("SetData");
					if (4 == strUsed?.Length)
					{
						Flag.shortCut = strUsed[0];
						Flag.alpha = strUsed[1];
						Flag.volume = strUsed[2];
						Flag.topMost = strUsed[3];
					}

					// The current field value is the default, so a missing value leaves the field
					// unchanged; at first that is null.
					MediaPath = (string?)rk.GetValue("FilePath", MediaPath);
					ShortCutF = (string?)rk.GetValue("SavePath", ShortCutF);
				}
			}
			catch
			{
				return false;
			}

			return true;
		}
	}

	//========================================================================================
	/// <summary>
	/// Setting Window
	/// </summary>
	//========================================================================================

	public partial class SettingDlg : Window
	{
		/// <summary>
		/// The caller can set this before the dialog loads to preselect a file; OK replaces it with
		/// the combo text.
		/// </summary>
		public string VideoFile = string.Empty;
		public ObservableCollection<MRUFile> MRUList { get; private set; } = [];
		/// <summary>
		/// Shown in the folder box when the dialog loads and replaced by the box text on OK, even
		/// when shortcuts are off.
		/// </summary>
		public string ShortCutF = string.Empty;

		/// <summary>
		/// A new helper is built on each read, so the handle is only useful once the window exists,
		/// as it does from Loaded onward.
		/// </summary>
		private nint Handle { get => new WindowInteropHelper(this).Handle; }
		private ColorTheme _Theme = new();

		public SettingDlg()
		{
			InitializeComponent();
			Loaded += SettingDlg_Loaded;

			Title = Properties.Resources.D_Title;
			// In MvapMode the video cannot be changed here.
			cmbFile.IsEnabled = !App.MvapMode;
			btnFile.IsEnabled = !App.MvapMode;
			chkShort.IsChecked = (0 < Settings.Default.ShortCut);
			chkDisp.IsChecked = Settings.Default.TopMost;
			chkCont.IsChecked = Settings.Default.Continue;
			chkRepy.IsChecked = Settings.Default.Repeat;

			// ShortCut 0 means off: the desktop option is still preselected, but the group is
			// disabled. 1 is desktop, 2 is the same folder, and 3 or more is a chosen folder.
			bool bState = true;
			switch (Settings.Default.ShortCut)
			{
				case 0:
					bState = false;
					radDesk.IsChecked = true;
					radSame.IsChecked = false;
					radAnys.IsChecked = false;
					break;
				case 1:
					radDesk.IsChecked = true;
					radSame.IsChecked = false;
					radAnys.IsChecked = false;
					break;
				case 2:
					radDesk.IsChecked = false;
					radSame.IsChecked = true;
					radAnys.IsChecked = false;
					break;
				default:
					radDesk.IsChecked = false;
					radSame.IsChecked = false;
					radAnys.IsChecked = true;
					break;
			}
			grpShort.IsEnabled = bState;
			// Sets whether the folder controls are enabled, which only the chosen-folder option
			// allows.
			if (bState)
				radShortCut_Click(this, new RoutedEventArgs());
		}

		//========================================================
		// WIndow Loaded
		
		private async void SettingDlg_Loaded(object sender, RoutedEventArgs e)
		{
			// The theme is applied before the hook is added. The list is filled only after the
			// awaited MRU update, so selection and text come last.
			_Theme.Setup(this, App.DarkMode, App.AutoMode, true);

			HwndSource.FromHwnd(Handle).AddHook(WndProc);

			// List Setup
			var mru = await Settings.Default.MRUManage.Update();
			foreach (MRUFile mf in mru)
				MRUList.Add(mf);
			cmbFile.ItemsSource = MRUList;

			if (!string.IsNullOrEmpty(VideoFile))
				cmbFile.SelectedValue = VideoFile;
			// The text is set even when VideoFile is not in the list, so an unlisted path still
			// appears.
			cmbFile.Text = VideoFile;
			txtFolder.Text = ShortCutF;
		}

		private void Move_Click(object sender, RoutedEventArgs e)
		{
			// Starts a system move of the window, the same as the Move command of the system menu.
			_ = Win32API.SendMessage(Handle, Win32API.WM_SYSCOMMAND, (nint)Win32API.SC_MOVE, 0);
		}

		private void Version_Click(object sender, RoutedEventArgs e)
		{
			App.AboutDlg(Handle);
		}

		private void Close_Click(object sender, RoutedEventArgs e)
		{
			Close();
		}

		//========================================================

		public CustomPopupPlacement[] placePopup(Size popupSize, Size targetSize, Point offset)
		{
			// Puts the popup's top-left corner at the window's top-left corner.
			CustomPopupPlacement p = new(new Point(0.0, 0.0), PopupPrimaryAxis.Vertical);
			return [p];
		}

		private void ShowContextMenu()
		{
			// Opens nothing if the resource is missing or is not a ContextMenu.
			if (SystemMenu == null)
				return;
			SystemMenu.PlacementTarget = this;
			SystemMenu.CustomPopupPlacementCallback = placePopup;
			SystemMenu.IsOpen = true;
		}

		protected override void OnKeyDown(KeyEventArgs e)
		{
			// With Alt held, WPF reports Space as SystemKey; marking it handled shows the custom
			// menu in its place.
			if ((Keyboard.Modifiers == ModifierKeys.Alt) && (e.SystemKey == Key.Space))
			{
				ShowContextMenu();
				e.Handled = true;
				return;
			}
			base.OnKeyDown(e);
		}
		
		private ContextMenu? SystemMenu
		{
			get => Resources["systemMenu"] as ContextMenu;
		}

		//========================================================

		private nint WndProc(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
		{
			// Each message first goes to Win32API.SystemMenu, with ShowContextMenu as the callback
			// and the handled flag passed by reference.
			Win32API.SystemMenu(ShowContextMenu, msg, wParam, ref handled);

			// After a theme change the items source is cleared and set again, so the items are
			// rebuilt and ItemColor reads the new theme brush.
			if (App.AutoMode && _Theme.CheckTheme(this, msg, lParam, true))
			{
				cmbFile.ItemsSource = null;
				cmbFile.ItemsSource = MRUList;
				handled = true;
				return IntPtr.Zero;
			}

			return IntPtr.Zero;
		}

		private void ChkShort_Click(object sender, RoutedEventArgs e)
		{
			// The group follows the checkbox; when it turns on, the folder controls are set again
			// from the radio state.
			bool bState = (bool)chkShort.IsChecked!;
			grpShort.IsEnabled = bState;
			if (bState)
				radShortCut_Click(this, new RoutedEventArgs());
		}

		private void radShortCut_Click(object sender, RoutedEventArgs e)
		{
			// The folder box and its button are enabled only for the chosen-folder option.
			bool bState = (bool)radAnys.IsChecked!;
			txtFolder.IsEnabled = bState;
			btnFolder.IsEnabled = bState;
		}

		/// <summary>
		/// A browsed file is added to MRUList. That changes the list, which makes OK merge it.
		/// </summary>
		private async void fileButton_Click(object sender, RoutedEventArgs e)
		{
			// Nothing happens if the main window is not a MainWindow or the user cancels the
			// selection.
			if (Application.Current.MainWindow is not MainWindow cWindow
			 || !cWindow.fileSelect(out var strPathName))
				return;
			// The tip comes from ThumbnailImage.SceneTip, given the work path, the not-found
			// message and a 200 × 136 size.
			MRUFile mf = new()
			{ file = strPathName, tip = await ThumbnailImage.SceneTip(
				strPathName, App.WorkPath, ControlLibrary.Properties.Resources.MR_E_NotF, false, 200, 136)
			};
			MRUList.Add(mf);
			cmbFile.Text = mf.file;
			cmbFile.ToolTip = mf.tip;
		}

		private void folderButton_Click(object sender, RoutedEventArgs e)
		{
			if (Application.Current.MainWindow is not MainWindow cWindow
			 || !cWindow.folderSelect(out var strPathName))
				return;
			txtFolder.Text = strPathName;
		}

		private void okButton_Click(object sender, RoutedEventArgs e)
		{
			// Nothing is stored when the file is missing; the typed text is checked, not the
			// selected item.
			if (!File.Exists(cmbFile.Text))
			{
				MsgBox.Show(this,
					ControlLibrary.Properties.Resources.MR_E_NotF + "\n" + cmbFile.Text,
					MView.Properties.Resources.AppName,
					MessageBoxButton.OK, MessageBoxImage.Warning);
				return;
			}

			// The folder is checked only for the chosen-folder option, before anything is stored.
			// On failure the dialog stays open with focus on the folder box.
			if ((bool)chkShort.IsChecked! && (bool)radAnys.IsChecked! && !Directory.Exists(txtFolder.Text))
			{
				MsgBox.Show(this,
					MView.Properties.Resources.E_Folder + "\n" + txtFolder.Text,
					MView.Properties.Resources.AppName,
					MessageBoxButton.OK, MessageBoxImage.Warning);
				txtFolder.Focus();
				return;
			}

			VideoFile = cmbFile.Text;
			ShortCutF = txtFolder.Text;

			Settings.Default.TopMost = (bool)chkDisp.IsChecked!;
			Settings.Default.Continue = (bool)chkCont.IsChecked!;
			Settings.Default.Repeat = (bool)chkRepy.IsChecked!;
			// Reset to 0 (off) first, so an unchecked shortcut box always stores 0.
			Settings.Default.ShortCut = 0;
			if ((bool)chkShort.IsChecked!)
			{
				if ((bool)radDesk.IsChecked!)
					Settings.Default.ShortCut = 1;
				else if ((bool)radSame.IsChecked!)
					Settings.Default.ShortCut = 2;
				else if ((bool)radAnys.IsChecked!)
					Settings.Default.ShortCut = 3;
			}

			// The list is merged only when it differs from the stored list.
			if (!Settings.Default.MRUManage.MRUList.SequenceEqual(MRUList.Select(mf => mf.file)))
			{
				List<string> fl = [];
				foreach (MRUFile mf in MRUList)
				{
					fl.Add(mf.file);
				}

				Settings.Default.MRUManage.Merge(fl);
			}

			// Setting DialogResult closes a dialog shown with ShowDialog and reports OK to the
			// caller.
			DialogResult = true;
		}

		private void Cancel_Click(object sender, RoutedEventArgs e)
		{
			DialogResult = false;
		}

		private void DeleteMRUList_Click(object sender, RoutedEventArgs e)
		{
			// The sender sits inside an item's template; walking up to its ComboBoxItem gives the
			// MRUFile the item shows.
			if (sender is not FrameworkElement fe
			 || fe.FindAncestor<ComboBoxItem>()?.Content is not MRUFile mf)
				return;
			
			// Only the local list changes here; the stored list is updated only if OK merges it.
			MRUList.Remove(mf);
		}

		private void cmbFile_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			// Cleared first, so a selection that is not an MRUFile leaves no tooltip.
			cmbFile.ToolTip = null;
			if (cmbFile.SelectedItem is not MRUFile mf)
				return;
			cmbFile.ToolTip = mf.tip;
		}
	}

	//========================================================================================
	/// <summary>
	/// Color Converter
	/// </summary>
	//========================================================================================

	public class ItemColor : IValueConverter
	{
		public object Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
		{
			// An entry whose tip is a string is drawn in red; null and all other entries use the
			// theme's combo text brush.
			return (value as MRUFile)?.tip is string
				? Brushes.Red
				: (Brush)Application.Current.Resources[ColorTheme.keys.CbTextBrush]!;
		}

		public object ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
		{
			// The bindings that use these converters only convert one way.
			throw new NotSupportedException();
		}
	}

	//========================================================================================
	/// <summary>
	/// Icon Converter
	/// </summary>
	//========================================================================================

	public class ItemIcon : IValueConverter
	{
		public object Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
		{
			// A value that is not an MRUFile passes a null path to IconImage; 16 is the icon size.
			return MruManage.IconImage((value as MRUFile)?.file, 16).Source!;
		}

		public object ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
		{
			throw new NotSupportedException();
		}
	}
}
