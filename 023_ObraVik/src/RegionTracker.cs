using Microsoft.VisualStudio.TextManager.Interop;

/// <summary>
/// Applies the results of a background check to the document itself (outline, error list).
/// </summary>
public interface RegionTracker
{
	/// <summary>
	/// True when the results were applied, so the host skips its own outline and error list
	/// update.
	/// </summary>
	bool a(CompletionContext source, IVsTextView view);
}
