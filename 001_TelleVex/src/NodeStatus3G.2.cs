using System;

namespace TelleVex
{
   /// <summary>
    /// ステータスの３rd Generationのビットマップ
    /// </summary>
    [Flags]
    public enum NodeStatus3GBitmap : uint
    {
        /// <summary>
        /// The bits between DenyGroupError and Bridge are not defined here.
        /// </summary>
        DenyGroupError = 0x00000001,
        Bridge = 0x08000000,
        StaticNode = 0x10000000,

        /// <summary>
        /// Unicast
        /// </summary>
        ConnectionUnicast = 0x20000000,

        /// <summary>
        /// Multicast
        /// </summary>
        ConnectionMulticast = 0x40000000,

        /// <summary>
        /// Coordinator is the top bit, which is why the enum is uint. As an int this value would be
        /// negative.
        /// </summary>
        Coordinator = 0x80000000,
    }

    /// <summary>
    /// ステータスの３rd Generationのサブコード
    /// </summary>
    public enum NodeStatus3Gsubcode : int
    {
        /// <summary>
        /// Subcodes are single values, not flags. Per their notes, 0x04 applies to TX only and 0x05
        /// to RX only.
        /// </summary>
        PowerUp = 0x00,
        NoData = 0x01,
        Running = 0x02,
        Maintenance = 0x03,
        /// <summary>
        /// TX専用コード
        /// </summary>
        NoRtpConnection = 0x04,
        /// <summary>
        /// RX専用コード
        /// </summary>
        Restarting = 0x05,
    }   
}
