/// <summary>
/// Points the brush key fields of GalleRio.VsBrushKeys at Visual Studio shell resource keys, so
/// controls that look up brushes through those fields take their colours from the IDE theme. Each
/// statement is an independent assignment of a constant shell key, so their order does not matter
/// and running the method again writes the same values. Readers of these fields see the shell keys
/// only after BindBrushKeys has run.
/// </summary>
internal static class VsBrushKeyBinder
{
  /// <summary>
  /// The method copies keys, not brushes. VsBrushes members are resource keys that are resolved
  /// when a control looks them up, so a later theme change still reaches those controls without
  /// calling this method again.
  /// </summary>
  public static void BindBrushKeys()
  {
    GalleRio.VsBrushKeys.ButtonFaceKey = Microsoft.VisualStudio.Shell.VsBrushes.ButtonFaceKey;
    GalleRio.VsBrushKeys.ButtonTextKey = Microsoft.VisualStudio.Shell.VsBrushes.ButtonTextKey;
    // Flat buttons borrow command bar colours rather than button colours: the face comes from the
    // command bar gradient, the text from active command bar text, the border from the command bar
    // check box, and the hover and pressed backgrounds from command bar hover keys. This keeps
    // them distinct from plain buttons, which use the shell's button face and button text keys.
    GalleRio.VsBrushKeys.FlatButtonFaceKey = Microsoft.VisualStudio.Shell.VsBrushes.CommandBarGradientKey;
    GalleRio.VsBrushKeys.FlatButtonTextKey = Microsoft.VisualStudio.Shell.VsBrushes.CommandBarTextActiveKey;
    GalleRio.VsBrushKeys.FlatButtonBorderKey = Microsoft.VisualStudio.Shell.VsBrushes.CommandBarCheckBoxKey;
    GalleRio.VsBrushKeys.FlatButtonMouseOverBackgroundKey = Microsoft.VisualStudio.Shell.VsBrushes.CommandBarHoverKey;
    GalleRio.VsBrushKeys.FlatButtonMouseDownBackgroundKey = Microsoft.VisualStudio.Shell.VsBrushes.CommandBarHoverOverSelectedIconBorderKey;
    // A disabled flat button takes its background from the disabled combo box key, and the next
    // line takes its text from inactive command bar text.
    GalleRio.VsBrushKeys.FlatButtonDisabledBackgroundKey = Microsoft.VisualStudio.Shell.VsBrushes.ComboBoxDisabledBackgroundKey;
    GalleRio.VsBrushKeys.FlatButtonDisabledTextKey = Microsoft.VisualStudio.Shell.VsBrushes.CommandBarTextInactiveKey;
    GalleRio.VsBrushKeys.ToolWindowBorderKey = Microsoft.VisualStudio.Shell.VsBrushes.ToolWindowBorderKey;
    GalleRio.VsBrushKeys.DebuggerDataTipActiveBackgroundKey = Microsoft.VisualStudio.Shell.VsBrushes.DebuggerDataTipActiveBackgroundKey;
    GalleRio.VsBrushKeys.DebuggerDataTipActiveHighlightKey = Microsoft.VisualStudio.Shell.VsBrushes.DebuggerDataTipActiveHighlightKey;
    GalleRio.VsBrushKeys.DebuggerDataTipActiveHighlightTextKey = Microsoft.VisualStudio.Shell.VsBrushes.DebuggerDataTipActiveHighlightTextKey;
    GalleRio.VsBrushKeys.DebuggerDataTipActiveTextKey = Microsoft.VisualStudio.Shell.VsBrushes.DebuggerDataTipActiveTextKey;
    GalleRio.VsBrushKeys.DebuggerDataTipActiveBorderKey = Microsoft.VisualStudio.Shell.VsBrushes.DebuggerDataTipActiveBorderKey;
    GalleRio.VsBrushKeys.ComboBoxBackgroundKey = Microsoft.VisualStudio.Shell.VsBrushes.ComboBoxBackgroundKey;
    GalleRio.VsBrushKeys.ComboBoxGlyphKey = Microsoft.VisualStudio.Shell.VsBrushes.ComboBoxGlyphKey;
    GalleRio.VsBrushKeys.GridLineKey = Microsoft.VisualStudio.Shell.VsBrushes.GridLineKey;
    GalleRio.VsBrushKeys.GridHeadingTextKey = Microsoft.VisualStudio.Shell.VsBrushes.GridHeadingTextKey;
    GalleRio.VsBrushKeys.GridHeadingBackgroundKey = Microsoft.VisualStudio.Shell.VsBrushes.GridHeadingBackgroundKey;
    GalleRio.VsBrushKeys.ActiveBorderKey = Microsoft.VisualStudio.Shell.VsBrushes.ActiveBorderKey;
    // The combo box border, pressed, hover, glyph and popup keys map to shell keys of the same
    // name, with each state's field receiving its own shell key.
    GalleRio.VsBrushKeys.ComboBoxBorderKey = Microsoft.VisualStudio.Shell.VsBrushes.ComboBoxBorderKey;
    GalleRio.VsBrushKeys.ComboBoxMouseDownBackgroundKey = Microsoft.VisualStudio.Shell.VsBrushes.ComboBoxMouseDownBackgroundKey;
    GalleRio.VsBrushKeys.ComboBoxMouseDownBorderKey = Microsoft.VisualStudio.Shell.VsBrushes.ComboBoxMouseDownBorderKey;
    GalleRio.VsBrushKeys.ComboBoxMouseOverBackgroundGradientKey = Microsoft.VisualStudio.Shell.VsBrushes.ComboBoxMouseOverBackgroundGradientKey;
    GalleRio.VsBrushKeys.ComboBoxMouseOverBorderKey = Microsoft.VisualStudio.Shell.VsBrushes.ComboBoxMouseOverBorderKey;
    GalleRio.VsBrushKeys.CommandBarSelectedKey = Microsoft.VisualStudio.Shell.VsBrushes.CommandBarSelectedKey;
    GalleRio.VsBrushKeys.CommandBarTextSelectedKey = Microsoft.VisualStudio.Shell.VsBrushes.CommandBarTextSelectedKey;
    GalleRio.VsBrushKeys.ComboBoxMouseOverGlyphKey = Microsoft.VisualStudio.Shell.VsBrushes.ComboBoxMouseOverGlyphKey;
    GalleRio.VsBrushKeys.ComboBoxPopupBackgroundBeginKey = Microsoft.VisualStudio.Shell.VsBrushes.ComboBoxPopupBackgroundBeginKey;
    GalleRio.VsBrushKeys.ComboBoxPopupBorderKey = Microsoft.VisualStudio.Shell.VsBrushes.ComboBoxPopupBorderKey;
    GalleRio.VsBrushKeys.ToolWindowBackgroundKey = Microsoft.VisualStudio.Shell.VsBrushes.ToolWindowBackgroundKey;
    GalleRio.VsBrushKeys.CommandBarMouseDownBackgroundGradientKey = Microsoft.VisualStudio.Shell.VsBrushes.CommandBarMouseDownBackgroundGradientKey;
    GalleRio.VsBrushKeys.CommandBarMouseOverBackgroundGradientKey = Microsoft.VisualStudio.Shell.VsBrushes.CommandBarMouseOverBackgroundGradientKey;
    GalleRio.VsBrushKeys.CommandBarMouseDownBorderKey = Microsoft.VisualStudio.Shell.VsBrushes.CommandBarMouseDownBorderKey;
    GalleRio.VsBrushKeys.CommandBarMouseOverBorderKey = Microsoft.VisualStudio.Shell.VsBrushes.CommandBarMouseDownBorderKey;
    GalleRio.VsBrushKeys.CommandBarSelectedBorderKey = Microsoft.VisualStudio.Shell.VsBrushes.CommandBarSelectedBorderKey;
    // CommandBarGradientKey and CommandBarTextActiveKey receive the same shell keys as
    // FlatButtonFaceKey and FlatButtonTextKey, so controls using either pair show the same face
    // and text colours.
    GalleRio.VsBrushKeys.CommandBarGradientKey = Microsoft.VisualStudio.Shell.VsBrushes.CommandBarGradientKey;
    GalleRio.VsBrushKeys.CommandBarTextActiveKey = Microsoft.VisualStudio.Shell.VsBrushes.CommandBarTextActiveKey;
    GalleRio.VsBrushKeys.HighlightKey = Microsoft.VisualStudio.Shell.VsBrushes.HighlightKey;
    GalleRio.VsBrushKeys.HighlightTextKey = Microsoft.VisualStudio.Shell.VsBrushes.HighlightTextKey;
    // The smart tag, screen tip, branded UI and toolbox highlight keys pass straight through to
    // shell keys with identical names.
    GalleRio.VsBrushKeys.SmartTagHoverBorderKey = Microsoft.VisualStudio.Shell.VsBrushes.SmartTagHoverBorderKey;
    GalleRio.VsBrushKeys.SmartTagHoverFillKey = Microsoft.VisualStudio.Shell.VsBrushes.SmartTagHoverFillKey;
    GalleRio.VsBrushKeys.SmartTagHoverTextKey = Microsoft.VisualStudio.Shell.VsBrushes.SmartTagHoverTextKey;
    GalleRio.VsBrushKeys.ScreenTipBackgroundKey = Microsoft.VisualStudio.Shell.VsBrushes.ScreenTipBackgroundKey;
    GalleRio.VsBrushKeys.ScreenTipBorderKey = Microsoft.VisualStudio.Shell.VsBrushes.ScreenTipBorderKey;
    GalleRio.VsBrushKeys.ScreenTipTextKey = Microsoft.VisualStudio.Shell.VsBrushes.ScreenTipTextKey;
    GalleRio.VsBrushKeys.BrandedUIBorderKey = Microsoft.VisualStudio.Shell.VsBrushes.BrandedUIBorderKey;
    GalleRio.VsBrushKeys.BrandedUIFillKey = Microsoft.VisualStudio.Shell.VsBrushes.BrandedUIFillKey;
    GalleRio.VsBrushKeys.ToolboxIconHighlightKey = Microsoft.VisualStudio.Shell.VsBrushes.ToolboxIconHighlightKey;
    // A brush field in VsBrushKeys follows the shell theme only once an assignment like these is
    // added to this method.
    GalleRio.VsBrushKeys.PanelHyperlinkKey = Microsoft.VisualStudio.Shell.VsBrushes.PanelHyperlinkKey;
    GalleRio.VsBrushKeys.PanelHyperlinkHoverKey = Microsoft.VisualStudio.Shell.VsBrushes.PanelHyperlinkHoverKey;
    GalleRio.VsBrushKeys.PanelHyperlinkPressedKey = Microsoft.VisualStudio.Shell.VsBrushes.PanelHyperlinkPressedKey;
    GalleRio.VsBrushKeys.ScrollBarBackgroundKey = Microsoft.VisualStudio.Shell.VsBrushes.ScrollBarBackgroundKey;
  }
}
