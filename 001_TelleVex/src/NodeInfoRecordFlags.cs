/*
 * Bit flags, one per node information field, that combine by bitwise OR into a 64-bit mask. Some
 * summaries name the key each field is read with.
 */
using System;

namespace TelleVex
{
    [Flags]
    public enum NodeInfoRecordFlags : ulong
    {
        /// <summary>
        /// NODE_NIDで取ってくる
        /// </summary>
        MacAddr = 0x0000000000000001,
        Model = 0x0000000000000002,
        /// <summary>
        /// NODE_NIDで取ってくる
        /// </summary>
        HostName = 0x0000000000000004,
        Alias = 0x0000000000000008,
        /// <summary>
        /// DEV_IPA で取ってくる
        /// </summary>
        IpAddress = 0x0000000000000010,
        /// <summary>
        /// SYS_GN で取ってくる
        /// </summary>
        GroupNumber = 0x0000000000000020,
        /// <summary>
        /// FPGAバージョン
        /// </summary>
        FpgaVersion = 0x0000000000000040,
        FirmwareVersion = 0x0000000000000080,
        Resolution = 0x0000000000000100,
        Rssi = 0x0000000000000200,
        FrameRate = 0x0000000000000400,
        TimeStamp = 0x0000000000000800,
        /// <summary>
        /// フラグ情報（エラー状態やサービスの状態）
        /// </summary>
        Services = 0x0000000000001000,
        Status = 0x0000000000002000,
        VideoStatus = 0x0000000000004000,
        Type = 0x0000000000008000,
        Routing = 0x0000000000010000,
        AuthPassword = 0x0000000000020000,
        CacheObject = 0x0000000000040000,
        /// <summary>
        /// SxRpc組み込みバージョン。
        /// </summary>
        MiraRiaVersion = 0x00800000,
        /// <summary>
        /// The values jump from 0x40000 to 0x800000, and ORing with zero leaves each one a single
        /// bit, so ExpireTime is 0x01000000. Bits 19–22 and bits above 28 are unassigned.
        /// </summary>
        ExpireTime = 0x00000000 | 0x01000000,
        AudioStatus = 0x00000000 | 0x02000000,
        InterfaceNumber = 0x00000000 | 0x04000000,
        Uptime = 0x00000000 | 0x08000000,
        StbFeature = 0x00000000 | 0x10000000,
    }
}
