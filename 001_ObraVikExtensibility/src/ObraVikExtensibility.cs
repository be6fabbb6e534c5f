namespace ObraVikExtensibility
{
	/// <summary>
	/// A structure passed to SendFiles containing the files that the user needs to upload to the target.
	/// </summary>
	public abstract class QueuedUploadedFile
	{
		/// <summary>
		/// The folder where the file will need to be copied on the remote target (often needs to be created).
		/// </summary>
		public readonly string RemotePath;

		/// <summary>
		/// The file name without path. May need to be created on the target.
		/// If the file is a symlink, this will specify the name of the link, not the actual target.
		/// </summary>
		public readonly string RemoteFileName;

		/// <summary>
		/// Size of the file in bytes.
		/// </summary>
		public abstract long Size { get; }

		/// <summary>
		/// Copies the contents of the file to the specified stream.
		/// </summary>
		/// <param name="stream">Target stream.</param>
		/// <param name="tempBuffer">A temporary buffer that the function can use for I/O operations.</param>
		/// <param name="length">Numnber of bytes to copy.</param>
		/// <param name="progress">Callback that will receive the copied file length on a regular basis.</param>
		public abstract void CopyTo(System.IO.Stream stream, byte[] tempBuffer, long length, SimpleProgressHandler progress = null);

		/// <summary>
		/// A user-friendly name to be displayed in the progress dialog.
		/// </summary>
		public abstract string UserFriendlyName { get; }

		/// <summary>
		/// Initializes a new instance of the <see cref="T:ObraVikExtensibility.QueuedUploadedFile"/> class.
		/// </summary>
		/// <param name="remotePath">Remote folder that contains the file.</param>
		/// <param name="remoteFileName">Remote file name.</param>
		protected QueuedUploadedFile(string remotePath, string remoteFileName)
		{
			// Both names are stored exactly as passed, with no null check, trimming or joining, so
			// a subclass that needs a combined remote path must build it from RemotePath and
			// RemoteFileName itself.
			RemotePath = remotePath;
			// For a symlink this is the name of the link, so a target implementation should create
			// the link under this name rather than under the name of the file it points to.
			RemoteFileName = remoteFileName;
		}
	}

	/// <summary>
	/// Stores identifying information about a connection to a custom target.
	/// This structure will be serialized to the project file.
	/// </summary>
	public struct CustomTargetConnectionParameters
	{
		/// <summary>
		/// Serialized target specifier (opaque for ObraVik), typically returned by the factory's CreateAndRememberNewConnectionInteractively() method.
		/// </summary>
		public readonly string TargetSpecifier;

		/// <summary>
		/// The specifier is kept as an opaque string and is the only field, so whatever a factory
		/// needs to reconnect later must be packed into it, because this struct is what gets
		/// written to the project file.
		/// </summary>
		public CustomTargetConnectionParameters(string specifier)
		{
			// A default-constructed instance leaves TargetSpecifier null, so code receiving these
			// parameters cannot assume a non-null specifier.
			TargetSpecifier = specifier;
		}
	}
}
