using System;

namespace TelleVex
{
    /// <summary>
    /// ネットワーク接続での接続経路を表す
    /// </summary>
    [Flags]
    public enum ConnectionType : int
    {
        /// <summary>
        /// These are flags, so a route can combine bits, for example Remote|Bridge is 0x22. The
        /// Force bits start at 0x1000, apart from the route bits.
        /// </summary>
        None = 0x00,
        Direct = 0x01,          //HWAddr based access  ARPテーブルによってユニキャストMACアドレスに直結する場合なので、外部からまたは一部のみのAPI経由(TXのIPAddr情報)からしか取得できない
        Remote = 0x02,          //MULTICAST based access　マルチキャストによる接続
        StaticEntry = 0x04,     //STATIC MULTICAST ROUTING Configのコマンドにより固定経路を記録するエントリー CmdHandlerKey__GALREDEX_ADD_NODEMACTABLE
        Static = 0x08,          //FIXED UNICAST ROUTING　静的に定義される経路であるかどうか。
        Agent = 0x10,            //INDIRECT UNICAST ROUTING　Agentを介した通信
        Bridge = 0x20,
        IpAddressOutOfRange = 0x40, //(getNodeListで取ってくるIPアドレスの範囲が**.**.**.のFFであるなど、範囲外の場合に使われる)
        
        ForceDirect = 0x1000,   //TEST MODE ONLY
        ForceRemote = 0x2000,   //TEST MODE ONLY
        ForceAgent = 0x4000,    //TEST MODE ONLY
    }
}
