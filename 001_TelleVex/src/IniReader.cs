/*
 * Parses INI-style text into sections of key/value pairs and answers lookups through typed getters
 * that fall back to defaults. Section and key lookups ignore case under the current culture. Every
 * load clears the previous sections and rebuilds them from TextLines.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace TelleVex
{
	public class IniReader
	{
		public string[] TextLines;
		public IniSectionCollection Sections;
		public IniReader()
		{
			Sections = new IniSectionCollection();
		}
		public bool LoadString(string src)
		{
			return LoadString(src, false);
		}

		public bool LoadFile(string filename, bool allowOutSection)
		{
			try
			{
				TextLines = File.ReadAllLines(filename);
				return LoadLines(allowOutSection);
			}
			catch (Exception)
			{
				return false;
			}
		}

		public bool LoadString(string src, bool allowOutSection)
		{
			string[] del = { "\r", "\n" };
			TextLines = src.Split(del, 16384, StringSplitOptions.RemoveEmptyEntries);
			return LoadLines(allowOutSection);
		}
		protected bool LoadLines(bool allowOutSection)
		{
			var sectionName = "default";
			// Lines before the first header are dropped unless allowOutSection is set; in that
			// case they go to a section named "default", and a later [default] header throws on
			// the duplicate name.
			var readySection = allowOutSection;
			Sections.Clear();
			if (allowOutSection)
			{
				Sections.Create(sectionName);
			}
			foreach (var line in TextLines)
			{
				if (line.StartsWith("[") && line.EndsWith("]"))
				{
					char[] del = { '[', ']' };
					// Trim removes every leading and trailing bracket, so "[[a]]" names section
					// "a".
					sectionName = line.Trim(del);
					// A repeated section name or key throws from Dictionary.Add; LoadFile catches
					// this and returns false, while LoadString lets it propagate.
					Sections.Create(sectionName);
					readySection = true;
				}else if ((readySection) && (!(line.StartsWith("#"))) && (!(line.StartsWith(";"))) && (line.Trim().Length > 0))
				{
					var strmid = line.IndexOf('=');
					// The key is the text before the first '=' and the value is everything after
					// it, neither trimmed; lines without '=' or starting with '=' are ignored.
					if (strmid > 0)
					{
						var key = line.Substring(0, strmid);
						var val = line.Substring(strmid + 1);
						Sections[sectionName].Add(key, val);
					}
				}
			}

			return true;
		}

		public bool GetString(string section, string key, out string val)
		{
			if (!IsExistKey(section, key))
			{
				val = null;
				return false;
			}
			val = Sections[section][key];
			return true;
		}
		public string GetString(string section, string key, string defaultValue)
		{
			if (!IsExistKey(section, key))
			{
				return defaultValue;
			}
			return Sections[section][key];
		}
		public string GetString(string section, string key)
		{
			if (!IsExistKey(section, key))
			{
				return "";
			}
			return Sections[section][key];
		}

		public bool GetInt(string section, string key, out int val)
		{
			string sVal;
			if (!(GetString(section, key, out sVal)))
			{
				val = 0;
				return false;
			}
			// A value that is present but not numeric returns false, with val set to 0.
			return (int.TryParse(sVal, out val));
		}
		public int GetInt(string section, string key, int defaultValue)
		{
			int val;
			if (!GetInt(section, key, out val))
			{
				val = defaultValue;
			}
			return val;
		}

		public bool IsExistKey(string section, string key)
		{
			if ((Sections.ContainsKey(section)) && (Sections[section].ContainsKey(key)))
			{
				return true;
			}
			return false;
		}
	}
	public class IniSectionCollection : Dictionary<string, IniKeyCollection>
	{
		public IniSectionCollection() : base(StringComparer.CurrentCultureIgnoreCase)
		{
		}
		public void Create(string sectionName)
		{
			Add(sectionName, new IniKeyCollection());
		}
	}
	public class IniKeyCollection : Dictionary<string, string>
	{
		public IniKeyCollection() : base(StringComparer.CurrentCultureIgnoreCase)
		{
		}
	}
}
