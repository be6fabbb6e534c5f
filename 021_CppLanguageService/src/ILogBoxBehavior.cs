/// <summary>
/// How a log box treats its contents: with AutoClear the lines are dropped each time the box's
/// window is created anew (the tool window reopened), otherwise they are kept.
/// </summary>
public interface ILogBoxBehavior
{
	bool AutoClear { get; set; }
}
