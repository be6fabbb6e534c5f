/*
 * Declares the contract for building a code map graph. A provider creates or returns an
 * ICodeMapWindow, whose BeginTransaction yields an IOwnedCodeMapTransaction that adds a Complete
 * method. Through a transaction, nodes are found or created by a unique ID string and joined by
 * typed links. Commands implementing ICodeMapCommand receive such a transaction together with an
 * ICodeMapProgress sink.
 */
using System;

namespace Dravidor.LanguageServices.Interfaces
{
    public enum CodeMapNodeType
    {
        Unknown = 0,
        Method = 1,
        Type = 2,
        Data = 3
    }

	public interface ICodeMapProgress
	{
		void ReportProgress(string text, double progress);
	}

    public interface ICodeMapCommand
    {
        CodeMapNodeType[] SupportedNodeTypes { get; }
        string GetName(ICodeMapNode[] selectedNodes);
        void Invoke(ICodeMapTransaction transaction, ICodeMapProgress progress);
		void Abort();
		string ProgressOpName { get; }
    }

    public enum CodeMapLinkType
    {
        Unknown = 0,
        /// <summary>
        /// Numbered implicitly from 1 after Unknown = 0, so inserting a member here shifts the
        /// values of all later members.
        /// </summary>
        Calls,
        Contains,
        InheritsFrom,
        ReferencesData,
        Overrides
    }

    public delegate bool CodeMapGoToHandler(ICodeMapNode[] nodes);

    public interface ICodeMapNode
    {
        Guid LanguageID { get; set; }
        string Name { get; set; }
        string Description { get; set; }
        string IDForLocationSearches { get; set; }
        CodeMapNodeType Type { get; set; }
        string UniqueID { get; }
    }

    public interface ICodeMapTransaction
    {
        ICodeMapNode[] SelectedNodes { get; }
        /// <summary>
        /// Both FindNode and CreateNode take a uniqueId string; ICodeMapNode exposes a read-only
        /// UniqueID, while its other properties stay settable after creation.
        /// </summary>
        ICodeMapNode FindNode(string uniqueId);
        ICodeMapNode CreateNode(string uniqueId);
        void CreateLinkIfMissing(ICodeMapNode sourceNode, ICodeMapNode destNode, CodeMapLinkType linkType);
        void SetInfoText(string text);
        ICodeMapNode[] GetAllGraphNodes();
    }

    public interface IOwnedCodeMapTransaction : ICodeMapTransaction
    {
        void Complete();
    }

    public interface ICodeMapWindow
    {
        IOwnedCodeMapTransaction BeginTransaction();
    }

    public interface ICodeMapProvider
    {
        /// <summary>
        /// Creates a new code map window for the current project or returns an existing one.
        /// </summary>
        ICodeMapWindow CreateOrGetCodeMapForCurrentProject();
        void SetEntityAtCursorLocation(string selectedEntityId);
    }
}
