/*
 * Editor factories that open custom window panes as documents. EditorFactoryBase implements
 * IVsEditorFactory: SetSite stores a service provider, and CreateEditorInstance asks the subclass
 * for a pane and returns it as both document view and document data. Each subclass only picks the
 * pane type. SetSite must run before CreateEditorInstance, or panes receive a null provider.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;

[Guid("30DAF4AF-1937-4BF8-84B1-DC3DF2B55422")]
public class SettingsEditorFactory : EditorFactoryBase
{
	protected override WindowPane CreateWindowPane(ServiceProvider serviceProvider)
	{
		return new ProfilerReportPane(serviceProvider);
	}
}

[Guid("50D89AF9-8EEA-4202-A379-E50807311FBE")]
class ProjectEditorFactory : EditorFactoryBase
{
	protected override WindowPane CreateWindowPane(ServiceProvider serviceProvider)
	{
		return new RealTimeWatchPane(serviceProvider);
	}
}

[Guid("9AE4A507-A241-4CD0-8803-DA73E07539F2")]
class ResourceEditorFactory : EditorFactoryBase
{
	protected override WindowPane CreateWindowPane(ServiceProvider serviceProvider)
	{
		return new ProjectSettingsPane(serviceProvider);
	}
}

public abstract class EditorFactoryBase : ObraVik.ComHelperBase, IVsEditorFactory
{
	ServiceProvider _ServiceProvider;

	protected abstract WindowPane CreateWindowPane(ServiceProvider serviceProvider);

	public int Close()
	{
		return VSConstants.S_OK;
	}

	public int CreateEditorInstance(uint grfCreateDoc, string pszMkDocument, string pszPhysicalView, IVsHierarchy pvHier, uint itemid, IntPtr punkDocDataExisting, out IntPtr ppunkDocView, out IntPtr ppunkDocData, out string pbstrEditorCaption, out Guid pguidCmdUI, out int pgrfCDW)
	{
		ppunkDocView = IntPtr.Zero;
		ppunkDocData = IntPtr.Zero;
		// The command UI GUID is the concrete factory's own Guid attribute.
		pguidCmdUI = GetType().GUID;
		pgrfCDW = 0;
		pbstrEditorCaption = null;

		// Requests with neither the open-file nor the silent flag are rejected as invalid.
		if ((grfCreateDoc & (VSConstants.CEF_OPENFILE | VSConstants.CEF_SILENT)) == 0)
			return VSConstants.E_INVALIDARG;
		// Existing document data is refused, because every pane supplies its own.
		if (punkDocDataExisting != IntPtr.Zero)
			return VSConstants.VS_E_INCOMPATIBLEDOCDATA;

		WindowPane pane = CreateWindowPane(_ServiceProvider);
		// The same pane object serves as both view and data.
		ppunkDocView = Marshal.GetIUnknownForObject(pane);
		ppunkDocData = Marshal.GetIUnknownForObject(pane);
		pbstrEditorCaption = "";
		return VSConstants.S_OK;
	}

	public int MapLogicalView(ref Guid rguidLogicalView, out string pbstrPhysicalView)
	{
		pbstrPhysicalView = null;
		// Only the primary logical view is supported, and it maps to a null physical view.
		if (rguidLogicalView == VSConstants.LOGVIEWID_Primary)
			return VSConstants.S_OK;
		return VSConstants.E_NOTIMPL;
	}

	public int SetSite(Microsoft.VisualStudio.OLE.Interop.IServiceProvider psp)
	{
		_ServiceProvider = new ServiceProvider(psp);
		return VSConstants.S_OK;
	}
}
