/*
 * Defines the editor marker format named "Dravidor/RefactorTag" and the tag that points to it by
 * that name. Tags produced by RefactorTagger are therefore drawn with a dotted dark-gray border
 * over a background picked for light or dark themes.
 */
using System.ComponentModel.Composition;
using System.Windows;
using System.Windows.Media;
using GalleRio;
using Microsoft.VisualStudio.Text.Classification;
using Microsoft.VisualStudio.Utilities;
using Microsoft.VisualStudio.Text.Tagging;

[Export(typeof(EditorFormatDefinition))]
[Name("Dravidor/RefactorTag")]
[UserVisible(true)]
class RefactorMarkerFormat : MarkerFormatDefinition
{
	public RefactorMarkerFormat()
	{
		bool darkIDE = false;
		try
		{
			var adapted = Application.Current.TryFindResource(VsBrushKeys.ComboBoxGlyphKey) as SolidColorBrush;

			if (adapted != null)
			{
				var color = adapted.Color;
				// The mean of the three channels is scaled to 0..1. For example, a glyph color of
				// (220,220,220) gives about 0.86, which is above 0.5, so a light glyph is read as
				// a dark theme. Any failure keeps the light background.
				if (((color.R + color.G + color.B) / (3.0 * 255)) > 0.5)
					darkIDE = true;
			}
		}
		catch
		{
		}

		BackgroundColor = darkIDE ? System.Windows.Media.Color.FromArgb(0xFF, 0x33, 0x33, 0x33) : System.Windows.Media.Color.FromArgb(0xFF, 0xF4, 0xF4, 0xF4);
		Border = new Pen(new SolidColorBrush(Colors.DarkGray), 2) { DashStyle = DashStyles.Dot };
		DisplayName = "Refactoring Suggestion";
		ZOrder = 10;
	}
}

class RefactorTag : TextMarkerTag
{
	public RefactorTag() : base("Dravidor/RefactorTag")
	{ }
}
