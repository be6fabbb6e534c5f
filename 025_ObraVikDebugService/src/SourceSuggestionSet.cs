/*
 * Adapts the language service's smart tag interfaces to Visual Studio suggested actions.
 * SmartTagActionSet wraps each action of an IUniversalSmartTag in a SmartTagAction. SmartTagAction
 * forwards its display text and invocation to the wrapped action, and offers no nested sets, icon,
 * preview content or telemetry id.
 */
using Microsoft.VisualStudio.Language.Intellisense;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.VisualStudio.Imaging.Interop;
using Microsoft.VisualStudio.Utilities;
using Dravidor.LanguageServices.Interfaces;

class SmartTagActionSet : SuggestedActionSet
{
	public IUniversalSmartTag smartTag;

	public SmartTagActionSet(IUniversalSmartTag smartTag) : base(FilterInvalidActions(smartTag.Actions), SuggestedActionSetPriority.None)
	{
		this.smartTag = smartTag;
	}

	static IEnumerable<ISuggestedAction> FilterInvalidActions(IEnumerable<IUniversalSmartTagAction> actions)
	{
		// Every action is wrapped with no filtering. Because this is an iterator, the wrapping
		// only happens when the sequence is enumerated.
		foreach (var a in actions)
		{
			yield return new SmartTagAction(a);
		}
	}
}

class SmartTagAction : ISuggestedAction, ITelemetryIdProvider<Guid>
{
	IUniversalSmartTagAction m_Action;

	public SmartTagAction(IUniversalSmartTagAction action)
	{
		m_Action = action;
	}

	public string DisplayText => m_Action.Text;
	public bool HasActionSets => false;
	public bool HasPreview => true;
	public string IconAutomationText => null;
	public ImageMoniker IconMoniker => default(ImageMoniker);
	public string InputGestureText => null;
	public void Dispose()
	{ }

	public async Task<IEnumerable<SuggestedActionSet>> GetActionSetsAsync(CancellationToken cancellationToken)
	{
		return new SuggestedActionSet[0];
	}

	public async Task<object> GetPreviewAsync(CancellationToken cancellationToken)
	{
		return null;
	}

	public void Invoke(CancellationToken cancellationToken)
	{
		// Runs the wrapped action directly; the cancellation token is not passed on.
		m_Action.Invoke();
	}

	public bool TryGetTelemetryId(out Guid telemetryId)
	{
		telemetryId = Guid.Empty;
		return false;
	}
}
