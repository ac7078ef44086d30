using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace FileThumbnail
{
	/// <summary>
	/// The picture that the shell keeps of a file itself (album art, a frame), never a file type's
	/// generic icon: a file without one gives none
	/// </summary>
	public enum ThumbnailType { Icon = 0x08 }		// SIIGBF_THUMBNAILONLY

	/// <summary>
	/// The Windows shell's thumbnail of a file (IShellItemImageFactory)
	/// </summary>
	public static class ImageExtractor
	{
		[ComImport, Guid("bcc18b79-ba16-442f-80c4-8a59c30c463b"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
		private interface IShellItemImageFactory
		{
			[PreserveSig] int GetImage(SIZE size, int flags, out IntPtr phbm);
		}
		[StructLayout(LayoutKind.Sequential)]
		private struct SIZE { public int cx, cy; }

		[DllImport("shell32.dll", CharSet = CharSet.Unicode, PreserveSig = false)]
		private static extern void SHCreateItemFromParsingName(string path, IntPtr pbc,
			[MarshalAs(UnmanagedType.LPStruct)] Guid riid, out IShellItemImageFactory factory);
		[DllImport("gdi32.dll")]
		private static extern bool DeleteObject(IntPtr hObject);

		public static Task<ImageSource?> GetThumbnailAsync(string file, int w, int h, ThumbnailType type)
			=> Task.Run<ImageSource?>(() =>
			{
				try
				{
					SHCreateItemFromParsingName(file, IntPtr.Zero, typeof(IShellItemImageFactory).GUID, out var factory);
					if (factory.GetImage(new SIZE { cx = w, cy = h }, (int)type, out IntPtr hbm) != 0) return null;
					try
					{
						BitmapSource image = Imaging.CreateBitmapSourceFromHBitmap(hbm, IntPtr.Zero,
							Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
						image.Freeze();
						return image;
					}
					finally
					{
						DeleteObject(hbm);
					}
				}
				catch (COMException)
				{
					return null;
				}
			});
	}
}
