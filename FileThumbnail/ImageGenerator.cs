using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace FileThumbnail
{
	/// <summary>
	/// Frame grab: WPF's MediaPlayer drawn into a RenderTargetBitmap
	/// </summary>
	public static class ImageGenerator
	{
		/// <summary>(file, position, width) → one frame, used instead of the built-in grab</summary>
		public static event Func<string, TimeSpan, int, Task<BitmapSource?>>? SceneToImage;

		internal static async Task<BitmapSource?> GetImage(string file, TimeSpan pos, int width)
			=> SceneToImage != null ? await SceneToImage(file, pos, width)
				: (await Grab(file, width, length => [pos], CancellationToken.None)).FirstOrDefault()?.Image;

		/// <summary>
		/// Frames at the times that the media's length gives, width px wide with the video's aspect
		/// </summary>
		internal static async Task<List<THUMB>> Grab(string file, int width,
			Func<TimeSpan, IEnumerable<TimeSpan>> times, CancellationToken token)
		{
			List<THUMB> list = [];
			MediaPlayer player = new () { IsMuted = true, ScrubbingEnabled = true };
			TaskCompletionSource<bool> opened = new ();
			player.MediaOpened += (s, e) => opened.TrySetResult(true);
			player.MediaFailed += (s, e) => opened.TrySetResult(false);
			player.Open(new Uri(file));
			try
			{
				if (!await opened.Task || player.NaturalVideoWidth == 0) return list;
				int height = Math.Max(1, width * player.NaturalVideoHeight / player.NaturalVideoWidth);
				TimeSpan length = player.NaturalDuration.HasTimeSpan ? player.NaturalDuration.TimeSpan : TimeSpan.Zero;
				player.Pause();
				foreach (TimeSpan time in times(length))
				{
					if (token.IsCancellationRequested) break;
					player.Position = time;
					await Task.Delay(300);		// the frame at the new position is decoded
					DrawingVisual visual = new ();
					using (DrawingContext dc = visual.RenderOpen())
						dc.DrawDrawing(new VideoDrawing { Player = player, Rect = new Rect(0, 0, width, height) });
					RenderTargetBitmap bitmap = new (width, height, 96, 96, PixelFormats.Pbgra32);
					bitmap.Render(visual);
					bitmap.Freeze();
					list.Add(new () { time = time, Image = bitmap });
				}
			}
			finally
			{
				player.Close();
			}
			return list;
		}
	}
}
