/*
 * Supplies the C++ engine's UI controls with highlight colors, a themed image list and memory-view
 * settings, all read from the host language service. A single shared Instance is handed to
 * controls such as the memory tool window. Each method reaches the service through
 * CppEngine2.Instance?.HostServices and falls back to default values when the engine or its host
 * services are missing.
 */
using System;
using System.Drawing;
using Microsoft.VisualStudio.Shell.Interop;
using LanguageServiceInterfaces;
using GalleRio.CppEngine;

internal class AdvancedControlHost : IAdvancedControlHost
{
	public static readonly AdvancedControlHost Instance = new AdvancedControlHost();

	public void GetSymbolResultHighlightColors(HighlightBrushType brushType, out Color background, out Color foreground)
	{
		// Both out colors start as the empty default, so an unknown brush type or a missing
		// language service yields empty colors.
		Color defaultColor = default(Color);
		foreground = defaultColor;
		background = defaultColor;

		string itemName;
		// Macro and MacroWrite share one colorable item; any other unlisted brush type returns at
		// once with the defaults.
		switch (brushType)
		{
			case HighlightBrushType.Normal:
				itemName = "DravidorCppNormalRef";
				break;
			case HighlightBrushType.Write:
				itemName = "DravidorCppWriteRef";
				break;
			case HighlightBrushType.Macro:
			case HighlightBrushType.MacroWrite:
				itemName = "DravidorCppMacroRef";
				break;
			default:
				return;
		}

		ColorableItemInfo info = ObraVikAddIn.GetColorableItem(itemName);
		CodeLanguageService service = CppEngine2.Instance?.HostServices as CodeLanguageService;
		if (service != null)
		{
			Guid fontCategory = service.GetFontCategoryGuid();
			// Only colors flagged valid are resolved, so a flagged foreground with an unflagged
			// background leaves the background empty.
			if (info.bBackgroundValid != 0)
				background = service.ResolveColor(info.crBackground, fontCategory);
			if (info.bForegroundValid != 0)
				foreground = service.ResolveColor(info.crForeground, fontCategory);
		}
	}

	public IImageListHolder GetThemedImageList()
	{
		return (CppEngine2.Instance?.HostServices as CodeLanguageService)?.CreateImageListHolder();
	}

	public MemoryVisualSettings GetMemoryVisualSettings()
	{
		// Null when the engine or its host services are absent; that case becomes a default
		// settings value.
		MemoryVisualSettings? settings = CppEngine2.Instance?.HostServices?.GetMemoryVisualSettings();
		if (!settings.HasValue)
			return default(MemoryVisualSettings);
		return settings.GetValueOrDefault();
	}
}
