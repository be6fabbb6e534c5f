/*
 * Detects and repairs a stale Visual Studio fonts-and-colors cache for the text editor category.
 * ResetFontColorCacheIfNeeded gathers color items from the given language services. It compares
 * the themed keyword color with a value saved under the instance registry key and clears the cache
 * when the two differ. It then checks up to three times that every collected item can be read from
 * the font-and-color storage, clearing the cache after each failed check. All steps write to a
 * StringBuilder log, which is reported only when the items still cannot be read after three
 * rounds.
 */
using EnvDTE;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;

using System;
using System.Collections.Generic;
using System.Drawing.Drawing2D;

using System.Text;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Win32;
using ObraVik.VSPackage;

using ProcessPriorityClass = System.Diagnostics.ProcessPriorityClass;
using VSUtilities = Microsoft.VisualStudio.Utilities;

class FontColorCacheReset
{
    /// <summary>
    /// Keeps only the text before the first dot and parses it, so "11.0" gives 11 and "14.0.25420"
    /// gives 14. Null, empty or non-numeric input gives 0, because TryParse sets its out value to 0
    /// on failure.
    /// </summary>
    private static int ParseDTEVersion(string s)
    {
        int ret = 0;
        if (string.IsNullOrEmpty(s))
            return ret;

        int i = s.IndexOf('.');
        if (i >= 0)
            s = s.Substring(0, i);

        int.TryParse(s, out ret);
        return ret;
    }

    /// <summary>
    /// Versions 11 and above get the first category GUID. Older versions, and any version string
    /// that parses to 0, get the second.
    /// </summary>
    private static Guid GetTextEditorFontCategory(DTE envDTE)
    {
        if(ParseDTEVersion(envDTE.Version) >= 11)
            return new Guid("{E0187991-B458-4F7E-8CA9-42C9A573B56C}");
        else
            return new Guid("{A27B4E24-A735-4d1d-B8E7-9716E1E3D8E0}");
    }

    /// <summary>
    /// Opens the editor category read-only with defaults loaded and reads one item by name. A
    /// missing service, a category that fails to open, an item that is not found and any thrown
    /// exception all fall through to a default ColorableItemInfo. Callers therefore cannot tell a
    /// failure from an item whose fields are all zero.
    /// </summary>
    public static ColorableItemInfo GetColorableItem(DTE dte, ObraVikPackageCommon package, string colorableItemName)
    {
        try {
            Guid ColorCategory = GetTextEditorFontCategory(dte);
            IVsFontAndColorStorage fontAndColorStorage = package.GetService<IVsFontAndColorStorage, IVsFontAndColorStorage>();
            if (fontAndColorStorage != null && fontAndColorStorage.OpenCategory(ref ColorCategory,
                        (uint)(__FCSTORAGEFLAGS.FCSF_READONLY | __FCSTORAGEFLAGS.FCSF_LOADDEFAULTS)) == VSConstants.S_OK) {
                try {
                    // GetItem fills a caller-supplied array, so a one-element array receives the
                    // single item.
                    ColorableItemInfo[] items = new ColorableItemInfo[1];
                    if (ErrorHandler.Succeeded(fontAndColorStorage.GetItem(colorableItemName, items)))
                        return items[0];
                } finally {
                    // Closing in finally releases the category both after the early return and
                    // when GetItem throws.
                    fontAndColorStorage.CloseCategory();
                }
            }
        } catch {}
        return new ColorableItemInfo();
    }

    /// <summary>
    /// Returns true with the name of the first item whose GetItem fails. It returns false with
    /// failedItem null when every item is found, when the list is null, or when the storage service
    /// or category is unavailable. In those last cases the caller's retry loop treats the cache as
    /// consistent.
    /// </summary>
    static bool CheckThemeKeys(DTE dte, ObraVikPackageCommon package, IEnumerable<ColorItem> a, StringBuilder log, out string failedItem)
    {
        if (a != null) {
            Guid ColorCategory = GetTextEditorFontCategory(dte);
            if (log != null)
                log.AppendLine("Opening cache category: " + ColorCategory + ", vsver=" + dte.Version);
            IVsFontAndColorStorage fontAndColorStorage = package.GetService<IVsFontAndColorStorage, IVsFontAndColorStorage>();
            if (fontAndColorStorage != null && fontAndColorStorage.OpenCategory(ref ColorCategory, (uint)(__FCSTORAGEFLAGS.FCSF_READONLY | __FCSTORAGEFLAGS.FCSF_LOADDEFAULTS)) == VSConstants.S_OK) {
                if (log != null)
                    log.AppendLine("Category opened");

                try {
                    ColorableItemInfo[] items = new ColorableItemInfo[1];

                    foreach (ColorItem fc in a) {
                        int ret = fontAndColorStorage.GetItem(fc.Name, items);
                        if (log != null)
                            log.AppendLine(string.Format("Checking {0}: code 0x{1:x}", fc.Name, ret));
                        // Stops at the first failing item, so later items are not checked or
                        // logged in that round.
                        if (ErrorHandler.Failed(ret)) {
                            failedItem = fc.Name;
                            return true;
                        }
                    }
                } finally {
                    fontAndColorStorage.CloseCategory();
                }
            }
        }

        failedItem = null;
        return false;
    }

    /// <summary>
    /// Gets the cache manager through the OLE IServiceProvider with QueryService, passing both the
    /// service GUID and the interface GUID, then clears the cache for the editor category. Throws
    /// when the manager cannot be obtained or ClearCache returns a failure HRESULT.
    /// </summary>
    private static void ResetFontAndColorsCacheForCategory(DTE dte, ObraVikPackageCommon package, StringBuilder log)
    {
        Guid category = GetTextEditorFontCategory(dte);
        Guid IID_SVsFontAndColorCacheManager = typeof(Microsoft.VisualStudio.Shell.Interop.SVsFontAndColorCacheManager).GUID;
        Guid IID_IVsFontAndColorCacheManager = typeof(Microsoft.VisualStudio.Shell.Interop.IVsFontAndColorCacheManager).GUID;
        Microsoft.VisualStudio.OLE.Interop.IServiceProvider serviceProvider = package.GetService<Microsoft.VisualStudio.OLE.Interop.IServiceProvider, Microsoft.VisualStudio.OLE.Interop.IServiceProvider>();
        IntPtr pCacheMgr;
        if (serviceProvider != null && VSConstants.S_OK == serviceProvider.QueryService(ref IID_SVsFontAndColorCacheManager, ref IID_IVsFontAndColorCacheManager, out pCacheMgr) && pCacheMgr != IntPtr.Zero) {
            try {
                int result = ((IVsFontAndColorCacheManager)Marshal.GetObjectForIUnknown(pCacheMgr)).ClearCache(ref category);
                if (log != null)
                    log.AppendLine(string.Format("Cleared {0} category: code 0x{1:x}, VS version = {2}", category, result, dte.Version));
                ErrorHandler.ThrowOnFailure(result);
            } finally {
                // QueryService hands back a referenced interface pointer; this Release balances it
                // whether or not ClearCache throws.
                Marshal.Release(pCacheMgr);
            }
        } else
            throw new Exception("Cannot retrieve fonts and colors cache manager");
    }

    public static void ResetFontColorCacheIfNeeded(DTE dte, ObraVikPackageCommon package, params LanguageServiceBase[] langs)
    {
        try {
            StringBuilder sb = new StringBuilder();
            List<ColorItem> items = new List<ColorItem>();
            // Ends up as the last language service in the list that has a host with color items;
            // only that one is used for the keyword color comparison.
            LanguageServiceBase keywordLang = null;
            sb.AppendLine("Building a list of language services...");
            foreach (LanguageServiceBase lang in langs) {
                if (lang != null && lang.Host != null && lang.Host.ColorItems != null) {
                    sb.AppendLine("    Found language service: " + lang.Host.LanguageName);
                    items.AddRange(lang.Host.ColorItems);
                    keywordLang = lang;
                }
            }

            RegistryKey settings = PackageHost.GetVisualStudioInstanceRegistryKey();
            if (keywordLang != null && settings != null) {
                try {
                    var lastKnownKeywordColorARGB = settings == null ? null : settings.GetValue("LastKnownThemedKeywordColor");
                    var row = keywordLang.GetThemeColor(new Guid("{e0187991-b458-4f7e-8ca9-42c9a573b56c}"), "Keyword", false);
                    // A missing or non-int registry value counts as a change, so the first run
                    // always clears the cache. The new ARGB value is written only after the reset,
                    // because a failed reset throws into the catch below and skips SetValue.
                    if (!(lastKnownKeywordColorARGB is int) || ((int)lastKnownKeywordColorARGB) != row.ToArgb()) {
                        sb.AppendLine("Keyword color changed since last start. Resetting fonts/colors cache...");
                        ResetFontAndColorsCacheForCategory(dte, package, sb);
                        settings.SetValue("LastKnownThemedKeywordColor", row.ToArgb());
                    } else
                        sb.AppendLine("Keyword color matches the records. No cache reset required.");
                } catch (Exception ex) {
                    // A failure here is only logged, and the availability check below still runs.
                    sb.AppendLine("Exception wil trying to check last known keyword color:" + ex.Message);
                }
            }

            // Each round checks, and on failure resets and tries again. Example: the first check
            // fails, one reset runs, the second check finds every item and the method returns. If
            // all three checks fail, three resets have run and the loop exits without a fourth
            // check.
            for (int i = 0; i < 3; i++) {
                sb.AppendLine("Checking availability of cache items for known colors...");
                string failedItem;
                if (!FontColorCacheReset.CheckThemeKeys(dte, package, items, sb, out failedItem)) {
                    return;
                }

                ResetFontAndColorsCacheForCategory(dte, package, sb);
            }

            // Reached only after three failed checks; the full log goes into the report.
            ErrorReporter.ReportException(new Exception("Fonts/colors cache inconsistency detected. Full Log:\r\n" + sb.ToString()));
        } catch (Exception ex) {
            // Catches exceptions from any step, including a reset that throws inside the loop. The
            // message shows only the exception and not the accumulated log.
            ErrorReporter.ShowError("Failed to reset fonts and colors cache: {0}", ex, MessageBoxButtons.OK);
        }
    }
}
