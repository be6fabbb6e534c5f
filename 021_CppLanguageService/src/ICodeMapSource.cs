/*
 * Declares a source that exposes scope and argument span arrays, an error flag and a modifiers
 * context, with methods to split a qualified name and build a source-text result.
 */
using Microsoft.VisualStudio.TextManager.Interop;
using System.CodeDom;
using System.Collections.Generic;

internal interface ICodeMapSource
{        
    KeyValuePair<string[], string[]> SplitQualifiedName(string[] beforeLinqOps, string lastToken, string lambdaExpression);

    StubDescription.Scope[] TokenSpans { get; }

    StubDescription.Argument[] ChildSpans { get; }

    bool HasErrors { get; }

    StubModifiers Context { get; }

    SourceText BuildResult(StubModifiers parameters, bool retryOnOutOfSync, string name, string signature);
}
