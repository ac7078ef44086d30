using System.Security.Cryptography;
using System.Text;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace FileThumbnail
{
	/// <summary>
	/// A scene: its time and its frame
	/// </summary>
	public class THUMB
	{
		public TimeSpan time { get; set; }
		public BitmapSource? Image { get; set; }
	}

	/// <summary>
	/// Scene images of one media file
	/// </summary>
	public class ThumbnailImage(int max)
	{
		private CancellationTokenSource _cancel = new ();
		public List<THUMB> vThumb1 { get; } = [];		// Favorite scenes
		public List<THUMB> vThumb2 { get; } = [];		// Preview frames
		public bool isThumb { get; private set; }		// vThumb1 may be stored
		public bool isBusy { get; private set; }		// A frame grab is running
		public event EventHandler<bool>? EndThumbnail;
		/// <summary>(file, width, count) → the preview frames, used instead of the built-in grab</summary>
		public static event Func<string, int, int, Task<List<THUMB>>>? ToThumbnails;

		public void Cancel() => _cancel.Cancel();

		/// <summary>
		/// Builds vThumb1 from the marks (ticks) and vThumb2 with count frames over the whole length
		/// </summary>
		public async Task Thumbnail(string file, List<long> vMark, int width, int count)
		{
			_cancel = new ();
			CancellationToken token = _cancel.Token;
			isThumb = false;
			isBusy = true;
			vThumb1.Clear();
			vThumb2.Clear();
			foreach (long mark in vMark.Take(max))
			{
				BitmapSource? image = await ImageGenerator.GetImage(file, new TimeSpan(mark), width);
				if (token.IsCancellationRequested) return;
				vThumb1.Add(new () { time = new TimeSpan(mark), Image = image });
			}
			List<THUMB> frames = ToThumbnails != null ? await ToThumbnails(file, width, count)
				: await ImageGenerator.Grab(file, width, length => PreviewTimes(length, count), token);
			if (token.IsCancellationRequested) return;
			vThumb2.AddRange(frames);
			isThumb = true;
			End();
		}

		/// <summary>
		/// Adds the frame at pos to vThumb1, the earliest dropped past max, sorted by time
		/// </summary>
		public async void Favorite(string file, TimeSpan pos)
		{
			if (max <= vThumb1.Count) vThumb1.RemoveAt(0);
			THUMB thumb = new () { time = pos };
			vThumb1.Add(thumb);
			vThumb1.Sort((a, b) => a.time.CompareTo(b.time));
			isBusy = true;
			thumb.Image = await ImageGenerator.GetImage(file, pos, 200);
			End();
		}
		private void End()
		{
			isBusy = false;
			EndThumbnail?.Invoke(this, 0 < vThumb1.Count);
		}

		/// <summary>
		/// Times of count preview frames, each in the middle of its part of the length
		/// </summary>
		public static IEnumerable<TimeSpan> PreviewTimes(TimeSpan length, int count)
			=> Enumerable.Range(0, count).Select(i => length * ((i + 0.5) / count));

		/// <summary>
		/// The preview frame under a time, frame i covering [i, i + 1) / count of the length
		/// </summary>
		public static int FrameIndex(double ms, double totalMs, int count)
			=> count == 0 || totalMs <= 0 ? -1 : Math.Clamp((int)(ms / totalMs * count), 0, count - 1);

		/// <summary>
		/// Name of the scene image of a media file in the work folder; paths compare ignoring case
		/// </summary>
		public static string NameConvert(string path)
			=> Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(path.ToLowerInvariant())));

		/// <summary>
		/// Saves the frame at pos as workPath/NameConvert(file).png, and to mvapImage when given
		/// </summary>
		public static async Task SceneToFile(string file, string workPath, TimeSpan pos, string mvapImage = "", int width = 200)
		{
			if (await ImageGenerator.GetImage(file, pos, width) is not BitmapSource image) return;
			SceneToFile(Path.Combine(workPath, NameConvert(file) + @".png"), image);
			if (!string.IsNullOrEmpty(mvapImage))
				SceneToFile(mvapImage, image);
		}
		public static void SceneToFile(string png, BitmapSource? image)
		{
			PngBitmapEncoder encoder = new ();
			encoder.Frames.Add(BitmapFrame.Create(image));
			using FileStream stream = new (png, FileMode.Create);
			encoder.Save(stream);
		}

		/// <summary>
		/// Tool tip of a recent file: the notFound text and the path when it is gone, else its scene image
		/// </summary>
		/// <param name="reload">True: read the image again, not from WPF's image cache</param>
		public static async Task<object?> SceneTip(string file, string workPath, string notFound, bool reload, int w, int h)
		{
			if (!await Task.Run(() => File.Exists(file)))
				return notFound + "\n" + file;
			string png = Path.Combine(workPath, NameConvert(file) + @".png");
			if (!File.Exists(png)) return null;
			BitmapImage bitmap = new ();
			bitmap.BeginInit();
			bitmap.CacheOption = BitmapCacheOption.OnLoad;
			if (reload) bitmap.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
			bitmap.UriSource = new Uri(png);
			bitmap.EndInit();
			return new Image { Source = bitmap, Width = w, Height = h };
		}
	}
}
