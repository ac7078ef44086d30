/*
 * Checks loading of .mvap files through the shared Settings.Default and the decoding of a
 * fixed-size legacy record. WriteMvap builds each file with a MovieList holding one entry and
 * saves only that media's entry inside Settings.
 */
using System.Xml;
using ControlLibrary;
using MView.Properties;

namespace MView.Tests
{
	public class SettingsTests
	{
		/// <summary>
		/// xUnit makes a new instance for each test, so each test gets its own temp folder.
		/// </summary>
		private readonly string _dir = Directory.CreateTempSubdirectory().FullName;

		// An .mvap as Settings.Save writes it: the settings, then the one entry of the media
		private string WriteMvap(string name, string media, TimeSpan pos, params ulong[] marks)
		{
			MovieList list = new ();
			list.Add(media, pos);
			list.Mark(media, marks);
			string mvap = Path.Combine(_dir, name);
			using XmlWriter writer = XmlWriter.Create(mvap, new () { Indent = true });
			writer.WriteStartElement("Settings");
			writer.WriteElementString("Version", "1.8.0.0");
			writer.WriteElementString("Volume", "0.50");
			// This overload writes only the entry for media.
			list.Save(writer, media);
			writer.WriteEndElement();
			return mvap;
		}

		[Fact]
		public void LoadMvap_GivesTheStoredEntry_AndPutsItOnTopOfBothLists()
		{
			string media = Path.Combine(_dir, "movie.mp4");
			// The zero mark is written but not loaded back, as the vMark assertion shows.
			string mvap = WriteMvap("movie.mvap", media, TimeSpan.FromSeconds(90), 50_000_000, 0, 70_000_000);

			PlayData data = new ();
			// A load both fills data and puts the media at the top of the recent list and the play
			// list.
			Assert.True(Settings.Default.LoadMvap(mvap, data));
			Assert.Equal(media, data.strPath);
			Assert.Equal(TimeSpan.FromSeconds(90).Ticks, data.Position);
			Assert.Equal([50_000_000L, 70_000_000L], data.vMark);
			Assert.Equal(media, Settings.Default.MRUManage.MRUList[0]);
			Assert.Equal(media, Settings.Default.MovieList.PlayList[0].strPath);
			Assert.Equal(data.vMark, Settings.Default.MovieList.PlayList[0].vMark);

			// A missing file and a PlayList with no entry both return false.
			Assert.False(Settings.Default.LoadMvap(Path.Combine(_dir, "missing.mvap"), new PlayData()));
			File.WriteAllText(Path.Combine(_dir, "empty.mvap"), "<Settings><Version>1.8</Version><PlayList /></Settings>");
			Assert.False(Settings.Default.LoadMvap(Path.Combine(_dir, "empty.mvap"), new PlayData()));
		}

		[Fact]
		public void LoadMvap_RecentFiles_MostRecentFirst_OnceIgnoringCase_UpToTheCount()
		{
			// A count of 3 limits the list below the five loads in the loop.
			Settings.Default.MRUManage.Initialize(_dir, 3, true, []);
			// The same x.mvap is rewritten each time. B.MP4 matches b.mp4 ignoring case, so it
			// moves to the top in its new spelling, and a.mp4 and the older b.mp4 drop out.
			foreach (string media in new[] { @"C:\a.mp4", @"C:\b.mp4", @"C:\c.mp4", @"C:\d.mp4", @"C:\B.MP4" })
				Assert.True(Settings.Default.LoadMvap(WriteMvap("x.mvap", media, TimeSpan.Zero), new PlayData()));
			Assert.Equal([@"C:\B.MP4", @"C:\d.mp4", @"C:\c.mp4"], Settings.Default.MRUManage.MRUList);
		}

		[Fact]
		public void MViewReg_DecodesALegacyRecord_AndSplitsNameAndTime()
		{
			// The assertions tie offset 0 to x, byte 8 to bTopMost, byte 11 to Volume, byte 14 to
			// nMark and offset 16 to llStopTime. The six 8-byte marks run from offset 24 through
			// 64.
			byte[] record = new byte[72];
			BitConverter.GetBytes(120).CopyTo(record, 0);
			record[8] = 1;
			record[11] = 80;
			record[14] = 2;
			BitConverter.GetBytes(900_000_000UL).CopyTo(record, 16);
			BitConverter.GetBytes(50_000_000UL).CopyTo(record, 24);
			BitConverter.GetBytes(70_000_000UL).CopyTo(record, 64);

			MViewReg.PlayData data = new (record);
			Assert.Equal(120, data.x);
			Assert.True(data.bTopMost);
			Assert.False(data.bContinue);
			Assert.Equal(80, data.Volume);
			Assert.Equal(2, data.nMark);
			Assert.Equal(900_000_000UL, data.llStopTime);
			Assert.Equal([50_000_000UL, 0, 0, 0, 0, 70_000_000UL], data.arMarkTime);

			// The text after '>' becomes the time, and a name without '>' gives time 0.
			MViewReg.PlayFile file = new ("movie.mp4>1234");
			Assert.Equal(("movie.mp4", 1234UL), (file.file, file.time));
			file = new ("movie.mp4");
			Assert.Equal(("movie.mp4", 0UL), (file.file, file.time));
		}
	}
}
