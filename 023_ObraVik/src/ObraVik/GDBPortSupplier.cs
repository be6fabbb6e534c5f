using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Microsoft.VisualStudio.Debugger.Interop;

namespace ObraVik
{
    /// <summary>
    /// The port supplier that the package registers with the debugger (Attach to Process and the
    /// engine's launches): it makes a port from a port name. "ssh://..." is a remote machine whose
    /// gdb runs over SSH (ProcessListHost), "cygwin://", "mingw://" and a path to a gdb executable
    /// are a local toolchain's gdb (ProcessEnumHost); any other name ("$default" for a launch)
    /// gets the custom port, whose session gets its gdb from the launch options.
    /// </summary>
    [ComVisible(true), Guid("E50058A8-F1CD-4d42-8AC5-C4A605D0DB1E")]
    public class GDBPortSupplier : ComHelperBase, IDebugPortSupplier2
    {
        public static readonly Guid PortSupplierId = new Guid("E50058A8-F1CD-4d42-8AC5-C4A605D0DB1E");

        /// <summary>The saved hosts and connections that the ports share</summary>
        public readonly PortSupplierSettings Settings = new PortSupplierSettings();

        readonly List<BasePort> m_Ports = new List<BasePort>();

        public int GetPortSupplierName(out string pbstrName)
        {
            pbstrName = "ObraVik";
            return S_OK;
        }

        public int GetPortSupplierId(out Guid pguidPortSupplier)
        {
            pguidPortSupplier = PortSupplierId;
            return S_OK;
        }

        public int GetPort(ref Guid guidPort, out IDebugPort2 ppPort)
        {
            lock (m_Ports)
                foreach (BasePort port in m_Ports)
                    if (port.PortId == guidPort)
                    {
                        ppPort = port;
                        return S_OK;
                    }
            ppPort = null;
            return E_FAIL;
        }

        public int EnumPorts(out IEnumDebugPorts2 ppEnum)
        {
            lock (m_Ports)
                ppEnum = new PortEnumerator() { Items = m_Ports.ToArray() };
            return S_OK;
        }

        public int CanAddPort()
        {
            return S_OK;
        }

        public int AddPort(IDebugPortRequest2 pRequest, out IDebugPort2 ppPort)
        {
            string name;
            int hr = pRequest.GetPortName(out name);
            if (hr != S_OK)
            {
                ppPort = null;
                return hr;
            }

            BasePort port = (BasePort)ProcessListHost.Parse(this, name) ?? (BasePort)ProcessEnumHost.Parse(this, name) ?? CustomGdbPort.Create(this);
            lock (m_Ports)
                m_Ports.Add(port);
            ppPort = port;
            return S_OK;
        }

        public int RemovePort(IDebugPort2 pPort)
        {
            lock (m_Ports)
                return m_Ports.Remove(pPort as BasePort) ? S_OK : E_FAIL;
        }

        private class PortEnumerator : ComHelperBase.Enumerator<IDebugPort2, BasePort, IEnumDebugPorts2>, IEnumDebugPorts2
        {
            int IEnumDebugPorts2.Next(uint celt, IDebugPort2[] rgelt, ref uint pceltFetched)
            {
                return base.Next(celt, rgelt, ref pceltFetched);
            }

            int IEnumDebugPorts2.Skip(uint celt)
            {
                return base.Skip(celt);
            }

            int IEnumDebugPorts2.Reset()
            {
                return base.Reset();
            }

            int IEnumDebugPorts2.Clone(out IEnumDebugPorts2 ppEnum)
            {
                return base.Clone(out ppEnum);
            }

            int IEnumDebugPorts2.GetCount(out uint pcelt)
            {
                return base.GetCount(out pcelt);
            }
        }
    }
}
