/*
 * Splits text into lines and each line on commas, appending the resulting arrays to Records.
 * Quotes get no special handling, and Records is never cleared, so repeated loads accumulate.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace TelleVex
{
	public class CsvReader
	{
		public string[] TextLines;
		public CsvRecord Records;
		public CsvReader()
		{
			Records = new CsvRecord();
		}
		public bool LoadString(string src)
		{
			string[] del = { "\r", "\n" };
			// Empty lines are dropped here, while LoadFile keeps them as one-field records.
			TextLines = src.Split(del, StringSplitOptions.RemoveEmptyEntries);
			return LoadLines();
		}
		protected bool LoadLines()
		{
			foreach (var line in TextLines)
			{
				string[] arr;
				char[] delimiter = { ',' };
				// At most 1024 fields; the last field keeps any further commas.
				arr = line.Split(delimiter, 1024, StringSplitOptions.None);
				Records.Add(arr);
			}
			return true;
		}
		public bool LoadFile(string filename)
		{
			try
			{
				TextLines = File.ReadAllLines(filename);
				return LoadLines();
			}
			catch (Exception)
			{
				return false;
			}
		}
	}
	public class CsvRecord : List<String[]>
	{
	}
}
