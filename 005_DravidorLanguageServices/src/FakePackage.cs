/*
 * Exposes the shell Package's protected Initialize through an internal method callable within the
 * assembly.
 */
using Microsoft.VisualStudio.Shell;

namespace Dravidor.LanguageServices
{
    public class FakePackage: Microsoft.VisualStudio.Shell.Package
    {
        internal void Initialize()
        {
            base.Initialize();
        }
    }
}
