/*
 * Declares access to target memory for a memory view. ReadAsync returns an IMemoryReadOperation
 * that exposes Start, Cancel and a Done event, along with the read bytes, their address, a skipped
 * count and AnnotatedMemoryRegion items. The accessor also writes bytes, evaluates address
 * expressions, annotates addresses and stores preferences per window number. It raises events when
 * contents are invalidated, when readability changes or when the session exits.
 */
using System;

namespace GalleRio
{
    public interface IBackgroundMemoryAccessor
    {
        IMemoryReadOperation ReadAsync(ulong address, int byteCount, bool useLiveEngine, bool retrieveRegionAnnotations);
        ulong EvaluateAddressExpression(string expr, bool takeAddressMode);
        event EventHandler ContentsInvalidated;
        bool IsContentsReadable(bool useLiveMode);
        event EventHandler ContentsReadableChanged;
        bool SupportsLiveMode { get; }
        bool SupportsAnnotation { get; }
        MemoryWindowPreferences GetPreferences(int number);
        void SetPreferences(int number, MemoryWindowPreferences value);
        int AddressSizeInBytes { get; }
        event EventHandler SessionExiting;
        void WriteSync(ulong address, byte[] bytes, bool useLiveEngine);
        void RequestBreakIn(string message);
        string AnnotateAddress(ulong start);
        void AddToVisualWatch(ulong start, int count, MemoryWindowDataWidth dataWidth, MemoryWindowDataFormat dataFormat);
        void AddToLiveVariables(ulong start, MemoryWindowDataWidth dataWidth, MemoryWindowDataFormat dataFormat);
        void GoToLocation(AnnotatedMemoryRegion annotation);
    }

    public interface IMemoryReadOperation
    {
        void Start();
        event EventHandler Done;
        byte[] Result { get; }
        ulong Address { get; }
        int SkippedBytes { get; }
        int RequestedLength { get; }
        /// <summary>
        /// Tag is a settable slot that lets the caller attach its own state to an operation.
        /// </summary>
        object Tag { get; set; }
        AnnotatedMemoryRegion[] RegionAnnotations { get; }
        void Cancel();
    }
}
