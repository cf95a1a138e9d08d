/*
 * Three string range classes each override Validate so that a string must first match a character
 * rule (ASCII, digits only, or a hostname label) before the base ConfigStringItemRange check runs.
 * Each ToString picks a resource format string from the inherited min and max. The static helpers
 * report whether a variable id belongs to the digit-string or hostname kind.
 */
using System;
using System.Text.RegularExpressions;
using TelleVex.Properties;

namespace TelleVex
{
    public class ConfigAsciiStringItemRange : ConfigStringItemRange
    {
        public ConfigAsciiStringItemRange(String smin, String smax) : base(smin, smax) { }
        public override bool Validate(String s)
        {
            // A string with non-ASCII characters is rejected here and never reaches base.Validate.
            if (!ConfigItemRange.IsAsciiString(s)) { return false; }
            return base.Validate(s);
        }
        public override string ToString()
        {
            // A zero min picks the format that shows only max; any other min shows both bounds.
            if (min == 0)
            {
                return string.Format(Resources.ConfigItem_ASCStringMax, max);
            }
            else
            {
                return string.Format(Resources.ConfigItem_ASCString, min, max);
            }
        }
    }


    public class ConfigNumbersStringItemRange : ConfigStringItemRange
    {
        public ConfigNumbersStringItemRange(String smin, String smax) : base(smin, smax) { }
        public static bool IsNumverStrVarId(uint varid)
        {
            // Only PINCODE returns true; every other id returns false.
            if (varid == (uint)VarIdMap.PINCODE) { return true; }
            return false;
        }

        public override bool Validate(String s)
        {
            // Because of "*", an empty string passes this check and is left to base.Validate;
            // "123" passes, "12a" is rejected here.
            if (Regex.IsMatch(s, "^[0-9]*$"))
            {
                return base.Validate(s);
            }
            return false;
        }

        public override string ToString()
        {
            // min == 0 is tested first, so min = max = 0 still uses the max-only format.
            if (min == 0)
            {
                return string.Format(Resources.ConfigItem_NumMax, max);
            }
            else if (min == max)
            {
                return string.Format(Resources.ConfigItem_NumEqual, max);
            }
            else
            {
                return string.Format(Resources.ConfigItem_Num, min, max);
            }
        }
    }

    public class ConfigHostnameStringItemRange : ConfigStringItemRange
    {
        public ConfigHostnameStringItemRange(String smin, String smax) : base(smin, smax) { }
        public static bool IsHostnameVarId(uint varid)
        {
            if (varid == (uint)VarIdMap.HOST_NAME) { return true; }
            return false;
        }

        public override bool Validate(String s)
        {
            // The string must start and end with a letter or digit, with hyphens allowed only
            // inside: "my-host" passes, "-host", "host-" and "" fail.
            if (Regex.IsMatch(s, @"^[a-zA-Z0-9]([a-zA-Z0-9-]*[a-zA-Z0-9])?$"))
            {
                return base.Validate(s);

            }
            return false;
        }
        public override string ToString()
        {
            if (min == 0)
            {
                return string.Format(Resources.ConfigItem_HostNameMax, max);
            }
            else
            {
                return string.Format(Resources.ConfigItem_HostName, min, max);
            }
        }
    }

}
