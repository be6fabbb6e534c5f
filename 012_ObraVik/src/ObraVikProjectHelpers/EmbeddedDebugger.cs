/*
 * Stores a string dictionary as a KeyValue array, a form XmlSerializer can handle, with static
 * helpers that convert in both directions. EmbeddedDebuggerExtension pairs a DebugMethodID with
 * such a property set.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace ObraVikProjectHelpers
{
	public class PropertyDictionary
	{
		public class KeyValue
		{
			public string Key;
			public string Value;
		}
		
		public KeyValue[] Entries;

		public PropertyDictionary()
		{
			Entries = new KeyValue[0];
		}

		/// <summary>
		/// A null dictionary gives an empty array. Entry order follows the dictionary's
		/// enumeration.
		/// </summary>
		public static PropertyDictionary MakePropertyDictionary(Dictionary<string, string> dict)
		{
			if (dict == null)
				return new PropertyDictionary();

			KeyValue[] arr = new KeyValue[dict.Count];
			int index = 0;
			foreach (var kv in dict)
				arr[index++] = new KeyValue() { Key = kv.Key, Value = kv.Value };

			return new PropertyDictionary() { Entries = arr };
		}

		public static Dictionary<string, string> ReadPropertyDictionary(PropertyDictionary dictionary)
		{
			var ret = new Dictionary<string, string>();
			// A null dictionary or null array gives an empty result. Duplicate keys keep the last
			// value read.
			if (dictionary != null && dictionary.Entries != null)
			{
				foreach (KeyValue kv in dictionary.Entries)
					ret[kv.Key] = kv.Value;
			}
			return ret;
		}
	}

	public class EmbeddedDebuggerExtension
	{
		public string DebugMethodID;
		public PropertyDictionary DebuggerProperties;
	}
}
