/*
 * Keeps settings in a string map loaded once by the constructor; the properties go through Get and
 * Set, and only Save writes the file, rewriting it whole from the map.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Melbetro.RpgMaker.Translator
{
	/// <summary>
	/// settings.ini: Key=Value lines. Keys it doesn't know are kept when it is saved.
	/// </summary>
	public class Settings
	{
		private readonly string path;
		private readonly Dictionary<string, string> values = new Dictionary<string, string>();

		public Settings(string path)
		{
			this.path = path;
			// Each line splits at its first '=' with both sides trimmed, so "a = b=c" gives key
			// "a" and value "b=c"; lines without '=' are dropped and a repeated key keeps its last
			// value.
			if (File.Exists(path))
				foreach (string line in File.ReadAllLines(path))
					if (line.Contains('='))
						values[line.Substring(0, line.IndexOf('=')).Trim()] = line.Substring(line.IndexOf('=') + 1).Trim();
		}

		public string SelectedGameHash { get { return Get("SelectedGameHash"); } set { Set("SelectedGameHash", value); } }
		public string CacheHash { get { return Get("CacheHash"); } set { Set("CacheHash", value); } }
		/// <summary>
		/// A missing key reads as false; "true" counts in any letter case.
		/// </summary>
		public bool FastTest { get { return string.Equals(Get("FastTest"), "true", StringComparison.OrdinalIgnoreCase); } }

		public void Save()
		{
			File.WriteAllLines(path, values.Select(x => x.Key + "=" + x.Value));
		}

		private string Get(string key)
		{
			return values.TryGetValue(key, out string value) ? value : null;
		}

		private void Set(string key, string value)
		{
			if (value == null) values.Remove(key);
			else values[key] = value;
		}
	}
}
