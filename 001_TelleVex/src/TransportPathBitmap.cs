using System;

namespace TelleVex
{
    /// <summary>
    /// サービス
    /// </summary>
    [Flags]
    public enum TransportPathBitmap : uint
    {
        /// <summary>
        /// 0x80000000 bluetoothの接続が確立している/していないでフラグが上下する
        /// </summary>
        BluetoothConnection = 0x80000000,

        /// <summary>
        /// 0x40000000 uwbの接続が確立している/していないでフラグが上下する
        /// </summary>
        UwbConnection = 0x40000000,

        /// <summary>
        /// 0x20000000 無線LANの接続が確立している/していないでフラグが上下する
        /// </summary>
        WifiConnection = 0x20000000,

        /// <summary>
        /// 0x10000000 有線LANの接続が確立している/していないでフラグが上下する
        /// </summary>
        EthernetConnection = 0x10000000,
    }
}
