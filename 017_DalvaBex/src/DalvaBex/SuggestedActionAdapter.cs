/*
 * Wraps one backend smart-tag action as an editor light-bulb action. The label comes from the
 * action's text, and invoking it calls the action's Invoke without passing on the cancellation
 * token. No nested action sets, icon, gesture text or telemetry id are offered, and preview is
 * reported as available but resolves to null.
 */
using Microsoft.VisualStudio.Imaging.Interop;
using Microsoft.VisualStudio.Language.Intellisense;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace DalvaBex
{
    class SuggestedActionAdapter : ISuggestedAction
    {
        private Dravidor.LanguageServices.Interfaces.IUniversalSmartTagAction _Action;

        public SuggestedActionAdapter(Dravidor.LanguageServices.Interfaces.IUniversalSmartTagAction action)
        {
            _Action = action;
        }

        public string DisplayText => _Action.Text;

        public bool HasActionSets => false;

        public bool HasPreview => true;

        public string IconAutomationText => null;

        /// <summary>
        /// A default-constructed moniker, with an empty Guid and a zero Id, stands for no icon.
        /// </summary>
        public ImageMoniker IconMoniker => new ImageMoniker();

        public string InputGestureText => null;

        public void Dispose()
        {
        }

        public async Task<IEnumerable<SuggestedActionSet>> GetActionSetsAsync(CancellationToken cancellationToken) => new SuggestedActionSet[0];
        public async Task<object> GetPreviewAsync(CancellationToken cancellationToken) => null;

        public void Invoke(CancellationToken cancellationToken)
        {
            _Action.Invoke();
        }

        public bool TryGetTelemetryId(out Guid telemetryId)
        {
            telemetryId = Guid.Empty;
            return false;
        }
    }
}
