/*
 * Quick action that creates a function or method stub for an unresolved call. ExecuteAction asks
 * the file manager for a StubDescription using the expression span, the insert offset and the
 * start offset, wraps it in FunctionStubModel and shows CreateStubForm; cancelling returns false.
 * The model's Context derives from the stub flags which choices the dialog offers.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

internal class CreateFunctionStubAction : CreateFromUseAction
{
    private string text;
    /// <summary>
    /// The caption is supplied by Create, which formats it with the used name.
    /// </summary>
    public CreateFunctionStubAction(UseAnalysis context, EditContext site, string text) : base(context, site)
    {
        this.text = text;
    }

    public override string ToString() { return text; }

    protected override bool ExecuteAction(DiagnosticsFile file, TextPoint position, ResolvedOffsets offsets)
    {
        using (var dlg = new CreateStubForm(new FunctionStubModel(editState.Editor.FileManager.BuildFunctionStub(editState.Editor.Unit, editState.Editor.FileName, offsets.ExpressionStart, offsets.ExpressionEnd - offsets.ExpressionStart, offsets.InsertOffset, offsets.StartOffset), offsets, editState.Editor), editState.Editor, offsets.StartOffset))
            if (dlg.ShowDialog() != DialogResult.OK)
                return false;

        return true;
    }

    private class FunctionStubModel : ICodeMapSource
    {
        private StubDescription stub;
        private string name;
        private FunctionWriter writer;
        private ParseContext context;

        public FunctionStubModel(StubDescription stub, ResolvedOffsets offsets, ParseContext context)
        {
            name = offsets.Analysis.Name;
            this.stub = stub;
            this.writer = new FunctionWriter(name, context.FileManager.Backend);
            this.context = context;
        }

        public StubDescription.Scope[] TokenSpans { get { return stub.Scopes; } }
        public StubDescription.Argument[] ChildSpans { get { return stub.Arguments; } }
        /// <summary>
        /// Reports true whenever the stub flags lack Virtual.
        /// </summary>
        public bool HasErrors { get { return (stub.Flags & StubDescription.StubFlags.Virtual) == 0; } }

        public StubModifiers Context
        {
            get
            {
                // Exact match: flags that are Virtual and Pure and nothing else give a
                // declaration-only stub whose scope can be chosen.
                if (stub.Flags == (StubDescription.StubFlags.Virtual | StubDescription.StubFlags.Pure))
                    return (StubModifiers)(StubOptions.ScopeChoice | StubOptions.DeclarationOnly);
                // Any other flag set containing Virtual offers an access choice but no scope
                // choice, and writes a body.
                if ((stub.Flags & StubDescription.StubFlags.Virtual) != 0)
                    return (StubModifiers)(StubOptions.AccessChoice | StubOptions.WithBody);
                // Without Virtual, both scope and access can be chosen and a body is written.
                return (StubModifiers)(StubOptions.ScopeChoice | StubOptions.AccessChoice | StubOptions.WithBody);
            }
        }

        public SourceText BuildResult(StubModifiers options, bool preview, string prefix, string suffix)
        {
            // Uses the description's declaration and arguments with no layout, unlike the
            // constructor model.
            return writer.BuildFunction(options, stub.Declaration, stub.Arguments, true, prefix, suffix, null);
        }

        public KeyValuePair<string[], string[]> SplitQualifiedName(string[] lines, string scope, string prefix)
        {
            // Splits the definition lines using the used name, the given scope and prefix, and the
            // parse context's engine.
            return CodeFormatter.FormatDefinition(lines, name, scope, prefix, context.Engine, true);
        }
    }
}
