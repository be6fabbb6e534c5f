/*
 * Runs a code map command on every selected C/C++ node whose type the subclass supports. For each
 * such node it starts a global symbol search from the node's location and polls it until complete,
 * reporting progress along the way. It then resolves a unit from the first result file that exists
 * and fetches that unit's symbol block. The matching symbol entry goes to the subclass's
 * BuildNodes, which adds the new nodes. If nothing was built, the transaction gets an info text;
 * otherwise, when the CodeMap setting asks, a second search links all C/C++ nodes on the map.
 */
using System;
using System.Windows;
using System.ComponentModel.Design;
using System.Windows.Interop;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.TextManager.Interop;
using System.IO;
using System.Linq;
using System.Windows.Controls;
using EnvDTE80;
using EnvDTE;
using Dravidor.LanguageServices.Interfaces;
using CppLanguageService;


internal abstract class ReferenceCodeMapCommand : QueuedCommand, ICodeMapCommand
{
    public abstract CodeMapNodeType[] SupportedNodeTypes { get; }
    public abstract string GetName(ICodeMapNode[] nodes);
    /// <summary>
    /// Receives the project manager, the resolved unit, the key of the first symbol whose type
    /// equals the lookup's CursorKind, and the fetched symbol block; a non-empty returned array
    /// counts as a result.
    /// </summary>
    protected abstract ICodeMapNode[] BuildNodes(ICodeMapNode node, SourceFileManager manager, SourceFile file, uint key, EntityInfo entity, ICodeMapTransaction transaction, ICodeMapProgress progress);
    public abstract string ProgressOpName { get; }

    protected readonly CodeMapCommandProvider Context;

    protected ReferenceCodeMapCommand(CodeMapCommandProvider context)
    {
        this.Context = context;
    }

    public void Invoke(ICodeMapTransaction transaction, ICodeMapProgress progress)
    {
        try
        {
            // Declared outside the loop, so once any node yields nodes, it stays false for every
            // later selected node.
            bool noResultsFound=true;
            var requestedTypes = SupportedNodeTypes;

            foreach (var node in transaction.SelectedNodes)
            {
                if (node.LanguageID != typeof(CppEngine2).GUID)
                    continue;
                if (!requestedTypes.Contains(node.Type))
                    continue;
                var parser = Context.package.projectManager.GetActiveBackEnd() as SourceFileManager;
                // Returning here stops processing of all remaining selected nodes, not just this
                // one.
                if (parser == null)
                    return;
                SymbolUtilities.SearchOptions lookup = CodeMapCommandProvider.GetLocationInfo(node);
                var search = new GlobalSymbolSearch(new GlobalSymbolSearch.SearchRequest { options = lookup , language = LanguageKind.Cpp }, parser, parser.Backend.Settings.Indexing.Search.FindReferencesScope, null);
                // Holds the running search while it is polled; it is set back to null after each
                // node is handled.
                ActiveSolutionSearch = search;                
                // Each pass that is not complete forwards the batch's message and fraction to
                // progress, if given, and polls again.
                while (true)
                {
                    var batch = search.PollProgress(500);
                    if (batch.IsComplete)
                    {
                        SourceFile unit = default(SourceFile);
                        var p = search.CurrentProject;
                        // Only the first result whose file exists on disk and resolves to a valid
                        // unit is used; the other results are ignored.
                        if (p != null && batch.Items != null && batch.Items.Count > 0)
                        {
                            foreach (var m in batch.Items)
                            {
                                string file = m.FileName;
                                if (string.IsNullOrEmpty(file) || !File.Exists(file))
                                    continue;
                                bool wasModified;
                                unit = p.ResolveUnit(file, false, default(SourceFile), out wasModified);
                                if (unit.IsValid())
                                    break;
                            }
                        }
                        // The first break that leaves the loop without building nodes, so
                        // noResultsFound stays as it was.
                        if (!unit.IsValid() || p == null)
                            break;

                        var tu = p.FetchRdbDataBlock(unit, null, RdbKind.Symbols, true);
                        if (tu == null || tu.AllSymbols == null)
                            break;
                        var symbols = tu.AllSymbols;
                        // Takes the first symbol entry whose type matches the cursor kind taken
                        // from the node's location.
                        var cursor = symbols.FirstOrDefault(m=>m.Value.Type == lookup.CursorKind);
                        // A null Type means no entry matched.
                        if (cursor.Value.Type == null)
                            break;                       

                        var nodes = BuildNodes(node, p, unit, cursor.Key, tu, transaction, progress);

                        if (nodes != null && nodes.Length > 0)
                            noResultsFound = false;
                        break;
                    }
                    if(progress != null)
                        progress.ReportProgress(batch.Message, batch.Fraction);
                }

                if (noResultsFound)
                {
                    // The hint to widen the scope appears only when the reference-finding scope is
                    // not already EntireSolution.
                    if (parser.Backend.Settings.Indexing.Search.FindReferencesScope  != CppLanguageServiceSettings.ProjectSearchMode.EntireSolution)
                        transaction.SetInfoText("No items found. Try expanding reference finding scope to Entire Solution.");
                    else
                        transaction.SetInfoText("No items found.");
                }
                else if (Context.package.Settings.CodeMap.FetchConnectionsToExistingNodes)
                {

                    // Runs only when results were found and FetchConnectionsToExistingNodes is on.
                    AddSupertypeRelationships(transaction, progress, parser);
                }
                ActiveSolutionSearch = null;
            }
        }
        catch (Exception ex)
        {
            // Any failure in the loop is reported here rather than thrown to the code map.
            CppEngine2.ReportException(ex, true);
        }
    }

    /// <summary>
    /// Links the C/C++ nodes on the map to each other (calls, overrides, data references, base
    /// types, as each node's type asks: CodeMapCommandProvider.ToNodeFlags), so the nodes a command
    /// added show their connections to the nodes that were already there.
    /// </summary>
    void AddSupertypeRelationships(ICodeMapTransaction transaction, ICodeMapProgress progress, SourceFileManager parser)
    {
        var nodes = transaction.GetAllGraphNodes().Where(n => n.LanguageID == typeof(CppEngine2).GUID).ToArray();
        // With no C/C++ nodes on the map, no search is started and ActiveSolutionSearch is left
        // unchanged.
        if (nodes.Length == 0)
            return;
        var search = new GlobalSymbolSearch(new GlobalSymbolSearch.SearchRequest { language = LanguageKind.Files, sources = nodes.Select(CodeMapCommandProvider.ToNodeFlags).ToArray() }, parser, parser.Backend.Settings.Indexing.Search.FindReferencesScope, null);
        ActiveSolutionSearch = search;
        while (true)
        {
            var batch = search.PollProgress(500);
            if (batch.IsComplete)
            {
                // Links are built once, from the keys of the completed batch only; that final
                // batch is not reported to progress.
                CodeMapCommandProvider.CreateLinks(transaction, nodes, batch.Keys);
                return;
            }
            if (progress != null)
                progress.ReportProgress(batch.Message, batch.Fraction);
        }
    }
}
