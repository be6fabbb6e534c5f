using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using EnvDTE;
using EnvDTE80;

/// <summary>
/// COM message filter that tells incoming EnvDTE.Debugger calls to retry later while DebugProcess.CommandsInProgress
/// is nonzero. All other calls go to the previous filter, or are accepted when there is none.
/// </summary>
internal class MessageFilterRegistration : IDisposable, IComCallFilter
{
    private readonly IComCallFilter _PreviousFilter;
    private bool _Disposed;

    private const int ServerCallIsHandled = 0;
    private const int ServerCallRejected = 1;
    private const int ServerCallRetryLater = 2;
    private const int PendingMsgCancelCall = 0;
    private const int PendingMsgWaitNoProcess = 1;
    private const int PendingMsgWaitDefProcess = 2;

    [DllImport("ole32", EntryPoint = "CoRegisterMessageFilter")]
    private static extern int CoRegisterMessageFilter(IComCallFilter newFilter, out IComCallFilter oldFilter);

    private Dictionary<Guid, string> _InterfaceNames = new Dictionary<Guid, string>();

    public MessageFilterRegistration()
    {
        // Reading the WinForms thread context's ComponentManager through reflection makes WinForms
        // set up its component manager before this filter is registered.
        Type threadContextType = typeof(Application).Assembly.GetType("System.Windows.Forms.Application+ThreadContext");
        PropertyInfo componentManagerProperty = threadContextType.GetProperty("ComponentManager", BindingFlags.Instance | BindingFlags.NonPublic);
        object threadContext = threadContextType.GetMethod("FromCurrent", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, new object[0]);
        componentManagerProperty.GetValue(threadContext, new object[0]);

        int hr = CoRegisterMessageFilter(this, out _PreviousFilter);
        // When no previous filter existed, registration is undone at once. From then on only
        // OnIncomingCall's logic applies when the filter is invoked directly.
        if (_PreviousFilter == null && hr >= 0)
        {
            IComCallFilter unused;
            CoRegisterMessageFilter(null, out unused);
        }

        // Collects names of the public DTE interfaces, keyed by GUID.
        foreach (Type type in ComEnumerationHelper.t<Type>(new IEnumerable<Type>[] { typeof(DTE).Assembly.GetTypes(), typeof(DTE2).Assembly.GetTypes() }))
        {
            if (type.IsInterface && type.IsPublic)
                _InterfaceNames[type.GUID] = type.FullName;
        }
    }

    /// <summary>
    /// Restores the previous filter exactly once.
    /// </summary>
    public void Dispose()
    {
        if (!_Disposed)
        {
            _Disposed = true;
            IComCallFilter unused;
            CoRegisterMessageFilter(_PreviousFilter, out unused);
        }
    }

    public int OnIncomingCall(int callType, IntPtr taskCaller, int tickCount, IntPtr interfaceInfo)
    {
        // The interface id is read one pointer size into the INTERFACEINFO structure, after the
        // leading IUnknown pointer.
        if (DebugProcess.CommandsInProgress != 0 && (Guid)Marshal.PtrToStructure(new IntPtr(interfaceInfo.ToInt64() + IntPtr.Size), typeof(Guid)) == typeof(EnvDTE.Debugger).GUID)
            return ServerCallRetryLater;

        int result = _PreviousFilter == null ? ServerCallIsHandled : _PreviousFilter.OnIncomingCall(callType, taskCaller, tickCount, interfaceInfo);
        // Whatever the previous filter answers, the call is handled, so other incoming calls are
        // never rejected or delayed.
        if (result != ServerCallIsHandled)
            result = ServerCallIsHandled;
        return result;
    }

    public int OnRetryCall(IntPtr taskCallee, int tickCount, int rejectType)
    {
        if (_PreviousFilter != null)
            return _PreviousFilter.OnRetryCall(taskCallee, tickCount, rejectType);
        // A negative value tells COM to cancel instead of retrying.
        return -1;
    }

    public int OnPendingCall(IntPtr taskCallee, int tickCount, int pendingType)
    {
        if (_PreviousFilter != null)
            return _PreviousFilter.OnPendingCall(taskCallee, tickCount, pendingType);
        return PendingMsgWaitDefProcess;
    }
}
