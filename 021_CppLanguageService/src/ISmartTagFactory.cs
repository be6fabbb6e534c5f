/*
 * Declares a disposable smart-tag source that builds tags from a completion and edit context,
 * reports an outcome, and tests whether a text position is supported.
 */
using Microsoft.VisualStudio.TextManager.Interop;
using Microsoft.VisualStudio.Shell.Interop;
using Dravidor.LanguageServices.Interfaces;
using System;
using EnvDTE;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;

internal interface ISmartTagFactory : ISmartTagSource, IUniversalSmartTag, IDisposable
{
    ApplyResult CreateSmartTags(CompletionContext ss,EditContext point,out ApplyOutcome outcome);

    bool IsSupported(TextPoint tagPosition);
}
