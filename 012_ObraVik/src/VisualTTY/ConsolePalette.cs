/*
 * Holds a terminal color palette as two eight-entry arrays, one of normal and one of bright
 * colors, and provides one predefined palette as a shared static instance.
 */
using System.Drawing;
using System.Xml.Serialization;
using System.Windows;
using System.Windows.Media;

namespace VisualTTY
{
	public class ConsolePalette
	{
		public VisualTTY.DeviceTerminal.DeviceTerminalSettings.ColorWrapper[] NormalColors, BrightColors;

		/// <summary>
		/// Copies both arrays, so changing entries in the copy leaves the shared static palette
		/// intact. Both arrays must be non-null.
		/// </summary>
		public ConsolePalette Clone()
		{
			return new ConsolePalette() { BrightColors = (VisualTTY.DeviceTerminal.DeviceTerminalSettings.ColorWrapper[])BrightColors.Clone(), NormalColors = (VisualTTY.DeviceTerminal.DeviceTerminalSettings.ColorWrapper[])NormalColors.Clone() };
		}

		/// <summary>
		/// Entries follow the usual ANSI order: black, red, green, yellow, blue, magenta, cyan,
		/// white. Normal colors use 0 and 187 per channel, and bright ones use 85 and 255. Each
		/// System.Drawing.Color converts implicitly to ColorWrapper.
		/// </summary>
		public static readonly ConsolePalette PuTTY = new ConsolePalette() {
			NormalColors = new VisualTTY.DeviceTerminal.DeviceTerminalSettings.ColorWrapper[8] {
			(System.Drawing.Color.FromArgb(0,0,0)),
			(System.Drawing.Color.FromArgb(187,0,0)),
			(System.Drawing.Color.FromArgb(0,187,0)),
			(System.Drawing.Color.FromArgb(187,187,0)),
			(System.Drawing.Color.FromArgb(0,0,187)),
			(System.Drawing.Color.FromArgb(187,0,187)),
			(System.Drawing.Color.FromArgb(0,187,187)),
			(System.Drawing.Color.FromArgb(187,187,187))
			},
			BrightColors = new VisualTTY.DeviceTerminal.DeviceTerminalSettings.ColorWrapper[8] { 
			(System.Drawing.Color.FromArgb(85,85,85)),
			(System.Drawing.Color.FromArgb(255,85,85)),
			(System.Drawing.Color.FromArgb(85,255,85)),
			(System.Drawing.Color.FromArgb(255,255,85)),
			(System.Drawing.Color.FromArgb(85,85,255)),
			(System.Drawing.Color.FromArgb(255,85,255)),
			(System.Drawing.Color.FromArgb(85,255,255)),
			(System.Drawing.Color.FromArgb(255,255,255)) }
		};
	}
}
