/*
 * Lets the user choose a GDB port through a dialog, returning the chosen port name as the debug
 * transport string. A cancelled dialog or a null name yields 1, which is S_FALSE in COM. The site
 * passed to SetSite is ignored.
 */
using System;
using System.Windows.Forms;
using Microsoft.VisualStudio.Debugger.Interop;
using System.Runtime.InteropServices;
using ObraVik;

namespace ObraVik
{
    //This class implements the ObraVik port picker dialog.
    [ComVisible(true), GuidAttribute("65A98EFD-F17A-4C6B-922F-3352B3AF0666")]
    public class GDBPortPicker : ComHelperBase, IDebugPortPicker
    {
		public int DisplayPortPicker(IntPtr hPortPickerOwner, out string pbstrDebugTransport)
		{
			EmbeddedGDBServerWin dialog = new EmbeddedGDBServerWin();
			if (dialog.ShowDialog() != DialogResult.OK)
				pbstrDebugTransport = null;
			else
				pbstrDebugTransport = dialog.GetPortName();
			if (pbstrDebugTransport == null)
				return 1;
			else
				return PInvoke.S_OK;
		}

		public int SetSite(Microsoft.VisualStudio.OLE.Interop.IServiceProvider pUnkSite)
		{
			return PInvoke.S_OK;
		}
	}

}
