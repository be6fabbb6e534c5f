/*
 * Quick action that declares a field or variable for a name used in an assignment. ExecuteAction
 * asks the file manager for a FieldStubDescription built from the expression span, the start
 * offset and the initializer span, then shows CreateStubForm over a FieldStubModel; cancelling
 * returns false. The model exposes the description's scopes, no child spans and only a fixed
 * signature, and emits the declaration text with just the suffix added.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

internal class CreateFieldStubAction : CreateFromUseAction
{
    public CreateFieldStubAction(UseAnalysis context, EditContext site)
        : base(context, site)
    {
    }

    public override string ToString()
    {
        return string.Format("Create field/variable stub for '{0}'", analysis.Name);
    }

    protected override bool ExecuteAction(DiagnosticsFile file, TextPoint position, ResolvedOffsets offsets)
    {
        // Spans are passed as a start plus a length, each length computed as end minus start from
        // the offsets that Execute resolved against the current file content.
        using (var dlg = new CreateStubForm(new FieldStubModel(editState.Editor.FileManager.BuildStubTemplate(editState.Editor.Unit, editState.Editor.FileName, offsets.ExpressionStart, offsets.ExpressionEnd - offsets.ExpressionStart, offsets.StartOffset, offsets.InitializerSpanStart, offsets.InitializerSpanEnd - offsets.InitializerSpanStart), offsets, editState.Editor), editState.Editor, offsets.StartOffset))
        {
            if (dlg.ShowDialog() != DialogResult.OK) return false;
        }
        return true;
    }

    private class FieldStubModel : ICodeMapSource
    {
        private FieldStubDescription description;
        private ResolvedOffsets offsets;
        private ParseContext context;
        private FunctionWriter writer;

        public FieldStubModel(FieldStubDescription description, ResolvedOffsets offsets, ParseContext context)
        {
            this.description = description;
            this.offsets = offsets;
            this.context = context;
            this.writer = new FunctionWriter(offsets.Analysis.Name, context.FileManager.Backend);
        }

        public StubDescription.Scope[] TokenSpans
        {
            get { return description.Scopes; }
        }

        public bool HasErrors
        {
            // Reports true whenever the description's flags lack Virtual.
            get { return (description.Flags & StubDescription.StubFlags.Virtual) == 0; }
        }

        public StubDescription.Argument[] ChildSpans
        {
            // A field declaration has no arguments, so the dialog receives an empty child list.
            get { return new StubDescription.Argument[0]; }
        }

        public StubModifiers Context
        {
            get { return (StubModifiers)(StubOptions.FixedSignature); }
        }

        public SourceText BuildResult(StubModifiers options, bool preview, string prefix, string suffix)
        {
            // Options, preview and prefix are not used; only the declaration and the suffix shape
            // the output.
            return writer.BuildMethodDeclaration(description.Declaration, suffix);
        }

        public KeyValuePair<string[], string[]> SplitQualifiedName(string[] lines, string scope, string prefix)
        {
            // No scope splitting: all lines go in the first part and the second part is null.
            return new KeyValuePair<string[], string[]>(lines, null);
        }
    }
}
