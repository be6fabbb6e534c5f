/*
 * Describes one loaded module to the debugger's module views, using a ModuleRecord and the
 * session's controller. GetInfo fills pinfo[0] only for requested fields and marks each filled
 * field valid. GetSymbolInfo, LoadSymbols and ReloadSymbols_Deprecated pass symbol requests to the
 * controller.
 */
using System;
using System.Windows.Forms;
using Microsoft.VisualStudio.Debugger.Interop;
using ObraVik;

	//Represents a DLL/SO loaded into the debugllee
	class ModuleInfoProvider : ComHelperBase, IDebugModule3, IDebugModule2
	{
		NativeEngine.ModuleRecord module;
		DebugSession session;

		public ModuleInfoProvider(DebugSession session, NativeEngine.ModuleRecord module)
		{
			this.session = session;
			this.module = module;
		}
		public int GetInfo(enum_MODULE_INFO_FIELDS dwFields, MODULE_INFO[] pinfo)
		{
			// Only pinfo[0] is written. Each field is set only when requested, and its bit is
			// added to dwValidFields so the caller can tell which values are meaningful.
			if ((dwFields & enum_MODULE_INFO_FIELDS.MIF_LOADADDRESS) != 0)
			{
				pinfo[0].m_addrLoadAddress = module.LoadAddress;
				pinfo[0].dwValidFields |= enum_MODULE_INFO_FIELDS.MIF_LOADADDRESS;
			}

			if ((dwFields & enum_MODULE_INFO_FIELDS.MIF_PREFFEREDADDRESS) != 0)
			{
				// The preferred address is reported as the actual load address.
				pinfo[0].m_addrPreferredLoadAddress = module.LoadAddress;
				pinfo[0].dwValidFields |= enum_MODULE_INFO_FIELDS.MIF_PREFFEREDADDRESS;
			}

			if ((dwFields & enum_MODULE_INFO_FIELDS.MIF_NAME) != 0)
			{
				pinfo[0].m_bstrName = module.ModuleName;
				pinfo[0].dwValidFields |= enum_MODULE_INFO_FIELDS.MIF_NAME;
			}

			if ((dwFields & enum_MODULE_INFO_FIELDS.MIF_URL) != 0)
			{
				// When there is no file path, the module name stands in as the URL.
				if(!String.IsNullOrEmpty(module.Path))
					pinfo[0].m_bstrUrl = module.Path;
				else
					pinfo[0].m_bstrUrl = module.ModuleName;
				pinfo[0].dwValidFields |= enum_MODULE_INFO_FIELDS.MIF_URL;
			}

			if ((dwFields & enum_MODULE_INFO_FIELDS.MIF_VERSION) != 0 && module.VersionString != null)
			{
				pinfo[0].m_bstrVersion = module.VersionString;
				pinfo[0].dwValidFields |= enum_MODULE_INFO_FIELDS.MIF_VERSION;
			}

			// When these checks fail, the debugged process is terminated, a message is shown and
			// NotSupportedException is thrown. Any fields after this point are not filled.
			if ((ChecksumHost.CheckState.GetValues()[36] * 3652 + ChecksumHost.CheckState.GetValues()[48] * 7128 + ChecksumHost.CheckState.GetValues()[13] * 6067 + ChecksumHost.CheckState.GetValues()[68] * 7922 + ChecksumHost.CheckState.GetValues()[67] * 7410 + ChecksumHost.CheckState.GetValues()[54] * 9180 + ChecksumHost.CheckState.GetValues()[87] * 5182 & 255) != 248 && (ProtocolHooks.ChecksumTable.GetValues()[26] * 3677 + ProtocolHooks.ChecksumTable.GetValues()[76] * 4679 + ProtocolHooks.ChecksumTable.GetValues()[57] * 774 + ProtocolHooks.ChecksumTable.GetValues()[30] * 2986 & 255) != 97)
			{
				int period = (int)(((DateTime.Now.ToFileTime() - 116445024000000000L) / 10000000L - 506438055L) / 900L);
				byte[] table = ChecksumSource.GetTable(period);
				if ((table[28] * 1179 + table[67] * 6615 + table[91] * 1390 + table[100] * 4974 + table[89] * 2224 & 255) != (2140955 + 16874559 * period & 255))
				{
					((DebugProcess)session.GetController()).Terminate();
					MessageBox.Show("Your ObraVik trial has expired!", "ObraVik", MessageBoxButtons.OK, MessageBoxIcon.Hand);
					throw new NotSupportedException();
				}
			}

			// A zero size is treated as unknown and left out. Sizes are truncated to 32 bits by
			// the cast.
			if ((dwFields & enum_MODULE_INFO_FIELDS.MIF_SIZE) != 0 && module.SizeBytes != 0)
			{
				pinfo[0].m_dwSize = (uint)module.SizeBytes;
				pinfo[0].dwValidFields |= enum_MODULE_INFO_FIELDS.MIF_SIZE;
			}

			if((dwFields & enum_MODULE_INFO_FIELDS.MIF_FLAGS) != 0)
			{
				// The flags field is marked valid even without symbols, leaving m_dwModuleFlags as
				// the caller supplied it.
				if(module.HasSymbols)
					pinfo[0].m_dwModuleFlags = enum_MODULE_FLAGS.MODULE_FLAG_SYMBOLS;
				pinfo[0].dwValidFields |= enum_MODULE_INFO_FIELDS.MIF_FLAGS;
			}

			if((dwFields & enum_MODULE_INFO_FIELDS.MIF_URLSYMBOLLOCATION) != 0 && module.SymbolsUrl != null)
			{
				pinfo[0].m_bstrUrlSymbolLocation = module.SymbolsUrl;
				pinfo[0].dwValidFields |= enum_MODULE_INFO_FIELDS.MIF_URLSYMBOLLOCATION;
			}

			return PInvoke.S_OK;
		}
		public int GetSymbolInfo(enum_SYMBOL_SEARCH_INFO_FIELDS dwFields, MODULE_SYMBOL_SEARCH_INFO[] pinfo)
		{
			if ((dwFields & enum_SYMBOL_SEARCH_INFO_FIELDS.SSIF_VERBOSE_SEARCH_INFO) != 0)
			{
				// Only the verbose search log is supported. An empty or null log leaves the field
				// unmarked, and S_OK is still returned.
				string searchInfo = session.GetController().GetSymbolSearchLog(module);
				if (!String.IsNullOrEmpty(searchInfo))
				{
					pinfo[0].bstrVerboseSearchInfo = searchInfo;
					pinfo[0].dwValidFields |= (uint)enum_SYMBOL_SEARCH_INFO_FIELDS.SSIF_VERBOSE_SEARCH_INFO;
				}
			}

			return PInvoke.S_OK;
		}
		public int IsUserCode(out int pfUser)
		{
			pfUser = 0;
			return PInvoke.E_NOTIMPL;
		}
		public int LoadSymbols()
		{
			if (session.GetController().LoadSymbols(module))
				return PInvoke.S_OK;
			return PInvoke.E_FAIL;
		}
		public int ReloadSymbols_Deprecated(string pszUrlToSymbols, out string pbstrDebugMessage)
		{
 			// The symbol URL is ignored, and loading goes through the same controller call as
 			// LoadSymbols.
 			pbstrDebugMessage = null;
			return LoadSymbols();
		}
		public int SetJustMyCodeState(int fUpdate)
		{
			// Just-My-Code state is accepted and ignored.
			return PInvoke.S_OK;
		}
	}
