using System.Windows.Forms;

namespace SelbeRio.Visual.Native.Helpers
{
	/// <summary>
	/// The operating system's message dialogs; each waits for the user's answer.
	/// </summary>
	public class NativeHelper
	{
		public static NativeHelper Instance { get; } = new NativeHelper();

		public void ShowErrorDialog( string message, string title )
		{
			MessageBox.Show( message, title, MessageBoxButtons.OK, MessageBoxIcon.Error );
		}

		public bool ShowYesNoDialog( string message, string title )
		{
			return MessageBox.Show( message, title, MessageBoxButtons.YesNo, MessageBoxIcon.Question ) == DialogResult.Yes;
		}
	}
}
