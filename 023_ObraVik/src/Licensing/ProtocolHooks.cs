/// <summary>
/// The second table of licence data, delivered through the licence session's protocol. The
/// package registers DataCallback, which keeps the bytes in CallbackRegistry.
/// </summary>
public static class ProtocolHooks
{
	/// <summary>Receives the session's licence data; set by the package when it starts</summary>
	public static ValueCallback<byte[]> DataCallback;

	/// <summary>The data delivered through DataCallback, as the checks read it</summary>
	public static readonly ChecksumHost.Table ChecksumTable = new ChecksumHost.Table(() => CallbackRegistry.Data);
}

/// <summary>
/// Keeps what the licence session hands the package: the data ProtocolHooks.DataCallback delivers
/// and the source of the session's code chunks.
/// </summary>
public static class CallbackRegistry
{
	public static byte[] Data;
	public static ValueHolder Holder;
}

/// <summary>
/// Holds one object for the licence layer (the package puts ChecksumSource.Default in it).
/// </summary>
public class ValueHolder
{
	public readonly object Value;

	public ValueHolder(object value)
	{
		Value = value;
	}
}
