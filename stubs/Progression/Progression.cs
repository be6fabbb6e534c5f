// Stand-in for Visual Studio's Code Map API (Microsoft.VisualStudio.Progression: the graph documents of the
// architecture tools), which no package registry serves: the graph-document manager and its panes, their events, the
// Open action's handlers, the pane's info bar, and the code schema's categories and DGML properties that the C/C++ Code
// Map provider (024 CodeMapProvider, CodeMapWindow, CodeMapTransaction, CodeMapNode) uses. Only the members it calls.
// Visual Studio's Code Map, a host, creates the manager and the panes and runs the Open action; it is not rebuilt. The
// graphs are the served GraphModel package's, and the categories and properties are its schemas' or registered there.
using System;
using System.Collections.Generic;
using Microsoft.VisualStudio.GraphModel;
using Microsoft.VisualStudio.GraphModel.Schemas;

namespace Microsoft.VisualStudio.Progression
{
    /// <summary>The window of a Code Map document: its graph, the graph objects selected in it, its layout. Its
    /// services include the pane's IMenuCommandService.</summary>
    public interface IGraphDocumentWindowPane : IServiceProvider
    {
        Graph Graph { get; }
        IEnumerable<GraphObject> Selection { get; }
        void Show();
        void BeginIgnoreLayoutChanges();
        void EndIgnoreLayoutChanges();
    }

    /// <summary>The graph control of a pane, which shows a message bar above the graph.</summary>
    public interface IGraphControl
    {
        void ShowInfoBar(StandardInfoBar infoBar);
    }

    /// <summary>A message bar with a text.</summary>
    public class StandardInfoBar
    {
        public StandardInfoBar(string text)
        {
            Text = text;
        }

        public string Text { get; private set; }
    }

    /// <summary>Told when Code Map opens or closes a document window.</summary>
    public interface IGraphDocumentNotify
    {
        void OnGraphDocumentCreated(IGraphDocumentWindowPane pane);
        void OnGraphDocumentClosed(IGraphDocumentWindowPane pane);
    }

    /// <summary>Code Map's service: its open document windows, and new DGML documents.</summary>
    public interface IGraphDocumentManager
    {
        IGraphDocumentWindowPane MostRecentlyActivated { get; }
        IEnumerable<IGraphDocumentWindowPane> Windows { get; }
        IGraphDocumentWindowPane CreateNewDgmlDocument(string fileName);
        void AdviseGraphDocumentEvents(IGraphDocumentNotify notify);
    }

    /// <summary>The nodes that an action runs on; each handler marks the nodes it handled.</summary>
    public class ActionContext
    {
        readonly List<GraphNode> _Handled = new List<GraphNode>();

        public ActionContext(IEnumerable<GraphNode> inputNodes)
        {
            InputNodes = inputNodes;
        }

        public IEnumerable<GraphNode> InputNodes { get; private set; }

        public IEnumerable<GraphNode> HandledNodes
        {
            get { return _Handled; }
        }

        public void AddHandled(GraphNode node)
        {
            _Handled.Add(node);
        }
    }

    public delegate void ActionHandler(ActionContext context);

    /// <summary>An action on graph nodes and the handlers that Code Map runs for it.</summary>
    public class GraphAction
    {
        public readonly List<ActionHandler> ActionHandlers = new List<ActionHandler>();
    }

    public static class Actions
    {
        /// <summary>Opening a node (going to what it stands for).</summary>
        public static readonly GraphAction Open = new GraphAction();
    }

    /// <summary>The code schema's node and link categories, as GraphModel's code schema holds them.</summary>
    public static class CodeSchema
    {
        public static class NodeCategories
        {
            public static GraphCategory Method { get { return CodeNodeCategories.Method; } }
            public static GraphCategory Field { get { return CodeNodeCategories.Field; } }
            public static GraphCategory Class { get { return CodeNodeCategories.Class; } }
        }

        public static class LinkCategories
        {
            public static GraphCategory Calls { get { return CodeLinkCategories.Calls; } }
            public static GraphCategory Contains { get { return CodeLinkCategories.Contains; } }
            public static GraphCategory InheritsFrom { get { return CodeLinkCategories.InheritsFrom; } }
            public static GraphCategory Implements { get { return CodeLinkCategories.Implements; } }
            /// <summary>A method reads or writes a field.</summary>
            public static readonly GraphCategory FieldReference = GraphModel.Schemas.CodeSchema.Schema.Categories.AddNewCategory("FieldReference");
        }
    }

    /// <summary>The DGML properties of a node: its label (GraphModel's), description, language and query path.</summary>
    public static class DgmlProperties
    {
        public static GraphProperty Label { get { return GraphCommonSchema.Label; } }
        public static readonly GraphProperty Description = DgmlCommonSchema.Schema.Properties.AddNewProperty("Description", typeof(string));
        public static readonly GraphProperty Language = DgmlCommonSchema.Schema.Properties.AddNewProperty("Language", typeof(string));
        public static readonly GraphProperty QueryPath = DgmlCommonSchema.Schema.Properties.AddNewProperty("QueryPath", typeof(string));
    }
}
