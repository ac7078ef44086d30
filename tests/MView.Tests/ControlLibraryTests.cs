/*
 * Checks the helpers shared by the player: string-to-setting conversion, reading text from a
 * copy-data message, the saved play list with its recent-file order, merging of recent files, and
 * the supported-extension test. The MovieList tests write XML inside an outer Settings element and
 * read it back the way a settings loader would.
 */
using System.Runtime.InteropServices;
using System.Xml;
using ControlLibrary;
using VideoLibrary;

namespace MView.Tests
{
	public class ControlLibraryTests
	{
		[Fact]
		public void CheckValue_ParsesByTheFallbacksType_ElseGivesTheFallback()
		{
			Assert.Equal("text", Libs.CheckValue("text", "old"));
			Assert.Equal(3, Libs.CheckValue("3", 1));
			// 2.5.ToString() uses the current culture's decimal separator, so the parse matches on
			// any machine.
			Assert.Equal(2.5, Libs.CheckValue(2.5.ToString(), 0.5));
			Assert.True(Libs.CheckValue("True", false));
			Assert.Equal(new Version(1, 8), Libs.CheckValue("1.8", new Version()));

			// Text that does not parse as the fallback's type returns the fallback unchanged.
			Assert.Equal(1, Libs.CheckValue("x", 1));
			Assert.Equal(0.5, Libs.CheckValue("", 0.5));
			Assert.True(Libs.CheckValue("yes", true));
			Assert.Equal(new Version(1, 0), Libs.CheckValue("one", new Version(1, 0)));
		}

		[Fact]
		public void ReceiveString_ReadsTheTextOfACopyData()
		{
			string text = @"C:\Videos\a.mp4>00:01:30";
			// cbData counts bytes of UTF-16 text: two per character, plus the terminating null.
			Win32API.COPYDATASTRUCT data = new () { cbData = (text.Length + 1) * 2, lpData = Marshal.StringToHGlobalUni(text) };
			IntPtr lParam = Marshal.AllocHGlobal(Marshal.SizeOf(data));
			// false is passed because the block is fresh and has no earlier contents to release.
			Marshal.StructureToPtr(data, lParam, false);
			try
			{
				Assert.Equal(text, Win32API.ReceiveString(lParam));
			}
			finally
			{
				// Both unmanaged blocks are freed even when the assertion fails.
				Marshal.FreeHGlobal(data.lpData);
				Marshal.FreeHGlobal(lParam);
			}
		}

		[Fact]
		public void MovieList_WrittenInSettings_ReadsBackInRecentOrder()
		{
			MovieList list = new ();
			list.Add(@"C:\a.mp4", TimeSpan.FromSeconds(10));
			list.Add(@"C:\b.mp4", TimeSpan.FromSeconds(20));
			list.Add(@"C:\gone.mp4", TimeSpan.Zero);
			// The zero mark is dropped on the way back, as the vMark assertion shows.
			list.Mark(@"C:\a.mp4", [50_000_000, 0, 70_000_000]);

			StringWriter text = new ();
			using (XmlWriter writer = XmlWriter.Create(text, new () { Indent = true }))
			{
				writer.WriteStartElement("Settings");
				writer.WriteElementString("Volume", "0.50");
				// The recent list passes a differently cased name for a.mp4 and an .mvap that has
				// no play entry. gone.mp4 is not in that list and does not come back in MRUList.
				list.Save(writer, [@"C:\A.mp4", @"C:\c.mvap", @"C:\b.mp4"], 20);
				writer.WriteEndElement();
			}

			MovieList read = new ();
			using XmlReader reader = XmlReader.Create(new StringReader(text.ToString()));
			List<string> after = [];
			while (reader.Read())
			{
				// PlayData takes over the reader and consumes up to the PlayList end tag, so only
				// the Volume and Settings end tags reach the list.
				if (reader.NodeType == XmlNodeType.Element && reader.Name == "PlayList")
					read.PlayData(reader);
				else if (reader.NodeType == XmlNodeType.EndElement)
					after.Add(reader.Name);
			}
			// a.mp4 comes back in the case of its stored entry, not in the case passed to Save.
			Assert.Equal([@"C:\a.mp4", @"C:\c.mvap", @"C:\b.mp4"], read.MRUList);		// c.mvap has no entry
			Assert.Equal(TimeSpan.FromSeconds(10).Ticks, read.PlayList[0].Position);
			Assert.Equal([50_000_000L, 70_000_000L], read.PlayList[0].vMark);
			Assert.Equal(["Volume", "Settings"], after);		// the reader stops on PlayList's end tag
		}

		[Fact]
		public void MovieList_RepMovesToTop_SearchFindsIgnoringCase()
		{
			MovieList list = new ();
			list.Add(@"C:\a.mp4", TimeSpan.Zero);
			list.Add(@"C:\b.mp4", TimeSpan.Zero);
			list.Mark(@"C:\a.mp4", [30_000_000]);
			// The differently cased name updates the existing entry. The null marks leave the
			// stored 30_000_000 mark in place, and the entry moves ahead of b.mp4.
			list.Rep(@"C:\A.mp4", TimeSpan.FromSeconds(5), null);

			TimeSpan pos = TimeSpan.Zero;
			List<long> marks = [];
			// Search matches without regard to case and fills pos and marks from the entry.
			Assert.True(list.Search(@"c:\a.MP4", ref pos, marks));
			Assert.Equal(TimeSpan.FromSeconds(5), pos);
			Assert.Equal([30_000_000L], marks);
			Assert.Equal([@"C:\a.mp4", @"C:\b.mp4"], list.MRUList);
			Assert.False(list.Search(@"C:\c.mp4", ref pos, marks));
		}

		[Fact]
		public void MruManage_MergeReplacesTheList_OnceEachIgnoringCase_UpToTheCount()
		{
			MruManage mru = new (true);
			// The duplicate "A" is dropped and the first spelling is kept.
			mru.Merge(["a", "b", "A", "c", "d"]);
			Assert.Equal(["a", "b", "c", "d"], mru.MRUList);
			// A count of 3 cuts the four merged names down to the first three.
			mru.Initialize(Path.GetTempPath(), 3, true, []);
			Assert.Equal(["a", "b", "c"], mru.MRUList);
			// Merge replaces the whole list rather than adding to it.
			mru.Merge(["x", "y"]);
			Assert.Equal(["x", "y"], mru.MRUList);
		}

		[Fact]
		public void MediaExtensions_SupportVideoAndMusicOnly()
		{
			Assert.True(MediaExtensions.isSupport(".mp4"));
			Assert.True(MediaExtensions.isSupport(".mp3"));
			Assert.False(MediaExtensions.isSupport(".txt"));
			// isSupport looks only at Video and Music, so the player's own .mvap format is not
			// counted.
			Assert.False(MediaExtensions.isSupport(".mvap"));
		}
	}
}
