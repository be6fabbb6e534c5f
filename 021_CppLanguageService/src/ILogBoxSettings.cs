/// <summary>
/// Which columns a log box prints before each line's text: the time stamp and the name of the
/// component (source) that wrote it.
/// </summary>
public interface ILogBoxSettings
{
	bool ShowTimestamps { get; set; }

	bool ShowSourceNames { get; set; }
}
