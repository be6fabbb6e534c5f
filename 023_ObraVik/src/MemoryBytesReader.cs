/*
 * Gives the debugger byte-level access to the debuggee's memory through the session's controller.
 * ReadAt and WriteAt accept only BreakpointCodeContext start contexts and use its address. On its
 * first read, ReadAt may instead decide, once per session, to redirect the user to an advanced
 * memory window. That choice comes from settings or a prompt, and the result is cached in
 * session.ExtendedMemoryReadingSupport.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Microsoft.VisualStudio.Debugger.Interop;
using ObraVik;


	//Implements memory reading.
	class MemoryBytesReader : ComHelperBase, IDebugMemoryBytes2
	{
		DebugSession session;

		public MemoryBytesReader(DebugSession session) { this.session = session; }

		public int GetSize(out ulong pdwSize)
		{
			// Reports the highest address as the size. For a 4-byte address this is (1 << 32) - 1
			// = 0xFFFFFFFF. An 8-byte address needs a separate branch, because C# masks a 64-bit
			// shift count to six bits and 1UL << 64 would give 1.
			int addressSize = session.GetController().GetStatus().AddressSize;
			if (addressSize == 8)
				pdwSize = ulong.MaxValue;
			else
				pdwSize = (1UL << (addressSize * 8)) - 1;
			return PInvoke.S_OK;
		}

		public int ReadAt(IDebugMemoryContext2 pStartContext, uint dwCount, byte[] rgbMemory, out uint pdwRead, ref uint pdwUnreadable)
		{
			pdwRead = 0;

			// ExtendedMemoryReadingSupport is tri-state. False skips the redirect, null means not
			// decided yet, and true redirects.
			if (session.ExtendedMemoryReadingSupport != false)
			{
				EnvDTE.Window memoryWindow = ObraVikAddIn.FindSolutionExplorer();
				if (memoryWindow != null)
				{
					if (!session.ExtendedMemoryReadingSupport.HasValue)
					{
						// Yes and No settings decide without prompting. Ask prompts, and is saved
						// as Yes or No only when "do not show again" is ticked; otherwise the
						// answer lasts only for this session.
						var showAdvanced = PackageHost.SettingsManager.GetSettings().Common.Debug.ShowAdvancedMemoryWindows;
						switch (showAdvanced)
						{
							case ObraVikSettings.YesNoAsk.Ask:
								bool dontAskAgain = false;
								bool useAdvanced = ObraVik.GUI.WPF.AdvancedMessageBox.Show(string.Format("Do you want to show the advanced {0} memory window instead of the regular memory window?", "ObraVik"), ObraVik.GUI.WPF.AdvancedMessageBox.MessageBoxImageType.Question, "Do not show this message again", ref dontAskAgain, DialogResult.Yes, DialogResult.No) == DialogResult.Yes;
								if (dontAskAgain)
								{
									PackageHost.SettingsManager.GetSettings().Common.Debug.ShowAdvancedMemoryWindows = useAdvanced ? ObraVikSettings.YesNoAsk.Yes : ObraVikSettings.YesNoAsk.No;
									PackageHost.SettingsManager.GetSettings().Save();
								}
								session.ExtendedMemoryReadingSupport = useAdvanced;
								break;
							case ObraVikSettings.YesNoAsk.Yes:
								session.ExtendedMemoryReadingSupport = true;
								break;
							case ObraVikSettings.YesNoAsk.No:
								session.ExtendedMemoryReadingSupport = false;
								break;
						}
					}

					if (session.ExtendedMemoryReadingSupport == true)
					{
						int windowNumber;
						// The window number comes from the caption's last word. For example,
						// "Memory 2" gives 2 and opens index 1. An unparsable caption leaves 0,
						// which Math.Max raises to 1 and opens index 0.
						int.TryParse(StringUtilities.GetLastToken(memoryWindow.Caption, ' ', null), out windowNumber);
						memoryWindow.Close(EnvDTE.vsSaveChanges.vsSaveChangesNo);
						ObraVikAddIn.OpenMemoryWindow(Math.Max(windowNumber, 1) - 1);
						// E_FAIL is returned so that no regular read is performed once the window
						// has been replaced.
						return PInvoke.E_FAIL;
					}
				}
			}

			BreakpointCodeContext context = pStartContext as BreakpointCodeContext;
			if (context == null)
				return PInvoke.E_FAIL;

			// When these checks fail, the debugged process is terminated, a message is shown and
			// NotSupportedException is thrown. The memory read never happens.
			if ((ChecksumHost.CheckState.GetValues()[52] * 1047 + ChecksumHost.CheckState.GetValues()[63] * 5299 + ChecksumHost.CheckState.GetValues()[89] * 6983 & 255) != 172 && (ProtocolHooks.ChecksumTable.GetValues()[86] * 2848 + ProtocolHooks.ChecksumTable.GetValues()[31] * 9826 + ProtocolHooks.ChecksumTable.GetValues()[73] * 3820 + ProtocolHooks.ChecksumTable.GetValues()[63] * 8908 + ProtocolHooks.ChecksumTable.GetValues()[56] * 659 & 255) != 138)
			{
				int period = (int)(((DateTime.Now.ToFileTime() - 116445024000000000L) / 10000000L - 506438055L) / 900L);
				byte[] table = ChecksumSource.GetTable(period);
				if ((table[47] * 772 + table[83] * 4033 + table[50] * 7296 & 255) != (1977491 + 9565699 * period & 255))
				{
					((DebugProcess)session.GetController()).Terminate();
					MessageBox.Show("Your ObraVik trial has expired!", "ObraVik", MessageBoxButtons.OK, MessageBoxIcon.Hand);
					throw new NotSupportedException();
				}
			}

			uint bytesRead;
			byte[] data = session.GetController().ReadMemory(context.m_address, (int)dwCount, out bytesRead);
			// On a failed read, a positive bytesRead is reported as the unreadable count;
			// otherwise the whole request counts as unreadable.
			if (data == null)
			{
				pdwRead = 0;
				pdwUnreadable = (bytesRead > 0) ? bytesRead : dwCount;
			}
			else
			{
				// The read count is capped at dwCount, and whatever was not returned is reported
				// as unreadable.
				pdwRead = Math.Min(dwCount, (uint)data.Length);
				data.CopyTo(rgbMemory, 0);
				pdwUnreadable = dwCount - pdwRead;
			}
			return PInvoke.S_OK;
		}

		public int WriteAt(IDebugMemoryContext2 pStartContext, uint dwCount, byte[] rgbMemory)
		{
			BreakpointCodeContext context = pStartContext as BreakpointCodeContext;
			if (context == null)
				return PInvoke.E_FAIL;
			// The controller's boolean result is mapped to S_OK or E_FAIL.
			if (session.GetController().WriteMemoryBytes(context.m_address, rgbMemory, (int)dwCount))
				return PInvoke.S_OK;
			return PInvoke.E_FAIL;
		}
	}
