/*
 * Maps text positions between the buffer as it was when tracking began and the buffer after a
 * series of edits. The linked list holds the surviving stretches of original text in order. Each
 * record's Position is where its stretch began originally and Removed is the stretch's length.
 * Inserted is the distance of the stretch's current start from the previous stretch's current
 * start, so current starts are found by summing Inserted while walking. Gaps between stretches are
 * added text.
 */
using System;
using System.Collections.Generic;

public class TextChangeTracker
{
	/// <summary>
	/// Set when RecordChange throws; no code in this class clears it.
	/// </summary>
	private bool m_inconsistent;
	private LinkedList<ChangeRecord> m_changes = new LinkedList<ChangeRecord>();
	/// <summary>
	/// The edit cursor and lookup cursor each cache a located range; the lookup cursor is reset on
	/// every edit because the list changes under it.
	/// </summary>
	private RangeCursor m_editCursor = new RangeCursor();
	private RangeCursor m_lookupCursor = new RangeCursor();

	public TextChangeTracker()
	{
		// Starts with one stretch at the origin that maps the text to itself, with length
		// PositionDelta.Max.
		m_changes.AddFirst(new ChangeRecord() { Inserted = PositionDelta.Zero, Position = TrackingPoint.Origin, Removed = PositionDelta.Max });
	}

	public void TrackEdit(TextPoint start, TextPoint oldEnd, TextPoint newEnd)
	{
		RecordChange(new TrackingPoint(start), new TrackingPoint(oldEnd), new TrackingPoint(newEnd));
	}

	public bool ContainsRange(TextPoint start, TextPoint end)
	{
		return IsInsertedRange(new TrackingPoint(start), new TrackingPoint(end));
	}

	/// <summary>
	/// All three points are in current coordinates before the edit; the text from start to oldEnd
	/// is replaced by text ending at newEnd.
	/// </summary>
	private void RecordChange(TrackingPoint start, TrackingPoint oldEnd, TrackingPoint newEnd)
	{
		try {
			m_lookupCursor.Reset();
			// The results are discarded; these calls only throw when oldEnd or newEnd lies before
			// start.
			TrackingPoint.Subtract(oldEnd, start);
			TrackingPoint.Subtract(newEnd, start);

			// Returns the last stretch starting strictly before start, or a null node.
			TrackingRange range = m_editCursor.LocateForward(m_changes, start);

			// The edit lies strictly inside one stretch, so the stretch is split around it. For
			// example, an edit on the initial stretch with start (0,5), oldEnd (0,8) and newEnd
			// (0,10) leaves a 5-column stretch at original (0,0), new text from (0,5) to (0,10),
			// and a second stretch at current (0,10) mapping to original (0,8).
			if (range.node != null && TrackingPoint.IsAtOrAfter(range.EndPoint, oldEnd)) {
				// ChangeRecord is a struct, so changes are made on a copy that must be written
				// back to the node.
				ChangeRecord record = range.node.Value;
				record.Removed = TrackingPoint.Subtract(start, range.position);

				TrackingRange next = range.node.Next != null ? range.Next() : default(TrackingRange);
				PositionDelta offset = TrackingPoint.Subtract(oldEnd, range.position);
				ChangeRecord split = new ChangeRecord() {
					Position = TrackingPoint.Add(range.node.Value.Position, offset),
					Inserted = TrackingPoint.Subtract(newEnd, range.position),
					Removed = TrackingPoint.Subtract(range.EndPoint, oldEnd)
				};

				range.node.Value = record;
				LinkedListNode<ChangeRecord> added = m_changes.AddAfter(range.node, split);

				// The following stretch is re-measured from the new stretch at oldEnd; both points
				// are pre-edit, so the edit's shift cancels out.
				if (added.Next != null && next.node != null) {
					ChangeRecord following = added.Next.Value;
					following.Inserted = TrackingPoint.Subtract(next.position, oldEnd);
					added.Next.Value = following;
				}

				return;
			}

			TrackingRange current;

			// No stretch starts before start, so the walk begins at the first stretch.
			if (range.node == null) {
				current = new TrackingRange() { node = m_changes.First, position = TrackingPoint.Add(TrackingPoint.Origin, m_changes.First.Value.Inserted) };
				m_editCursor.Reset();
			} else if (TrackingPoint.IsAfter(range.EndPoint, start)) {
				current = range.Next();
			} else {
				ChangeRecord record = range.node.Value;
				record.Removed = TrackingPoint.Subtract(start, range.position);
				range.node.Value = record;
				current = range.Next();
			}

			// Drops each stretch ending at or before oldEnd, since the edit covered it fully;
			// running off the list throws.
			while (current.node != null && TrackingPoint.IsAfter(current.EndPoint, oldEnd)) {
				if (current.node.Next == null)
					throw new Exception("Unexpected end of range");

				TrackingRange following = current.Next();
				m_changes.Remove(current.node);
				current = following;
			}

			if (current.node == null)
				throw new Exception("Unexpected null range");

			// The next kept stretch starts at or after oldEnd, so only its distance from the
			// preceding stretch changes, by the edit's net growth or shrinkage.
			if (TrackingPoint.IsBefore(current.position, oldEnd)) {
				TrackingPoint shifted = TrackingPoint.Add(newEnd, TrackingPoint.Subtract(current.position, oldEnd));
				ChangeRecord record = current.node.Value;
				record.Inserted = TrackingPoint.Subtract(shifted, range.position);
				current.node.Value = record;
			} else {
				PositionDelta skipped = TrackingPoint.Subtract(oldEnd, current.position);
				TrackingPoint oldEndPoint = current.EndPoint;
				ChangeRecord record = current.node.Value;
				record.Removed = TrackingPoint.Subtract(current.EndPoint, oldEnd);
				record.Position = TrackingPoint.Add(record.Position, skipped);
				record.Inserted = TrackingPoint.Subtract(newEnd, range.position);

				// The next stretch's Inserted becomes the trimmed length plus the unchanged gap,
				// using oldEndPoint read before the record is written back.
				if (current.node.Next != null) {
					PositionDelta gap = TrackingPoint.Subtract(TrackingPoint.Add(current.position, current.node.Next.Value.Inserted), oldEndPoint);
					TrackingPoint nextStart = TrackingPoint.Add(TrackingPoint.Add(current.position, record.Removed), gap);
					ChangeRecord nextRecord = current.node.Next.Value;
					nextRecord.Inserted = TrackingPoint.Subtract(nextStart, current.position);
					current.node.Next.Value = nextRecord;
				}

				current.node.Value = record;
			}
		} catch {
			m_inconsistent = true;
			throw;
		}
	}

	/// <summary>
	/// Maps a current position to the original one. Returns false and leaves point unchanged when,
	/// in Any mode, the position lies in added text, or when the tracker is inconsistent and
	/// throwOnError is false.
	/// </summary>
	public bool TryTrackPosition(ref TextPoint point, bool throwOnError = true, MatchMode mode = MatchMode.Any)
	{
		TrackingPoint result = MapToOriginal(new TrackingPoint(point), throwOnError, mode);

		if (!result.IsValid)
			return false;

		point = result.position;
		return true;
	}

	/// <summary>
	/// Maps an original position to the current one; in Any mode a position with no match yields
	/// TextPoint.Invalid.
	/// </summary>
	internal TextPoint TrackPosition(TextPoint point, MatchMode mode, bool throwOnError = true)
	{
		return MapToCurrent(new TrackingPoint(point), mode, throwOnError).position;
	}

	private TrackingPoint MapToOriginal(TrackingPoint point, bool throwOnError = true, MatchMode mode = MatchMode.Any)
	{
		if (m_inconsistent) {
			if (throwOnError)
				throw new Exception("Change tracker has an inconsistent state.");

			return TrackingPoint.Limit;
		}

		TrackingRange range = m_lookupCursor.LocateBackward(m_changes, point);

		while (true) {
			// A stretch starting past point means point lies in added text. For example, current
			// (0,7) after the split example walks to the stretch at (0,10) and gives Limit in Any
			// mode.
			if (range.node == null || TrackingPoint.IsAtOrAfter(range.position, point)) {
				if (mode == MatchMode.Exact)
					return range.position;

				return TrackingPoint.Limit;
			}

			// Keeps the offset inside the stretch; after the split example, current (0,12) maps to
			// (0,8) plus 2, which is (0,10).
			if (TrackingPoint.IsBefore(point, range.position) && TrackingPoint.IsWithin(point, range.EndPoint))
				return TrackingPoint.Add(range.node.Value.Position, TrackingPoint.Subtract(point, range.position));

			if (range.node.Next == null) {
				if (mode == MatchMode.Exact)
					return range.EndPoint;

				return TrackingPoint.Limit;
			}

			range = range.Next();
		}
	}

	/// <summary>
	/// True when start to end lies wholly in added text: before the first stretch, between a
	/// stretch's end and the next stretch's start, or after the last stretch.
	/// </summary>
	private bool IsInsertedRange(TrackingPoint start, TrackingPoint end)
	{
		if (m_inconsistent)
			return false;

		TrackingRange range = m_lookupCursor.LocateBackward(m_changes, start);

		if (range.node == null) {
			LinkedListNode<ChangeRecord> first = m_changes.First;
			return TrackingPoint.IsBefore(TrackingPoint.Add(default(TrackingPoint), first.Value.Inserted), end);
		}

		TrackingRange next = range.Next();

		if (TrackingPoint.IsBefore(start, range.EndPoint)) {
			if (next.node == null || TrackingPoint.IsAfter(end, next.position))
				return true;
		}

		return false;
	}

	/// <summary>
	/// Walks every record from the head. For example, after the split example original (0,9) maps
	/// to (0,11). The deleted original (0,6) gives Limit in Any mode and (0,10) in Exact mode.
	/// </summary>
	private TrackingPoint MapToCurrent(TrackingPoint point, MatchMode mode, bool throwOnError = true)
	{
		if (m_inconsistent) {
			if (throwOnError)
				throw new Exception("Change tracker has an inconsistent state.");

			return TrackingPoint.Limit;
		}

		TrackingPoint current = TrackingPoint.Origin;

		foreach (ChangeRecord record in m_changes) {
			current = TrackingPoint.Add(current, record.Inserted);
			TrackingPoint end = TrackingPoint.Add(record.Position, record.Removed);

			if (TrackingPoint.IsBefore(point, record.Position) && TrackingPoint.IsWithin(point, end))
				return TrackingPoint.Add(current, TrackingPoint.Subtract(point, record.Position));

			if (TrackingPoint.IsAtOrAfter(record.Position, point)) {
				if (mode == MatchMode.Exact)
					return current;

				return TrackingPoint.Limit;
			}
		}

		return TrackingPoint.Limit;
	}

	/// <summary>
	/// The comparison helpers compute: IsBefore a &gt;= b, IsAfter a &lt;= b, IsWithin a &lt; b,
	/// and IsAtOrAfter a &gt; b.
	/// </summary>
	private struct TrackingPoint
	{
		public readonly TextPoint position;

		public TrackingPoint(TextPoint position)
		{
			this.position = position;
		}

		/// <summary>
		/// Throws when a precedes b, so every PositionDelta produced here is non-negative.
		/// </summary>
		public static PositionDelta Subtract(TrackingPoint a, TrackingPoint b)
		{
			if (a.position < b.position)
				throw new InvalidOperationException("Cannot subtract larger position from smaller position");

			return new PositionDelta(a.position - b.position);
		}

		public static TrackingPoint Add(TrackingPoint a, PositionDelta b)
		{
			return new TrackingPoint(a.position + b.length);
		}

		public bool IsValid
		{
			get
			{
				return position.IsValid;
			}
		}

		public static bool IsBefore(TrackingPoint a, TrackingPoint b)
		{
			return a.position >= b.position;
		}

		public static bool IsAfter(TrackingPoint a, TrackingPoint b)
		{
			return a.position <= b.position;
		}

		public static bool IsWithin(TrackingPoint a, TrackingPoint b)
		{
			return a.position < b.position;
		}

		public static bool IsAtOrAfter(TrackingPoint a, TrackingPoint b)
		{
			return a.position > b.position;
		}

		public override string ToString()
		{
			return position.ToString();
		}

		public static readonly TrackingPoint Origin = new TrackingPoint(new TextPoint(0, 0));
		/// <summary>
		/// Limit wraps TextPoint.Invalid, so IsValid is false for it; lookups return it when there
		/// is no match.
		/// </summary>
		public static readonly TrackingPoint Limit = new TrackingPoint(TextPoint.Invalid);
	}

	private struct PositionDelta
	{
		public TextOffset length;

		public static readonly PositionDelta Zero = new PositionDelta(default(TextOffset));
		public static readonly PositionDelta Max = new PositionDelta(new TextOffset() { Lines = 1073741822 });

		public PositionDelta(TextOffset length)
		{
			this.length = length;
		}

		public override string ToString()
		{
			return length.ToString();
		}
	}

	/// <summary>
	/// Pairs a record with its current start; Next returns a range with a null node past the end of
	/// the list.
	/// </summary>
	private struct TrackingRange
	{
		public TrackingPoint position;
		public LinkedListNode<ChangeRecord> node;

		public TrackingPoint EndPoint
		{
			get
			{
				return TrackingPoint.Add(position, node.Value.Removed);
			}
		}

		public TrackingRange Next()
		{
			if (node == null || node.Next == null)
				return default(TrackingRange);

			return new TrackingRange() { position = TrackingPoint.Add(position, node.Next.Value.Inserted), node = node.Next };
		}
	}

	/// <summary>
	/// Successive queries at or after the cached range resume from it; a query behind it restarts
	/// from the head.
	/// </summary>
	private class RangeCursor
	{
		private TrackingRange m_cursor;

		/// <summary>
		/// Returns the last range starting strictly before point, or a default range if the first
		/// range starts at or after point.
		/// </summary>
		public TrackingRange LocateForward(LinkedList<ChangeRecord> list, TrackingPoint point)
		{
			if (!m_cursor.position.IsValid || m_cursor.node == null || TrackingPoint.IsBefore(m_cursor.position, point)) {
				m_cursor.node = list.First;
				m_cursor.position = TrackingPoint.Add(TrackingPoint.Origin, m_cursor.node.Value.Inserted);
			}

			while (m_cursor.node.Next != null && TrackingPoint.IsWithin(TrackingPoint.Add(m_cursor.position, m_cursor.node.Next.Value.Inserted), point)) {
				m_cursor.node = m_cursor.node.Next;
				m_cursor.position = TrackingPoint.Add(m_cursor.position, m_cursor.node.Value.Inserted);
			}

			if (TrackingPoint.IsBefore(m_cursor.position, point))
				return default(TrackingRange);

			return m_cursor;
		}

		/// <summary>
		/// Returns the last range starting at or before point, or a default range if the first
		/// range starts after point.
		/// </summary>
		public TrackingRange LocateBackward(LinkedList<ChangeRecord> list, TrackingPoint point)
		{
			if (!m_cursor.position.IsValid || m_cursor.node == null || TrackingPoint.IsAtOrAfter(m_cursor.position, point)) {
				m_cursor.node = list.First;
				m_cursor.position = TrackingPoint.Add(TrackingPoint.Origin, m_cursor.node.Value.Inserted);
			}

			while (m_cursor.node.Next != null && TrackingPoint.IsAfter(TrackingPoint.Add(m_cursor.position, m_cursor.node.Next.Value.Inserted), point)) {
				m_cursor.node = m_cursor.node.Next;
				m_cursor.position = TrackingPoint.Add(m_cursor.position, m_cursor.node.Value.Inserted);
			}

			if (TrackingPoint.IsAtOrAfter(m_cursor.position, point))
				return default(TrackingRange);

			return m_cursor;
		}

		/// <summary>
		/// Clearing the node forces the next locate call to restart from the head.
		/// </summary>
		public void Reset()
		{
			m_cursor.node = null;
		}
	}

	private struct ChangeRecord
	{
		public TrackingPoint Position;
		public PositionDelta Inserted;
		public PositionDelta Removed;
	}

	/// <summary>
	/// Any returns Limit for positions with no counterpart; Exact returns a stretch boundary
	/// instead.
	/// </summary>
	public enum MatchMode
	{
		Any = 0,
		Exact = 1,
	}
}
