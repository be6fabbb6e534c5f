/*
 * Declares smart tags, each exposing invokable actions with text, image and enabled state, and the
 * two-way link between a tag manager and a backend. The backend receives static tags as a batch
 * and dynamic tags one at a time with a FlatSpan position. The manager is told when a backend
 * attaches, detaches or throws.
 */
using System;
using System.Collections.Generic;
using System.Drawing;

namespace Dravidor.LanguageServices.Interfaces
{
    public interface IUniversalSmartTagAction
    {
        void Invoke();
        bool Enabled { get; }
        string Text { get; }
        Image Image { get; }
    }

    public interface IUniversalSmartTag : IDisposable
    {
        bool IsEphemeral { get; }
        IEnumerable<IUniversalSmartTagAction> Actions { get; }
    }

    public interface IStaticSmartTag : IUniversalSmartTag
    {
        int InitialOffset { get; }
        int InitialLength { get; }
        event EventHandler TagRemoved;
    }

    public interface IUniversalSmartTagManager
    {
        void OnBackendAttached(IUniversalSmartTagBackend mgr);
        void OnBackendDetached();
        void OnBackendException(Exception ex);
        
        void RemoveDynamicTag(IUniversalSmartTag tag);
    }

    public interface IUniversalSmartTagBackendClient
    {
        void OnBackendAvailable(IUniversalSmartTagBackend backend);
    }
    
    public interface IUniversalSmartTagBackend
    {
        void AttachProvider(IUniversalSmartTagManager provider);
        void DetachProvider();

        void SetStaticTags(IEnumerable<IStaticSmartTag> tags);
        void RemoveDynamicTag(IUniversalSmartTag tag);
        void AddDynamicTag(IUniversalSmartTag tag, FlatSpan span);
        void UpdateDynamicTag(IUniversalSmartTag tag, FlatSpan newSpan, bool hidden);
    }

    /// <summary>
    /// A plain text range given as a start offset and a length, not an end offset.
    /// </summary>
    public struct FlatSpan
    {
        public int Start;
        public int Length;
    }
}
