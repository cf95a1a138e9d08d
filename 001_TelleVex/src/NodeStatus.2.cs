/*
 * Converts raw protocol values into the types used elsewhere, and back where a reverse mapping
 * exists. NodeStatus3G decodes a 32-bit status word into a node type, a node status and a video
 * status. NodeTypeConverter maps type bitmaps to and from NodeType, and ServiceNameConverter
 * builds a short display string. ResolutionInfo and MirariaVersionConverter pack and unpack fixed
 * bit fields of a 32-bit value, ServiceInfoX5 splits one byte into two nibbles, and
 * MiraRiaResultParser classifies result codes. No class calls another, and only NodeStatus3G,
 * ResolutionInfo and ServiceInfoX5 hold state.
 */
using System;
using Mvds;

namespace TelleVex
{
    /// <summary>
    /// ノード状態ビットマップ
    /// 送信機ST-TX150での型
    /// </summary>
    public class NodeStatus3G
    {
        /// <summary>
        /// 初期型でのNodeStatus
        /// </summary>
        protected NodeStatus3GBitmap Status3G;
        /// <summary>
        /// MVDS-4Gでのステータス情報
        /// </summary>
        public NodeStatus NodeStatus4G;
        /// <summary>
        /// 4GでのVideoStatusBitmap
        /// </summary>
        public VideoStatusBitmap VideoStatus4G;
        /// <summary>
        /// 4GでのNodeTypeBitmap
        /// </summary>
        public NodeType NodeType4G;
        /// <summary>
        /// コンストラクタ
        /// </summary>
        public NodeStatus3G()
        {
            // Every bitmap is zero and the type is Unknown; nothing is decoded.
            this.Status3G = 0;
            this.NodeStatus4G = 0;
            this.VideoStatus4G = 0;
            this.NodeType4G = NodeType.Unknown;
        }

        /// <summary>
        /// MVDS-4Gでのステータス情報へ変換する
        /// </summary>
        /// <param name="ns"></param>
        public NodeStatus3G(UInt32 ns)
        {
            this.Status3G = (NodeStatus3GBitmap) ns;
            // Bridge is tested first, so a word with both the Bridge and Coordinator bits becomes
            // BR, and a word with neither becomes RX.
            if ((Status3G & NodeStatus3GBitmap.Bridge) != 0)
            {
                this.NodeType4G = NodeType.BR;
            }
            else if ((Status3G & NodeStatus3GBitmap.Coordinator) != 0)
            {
                this.NodeType4G = NodeType.TX;
            }
            else
            {
                this.NodeType4G = NodeType.RX;
            }
            // Both are cleared before decoding because ConvertNodeStatus3Gsub sets at most one of
            // them. NodeType4G is set first because the NoRtpConnection case reads it.
            this.VideoStatus4G = 0;
            this.NodeStatus4G = 0;
            // Takes bits 23 to 26 of the word as the sub-code. Example: ns = 0x01800000 gives (ns
            // >> 23) & 0x0f = 3.
            this.ConvertNodeStatus3Gsub((NodeStatus3Gsubcode)(int)((ns >> 23) & 0x0f));
        }
        /// <summary>
        /// MVDS-3Gでのステータス情報の変換とNodeStatus.Status4Gへのセットを行う
        /// </summary>
        /// <param name="status3gs"></param>
        public void ConvertNodeStatus3Gsub(NodeStatus3Gsubcode status3gs)
        {
            // Restarting sets NodeStatus4G, Maintenance and Running set VideoStatus4G, and
            // NoRtpConnection sets it only for TX. Any other sub-code, or NoRtpConnection on
            // another type, leaves both fields as they were.
            if (status3gs == NodeStatus3Gsubcode.Restarting)
            {
                this.NodeStatus4G = NodeStatus.Restarting;
            }
            else if (status3gs == NodeStatus3Gsubcode.Maintenance)
            {
                this.VideoStatus4G = VideoStatusBitmap.MaintenanceMode;
            }
            else if (status3gs == NodeStatus3Gsubcode.Running)
            {

                this.VideoStatus4G = VideoStatusBitmap.InputDetected | VideoStatusBitmap.Output;
            }
            else if (status3gs == NodeStatus3Gsubcode.NoRtpConnection)
            {
                if (this.NodeType4G == NodeType.TX)
                {
                    this.VideoStatus4G = VideoStatusBitmap.Unknown3gdata;
                }
            }
        }
    }

    /// <summary>
    /// グローバルNodeStatusの変換機能
    /// </summary>
    public class NodeTypeConverter
    {
        /// <summary>
        /// NodeTypeBitmapからNodeTypeへの変換
        /// </summary>
        /// <param name="bm"></param>
        /// <returns></returns>
        public static NodeType NodeTypeBitmapToNodeType(NodeTypeBitmap bm)
        {
            // Matches whole combinations exactly, so any bitmap that is not one of the seven
            // listed combinations gives Unknown.
            switch (bm)
            {
                case NodeTypeBitmap.Coordinator:
                    return NodeType.TX;
                case NodeTypeBitmap.Device:
                    return NodeType.RX;
                case NodeTypeBitmap.Device | NodeTypeBitmap.Bridge:
                    return NodeType.BR;
                case NodeTypeBitmap.Coordinator | NodeTypeBitmap.Agent:
                    return NodeType.Agent;
                case NodeTypeBitmap.Coordinator | NodeTypeBitmap.Device | NodeTypeBitmap.Bridge:
                    return NodeType.BX;
                case NodeTypeBitmap.Coordinator | NodeTypeBitmap.Software:
                    return NodeType.SoftTx;
                case NodeTypeBitmap.Software:
                    return NodeType.Software;
                default:
                    return NodeType.Unknown;
            }
        }

        /// <summary>
        /// NodeTypeからNodeTypeBitmapへの変換
        /// </summary>
        /// <param name="nt"></param>
        /// <returns></returns>
        public static NodeTypeBitmap NodeTypeToNodeTypeBitmap(NodeType nt)
        {
            // This is the inverse of the method above for the seven named types, so converting one
            // of them to a bitmap and back returns the same type. Every other type gives
            // NodeTypeBitmap.Unknown.
            switch (nt)
            {
                case NodeType.TX:
                    return NodeTypeBitmap.Coordinator;
                case NodeType.RX:
                    return NodeTypeBitmap.Device;
                case NodeType.BR:
                    return (NodeTypeBitmap.Device | NodeTypeBitmap.Bridge);
                case NodeType.Agent:
                    return (NodeTypeBitmap.Coordinator | NodeTypeBitmap.Agent);
                case NodeType.BX:
                    return (NodeTypeBitmap.Coordinator | NodeTypeBitmap.Device | NodeTypeBitmap.Bridge);
                case NodeType.Software:
                    return NodeTypeBitmap.Software;
                case NodeType.SoftTx:
                    return (NodeTypeBitmap.Coordinator | NodeTypeBitmap.Software);
                default:
                    return NodeTypeBitmap.Unknown;
            }
        }
    }

    /// <summary>
    /// サービス名を前後関係で書き込める文字列に変換するヘルパークラス
    /// </summary>
    public class ServiceNameConverter
    {
        /// <summary>
        /// サービスのビットマップから、"V/A/D"等の文字列に変換する
        /// </summary>
        /// <param name="bmp"></param>
        /// <returns></returns>
        public static string BitmapToString(ServiceBitmap bmp)
        {
            // Letters are appended in V, A, D order, with a slash only between letters that are
            // present. Example: Video | Data gives "V/D", and a bitmap with none of the three
            // gives an empty result.
            string ret = "";
            if ((bmp & ServiceBitmap.Video) != 0)
            {
                ret += "V";
            }
            if ((bmp & ServiceBitmap.Audio) != 0)
            {
                if (ret.Length > 0)
                {
                    ret += "/";
                }
                ret += "A";
            }
            if ((bmp & ServiceBitmap.Data) != 0)
            {
                if (ret.Length > 0)
                {
                    ret += "/";
                }
                ret += "D";
            }
            return ret;
        }
    }
   
    /// <summary>
    /// 解像度情報を保持するクラス
    /// </summary>
    public class ResolutionInfo
    {
        /// <summary>
        /// 水平解像度
        /// </summary>
        public uint HPixel;
        /// <summary>
        /// 垂直解像度
        /// </summary>
        public uint VPixel;
        /// <summary>
        /// インタレースならtrue
        /// </summary>
        public bool Interlace;

        /// <summary>
        /// 初期化
        /// </summary>
        public ResolutionInfo()
        {
            this.HPixel  = 0;
            this.VPixel  = 0;
            this.Interlace = false;
        }

        /// <summary>
        /// 初期化
        /// </summary>
        /// <param name="h">水平解像度</param>
        /// <param name="v">垂直解像度</param>
        public ResolutionInfo(uint h, uint v)
        {
            this.HPixel = h;
            this.VPixel = v;
            this.Interlace = false;
        }

        /// <summary>
        /// 初期化
        /// </summary>
        /// <param name="h">水平解像度</param>
        /// <param name="v">垂直解像度</param>
        /// <param name="i">インタレース解像度ならtrue</param>
        public ResolutionInfo(uint h, uint v, bool i)
        {
            this.HPixel = h;
            this.VPixel = v;
            this.Interlace = i;
        }

        /// <summary>
        /// 初期化
        /// </summary>
        /// <param name="dw"></param>
        public ResolutionInfo(uint dw)
        {
            this.ConvertFromDword(dw);
        }

        /// <summary>
        /// 32ビットデータから解像度情報を取得
        /// </summary>
        /// <param name="dw">32ビットデータ</param>
        public void ConvertFromDword(uint dw)
        {
            // Bit 31 is the interlace flag. VPixel sits in bits 0 to 10 and HPixel in bits 16 to
            // 26, so each is limited to 0 to 2047. Example: 0x87800438 decodes to 1920 by 1080
            // interlaced.
            if ((0x80000000 & dw) == 0)
            {
                this.Interlace = false;
            }
            else
            {
                this.Interlace = true;
            }
            this.VPixel = (dw & 0x7ff);
            this.HPixel = (dw >> 16) & 0x7ff;
        }

       /// <summary>
        /// 解像度情報を表示用文字列に変換
       /// </summary>
       /// <returns>水平x垂直[i]</returns>
        public override string ToString()
        {
            string res;

            // A zero in either dimension, as the default constructor leaves, prints "---".
            // Example: 1920 by 1080 interlaced prints "1920x1080i".
            if( this.HPixel == 0 || this.VPixel == 0)
            {
                res = "---";
            }
            else
            { 
                res = string.Format("{0}x{1}", this.HPixel, this.VPixel);
                if (this.Interlace == true)
                {
                    res += "i";
                }
            }
            return res;
        }

        /// <summary>
        /// ビットマップ形式での解像度表現に変換
        /// </summary>
        /// <returns></returns>
        public uint ConvertToDword()
        {
            // Reverses ConvertFromDword with the same masks, so a dimension above 2047 keeps only
            // its low 11 bits. Example: 1920 by 1080 interlaced packs to 0x87800438.
            UInt32 dw = 0;
            if (this.Interlace == true)
            {
                dw |= 0x80000000;
            }
            dw |= this.VPixel & 0x7ff;
            dw |= (this.HPixel & 0x7ff) << 16;
            return dw;
        }

        /// <summary>
        /// 同一比較の実装
        /// </summary>
        /// <param name="obj">比較対象</param>
        /// <returns></returns>
        public override bool Equals(object obj)
        {
            // Equality and the hash both use the packed word, so instances that pack to the same
            // word compare equal and hash alike.
            if (obj is ResolutionInfo && ((ResolutionInfo)obj).ConvertToDword() == this.ConvertToDword())
            {
                return true;
            }
            return false;
        }
        /// <summary>
        /// Equalsをオーバーライドしたのでオーバーライドしないといけないもの
        /// </summary>
        /// <returns></returns>
        public override int GetHashCode()
        {
            return (int)this.ConvertToDword();
        }

    }
    /// <summary>
    /// SxRPCバージョン文字列を32bit符号無し整数に変換
    /// SxRpcデータ中ではネットワークバイトオーダーで格納されている
    /// </summary>
    public class MirariaVersionConverter
    {
        /// <summary>
        /// SxRpcバージョン文字列を32bit符号無し整数に変換
        /// </summary>
        /// <param name="VersionString">バージョン文字列（例：１.１.７）</param>
        /// <returns>変換結果</returns>
        public static UInt32 FromString(string VersionString)
        {
            UInt32 ret = 0;
            int i;
            // Splits on dots and spaces and packs up to three numbers into bits 16, 8 and 0, each
            // masked to 8 bits. Example: "1.1.7" gives 0x010107 and "1.2" gives 0x010200. Parsing
            // stops at the first missing or non-numeric part and keeps what was packed so far, so
            // "x.1" gives 0.
            string[] elem = VersionString.Split(new char[]{'.',' '});
            if( elem[0].Length > 0  && int.TryParse(elem[0], out i))
            {
                ret |= (uint)((i & 0xff) << 16);
            }
            else
            {
                return ret;
            }
            if (elem.Length > 1 && elem[1].Length > 0 && int.TryParse(elem[1], out i))
            {
                ret |= (uint)((i & 0xff) << 8);
            }
            else
            {
                return ret;
            }
            if (elem.Length > 2 && elem[2].Length > 0 && int.TryParse(elem[2], out i))
            {
                ret |= (uint)(i & 0xff);
            }
            return ret;
        }

        /// <summary>
        /// メジャーバージョンを抜き出す
        /// </summary>
        /// <param name="versionId">バージョン情報</param>
        /// <returns>32bit符号無し整数</returns>
        public static uint GetMajorVersion( uint versionId )
        {
            // Reads back the fields that FromString packs: bits 16 to 23 here, 8 to 15 for the
            // minor and 0 to 7 for the bugfix. Example: 0x010107 gives 1, 1 and 7.
            return ((versionId >> 16) & 0xff);
        }
        /// <summary>
        /// マイナーバージョンを抜き出す（SxRPCバージョンのみ）
        /// </summary>
        /// <param name="versionId">バージョン情報</param>
        /// <returns>32bit符号無し整数</returns>
        public static uint GetMinorVersion(uint versionId)
        {
            return ((versionId >> 8) & 0xff);
        }
        /// <summary>
        /// バグフィックスバージョンを抜き出す（SxPRCバージョンのみ）
        /// </summary>
        /// <param name="versionId">バージョン情報</param>
        /// <returns>32bit符号無し整数</returns>
        public static uint GetBugfixVersion(uint versionId)
        {
            return ((versionId & 0xff));
        }

        /// <summary>
        /// バージョンの先後関係を評価する
        /// </summary>
        /// <param name="versionId">バージョン情報ID</param>
        /// <param name="major">比較対象のメジャーバージョン</param>
        /// <param name="minor">比較対象のマイナーバージョン</param>
        /// <param name="bugfix">比較対象のバグフィックス</param>
        /// <returns>versionIdの値が同じか大きいならtrue</returns>
        public static bool IsHigherVersion(uint versionId, uint major, uint minor, uint bugfix)
        { 
            // Packs the parts in FromString's layout, so one unsigned comparison orders versions
            // by major first, and equal versions also give true. Example: 1.1.7 against 1.2.0
            // compares 0x010107 with 0x010200 and gives false. A part above 255 keeps only its low
            // 8 bits.
            return IsHigherVersion( versionId, ((major & 0xff) << 16) | ((minor & 0xff) << 8) | (bugfix & 0xff) );
        }

        /// <summary>
        /// バージョンの先後関係を評価する
        /// </summary>
        /// <param name="versionId">バージョン情報ID</param>
        /// <param name="baseId">比較対象のバージョン情報</param>
        /// <returns>versionIdの値が同じか大きいならtrue</returns>
        public static bool IsHigherVersion(uint versionId, uint baseId)
        {
            return (versionId >= baseId);
        }

        /// <summary>
        /// 文字列に変換する
        /// </summary>
        /// <param name="versionId"></param>
        /// <returns>例："1.1.7"</returns>
        public static string ToString(uint versionId)
        {
            // Prints the three fields joined with dots, so a value from FromString("1.2") prints
            // as "1.2.0".
            return string.Format("{0}.{1}.{2}", GetMajorVersion(versionId), GetMinorVersion(versionId), GetBugfixVersion(versionId));
        }
    }

    /// <summary>
    /// MVDS-4Gのサービスステータスとサービスの有無の情報を操作するクラス
    /// </summary>
    public class ServiceInfoX5
    {
        /// <summary>
        /// サービスステータス
        /// </summary>
        public ServiceStatusX5 Status;
        /// <summary>
        /// サービスの対応状況
        /// </summary>
        public ServiceFlagsX5 Flags;

        /// <summary>
        /// このサービスに対応しているかを判断する
        /// </summary>
        public bool IsSupport
        {
            get
            {
                // A service counts as supported when any of the four flag bits is set, whatever
                // its status.
                if ((uint)this.Flags == 0)
                {
                    return false;
                }
                return true;
            }
        }

        /// <summary>
        /// バイト型の値からサービス情報を作成する初期化メソッド
        /// </summary>
        /// <param name="serviceVal">サービスのステータス情報</param>
        public ServiceInfoX5(byte serviceVal)
        {
            // The low four bits are the status and the high four are the flags. Example: 0x31
            // gives status 1 and flags 3.
            this.Status = (ServiceStatusX5)(serviceVal & 0x0f);
            this.Flags = (ServiceFlagsX5)(serviceVal >> 4 & 0x0f);
        }
    }

    /// <summary>
    /// SxRPCの返却する結果のエラー値の定義
    /// </summary>
    public class MiraRiaResultParser
    {
        /// <summary>
        /// SxRPCの返却する結果のエラー値が正常かどうか判定する
        /// </summary>
        /// <param name="code"></param>
        /// <returns></returns>
        public static bool IsErrorCode(MiraRiaResultCode code)
        {
            // Unsigned subtraction makes codes below 20 wrap to large values, so each test matches
            // exactly two codes: 20 or 21, and 30 or 31. Those four are not errors, and every
            // other code is. Example: code 19 gives 0xFFFFFFFF, which is not at most 1.
            if ((uint)code - 20 <= 1 || (uint)code - 30 <= 1)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// SxRPCの返却する結果のエラー値が正常な完了状態かどうか判定する
        /// </summary>
        /// <param name="code"></param>
        /// <returns></returns>
        public static bool IsCompleteCode(MiraRiaResultCode code)
        {
            // Only 20 and 21 count as complete, so 30 and 31 are neither errors nor complete.
            if ((uint)code - 20 <= 1)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// SxRPCの返却する結果のエラー値の一時エラーかどうか判定する
        /// </summary>
        /// <param name="code"></param>
        /// <returns></returns>
        public static bool IsTemporaryError(MiraRiaResultCode code)
        {
            // Only the listed codes are treated as temporary; any other code, including a success
            // code, gives false.
            switch (code)
            {
                case MiraRiaResultCode.NoRouteToHost:
                case MiraRiaResultCode.AsyncCmdBusy:
                case MiraRiaResultCode.CmdTempUnacceptable:
                case MiraRiaResultCode.AsyncResultTimeout:
                case MiraRiaResultCode.NameResolutionFailure:
                case MiraRiaResultCode.ConnectFailure:
                case MiraRiaResultCode.SendFailure:
                case MiraRiaResultCode.RequestCanceled:
                case MiraRiaResultCode.ConnectionClosed:
                case MiraRiaResultCode.Timeout:
                    return true;
                default:
                    return false;
            }
        }
    }
}
