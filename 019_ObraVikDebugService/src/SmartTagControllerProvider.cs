/*
 * Attaches a controller to each editor view of content type "C/C++ (ObraVik)" so that a smart tag
 * session can be opened at the caret. The provider receives the smart tag broker through MEF and
 * hands it to every controller it creates. Calling TestSmartTags turns the caret position into a
 * tracking point on the view's data buffer and asks the broker to start a collapsed ephemeral
 * session there.
 */
using System.Collections.Generic;
using System.ComponentModel.Composition;
using Microsoft.VisualStudio.Language.Intellisense;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Classification;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text.Tagging;
using Microsoft.VisualStudio.Utilities;

namespace ObraVikDebugService
{
    #region Provider

    /// <summary>
    /// MEF export; the editor asks this provider for a controller on each view whose content type
    /// is "C/C++ (ObraVik)".
    /// </summary>
    [Export(typeof(IIntellisenseControllerProvider))]
    [Name("CppEngine Smart Tag IntellisenseController Provider")]
    [ContentType("C/C++ (ObraVik)")]
    internal class SmartTagControllerProvider : IIntellisenseControllerProvider
    {
        /// <summary>
        /// AllowDefault lets composition succeed and leaves this field null when no service
        /// provider export is available.
        /// </summary>
        [Import(AllowDefault=true)]
        public SVsServiceProvider serviceProvider;
        
        [Import]
        public ISmartTagBroker smartTagBroker;


        /// <summary>
        /// A new controller is created for every view; the subject buffers are not used.
        /// </summary>
        public IIntellisenseController TryCreateIntellisenseController(ITextView textView, IList<ITextBuffer> subjectBuffers)
        {
            var textBuffer = textView.TextBuffer;
            return new Controller(textView, smartTagBroker);
        }

        #region Controller

        private class Controller : IIntellisenseController
        {
            private ITextView textView;
            private ISmartTagBroker smartTagBroker;

            public Controller(ITextView textView, ISmartTagBroker smartTagBroker)
            {
                this.textView = textView;
                this.smartTagBroker = smartTagBroker;
            }

            public void ConnectSubjectBuffer(ITextBuffer subjectBuffer)
            {
            }

            public void Detach(ITextView textView)
            {
            }

            public void DisconnectSubjectBuffer(ITextBuffer subjectBuffer)
            {
            }

            public void TestSmartTags()
            {
                var smartTagType = SmartTagType.Ephemeral;
                // The data buffer snapshot is used so the trigger point refers to the underlying
                // document rather than the view's visual buffer.
                var snapshot = textView.TextViewModel.DataBuffer.CurrentSnapshot;

                // Maps the caret into that snapshot; if the caret cannot be mapped, no session is
                // started.
                var triggerPointCurrent = textView.Caret.Position.Point.GetPoint(snapshot, PositionAffinity.Successor);
                if (triggerPointCurrent == null)
                    return;

                // Positive tracking moves the point past text inserted exactly at it, so the tag
                // follows later edits.
                var triggerPoint = snapshot.CreateTrackingPoint(triggerPointCurrent.Value.Position, PointTrackingMode.Positive);

                var initialState = SmartTagState.Collapsed;

                TriggerSmartTagSession(smartTagType, triggerPoint, initialState);
            }

            private void TriggerSmartTagSession(SmartTagType smartTagType, ITrackingPoint triggerPoint, SmartTagState initialState)
            {
                var session = smartTagBroker.CreateSmartTagSession(textView, smartTagType, triggerPoint, initialState);
                session.Start();
            }
        }

        #endregion
    }

    #endregion
}
