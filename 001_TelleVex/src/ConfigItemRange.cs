/*
 * Base validator for configuration values, plus the regex helpers that the derived ranges use; the
 * base Validate rejects every value.
 */
namespace TelleVex
{
	public class ConfigItemRange
	{
		public virtual bool Validate(string s)
		{
			return false;
		}
		public static bool IsAsciiString(string s)
		{
			// An empty string matches here and in IsHexString, but not in IsIdentifiedHexString,
			// which needs at least one \xHH group.
			return System.Text.RegularExpressions.Regex.IsMatch(s, "^[\x20-\x7e]*$");
		}
		public static bool IsHexString(string s)
		{
			return System.Text.RegularExpressions.Regex.IsMatch(s, "^[0-9a-fA-F]*$");
		}
		public static bool IsIdentifiedHexString(string s)
		{
			return System.Text.RegularExpressions.Regex.IsMatch(s, @"^(\\x[0-9a-fA-F]{2})+$");
		}
	}
}
