/*
 * Reference-counts access to a FileTracker. Each SearchContextHandle adds one to its context's
 * count, and releasing the last handle disposes the context and with it the tracker. A handle
 * gives up its count once, even if it is disposed repeatedly or finalized, and Clone adds another
 * holder of the same context. TryRefresh skips the tracker check while the engine's request count
 * is unchanged and less than a second has passed.
 */
using System;
using System.Threading;

internal class SearchContext : IDisposable
{
	public class SearchContextHandle : IDisposable
	{
		private SearchContext context;

		public SearchContext Owner => this.context;

		public SearchContextHandle(SearchContext context)
		{
			this.context = context;
			// The count starts at zero, so the first handle takes it to one; a context for which
			// no handle was made is not disposed by any handle.
			Interlocked.Increment(ref this.Owner.refCount);
		}

		public void Dispose()
		{
			// Exchange lets only the first Dispose or the finalizer see the context and decrement,
			// so with two handles the context is disposed only when the second is released.
			SearchContext previous = Interlocked.Exchange(ref this.context, null);
			if (previous != null && Interlocked.Decrement(ref previous.refCount) == 0)
			{
				previous.Dispose();
			}
		}

		~SearchContextHandle()
		{
			this.Dispose();
		}

		public SearchContextHandle Clone()
		{
			return new SearchContextHandle(this.context);
		}

		public SourceFileManager.SymbolEntry Lookup(MethodSignature signature, string name, bool strict, ScanOptions options)
		{
			// Null when the handle was released or the tracker lookup gives nothing; options is
			// passed as its int value.
			SymbolUtilities.SymbolLookup lookup = this.context?.GetTracker()?.LookupSymbol(signature, name, strict, (int)options);
			if (lookup == null)
			{
				return null;
			}
			return new SourceFileManager.SymbolEntry
			{
				Info = signature,
				Overloads = lookup.GetSymbols()
			};
		}
	}

	private int refCount;

	public readonly DiagnosticsFile Owner;

	private readonly FileTracker tracker;

	private readonly SourceFileManager fileManager;

	private static int nextId;

	public readonly int Id;

	private DateTime lastRefreshTime;

	/// <summary>
	/// A start value of -1 makes the first call check the tracker unless the engine also reports
	/// -1.
	/// </summary>
	private long lastRequestCount = -1L;

	public SearchContext(SourceFileManager fileManager, DiagnosticsFile owner, FileTracker tracker)
	{
		this.Owner = owner;
		this.fileManager = fileManager;
		this.tracker = tracker;
		this.Id = Interlocked.Increment(ref SearchContext.nextId);
	}

	public bool Validate()
	{
		return this.fileManager.IsParseResultUsable(this.tracker);
	}

	public void Dispose()
	{
		try
		{
			// Errors from disposing the tracker are swallowed.
			this.tracker.Dispose();
		}
		catch
		{
		}
	}

	public static SearchContextHandle Acquire(SearchContext context)
	{
		if (context == null)
		{
			return null;
		}
		return new SearchContextHandle(context);
	}

	internal FileTracker GetTracker()
	{
		return this.tracker;
	}

	internal bool TryRefresh(CppEngine2 engine)
	{
		FileTracker current = this.tracker;
		if (current == null)
		{
			return false;
		}
		long requestCount = engine.RequestCount;
		// Within a second and with no new engine requests, the last positive answer is reused; a
		// failed check leaves the timestamps alone, so the next call checks again.
		if (requestCount == this.lastRequestCount && (DateTime.Now - this.lastRefreshTime).TotalSeconds < 1.0)
		{
			return true;
		}
		if (!current.IsUpToDate())
		{
			return false;
		}
		this.lastRequestCount = requestCount;
		this.lastRefreshTime = DateTime.Now;
		return true;
	}
}
