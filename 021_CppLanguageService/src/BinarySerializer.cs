using System.IO;
using System.Runtime.Serialization.Formatters.Binary;

/// <summary>
/// Packs the engine's results into byte arrays so they cross the remoting boundary in one piece,
/// and unpacks them on the client. A null array stands for "no result" both ways.
/// </summary>
internal static class BinarySerializer
{
	public static byte[] Serialize(object value)
	{
		if (value == null)
			return null;
		using (MemoryStream stream = new MemoryStream())
		{
			new BinaryFormatter().Serialize(stream, value);
			return stream.ToArray();
		}
	}

	public static T Deserialize<T>(byte[] data)
	{
		if (data == null)
			return default(T);
		using (MemoryStream stream = new MemoryStream(data))
			return (T)new BinaryFormatter().Deserialize(stream);
	}
}
