using System;

/// <summary>
/// One edit of a fix-it, as the engine packs them (SymbolUtilities.s1.b). The edit replaces e bytes
/// at byte offset g of file c with k; a tells an addition from a deletion. A move also names the
/// range its text comes from: b bytes at offset j of file f (f null and j -1 when it is no move).
/// </summary>
[Serializable]
public class l41
{
	public bool a;
	public int b;
	public string c;
	public int e;
	public string f;
	public int g;
	public int j = -1;
	public string k;

	/// <summary>
	/// Unpacks the fix-its of one diagnostic; null when there are none.
	/// </summary>
	public static l41[] d(byte[] data)
	{
		return BinarySerializer.Deserialize<l41[]>(data);
	}
}
