/*
 * Pairs an image with a text string; both properties start null until assigned.
 */
using System.Windows.Forms;

namespace VSVersionAdapter.WpfGui
{
	public class TargetItem
	{

		#region Private Fields

		#endregion

		#region Properties

		public System.Drawing.Image Image { get; set; }

		public string Text { get; set; }

		#endregion

	}
}
