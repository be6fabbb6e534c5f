/// <summary>
/// The "implement" smart tags' source of one parse: the file's text, its symbol database (whose e
/// names the interfaces the file may implement) and the parse it belongs to.
/// </summary>
class z3
{
	private readonly SourceFileManager.SourceBuffer _Contents;
	private readonly EntityInfo _Info;
	private readonly DiagnosticsFile _File;

	public z3(SourceFileManager.SourceBuffer contents, EntityInfo info, DiagnosticsFile file)
	{
		_Contents = contents;
		_Info = info;
		_File = file;
	}
}
