/*
 * Supplies Visual Studio light-bulb suggested actions for buffers of the ObraVik C/C++ content
 * type. The exported provider checks the content type and delegates to the factory. The factory
 * gets a SmartTagBackend from SmartTagBackend.GetOrCreate, wraps it in a SmartTagSource, and
 * passes the backend to any IUniversalSmartTagBackendClient stored in the buffer's properties. The
 * source answers editor queries by asking the backend for tags in the requested span. It also
 * relays the backend's SpanChanged event as SuggestedActionsChanged so the editor asks again.
 * Failures are logged, and at the provider level they yield no source.
 */
using System;
using System.ComponentModel.Composition;
using Microsoft.VisualStudio.Language.Intellisense;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Utilities;
using Dravidor.LanguageServices.Interfaces;
using System.Linq;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

[Export(typeof(ISuggestedActionsSourceProvider))]
[ContentType("text")]
[Name("Dravidor suggested action provider")]
public class SmartTagSourceProvider : ISuggestedActionsSourceProvider
{
	public ISuggestedActionsSource CreateSuggestedActionsSource(ITextView textView, ITextBuffer textBuffer)
	{
		try
		{
			// Suggested actions are offered only for the ObraVik C/C++ content type; creation
			// failures are logged and yield no source.
			if (textBuffer.ContentType.TypeName != "C/C++ (ObraVik)")
			{
				DiagnosticLog.Instance.Log("Not a CppEngine source. Skipping SuggestedActionsSource creation");
				return null;
			}

			DiagnosticLog.Instance.Log($"Creating a SuggestedActionsSource for {SmartTagSourceFactory.TryGetFilePath(textBuffer)}...");
			return SmartTagSourceFactory.Create(textView, textBuffer) as ISuggestedActionsSource;
		}
		catch(Exception ex)
		{
			DiagnosticLog.Instance.LogException(ex, "Failed to create a SuggestedActionsSource");
			return null;
		}
	}
}

class SmartTagSourceFactory
{
	/// <summary>
	/// Looks for the ITextDocument stored in the buffer's properties and returns its path, which
	/// only feeds log messages here. An absent document or any exception gives "(unknown file)".
	/// </summary>
	public static string TryGetFilePath(ITextBuffer textBuffer)
	{
		try
		{
			ITextDocument document;
			if (textBuffer.Properties.TryGetProperty(typeof(ITextDocument), out document))
				return document.FilePath;
		}
		catch
		{
		}

		return "(unknown file)";
	}

	public static object Create(ITextView textView, ITextBuffer textBuffer)
	{
		var backend = SmartTagBackend.GetOrCreate(textView, textBuffer);
		DiagnosticLog.Instance.Log($"Creating a SuggestedActionsProvider for {TryGetFilePath(textBuffer)}...");
		// The source is built before the client lookup, so it is still returned when no client is
		// registered or when notifying the client throws. Only the OnBackendAvailable callback is
		// lost in those cases.
		var result = new SmartTagSource(backend);
		try
		{
			// Checked first because GetProperty on a missing key throws rather than returning
			// null.
			if (textBuffer.Properties.ContainsProperty(typeof(IUniversalSmartTagBackendClient)))
			{
				var client = textBuffer.Properties.GetProperty<IUniversalSmartTagBackendClient>(typeof(IUniversalSmartTagBackendClient));
				DiagnosticLog.Instance.Log("Backend client " + (client == null ? "missing" : "found"));
				if (client != null)
					client.OnBackendAvailable(backend);
			}
			else
			{
				DiagnosticLog.Instance.Log("No backend client found. Could not create the SuggestedActionsProvider");
			}
		}
		catch (Exception ex)
		{
			DiagnosticLog.Instance.LogException(ex, "Failed to create a SuggestedActionsProvider");
		}

		return result;
	}
}

class SmartTagSource : ISuggestedActionsSource, ITelemetryIdProvider<Guid>
{
	readonly SmartTagBackend m_Source;

	public SmartTagSource(SmartTagBackend source)
	{
		m_Source = source;
		// The backend's change notifications are forwarded so the light bulb is refreshed when
		// tracked spans change.
		source.SpanChanged += OnSourceDataChanged;
	}

	void OnSourceDataChanged(object sender, EventArgs args)
	{
		SuggestedActionsChanged?.Invoke(sender, args);
	}

	public void Dispose()
	{ }


	public IEnumerable<SuggestedActionSet> GetSuggestedActions(ISuggestedActionCategorySet requestedActionCategories, SnapshotSpan range, CancellationToken cancellationToken)
	{
		// Each tag found for the range turns itself into an action set against the range's
		// snapshot. ToArray runs the query once, before returning.
		return m_Source.FindTagsForSpan(range).Select(t => t.CreateSnapshotTag(range.Snapshot)).ToArray();
	}

	public async Task<bool> HasSuggestedActionsAsync(ISuggestedActionCategorySet requestedActionCategories, SnapshotSpan range, CancellationToken cancellationToken)
	{
		// Uses the same backend query as GetSuggestedActions, but only whether any tag exists
		// matters. With no await inside, the task completes synchronously.
		return m_Source.FindTagsForSpan(range).Count > 0;
	}

	public bool TryGetTelemetryId(out Guid telemetryId)
	{
		// No telemetry id is offered, so the method reports false with an empty Guid.
		telemetryId = Guid.Empty;
		return false;
	}

	public event EventHandler<EventArgs> SuggestedActionsChanged;
}
