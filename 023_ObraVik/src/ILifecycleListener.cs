/// <summary>
/// Something that follows the debug sessions (a tool window host): started when a session is about to
/// start, asked whether it applies once the session runs (stopped when it does not), and suspended
/// when the session ends.
/// </summary>
interface ILifecycleListener
{
	void Start();

	/// <summary>True when the listener applies to the session and has attached to it</summary>
	bool Evaluate(EngineCore engine, ContextInfo context, DebugSession session);

	void Stop();

	void Resume();

	void Suspend();
}
