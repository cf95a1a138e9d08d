/*
 * Bit flags for what a configuration item allows. They combine with bitwise OR, so Read|Write is
 * 0x3.
 */
using System;

namespace TelleVex
{
    [Flags]
    public enum ConfigItemPermission
    {
        Read = 0x00000001,
        Write = 0x00000002,
        Index = 0x00000010,
        Table = 0x00000020,
        BulkRead = 0x00000100,
        BulkWrite = 0x00000200,
    }
}
