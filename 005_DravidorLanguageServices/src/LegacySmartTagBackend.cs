/*
 * Displays smart tags in a legacy text buffer by wrapping each tag in a stream marker whose client
 * supplies menu text and runs the tag's actions. Static tags are replaced wholesale through a
 * callback posted to the captured synchronization context. Dynamic tags are added, moved and
 * removed directly in a dictionary keyed by tag. Both collections are guarded by locks and are
 * searched together when the editor asks to show a tip for a marker; that path builds a
 * SmartTagData object and hands it to a tip window created through the local registry. A provider
 * attached via AttachProvider receives exceptions raised during static-tag updates.
 */
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.TextManager.Interop;
using Dravidor.LanguageServices;
using Dravidor.LanguageServices.Interfaces;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace Dravidor.LanguageServices
{
	class LegacySmartTagBackend : IUniversalSmartTagBackend
	{
		private readonly IVsTextLines _Buffer;
		private IUniversalSmartTagManager _Provider;
		/// <summary>
		/// Captured at construction; if it is null, SetStaticTags does nothing.
		/// </summary>
		private readonly System.Threading.SynchronizationContext _SyncContext;
		/// <summary>
		/// Replaced by a fresh list under _StaticSync on each SetStaticTags; the old markers are
		/// disposed after the swap.
		/// </summary>
		private List<MarkerWrapper> _StaticTags = new List<MarkerWrapper>();
		/// <summary>
		/// Also serves as its own lock object; each tag maps to at most one marker wrapper.
		/// </summary>
		private Dictionary<IUniversalSmartTag, MarkerWrapper> _DynamicTags = new Dictionary<IUniversalSmartTag, MarkerWrapper>();
		private object _StaticSync = new object();

		public LegacySmartTagBackend(IVsTextLines buf)
		{
			_Buffer = buf;
			if(System.Threading.SynchronizationContext.Current == null)    //Required when the invocation happens in a non-UI thread (e.g. when 'smart tags' are generated in the background)
			{
				// Creating a control makes WinForms install its synchronization context on this
				// thread, so Current is non-null afterwards and the assignment below picks it up.
				using(Control c = new Control())
				{
					c.CreateControl();
					_SyncContext = System.Threading.SynchronizationContext.Current;
				}
			}
			_SyncContext = System.Threading.SynchronizationContext.Current;		//Required to handle asynchronous tagger backends. 
		}
		
		/// <summary>
		/// The provider is stored before it is notified, so a callback from OnBackendAttached
		/// already sees it as attached.
		/// </summary>
		public void AttachProvider(IUniversalSmartTagManager provider)
		{
			_Provider = provider;
			provider.OnBackendAttached(this);
		}

		/// <summary>
		/// Notifies the provider only if one is attached, and leaves no provider attached
		/// afterwards.
		/// </summary>
		public void DetachProvider()
		{
			if(_Provider != null)
				_Provider.OnBackendDetached();
			_Provider = null;
		}

		/// <summary>
		/// Replaces all static tags asynchronously: the work is posted to the captured context, so
		/// this returns before any markers exist. A null collection or a missing context makes the
		/// call a no-op.
		/// </summary>
		public void SetStaticTags(IEnumerable<IStaticSmartTag> tags)
		{
			if(tags == null)
				return;
			if(_SyncContext == null)
				return;
			_SyncContext.Post(s =>
			{
				try
				{
					List<MarkerWrapper> toRemove;
					lock(_StaticSync)
					{
						// Swapping in an empty list under the lock lets lookups continue on the
						// new list while the old markers are disposed outside the lock.
						toRemove = System.Threading.Interlocked.Exchange(ref _StaticTags, new List<MarkerWrapper>());
					}
					foreach(MarkerWrapper w in toRemove)
					{
						w.Dispose();
					}
					


					// The tag sequence is enumerated only here, inside the posted callback, so it
					// is read after SetStaticTags has returned.
					foreach(var tag in tags)
					{
						var span = new FlatSpan() { Start = tag.InitialOffset, Length = tag.InitialLength };
						var wp = DoCreateTagMarker(span, tag);
						if(wp != null)
						{
							// When a tag reports removal, its marker is invalidated, but the
							// wrapper stays in _StaticTags until the next SetStaticTags.
							tag.TagRemoved += (se, e) =>
							{
								wp.Hide();
							};
							lock(_StaticSync)
							{
								_StaticTags.Add(wp);
							}
						}
					}
				}
				catch(Exception x)
				{
					// The provider is read once into a local, so a concurrent DetachProvider
					// cannot null it between the check and the call.
					var p = _Provider;
					if(p != null)
						p.OnBackendException(x);
				}

			}, null);
		}

		/// <summary>
		/// Creates a stream marker over the span with the wrapper as its client. Returns null if
		/// the buffer is not a text stream or creation fails, and callers then skip the tag.
		/// </summary>
		private MarkerWrapper DoCreateTagMarker(FlatSpan span, IUniversalSmartTag tag)
		{
			IVsTextStream vsStream = _Buffer as IVsTextStream;
			if(vsStream == null)
				return null;


			// Ephemeral tags get a different marker type from persistent ones.
			MARKERTYPE2 mtype = ((MARKERTYPE2)23);
			if(tag.IsEphemeral)
				mtype = ((MARKERTYPE2)24);

			// A one-element array receives the created marker, as the interop signature requires.
			IVsTextStreamMarker[] pMarker = new IVsTextStreamMarker[1];
			var wrp = new MarkerWrapper(tag, this);
			if(ErrorHandler.Failed(vsStream.CreateStreamMarker((int)mtype, span.Start, span.Length, wrp, pMarker)) || pMarker[0] == null)
				return null;
			// The marker is attached only after creation succeeds, so every wrapper returned here
			// holds a marker.
			wrp.AttachMarker(pMarker[0]);
			return wrp;
		}

		/// <summary>
		/// Removes the entry under the lock, then disposes it outside the lock; an unknown tag is
		/// ignored.
		/// </summary>
		public void RemoveDynamicTag(IUniversalSmartTag tag)
		{
			MarkerWrapper tagToRemove = null;
			lock(_DynamicTags)
			{
				if(!_DynamicTags.TryGetValue(tag, out tagToRemove))
					return;
				_DynamicTags.Remove(tag);
			}
			tagToRemove.Dispose();
		}

		/// <summary>
		/// The marker is created before the lock is taken. If the tag is already present, the new
		/// marker is disposed and the existing one is kept; a failed creation adds nothing.
		/// </summary>
		public void AddDynamicTag(IUniversalSmartTag tag, FlatSpan span)
		{
			var wrappedTag = DoCreateTagMarker(span, tag);
			if(wrappedTag == null)
				return;
			bool disposeNew = false;
			lock(_DynamicTags)
			{
				if(_DynamicTags.ContainsKey(tag))
					disposeNew = true;
				else
					_DynamicTags[tag] = wrappedTag;
			}
			if(disposeNew)
				wrappedTag.Dispose();
		}

		/// <summary>
		/// Moves the marker of a known dynamic tag to newSpan; unknown tags are ignored.
		/// </summary>
		public void UpdateDynamicTag(IUniversalSmartTag tag, FlatSpan newSpan, bool hidden)
		{
			MarkerWrapper wr;
			lock(_DynamicTags)
			{
				if(!_DynamicTags.TryGetValue(tag, out wr))
					return;
			}
			// The span is reset outside the lock, using the wrapper found inside it.
			wr.UpdateSpan(newSpan);
		}

		/// <summary>
		/// Opens the smart tag tip for a marker. It finds the marker's wrapper, snapshots the
		/// current span into a data object, creates a tip window through the local registry and
		/// passes the window to the view. If any of these pieces is missing, it returns without
		/// showing anything.
		/// </summary>
		internal void ShowSmartTagTip(LanguageServiceImpl service, IVsTextStreamMarker marker, Microsoft.VisualStudio.TextManager.Interop.IVsTextViewEx view, bool expand)
		{
			if(view == null)
				return;
			var wrp = LookupMarkerWrapper(marker);
			if(wrp == null)
				return;
			var dataObject = wrp.CreateSmartTagDataObject(service);
			if(dataObject == null)
				return;
			ILocalRegistry reg = (ILocalRegistry)service.GetService(typeof(SLocalRegistry));
			if(reg == null)
				return;
			// The COM object is requested as IUnknown and then wrapped in a runtime callable
			// wrapper.
			Guid iid = VSConstants.IID_IUnknown;
			IntPtr result;
			if(ErrorHandler.Failed(reg.CreateInstance(typeof(VsSmartTagTipWindowClass).GUID, null, ref iid, 1, out result)))
				return;
			IVsSmartTagTipWindow window;
			try
			{
				window = (IVsSmartTagTipWindow)System.Runtime.InteropServices.Marshal.GetObjectForIUnknown(result);
			}
			finally
			{
				// The raw pointer from CreateInstance carries its own reference. Releasing it
				// after wrapping leaves the runtime wrapper holding the object, and the release
				// happens even if the cast throws.
				System.Runtime.InteropServices.Marshal.Release(result);
			}

			window.SetSmartTagData(dataObject);
			uint flags = 0;
			if(expand)
				flags |= 16;
			view.UpdateSmartTagWindow(window, flags);
		}

		/// <summary>
		/// Performs a linear search by reference identity, checking static tags first. Returns null
		/// for a null marker or one that no wrapper holds.
		/// </summary>
		private MarkerWrapper LookupMarkerWrapper(IVsTextStreamMarker marker)
		{
			if(marker == null)
				return null;
			lock(_StaticSync)
			{
				foreach(var tag in _StaticTags)
					if(tag.MatchesMarker(marker))
						return tag;
			}
			lock(_DynamicTags)
			{
				foreach(var tag in _DynamicTags.Values)
					if(tag.MatchesMarker(marker))
						return tag;
			}
			return null;
		}

		/// <summary>
		/// Marker client for one tag. It holds the marker and a copy of the tag's actions taken at
		/// construction, so actions added to the tag later are not shown.
		/// </summary>
		private class MarkerWrapper : IVsTextMarkerClient, IDisposable
		{
			private IVsTextStreamMarker _Marker;
			private readonly IUniversalSmartTag _Tag;
			private List<IUniversalSmartTagAction> _Actions = new List<IUniversalSmartTagAction>();
			private LegacySmartTagBackend _Backend;

			public MarkerWrapper(IUniversalSmartTag tag, LegacySmartTagBackend backend)
			{
				_Tag = tag;
				_Backend = backend;
				_Actions.AddRange(tag.Actions);
			}

			/// <summary>
			/// iItem indexes the copied actions; an out-of-range index returns E_FAIL without
			/// invoking anything.
			/// </summary>
			public int ExecMarkerCommand(IVsTextMarker pMarker, int iItem)
			{
				if(iItem < 0 || iItem >= _Actions.Count)
					return VSConstants.E_FAIL;
				_Actions[iItem].Invoke();
				return 0;
			}

			public int GetMarkerCommandInfo(IVsTextMarker pMarker, int iItem, string[] pbstrText, uint[] pcmdf)
			{
				// Only items 0 to 9 are reported, so at most ten actions appear in the marker's
				// command list. For example, with three actions, items 0 to 2 succeed and items 3
				// to 9 return E_NOTIMPL.
				if(iItem >= 0 && iItem <= 9)
				{
					int ci = iItem;
					if(ci < _Actions.Count)
					{
						if(pbstrText != null)
							pbstrText[0] = _Actions[ci].Text;
						if(pcmdf != null)
							pcmdf[0] = (uint)(OLECMDF.OLECMDF_ENABLED | OLECMDF.OLECMDF_SUPPORTED);
						return 0;
					}
				}
				return VSConstants.E_NOTIMPL;
			}

			const string TipText = "Quick Actions";

			public int GetTipText(IVsTextMarker pMarker, string[] pbstrText)
			{
				if(pbstrText != null)
					pbstrText[0] = TipText;
				return 0;
			}

			/// <summary>
			/// The remaining client callbacks need no work here and return success where a result
			/// is required.
			/// </summary>
			public void MarkerInvalidated()
			{
			}

			public int OnAfterMarkerChange(IVsTextMarker pMarker)
			{
				return 0;
			}

			public void OnAfterSpanReload()
			{
			}

			public void OnBeforeBufferClose()
			{
			}

			public void OnBufferSave(string pszFileName)
			{
			}

			internal void AttachMarker(IVsTextStreamMarker vsTextLineMarker)
			{
				_Marker = vsTextLineMarker;
			}

			/// <summary>
			/// Invalidates and unadvises the marker once. Clearing _Marker means later Dispose,
			/// UpdateSpan and Hide calls do nothing, and CreateSmartTagDataObject returns null.
			/// </summary>
			public void Dispose()
			{
				if(_Marker != null)
				{
					_Marker.Invalidate();
					_Marker.UnadviseClient();
					_Marker = null;
				}
			}

			internal void UpdateSpan(FlatSpan newSpan)
			{
				if(_Marker != null)
					_Marker.ResetSpan(newSpan.Start, newSpan.Length);
			}

			/// <summary>
			/// Compares by reference; after Dispose, only null would match, and LookupMarkerWrapper
			/// never passes null.
			/// </summary>
			public bool MatchesMarker(IVsTextStreamMarker marker)
			{
				return _Marker == marker;
			}

			/// <summary>
			/// Reads the marker's current span, which can differ from the initial one after edits
			/// or UpdateSpan, and returns null if the read fails.
			/// </summary>
			internal IVsSmartTagData CreateSmartTagDataObject(LanguageServiceImpl service)
			{
				if(_Marker == null)
					return null;
				int pos, len;
				if(ErrorHandler.Failed(_Marker.GetCurrentSpan(out pos, out len)))
					return null;
				return new SmartTagData(pos, len, service, _Actions, _Backend);
			}

			/// <summary>
			/// Invalidates without clearing _Marker, so the wrapper still matches its marker and
			/// can still be disposed.
			/// </summary>
			internal void Hide()
			{
				if(_Marker != null)
					_Marker.Invalidate();
			}

			/// <summary>
			/// Data handed to the tip window: a fixed snapshot of the span, the menu to show, and
			/// itself as the command target that maps menu commands to actions. It shares the
			/// wrapper's action list rather than copying it.
			/// </summary>
			private class SmartTagData : IVsSmartTagData, IOleCommandTarget
			{
				private readonly int _Pos, _Len;
				private readonly LanguageServiceImpl _Service;
				private LegacySmartTagBackend _Backend;
				private readonly List<IUniversalSmartTagAction> _Actions;

				public SmartTagData(int pos, int len, LanguageServiceImpl service, List<IUniversalSmartTagAction> actions, LegacySmartTagBackend backend)
				{
					_Pos = pos;
					_Len = len;
					_Service = service;
					_Backend = backend;
					_Actions = actions;
				}

				/// <summary>
				/// The menu 0x1114 comes from the service's smart tag command set; its commands are
				/// routed back through Exec and QueryStatus below.
				/// </summary>
				public int GetContextMenuInfo(out Guid guidID, out int nMenuID, out IOleCommandTarget pCmdTarget)
				{
					guidID = _Service.SmartTagCommandSet;
					nMenuID = 0x1114;
					pCmdTarget = this;
					return VSConstants.S_OK;
				}

				public int GetContextStream(out int piPos, out int piLength)
				{
					piPos = _Pos;
					piLength = _Len;
					return 0;
				}

				public int GetImageIndex(out int piIndex)
				{
					piIndex = 2;	//light bulb
					return 0;
				}

				public int GetTimerInterval(out int piTime)
				{
					piTime = 500;
					return 0;
				}

				public int GetTipText(out string pbstrTipText)
				{
					pbstrTipText = TipText;
					return 0;
				}

				public int IsLeftJustified(out int pfIsLeftJustified)
				{
					pfIsLeftJustified = 1;
					return 0;
				}

				public int OnDismiss()
				{
					return 0;
				}

				public int OnInvocation()
				{
					return 0;
				}

				public int UpdateView()
				{
					return 0;
				}

				/// <summary>
				/// Command IDs from 0x600 upward map to action indices; for example, nCmdID 0x602
				/// invokes the third action if at least three exist. Other groups, lower IDs or
				/// out-of-range indices return E_INVALIDARG.
				/// </summary>
				public int Exec(ref Guid pguidCmdGroup, uint nCmdID, uint nCmdexecopt, IntPtr pvaIn, IntPtr pvaOut)
				{
					if(pguidCmdGroup == _Service.SmartTagCommandSet && nCmdID >= 0x600)
					{
						int ci = (int)nCmdID - 0x600;
						if(ci < _Actions.Count)
						{
							_Actions[ci].Invoke();
							return VSConstants.S_OK;
						}
					}
					return VSConstants.E_INVALIDARG;
				}

				/// <summary>
				/// Marks each command in the smart tag group whose ID maps to an existing action as
				/// enabled and supported. Other commands are left unchanged, and the method returns
				/// success in every case.
				/// </summary>
				public int QueryStatus(ref Guid pguidCmdGroup, uint cCmds, OLECMD[] prgCmds, IntPtr pCmdText)
				{
					if(prgCmds == null)
						return VSConstants.E_POINTER;
					if(pguidCmdGroup == _Service.SmartTagCommandSet)
					{
						for(int i = 0; i < prgCmds.Length; i++)
						{
							if(prgCmds[i].cmdID >= 0x600)
							{
								int ci = (int)prgCmds[i].cmdID - 0x600;
								if(ci < _Actions.Count)
								{
									prgCmds[i].cmdf = (uint)(OLECMDF.OLECMDF_ENABLED | OLECMDF.OLECMDF_SUPPORTED);
									// Text is filled in only when exactly one command is queried
									// and a text buffer is supplied.
									if(prgCmds.Length == 1 && pCmdText != IntPtr.Zero)
									{
										// Get request for a single command's description
										// so return it as its OLECMDTEXT...

										string cmdText = _Actions[ci].Text;
										
										// Open question as to what the following should really return.
										// the cmdText is somewhat opaque to the command control. Unclear whether
										// it should include the terminating NULL which the cmdTextLen actually
										// wants to to include and the pCmdText strangely does not seem to use
										// either way...

										int cmdTextLen = Math.Min(cmdText.Length + 1, System.Runtime.InteropServices.Marshal.ReadInt32(pCmdText, 8));
										// OLECMDTEXT stores flags at offset 0, the actual length
										// at 4, the buffer capacity at 8, and UTF-16 text from 12.
										// For example, text "Fix" with capacity 10 gives
										// cmdTextLen 4, copies 3 characters and writes the
										// terminator at offset 18.
										System.Runtime.InteropServices.Marshal.Copy(cmdText.ToCharArray(), 0, (IntPtr)((long)(IntPtr)pCmdText + 12), cmdTextLen - 1);
										// The stored length counts the terminating null.
										System.Runtime.InteropServices.Marshal.WriteInt32(pCmdText, 4, cmdTextLen);
										if(cmdTextLen > 0)
											System.Runtime.InteropServices.Marshal.WriteInt16(pCmdText, 12 + (cmdTextLen - 1) * 2, 0);
										// This flag tells the caller that the buffer holds the
										// command's name.
										System.Runtime.InteropServices.Marshal.WriteInt32(pCmdText, 0, (int)OLECMDTEXTF.OLECMDTEXTF_NAME);
									}
								}
							}
						}
					}
					return 0;
				}
			}
		}
	}
}
