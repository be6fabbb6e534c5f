/*
 * Registers an IOleComponent with the OLE component manager to receive idle time, and on each idle
 * call runs OnIdle on every registered language service. RegisterService adds a service to the
 * package's service container and to a dictionary keyed by its host type. FDoIdle snapshots that
 * dictionary under a lock and calls each entry. Dispose revokes the component registration.
 * PackageGuids holds fixed identifiers used for registration.
 */
using System;

using System.Runtime;
using System.Runtime.InteropServices;
using System.ComponentModel.Design;

using Microsoft.Win32;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using System.Collections.Generic;

static class PackageGuids
{
    public const string OptionsPageGuid = "79223681-8295-42dc-998c-8ccd3a756eaa";
    public const string DebugEngineGuid = "1704b2f9-a55f-4908-8b3b-a2070abf9cf4";
    public const string PortSupplierGuid = "24892767-7D59-453F-81A3-8839FF9D3E7C";
    /// <summary>
    /// A Guid value for code that needs a Guid rather than a const string.
    /// </summary>
    public static readonly Guid DebugEngineGuidValue = new Guid("1704b2f9-a55f-4908-8b3b-a2070abf9cf4"); //Same GUID as DebugEngineGuid
}

class ComponentHost
       : IOleComponent, IDisposable
{
    uint m_ComponentID;
    IOleComponentManager m_MgrService;
    public void OnLoseActivation() { }

    public void OnAppActivate(int fActive, uint dwOtherThreadID) { }
    public void OnActivationChange(IOleComponent pIOleComponent, int fSameComponent, OLECRINFO[] pcrinfo, int fHostIsActivating, OLECHOSTINFO[] pchostinfo, uint dwReserved)
    { }
    public void OnEnterState(uint uStateID, int fEnter) { }
    public IntPtr HwndGetWindow(uint dwWhich, uint dwReserved)
    {
        return IntPtr.Zero;
    }
    /// <summary>
    /// Copying the values under the lock lets RegisterService add entries while OnIdle calls run
    /// outside the lock. Bit 0 of grfidlef is passed to OnIdle as a bool. The method always returns
    /// 0.
    /// </summary>
    public int FDoIdle(uint grfidlef)
    {
        List<LanguageServiceBase> tasks;
        lock (m_Tasks)
        {
            tasks = new List<LanguageServiceBase>(m_Tasks.Values);
        }

        if (tasks.Count == 0)
            return 0;

        foreach (LanguageServiceBase task in tasks)
        {
            try
            {
                task.OnIdle((grfidlef & 1) != 0);
            }
            catch (Exception ex)
            {
                // Only the first exception in the component's lifetime is logged and later ones
                // are swallowed; every remaining service still gets its call.
                if (!_FailedLogged)
                {
                    _FailedLogged = true;
                    ErrorReporter.LogException(ex);
                }
            }
        }
        return 0;
    }

    private bool _FailedLogged;

    public int FPreTranslateMessage(MSG[] pMsg)
    { return 0; }
    public int FQueryTerminate(int fPromptUser)
    { return 1;	/*Yes we can */}

    public int FReserved1(uint dwReserved, uint message, IntPtr wParam, IntPtr lParam)
    { return 1; }

    public int FContinueMessageLoop(uint uReason, IntPtr pvLoopData, MSG[] pMsgPeeked)
    {
        return 1;
    }

    public void Terminate()
    {
    }

    public ComponentHost(IOleComponentManager mgrService, IServiceContainer serviceContainer)
    {
        m_MgrService = mgrService;
        m_ServiceContainer = serviceContainer;

        OLECRINFO[] crinfo = new OLECRINFO[1];
        crinfo[0].cbSize = (uint)Marshal.SizeOf(typeof(OLECRINFO));
        // Asks for both idle and periodic idle callbacks, with a 1000 ms interval.
        crinfo[0].grfcrf = (uint)_OLECRF.olecrfNeedIdleTime | (uint)_OLECRF.olecrfNeedPeriodicIdleTime;
        crinfo[0].grfcadvf = (uint)(_OLECADVF.olecadvfModal | _OLECADVF.olecadvfRedrawOff | _OLECADVF.olecadvfWarningsOff);
        crinfo[0].uIdleTimeInterval = 1000;
        // The returned ID is kept so Dispose can revoke the registration.
        mgrService.FRegisterComponent(this, crinfo, out m_ComponentID);
    }

    public void RegisterService(LanguageServiceBase viaService)
    {
        // Keyed by the language's type, so registering a second service with the same language
        // type replaces the first in the idle list; AddService with that type again may throw.
        m_ServiceContainer.AddService(viaService.Host.GetType(), viaService, true);
        // Locked because FDoIdle copies this dictionary on the idle path.
        lock (m_Tasks)
        {
            m_Tasks[viaService.Host.GetType()] = viaService;
        }
    }

    public void Dispose()
    {
        // Zeroing the ID after revoking makes a second Dispose do nothing.
        if (m_ComponentID != 0 && m_MgrService != null)
        {
            m_MgrService.FRevokeComponent(m_ComponentID);
            m_ComponentID = 0;
        }
    }

    private Dictionary<Type, LanguageServiceBase> m_Tasks = new Dictionary<Type, LanguageServiceBase>();
    readonly IServiceContainer m_ServiceContainer;
}
