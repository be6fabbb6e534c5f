namespace VisualTTY
{
#if OTHER_VERSION // older copy: SSHConnectionSettings.cs's AuthType is built
	public enum AuthType { Password, PublicKey, OpenSSHKey }
#endif

	public enum HeaderOrientation { Top, Left, Right, Bottom }

	/// <summary>
	/// Auto lets the key type be chosen automatically.
	/// </summary>
#if OTHER_VERSION // older copy: SSHConnectionSettings.cs's RSAKeyType is built
	public enum RSAKeyType { Auto, RSA, DSA }
#endif
}
