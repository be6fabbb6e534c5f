using System;
using System.Runtime.InteropServices;

/// <summary>
/// OLE's message filter (IMessageFilter, registered with CoRegisterMessageFilter): decides how the
/// thread handles incoming COM calls and calls rejected or pending on the callee. The methods are in
/// the interface's vtable order; the INTERFACEINFO of an incoming call is passed as a pointer.
/// </summary>
[ComImport, Guid("00000016-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
interface IComCallFilter
{
	[PreserveSig]
	int OnIncomingCall(int callType, IntPtr taskCaller, int tickCount, IntPtr interfaceInfo);

	[PreserveSig]
	int OnRetryCall(IntPtr taskCallee, int tickCount, int rejectType);

	[PreserveSig]
	int OnPendingCall(IntPtr taskCallee, int tickCount, int pendingType);
}
