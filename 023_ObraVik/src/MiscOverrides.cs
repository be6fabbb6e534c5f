/*
 * Supplies smart tags for editor buffers whose content type is "C/C++ (ObraVik)". The provider
 * asks the factory for a SmartTagBackend. The factory stores that backend in the buffer's property
 * bag under IUniversalSmartTagBackend and tells any client already stored there that it is
 * available. The backend keeps two sets of IUniversalSmartTag objects, each wrapped in a
 * SmartTagAdapter: static tags, which SetStaticTags replaces as a whole, and dynamic tags, which
 * are added, updated and removed one at a time inside callbacks posted to the UI synchronization
 * context. Every change raises TagsChanged over the whole current snapshot, so the editor queries
 * GetTags again.
 */
using Microsoft.Build.Framework;
using Microsoft.VisualStudio.Language.Intellisense;
using Microsoft.VisualStudio.Package;
using Microsoft.VisualStudio.Project;
using Microsoft.VisualStudio.Project.Contracts.VS2010ONLY;
using Microsoft.VisualStudio.Project.Framework;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text.Tagging;
using Microsoft.VisualStudio.Utilities;
using Microsoft.VisualStudio.VCProjectEngine;
using Dravidor;
using Dravidor.LanguageServices.Interfaces;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel.Composition;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.VisualStudio.Project.Contracts.INTERNAL.VS2010ONLY;
using VSVersionAdapter;
using Microsoft.VisualStudio.Shell;
using Microsoft.Build.Execution;
using Microsoft.Build.Utilities;
using System.Windows.Forms;

[Export(typeof(IViewTaggerProvider))]
[ContentType("text")]
[TagType(typeof(SpanSmartTag))]
public class ObraVikSmartTagProvider : IViewTaggerProvider
{
    public ITagger<T> CreateTagger<T>(ITextView textView, ITextBuffer buffer) where T : ITag
    {
        try
        {
            if (buffer.ContentType.TypeName != "C/C++ (ObraVik)")   //This can happen if some other content (e.g. Assembler files) are getting merged with the C/C++ content
                return null;
            // The cast gives null when the backend is not an ITagger<T> for the requested T, and
            // also when AttachBackend returned null because another assembly owns the buffer's
            // smart tags.
            return SmartTagBackendFactory.AttachBackend(textView, buffer) as ITagger<T>;
        }                
        catch
        {
            return null;    //This can normally happen if the buffer has been closed after we started creating a classifier. It's not a hard error and we can just give up
        }
    }
}

class SmartTagBackendFactory
{
    public static object AttachBackend(ITextView textView, ITextBuffer buffer)
    {
        // The backend is built before the ownership check and is simply discarded if the method
        // returns null below.
        var backend = new SmartTagBackend(textView, buffer);
        if(buffer.Properties.ContainsProperty(typeof(IUniversalSmartTagBackend))) //Either another instance of the same ObraVik or our another incarnation. Ensure that the backend was created from this ObraVik instance, otherwise smart tags won't work
        {
            var existingBackend = buffer.Properties.GetProperty(typeof(IUniversalSmartTagBackend));
            var asm = existingBackend?.GetType().Assembly;
            if (asm != null && asm != Assembly.GetExecutingAssembly())
                return null;   //Another instance of ObraVik owns smart tags. We can't disable them - otherwise we could get exceptions later
            else
                buffer.Properties.RemoveProperty(typeof(IUniversalSmartTagBackend));    //This one remains this ObraVik instance, but that has been unloaded. Let it be recreated.
        }
        
        // The key is always absent here, because the branch above either returned or removed it,
        // so AddProperty does not hit a duplicate key.
        buffer.Properties.AddProperty(typeof(IUniversalSmartTagBackend), backend);
        // A failure while notifying the client is swallowed, so the backend is still registered
        // and returned.
        try
        {
            if (buffer.Properties.ContainsProperty(typeof(IUniversalSmartTagBackendClient)))
            {
                IUniversalSmartTagBackendClient cl = buffer.Properties.GetProperty<IUniversalSmartTagBackendClient>(typeof(IUniversalSmartTagBackendClient));
                if (cl != null)
                    cl.OnBackendAvailable(backend);
            }
        }
        catch
        {
        }
        return backend;
    }
}

/// <summary>
/// Carries the snapshot span that GetTags tests against the spans the editor requests.
/// </summary>
internal class SpanSmartTag : SmartTag
{
    public readonly SnapshotSpan Span;

    public SpanSmartTag(SmartTagType type, ReadOnlyCollection<SmartTagActionSet> actionSets,
        SnapshotSpan span)
        : base(type, actionSets) {
        this.Span = span;
    }
}

/// <summary>
/// Wraps an IUniversalSmartTag as an editor smart tag. An ephemeral tag becomes
/// SmartTagType.Ephemeral and any other tag becomes Factoid, and all of its actions go into a
/// single action set.
/// </summary>
internal class SmartTagAdapter : SpanSmartTag
{
    public readonly IUniversalSmartTag UniversalTag;
    private bool _Invoked;
    /// <summary>
    /// Set from allowNestedTags, which only UpdateDynamicTag passes as true; GetTags leaves out any
    /// suppressed tag.
    /// </summary>
    public readonly bool IsSuppressed;

    public SmartTagAdapter(SnapshotSpan span, IUniversalSmartTag tag, bool allowNestedTags = false)
        : base(tag.IsEphemeral ? SmartTagType.Ephemeral : SmartTagType.Factoid, Convert(tag), span)
    {
        UniversalTag = tag;
        IsSuppressed = allowNestedTags;
    }

    /// <summary>
    /// A tag whose Actions is null still gets one action set, which is empty.
    /// </summary>
    static ReadOnlyCollection<SmartTagActionSet> Convert(IUniversalSmartTag tag)
    {
        var ret = new List<SmartTagActionSet>();
        var list = new List<ISmartTagAction>();
        
        if (tag.Actions != null)
            foreach (var a in tag.Actions)
                list.Add(new SmartTagActionAdapter(a));


        var as1 = new SmartTagActionSet(list.AsReadOnly());
        ret.Add(as1);
        return ret.AsReadOnly();
    }

    /// <summary>
    /// Becomes true once OnTagRemoved runs, which SetStaticTags wires to the tag's TagRemoved
    /// event. It is never reset, so GetTags drops that static tag for good.
    /// </summary>
    public bool IsDismissed { get { return _Invoked; } }

    internal void OnTagRemoved(object dummy, EventArgs __)
    {
        _Invoked = true;
    }


    class SmartTagActionAdapter : ISmartTagAction
    {
        private IUniversalSmartTagAction _Backend;
        private ImageSource _Image;

        public SmartTagActionAdapter(IUniversalSmartTagAction backend)
        {
            _Backend = backend;
        }

        public ReadOnlyCollection<SmartTagActionSet> ChildActionSets
        {
            get { return null; }
        }

        ReadOnlyCollection<SmartTagActionSet> ISmartTagAction.ActionSets
        {
            get { return ChildActionSets; }
        }

        public string DisplayText
        {
            // Null text becomes empty, and each underscore is doubled so WPF menus show it
            // literally instead of reading it as an access-key marker: "a_b" is shown as "a__b".
            get { return (_Backend.Text??"").Replace("_", "__"); }
        }

        public ImageSource Icon
        {
            get
            {
                // The converted icon is cached after the first successful conversion. While the
                // backend has no image, null is returned and the image is checked again on the
                // next call.
                if (_Image != null)
                    return _Image;
                var img = _Backend.Image;
                if (img != null)
                {
                    var bitmap = new BitmapImage();
                    bitmap.BeginInit();
                    MemoryStream memoryStream = new System.IO.MemoryStream();
                    // The image is encoded as PNG into memory and the stream is rewound to
                    // position 0, so BitmapImage decodes it from the start.
                    img.Save(memoryStream, ImageFormat.Png);
                    memoryStream.Seek(0, System.IO.SeekOrigin.Begin);
                    bitmap.StreamSource = memoryStream;
                    bitmap.EndInit();
                    _Image = bitmap;
                }
                return _Image;
            }
        }

        public void Invoke()
        {
            _Backend.Invoke();
        }

        public bool IsEnabled
        {
            get { return _Backend.Enabled; }
        }
    }
}

    
//See: https://docs.microsoft.com/en-us/visualstudio/extensibility/walkthrough-displaying-smart-tags-underliner
class SmartTagBackend : ITagger<SpanSmartTag>, IUniversalSmartTagBackend, IDisposable
{
    ITextView _View;
    ITextBuffer _Buffer;

    /// <summary>
    /// Keyed by the universal tag itself. Add, update and remove all run inside callbacks posted to
    /// _UIContext, never on the calling thread.
    /// </summary>
    Dictionary<IUniversalSmartTag, SpanSmartTag> _DynamicTags = new Dictionary<IUniversalSmartTag, SpanSmartTag>();

    object _Lock = new object();
    /// <summary>
    /// Replaced as a whole list by SetStaticTags rather than changed in place.
    /// </summary>
    List<SmartTagAdapter> _StaticTags=new List<SmartTagAdapter>();
    IUniversalSmartTagManager _Manager;
    private readonly SynchronizationContext _UIContext;

    public SmartTagBackend(ITextView textView, ITextBuffer buffer)
    {
        _View = textView;
        _Buffer = buffer;

        // Creating a Windows Forms control makes sure the current thread has a synchronization
        // context, which is then captured. The constructor must therefore run on the thread that
        // should receive the posted tag updates; it throws if no context is obtained.
        using (var ctl = new Control())
        {
            ctl.CreateControl();
            _UIContext = SynchronizationContext.Current;
            if (_UIContext == null)
                throw new Exception("Cannot get synchronization context of the GUI thread");
        }
    }


    #region ITagger<SpanSmartTag> stuff

    /// <summary>
    /// A tag matches a requested span when it intersects it or when it belongs to a different
    /// snapshot. Static tags are left out if they are dismissed or suppressed; dynamic tags are
    /// left out only if they are suppressed.
    /// </summary>
    public IEnumerable<ITagSpan<SpanSmartTag>> GetTags(NormalizedSnapshotSpanCollection spans)
    {
        List<ITagSpan<SpanSmartTag>> ret=new List<ITagSpan<SpanSmartTag>>();

        foreach (var span in spans)
        {
            lock (_StaticTags)
            {
                foreach (var tag in _StaticTags)
                    if (!tag.IsDismissed && !tag.IsSuppressed)
                    {
                        if (span.Snapshot != tag.Span.Snapshot || span.IntersectsWith(tag.Span))
                            ret.Add(new TagSpan<SpanSmartTag>(tag.Span, tag));
                    }
            }
        }

        foreach (var kv in _DynamicTags)
            if(!((kv.Value as SmartTagAdapter)?.IsSuppressed ?? false))
            {
                foreach (var span in spans)
                {
                    if(span.Snapshot != kv.Value.Span.Snapshot || span.IntersectsWith(kv.Value.Span))
                        ret.Add(new TagSpan<SpanSmartTag>(kv.Value.Span, kv.Value));
                }
            }
        return ret;
    }

    public event EventHandler<SnapshotSpanEventArgs> TagsChanged;

    #endregion

    #region ProcessTags

    public void Dispose()
    {
    }

    #endregion

    #region Tag management

    /// <summary>
    /// The manager stored here is the one that receives exceptions thrown inside the posted
    /// callbacks.
    /// </summary>
    public void AttachProvider(IUniversalSmartTagManager provider)
    {
        _Manager = provider;
        provider.OnBackendAttached(this);
    }

    public void DetachProvider()
    {
        _Manager?.OnBackendDetached();
        _Manager = null;
    }


    /// <summary>
    /// Builds adapters against the view's current snapshot and clamps each span to the snapshot's
    /// end. For example, with a snapshot length of 100, an offset of 90 and a length of 20, the
    /// length becomes 100 - 90 = 10.
    /// </summary>
    public void SetStaticTags(IEnumerable<IStaticSmartTag> tags)
    {
        List<SmartTagAdapter> list = new List<SmartTagAdapter>();

        var snapshot = _View.TextSnapshot;

        if (tags != null)
            foreach (var tag in tags)
            {
                int length = tag.InitialLength;
                if (tag.InitialOffset + tag.InitialLength > snapshot.Length)
                    length = snapshot.Length - tag.InitialOffset;

                var span = new SmartTagAdapter(new SnapshotSpan(snapshot, tag.InitialOffset, length), tag);

                // When a tag is removed, its adapter is marked dismissed and a full refresh is
                // posted.
                tag.TagRemoved += span.OnTagRemoved;
                tag.TagRemoved += Tag_TagRemoved;

                list.Add(span);
            }

        List<SmartTagAdapter> toDestroy;

        // The list is swapped under the lock, and the old tags are disposed afterwards, outside
        // it.
        lock (_Lock)
        {
            toDestroy = _StaticTags;
            _StaticTags = list;
        }
        foreach (var v in toDestroy)
            v.UniversalTag.Dispose();

        // The refresh is posted to the UI context. An exception from a TagsChanged handler goes to
        // the manager instead of propagating.
        _UIContext.Post(_ => {
            try
            {
                TagsChanged?.Invoke(this, new SnapshotSpanEventArgs(new SnapshotSpan(snapshot, 0, snapshot.Length)));
            }
            catch (Exception ex)
            {
                _Manager?.OnBackendException(ex);
            }
        }, null);
    }


    private void Tag_TagRemoved(object sender, EventArgs e)
    {
        _UIContext.Post(fireEvent, null);
    }

    public void RemoveDynamicTag(IUniversalSmartTag tag)
    {
        if (tag == null)
            return;
        // The lambda parameter named fireEvent is the unused post state, not the method of that
        // name. An unknown tag returns without raising TagsChanged.
        _UIContext.Post(fireEvent => {
            try
            {
                if (!_DynamicTags.TryGetValue(tag, out SpanSmartTag obj))
                    return;

                _DynamicTags.Remove(tag);
                var snapshot = _View.TextSnapshot;
                TagsChanged?.Invoke(this, new SnapshotSpanEventArgs(new SnapshotSpan(snapshot, 0, snapshot.Length)));
            }
            catch (Exception ex)
            {
                _Manager?.OnBackendException(ex);
            }
        }, null);
    }

    /// <summary>
    /// A tag that is already present is ignored, so an existing tag's span changes only through
    /// UpdateDynamicTag. A newly added adapter is never suppressed.
    /// </summary>
    public void AddDynamicTag(IUniversalSmartTag tag, FlatSpan span)
    {
        if (tag == null)
            return;
        _UIContext.Post(fireEvent => {
            try
            {
                if (_DynamicTags.ContainsKey(tag))
                    return;

                var snapshot = _View.TextSnapshot;
                _DynamicTags[tag] = new SmartTagAdapter(new SnapshotSpan(snapshot, span.Start, span.Length), tag);

                TagsChanged?.Invoke(this, new SnapshotSpanEventArgs(new SnapshotSpan(snapshot, 0, snapshot.Length)));
            }
            catch (Exception ex)
            {
                _Manager?.OnBackendException(ex);
            }
        }, null);
    }

    /// <summary>
    /// Only replaces a tag that already exists. Passing allowNestedTags as true marks the new
    /// adapter suppressed, which hides it from GetTags.
    /// </summary>
    public void UpdateDynamicTag(IUniversalSmartTag tag, FlatSpan span, bool allowNestedTags)
    {
        if (tag == null)
            return;
        _UIContext.Post(fireEvent => {
            try
            {
                if (!_DynamicTags.ContainsKey(tag))
                    return;
                var snapshot = _View.TextSnapshot;
                _DynamicTags[tag] = new SmartTagAdapter(new SnapshotSpan(snapshot, span.Start, span.Length), tag, allowNestedTags);

                TagsChanged?.Invoke(this, new SnapshotSpanEventArgs(new SnapshotSpan(snapshot, 0, snapshot.Length)));
            }
            catch (Exception ex)
            {
                _Manager?.OnBackendException(ex);
            }
        }, null);
    }

    /// <summary>
    /// Used by Tag_TagRemoved as a posted callback. It always reports the full span of the view's
    /// current snapshot.
    /// </summary>
    private void fireEvent(object _)
    {
        try
        {
            var snapshot = _View.TextSnapshot;
            TagsChanged?.Invoke(this, new SnapshotSpanEventArgs(new SnapshotSpan(snapshot, 0, snapshot.Length)));
        }
        catch(Exception ex)
        {
            _Manager?.OnBackendException(ex);
        }
    }

    #endregion
}
