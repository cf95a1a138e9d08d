using System;

namespace TelleVex
{
    /// <summary>
    /// TX or RX or BR でフィルタ検索するのに使う
    /// </summary>
    [Flags]
    public enum ConfigTargetModels : int
    {
        /// <summary>
        /// TX
        /// </summary>
        TX = 0x01,
        /// <summary>
        /// RX
        /// </summary>
        RX = 0x02,
        /// <summary>
        /// BR
        /// </summary>
        BR = 0x04,
    }
}
