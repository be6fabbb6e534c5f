using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

using System.Reflection;

namespace GalleRio
{
	/// <summary>
	///   Brush keys for Visual Studio color theming.
	/// </summary>
	/// <seealso href="https://msdn.microsoft.com/en-us/library/system.windows.systemcolors.aspx">System color classes</seealso>
	[Obfuscation(Exclude = true)]
    public static class VsBrushKeys
    {
        // Note: These keys correspond to System Color key values exposed by WPF. These keys must be used with 
        // System colors for correct theming behavior.

        /// <summary>
        ///   Gets the key to use to retrieve the System Color for <see cref="System.Windows.SystemColors.ControlBrushKey"/> from the <see cref="P:Resources"/>.
        /// </summary>
        /// <returns>Object for retrieving the resource System.Windows.SystemColors.ControlBrushKey.</returns>
        public static object ButtonFaceKey { get; set; } = SystemColors.ControlBrushKey;

        /// <summary>
        ///   Gets the key to use to retrieve the System Color for <see cref="System.Windows.SystemColors.ControlTextBrushKey"/> from the <see cref="P:Resources"/>.
        /// </summary>
        /// <returns>Object for retrieving the resource System.Windows.SystemColors.ControlTextBrushKey.</returns>
        public static object ButtonTextKey { get; set; } = SystemColors.ControlTextBrushKey;

        /// <summary>
        /// Every key is a settable static, so the host can swap in its own theme keys. Values are
        /// resource keys, not brushes. XAML that reads a key via x:Static reads it once when
        /// parsed, so replace keys before such UI loads. Flat button face, hover and pressed states
        /// all default to ControlBrushKey, so they look the same until a theme replaces them.
        /// </summary>
        public static object FlatButtonFaceKey { get; set; } = SystemColors.ControlBrushKey;
        public static object FlatButtonTextKey { get; set; } = SystemColors.ControlTextBrushKey;
        public static object FlatButtonBorderKey { get; set; } = SystemColors.ControlDarkBrushKey;
        public static object FlatButtonMouseOverBackgroundKey { get; set; } = SystemColors.ControlBrushKey;
        public static object FlatButtonMouseDownBackgroundKey { get; set; } = SystemColors.ControlBrushKey;
        /// <summary>
        /// Disabled text defaults to ControlDarkBrushKey over a ControlLightBrushKey fill. Replace
        /// both together to keep contrast.
        /// </summary>
        public static object FlatButtonDisabledBackgroundKey { get; set; } = SystemColors.ControlLightBrushKey;
        public static object FlatButtonDisabledTextKey { get; set; } = SystemColors.ControlDarkBrushKey;

        /// <summary>
        ///   Gets the border color of application windows (not document windows) when they are active.
        /// </summary>
        /// <returns>Object for retrieving the resource System.Windows.SystemColors.ActiveBorderBrushKey.</returns>
        public static object ToolWindowBorderKey { get; set; } = SystemColors.ActiveBorderBrushKey;

        /// <summary>
        /// Active text and highlight text both default to ControlTextBrushKey, once over
        /// ControlBrushKey and once over ControlLightBrushKey. Darkening either background means
        /// replacing the matching text key as well.
        /// </summary>
        public static object DebuggerDataTipActiveBackgroundKey { get; set; } = SystemColors.ControlBrushKey;
        public static object DebuggerDataTipActiveHighlightKey { get; set; } = SystemColors.ControlLightBrushKey;
        public static object DebuggerDataTipActiveHighlightTextKey { get; set; } = SystemColors.ControlTextBrushKey;
        public static object DebuggerDataTipActiveTextKey { get; set; } = SystemColors.ControlTextBrushKey;
        public static object DebuggerDataTipActiveBorderKey { get; set; } = SystemColors.ControlTextBrushKey;

        public static object ComboBoxBackgroundKey { get; set; } = SystemColors.WindowBrushKey;
        public static object ComboBoxGlyphKey { get; set; } = SystemColors.ControlTextBrushKey;
        public static object GridLineKey { get; set; } = SystemColors.ControlDarkBrushKey;
        /// <summary>
        /// Heading text (ControlTextBrushKey) sits on ControlDarkBrushKey by default. Check
        /// contrast when replacing either one.
        /// </summary>
        public static object GridHeadingBackgroundKey { get; set; } = SystemColors.ControlDarkBrushKey;
        public static object GridHeadingTextKey { get; set; } = SystemColors.ControlTextBrushKey;
        public static object ActiveBorderKey { get; set; } = SystemColors.ControlDarkBrushKey;
        public static object ComboBoxBorderKey { get; set; } = SystemColors.ActiveBorderBrushKey;
        public static object ComboBoxMouseDownBackgroundKey { get; set; } = SystemColors.HighlightBrushKey;
        public static object ComboBoxMouseDownBorderKey { get; set; } = SystemColors.ActiveBorderBrushKey;
        public static object ComboBoxMouseOverBackgroundGradientKey { get; set; } = SystemColors.ControlBrushKey;
        public static object ComboBoxMouseOverBorderKey { get; set; } = SystemColors.HighlightBrushKey;
        public static object CommandBarSelectedKey { get; set; } = SystemColors.HighlightBrushKey;
        public static object CommandBarTextSelectedKey { get; set; } = SystemColors.ControlTextBrushKey;
        public static object ComboBoxMouseOverGlyphKey { get; set; } = SystemColors.HighlightTextBrushKey;
        public static object ComboBoxPopupBackgroundBeginKey { get; set; } = SystemColors.ControlBrushKey;
        public static object ComboBoxPopupBorderKey { get; set; } = SystemColors.ActiveBorderBrushKey;

        //for control backgrounds, like the text area
        public static object ToolWindowBackgroundKey { get; set; } = SystemColors.ControlBrushKey;

        /// <summary>
        /// Hover and pressed backgrounds default to MenuHighlightBrushKey, while the matching
        /// borders use HighlightBrushKey, a different system colour.
        /// </summary>
        public static object CommandBarMouseDownBackgroundGradientKey { get; set; } = SystemColors.MenuHighlightBrushKey;
        public static object CommandBarMouseOverBackgroundGradientKey { get; set; } = SystemColors.MenuHighlightBrushKey;
        public static object CommandBarMouseDownBorderKey { get; set; } = SystemColors.HighlightBrushKey;
        public static object CommandBarMouseOverBorderKey { get; set; } = SystemColors.HighlightBrushKey;
        public static object CommandBarSelectedBorderKey { get; set; } = SystemColors.HighlightBrushKey;
        public static object CommandBarGradientKey { get; set; } = SystemColors.ControlBrushKey;
        public static object CommandBarTextActiveKey { get; set; } = SystemColors.ControlTextBrushKey;

        /// <summary>
        /// HighlightTextKey is meant for text on a HighlightKey fill, following the SystemColors
        /// pairing.
        /// </summary>
        public static object HighlightKey { get; set; } = SystemColors.HighlightBrushKey;
        public static object HighlightTextKey { get; set; } = SystemColors.HighlightTextBrushKey;

        /// <summary>
        /// Border and fill share one key by default, so the border cannot be seen against the fill
        /// until a theme gives them different values.
        /// </summary>
        public static object SmartTagHoverBorderKey { get; set; } = SystemColors.ControlLightBrushKey;
        public static object SmartTagHoverFillKey { get; set; } = SystemColors.ControlLightBrushKey;
        public static object SmartTagHoverTextKey { get; set; } = SystemColors.ControlTextBrushKey;

        /// <summary>
        ///   Gets the ScreenTip background color.
        /// </summary>
        /// <returns>Object for retrieving the resource System.Windows.SystemColors.ControlLightBrushKey.</returns>
        /// <remarks>Should always be used with screen tip text color (<see cref="ScreenTipTextKey"/>) to ensure correct theming behavior.</remarks>
        public static object ScreenTipBackgroundKey { get; set; } = SystemColors.ControlLightBrushKey;

        /// <summary>
        ///   Gets the ScreenTip border color.
        /// </summary>
        /// <returns>Object for retrieving the resource System.Windows.SystemColors.ControlLightBrushKey.</returns>
        /// <remarks>Should always be used with screen tip background color (<see cref="ScreenTipBackgroundKey"/>) to ensure correct theming behavior.</remarks>
        public static object ScreenTipBorderKey { get; set; } = SystemColors.ControlLightBrushKey;

        /// <summary>
        ///   Gets the ScreenTip text color.
        /// </summary>
        /// <returns>Object for retrieving the resource System.Windows.SystemColors.ControlTextBrushKey.</returns>
        /// <remarks>Should always be used with screen tip background color (<see cref="ScreenTipBackgroundKey"/>) to ensure correct theming behavior.</remarks>
        public static object ScreenTipTextKey { get; set; } = SystemColors.ControlTextBrushKey;

        public static object BrandedUIBorderKey { get; set; } = SystemColors.WindowBrushKey;
        public static object BrandedUIFillKey { get; set; } = SystemColors.ControlBrushKey;

        /// <summary>
        ///   Gets the Toolbox item icon control point highlight color.
        /// </summary>
        /// <returns>Object for retrieving the resource System.Windows.SystemColors.ControlLightBrushKey.</returns>
        public static object ToolboxIconHighlightKey { get; set; } = SystemColors.ControlLightBrushKey;

        /// <summary>
        /// Normal, hover and pressed all default to HighlightBrushKey, so the link looks the same
        /// in every state under the defaults.
        /// </summary>
        public static object PanelHyperlinkKey { get; set; } = SystemColors.HighlightBrushKey;
        public static object PanelHyperlinkHoverKey { get; set; } = SystemColors.HighlightBrushKey;
        public static object PanelHyperlinkPressedKey { get; set; } = SystemColors.HighlightBrushKey;

        public static object ScrollBarBackgroundKey { get; set; } = SystemColors.ControlBrushKey;
    }
}
