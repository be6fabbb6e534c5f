/*
 * Hosts the advanced memory control as a multi-instance tool window. On first show it reads the
 * frame's zero-based instance index, captions the window with a one-based number and attaches the
 * add-in's memory accessor for that index.
 */
using System.Runtime.InteropServices;
using Microsoft.VisualStudio.Shell.Interop;
using GalleRio.GUI;

namespace ObraVik.VSPackage
{
	[Guid("94B2CD1A-16A0-4A14-A062-ED37676338A7")]
	public class AdvancedMemoryToolWindow : FrameworkToolWindow<AlviVia.AdvancedMemoryToolControl>
	{
		const string TextPrefix="Memory";
		/// <summary>
		/// Frame property id read to get this window's zero-based instance number.
		/// </summary>
		const int ActivationInstancePropertyId = -5004;
		bool _InstanceQueried=false;

		public AdvancedMemoryToolWindow()
			: base(new AlviVia.AdvancedMemoryToolControl(AdvancedControlHost.Instance), ToolWindowIcon.Memory, TextPrefix)
		{
		}

		public override int OnShow(int fShow)
		{
			try
			{
				if(!_InstanceQueried)
				{
					object instanceObj;
					((IVsWindowFrame)Frame).GetProperty(ActivationInstancePropertyId, out instanceObj);
					// Instance 0 gives the caption "Memory 1". A non-uint value leaves the flag
					// false, so the next show tries again.
					if(instanceObj is uint)
					{
						uint zeroBasedInstance = (uint)instanceObj;
						Caption = TextPrefix + " " + (zeroBasedInstance + 1);
						_InstanceQueried = true;
						// The accessor is attached only once, using the zero-based index.
						if(!Control.Control.HasAccessor)
							Control.Control.AttachMemoryAccessor((int)zeroBasedInstance, ObraVikAddIn.MemoryAccessor);
					}
				}
			}
			catch
			{
			}
			// Any failure above is swallowed, so the base OnShow always runs.
			return base.OnShow(fShow);
		}
	}
}
