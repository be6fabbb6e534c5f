using System.Drawing;
using System.Windows.Forms;

/// <summary>
/// Radio button that shows a symbol icon before its text (the base-constructor overloads of the
/// initializer list dialog).
/// </summary>
public class uu : RadioButton
{
	public uu()
	{
		ImageAlign = ContentAlignment.MiddleLeft;
		TextImageRelation = TextImageRelation.ImageBeforeText;
	}

	/// <summary>Sets the icon shown before the text.</summary>
	public void h(Image image)
	{
		Image = image;
	}
}
