/*
 * Holds the player's user settings as one shared instance, writing them to an XML file under
 * App.WorkPath and reading them back. SaveSetting and LoadSetting lock a named system mutex around
 * the private Save and Load, so processes using the same name take turns with the file. Load
 * passes each element to GetSettings, which hands PlayList elements to MovieList; it then builds
 * MRUManage from the movie list. If reading fails outside mvap mode, Load falls back to values
 * from the registry. LoadMvap reads a separate playlist file and copies its first entry into a
 * PlayData supplied by the caller.
 */
using System.IO;
using System.Threading;
using System.Xml;
using System;

using ControlLibrary;

namespace MView.Properties
{
  internal sealed class Settings : ViewModelBase
  {
    /// <summary>
    /// Name of the system-wide mutex, so any process using the same name waits on the same lock.
    /// </summary>
    private const string SettingKey = "MELVOLIA.MViewSetting";

    public Settings()
    {
    }
    /// <summary>
    /// Created once when the type initializes; Default returns this object, so every caller shares
    /// one set of values.
    /// </summary>
    private static Settings defaultInstance = new Settings();
    /// <summary>
    /// Limit passed both to MRUManage.Initialize and to MovieList.Save when writing the recent
    /// list.
    /// </summary>
    private const int MRUCount = 20;

    public static Settings Default
    {
      get {
        return defaultInstance;
      }
    }

    /// <summary>
    /// Secret mode uses a different file name, so its settings stay apart from the normal file in
    /// the same folder.
    /// </summary>
    private string FileName
    {
      get { return App.SecretMode ? "Secret.xml" : "Setting.xml"; }
    }

    /// <summary>
    /// Stays at new Version() (0.0) when the file has no Version element, so Load then treats the
    /// file as older than 1.8.
    /// </summary>
    private Version Version = new Version();

    public string MainWindow { get; set; } = string.Empty;

    public string MediaPath { get; set; } = string.Empty;

    public string ShortCutF { get; set; } = string.Empty;

    public int ShortCut { get; set; } = 1;

    public double Volume
    {
      get { return _volume; }
      set { SetProperty(ref _volume, value); }
    }
    /// <summary>
    /// Kept on the scale Save divides by 100, so the default 50 is written as "0.50".
    /// </summary>
    private double _volume = 50;

    public bool VolumeMute { get; set; }

    public double Playrate { get; set; } = 1;

    public bool Speed { get; set; }

    public bool Position { get; set; } = true;

    public bool Continue { get; set; } = true;

    public bool Repeat
    {
      get { return _repeat; }
      set { SetProperty(ref _repeat, value); }
    }
    private bool _repeat = false;

    public bool TopMost { get; set; }

    public bool ControlBar
    {
      get { return _control; }
      set { SetProperty(ref _control, value); }
    }
    private bool _control = true;

    public bool SingleMode { get; set; }

    public MovieList MovieList { get; private set; } = new MovieList();

    public MruManage MRUManage { get; private set; } = new MruManage(true);

    /// <summary>
    /// An empty path saves the normal settings file; a non-empty path writes a playlist file there,
    /// holding the given media instead of the recent list.
    /// </summary>
    public void SaveSetting(string path = "", string media = "")
    {
      using (var mutex = new Mutex(false, SettingKey)) {
        // WaitOne blocks until no other holder owns the mutex; the finally block releases it even
        // if Save throws.
        mutex.WaitOne();
        try {
          Save(path, media);
        }
        finally {
          mutex.ReleaseMutex();
        }
      }
    }

    private void Save(string path, string media)
    {
      bool playlist = true;
      // No path means the normal settings file, which also switches the saved list from media to
      // the recent list.
      if (string.IsNullOrEmpty(path)) {
        path = Path.Combine(App.WorkPath, FileName);
        playlist = false;
      }

      var settings = new XmlWriterSettings();
      settings.Indent = true;
      settings.IndentChars = "    ";
      // Any exception while creating or writing the file is caught below, so SaveSetting returns
      // normally either way.
      try {
        using (var writer = XmlWriter.Create(path, settings)) {
          writer.WriteStartElement("Settings");

          writer.WriteElementString("Version", $"{App.VerInfo.Version}");
          writer.WriteElementString("MainWindow", MainWindow);
          writer.WriteElementString("MediaPath", MediaPath);
          writer.WriteElementString("ShortCut", $"{ShortCut}");
          writer.WriteElementString("ShortCutF", ShortCutF);
          // Written as a fraction with two decimals, e.g. 75 becomes "0.75"; GetSettings
          // multiplies by 100 on read.
          writer.WriteElementString("Volume", $"{Volume / 100.0:F2}");
          writer.WriteElementString("VolumeMute", $"{VolumeMute}");
          writer.WriteElementString("Playrate", $"{Playrate:F2}");
          writer.WriteElementString("TopMost", $"{TopMost}");
          writer.WriteElementString("Continue", $"{Continue}");
          writer.WriteElementString("Repeat", $"{Repeat}");
          writer.WriteElementString("Speed", $"{Speed}");
          writer.WriteElementString("Position", $"{Position}");
          writer.WriteElementString("ControlBar", $"{ControlBar}");
          writer.WriteElementString("SingleMode", $"{SingleMode}");

          // Playlist files hold only the given media; the settings file holds the recent list,
          // capped at MRUCount.
          if (playlist)
            MovieList.Save(writer, media);
          else
            MovieList.Save(writer, MRUManage.MRUList, MRUCount);

          writer.WriteEndElement();
        }
      }
      catch { }
    }

    public void LoadSetting()
    {
      using (var mutex = new Mutex(false, SettingKey)) {
        mutex.WaitOne();
        try {
          Load();
        }
        finally {
          mutex.ReleaseMutex();
        }
      }
    }

    private void Load()
    {
      // Sets up the recent list before reading, so both the XML path and the registry fallback can
      // add entries to it.
      MRUManage.Initialize(App.WorkPath, MRUCount, true, [".wma", ".wav"]);

      MRUManage.AddIcon(".mvap", @"pack://application:,,,/Resources/MView.ico");

      // In mvap mode the file named by App.argName is read instead of the settings file.
      string path = App.MvapMode ? App.argName : Path.Combine(App.WorkPath, FileName);
      try {
        using (XmlReader reader = XmlReader.Create(path)) {
          while (reader.Read()) {
            if (reader.NodeType == XmlNodeType.Element)
              GetSettings(reader);
          }
        }
      }
      catch {
        // When the file can't be opened or parsed in mvap mode, nothing more is loaded; otherwise
        // values come from the registry.
        if (App.MvapMode) return;
        var reg = new MViewReg();
        if (reg.LoadRegistry()) {
          // Trailing backslashes are trimmed before Path.Combine below, and a null value becomes
          // empty.
          MediaPath = reg.MediaPath == null ? "" : reg.MediaPath.TrimEnd('\\');
          ShortCutF = reg.ShortCutF == null ? "" : reg.ShortCutF.TrimEnd('\\');
          ShortCut = reg.Flag.shortCut;
          Volume = reg.Flag.volume;
          // A registry volume of zero is treated as muted.
          VolumeMute = reg.Flag.volume == 0;
          TopMost = reg.Flag.topMost != 0;
          int x = 0;
          // x counts every file, skipped ones too, so the nth file pairs with the nth vPlayData
          // entry; missing files and files without data are skipped.
          foreach (MViewReg.PlayFile file in reg.vPlayFile) {
            string mpath = Path.Combine(MediaPath, file.file);
            if (File.Exists(mpath) && x < reg.vPlayData.Count) {
              ulong itime = reg.vPlayData[x].llStopTime;
              // The stored stop time is used as TimeSpan ticks.
              MovieList.Add(mpath, new TimeSpan((long)itime));
              MovieList.Mark(mpath, reg.vPlayData[x].arMarkTime);
              MRUManage.Add(mpath);
            }
            ++x;
          }
        }
        // Returning here skips MRUManage.Create and the mark conversion, which apply only to data
        // read from XML.
        return;
      }
      MRUManage.Create(MovieList.MRUList);

      // Marks from files older than 1.8 are multiplied by 10,000,000, e.g. a stored 3 becomes
      // 30,000,000.
      if (Version < new Version(1, 8)) {
        foreach (PlayData data in MovieList.PlayList) {
          for (int x = 0; x < data.vMark.Count; ++x)
            data.vMark[x] *= 10000000;
        }
      }
    }

    /// <summary>
    /// Reads forward until the Settings end tag and ignores unknown elements; each known value
    /// passes through Libs.CheckValue with the current value as its second argument.
    /// </summary>
    private void GetSettings(XmlReader reader)
    {
      while (reader.Read()) {
        if (reader.NodeType == XmlNodeType.EndElement && reader.Name == "Settings")
          break;

        if (reader.NodeType == XmlNodeType.Element) {
          switch (reader.Name) {
            case "Version":
              Version = Libs.CheckValue(reader.ReadString(), Version);
              break;
            // Either element name fills MainWindow, so files that use either name load into the
            // same property.
            case "WindowPlacement":
              MainWindow = Libs.CheckValue(reader.ReadString(), MainWindow);
              break;
            case "MainWindow":
              MainWindow = Libs.CheckValue(reader.ReadString(), MainWindow);
              break;
            case "MediaPath":
              MediaPath = Libs.CheckValue(reader.ReadString(), MediaPath);
              break;
            case "ShortCut":
              ShortCut = Libs.CheckValue(reader.ReadString(), ShortCut);
              break;
            case "ShortCutF":
              ShortCutF = Libs.CheckValue(reader.ReadString(), ShortCutF);
              break;
            case "Volume":
              // The fallback here is a fixed 0.5, not the current value, and the result is scaled
              // by 100 to undo Save's division.
              Volume = Libs.CheckValue(reader.ReadString(), 0.5) * 100;
              break;
            case "VolumeMute":
              VolumeMute = Libs.CheckValue(reader.ReadString(), VolumeMute);
              break;
            case "Playrate":
              Playrate = Libs.CheckValue(reader.ReadString(), Playrate);
              break;
            case "TopMost":
              TopMost = Libs.CheckValue(reader.ReadString(), TopMost);
              break;
            case "Continue":
              Continue = Libs.CheckValue(reader.ReadString(), Continue);
              break;
            case "Repeat":
              Repeat = Libs.CheckValue(reader.ReadString(), Repeat);
              break;
            case "Speed":
              Speed = Libs.CheckValue(reader.ReadString(), Speed);
              break;
            case "Position":
              Position = Libs.CheckValue(reader.ReadString(), Position);
              break;
            case "ControlBar":
              ControlBar = Libs.CheckValue(reader.ReadString(), ControlBar);
              break;
            case "SingleMode":
              SingleMode = Libs.CheckValue(reader.ReadString(), SingleMode);
              break;
            case "PlayList":
              // MovieList parses the playlist itself, starting from the reader's current position.
              MovieList.PlayData(reader);
              break;
            default:
              break;
          }
        }
      }
    }

    /// <summary>
    /// Parses into a new MovieList, so the main list is changed only on success. Returns false when
    /// the file has no entries or reading throws.
    /// </summary>
    public bool LoadMvap(string mvap, PlayData data)
    {
      var movieList = new MovieList();
      try {
        using (XmlReader reader = XmlReader.Create(mvap)) {
          while (reader.Read()) {
            if (reader.NodeType == XmlNodeType.Element) {
              while (reader.Read()) {
                if (reader.NodeType == XmlNodeType.EndElement && reader.Name == "Settings")
                  break;

                if (reader.NodeType == XmlNodeType.Element) {
                  movieList.Load(reader);
                }
              }
            }
          }
        }
        // Only the first entry is used; it is copied into data, updated in the recent list and
        // applied to MovieList through Upd.
        if (0 < movieList.PlayList.Count) {
          data.Copy(movieList.PlayList[0]);
          MRUManage.Update(data.strPath);
          MovieList.Upd(data);
          return true;
        }
      }
      catch {
      }
      return false;
    }

  }
}
