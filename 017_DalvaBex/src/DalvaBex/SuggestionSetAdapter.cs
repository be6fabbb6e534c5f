/*
 * Turns one backend smart tag into an editor action set that holds one adapter per action of the
 * tag, and keeps the tag itself in WrappedTag.
 */
using System.Collections.Generic;
using Microsoft.VisualStudio.Language.Intellisense;

namespace DalvaBex
{
    class SuggestionSetAdapter : SuggestedActionSet
    {
        public Dravidor.LanguageServices.Interfaces.IUniversalSmartTag WrappedTag;
        
        public SuggestionSetAdapter(Dravidor.LanguageServices.Interfaces.IUniversalSmartTag tag) : base(BuildActionAdapters(tag.Actions))
        {
            WrappedTag = tag;
        }

        /// <summary>
        /// An iterator, so the adapters are created only as the sequence is enumerated.
        /// </summary>
        private static IEnumerable<ISuggestedAction> BuildActionAdapters(IEnumerable<Dravidor.LanguageServices.Interfaces.IUniversalSmartTagAction> actions)
        {
            foreach (var a in actions)
                yield return new SuggestedActionAdapter(a);
        }
    }
}
