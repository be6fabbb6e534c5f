/*
 * Groups a foreground and background brush for each named part of a memory view, plus a font and
 * size; default values leave the brushes and font null.
 */
using System.Windows.Media;

namespace GalleRio.CppEngine
{
    public struct ColorPair
    {
        public Brush Foreground { get; set; }
        public Brush Background { get; set; }
    }

    public struct MemoryVisualSettings
    {
        public ColorPair Address { get; set; }
        public ColorPair Data { get; set; }
        public ColorPair ChangedData { get; set; }
        public ColorPair UnreadableData { get; set; }
        public ColorPair Selection { get; set; }
        public Typeface Font { get; set; }
        public double FontSize { get; set; }
    }

    
}
