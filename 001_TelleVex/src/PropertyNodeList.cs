using System;

namespace TelleVex
{/// <summary>
    /// ノードタイプ
    /// </summary>
    [Flags]
    public enum NodeTypeBitmap : int
    {
        /// <summary>
        /// NodeTypeBitmap is a bit set that can combine roles, for example Device|Bridge is 0x06.
        /// NodeType below is one value, not flags.
        /// </summary>
        Unknown = 0x00,
        Coordinator = 0x01,
        Device = 0x02,			//Base Station or Multicast Sender
        Bridge = 0x04,			//Multicast Bridge or Unicast Transmitter
        Agent = 0x08,			//Unicast Station
        Software = 0x10
    }

    /// <summary>
    /// ノード種別
    /// </summary>
    public enum NodeType : int
    {
        Unknown = 0,
        TX = 1,
        RX = 2,
        BR = 3,
        Agent = 4,
        BX = 5,
        StaticEntry = 6,
        Software = 7,
        SoftTx = 8,
    }
}
