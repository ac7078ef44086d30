/*
 * Checks that thumbnail cache names are repeatable and free of path-illegal characters, and how a
 * time maps to one of a fixed number of frames.
 */
using FileThumbnail;

namespace MView.Tests
{
	public class FileThumbnailTests
	{
		[Fact]
		public void NameConvert_GivesOneSafeNamePerPath()
		{
			string name = ThumbnailImage.NameConvert(@"C:\Videos\a:b*c?.mp4");
			Assert.Equal(name, ThumbnailImage.NameConvert(@"C:\Videos\a:b*c?.mp4"));
			Assert.Equal(-1, name.IndexOfAny(['\\', '/', ':', '*', '?', '"', '<', '>', '|']));
			// Replacing the illegal characters with '_' by hand must not collide with the
			// converted name.
			Assert.NotEqual(name, ThumbnailImage.NameConvert(@"C:\Videos\a_b_c_.mp4"));
		}

		[Fact]
		public void FrameIndex_IsTheFrameWhosePartHoldsTheTime_NoneWithoutFrames()
		{
			// 26000 split into 26 frames gives parts of 1000 each. 12999 falls in part 12, the end
			// time 26000 is held to the last frame, 25, and zero frames give -1.
			Assert.Equal(0, ThumbnailImage.FrameIndex(0, 26000, 26));
			Assert.Equal(12, ThumbnailImage.FrameIndex(12999, 26000, 26));
			Assert.Equal(25, ThumbnailImage.FrameIndex(26000, 26000, 26));
			Assert.Equal(-1, ThumbnailImage.FrameIndex(500, 26000, 0));
		}
	}
}
