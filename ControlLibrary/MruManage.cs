using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using FileThumbnail;

namespace ControlLibrary
{
	public class MRUFile
	{
		public string file { get; set; } = string.Empty;
		public object? tip { get; set; }
	}

	/// <summary>
	/// The recent files, most recent first
	/// </summary>
	/// <param name="icon">True: menu items show the file's icon</param>
	public class MruManage(bool icon)
	{
		private string _workPath = string.Empty;
		private int _count = int.MaxValue;
		private bool _tip;
		private string[] _noScene = [];
		private static readonly Dictionary<string, string> _icons = new (StringComparer.OrdinalIgnoreCase);

		public List<string> MRUList { get; private set; } = [];
		public int Count => MRUList.Count;
		public event RoutedEventHandler? ClickEvent;		// sender: the file's path
		public event RoutedEventHandler? OpenFileEvent;

		/// <param name="tip">True: files get their scene image as tip</param>
		/// <param name="noScene">Extensions that have no scene image</param>
		public void Initialize(string workPath, int count, bool tip, string[] noScene)
		{
			_workPath = workPath;
			_count = count;
			_tip = tip;
			_noScene = noScene;
			Create(MRUList);
		}

		public void AddIcon(string ext, string packUri) => _icons[ext] = packUri;

		/// <summary>
		/// Appends a file that is not in the list yet, up to the count
		/// </summary>
		public void Add(string path)
		{
			if (Count < _count && !MRUList.Contains(path, StringComparer.OrdinalIgnoreCase))
				MRUList.Add(path);
		}

		public void Create(List<string> list)
		{
			MRUList = [];
			list.ForEach(Add);
		}

		/// <summary>
		/// The file goes to the top, once
		/// </summary>
		public void Update(string path)
		{
			MRUList.RemoveAll(f => f.Equals(path, StringComparison.OrdinalIgnoreCase));
			MRUList.Insert(0, path);
			if (_count < Count) MRUList.RemoveRange(_count, Count - _count);
		}

		public void Merge(List<string> list) => Create(list);

		private async Task<object?> Tip(string file, bool reload = false)
			=> !_tip || _noScene.Contains(Path.GetExtension(file).ToLower()) ? null
				: await ThumbnailImage.SceneTip(file, _workPath, Properties.Resources.MR_E_NotF, reload, 200, 136);

		/// <summary>
		/// Reads a file's scene image again after it was written
		/// </summary>
		public async Task ImageUpdate(string file) => await Tip(file, true);

		/// <summary>
		/// The list for the settings dialog, with tips
		/// </summary>
		public async Task<IEnumerable<MRUFile>> Update()
		{
			List<MRUFile> list = [];
			foreach (string file in MRUList)
				list.Add(new () { file = file, tip = await Tip(file) });
			return list;
		}

		/// <summary>
		/// Fills a menu: one item per file, then the item that opens a file
		/// </summary>
		public async void Update(ItemCollection? items)
		{
			if (items == null) return;
			List<(MenuItem, string)> menu = [];
			foreach (string file in MRUList)
			{
				MenuItem item = new () { Header = file.Replace("_", "__"), Icon = icon ? IconImage(file, 16) : null };
				item.Click += (s, e) => ClickEvent?.Invoke(file, e);
				items.Add(item);
				menu.Add((item, file));
			}
			items.Add(new Separator());
			MenuItem open = new () { Header = Properties.Resources.M_Open };
			open.Click += (s, e) => OpenFileEvent?.Invoke(this, e);
			items.Add(open);
			foreach ((MenuItem item, string file) in menu)
				item.ToolTip = await Tip(file);
		}

		public void SetMenu(ItemCollection items) => Update(items);

		/// <summary>
		/// At first show: tells which recent files are gone
		/// </summary>
		public void CheckMRU(Window owner, string title)
		{
			List<string> gone = MRUList.Where(f => !File.Exists(f)).ToList();
			if (0 < gone.Count)
				MsgBox.Show(owner, Properties.Resources.MR_E_NotF + "\n" + string.Join("\n", gone),
					title, MessageBoxButton.OK, MessageBoxImage.Warning);
		}

		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
		private struct SHFILEINFO
		{
			public IntPtr hIcon;
			public int iIcon;
			public uint dwAttributes;
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string szDisplayName;
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)] public string szTypeName;
		}
		[DllImport("shell32.dll", CharSet = CharSet.Unicode)]
		private static extern IntPtr SHGetFileInfo(string path, uint attributes, ref SHFILEINFO info, uint size, uint flags);
		[DllImport("user32.dll")]
		private static extern bool DestroyIcon(IntPtr hIcon);

		/// <summary>
		/// The icon added for the file's extension, else the shell's icon of the file
		/// </summary>
		public static Image IconImage(string? file, int size)
		{
			Image image = new () { Width = size, Height = size };
			if (_icons.TryGetValue(Path.GetExtension(file ?? ""), out string? uri))
				image.Source = BitmapFrame.Create(new Uri(uri));
			else
			{
				SHFILEINFO info = new ();
				// SHGFI_ICON | SHGFI_USEFILEATTRIBUTES, SHGFI_SMALLICON at 16 px or less
				SHGetFileInfo(file ?? "", 0x80, ref info, (uint)Marshal.SizeOf(info), 0x110u | (size <= 16 ? 1u : 0u));
				if (info.hIcon == IntPtr.Zero) return image;
				image.Source = Imaging.CreateBitmapSourceFromHIcon(info.hIcon, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
				DestroyIcon(info.hIcon);
			}
			return image;
		}
	}
}
