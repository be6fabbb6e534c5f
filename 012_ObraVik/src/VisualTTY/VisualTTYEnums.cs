namespace VisualTTY
{
	public enum AuthType { Password, PublicKey, OpenSSHKey }

	public enum HeaderOrientation { Top, Left, Right, Bottom }

	/// <summary>
	/// Auto lets the key type be chosen automatically.
	/// </summary>
	public enum RSAKeyType { Auto, RSA, DSA }
}
