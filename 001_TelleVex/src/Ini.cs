/*
 * Parses INI-style text, from a file or a string, into nested case-insensitive dictionaries of
 * sections and keys, and reads values back as strings or integers. Both loaders store the split
 * lines in TextLines and then run LoadLines, which rebuilds Sections from them. Every getter goes
 * through IsExistKey, so a missing section and a missing key are treated alike.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace TelleVex
{
    /// <summary>
    /// Section and key names compare case-insensitively with the current culture. Each load replaces
    /// the sections of the one before.
    /// </summary>
    public class IniReader
    {
        /// <summary>
        /// LoadLines works from this field rather than from a parameter, so it must be filled
        /// before LoadLines runs.
        /// </summary>
        public string[] TextLines;
        public IniSectionCollection Sections;

        public IniReader()
        {
            Sections = new IniSectionCollection();
        }
        /// <summary>
        /// 文字列を元に各セクションの情報を構築する
        /// </summary>
        public bool LoadString(string src)
        {
            return LoadString(src, false);
        }

        /// <summary>
        /// ファイルから読み直して各セクションの情報を構築する
        /// </summary>
        /// <param name="filename"></param>
        /// <returns></returns>
        public bool LoadFile(string filename, bool allowOutSection)
        {
            try
            {
                // If the read throws, TextLines and Sections keep their previous contents and
                // false is returned; exceptions thrown inside LoadLines are caught here as well.
                TextLines = File.ReadAllLines(filename);
                return LoadLines(allowOutSection);
            }
            catch (Exception)
            {
            	return false;
            }
        }

        /// <summary>
        /// 文字列を元に各セクションの情報を構築する
        /// </summary>
        public bool LoadString(string src, bool allowOutSection)
        {
            char[] delimiter = new char[] { '\r', '\n' };
            // At most 16*1024 pieces are produced, and any remainder stays in the last one.
            // Splitting on both characters turns each \r\n into an empty entry, which
            // RemoveEmptyEntries drops along with blank lines.
            TextLines = src.Split(delimiter, 16*1024, StringSplitOptions.RemoveEmptyEntries);

            return LoadLines(allowOutSection);
        }

        /// <summary>
        /// 各行を解釈し、各セクションの情報を構築する
        /// </summary>
        /// <param name="allowOutSection">真の場合、セクション定義なしで、冒頭から"default"セクションとして解釈する</param>
        /// <returns></returns>
        protected bool LoadLines(bool allowOutSection)
        {
            string currentSection = "default";
            bool inSection = allowOutSection;   // 真なら暗黙的な default セクションとしてデータの扱いを始める

            // Without allowOutSection, lines before the first header are dropped because inSection
            // stays false until a header is seen.
            Sections.Clear();
            if (allowOutSection)
                Sections.Create(currentSection);

            foreach (string eachLine in TextLines)
            {
                // A header must start and end the line exactly, with no surrounding spaces. Trim
                // removes every leading and trailing bracket, so "[[net]]" names section "net". A
                // repeated section name, or a "[default]" header while allowOutSection is set,
                // makes Create throw ArgumentException.
                if (eachLine.StartsWith("[") && eachLine.EndsWith("]"))
                {
                    char[] delimiter = new char[] { '[', ']' };

                    currentSection = eachLine.Trim(delimiter);
                    Sections.Create(currentSection);
                    inSection = true;
                    continue;
                }

                // Comment markers count only in the first column; lines holding only whitespace
                // are skipped.
                if (inSection && !eachLine.StartsWith("#") && !eachLine.StartsWith(";") && eachLine.Trim().Length > 0)
                {

                    int equalPos = eachLine.IndexOf('=');

                    // equalPos > 0 skips lines with no '=' or with an empty key. The split is at
                    // the first '=' with no trimming, so "a = b=c" stores key "a " with value "
                    // b=c". A repeated key in one section makes Add throw.
                    if (equalPos > 0)
                    {
                        string keyName = eachLine.Substring(0, equalPos);
                        string valueString = eachLine.Substring(equalPos + 1);

                        Sections[currentSection].Add(keyName, valueString);
                    }
                }
            }
            
            return true;
        }

        /// <summary>
        /// 対象のセクション、キーから情報を得る
        /// </summary>
        /// <param name="section">セクション名</param>
        /// <param name="key">キー名</param>
        /// <param name="val">値(目的のセクション、キーになければ、該当無し)</param>
        /// <returns></returns>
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
                return defaultValue;

            return Sections[section][key];
        }

        /// <summary>
        /// The three overloads differ only on a miss: null with false, the caller's default, or an
        /// empty string.
        /// </summary>
        public string GetString(string section, string key)
        {
            if (!IsExistKey(section, key))
                return "";

            return Sections[section][key];
        }

        public bool GetInt(string section, string key, out int val)
        {
            string stringValue;
            if (!GetString(section, key, out stringValue))
            {
                val = 0;
                return false;
            }

            // On a value that does not parse, TryParse sets val to 0 and returns false, so a bad
            // value looks the same as a missing one to callers.
            return int.TryParse(stringValue, out val);
        }

        public int GetInt(string section, string key, int defaultValue)
        {
            int resultValue;
            // The default replaces both missing and unparsable values; for example, "abc" yields
            // defaultValue.
            if (!GetInt(section, key, out resultValue))
                resultValue = defaultValue;

            return resultValue;
        }

        /// <summary>
        /// 目的のセクションにキーが存在するか
        /// </summary>
        /// <param name="section"></param>
        /// <param name="key"></param>
        /// <returns></returns>
        public bool IsExistKey(string section, string key)
        {
            if (Sections.ContainsKey(section) && Sections[section].ContainsKey(key))
                return true;
            else
                return false;
        }
    }

    public class IniSectionCollection : Dictionary<string, IniKeyCollection>
    {
        public IniSectionCollection()
            : base(StringComparer.CurrentCultureIgnoreCase)
        {
        }

        /// <summary>
        /// 新規セクションをコレクションに貯める
        /// </summary>
        /// <param name="sectionName"></param>
        public void Create(string sectionName)
        {
            Add(sectionName, new IniKeyCollection());
        }
    }

    public class IniKeyCollection : Dictionary<string, string>
    {
        public IniKeyCollection()
            : base(StringComparer.CurrentCultureIgnoreCase)
        {
        }
    }
}
