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
			Assert.NotEqual(name, ThumbnailImage.NameConvert(@"C:\Videos\a_b_c_.mp4"));
		}
	}
}
