/*
 * Supplies the C++ commands and go-to handling for a code map. CodeMapCommandProvider holds the
 * command list, and each command's BuildNodes turns the entity relations of one node into nodes
 * and Contains links inside an ICodeMapTransaction. Nodes are made through GetOrCreateNode, which
 * reuses a node already in the transaction and keys it by symbol id; GetLocationInfo reads a node
 * back into search options for navigation. ToNodeType, ToNodeFlags, ToLinkType and CreateLinks
 * translate between symbol kinds, FileIdentifier flags, and code map node and link types.
 */
#region Usings

using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Microsoft.VisualStudio.Shell.Interop;
using Dravidor.LanguageServices.Interfaces;
using Dravidor;
using CppLanguageService;
using EnvDTE;
using ObraVik.Add_In.Tool_Windows.WPF.RealTimeWatch;

#endregion


/// <summary>
/// Treats any relation entry whose item list holds the selected entity as a container of that
/// entity.
/// </summary>
internal class ShowContainingTypeCommand : ReferenceCodeMapCommand
{
    public ShowContainingTypeCommand(CodeMapCommandProvider provider) : base(provider)
    {
    }

    public override CodeMapNodeType[] SupportedNodeTypes
    {
        get { return new CodeMapNodeType[] { CodeMapNodeType.Data, CodeMapNodeType.Method, CodeMapNodeType.Type }; }
    }

    public override string GetName(ICodeMapNode[] nodes)
    {
        return "Show Containing Type";
    }

    public override string ProgressOpName
    {
        get { return "Searching for containing type"; }
    }

    /// <summary>
    /// Each matching entry yields one container node. The inner break, after a match or a failed
    /// lookup, moves on to the next entry, so an entity listed under several entries gets several
    /// containers. Besides its Contains link to the selected node, each container is linked to
    /// those of its members that already have a node in the transaction. Members without a node are
    /// not created here.
    /// </summary>
    protected override ICodeMapNode[] BuildNodes(ICodeMapNode node, SourceFileManager manager, SourceFile file, uint entityId, EntityInfo info, ICodeMapTransaction tr, ICodeMapProgress progress)
    {
        if (info == null || info.Relations == null || info.Entities == null)
            return null;

        List<ICodeMapNode> result = new List<ICodeMapNode>();
        foreach (KeyValuePair<uint, EntityDetails> pair in info.Relations.Entries)
        {
            if (pair.Value.Items == null)
                continue;

            foreach (EntityDetails.EntityDetailItem child in pair.Value.Items)
            {
                if (child.Id != entityId)
                    continue;

                EntityInfo.Entity container;
                if (!info.Entities.TryGetValue(pair.Value.Id, out container))
                    break;

                MethodSignature signature = manager.GetSymbolInfo(file, container.Id, pair.Value.Id);
                if (signature.Id == null)
                    break;

                ICodeMapNode parent = CodeMapCommandProvider.GetOrCreateNode(tr, signature.ToSearchOptions(), CodeMapCommandProvider.ToNodeType(pair.Value.Kind), CppEngine2.Instance.Settings.CodeMap.StripScopeFromNodeNames);
                if (parent == null)
                    break;

                foreach (EntityDetails.EntityDetailItem member in pair.Value.Items)
                {
                    EntityInfo.Entity memberInfo;
                    if (info.Entities.TryGetValue(member.Id, out memberInfo))
                    {
                        ICodeMapNode memberNode = tr.FindNode(memberInfo.Id);
                        if (memberNode != null)
                            tr.CreateLinkIfMissing(parent, memberNode, CodeMapLinkType.Contains);
                    }
                }

                result.Add(parent);
                tr.CreateLinkIfMissing(parent, node, CodeMapLinkType.Contains);
                break;
            }
        }

        return result.ToArray();
    }
}

internal class AddToRealtimeWatchCommand : ReferenceCodeMapCommand
{
    public AddToRealtimeWatchCommand(CodeMapCommandProvider provider) : base(provider)
    {
    }

    /// <summary>
    /// Data and Method are offered only when sd1.p1.s1().e1() returns true; otherwise the list is
    /// empty.
    /// </summary>
    public override CodeMapNodeType[] SupportedNodeTypes
    {
        get
        {
            if (sd1.p1.s1().e1())
                return new CodeMapNodeType[] { CodeMapNodeType.Data, CodeMapNodeType.Method };
            return new CodeMapNodeType[0];
        }
    }

    public override string GetName(ICodeMapNode[] nodes)
    {
        return "Add to Real-time Watch";
    }

    public override string ProgressOpName
    {
        get { return "Adding to real-time watch"; }
    }

    /// <summary>
    /// An id missing from info.Entities throws an exception instead of returning. The request
    /// carries the entity's id and full name to sd1.p1.s1().v1, and null is returned because no
    /// nodes are added.
    /// </summary>
    protected override ICodeMapNode[] BuildNodes(ICodeMapNode node, SourceFileManager manager, SourceFile file, uint entityId, EntityInfo info, ICodeMapTransaction tr, ICodeMapProgress progress)
    {
        EntityInfo.Entity entity;
        if (!info.Entities.TryGetValue(entityId, out entity))
            throw new Exception("Failed to retireve entity name");

        sd1.p1.s1().v1(new RealtimeWatchRequest.ByClangID { ClangGlobalID = entity.Id, DemangledName = entity.GetFullName() });
        return null;
    }
}

internal class ShowTypeContentsCommand : ReferenceCodeMapCommand
{
    public ShowTypeContentsCommand(CodeMapCommandProvider provider) : base(provider)
    {
    }

    public override CodeMapNodeType[] SupportedNodeTypes
    {
        get { return new CodeMapNodeType[] { CodeMapNodeType.Type }; }
    }

    public override string GetName(ICodeMapNode[] nodes)
    {
        return "Show Type Contents";
    }

    public override string ProgressOpName
    {
        get { return "Searching for type contents"; }
    }

    /// <summary>
    /// Unlike the containing type command, this creates a node for each member. Members whose kind
    /// ToNodeType maps to Unknown get no node from GetOrCreateNode and are skipped.
    /// </summary>
    protected override ICodeMapNode[] BuildNodes(ICodeMapNode node, SourceFileManager manager, SourceFile file, uint entityId, EntityInfo info, ICodeMapTransaction tr, ICodeMapProgress progress)
    {
        if (info == null || info.Relations == null || info.Entities == null)
            return null;

        List<ICodeMapNode> result = new List<ICodeMapNode>();
        EntityDetails details;
        if (info.Relations.Entries.TryGetValue(entityId, out details) && details.Items != null)
        {
            foreach (EntityDetails.EntityDetailItem member in details.Items)
            {
                EntityInfo.Entity memberInfo;
                if (info.Entities.TryGetValue(member.Id, out memberInfo))
                {
                    SymbolUtilities.SearchOptions location = new SymbolUtilities.SearchOptions { Id = memberInfo.Id, Scope = memberInfo.Scope };
                    ICodeMapNode memberNode = CodeMapCommandProvider.GetOrCreateNode(tr, location, CodeMapCommandProvider.ToNodeType(member.Kind), CppEngine2.Instance.Settings.CodeMap.StripScopeFromNodeNames);
                    if (memberNode != null)
                    {
                        result.Add(memberNode);
                        tr.CreateLinkIfMissing(node, memberNode, CodeMapLinkType.Contains);
                    }
                }
            }
        }

        return result.ToArray();
    }
}

internal class CodeMapCommandProvider : CompletionSource
{
    private readonly Guid _ProviderId;
    internal readonly CppEngine2 package;

    private ICodeMapCommand[] _AllCommands;

    /// <summary>
    /// The on1 entries come in pairs, one for each direction of the same link type. Within a pair,
    /// the LanguageKind and the boolean argument change, and for ReferencesData the node types swap
    /// as well.
    /// </summary>
    public CodeMapCommandProvider(CppEngine2 engine)
    {
        _ProviderId = engine.Id;
        package = engine;
        _AllCommands = new ICodeMapCommand[]
        {
            new on1(this, CodeMapNodeType.Method, CodeMapNodeType.Method,
                LanguageKind.CallingFunction,
                CodeMapLinkType.Calls, false,
                "Show Called Functions", "Locating called functions"),
            new on1(this, CodeMapNodeType.Method, CodeMapNodeType.Method,
                LanguageKind.CalledFunction,
                CodeMapLinkType.Calls, true,
                "Show Functions Calling This", "Locating calling functions"),
            new on1(this, CodeMapNodeType.Method, CodeMapNodeType.Method, LanguageKind.OverridingFunction, CodeMapLinkType.Overrides, false, "Show Overridden Methods", "Locating overridden methods"),
            new on1(this, CodeMapNodeType.Method, CodeMapNodeType.Method, LanguageKind.OverriddenFunction, CodeMapLinkType.Overrides, true, "Show Methods Overriding This", "Locating overriding functions"),
            new on1(this, CodeMapNodeType.Type, CodeMapNodeType.Type, LanguageKind.BaseType, CodeMapLinkType.InheritsFrom, false, "Show Base Types", "Locating base types"),
            new on1(this, CodeMapNodeType.Type, CodeMapNodeType.Type, LanguageKind.ChildType, CodeMapLinkType.InheritsFrom, true, "Show Derived Types", "Locating derived types"),
            new on1(this, CodeMapNodeType.Method, CodeMapNodeType.Data, LanguageKind.UsedData, CodeMapLinkType.ReferencesData, false, "Show Referenced Data", "Locating referenced data"),
            new on1(this, CodeMapNodeType.Data, CodeMapNodeType.Method, LanguageKind.UsingFunction, CodeMapLinkType.ReferencesData, true, "Show Functions Referencing This", "Locating referencing functions"),
            new ShowContainingTypeCommand(this),
            new ShowTypeContentsCommand(this),
            new AddToRealtimeWatchCommand(this)
        };
    }

    /// <summary>
    /// Only the first node whose LanguageID matches the CppEngine2 GUID is handled. False means no
    /// node matched or no SourceFileManager back end is active. Navigation is posted to the UI
    /// thread, so true is returned before GoToDefinition runs.
    /// </summary>
    private bool OnGoTo(ICodeMapNode[] infos)
    {
        foreach (var node in infos)
        {
            if (node.LanguageID != typeof(CppEngine2).GUID)
                continue;

            var context = (object)package.projectManager.GetActiveBackEnd() as SourceFileManager;
            if (context == null)
                return false;

            var location = GetLocationInfo(node);

            // The search covers LanguageKind.AllReferences at the node's location, limited by the
            // back end's FindDefinitionScope setting.
            var search = new GlobalSymbolSearch(new GlobalSymbolSearch.SearchRequest()
            {
                options = location,
                language = LanguageKind.AllReferences
            },
            context,
            context.Backend.Settings.Indexing.Search.FindDefinitionScope,
            null);

            context.Backend.PostToUiThread(() =>
                {
                    // IsDefinition from GetLocationInfo selects Definition or Declaration as the
                    // reference kind passed along with the node's name.
                    MethodSignature signature = new MethodSignature()
                    {
                        Id = location.Id,
                        ReferenceKind = location.IsDefinition ? SymbolKind2.Definition : SymbolKind2.Declaration,
                        Name = node.Name
                    };
                    context.Backend.Bindings.GoToDefinition(context, search, signature);
                });

            return true;
        }

        return false;
    }

    CodeMapGoToHandler CompletionSource.j
    {
        get { return new CodeMapGoToHandler(OnGoTo); }
    }
    
    public ICodeMapCommand[] Commands
    {
        get { return _AllCommands; }
    }

    public Guid ProviderId
    {
        get { return _ProviderId; }
    }

    public int Priority
    {
        get { return 1792; }
    }

    /// <summary>
    /// bUseID is computed before the '???' check. A node marked '???' therefore comes back with
    /// IsDefinition true and c null, while an empty value gives IsDefinition false.
    /// </summary>
    public static SymbolUtilities.SearchOptions GetLocationInfo(ICodeMapNode node)
    {
        var id = node.IDForLocationSearches;
        var bUseID = !string.IsNullOrEmpty(id);
        if (id == "???")
            id = null;
        return new SymbolUtilities.SearchOptions { Id = node.UniqueID, c = id, IsDefinition = bUseID };
    }

    /// <summary>
    /// Call kinds are checked first through CallHierarchyTreeView.IsCallKind. Anything unmatched
    /// maps to Unknown, for which GetOrCreateNode returns null.
    /// </summary>
    internal static CodeMapNodeType ToNodeType(SymbolKind kind)
    {
        if (CallHierarchyTreeView.IsCallKind(kind))
            return CodeMapNodeType.Method;

        switch (kind)
        {
            case SymbolKind.Class:
            case SymbolKind.Typedef:
                return CodeMapNodeType.Type;
            case SymbolKind.Variable:
            case SymbolKind.Field:
            case SymbolKind.GlobalVariable:
                return CodeMapNodeType.Data;
            default:
                return CodeMapNodeType.Unknown;
        }
    }

    /// <summary>
    /// A node already in the transaction is returned unchanged, so its name, type and location id
    /// keep their first values. With UseNameForDisplayName, the visible name has its scope stripped
    /// and the full name goes to Description.
    /// </summary>
    internal static ICodeMapNode GetOrCreateNode(ICodeMapTransaction tr, SymbolUtilities.SearchOptions req, CodeMapNodeType type, bool UseNameForDisplayName)
    {
        if (type == CodeMapNodeType.Unknown)
            return null;

        var existing = tr.FindNode(req.Id);
        if (existing == null)
        {
            existing = tr.CreateNode(req.Id);
            if (UseNameForDisplayName)
            {
                existing.Name = EntityInfo.Entity.StripScope(req.GetName());
                existing.Description = req.GetName();
            }
            else
            {
                existing.Name = req.GetName();
            }

            existing.Type = type;
            // An empty c is stored as '???' so the field is non-empty. GetLocationInfo reads this
            // back as IsDefinition true with a null c.
            if (req.IsDefinition)
                existing.IDForLocationSearches = string.IsNullOrEmpty(req.c) ? "???" : req.c;
        }

        return existing;
    }

    public int Flags
    {
        get { return 32774; }
    }

    public bool ShowBackupCommand
    {
        get
        {
            return package.Settings.CodeMap.AlwaysShowBackupCommand;
        }
    }

    /// <summary>
    /// Method nodes request calls, overrides and data references, and Type nodes request base
    /// types. Other node types leave a as constructed.
    /// </summary>
    internal static SymbolUtilities.SourceFile ToNodeFlags(ICodeMapNode node)
    {
        var fields = GetLocationInfo(node);
        var result = new SymbolUtilities.SourceFile() { b = fields.IsDefinition, c = fields.Id };
        switch (node.Type)
        {
            case CodeMapNodeType.Method:
                result.a = FileIdentifier.Calls | FileIdentifier.Overrides | FileIdentifier.DataReferences;
                break;
            case CodeMapNodeType.Type:
                result.a = FileIdentifier.BaseTypes;
                break;
        }
        return result;
    }

    /// <summary>
    /// Each key's Column and Line index into nodes for the link's source and target. Keys with
    /// either index out of range, or with a FileId that ToLinkType maps to Unknown, are skipped.
    /// </summary>
    internal static void CreateLinks(ICodeMapTransaction tr, ICodeMapNode[] nodes, IEnumerable<GlobalSymbolSearch.SymbolKey> entities)
    {
        if (entities != null)
            foreach (var e in entities)
            {
                if (e.Column < 0 || e.Column >= nodes.Length)
                    continue;

                if (e.Line < 0 || e.Line >= nodes.Length)
                    continue;

                var link = ToLinkType(e.FileId);
                if (link != CodeMapLinkType.Unknown)
                    tr.CreateLinkIfMissing(nodes[e.Column], nodes[e.Line], link);
            }
    }

    /// <summary>
    /// Only single FileIdentifier values match, so a combined value such as Calls | Overrides maps
    /// to Unknown.
    /// </summary>
    internal static CodeMapLinkType ToLinkType(FileIdentifier kind)
    {
        switch (kind)
        {
            case FileIdentifier.Calls:
                return CodeMapLinkType.Calls;
            case FileIdentifier.Overrides:
                return CodeMapLinkType.Overrides;
            case FileIdentifier.BaseTypes:
                return CodeMapLinkType.InheritsFrom;
            case FileIdentifier.DataReferences:
                return CodeMapLinkType.ReferencesData;
        }
        return CodeMapLinkType.Unknown;
    }
}
