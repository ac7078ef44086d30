using System.Runtime.InteropServices;
using System.Windows.Media.Imaging;
using FileThumbnail;

namespace MView
{
	/// <summary>
	/// Frame grabs by the optional native library FrameGrab.dll beside the program. It is outside
	/// code and not part of this project: where it is absent, FileThumbnail's built-in grab runs.
	/// </summary>
	internal static class Thumbnail
	{
		private const string Library = "FrameGrab.dll";

		[DllImport(Library, CharSet = CharSet.Unicode)]
		private static extern long GetDuration(string media);		// ticks
		[DllImport(Library, CharSet = CharSet.Unicode)]
		private static extern int SaveFrame(string media, long ticks, int width, string png);	// 0: failed

		public static bool DllPath => File.Exists(Path.Combine(AppContext.BaseDirectory, Library));

		public static Task<BitmapSource?> SceneToImage(string file, TimeSpan pos, int width)
			=> Task.Run<BitmapSource?>(() =>
			{
				string png = Path.Combine(Path.GetTempPath(), $"{Guid.NewGuid():N}.png");
				try
				{
					if (SaveFrame(file, pos.Ticks, width, png) == 0) return null;
					BitmapImage image = new ();
					image.BeginInit();
					image.CacheOption = BitmapCacheOption.OnLoad;
					image.UriSource = new Uri(png);
					image.EndInit();
					image.Freeze();
					return image;
				}
				finally
				{
					File.Delete(png);
				}
			});

		public static async Task<List<THUMB>> ToThumbnails(string file, int width, int count)
		{
			List<THUMB> list = [];
			foreach (TimeSpan time in ThumbnailImage.PreviewTimes(new TimeSpan(GetDuration(file)), count))
			{
				if (await SceneToImage(file, time, width) is BitmapSource image)
					list.Add(new () { time = time, Image = image });
			}
			return list;
		}
	}
}
