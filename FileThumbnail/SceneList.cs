using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace FileThumbnail
{
	/// <summary>
	/// The favourite scenes as a list of images with their times; a pick raises SceneChange
	/// </summary>
	public class SceneList : Popup
	{
		private ThumbnailImage? _thumb;
		private readonly TextBlock _title = new () { Margin = new Thickness(4), Foreground = Brushes.White };
		private readonly ListBox _list = new () { MaxHeight = 480, Background = Brushes.Black, Foreground = Brushes.White };
		public event Func<string>? GetMediaPath;
		public event EventHandler<TimeSpan>? SceneChange;

		public SceneList()
		{
			StaysOpen = false;
			Placement = PlacementMode.Center;
			DockPanel panel = new () { Background = Brushes.Black };
			DockPanel.SetDock(_title, Dock.Top);
			panel.Children.Add(_title);
			panel.Children.Add(_list);
			Child = panel;
			_list.SelectionChanged += (s, e) =>
			{
				if (_list.SelectedItem is not FrameworkElement { Tag: TimeSpan time }) return;
				IsOpen = false;
				SceneChange?.Invoke(this, time);
			};
		}

		public void Active(ThumbnailImage thumb) => _thumb = thumb;

		/// <summary>
		/// False while a scene extraction is still running
		/// </summary>
		public bool isReady(Window owner) => _thumb?.isBusy == false;

		public void PopupMenu(Window owner)
		{
			if (_thumb == null) return;
			_title.Text = Path.GetFileName(GetMediaPath?.Invoke());
			_list.Items.Clear();
			foreach (THUMB thumb in _thumb.vThumb1)
			{
				StackPanel item = new () { Tag = thumb.time };
				item.Children.Add(new Image { Source = thumb.Image, Width = 200 });
				item.Children.Add(new TextBlock { Text = $@"{thumb.time:hh\:mm\:ss}", HorizontalAlignment = HorizontalAlignment.Center });
				_list.Items.Add(item);
			}
			PlacementTarget = owner;
			IsOpen = true;
		}
	}

	/// <summary>
	/// The preview frame and the time under the mouse, over the position slider
	/// </summary>
	public class FloatingTip : Popup
	{
		private readonly Image _image = new ();
		private readonly TextBlock _time = new () { Foreground = Brushes.White, HorizontalAlignment = HorizontalAlignment.Center };
		public List<THUMB> ImageList { get; set; } = [];

		public FloatingTip()
		{
			Placement = PlacementMode.Top;
			IsHitTestVisible = false;
			StackPanel panel = new () { Background = Brushes.Black };
			panel.Children.Add(_image);
			panel.Children.Add(_time);
			Child = panel;
		}

		/// <param name="dpi">Scale of the screen: the frame is shown at its own pixel size</param>
		public void SetScene(Point mouse, double sliderWidth, double totalMs, double dpi)
		{
			if (sliderWidth <= 0) return;
			double ms = Math.Clamp(mouse.X / sliderWidth, 0, 1) * totalMs;
			_time.Text = $@"{TimeSpan.FromMilliseconds(ms):hh\:mm\:ss}";
			int index = ThumbnailImage.FrameIndex(ms, totalMs, ImageList.Count);
			BitmapSource? frame = index < 0 ? null : ImageList[index].Image;
			_image.Source = frame;
			_image.Width = (frame?.PixelWidth ?? 0) / dpi;
			HorizontalOffset = mouse.X - Child.RenderSize.Width / 2;
		}
	}
}
