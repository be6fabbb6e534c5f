/*
 * Keeps an ordered list of environment variable assignments plus an optional list of setup files.
 * It converts to and from a pipe-separated string, a dictionary and a key-value list. Merge layers
 * one set over another and can expand %NAME% references against the earlier value. Clone copies
 * both the records and the file list, so edits to the copy do not reach the source.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Xml.Serialization;
using Dravidor;
using ZalmeZa;
using ZalmeZa.Commands;

namespace ZalmeZa.Commands
{
	public class ModifiedEnvirionment
	{
		public List<Record> Records = new List<Record>();
		public List<string> EnvironmentSetupFiles;
		public class Record
		{
			public string VariableName;
			public string Value;

			public override string ToString()
			{
				return string.Format("{0}={1}", VariableName, Value);
			}

			public Record() { }
			public Record(string key, string val)
			{
				VariableName = key;
				Value = val;
			}
			public Record(Record rec) : this(rec.VariableName, rec.Value)
			{
			}
		}

		public ModifiedEnvirionment()
		{
		}

		/// <summary>
		/// Arguments are read as name/value pairs, and an odd trailing argument is dropped;
		/// ("A","1","B") yields only A=1.
		/// </summary>
		public ModifiedEnvirionment(params string[] data)
		{
			for (int i = 0; i < data.Length - 1; i += 2)
				Records.Add(new Record { VariableName = data[i], Value = data[i + 1] });
		}

		public ModifiedEnvirionment Clone()
		{
			List<ModifiedEnvirionment.Record> recs = new List<Record>();
			foreach(var r in Records)
				recs.Add(new Record(r));
			return new ModifiedEnvirionment { Records = recs,
				EnvironmentSetupFiles = EnvironmentSetupFiles == null ? null : new List<string>(EnvironmentSetupFiles)
			};
		}

		/// <summary>
		/// Produces text such as "A=1|B=2|&lt;setup.sh", which TestConversionFromSingleString
		/// parses back. No escaping is applied, so that parse splits on every '|'.
		/// </summary>
		public override string ToString()
		{
			List<string> toks = new List<string>();
			foreach (Record rec in Records)
				toks.Add(rec.ToString());

			if (EnvironmentSetupFiles != null)
				foreach (string fn in EnvironmentSetupFiles)
					toks.Add("<" + fn);

			return string.Join("|", toks.ToArray());
		}

		/// <summary>
		/// The success flag is discarded; whatever tokens parsed are returned, and the rest are
		/// dropped.
		/// </summary>
		public static ModifiedEnvirionment FromSingleString(string str)
		{
			ModifiedEnvirionment rs;
			TestConversionFromSingleString(str, out rs);
			return rs;

		}
		/// <summary>
		/// Null or empty input gives an empty environment and true. For "A=1|junk|&lt;f" the result
		/// is record A=1, setup file f, and false. A token such as "&lt;x=y" contains '=', so it
		/// becomes a record named "&lt;x". Empty tokens, as in "A=1||B=2", also make the result
		/// false.
		/// </summary>
		public static bool TestConversionFromSingleString(string str, out ModifiedEnvirionment env)
		{
			env = new ModifiedEnvirionment();

			if (string.IsNullOrEmpty(str))
				return true;

			bool rs = true;
			foreach (string tok in str.Split('|'))
			{
				int indexOfEq = tok.IndexOf('=');
				if(indexOfEq == -1 && tok.StartsWith("<"))
				{
					if (env.EnvironmentSetupFiles == null)
						env.EnvironmentSetupFiles = new List<string>();
					env.EnvironmentSetupFiles.Add(tok.Substring(1));
				}
				else if (indexOfEq == -1)
					rs = false;
				else
					env.Records.Add(new ModifiedEnvirionment.Record(tok.Substring(0, indexOfEq), tok.Substring(indexOfEq + 1)));
			}

			return rs;
		}

		/// <summary>
		/// A null dictionary gives an empty environment rather than null.
		/// </summary>
		public static ModifiedEnvirionment FromDictionary(Dictionary<string, string> dictionary)
		{
			ModifiedEnvirionment e = new ModifiedEnvirionment();
			if (dictionary == null)
				return e;
			foreach (var kv in dictionary)
				e.Records.Add(new Record(kv.Key, kv.Value));
			return e;
		}

		public List<KeyValuePair<string, string>> ToKeyValueList()
		{
			List<KeyValuePair<string, string>> rs = new List<KeyValuePair<string, string>>();
			foreach (ModifiedEnvirionment.Record rc in Records)
				rs.Add(new KeyValuePair<string, string>(rc.VariableName, rc.Value));
			return rs;
		}

		/// <summary>
		/// Replaces the value of the first record whose name matches exactly (case-sensitive), or
		/// appends a new record when none matches.
		/// </summary>
		public void Set(string key, string value)
		{
			foreach (Record rc in Records)
				if (rc.VariableName == key)
				{
					rc.Value = value;
					return;
				}
			Records.Add(new Record(key, value));
		}

		/// <summary>
		/// Records from second replace same-named records from first in place, keeping first's
		/// order; new names are appended. For example, first PATH=/a merged with second
		/// PATH=%PATH%;/b gives PATH=/a;/b. If either argument is null, the other object is
		/// returned itself, not a copy.
		/// </summary>
		public static ModifiedEnvirionment Merge(ModifiedEnvirionment first, ModifiedEnvirionment second, bool mergeRecordsUsingPercentSyntax = true)
		{
			if (first == null)
				return second;
			if (second == null)
				return first;

			Dictionary<string, int> firstIndexes = new Dictionary<string, int>();
			ModifiedEnvirionment rs = new ModifiedEnvirionment();
			foreach (Record rc in first.Records)
			{
				// With duplicate names in first, the later index wins, so a matching record from
				// second replaces the last duplicate.
				firstIndexes[rc.VariableName] = rs.Records.Count;
				rs.Records.Add(new Record(rc));
			}

			foreach (Record rc in second.Records)
			{
				int fIndex;
				if (firstIndexes.TryGetValue(rc.VariableName, out fIndex))
				{
					string firstValue = rs.Records[fIndex].Value;
					Record r = new Record(rc);
					if(mergeRecordsUsingPercentSyntax)
						r.Value = r.Value.Replace("%" + rc.VariableName + "%", firstValue);
					rs.Records[fIndex] = r;
				}
				else
					rs.Records.Add(new Record(rc));
			}

			// When only one side has setup files, that list object is shared with the result
			// instead of copied; when both do, first's files come before second's.
			if (first.EnvironmentSetupFiles == null)
				rs.EnvironmentSetupFiles = second.EnvironmentSetupFiles;
			else if (second.EnvironmentSetupFiles == null)
				rs.EnvironmentSetupFiles = first.EnvironmentSetupFiles;
			else
			{
				rs.EnvironmentSetupFiles = new List<string>();
				rs.EnvironmentSetupFiles.AddRange(first.EnvironmentSetupFiles);
				rs.EnvironmentSetupFiles.AddRange(second.EnvironmentSetupFiles);
			}
			return rs;
		}
	}
	
	/// <summary>
	/// Adds no members; it has the same records, setup files, parsing and merging as
	/// ModifiedEnvirionment.
	/// </summary>
	public class ExpandedEnvironment : ModifiedEnvirionment
	{
	}
}
