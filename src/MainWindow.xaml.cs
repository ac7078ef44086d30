/*
 * Plays one media file at a time, video or music, in a MediaElement, and keeps each file's
 * position and favorite scenes in the settings. OpenMedia resolves the path, which may come
 * through an mvap file, and saves the outgoing file's scene; Start then loads the source, and
 * MediaElement_MediaOpened reads the duration, picks the start position and starts scene
 * extraction. _dbTotalPos acts as the shared "media is loaded" gate, and most commands return
 * while it is below 1. isPlaying and isPaused track the transport state, and isHoldUpdate stops
 * slider handlers from seeking while the code itself moves a slider. Closing runs twice: the first
 * pass cancels, hides the window and writes a scene image, and the second pass really closes.
 */
using ControlLibrary;
using FileThumbnail;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shell;
using System.Windows.Threading;
using VideoLibrary;
using Microsoft.Win32;
using System.Diagnostics;

namespace MView
{
	/// <summary>
	/// Interaction logic for MainWindow.xaml
	/// </summary>
	public partial class MainWindow : Window
	{
		/// <summary>
		/// Theme helper set up on Loaded; WndProc also asks it to handle theme messages when
		/// App.AutoMode is on.
		/// </summary>
		private ColorTheme _Theme = new ();
		/// <summary>
		/// Path of the current media file, or empty when none is loaded. OpenMedia ignores a
		/// request for the same path (case-insensitive), and MediaElement_MediaFailed clears it so
		/// that path can be tried again.
		/// </summary>
		private string _fileName = string.Empty;
		/// <summary>
		/// Path of the mvap file that named the current media, otherwise empty. It becomes the MRU
		/// entry and, in mvap mode, the name of the scene image written on close.
		/// </summary>
		private string _mvapFile = string.Empty;
		private string _videoName = string.Empty;
		/// <summary>
		/// Folder of the last opened file. It is the open dialog's starting folder and is saved to
		/// the settings by UpdateData.
		/// </summary>
		private string _mediaPath = string.Empty;
		/// <summary>
		/// Folder for shortcut files when the ShortCut setting is neither 1 (desktop) nor 2 (media
		/// folder).
		/// </summary>
		private string _shortcutF = string.Empty;
		/// <summary>
		/// Window bounds saved by SizeFitting before it fits the window to the video, and restored
		/// on the next call.
		/// </summary>
		private Rect _backRect = Rect.Empty;
		private bool isSpeedDisp = true;
		private bool isPosisDisp = true;
		/// <summary>
		/// Ticks once a second after Loaded sets the interval. Start starts it, Stop stops it, and
		/// each tick refreshes the position display.
		/// </summary>
		private DispatcherTimer _slideTimer = new ();
		/// <summary>
		/// Duration of the opened media in milliseconds, set in MediaElement_MediaOpened. It is 0
		/// while loading, for media without a known duration, and after a failure; most commands
		/// return while it is below 1.
		/// </summary>
		private double _dbTotalPos;
		/// <summary>
		/// Scene extractor: vThumb1 holds the favorite scenes (time and image), vThumb2 feeds the
		/// hover preview, and isThumb says whether scenes are available.
		/// </summary>
		ThumbnailImage _thumbImage = new (10);
		/// <summary>
		/// True while SizeFitting has sized the window to the video. It is cleared when the window
		/// leaves the maximized state, on a DPI change, and when new media opens.
		/// </summary>
		private bool isOriginal;
		/// <summary>
		/// Set by OpenMedia so that Start reloads the source and MediaOpened rebuilds the taskbar
		/// marks and scenes; MediaOpened clears it again.
		/// </summary>
		private bool isFileChange = false;
		/// <summary>
		/// While true, the slider ValueChanged handlers return early. This lets code set slider
		/// values without seeking, and keeps a user drag from seeking on every step.
		/// </summary>
		private bool isHoldUpdate;
		private bool isPlaying = false;
		private bool isPaused = false;
		/// <summary>
		/// Set by ThumbUpdate so the second OnClosing pass lets the window close.
		/// </summary>
		private bool isCloseOK;
		private bool isVideo;
		private bool isMusic;
		/// <summary>
		/// DPI scale of the primary screen, read once in the constructor and used as the reference
		/// for the other scale ratios.
		/// </summary>
		public double SystemDpi { get; private set; } = 1.0;
		/// <summary>
		/// Registry.GetValue returns null when the key does not exist and the "" default when the
		/// value is missing.
		/// </summary>
		private static string? getRegistryValue(string keyname, string valuename)
			=> Registry.GetValue(keyname, valuename, "")?.ToString();

		#region Slider routine
		/// <summary>
		/// Maps between the slider value and the playback rate. Slider values below 5 cover rates 0
		/// to 1 linearly (value / 5), and from 5 up each slider unit adds 1 to the rate (value -
		/// 4); slider values up to 0.1 give rate 0.1. Examples: slider 2.5 gives 0.5 and slider 7
		/// gives 3.0.
		/// </summary>
		private double SpeedSlider
		{
			get
			{
				var vSpeed = sliderSpeedRatio.Value;
				if (vSpeed <= 0.1) return 0.1;
				else if (vSpeed < 5) return vSpeed / 5.0;
				else return vSpeed + 1 - 5;
			}
			set
			{
				// Inverse of the getter: rate 0.5 becomes 2.5 and rate 3 becomes 7; rates up to
				// 0.1 put the slider at 0.1.
				sliderSpeedRatio.Value = value <= 0.1 ? 0.1 : value < 1 ? value * 5 :
					value - 1 + 5;
			}

		}
		#endregion
		#region WIN32API
		/// <summary>
		/// Built fresh on each use; WindowInteropHelper gives IntPtr.Zero until the window's HWND
		/// exists.
		/// </summary>
		private IntPtr Handle => new WindowInteropHelper(this).Handle;
		/// <summary>
		/// Custom system menu from the window resources. The code reaches its items by fixed
		/// positions 0 to 8.
		/// </summary>
		private ContextMenu? SystemMenu => Resources[@"systemMenu"] as ContextMenu;
		#endregion

		#region MainWindow

		/// <summary>
		/// Constructor
		/// </summary>
		public MainWindow()
		{
			InitializeComponent();
			Loaded += MainWindow_Loaded;
			KeyDown += MainWindow_KeyDown;
			// Leaving the maximized state ends the fitted-size mode, so the next SizeFitting call
			// fits again instead of restoring.
			SizeChanged += (s, e) =>
			{
				SliderSizeChange(WindowState == WindowState.Maximized);
				if (isOriginal && WindowState != WindowState.Maximized) isOriginal = false;
			};

			// In mvap mode the window stays on the file named at start-up, so drag and drop is
			// off.
			AllowDrop = !App.MvapMode;
			DragOver += VideoFile_DragOver;
			Drop += VideoFile_Drop;
			Title = Properties.Resources.AppName;
			SystemDpi = Libs.GetPrimaryScreenScale().DpiScaleX;

			if (App.SecretMode)
				Icon = new BitmapImage(new Uri(@"pack://application:,,,/Resources/secret.ico"));

			Topmost = Properties.Settings.Default.TopMost;
			_mediaPath = Properties.Settings.Default.MediaPath;
			_shortcutF = Properties.Settings.Default.ShortCutF;

			mediaElement.IsMuted = Properties.Settings.Default.VolumeMute;

			isSpeedDisp = Properties.Settings.Default.Speed;
			SpeedSlider = Properties.Settings.Default.Playrate;
			sliderSpeedRatio.Visibility = isSpeedDisp ? Visibility.Visible : Visibility.Collapsed;
			SpeedRateDisp();

			isPosisDisp = Properties.Settings.Default.Position;
			sliderPosition.Visibility = isPosisDisp ? Visibility.Visible : Visibility.Collapsed;

			ResizeMode = ResizeMode.CanResizeWithGrip;
			// Seven taskbar buttons, each cropped from a strip of 16-pixel icons at x = tbn * 16.
			// Button 0 is play/pause, and UpdateTaskBar swaps its icon; buttons 1 to 6 are
			// favorite jumps whose Description MediaOpened replaces with hh:mm:ss times. All stay
			// disabled until media opens.
			TaskbarItemInfo = new ();
			BitmapImage bi = new (new Uri(@"pack://application:,,,/Resources/toolbarBtn.png"));
			for (int tbn = 1; tbn < 8; tbn++)
			{
				ThumbButtonInfo taskToolBar = new ();
				taskToolBar.Click += taskToolBar_Click;
				taskToolBar.Description = @"Play";
				taskToolBar.IsEnabled = false;
				taskToolBar.ImageSource = new CroppedBitmap(bi, new System.Windows.Int32Rect(tbn * 16, 0, 16, 16));

				TaskbarItemInfo.ThumbButtonInfos.Add(taskToolBar);
			}
			// The MRU manager passes the chosen path as sender to MRUFile_Click.
			Properties.Settings.Default.MRUManage.ClickEvent += MRUFile_Click;
			Properties.Settings.Default.MRUManage.OpenFileEvent += async (s, e) => await Setting();

			// Item 8 of the system menu is the MRU submenu.
			if (SystemMenu?.Items[8] is MenuItem mruMenu)
				Properties.Settings.Default.MRUManage.SetMenu(mruMenu.Items);
		}

		/// <summary>
		/// Restore window position
		/// </summary>
		protected override void OnSourceInitialized(EventArgs e)
		{
			base.OnSourceInitialized(e);
			// Runs here because the saved placement needs the HWND, which exists from this point
			// on.
			Win32API.SetWindowPosition(Properties.Settings.Default.MainWindow, this, true, false);
		}

		/// <summary>
		/// Closing process
		/// </summary>
		protected override void OnClosing(CancelEventArgs e)
		{
			// Second pass, reached from ThumbUpdate: the window now closes without more work.
			if (isCloseOK) return;
			_thumbImage.Cancel();
			TimeSpan pos = mediaElement.Position;
			// Music stores only its position. Video stores its position and favorites only when a
			// duration was known, and favorites only once scenes exist.
			if (isMusic)
				Properties.Settings.Default.MovieList.Rep(_fileName, pos, null);
			else if (1 < _dbTotalPos)
				Properties.Settings.Default.MovieList.Rep(_fileName, pos,
					_thumbImage.isThumb ? _thumbImage.vThumb1 : null);
			// Closing the media releases the file before the settings and the scene image are
			// written.
			if (mediaElement.Source != null)
			{
				mediaElement.Close();
				mediaElement.Source = null;
			}
			// UpdateData copies window and UI state into the settings before they are saved. In
			// mvap mode they are saved into the mvap file given at start-up.
			UpdateData();
			if (App.MvapMode)
				Properties.Settings.Default.SaveSetting(App.argName, _fileName);
			else
				Properties.Settings.Default.SaveSetting("", "");

			// Close after the scene image has been saved
			e.Cancel = true;
			// The window is hidden and the close cancelled; the delayed call writes the scene and
			// then closes again.
			Visibility = Visibility.Hidden;
			Dispatcher.InvokeAsync(async () =>
			{
				await Task.Delay(10);
				await ThumbUpdate(pos);
			});
			base.OnClosing(e);
		}
		/// <summary>
		/// For video with a known duration, writes a scene image at the closing position into
		/// App.WorkPath. In mvap mode it also writes an image named after the mvap file. Then it
		/// sets isCloseOK and closes for real.
		/// </summary>
		private async Task ThumbUpdate(TimeSpan pos)
		{
			if (isVideo && 1 < _dbTotalPos)
			{
				string mvapImage = string.Empty;
				if (App.MvapMode)
					mvapImage = Path.Combine(App.WorkPath, ThumbnailImage.NameConvert(_mvapFile) + @".png");
				await ThumbnailImage.SceneToFile(_fileName, App.WorkPath, pos, mvapImage, 200);
			}
			isCloseOK = true;
			Close();
		}

		/// <summary>
		/// Loaded Event
		/// </summary>
		private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
		{
			// Theme setup
			_Theme.Setup(this, App.DarkMode, App.AutoMode);
			// The message hook needs the HWND, so it is attached on Loaded rather than in the
			// constructor.
			HwndSource source = HwndSource.FromHwnd(Handle);
			source.AddHook(new HwndSourceHook(WndProc));

			// Image extractor event
			_thumbImage.EndThumbnail += (s, i) => { buttonScene.IsEnabled = i; };
			// The Thumbnail handlers are attached to the two generator events only when
			// Thumbnail.DllPath is true.
			if (Thumbnail.DllPath)
			{
				ImageGenerator.SceneToImage += Thumbnail.SceneToImage;
				ThumbnailImage.ToThumbnails += Thumbnail.ToThumbnails;
			}
			thumbList.Active(_thumbImage);
			// The scene list asks for the current path through this callback, so it always sees
			// the latest _fileName.
			thumbList.GetMediaPath += () => { return _fileName; };

			// Slider timer setup
			_slideTimer.Interval = new TimeSpan(0,0,0,0,1000);
			_slideTimer.Tick += slidertimer_Tick;
			// The hover preview shares the extractor's vThumb2 list instead of holding its own
			// copy.
			floatingTip.ImageList = _thumbImage.vThumb2;
		}

		/// <summary>
		/// Main screen display process
		/// </summary>
		protected override async void OnContentRendered(EventArgs e)
		{
			base.OnContentRendered(e);
			Properties.Settings.Default.MRUManage.CheckMRU(this, Title);

			// Opens the file from the command line once the window is shown; an empty argument
			// makes OpenMedia return at once.
			await OpenMedia(App.argName);
			// Applies the mute state restored from the settings to the volume controls.
			MutedStyle();
		}

		/// <summary>
		/// Window key process
		/// </summary>
		private async void MainWindow_KeyDown(object sender, KeyEventArgs e)
		{
			switch (e.Key)
			{
				case Key.A: await Setting(); break;
				case Key.O: Openfile_Click(this, null!); break;
				case Key.P:	// Open with associated application
					if (File.Exists(_fileName))
						Process.Start(new ProcessStartInfo { FileName = _fileName, UseShellExecute = true });
					break;
				case Key.C: VideoCapture(); break;
				case Key.B: case Key.S:		// 10sec Rewind / Forward
					int Second = 10;
					// Only exact modifier sets change the step: Shift 30 s, Ctrl 300 s, Shift+Ctrl
					// 600 s; any other set keeps 10 s. Example: Shift+B skips back 30 seconds.
					if (Keyboard.Modifiers != ModifierKeys.None)	// Skip time
					{
						if (Keyboard.Modifiers == ModifierKeys.Shift ) Second = 30;
						if (Keyboard.Modifiers == ModifierKeys.Control) Second = 300;
						if (Keyboard.Modifiers == (ModifierKeys.Shift | ModifierKeys.Control)) Second = 600;
					}
					SkipTimeLine(e.Key == Key.B ? -Second : Second); 
					break;
				case Key.W:	SizeFitting();	break;
				case Key.M: case Key.VolumeMute: MutedChange(); break;
				case Key.Space: buttonPlay_Click(this, e); break;				
				case Key.T: 
					Topmost = !Topmost;
					Properties.Settings.Default.TopMost = Topmost;
					break;
				// The raw Key value is passed on; TimeLine reduces both digit rows to 0 to 9 and
				// jumps to that favorite.
				case Key.NumPad1: case Key.NumPad2: case Key.NumPad3: 
				case Key.NumPad4: case Key.NumPad5: case Key.NumPad6:
				case Key.NumPad7: case Key.NumPad8: case Key.NumPad9:
				case Key.NumPad0: case Key.D1: case Key.D2: case Key.D3: 
				case Key.D4: case Key.D5: case Key.D6: case Key.D7: case Key.D8: 
				case Key.D9: case Key.D0: 
					TimeLine((int)e.Key);	break;	// Favorite image
				// D lowers the speed, U raises it, and N resets it to 1.
				case Key.D: case Key.N: case Key.U: ChangeSpeed(e.Key); break;
				case Key.F: TimeLine(-1); break;		// Favorite
				case Key.G: VideoScene(); break;									// Scene
				case Key.L: SendListener(Keyboard.Modifiers == ModifierKeys.Shift); break;	// Send MRUdata
				// Starts a second instance with a language switch (ja for LCID 1041, en otherwise)
				// plus /sec, and /auto when auto theme mode is on.
				case Key.F2:	// User mode
					if(App.SecretMode)
						ControlLibrary.MsgBox.PopupTip(this, Properties.Resources.W_Secret, System.Windows.Controls.Primitives.PlacementMode.Center, 2000);
					else
						Process.Start(new ProcessStartInfo
						{
							FileName = Environment.ProcessPath!,
							Arguments = "/" +
							(1041 == Properties.Resources.Culture.LCID ? "ja" : "en") +
							" /sec" + (App.AutoMode ? " /auto" : ""),
							UseShellExecute = true
						});
					break;
				case Key.F3:
					App.SendToFile(Keyboard.Modifiers == ModifierKeys.Control, this);
					break;
				case Key.F4:		// Single mode
					Properties.Settings.Default.SingleMode = !Properties.Settings.Default.SingleMode;
					ControlLibrary.MsgBox.PopupTip(this,
						Properties.Settings.Default.SingleMode ? Properties.Resources.M_SetSingle : Properties.Resources.M_SetMulti, 
						System.Windows.Controls.Primitives.PlacementMode.Center, 2000);
					break;
				case Key.V: App.AboutDlg(Handle); break;
				case Key.Escape: Close(); break;
				case Key.VolumeDown: case Key.VolumeUp:
					// Steps the volume setting by 5 and clamps it to 0..100; e.g. 98 + 5 = 103
					// becomes 100.
					double setVol = Properties.Settings.Default.Volume + (e.Key == Key.VolumeUp ? 5 : -5);
					Properties.Settings.Default.Volume = 100 < setVol ? 100 : setVol < 0 ? 0 : setVol;
					break;
			}
		}
		#endregion


		#region ClipBoard
		/// <summary>
		/// Puts a text block on the clipboard with one line per scene:
		/// "Image:&lt;png&gt;&gt;File:&lt;media&gt;&gt;Pos:&lt;time&gt;&gt;". With mruData it lists
		/// every playlist file whose scene image and media both exist. Otherwise it lists the
		/// current file's favorites: one line for music, or one per favorite image for video. Each
		/// image is copied to a new PNG named from the UTC tick count in 16 hex digits. Any
		/// exception leaves the clipboard unchanged.
		/// </summary>
		private void SendListener(bool mruData)
		{
			try
			{
				StringBuilder sb = new ();
				sb.Append(mruData ? "MRUData:" : "Favorite:");
				if (mruData)
				{
					foreach (var item in Properties.Settings.Default.MovieList.PlayList)
					{
						string copy = Path.Combine(App.WorkPath, $"{DateTime.Now.ToUniversalTime().Ticks:x16}.png");
						string scene = Path.Combine(App.WorkPath, ThumbnailImage.NameConvert(item.strPath) + @".png");
						if (File.Exists(scene) && File.Exists(item.strPath))
						{
							File.Copy(scene, copy, true);
							// Playlist positions are stored as tick counts, so they go back
							// through a TimeSpan for display.
							sb.Append($"Image:{copy}>File:{item.strPath}>Pos:{new TimeSpan(item.Position)}>\n");
						}
					}
				}
				else
				{
					if (isMusic)
					{
						string copy = Path.Combine(App.WorkPath, $"{DateTime.Now.ToUniversalTime().Ticks:x16}.png");
						string scene = Path.Combine(App.WorkPath, ThumbnailImage.NameConvert(_fileName) + @".png");
						// Music without a saved scene image gets the bundled music icon encoded as
						// PNG instead.
						if(File.Exists(scene))
							File.Copy(scene, copy, true);
						else
						{
							BitmapImage bitmap = new (new Uri(@"pack://application:,,,/Resources/music.png"));
#pragma warning disable CA1416
							using FileStream stream = new (copy, FileMode.Create);
							PngBitmapEncoder encoder = new (); encoder.Frames.Add(BitmapFrame.Create(bitmap));
							encoder.Save(stream);
#pragma warning restore CA1416
						}
						sb.Append($"Image:{copy}>File:{_fileName}>Pos:{mediaElement.Position}>\n");
					}
					else if (_thumbImage.isThumb)
					{
						foreach (var item in _thumbImage.vThumb1)
						{
							string copy = Path.Combine(App.WorkPath, $"{DateTime.Now.ToUniversalTime().Ticks:x16}.png");
							ThumbnailImage.SceneToFile(copy, item.Image);
							sb.Append($"Image:{copy}>File:{_fileName}>Pos:{item.time}>\n");
						}
					}
				}
				Clipboard.Clear();
				Clipboard.SetDataObject(sb.ToString());
			}
			catch { }
		}
		#endregion

		#region Save current userdata
		/// <summary>
		/// Copies in-memory state into the settings object only; callers then call SaveSetting to
		/// write it.
		/// </summary>
		private void UpdateData()
		{
			Properties.Settings.Default.MainWindow = Win32API.GetWindowPosition(this);
			Properties.Settings.Default.VolumeMute = mediaElement.IsMuted;
			Properties.Settings.Default.MediaPath = _mediaPath;
			Properties.Settings.Default.ShortCutF = _shortcutF;
			Properties.Settings.Default.Speed = isSpeedDisp;
			Properties.Settings.Default.Position = isPosisDisp;
			Properties.Settings.Default.Playrate = SpeedSlider;
		}
		#endregion

		#region Window menu processing
		private void Restores_Click(object sender, RoutedEventArgs e) => Win32API.SendMessage(Handle,
			(uint)Win32API.WM.SYSCOMMAND, new IntPtr(Win32API.SC_RESTORE), IntPtr.Zero);	// 元に戻す

		private void Move_Click(object sender, RoutedEventArgs e) => Win32API.SendMessage(Handle,
			(uint)Win32API.WM.SYSCOMMAND, new IntPtr(Win32API.SC_MOVE), IntPtr.Zero);		// 移動

		private void Size_Click(object sender, RoutedEventArgs e) => Win32API.SendMessage(Handle,
			(uint)Win32API.WM.SYSCOMMAND, new IntPtr(Win32API.SC_SIZE), IntPtr.Zero);		// サイズ変更

		private void Minimum_Click(object sender, RoutedEventArgs e) => Win32API.SendMessage(Handle,
			(uint)Win32API.WM.SYSCOMMAND, new IntPtr(Win32API.SC_MINIMIZE), IntPtr.Zero);	// 最小化

		private void Maximum_Click(object sender, RoutedEventArgs e) => Win32API.SendMessage(Handle, 
			(uint)Win32API.WM.SYSCOMMAND, new IntPtr(Win32API.SC_MAXIMIZE), IntPtr.Zero);	// 最大化

		private async void Config_Click(object sender, RoutedEventArgs e) => await Setting();	// Configuration

		/// <summary>
		/// A cancelled or failed dialog opens nothing.
		/// </summary>
		private async void Openfile_Click(object sender, RoutedEventArgs e)
		{
			if (fileSelect(out string fileName))
				await OpenMedia(fileName);    // Play the file

		}
		/// <summary>
		/// The MRU manager sends the path as the sender; anything else is ignored.
		/// </summary>
		private async void MRUFile_Click(object sender, RoutedEventArgs e)
		{
			if (sender is not string str) return;
			await OpenMedia(str);    // Play the file
		}
		private void Version_Click(object sender, RoutedEventArgs e) => App.AboutDlg(Handle);
		private void Close_Click(object sender, RoutedEventArgs e) => Close();
		#endregion

		#region Win32API
		/// <summary>
		/// Places the popup once, at the top-left corner of its target, with vertical as the
		/// primary axis.
		/// </summary>
		public CustomPopupPlacement[] placePopup(Size popupSize, Size targetSize, Point offset)
		{
			CustomPopupPlacement placement0 = new CustomPopupPlacement(new Point(0, 0), PopupPrimaryAxis.Vertical);
			return new CustomPopupPlacement[] { placement0 };
		}

		/// <summary>
		/// Enables restore only when maximized, and move, size and maximize only when not; item 3
		/// is left as is. In mvap mode the open, separator and MRU items are removed. Otherwise the
		/// MRU submenu is enabled only when it has entries and is rebuilt on every opening.
		/// </summary>
		private void ShowContextMenu()
		{
			if (SystemMenu == null) return;
			SystemMenu.PlacementTarget = this;
			SystemMenu.CustomPopupPlacementCallback = placePopup;
			bool max = WindowState.Maximized == WindowState;

			// Menu item control
			if (SystemMenu.Items[0] is MenuItem mi0)
				mi0.IsEnabled = max;		// restore from maximize
			if (SystemMenu.Items[1] is MenuItem mi1)
				mi1.IsEnabled = !max;		// move button
			if (SystemMenu.Items[2] is MenuItem mi2)
				mi2.IsEnabled = !max;		// resize button
			if (SystemMenu.Items[4] is MenuItem mi4)
				mi4.IsEnabled = !max;		// maximize button

			// Menu item control
			if (App.MvapMode)
			{
				// MVAP - delete menu (Open,0,ex,0)
				if (SystemMenu.Items.GetItemAt(7) is MenuItem mgi7 && (string)mgi7.Header == ControlLibrary.Properties.Resources.M_Open)
				{
					// Each removal shifts the rest up, so three removals at 7 drop items 7, 8 and
					// 9. The header check on item 7 keeps a later opening from removing items
					// again.
					SystemMenu.Items.RemoveAt(7); SystemMenu.Items.RemoveAt(7); SystemMenu.Items.RemoveAt(7);
				}
			}
			else
			{
				// File open menu
				if (SystemMenu.Items[7] is MenuItem mi7)
					mi7.IsEnabled = true;		// file open menu
																		// MRU file
				MenuItem? mi8 = SystemMenu.Items[8] as MenuItem;
				if (mi8 != null)
					mi8.IsEnabled = 0 < Properties.Settings.Default.MRUManage.Count;
				mi8?.Items.Clear();
				Properties.Settings.Default.MRUManage.Update(mi8?.Items);
			}
			// Display context menu
			SystemMenu.IsOpen = true;
		}
		protected override void OnKeyDown(KeyEventArgs e)
		{
			// WPF reports Alt combinations as Key.System, so the space is read from SystemKey.
			if (Keyboard.Modifiers == ModifierKeys.Alt && e.SystemKey == Key.Space)   // ALT+Space
			{
				ShowContextMenu();
				e.Handled = true;	// Cancel this command for application.
			}
			else
				base.OnKeyDown(e);
		}
		private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
		{
			Win32API.SystemMenu(ShowContextMenu, msg, wParam, ref handled);
			// WM_COPYDATA carries a path, optionally followed by ">" and a start time. Example:
			// "clip.mp4>00:01:30" sets App.StartTime to 1:30 and opens clip.mp4; an unparsable
			// time gives zero. The open is queued so the message returns first.
			if ((long)Win32API.WM.COPYDATA == msg)
			{
				string str = Win32API.ReceiveString(lParam);
				int ss = str.IndexOf('>');
				Dispatcher.BeginInvoke(async () =>
				{
					if (ss < 0)
						await OpenMedia(str);
					else
					{
						string pos = str[(ss + 1)..];
						App.StartTime = TimeSpan.TryParse(pos, out TimeSpan time) ? time : TimeSpan.Zero;
						await OpenMedia(str[..ss]);
					}
				});
				handled = true;
			}
			if (App.AutoMode && _Theme.CheckTheme(this, msg, lParam))
				handled = true;
			// After a DPI change the slider width is recomputed right away, and the fitted-size
			// mode ends because the pixel sizes no longer match.
			if (DpiHelper.DpiChanged == msg)
			{		// assistive during resize operation
				SliderSizeChange();
				isOriginal = false; handled = true;
			}
			// Always returns zero; the handled flag alone tells WPF whether the message was
			// consumed.
			return IntPtr.Zero;
		}
		#endregion

		#region Open file
		/// <summary>
		/// Drag&Drop support
		/// </summary>
		private void VideoFile_DragOver(object sender, DragEventArgs e)
		{
			// Only file drops are accepted, shown as a copy.
			e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
			e.Handled = true;
		}
		private async void VideoFile_Drop(object sender, DragEventArgs e)
		{
			if (e.Data.GetData(DataFormats.FileDrop) is not string[] droppedFilePaths) return;
			// More than one dropped file is refused with a warning.
			if (1 < droppedFilePaths.Length)
			{
				ControlLibrary.MsgBox.Show(this, Properties.Resources.E_Multi,
					Properties.Resources.AppName, MessageBoxButton.OK, MessageBoxImage.Warning);
				return;
			}
			string file = droppedFilePaths[0];
			string ext = Path.GetExtension(file).ToLower();
			// A dropped shortcut is resolved to its target before opening.
			if (ext == @".lnk")
				file = ShortCut.GetLinkFile(file);
			await OpenMedia(file);
		}

		/// <summary>
		/// Select video file
		/// </summary>
		public bool fileSelect(out string file)
		{
			file = string.Empty;
			try
			{
				// The fallback is also kept in _mediaPath, so it is saved by UpdateData.
				if (string.IsNullOrEmpty(_mediaPath) || !Directory.Exists(_mediaPath))   // Apply private directory when trouble
					_mediaPath = Environment.GetFolderPath(Environment.SpecialFolder.MyVideos);
				OpenFileDialog fd = new ()
				{
					// ディレクトリ指定
					InitialDirectory = _mediaPath,
					// フィルタ
					Filter = MediaExtensions.Filter,
				};
				// Returns false with an empty path on cancel or any exception.
				if (false == fd.ShowDialog()) return false;
				file = fd.FileName;
				return true;
			}
			catch (Exception) { }
			return false;
		}

		/// <summary>
		/// Selection folder dialog
		/// </summary>
		/// <param name="folder">Selected folder</param>
		/// <returns>true: file selected</returns>
		public bool folderSelect(out string folder)
		{
			folder = string.Empty;
			// A missing or unset folder falls back to My Videos, and the fallback stays in
			// _shortcutF.
			if (string.IsNullOrEmpty(_shortcutF) || !Directory.Exists(_shortcutF))   // Apply private directory when trouble
				_shortcutF = Environment.GetFolderPath(Environment.SpecialFolder.MyVideos);

			FolderOpenDialog folderDlg = new ()
			{
				Title = Properties.Resources.M_Short,
				SelectedPath = _shortcutF,
			};
			if (FolderResult.OK != folderDlg.ShowDialog(this)) return false;
			folder = folderDlg.SelectedPath;
			return true;
		}
		#endregion

		#region Sider routine
		/// <summary>
		/// View current position
		/// </summary>
		private void slidertimer_Tick(object? sender, EventArgs e)
		{
			UpdateTime();
		}
		/// <summary>
		/// Skips while code or a drag holds the slider, or while no duration is known. The position
		/// is read back from the slider, which keeps it within the slider's range. Example: total
		/// 1:00:00 and position 0:10:00 give remaining 00:50:00 and the title "0:10:00 name
		/// (0:50:00) x 1.0". The first half second shows "Position" instead of a time.
		/// </summary>
		private void UpdateTime()
		{
			if (isHoldUpdate) return;
			if (_dbTotalPos < 1) return;

			isHoldUpdate = true;
			sliderPosition.Value = mediaElement.Position.TotalMilliseconds;
			TimeSpan position = TimeSpan.FromMilliseconds(sliderPosition.Value);
			TimeSpan total = TimeSpan.FromMilliseconds(_dbTotalPos);
			TimeSpan remaining = total - position;

			PlayTime2.Text = string.Format(@"{0:hh\:mm\:ss}", remaining);
			PlayTime1.Text = 0.5 < position.TotalSeconds ?
				string.Format(@"{0:hh\:mm\:ss}", position) : "Position";
			Title = $@"{position:h\:mm\:ss} {_videoName} ({remaining:h\:mm\:ss}) x {SpeedSlider:F1}";
			isHoldUpdate = false;
		}

		/// <summary>
		/// Opening media files
		/// </summary>
		/// <param name="file">MediaFile Path</param>
		private async Task OpenMedia(string file)
		{
			if (string.IsNullOrEmpty(file)) return;
			// Compared before an mvap path is resolved, while _fileName holds the resolved media
			// path.
			if (_fileName.Equals(file, StringComparison.OrdinalIgnoreCase)) return;
			Title = Properties.Resources.AppName;
			isFileChange = true;
			string ext = Path.GetExtension(file).ToLower();
			buttonScene.IsEnabled = false;
			_thumbImage.Cancel();
			if (isPlaying)
				mediaElement.Pause();

			await UpdateScene();	// Save scene

			_mvapFile = string.Empty;
			bool mvapMode = 0 <= Array.IndexOf(MediaExtensions.Mvap, ext);
			if (mvapMode)
			{
				PlayData data = new ();
				if (!Properties.Settings.Default.LoadMvap(file, data))
				{
					ControlLibrary.MsgBox.Show(this, Properties.Resources.E_MVAP + "\n" + file, Title, MessageBoxButton.OK, MessageBoxImage.Warning);
					return;
				}
				_mvapFile = file;
				file = data.strPath;
				ext = Path.GetExtension(file).ToLower();
			}
			if (!MediaExtensions.isSupport(ext))
			{
				ControlLibrary.MsgBox.Show(this, Properties.Resources.E_Play, Title, MessageBoxButton.OK, MessageBoxImage.Warning);
				return;
			}
			isVideo = 0 <= Array.IndexOf(MediaExtensions.Video, ext);
			isMusic = 0 <= Array.IndexOf(MediaExtensions.Music, ext);

			if (isMusic)
			{
				// Music shows embedded artwork, or the bundled music icon when none is found, in
				// place of the video surface.
				imageElement.Source = await ImageExtractor.GetThumbnailAsync(file, 400, 400, ThumbnailType.Icon);
				if (imageElement.Source == null)
					imageElement.Source = new BitmapImage(new Uri(@"pack://application:,,,/Resources/music.png"));
				imageElement.Visibility = Visibility.Visible;
				mediaElement.Visibility = Visibility.Collapsed;
			}
			else
			{
				imageElement.Visibility = Visibility.Collapsed;
				mediaElement.Visibility = Visibility.Visible;
			}
			// Frame updates while seeking apply only to video.
			mediaElement.ScrubbingEnabled = isVideo;
			_fileName = file;
			_mediaPath = Path.GetDirectoryName(_fileName) ?? string.Empty;
			_videoName = Path.GetFileNameWithoutExtension(_fileName);

			// When opened through an mvap file, the MRU keeps the mvap path so a later open goes
			// through it again.
			Properties.Settings.Default.MRUManage.Update(mvapMode ? _mvapFile : _fileName);
			Start();
		}

		/// <summary>
		/// Media file playing
		/// </summary>
		private void Start()
		{
			// Reset only for a new file: a zero duration keeps commands disabled until
			// MediaOpened, and clearing the Source first makes the element load the new one.
			// Restarting the same file after Stop only calls Play.
			if (isFileChange)
			{
				_dbTotalPos = 0;
				mediaElement.Source = null;
				mediaElement.Source = Libs.MediaUri(_fileName);
			}
			mediaElement.Play();
			if (!_slideTimer.IsEnabled) _slideTimer.Start();
			sliderPosition.IsEnabled = true;

			buttonPlay.IsEnabled = true;
			buttonPlay.Visibility = Visibility.Collapsed;
			buttonPuse.Visibility = Visibility.Visible;
			buttonStop.IsEnabled = true;

			isPlaying = true;
			isPaused = false;
			UpdateTaskBar();
		}

		/// <summary>
		/// Media file stopping
		/// </summary>
		public void Stop()
		{
			mediaElement.Stop();
			if (_slideTimer.IsEnabled) _slideTimer.Stop();

			TimeSpan total = TimeSpan.FromMilliseconds(_dbTotalPos);
			Title = $"{_videoName} ({total:h\\:mm\\:ss})";
			PlayTime1.Text = "Position";
			PlayTime2.Text = string.Format(@"{0:hh\:mm\:ss}", total);

			isHoldUpdate = true;
			sliderPosition.Value = 0;
			sliderPosition.IsEnabled = false;
			isHoldUpdate = false;

			buttonPlay.Visibility = Visibility.Visible;
			buttonPuse.Visibility = Visibility.Collapsed;
			buttonStop.IsEnabled = false;

			isPlaying = false;
			isPaused = false;
			UpdateTaskBar();
		}

		/// <summary>
		/// Three-way toggle: stopped starts, playing pauses and paused resumes. It then reapplies
		/// the speed through SpeedChange. Space and the taskbar play button also come here.
		/// </summary>
		private async void buttonPlay_Click(object sender, RoutedEventArgs e)
		{
			if (_dbTotalPos < 1) return;
			if (!isPlaying)
				Start();
			else
			{
				if (isPaused)
				{
					mediaElement.Play();
					isPaused = false;
				}
				else
				{
					mediaElement.Pause();
					isPaused = true;
				}
				buttonPuse.Visibility = isPaused ? Visibility.Collapsed : Visibility.Visible;
				buttonPlay.Visibility = isPaused ? Visibility.Visible : Visibility.Collapsed;
			}
			await SpeedChange(SpeedSlider);
			UpdateTaskBar();
		}

		private void buttonStop_Click(object sender, RoutedEventArgs e) => Stop();

		/// <summary>
		/// Skip time line
		/// </summary>
		/// <param name="second">Second</param>
		private void SkipTimeLine(int second)
		{
			if (_dbTotalPos < 1) return;
			if (isPlaying && !isPaused)
				mediaElement.Pause();
			TimeSpan time = mediaElement.Position + TimeSpan.FromSeconds(second);
			double milli = time.TotalMilliseconds;
			if (_dbTotalPos <= milli || milli < 0)		// end or before the start
				return;
			mediaElement.Position = time;
			if (isPlaying && !isPaused)
				mediaElement.Play();
		}
		#endregion

		#region User function
		/// <summary>
		/// Capture video image to clipbaord
		/// </summary>
		private void VideoCapture()
		{
			// Ratio of the current monitor's scale to the primary one; e.g. 1.5 against 1.0
			// renders at 144 DPI. The bitmap is the window size minus the border sizes. Any
			// failure leaves the clipboard unchanged.
			double rate = DpiHelper.GetDisplayScaleFactor(Handle) / SystemDpi;
			try
			{
				Libs.BorderSize(out int hz, out int vt, 4);		// Change if not effective
				RenderTargetBitmap rtb = new RenderTargetBitmap((int)Width - hz, (int)Height - vt,
					96 * rate, 96 * rate, System.Windows.Media.PixelFormats.Pbgra32);
				rtb.Render(mediaElement);
				rtb.Freeze();
				Clipboard.SetImage(rtb);
			}
			catch (Exception) { }
		}

		/// <summary>
		/// Rewrite time line
		/// </summary>
		private void TimeLine(int no)
		{
			if (_dbTotalPos < 1) return;
			// Key enum values arrive here: D0..D9 and NumPad0..NumPad9 are both reduced to 0..9.
			// A negative number means register a favourite.
			if ((int)Key.D0 <= no && no <= (int)Key.D9) no -= (int)Key.D0;
			else if ((int)Key.NumPad0 <= no && no <= (int)Key.NumPad9) no -= (int)Key.NumPad0;

			// -1 comes from the F key and registers the current position as a favorite. Values 0
			// to 9 jump to that favorite when it exists and are ignored otherwise.
			if (no < 0)   // Favorite registered
			{
				if (!thumbList.isReady(this)) return;	// Double Activate Wait
				_thumbImage.Favorite(_fileName, mediaElement.Position);	// image update
				UpdateButton();
			}
			else if (no < _thumbImage.vThumb1.Count)
			{
				mediaElement.Position = _thumbImage.vThumb1[no].time;
			}
		}
		/// <summary>
		/// Writes favorite times into taskbar buttons 1 to 6. Button 0 stays play/pause, and
		/// favorites beyond the last button are skipped.
		/// </summary>
		private void UpdateButton()
		{
			// favorite button update
			int vno = 1;
			foreach (THUMB thumb in _thumbImage.vThumb1)
			{
				if (TaskbarItemInfo.ThumbButtonInfos.Count <= vno) break;
				TaskbarItemInfo.ThumbButtonInfos[vno].Description = thumb.time.ToString(@"hh\:mm\:ss");
				vno++;
			}
		}

		/// <summary>
		/// Original size
		/// </summary>
		private void SizeFitting()
		{
			if (_dbTotalPos < 1 || isMusic) return;

			if (isOriginal)    // From original size
			{
				if (WindowState.Maximized == WindowState)
					Restores_Click(this, new RoutedEventArgs());
				else
				{
					Left = _backRect.Left;
					Top = _backRect.Top;
					Width = _backRect.Width;
					Height = _backRect.Height;
				}
				isOriginal = false;
			}
			else
			{       // when Wakuzume
				_backRect = new Rect(Left, Top, Width, Height);
				double rate = Math.Max(DpiHelper.GetDisplayScaleFactor(Handle), SystemDpi);
				Rect scrRect = Libs.GetScreen(Handle);
				Libs.BorderSize(out int hz, out int vt, 2);		// Change if not effective

				double ww = hz + mediaElement.NaturalVideoWidth;
				double wh = vt + mediaElement.NaturalVideoHeight;
				// When the screen is too small
				if (scrRect.Width / rate < ww || scrRect.Height / rate < wh)  // Maximize window size
					Maximum_Click(this, new RoutedEventArgs());
				else
				{
					ww *= rate; wh *= rate;
					Left = scrRect.Left / SystemDpi + (scrRect.Width / SystemDpi - ww) / 2;
					Top = scrRect.Top / SystemDpi + (scrRect.Height / SystemDpi - wh) / 2;
					Width = ww; Height = wh;
				}
				
				// original flag
				isOriginal = true;
				string fmt = $@"{mediaElement.NaturalVideoWidth:N0} x {mediaElement.NaturalVideoHeight:N0}";
				ControlLibrary.MsgBox.PopupTip(this, string.Format(Properties.Resources.T_Frame, fmt),
					System.Windows.Controls.Primitives.PlacementMode.Center, 2000);
			}
		}

		/// <summary>
		/// Timeline marker
		/// </summary>
		private async void MediaElement_MediaOpened(object sender, RoutedEventArgs e)
		{
			mediaElement.SpeedRatio = 1;		// Playback restart
			mediaElement.Pause();
			await Task.Delay(100);
			mediaElement.SpeedRatio = SpeedSlider;
			mediaElement.Volume = Properties.Settings.Default.Volume / 100D;	// Volume reset
			
			_dbTotalPos = mediaElement.NaturalDuration.HasTimeSpan ? mediaElement.NaturalDuration.TimeSpan.TotalMilliseconds : 0;
			var vMark = new List<long>();
			TimeSpan Start = TimeSpan.Zero;
			if (!Properties.Settings.Default.MovieList.Search(_fileName, ref Start, vMark))
				Properties.Settings.Default.MovieList.Add(_fileName, TimeSpan.Zero);

			switch (App.Playback)
			{
				case PlayStyle.Begin: Start = TimeSpan.Zero; break;
				case PlayStyle.Contini: break;
				case PlayStyle.Confirm:
					if (MessageBoxResult.No == ControlLibrary.MsgBox.Show(this, Properties.Resources.M_Play,
						Properties.Resources.AppName, MessageBoxButton.YesNo, MessageBoxImage.Question))
						Start = TimeSpan.Zero;
					break;
				default:// none
					if (!Properties.Settings.Default.Continue)
						Start = TimeSpan.Zero;
					break;
			}
			if (TimeSpan.Zero < App.StartTime)
				Start = App.StartTime;
			App.StartTime = TimeSpan.Zero;	// used once: later files start by the playback style

			// A saved position beyond the end restarts from zero, as does any position in media
			// whose duration is unknown (0).
			if (_dbTotalPos < Start.TotalMilliseconds)
				Start = TimeSpan.Zero;
			mediaElement.Position = Start;

			// The slider range and value change under isHoldUpdate, so setting them does not seek
			// again.
			isHoldUpdate = true;
			sliderPosition.Maximum = _dbTotalPos;
			sliderPosition.Value = Start.TotalMilliseconds;
			isHoldUpdate = false;

			// Button 0 is play/pause and is skipped. Buttons 1 to 6 show saved marks (ticks /
			// 10000, whole milliseconds) where they exist, and otherwise even steps of total/7.
			// Example: a 70-minute file with two saved marks shows those two, then 30, 40, 50 and
			// 60 minutes.
			if (isFileChange)
			{
				// Favorite Mark
				double markMS = _dbTotalPos / 7;
				double xMark = markMS;
				int idx = 0;
				foreach (ThumbButtonInfo bt in TaskbarItemInfo.ThumbButtonInfos)	// Favorite button update
				{
					bt.IsEnabled = true;
					if (0 < idx)
					{
						double no = xMark;
						if (idx <= vMark.Count)	// When registered scene exists
							no = vMark[idx - 1] / 10000;
						bt.Description = $@"{TimeSpan.FromMilliseconds(no):hh\:mm\:ss}";
						xMark += markMS;
					}
					idx++;
				}
				// Create video scene image
				await Dispatcher.BeginInvoke(async () =>
				{
					await _thumbImage.Thumbnail(_fileName, vMark, 200, 26);
				});
				isFileChange = false;
			}

			// Playback start
			mediaElement.Play();

			// Update image and application size
			if (0 < mediaElement.NaturalVideoWidth && 0 < mediaElement.NaturalVideoHeight)
			{
				// The minimum window size shrinks to fit small videos, so SizeFitting can fit
				// them.
				if (mediaElement.NaturalVideoWidth < MinWidth) MinWidth = mediaElement.NaturalVideoWidth;
				if (mediaElement.NaturalVideoHeight < MinHeight) MinHeight = mediaElement.NaturalVideoHeight;
			}
			isOriginal = false;	// Cancel original size
			Suppresses.Saver(true, true);	// Restart repeat
		}

		/// <summary>
		/// Final event
		/// </summary>
		private void MediaElement_MediaEnded(object sender, RoutedEventArgs e)
		{
			// Stop resets the display first. With Repeat on, Start plays the same source again
			// without reloading, since isFileChange is false.
			Stop();
			if (Properties.Settings.Default.Repeat)
				Start();	// Repeat
			else
				Suppresses.Saver(false, true);		// screen saver
		}
		/// <summary>
		/// A zero duration disables the commands again. The message says whether the file is
		/// missing or could not be played. Clearing _fileName lets the same path be opened again.
		/// </summary>
		private void MediaElement_MediaFailed(object sender, ExceptionRoutedEventArgs e)
		{
			Title = Properties.Resources.AppName;
			_dbTotalPos = 0;
			if (!File.Exists(_fileName))
				ControlLibrary.MsgBox.Show(this, ControlLibrary.Properties.Resources.MR_E_NotF + "\n" + _fileName,
					Title, MessageBoxButton.OK, MessageBoxImage.Warning);
			else
				ControlLibrary.MsgBox.Show(this, Properties.Resources.E_Play + "\n" + _fileName,
					Title, MessageBoxButton.OK, MessageBoxImage.Error);
			_fileName = string.Empty;
			Suppresses.Saver(false, true);
		}

		/// <summary>
		/// Buttons to open video scene view
		/// </summary>
		private void buttonScene_Click(object sender, RoutedEventArgs e) => VideoScene();

		/// <summary>
		/// video scene display
		/// </summary>
		private void VideoScene()
		{
			// The scene list opens only when media with a known duration is loaded.
			if (_dbTotalPos < 1) return;
			thumbList.PopupMenu(this);
		}

		/// <summary>
		/// Video seek
		/// </summary>
		private void thumbList_SceneChange(object sender, TimeSpan time)
		{
			if (!sliderPosition.IsEnabled) sliderPosition.IsEnabled = true;
			if (!isPlaying) // Enter stop state - execute play and stop
			{
				isHoldUpdate = true;
				mediaElement.Play();
				mediaElement.Pause();
				mediaElement.Position = time;
				sliderPosition.Value = time.TotalMilliseconds;
				buttonStop.IsEnabled = true;

				isPlaying = true;
				isPaused = true;
				isHoldUpdate = false;
			}
			else if (isPlaying && !isPaused)
			{
				mediaElement.Pause();
				isHoldUpdate = true;
				mediaElement.Position = time;
				sliderPosition.Value = time.TotalMilliseconds;
				isHoldUpdate = false;
				mediaElement.Play();
			}
			else // 一時停止の場合
			{
				isHoldUpdate = true;
				mediaElement.Position = time;
				sliderPosition.Value = time.TotalMilliseconds;
				isHoldUpdate = false;
			}
		}
		#endregion

		#region Setting
		/// ////////////////////////////////////////////////////////////////////////// ///
		///  Configuration Menu Control
		/// ////////////////////////////////////////////////////////////////////////// ///
		private async Task Setting()
		{
			SettingDlg dlg = new (){
				VideoFile = isPlaying ? _fileName : _mediaPath,		// video file sel
				ShortCutF = _shortcutF,			// Shortcut folder
				Owner = this,
				WindowStartupLocation = WindowStartupLocation.CenterOwner,
			};
			if (false == dlg.ShowDialog()) return;

			// Change file
			if (!App.MvapMode) await OpenMedia(dlg.VideoFile);

			// Shortcut folder
			_shortcutF = dlg.ShortCutF;
			Topmost = Properties.Settings.Default.TopMost;

			// shortcut save
			if (0 < Properties.Settings.Default.ShortCut && File.Exists(_fileName))
			{
				// choose placement folder
				string outPath = _shortcutF;
				switch (Properties.Settings.Default.ShortCut)
				{
					case 1:	// DeskTop
						outPath = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory); break;
					case 2:	// Same
						outPath = Path.GetDirectoryName(_fileName) ?? string.Empty; break;
				}

				string ext = Path.GetExtension(dlg.VideoFile).ToLower();
				if (0 <= Array.IndexOf(MediaExtensions.Mvap, ext))
				{
					try
					{
						string destmvap = Path.Combine(outPath, Path.GetFileName(dlg.VideoFile) ?? "");
						if (destmvap.Equals(dlg.VideoFile, StringComparison.OrdinalIgnoreCase)) return;
						File.Copy(dlg.VideoFile, destmvap, true);
					}
					catch { }
					return;
				}

				string outFile = Path.Combine(outPath, Path.GetFileNameWithoutExtension(_fileName) + @".mvap");
				UpdateData();
				await UpdateScene();
				Properties.Settings.Default.SaveSetting(outFile, _fileName);
			}
		}
		/// <summary>
		/// Saves the current file's position before the file changes. Video also saves its
		/// favorites, writes a scene image at the position into App.WorkPath and refreshes the MRU
		/// image; music saves only the position.
		/// </summary>
		private async Task UpdateScene()	//Video Scenes
		{
			if (_dbTotalPos <= 1) return;	// Media unplayed
			TimeSpan pos = mediaElement.Position;
			if (isMusic){
				Properties.Settings.Default.MovieList.Rep(_fileName, pos, null);
				return;
			}
			Properties.Settings.Default.MovieList.Rep(_fileName, pos, 
				_thumbImage.isThumb ? _thumbImage.vThumb1 : null);
			await ThumbnailImage.SceneToFile(_fileName, App.WorkPath, pos);
			await Properties.Settings.Default.MRUManage.ImageUpdate(_fileName);
		}
		#endregion

		#region Task bar
		/// <summary>
		/// The play/pause button is recognised by its Play or Pause label. Favorite buttons carry
		/// an hh:mm:ss label that is parsed and seeked to; the slider catches up on the next timer
		/// tick.
		/// </summary>
		private void taskToolBar_Click(object? sender, EventArgs e)
		{
			if (sender is not ThumbButtonInfo info) return;
			if (@"Pause" == info.Description || @"Play" == info.Description)
			{
				buttonPlay_Click(this, new RoutedEventArgs());	// Play / Pause
				return;
			}
			if (TimeSpan.TryParseExact(info.Description, @"hh\:mm\:ss", null, out TimeSpan time))
				mediaElement.Position = time;	// Favorite scene
		}
		/// <summary>
		/// Icon at x 0 (play) when stopped or paused, and x 16 (pause) while playing; the label
		/// follows, so taskToolBar_Click can tell this button apart.
		/// </summary>
		private void UpdateTaskBar()
		{
			BitmapImage bi = new (new Uri(@"pack://application:,,,/Resources/toolbarBtn.png"));
			ThumbButtonInfo taskToolBar = TaskbarItemInfo.ThumbButtonInfos[0];
			taskToolBar.ImageSource = new CroppedBitmap(bi, new System.Windows.Int32Rect(!isPlaying || isPaused ? 0 : 16, 0, 16, 16));
			taskToolBar.Description = !isPlaying || isPaused ? @"Play" : @"Pause";
		}
		#endregion

		#region Screen bottom support
		/// ////////////////////////////////////////////////////////////////////////// ///
		///  Timeline Mouse Control
		/// ////////////////////////////////////////////////////////////////////////// ///
		private void Repeat_MouseDown(object sender, MouseButtonEventArgs e)
			=> chkRepeat.IsChecked = !chkRepeat.IsChecked;	// Repeat control

		private void textVolume_MouseDown(object sender, MouseButtonEventArgs e) => MutedChange();	// Mute control
		private void MutedChange()
		{
			mediaElement.IsMuted = !mediaElement.IsMuted;
			MutedStyle();
		}
		/// <summary>
		/// When muted, the volume slider is hidden and the label turns red. The slider width is
		/// recomputed because the hidden slider changes the bottom bar layout.
		/// </summary>
		private void MutedStyle()
		{
			sliderVolume.Visibility = mediaElement.IsMuted ? Visibility.Collapsed : Visibility.Visible;
			volume.Foreground = new SolidColorBrush(mediaElement.IsMuted ? Colors.Red : Colors.White);
			volume.ToolTip = mediaElement.IsMuted ? Properties.Resources.T_Unmute : Properties.Resources.T_Mute;
			SliderSizeChange();
		}
		private void sliderVolume_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
		{
			// Reads the Volume setting (0 to 100) rather than the event value and scales it to
			// MediaElement's 0-1 range; e.g. 75 gives 0.75.
			mediaElement.Volume = Properties.Settings.Default.Volume / 100D;
			sliderVolume.ToolTip = sliderVolumeTip();
		}
		private string sliderVolumeTip() =>
			string.Format(Properties.Resources.T_Volum, Properties.Settings.Default.Volume);

		private void speedText_MouseDown(object sender, MouseButtonEventArgs e)	// Speed display switching
		{
			isSpeedDisp = !isSpeedDisp;
			sliderSpeedRatio.Visibility = isSpeedDisp ? Visibility.Visible : Visibility.Collapsed;
			SpeedRateDisp();
			SliderSizeChange();
		}
		/// <summary>
		/// The rate is added to the label only while the speed slider is hidden, so it stays
		/// visible somewhere.
		/// </summary>
		private void SpeedRateDisp()
		{
			string speedText = @"Speed";
			if (!isSpeedDisp)
				speedText += $@" x {SpeedSlider:F1}";
			speed.Text = speedText;
			speed.ToolTip = sliderSpeedRatioTip();
		}
		/// <summary>
		/// Steps of 0.1 at or below rate 1 and 0.5 above it. Examples: D at 1.0 gives 0.9, U at 1.0
		/// gives 1.5, U at 0.5 gives 0.6. Setting SpeedSlider moves the slider, whose ValueChanged
		/// handler applies the new rate.
		/// </summary>
		private void ChangeSpeed(Key key)
		{
			double val = SpeedSlider;
			if (key == Key.D) val -= val <= 1 ? 0.1 : 0.5;
			else if (key == Key.U) val += val < 1 ? 0.1 : 0.5;
			else val = 1;
			if (SpeedSlider != val) SpeedSlider = val;
			SpeedRateDisp();
		}
		/// <summary>
		/// Playback resumes only if it was running before; a paused or stopped element just gets
		/// the new rate.
		/// </summary>
		private async Task SpeedChange(double value)
		{
			mediaElement.SpeedRatio = 1;      // change speed by restart
			bool backPlay = isPlaying && !isPaused;
			if (backPlay)
				mediaElement.Pause();
			await Task.Delay(100);
			mediaElement.SpeedRatio = value;
			if (backPlay)
				mediaElement.Play();
		}
		private async void sliderSpeedRatio_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
		{
			// Ignored during a drag; DragCompleted applies the final value once.
			if (isHoldUpdate) return;
			await SpeedChange(SpeedSlider);     // Speed slider
			speed.ToolTip = sliderSpeedRatioTip();
		}
		private void sliderSpeedRatio_DragStarted(object sender, System.Windows.Controls.Primitives.DragStartedEventArgs e)
			=> isHoldUpdate = true;
		private async void sliderSpeedRatio_DragCompleted(object sender, System.Windows.Controls.Primitives.DragCompletedEventArgs e)
		{
			isHoldUpdate = false;
			await SpeedChange(SpeedSlider);		// Speed slider
			speed.ToolTip = sliderSpeedRatioTip();
		}
		private string sliderSpeedRatioTip() => string.Format(Properties.Resources.T_Speed, SpeedSlider);
		private void positionText_MouseDown(object sender, MouseButtonEventArgs e)   // Position display switching
		{
			isPosisDisp = !isPosisDisp;
			sliderPosition.Visibility = isPosisDisp ? Visibility.Visible : Visibility.Collapsed;
			SliderSizeChange();
		}

		/// <summary>
		/// When the slider size changes
		/// </summary>
		/// <param name="delay">True:Delay execution</param>
		private void SliderSizeChange(bool delay = true)
		{
			if (!isPosisDisp || !expVideo.IsExpanded) return;
			var dpi = Libs.GetDpi(Handle);
			double rate = dpi.DpiScaleX / SystemDpi;		// Difference from reference .0
			if (!delay)
				reSetWidth();
			else
			{
				// perfoem with delay
				DispatcherTimer timer = new () { Interval = TimeSpan.FromMilliseconds(200) };
				timer.Start();
				timer.Tick += (s, e) =>
				{
					timer.Stop();
					reSetWidth();
				};
			}
			void reSetWidth()      // Fix control width first
			{
				double width = (PlayTime2.ActualWidth + 36) * rate;
				Point sliderPoint = sliderPosition.TranslatePoint(new Point(0, 0), this);
				double max = ActualWidth - (sliderPoint.X + width);
				if (max < 100) return;
				sliderPosition.Width = max / rate;
			}
		}

		/// /////////////////////////////////////////////////////////////////////// ////
		/// Position Slider
		/// ///////////////////////////////////////////////////////////////////////// ///
		private void sliderPosition_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
		{
			// Clicks on the track seek here; code-driven changes and drags are held off by
			// isHoldUpdate.
			if (isHoldUpdate) return;
			if (_dbTotalPos < 1) return;
			mediaElement.Position = TimeSpan.FromMilliseconds(sliderPosition.Value);
		}
		private void sliderPosition_DragStarted(object sender, System.Windows.Controls.Primitives.DragStartedEventArgs e)
		{
			// Playback pauses for the drag, and the seek happens once on release.
			isHoldUpdate = true;
			if (isPlaying && !isPaused) mediaElement.Pause();    // Pause playing
		}
		private void sliderPosition_DragCompleted(object sender, System.Windows.Controls.Primitives.DragCompletedEventArgs e)
		{
			isHoldUpdate = false;
			mediaElement.Position = TimeSpan.FromMilliseconds(sliderPosition.Value);
			if (isPlaying && !isPaused) mediaElement.Play();    // Restart
		}
		private void sliderPosition_MouseMove(object sender, MouseEventArgs e)
		{
			// The hover preview picks a scene from the mouse X relative to the slider width and
			// the total duration.
			if (!floatingTip.IsOpen) floatingTip.IsOpen = true;
			Point point = e.GetPosition(sliderPosition);
			floatingTip.SetScene(point, sliderPosition.Width, _dbTotalPos, SystemDpi);
		}
		private void sliderPosition_MouseLeave(object sender, MouseEventArgs e)
			=> floatingTip.IsOpen = false;
		#endregion

		#region Video scenery display
		private void expVideo_Expanded(object sender, RoutedEventArgs e)
		{
			// Expanding the panel makes its controls measurable again, so the slider width is
			// recomputed.
			SliderSizeChange();
		}
		private void expVideo_Collapsed(object sender, RoutedEventArgs e) { }
		#endregion
	}
}
