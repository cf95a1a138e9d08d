/*
 * Status bit flags for a node; restarting, firmware updating and STB mode can be set together.
 */
using System;

namespace TelleVex
{
    /// <summary>
    /// ノードステータスビットマップ
    /// </summary>
    [Flags]
    public enum NodeStatus : uint
    {
        Restarting = 0x00000001,
        FirmwareUpdating = 0x00000002,
        StbMode = 0x00000004,
    }
}
