partial class ProcessListHost : CustomGdbPort
{
    /// <summary>
    /// Implements IEnumDebugProcesses2 explicitly so debugger callers reach the generic base
    /// Enumerator through the COM interface, with ProcessAttachSession as its second type argument.
    /// </summary>
    private class ProcessListEnumerator : ObraVik.ComHelperBase.Enumerator<Microsoft.VisualStudio.Debugger.Interop.IDebugProcess2, ProcessAttachSession, Microsoft.VisualStudio.Debugger.Interop.IEnumDebugProcesses2>, Microsoft.VisualStudio.Debugger.Interop.IEnumDebugProcesses2
    {
        /// <summary>
        /// Passes celt, rgelt and fetched straight through, so the returned HRESULT and the fetched
        /// count come from the base.
        /// </summary>
        int Microsoft.VisualStudio.Debugger.Interop.IEnumDebugProcesses2.Next(uint celt, Microsoft.VisualStudio.Debugger.Interop.IDebugProcess2[] rgelt, ref uint fetched)
        {
            return base.Next(celt, rgelt, ref fetched);
        }
        int Microsoft.VisualStudio.Debugger.Interop.IEnumDebugProcesses2.Skip(uint celt)
        {
            return base.Skip(celt);
        }
        int Microsoft.VisualStudio.Debugger.Interop.IEnumDebugProcesses2.Reset()
        {
            return base.Reset();
        }
        int Microsoft.VisualStudio.Debugger.Interop.IEnumDebugProcesses2.Clone(out Microsoft.VisualStudio.Debugger.Interop.IEnumDebugProcesses2 clone)
        {
            // The clone is produced by the base and returned through the interface-typed out
            // parameter.
            return base.Clone(out clone);
        }
        int Microsoft.VisualStudio.Debugger.Interop.IEnumDebugProcesses2.GetCount(out uint count)
        {
            return base.GetCount(out count);
        }
    }
}
