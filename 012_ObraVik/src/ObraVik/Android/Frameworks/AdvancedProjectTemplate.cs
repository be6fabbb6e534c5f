/*
 * A project template is a named root plus a list of setup actions run against a new project. Each
 * action resolves its target paths against the project directory and its source paths against the
 * template directory. The XmlInclude attributes let XML serialization read the four action
 * subclasses into the abstract SetupAction array.
 */
using System;
using System.Linq;
using System.IO;
using System.Text.RegularExpressions;
using System.Security.AccessControl;
using System.Xml.Serialization;

namespace ObraVik.Android.Frameworks
{
	public class AdvancedProjectTemplate
	{
		public string Name;
		public string ProjectRoot;
		public SetupAction[] AdditionalSetupActions;
		public string[] NonPortableFiles;

		[XmlInclude(typeof(SetupAction.CopyFile)), XmlInclude(typeof(SetupAction.CopyDirectory))]
		[XmlInclude(typeof(SetupAction.DeleteFile)), XmlInclude(typeof(SetupAction.FindAndReplace))]
		public abstract class SetupAction
		{
			public abstract void Execute(string projectDirectory, string templateDirectory);

			public class CopyFile : SetupAction
			{
				public string SourcePath;
				public string TargetPath;

				public override void Execute(string projectDirectory, string templateDirectory)
				{
					string targetFile = Path.Combine(projectDirectory, TargetPath);
					// The target's parent folder is created first so that nested TargetPath values
					// work. File.Copy without the overwrite flag throws if the target already
					// exists.
					Directory.CreateDirectory(Path.GetDirectoryName(targetFile));
					File.Copy(Path.Combine(templateDirectory, SourcePath), targetFile);
				}
			}

			public class CopyDirectory : SetupAction
			{
				public string SourcePath;
				public string TargetPath;

				public override void Execute(string projectDirectory, string templateDirectory)
				{
					string targetDirectory = Path.Combine(projectDirectory, TargetPath);
					Directory.CreateDirectory(targetDirectory);
					DirectoryReader.CopyDirectory(Path.Combine(templateDirectory, SourcePath), targetDirectory, null);
				}
			}

			public class DeleteFile : SetupAction
			{
				public string Path;
				public override void Execute(string projectDirectory, string templateDirectory)
				{
					string targetPath = System.IO.Path.Combine(projectDirectory, Path);
					// A missing file is not an error; the action then does nothing.
					if (File.Exists(targetPath))
						File.Delete(targetPath);
				}
			}

			public class FindAndReplace : SetupAction
			{
				public string Path;
				public string Find;
				public string Replace;

				public override void Execute(string projectDirectory, string templateDirectory)
				{
					string targetPath = System.IO.Path.Combine(projectDirectory, Path);
					string[] lines = File.ReadAllLines(targetPath);
					bool isModified = false;

					// Find is a regular expression, but Replace is inserted literally, so group
					// references such as $1 are not expanded. Lines are matched one at a time, so
					// a pattern cannot span lines.
					Regex re = new Regex(Find);
					for(int i = 0; i < lines.Length; i++)
					{
						MatchCollection matches = re.Matches(lines[i]);
						if (matches.Count == 0)
							continue;

						// Matches are replaced from last to first so that earlier indexes stay
						// valid. For "a1b2" with Find \d and Replace #, index 3 gives "a1b#", then
						// index 1 gives "a#b#".
						for (int j = matches.Count - 1; j >= 0; j--)
							lines[i] = lines[i].Substring(0,matches[j].Groups[0].Index) + Replace + lines[i].Substring(matches[j].Groups[0].Length + matches[j].Groups[0].Index);

						isModified = true;
					}

					// The file is rewritten only when at least one line matched.
					if(isModified)
						File.WriteAllLines(targetPath, lines);
				}
			}
		}
		public override string ToString()
		{
			return Name;
		}
	}
}
