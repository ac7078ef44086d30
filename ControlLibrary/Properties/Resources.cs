namespace ControlLibrary.Properties
{
	/// <summary>
	/// Strings of Resources.resx
	/// </summary>
	public class Resources
	{
		private static readonly System.Resources.ResourceManager _manager =
			new ("ControlLibrary.Properties.Resources", typeof(Resources).Assembly);

		public static string MR_E_NotF => _manager.GetString("MR_E_NotF")!;
		public static string M_Open => _manager.GetString("M_Open")!;
	}
}
