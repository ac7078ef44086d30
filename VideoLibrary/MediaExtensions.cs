using System.Runtime.InteropServices;

namespace VideoLibrary
{
	/// <summary>
	/// The formats that WPF's MediaElement plays (lower case, with the dot)
	/// </summary>
	public static class MediaExtensions
	{
		public static readonly string[] Mvap = [".mvap"];
		public static readonly string[] Video = [".mp4", ".m4v", ".mov", ".wmv", ".asf", ".avi", ".mpg", ".mpeg", ".m2ts", ".mkv", ".3gp"];
		public static readonly string[] Music = [".mp3", ".m4a", ".aac", ".wma", ".wav", ".flac", ".mid"];

		private static string Patterns(string[] exts) => string.Join(";", exts.Select(e => "*" + e));
		public static readonly string Filter = $"Media|{Patterns([.. Mvap, .. Video, .. Music])}|Video|{Patterns(Video)}"
			+ $"|Music|{Patterns(Music)}|MView|{Patterns(Mvap)}|All|*.*";

		public static bool isSupport(string ext) => Video.Contains(ext) || Music.Contains(ext);
	}

	public static class Suppresses
	{
		[DllImport("kernel32.dll")]
		private static extern uint SetThreadExecutionState(uint flags);
		private const uint ES_CONTINUOUS = 0x80000000, ES_SYSTEM_REQUIRED = 0x1, ES_DISPLAY_REQUIRED = 0x2;

		/// <summary>
		/// on: keeps sleep (and with display, the screen saver and display off) away; off: lets them back
		/// </summary>
		public static void Saver(bool on, bool display)
			=> SetThreadExecutionState(on ? ES_CONTINUOUS | ES_SYSTEM_REQUIRED | (display ? ES_DISPLAY_REQUIRED : 0) : ES_CONTINUOUS);
	}
}
