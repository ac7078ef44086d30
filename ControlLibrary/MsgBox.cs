using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Microsoft.Win32;

namespace ControlLibrary
{
	public static class MsgBox
	{
		public static MessageBoxResult Show(Window owner, string text, string caption, MessageBoxButton button, MessageBoxImage image)
			=> MessageBox.Show(owner, text, caption, button, image);

		/// <summary>
		/// A tip on the window that closes itself after ms milliseconds
		/// </summary>
		public static async void PopupTip(Window owner, string text, PlacementMode placement, int ms)
		{
			ToolTip tip = new () { Content = text, PlacementTarget = owner, Placement = placement, IsOpen = true };
			await Task.Delay(ms);
			tip.IsOpen = false;
		}
	}

	public enum FolderResult { OK, Cancel }

	public class FolderOpenDialog
	{
		public string Title { get; set; } = string.Empty;
		public string SelectedPath { get; set; } = string.Empty;

		public FolderResult ShowDialog(Window owner)
		{
			OpenFolderDialog dialog = new () { Title = Title, InitialDirectory = SelectedPath };
			if (dialog.ShowDialog(owner) != true) return FolderResult.Cancel;
			SelectedPath = dialog.FolderName;
			return FolderResult.OK;
		}
	}
}
