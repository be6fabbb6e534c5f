/*
 * Declares a disposable smart-tag source that resolves tags for an edit context, returning a
 * result plus an outcome and a flag named noComments.
 */
using EnvDTE;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.TextManager.Interop;
using Microsoft.VisualStudio.Shell.Interop;
using Dravidor.LanguageServices.Interfaces;
using System;
using Microsoft.VisualStudio.Shell;

internal interface ISmartTagResolver : ISmartTagSource, IUniversalSmartTag, IDisposable
{
    ApplyResult ResolveSmartTags(EditContext info, out ApplyOutcome initialPoint, out bool noComments);
}
