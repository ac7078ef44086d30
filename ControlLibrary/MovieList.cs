using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Xml;
using FileThumbnail;

namespace ControlLibrary
{
	public class ViewModelBase : INotifyPropertyChanged
	{
		public event PropertyChangedEventHandler? PropertyChanged;

		protected void SetProperty<T>(ref T field, T value, [CallerMemberName] string? name = null)
		{
			if (EqualityComparer<T>.Default.Equals(field, value)) return;
			field = value;
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
		}
	}

	/// <summary>
	/// Position and scene marks (ticks) of one played file
	/// </summary>
	public class PlayData
	{
		public string strPath = string.Empty;
		public long Position;
		public List<long> vMark = [];

		public void Copy(PlayData data)
		{
			strPath = data.strPath;
			Position = data.Position;
			vMark = [.. data.vMark];
		}
	}

	/// <summary>
	/// The played files, most recent first; paths compare ignoring case
	/// </summary>
	public class MovieList
	{
		public List<PlayData> PlayList { get; private set; } = [];
		public List<string> MRUList => PlayList.Select(p => p.strPath).ToList();

		private PlayData? Find(string file)
			=> PlayList.Find(p => p.strPath.Equals(file, StringComparison.OrdinalIgnoreCase));
		private PlayData Top(string file)
		{
			PlayData data = Find(file) ?? new () { strPath = file };
			PlayList.Remove(data);
			PlayList.Insert(0, data);
			return data;
		}

		public void Add(string file, TimeSpan pos) => PlayList.Insert(0, new () { strPath = file, Position = pos.Ticks });

		public bool Search(string file, ref TimeSpan pos, List<long> marks)
		{
			if (Find(file) is not PlayData data) return false;
			pos = new TimeSpan(data.Position);
			marks.AddRange(data.vMark);
			return true;
		}

		/// <summary>
		/// Stores the position, and the marks of the scenes when given; the file goes to the top
		/// </summary>
		public void Rep(string file, TimeSpan pos, List<THUMB>? scenes)
		{
			PlayData data = Top(file);
			data.Position = pos.Ticks;
			if (scenes != null)
				data.vMark = scenes.Select(t => t.time.Ticks).ToList();
		}

		/// <summary>
		/// Legacy marks; zeros are empty slots
		/// </summary>
		public void Mark(string file, ulong[] marks)
		{
			if (Find(file) is PlayData data)
				data.vMark = marks.Where(m => m != 0).Select(m => (long)m).ToList();
		}

		public void Upd(PlayData data) => Top(data.strPath).Copy(data);

		/// <summary>
		/// The one entry of an .mvap
		/// </summary>
		public void Save(XmlWriter writer, string media) => Save(writer, [media], 1);

		/// <summary>
		/// The recent files, in their order, at most count: with their entry, else with an empty one
		/// </summary>
		public void Save(XmlWriter writer, List<string> mruList, int count)
			=> Save(writer, mruList.Take(count).Select(f => Find(f) ?? new () { strPath = f }));

		private static void Save(XmlWriter writer, IEnumerable<PlayData> list)
		{
			writer.WriteStartElement("PlayList");
			foreach (PlayData data in list)
			{
				writer.WriteStartElement("Play");
				writer.WriteAttributeString("Path", data.strPath);
				writer.WriteAttributeString("Position", $"{data.Position}");
				writer.WriteAttributeString("Mark", string.Join(",", data.vMark));
				writer.WriteEndElement();
			}
			writer.WriteEndElement();
		}

		/// <summary>
		/// Reads the PlayList element that Save wrote; the reader ends on its end tag
		/// </summary>
		public void PlayData(XmlReader reader)
		{
			using XmlReader list = reader.ReadSubtree();
			while (list.Read())
			{
				if (list.NodeType != XmlNodeType.Element || list.Name != "Play") continue;
				PlayData data = new () { strPath = list.GetAttribute("Path") ?? string.Empty };
				long.TryParse(list.GetAttribute("Position"), out data.Position);
				foreach (string mark in (list.GetAttribute("Mark") ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries))
					if (long.TryParse(mark, out long tick)) data.vMark.Add(tick);
				if (data.strPath.Length != 0 && Find(data.strPath) == null)
					PlayList.Add(data);
			}
		}

		/// <summary>
		/// Called for every element inside Settings: reads PlayList, leaves the rest
		/// </summary>
		public void Load(XmlReader reader)
		{
			if (reader.Name == "PlayList")
				PlayData(reader);
		}
	}
}
