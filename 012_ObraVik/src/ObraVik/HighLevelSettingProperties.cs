namespace ObraVik
{
	// The classes named by [HighLevelSetting] on ObraVikSettings fields. Nothing in the tree
	// reads them beyond their names.
	public class VerboseOutputProperty { }
	public class BackupMakefilesProperty { }
	public class MaxMakefileItemsPerLineProperty { }
	public class PropertyWindowMaximizedProperty { }
	public class EnableIntelliSenseUpdater { }
	public class ExtraSshPtyRequestDelayProperty { }
	public class SshPreferencesWindow { }
	public class OtherDebuggerPreferencesWindow { }
}
