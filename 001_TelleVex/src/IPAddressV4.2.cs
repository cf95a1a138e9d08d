/*
 * Holds an IPv4 address as one 32-bit unsigned value with the first octet in the high byte, so
 * ordering, equality, hashing and range or mask tests are plain integer operations. Values come in
 * through the constructors, Parse, TryParse and ConvertFromString (which first checks the dotted
 * form against a lazily built regex), or ReadXml. They go out through ToString, ToIPAddress or
 * WriteXml. Every path reads or writes the single myIpAddr field, which the Address property also
 * exposes without any checks.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace TelleVex
{
    /// <summary>
    /// IPV4アドレスを扱うクラス。
    /// </summary>
    public class IPAddressV4 : IEquatable<IPAddressV4>, IComparable<IPAddressV4>, IComparable, IXmlSerializable
    {
        public IPAddressV4()
        {
            myIpAddr = 0;
        }

        public IPAddressV4(UInt32 ui)
        {
            myIpAddr = ui;
        }

        public IPAddressV4(IPAddress ip)
        {
            if (ip.AddressFamily == AddressFamily.InterNetwork)
            {
                Byte[] b = ip.GetAddressBytes();
                // オーバーフローしないようlongで計算する
                long ui = (b[3]) + (b[2] << 8) + (b[1] << 16) + (((long)b[0]) << 24);
                // 下位32ビットを代入
                myIpAddr = (uint)(ui & 0xffffffff);
            }
            else
            {
                myIpAddr = 0;
            }
        }

        /// <summary>
        /// Parsing is delegated to IPAddress.Parse, so malformed text throws its exception, while
        /// well-formed IPv6 text returns null instead of throwing.
        /// </summary>
        public static IPAddressV4 Parse(String s)
        {
            IPAddress addr = IPAddress.Parse(s);
            if (addr.AddressFamily == AddressFamily.InterNetwork)
            {
                return new IPAddressV4(addr);
            }
            return null;
        }

        /// <summary>
        /// このIPAddressの内容が正しい形式（正しい値であるかどうかは関係ない）かどうかを返す。
        /// </summary>
        /// <param name="s">チェック対象文字列</param>
        /// <returns></returns>
        public static bool IsValidFormat(string s)
        {
            if (string.IsNullOrWhiteSpace(s))
            {
                return false;
            }
            if (checkRegex == null)
            {
                checkRegex = new Regex(@"^(([1-9]?[0-9]|1[0-9]{2}|2[0-4][0-9]|25[0-5])\.){3}([1-9]?[0-9]|1[0-9]{2}|2[0-4][0-9]|25[0-5])$");
            }
            return checkRegex.IsMatch(s);
        }

        /// <summary>
        /// IPアドレスの数値表現。防御プログラミングをしないため、
        /// メンバ変数に直に当たるのは好ましくない。
        /// </summary>
        protected UInt32 myIpAddr;

        /// <summary>
        /// IPアドレスフォーマットチェック用
        /// </summary>
        private static Regex checkRegex;

        #region PROPERTY
        public UInt32 Address
        {
            get { return myIpAddr; }
            set { myIpAddr = value; }
        }
        #endregion

        /// <param name="s">フォーマットチェック対象文字列、形が異常な時はfalse、値の正当性はチェックしない。</param>
        /// <returns>変換に成功した時true</returns>
        public bool ConvertFromString(String s)
        {
            // On a failed check the method returns before touching myIpAddr, so the previous value
            // survives.
            if( !IsValidFormat(s) )
            {
                return false;
            }
            Char[] tok = { '.' };
            // The split is capped at four parts. After the format check the text always has
            // exactly four numeric parts, so the parses below cannot fail.
            String[] values = s.Split(tok, 4);
            UInt32 addr, v;

            addr = 0;
            for (Int32 i = 0; i <= 3; i++)
            {
                v = UInt32.Parse(values[i]);
                addr <<= 8;
                addr += v;
            }
            myIpAddr = addr;

            return true;
        }

        /// <remarks>変換に失敗した場合、ipv4はnullとなる。</remarks>
        /// <param name="s">パース対象文字列</param>
        /// <returns></returns>
        public static bool TryParse(String s, out IPAddressV4 ipv4)
        {
            // The instance is filled in place and replaced by null on failure, so the caller never
            // receives a half-converted object.
            ipv4 = new IPAddressV4();
            if (ipv4.ConvertFromString(s))
                return true;
            ipv4 = null;
            return false;
        }
        #region インターフェイス処理

        /// <summary> 並び替え用。比較対象の位置関係に値を返す。</summary>
        /// <param name="other"></param>
        /// <returns>比較結果</returns>
        public int CompareTo(IPAddressV4 other)
        {
            if (myIpAddr < other.myIpAddr)
            {
                return -1;
            }
            else if (other.myIpAddr < myIpAddr)
            {
                return 1;
            }
            else
            {
                return 0;
            }
        }

        public int CompareTo(Object o)
        {
            // Any object that is not an IPAddressV4, including null, counts as smaller, and the
            // method returns 1.
            IPAddressV4 other = o as IPAddressV4;
            if (other == null)
            {
                return 1;
            }
            else
            {
                return CompareTo(other);
            }
        }

        /// <summary> IEquatableインターフェイスの実装。アドレス値が等しい時にtrueを返す。 </summary>
        /// <param name="other"></param>
        /// <returns></returns>
        public bool Equals(IPAddressV4 other)
        {
            return myIpAddr == other.myIpAddr;
        }

        /// <summary> Object.Equalsを型付きのEqualsと同期させるためオーバーライドする。</summary>
        /// <param name="comparand">Objectクラスから</param>
        /// <returns></returns>
        override public bool Equals(Object comparand)
        {
            // Null or an object of another type gives false without calling the typed overload.
            IPAddressV4 ip = comparand as IPAddressV4;
            if (ip == null)
            {
                return false;
            }
            else
            {
                return this.Equals(ip);
            }
        }

        /// <summary> ハッシュ値を返す。</summary>
        /// <returns>アドレスの数値表現をそのまま返す。</returns>
        override public int GetHashCode()
        {
            return (int)myIpAddr;
        }

        #endregion

        /// <summary>IPアドレスが指定アドレス範囲に入っているか。</summary>
        /// <param name="startAddr">開始値</param>
        /// <param name="endAddr">終了値</param>
        /// <returns>範囲に入っている場合はtrueを返す。</returns>
        public bool IsInRange(IPAddressV4 startAddr, IPAddressV4 endAddr)
        {
            // Both bounds are inclusive. If the start is above the end, no address matches.
            if (startAddr.myIpAddr <= myIpAddr &&
                myIpAddr <= endAddr.myIpAddr)
            {
                return true;
            }
            return false;
        }

        /// <summary>IPアドレスが指定ネットワークに入っているか。</summary>
        public bool IsInNetwork(IPAddressV4 baseAddr, IPAddressV4 netmaskAddr)
        {
            if ((baseAddr.myIpAddr & netmaskAddr.myIpAddr) == (myIpAddr & netmaskAddr.myIpAddr))
                return true;
            return false;
        }

        /// <summary> サブネットマスクを適用したネットワークアドレスを取得する。</summary>
        /// <param name="subnetmask">正しい形式のサブネットマスク値</param>
        /// <returns></returns>
        public IPAddressV4 GetHostAddress(IPAddressV4 subnetmask)
        {
            return new IPAddressV4(myIpAddr & subnetmask.myIpAddr);
        }

        /// <summary> ローカルネットワーク周りの処理のために、
        /// サブネットマスクからブロードキャストアドレスを求める。</summary>
        /// <param name="subnetmask">正しい形式のサブネットマスク値</param>
        /// <returns></returns>
        public IPAddressV4 GetBroadcastAddress(IPAddressV4 subnetmask)
        {
            return new IPAddressV4((myIpAddr | ~subnetmask.myIpAddr) & 0xFFFFFFFF);
        }

        /// <summary> 点区切りの文字列に変換する。</summary>
        /// <returns>点区切りのIP文字列</returns>
        public override string ToString()
        {
            // Octets are emitted high byte first, the same order ConvertFromString packs them, so
            // the text round-trips through both methods.
            return string.Format("{0}.{1}.{2}.{3}",
                (myIpAddr >> 24) & 0xFF,
                (myIpAddr >> 16) & 0xFF,
                (myIpAddr >> 8) & 0xFF,
                (myIpAddr & 0xFF));
        }

        public IPAddress ToIPAddress()
        {
            // Bytes are laid out in network order, which is the order the IPAddress byte-array
            // constructor reads.
            Byte[] ip = new Byte[4];
            ip[0] = (Byte)((myIpAddr >> 24) & 0xFF);
            ip[1] = (Byte)((myIpAddr >> 16) & 0xFF);
            ip[2] = (Byte)((myIpAddr >> 8) & 0xFF);
            ip[3] = (Byte)(myIpAddr & 0xFF);
            return new IPAddress(ip);
        }


        # region XMLシリアライズのための実装

        /// <summary> XMLシリアライズのためのインターフェイスIXmlSerializableの実装</summary>
        /// <returns>NULLを返す</returns>
        public XmlSchema GetSchema()
        {
            return (null);
        }

        /// <summary> 文字列から読み込む。</summary>
        /// <param name="reader"></param>
        public void ReadXml(XmlReader reader)
        {
            // The element text goes through the same format check as ConvertFromString. Text that
            // fails it leaves the current value in place, which is zero for a freshly constructed
            // instance.
            String s = reader.ReadString();
            ConvertFromString(s);
        }

        /// <summary> 文字列として書き出す。</summary>
        /// <param name="writer"></param>
        public void WriteXml(XmlWriter writer)
        {
            // Only the dotted text is written as element content, which is the form ReadXml reads
            // back.
            writer.WriteString(ToString());
        }


        #endregion
    }
}
