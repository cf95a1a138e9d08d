/*
 * STB feature bit flags. Zero means legacy or no support, and any set bit combines with the
 * others.
 */
using System;

namespace TelleVex
{
    /// <summary>
    /// StbFeature用のフラグ値
    /// </summary>
    [Flags]
    public enum StbFeatureFlags : int
    {
        LegacyOrNotSupport = 0x00000000,
        FlagsSupport = 0x00000001,
        MultiLayers = 0x00000002,
        SdCardMedia = 0x00000004,
        Reserved0x08 = 0x00000008,
        SupportFormat1 = 0x00000010,
        SupportFormat2 = 0x00000020
    }
}
