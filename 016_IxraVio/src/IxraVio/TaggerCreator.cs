/*
 * Builds a smart-tag tagger for a view and buffer and registers it in the buffer's property bag as
 * the IUniversalSmartTagBackend. A client already stored there under
 * IUniversalSmartTagBackendClient is then handed the new backend.
 */
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Tagging;
using Dravidor.LanguageServices.Interfaces;

namespace IxraVio
{
    class TaggerCreator
    {
        public static object DoCreateTagger(ITextView textView, ITextBuffer buffer)
        {
            var smartTagger = new ValdaVan.SmartTagger(textView, buffer);
            if (buffer.Properties.ContainsProperty(typeof(IUniversalSmartTagBackend)))
            {
                var oldBackend = buffer.Properties.GetProperty(typeof(IUniversalSmartTagBackend));
                var oldAssembly = oldBackend?.GetType()?.Assembly;
                // A backend registered by this same assembly is replaced, but one from any other
                // assembly is left in place and null is returned.
                if (oldAssembly != null && oldAssembly != System.Reflection.Assembly.GetExecutingAssembly())
                    return null;

                buffer.Properties.RemoveProperty(typeof(IUniversalSmartTagBackend));
            }

            buffer.Properties.AddProperty(typeof(IUniversalSmartTagBackend), smartTagger);
            // Errors from notifying the client are swallowed, so the tagger stays registered and
            // is still returned.
            try
            {
                if (buffer.Properties.ContainsProperty(typeof(IUniversalSmartTagBackendClient)))
                {
                    var client = buffer.Properties.GetProperty<IUniversalSmartTagBackendClient>(typeof(IUniversalSmartTagBackendClient));
                    if (client != null)
                        client.OnBackendAvailable(smartTagger);
                }
            }
            catch
            {
            }
            return smartTagger;
        }
    }
}
