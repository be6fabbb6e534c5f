using Microsoft.VisualStudio.TextManager.Interop;

/// <summary>
/// A document open in the IDE whose data is a text buffer.
/// </summary>
public class RunningDocumentInfo
{
	public IVsTextLines Buffer;
	public uint ItemId;
	public string Path;
}
