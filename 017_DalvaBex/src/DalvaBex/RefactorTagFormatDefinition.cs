/*
 * Defines the editor marker format for refactoring suggestions and the tag type that refers to it
 * by name, so spans tagged with that tag are drawn in this style.
 */
using System.ComponentModel.Composition;
using System.Windows.Media;
using Microsoft.VisualStudio.Text.Classification;
using Microsoft.VisualStudio.Text.Tagging;
using Microsoft.VisualStudio.Utilities;

namespace DalvaBex
{
    [Export(typeof(EditorFormatDefinition))]
    [Name("Dravidor/RefactorTag")]
    [UserVisible(true)]
    class RefactorTagFormatDefinition : MarkerFormatDefinition
    {
        public RefactorTagFormatDefinition()
        {
            // Opaque light gray fill; the dotted dark gray pen, two units wide, outlines the
            // marked span.
            this.BackgroundColor = System.Windows.Media.Color.FromArgb(0xFF, 244, 244, 244);

            this.Border = new System.Windows.Media.Pen(new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.DarkGray), 2.0) { DashStyle = System.Windows.Media.DashStyles.Dot };

            this.DisplayName = "Refactoring Suggestion";
            this.ZOrder = 10;
        }
    }

    /// <summary>
    /// Carries no data; every instance points to the "Dravidor/RefactorTag" format.
    /// </summary>
    internal class RefactoringSuggestionTag : TextMarkerTag
    {
        /// <summary>
        /// The editor finds the format by this name, so it must equal the Name attribute on the
        /// format definition above.
        /// </summary>
        public RefactoringSuggestionTag() : base("Dravidor/RefactorTag")
        {
        }
    }
}
