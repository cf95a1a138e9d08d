/*
 * Value types a configuration item can carry, each with a fixed explicit number from 0 to 9.
 */
namespace TelleVex
{
    /// <summary>
    /// コンフィグ項目の値タイプ
    /// </summary>
    public enum ConfigItemValueType
    {
        Integer = 0,
        DwordHex = 1,
        String = 2,
        Enum = 3,
        EnumRadioButton = 4,
        Ipv4 = 5,
        Ipv6 = 6,
        WepKey = 7,
        VideoModeEnum = 8,
        VideoModeEnumX5 = 9,
    }
}
