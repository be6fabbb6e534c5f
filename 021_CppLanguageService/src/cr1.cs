using System;
using System.Collections.Generic;
using Dravidor.LanguageServices.Interfaces;

/// <summary>
/// Several static smart tags at one error-list entry shown as one: it covers all their spans, offers
/// all their actions, is ephemeral only if each of them is, and is removed when any of them is.
/// </summary>
class cr1 : IStaticSmartTag
{
	private readonly IStaticSmartTag[] _Tags;

	public cr1(IStaticSmartTag[] tags)
	{
		_Tags = tags;
		foreach (IStaticSmartTag tag in tags)
			tag.TagRemoved += OnTagRemoved;
	}

	void OnTagRemoved(object sender, EventArgs e)
	{
		EventHandler handler = TagRemoved;
		if (handler != null)
			handler(this, e);
	}

	public int InitialOffset
	{
		get
		{
			int start = int.MaxValue;
			foreach (IStaticSmartTag tag in _Tags)
				start = Math.Min(start, tag.InitialOffset);
			return start;
		}
	}

	public int InitialLength
	{
		get
		{
			int end = 0;
			foreach (IStaticSmartTag tag in _Tags)
				end = Math.Max(end, tag.InitialOffset + tag.InitialLength);
			return end - InitialOffset;
		}
	}

	public event EventHandler TagRemoved;

	public bool IsEphemeral
	{
		get
		{
			foreach (IStaticSmartTag tag in _Tags)
				if (!tag.IsEphemeral)
					return false;
			return true;
		}
	}

	public IEnumerable<IUniversalSmartTagAction> Actions
	{
		get
		{
			foreach (IStaticSmartTag tag in _Tags)
				foreach (IUniversalSmartTagAction action in tag.Actions)
					yield return action;
		}
	}

	public void Dispose()
	{
		foreach (IStaticSmartTag tag in _Tags)
		{
			tag.TagRemoved -= OnTagRemoved;
			tag.Dispose();
		}
	}
}
