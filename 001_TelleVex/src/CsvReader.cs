using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
namespace TelleVex
{
    /// <summary>
    /// CsvReader read csv file into a string array of string array.
    /// </summary>
    public class CsvReader
    {
		/// <summary>
		/// CSVファイルの生テキスト行を格納
		/// </summary>
        public string[] TextLines;
		/// <summary>
		/// 各行を配列に格納
		/// </summary>
		public CsvRecord Records;

        public CsvReader()
        {
            this.Records = new CsvRecord();
        }

		/// <summary>
		/// Read from a CSV-formated string.
		/// </summary>
		/// <param name="src"></param>
		/// <returns></returns>
        public bool LoadString(string src)
        {
            char[] crlf = { '\r', '\n' };
            // Empty entries are dropped, so CRLF pairs and blank lines give no records. LoadFile
            // keeps blank lines, each as a one-field record.
            this.TextLines = src.Split(crlf, StringSplitOptions.RemoveEmptyEntries);
            
            /// １行を","区切りで分割して、コレクションに格納
            return LoadLines();
        }

		protected bool LoadLines()
		{
			string[] fields;
			char[] comma;

			// Records are appended and never cleared, so loading twice keeps both sets.
			foreach (string item in this.TextLines)
			{
				comma = new char[] { ',' };
				// At most 1024 fields, and the last one keeps any further commas. Quotes are not
				// handled, so a quoted comma still splits.
				fields = item.Split(comma, 1024, StringSplitOptions.None);

				this.Records.Add(fields);
			}
			return true;
		}

		/// <summary>
		/// Read from the csv file.
		/// </summary>
		/// <param name="filename"></param>
		/// <returns></returns>
		public bool LoadFile(string filename)
        {
            // Any exception, such as a missing file or a failed read, gives false. Rows added
            // before the failure stay in Records.
            try
            {
                this.TextLines = File.ReadAllLines(filename);

                /// １行を","区切りで分割して、コレクションに格納
                return LoadLines();
            }
            catch(Exception)
            {
                /// エラー終了
                return false;
            }
        }
	}

	public class CsvRecord : List<string[]>
	{
		public CsvRecord()
		{
		}
	}
}
