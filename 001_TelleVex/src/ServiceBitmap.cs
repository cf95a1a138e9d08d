/*
 * Bit flags for running services; Video|Audio is 0x3, and 0 means none.
 */
using System;

namespace TelleVex
{
    /// <summary>
    /// サービス稼働状況を表すビットマップ
    /// </summary>
    [Flags]
    public enum ServiceBitmap
    {
        Video = 0x00000001,
        Audio = 0x00000002,
        Data = 0x00000004,
        EthernetBridge = 0x00000008,
    }
}
