/*
 * Wraps a language-service smart tag and its span in a text snapshot as an editor SmartTag.
 * SmartTagAdapter only adds the span. SmartTagAdapterImpl picks the ephemeral or factoid type from
 * the wrapped tag and turns its actions into ActionAdapter objects. It also carries a Hidden flag
 * fixed at construction and a Removed flag set by the tag's removal event.
 */
using System;
using System.Collections.Generic;
using Microsoft.VisualStudio.Language.Intellisense;
using Microsoft.VisualStudio.Text;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Dravidor.LanguageServices.Interfaces;
using System.Collections.ObjectModel;
using System.IO;

namespace ValdaVan
{
    class SmartTagAdapter : SmartTag
    {
        public readonly SnapshotSpan Span;

        public SmartTagAdapter(SmartTagType smartTagType, ReadOnlyCollection<SmartTagActionSet> actionSets, SnapshotSpan snapshotSpan) : base(smartTagType, actionSets)
        {
            Span = snapshotSpan;
        }
    }

    class SmartTagAdapterImpl : SmartTagAdapter
    {
        private bool _Removed;
        public readonly Dravidor.LanguageServices.Interfaces.IUniversalSmartTag WrappedTag;
        public readonly bool Hidden;

        public SmartTagAdapterImpl(SnapshotSpan snapshotSpan, Dravidor.LanguageServices.Interfaces.IUniversalSmartTag tag, bool hidden = false)
            : base(tag.IsEphemeral ? SmartTagType.Ephemeral : SmartTagType.Factoid, WrapActionSet(tag), snapshotSpan)
        {
            WrappedTag = tag;
            Hidden = hidden;
        }

        /// <summary>
        /// Always yields exactly one action set, which is empty when the tag has no actions, so the
        /// base SmartTag is never given a null collection.
        /// </summary>
        private static ReadOnlyCollection<SmartTagActionSet> WrapActionSet(IUniversalSmartTag tag)
        {
            List<SmartTagActionSet> result = new List<SmartTagActionSet>();
            List<ISmartTagAction> actions = new List<ISmartTagAction>();
            if (tag.Actions != null)
                foreach (var action in tag.Actions)
                    actions.Add(new ActionAdapter(action));

            SmartTagActionSet set = new SmartTagActionSet(actions.AsReadOnly());
            result.Add(set);
            return result.AsReadOnly();
        }

        private class ActionAdapter : ISmartTagAction
        {
            IUniversalSmartTagAction _Action;
            ImageSource _CachedIcon;

            public ActionAdapter(IUniversalSmartTagAction action)
            {
                _Action = action;
            }

            /// <summary>
            /// Returns null, so no nested action sets are offered.
            /// </summary>
            public ReadOnlyCollection<SmartTagActionSet> ActionSets
            {
                get { return null; }
            }

            public string DisplayText
            {
                // Null text becomes empty, and each underscore is doubled: "Go_To" shows as
                // "Go__To", because a single underscore in WPF menu text marks an access key.
                get { return (_Action.Text??"").Replace("_","__"); }
            }

            public ImageSource Icon
            {
                get
                {
                    // The bitmap is saved as PNG into a memory stream and rewound so BitmapImage
                    // reads from the start. When the action has no image, null is returned and the
                    // lookup repeats on the next call.
                    if (_CachedIcon != null)
                        return _CachedIcon;

                    var bmp = _Action.Image;
                    if (bmp != null)
                    {
                        var image = new BitmapImage();
                        image.BeginInit();
                        MemoryStream ms = new MemoryStream();
                        bmp.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                        ms.Seek(0, SeekOrigin.Begin);
                        image.StreamSource = ms;
                        image.EndInit();
                        _CachedIcon = image;
                    }
                    return _CachedIcon;
                }
            }

            public void Invoke()
            {
                _Action.Invoke();
            }

            public bool IsEnabled
            {
                get { return _Action.Enabled; }
            }
        }

        public bool Removed
        {
            get { return _Removed; }
        }

        /// <summary>
        /// SmartTagger subscribes this to the wrapped tag's TagRemoved event. The flag never
        /// resets, and GetTags skips the tag afterwards.
        /// </summary>
        internal void OnTagRemoved(object sender, EventArgs e)
        {
            _Removed = true;
        }

    }
}
