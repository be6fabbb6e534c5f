/*
 * Offers a quick action that writes a constructor stub for the class named at an unresolved use,
 * plus a follow-up variant that also initializes fields. ExecuteAction asks the file manager for
 * an InitializerSource at the resolved insert offset, wraps it in ConstructorStubModel and shows
 * CreateStubForm over it. The fields variant first shows BuildInitializerListForm and stores the
 * chosen layout in the model before the stub form opens. Cancelling either dialog makes the action
 * return false.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

internal class CreateConstructorStubAction : CreateFromUseAction
{
    /// <summary>
    /// Caption returned by ToString; the follow-up instance overwrites it through the object
    /// initializer.
    /// </summary>
    private string text;
    /// <summary>
    /// Variant with withFields set, exposed through FollowUpAction; null when the constructor was
    /// told not to create one.
    /// </summary>
    private CreateConstructorStubAction followUp;
    private bool withFields;

    public CreateConstructorStubAction(UseAnalysis context, EditContext site, bool createFollowUp = true)
        : base(context, site)
    {
        text = string.Format("Create constructor stub for '{0}'", context.Name);
        // The follow-up is built with createFollowUp false, so the chain stops after one level.
        if (createFollowUp)
            followUp = new CreateConstructorStubAction(context, site, false) { withFields = true, text = string.Format("Create constructor and fields for '{0}'", context.Name) };
    }

    public override string ToString()
    {
        return text;
    }

    public override CreateFromUseAction FollowUpAction
    {
        get { return followUp; }
    }

    protected override bool ExecuteAction(DiagnosticsFile file, TextPoint position, ResolvedOffsets offsets)
    {
        InitializerSource source = editState.Editor.FileManager.BuildMethodStub(editState.Editor.Unit, editState.Editor.FileName, offsets.InsertOffset);
        // An empty full name leaves no class to construct; the exception propagates to the caller
        // of Execute.
        if (string.IsNullOrEmpty(source.TargetClass.FullName)) throw new Exception("Cannot determine the constructed class");
        var model = new ConstructorStubModel(source, offsets, editState.Editor);
        if (withFields)
        {
            // Proposed parameter names for every field are passed in so the user can choose which
            // fields the constructor initializes.
            using (var listDlg = new BuildInitializerListForm(source, editState.Editor, model.formatter.GenerateParameterNames(source.Fields)))
            {
                if (listDlg.ShowDialog() != DialogResult.OK) return false;
                // The layout must reach the model before CreateStubForm opens, because BuildResult
                // reads it; for the plain action it stays null.
                model.SetFormatOptions(listDlg.Result);
            }
        }
        using (var dlg = new CreateStubForm(model, editState.Editor, offsets.StartOffset))
        {
            if (dlg.ShowDialog() != DialogResult.OK) return false;
        }
        return true;
    }

    /// <summary>
    /// Adapts an InitializerSource to ICodeMapSource for CreateStubForm: the target class is the
    /// single token span and its fields are the child spans.
    /// </summary>
    private class ConstructorStubModel : ICodeMapSource
    {
        private InitializerSource source;
        public readonly FunctionWriter formatter;
        private ParseContext context;
        private FunctionWriter.Layout layout;

        public ConstructorStubModel(InitializerSource source, ResolvedOffsets offsets, ParseContext context)
        {
            this.source = source;
            formatter = new FunctionWriter(source.TargetClass.Name, context.FileManager.Backend);
            this.context = context;
        }

        public StubDescription.Scope[] TokenSpans
        {
            get { return new StubDescription.Scope[] { source.TargetClass }; }
        }

        public StubDescription.Argument[] ChildSpans
        {
            get { return source.Fields; }
        }

        public bool HasErrors
        {
            get { return false; }
        }

        public StubModifiers Context
        {
            get { return (StubModifiers)(StubOptions.FixedSignature); }
        }

        public SourceText BuildResult(StubModifiers options, bool preview, string prefix, string suffix)
        {
            // Passes null for the declaration and the fields as arguments, relying on the class
            // name given to the writer at construction and the layout set by SetFormatOptions.
            return formatter.BuildFunction(options, null, source.Fields, true, prefix, suffix, layout);
        }

        KeyValuePair<string[], string[]> ICodeMapSource.SplitQualifiedName(string[] lines, string scope, string prefix)
        {
            return CodeFormatter.FormatDefinition(lines, source.TargetClass.Name, scope, prefix, context.Engine, true);
        }

        internal void SetFormatOptions(FunctionWriter.Layout layout)
        {
            this.layout = layout;
        }
    }
}
