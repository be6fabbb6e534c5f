/*
 * Base pane for custom document editors, plus one pane that shows saved real-time watch reports.
 * Visual Studio calls the persistence interfaces on the base pane. Most of these calls just return
 * success without doing anything. Loading is the real work: Load calls LoadDocData, which calls
 * the abstract LoadDocument a subclass supplies. RealTimeWatchPane uses that hook to read a .rtw
 * file into a WPF control that serves as the pane's content.
 */
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using System;
using LanlaLix.Logic;

public abstract class DocumentEditorPane : WindowPane, Microsoft.VisualStudio.OLE.Interop.IOleCommandTarget, IVsPersistDocData, IPersistFileFormat, Microsoft.VisualStudio.OLE.Interop.IPersist
{
    /// <summary>
    /// Set only after LoadDocument succeeds, so GetCurFile returns null until a document has
    /// loaded.
    /// </summary>
    string m_DocumentName;
    Type m_ClientControlType;
    string PersistableExtension;

    public DocumentEditorPane(IServiceProvider sp, Type clientControl, string persistExtension) : base (sp)
    {
        this.m_ClientControlType = clientControl;
        this.PersistableExtension = persistExtension;
    }

    public int Close()
    {
        this.OnClose();
        return VSConstants.S_OK;
    }

    public int GetClassID(out Guid pClassID)
    {
        // The class ID and the editor type both come from the GUID of the type passed to the
        // constructor, so each subclass identifies itself by the factory type it passes.
        pClassID = m_ClientControlType.GUID;
        return VSConstants.S_OK;
    }

    public int GetCurFile(out string ppszFilename, out uint pnFormatIndex)
    {
        ppszFilename = m_DocumentName;
        pnFormatIndex = 0;
        return VSConstants.S_OK;
    }

    public int GetFormatList(out string ppszFormatList)
    {
        // With ".rtw" this gives "Test Editor (*.rtw)\n*.rtw\n\n": a description, its filter, then
        // an empty entry that ends the list.
        ppszFormatList = string.Format("Test Editor (*{0}){1}*{0}{1}{1}", PersistableExtension, '\n');
        return VSConstants.S_OK;
    }

    public int GetGuidEditorType(out Guid pClassID)
    {
        pClassID = m_ClientControlType.GUID;
        return VSConstants.S_OK;
    }

    public int InitNew(uint nFormatIndex)
    {
        return VSConstants.S_OK;
    }

    public int IsDirty(out int pfDirty)
    {
        pfDirty = 0;
        return VSConstants.S_OK;
    }

    /// <summary>
    /// Virtual so a subclass can report unsaved changes; the base always reports the document as
    /// clean.
    /// </summary>
    public virtual int IsDocDataDirty(out int pfDirty)
    {
        pfDirty = 0;
        return VSConstants.S_OK;
    }

    public int IsDocDataReloadable(out int pfReloadable)
    {
        pfReloadable = 1;
        return VSConstants.S_OK;
    }

    public int Load(string pszFilename, uint grfMode, int fReadOnly)
    {
        return LoadDocData(pszFilename);
    }

    public int LoadDocData(string pszMkDocument)
    {
        try
        {
            // The name is stored only after LoadDocument returns without throwing, so a failed
            // load keeps the previous name.
            LoadDocument(pszMkDocument);
            m_DocumentName = pszMkDocument;
            return VSConstants.S_OK;
        }
        catch (Exception e)
        {
            // The exception is not thrown on to the caller; it is logged and turned into a failure
            // HRESULT.
            ErrorReporter.LogException(e);
            return -2147467259;
        }
    }

    protected abstract void LoadDocument(string pszMkDocument);

    public int OnRegisterDocData(uint docCookie, IVsHierarchy pHierNew, uint itemidNew)
    {
        return VSConstants.S_OK;
    }

    public int ReloadDocData(uint grfFlags)
    {
        return VSConstants.S_OK;
    }

    public int RenameDocData(uint grfAttribs, IVsHierarchy pHierNew, uint itemidNew, string pszMkDocumentNew)
    {
        return VSConstants.S_OK;
    }

    /// <summary>
    /// Virtual; the base writes nothing and still reports success.
    /// </summary>
    public virtual int Save(string pszFileName, int fRemember, uint nFormatIndex)
    {
        return VSConstants.S_OK;
    }

    protected abstract void ResetDocument();

    public virtual int SaveCompleted(string pszFileName)
    {
        return VSConstants.S_OK;
    }

    public virtual int SaveDocData(VSSAVEFLAGS dwSave, out string pbstrMkDocumentNew, out int pfSaveCanceled)
    {
        pbstrMkDocumentNew = null;
        pfSaveCanceled = 0;
        return VSConstants.S_OK;
    }

    public int SetUntitledDocPath(string pszDocDataPath)
    {
        return VSConstants.S_OK;
    }
}

class RealTimeWatchPane: DocumentEditorPane
{
    ProfilerReportFile loadedReport;
    public const string FileExtension = ".rtw";

    /// <summary>
    /// Created with the pane and set as its Content in the constructor, so each loaded report is
    /// drawn into this one control.
    /// </summary>
    ObraVik.Add_In.Tool_Windows.WPF.RealTimeWatch.RealTimeWatchToolControl LogControl = new ObraVik.Add_In.Tool_Windows.WPF.RealTimeWatch.RealTimeWatchToolControl();
    /// <summary>
    /// Passing ProjectEditorFactory means GetClassID and GetGuidEditorType report that type's GUID.
    /// </summary>
    public RealTimeWatchPane(IServiceProvider sp): base(sp, typeof(ProjectEditorFactory), FileExtension)
    {
        this.Content = LogControl;
    }

    protected override void LoadDocument(string filename)
    {
        loadedReport?.Dispose();
        // The reader is disposed as soon as DisplayFixedReport returns.
        using (var reader = new ObraVik.Add_In.Tool_Windows.WPF.RealTimeWatch.RealTimeWatchReportReader(filename))
            LogControl.DisplayFixedReport(reader);
    }

    protected override void ResetDocument()
    {
        LogControl.OnSessionStarted(null);
        loadedReport?.Dispose();
        loadedReport = null;
    }
}
