/*
 * Builds a language service wrapper around a raw service. It constructs the implementation, reads
 * an optional registry setting, sites the service and then runs post-siting initialization,
 * returning null if any of these steps throws.
 */
using System;
using System.Runtime.InteropServices;
using Dravidor.LanguageServices.Interfaces;
using System.ComponentModel.Design;
using Microsoft.VisualStudio.TextManager.Interop;
using System.Windows.Forms;
using System.Diagnostics;
using Microsoft.Win32;

namespace Dravidor.LanguageServices
{
	public class LanguageServiceFactory : ILanguageServiceWrapperFactory
	{
        /// <summary>
        /// Values matched against the integer stored under PackageSiteWorkaroundMode in the
        /// settings key.
        /// </summary>
        private enum PackageSiteWorkaroundMode
        {
            Disabled = 0,
            Enabled = 1,
            Conditional = 2,
        }

		public ILanguageServiceWrapper CreateVsLanguageService(IServiceContainer site, ILanguageService rawService, Guid smartTagCommandSet)
		{
			try
			{
				LanguageServiceImpl service = new LanguageServiceImpl(rawService, smartTagCommandSet);

                // Registry access has its own try, so a missing key or a failed read does not stop
                // the service from being sited.
                try
                {
                    using (RegistryKey Key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Dravidor\ObraVik\Settings"))
                    {
                        if (Key != null)
                        {
                            object v = Key.GetValue("PackageSiteWorkaroundMode");
                            // Only an integer value is cast to the mode; values of other types are
                            // ignored.
                            if (v is int)
                            {
                                PackageSiteWorkaroundMode mode = (PackageSiteWorkaroundMode)(int)v;
                            }
                        }
                    }
                }
                catch
                {
                }

                // Post-siting initialization runs only after SetSite has supplied the service
                // container.
                service.SetSite(site);
                service.PerformPostSetSiteInitialization();
				return service;
			}
			catch (Exception ex)
			{
				// Any exception during construction or siting yields null rather than propagating,
				// so callers must check the result.
				return null;
			}
		}
	}
}
