using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;

/// <summary>
/// Tells the user, on the host's status bar, that a file is still being parsed while an editor
/// request waits for it.
/// </summary>
internal static class ParseWaitNotifier
{
	public static void Notify(string file, TranslationUnitRequest request)
	{
		if (!request.IsInProgress())
			return;
		IVsStatusbar statusBar = Package.GetGlobalService(typeof(SVsStatusbar)) as IVsStatusbar;
		if (statusBar != null)
			statusBar.SetText("Parsing " + System.IO.Path.GetFileName(file) + "...");
	}
}
