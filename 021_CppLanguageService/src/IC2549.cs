/// <summary>
/// Holds string constants naming target and install variables.
/// </summary>
public class TargetVariableNames {
	public static string TargetName = "TARGETNAME";
	public static string BinaryDir = "BINARYDIR";
}

public class InstallVariableNames {
	public static string Target = "TARGET";
	public static string DestDir = "DESTDIR";
}
