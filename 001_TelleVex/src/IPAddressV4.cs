using System;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Serialization;

namespace TelleVex
{
    /// <summary>
    /// IPアドレスを32ビット1個に格納したもの。
    /// IPv4のみ対応。
    /// </summary>
    public class IPAddressV4 : IEquatable<IPAddressV4>, IComparable<IPAddressV4>, IComparable, IXmlSerializable
    {
        /// <summary>
        /// IPアドレスの値
        /// </summary>
        protected uint myIpAddr;

        /// <summary>
        /// Setting this replaces the whole address without any check.
        /// </summary>
        public uint Address
        {
            get { return myIpAddr; }
            set { myIpAddr = value; }
        }

        /// <summary>
        /// 初期値：0.0.0.0
        /// </summary>
        public IPAddressV4()
        {
            myIpAddr = 0;
        }

        /// <summary>
        /// IPアドレスを32ビットの数値で指定する
        /// </summary>
        /// <param name="ui"></param>
        public IPAddressV4(uint ui)
        {
            myIpAddr = ui;
        }
        /// <summary>
        /// IPアドレスをSystem.Net.IPaddressから転記する。v6だった場合はnew IPAddressV4()と同じになる
        /// </summary>
        /// <param name="ip"></param>
        public IPAddressV4(System.Net.IPAddress ip)
        {
            if (ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
            {
                byte[] ba;
                ba = ip.GetAddressBytes();
                long num = (ba[3]) + (ba[2] << 8) + (ba[1] << 16) + (ba[0] << 24);
                myIpAddr = (uint)(num & 0xFFFFFFFF);
            }
            else//だめだった場合は初期値として0.0.0.0をいれる
            {
                myIpAddr = 0;
            }
        }

        /// <summary>
        /// 文字列を与えてIPアドレスを変換し、IPAddressV4を作る。IPv4でなければnull
        /// </summary>
        /// <param name="s"></param>
        /// <returns></returns>
        public static IPAddressV4 Parse(string s)
        {
            // IPAddress.Parse throws on unreadable text, so null is returned only for well-formed
            // addresses of another family, such as IPv6.
            System.Net.IPAddress xip = System.Net.IPAddress.Parse(s);

            if (xip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
            {
                return new IPAddressV4(xip);
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// 文字列表記のIPアドレスが正しくIPv4で表せるかどうか確認する。
        /// 各値は0から255までの10進数で、前ゼロは受け入れない。
        /// </summary>
        /// <param name="s"></param>
        /// <returns></returns>
        public static bool IsValidFormat(string s)
        {
            //空文字確認
            if (String.IsNullOrWhiteSpace(s))
            {
                return false;
            }

            //初期化
            if (checkRegex == null)
            {
                //使用した参考文献は　https://msdn.microsoft.com/ja-jp/library/ms246095.aspx#StandardExpressionsIP
                checkRegex = new Regex("^(([1-9]?[0-9]|1[0-9]{2}|2[0-4][0-9]|25[0-5])\\.){3}([1-9]?[0-9]|1[0-9]{2}|2[0-4][0-9]|25[0-5])$");
            }

            return checkRegex.IsMatch(s);
        }

        private static Regex checkRegex;

        /// <summary>
        /// 文字列をIPアドレス（v4に限る)に変換する。
        /// </summary>
        /// <param name="s">
        /// ドット区切りのIPv4表記
        /// </param>
        /// <returns>
        /// 変換に失敗したらfalse
        /// </returns>
        public bool ConvertFromString(string s)
        {
            // Validation first lets the Split and UInt32.Parse below assume four decimal octets.
            // On failure the stored address is left unchanged.
            if (!IPAddressV4.IsValidFormat(s))
            {
                return false;
            }
            
            char[] delimiterChars = { '.' };
            string[] octets = s.Split(delimiterChars, 4);

            UInt32 ret = 0;
            UInt32 num = 0;

            for (int i = 0; i <= 3; i++)
            {
                num = UInt32.Parse(octets[i]);
                ret <<= 8;
                ret += num;
            }

            myIpAddr = ret;

            return true;
        }

        public static bool TryParse(string s, out IPAddressV4 ipv4)
        {
            ipv4 = new IPAddressV4();
            if(ipv4.ConvertFromString(s))
            {
                return true;
            }
            else
            {
                ipv4 = null;
                return false;
            }
        }

        /// <summary>
        /// 比較。自分が小さければ-1、同じなら0、大きければ1
        /// </summary>
        /// <param name="other"></param>
        /// <returns></returns>
        public int CompareTo(IPAddressV4 other)
        {
            // The comparison is unsigned on the packed value, so it matches octet-by-octet order.
            // other must not be null.
            if (this.myIpAddr < other.myIpAddr)
            {
                return -1;
            }
            else if (other.myIpAddr < this.myIpAddr)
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
            IPAddressV4 other = o as IPAddressV4;

            // Null and objects of any other type sort below this instance.
            if(other == null)
            {
                return 1;
            }

            return CompareTo(other);
        }
        

        public bool Equals(IPAddressV4 other)
        {
            return myIpAddr == other.myIpAddr;
        }


        public override bool Equals(Object comparand)
        {
            IPAddressV4 other = comparand as IPAddressV4;

            if(other == null)
            {
                return false;
            }
            else
            {
                return Equals(other);
            }
        }

        /// <summary>
        /// Equal addresses hold equal values, so the value cast to int gives a hash consistent with
        /// Equals.
        /// </summary>
        public override int GetHashCode()
        {
            return (int)myIpAddr;
        }

        /// <summary>
        /// Both bounds are inclusive. If start is above end, no address is in range.
        /// </summary>
        public bool IsInRange(IPAddressV4 startAddr, IPAddressV4 endAddr)
        {
            if (startAddr.myIpAddr <= myIpAddr && myIpAddr <= endAddr.myIpAddr)
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        public bool IsInNetwork(IPAddressV4 baseAddr, IPAddressV4 netmaskAddr)
        {
            if ((baseAddr.myIpAddr & netmaskAddr.myIpAddr) == (myIpAddr & netmaskAddr.myIpAddr))
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        public IPAddressV4 GetHostAddress(IPAddressV4 subnetmask)
        {
            return new IPAddressV4(myIpAddr & subnetmask.myIpAddr);
        }

        public IPAddressV4 GetBroadcastAddress(IPAddressV4 subnetmask)
        {
            return new IPAddressV4((myIpAddr | ~(subnetmask.myIpAddr)) & 0xffffffff);
        }

        /// <summary>
        /// 文字列に変換して返す
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            return string.Format("{0}.{1}.{2}.{3}",
                (myIpAddr >> 24) & 0xff,
                (myIpAddr >> 16) & 0xff,
                (myIpAddr >> 8) & 0xff,
                (myIpAddr >> 0) & 0xff);
        }

        /// <summary>
        /// System.Net.IPAddressに変換して返す
        /// </summary>
        /// <returns></returns>
        public System.Net.IPAddress ToIPAddress()
        {
            // Bytes go in top byte first, the network order the four-byte constructor expects.
            return new System.Net.IPAddress(new byte[]{
                (byte)((myIpAddr >> 24) & 0xff),
                (byte)((myIpAddr >> 16) & 0xff),
                (byte)((myIpAddr >> 8) & 0xff),
                (byte)((myIpAddr >> 0) & 0xff)});
        }

        #region IXmlSerializable メンバ

        /// <summary>
        /// IXmlSerializable インターフェイスの実装メソッド。API互換性のため、戻り値はnullにすること。
        /// </summary>
        /// <returns></returns>
        public System.Xml.Schema.XmlSchema GetSchema()
        {
            return null;
        }

        /// <summary>
        /// 他クラスからのシリアライズ処理メソッド
        /// </summary>
        /// <param name="reader"></param>
        public void ReadXml(XmlReader reader)
        {
            string val = reader.ReadString();
            ConvertFromString(val);
        }

        /// <summary>
        /// 他クラスからのシリアライズ処理メソッド
        /// </summary>
        /// <param name="writer"></param>
        public void WriteXml(XmlWriter writer)
        {
            writer.WriteString(ToString());
        }

        #endregion

    }
}
