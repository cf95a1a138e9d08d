/*
 * Models a wireless signal reading as separate uplink and downlink integers, each paired with a
 * validity flag that the Up and Down setters raise and InitValue clears. FromString parses text of
 * the form "down/up", "/up" or "down", clearing earlier state first. Non-negative downlink values
 * are treated as mode codes, not signal levels, so GetSimpleStrengthIndex, DownlinkRatio and
 * ToString test the sign of downlink before reading it as a level. MargeRssiInfo copies whichever
 * sides of another reading are valid, and VersionInfo supplies static name, version and user-agent
 * strings.
 */
using TelleVex.Properties;
using System;

namespace TelleVex
{
    /// <summary>
    /// 受信機無線情報
    /// </summary>
    public class RssiInformation
    {
        /// <summary>
        /// Uplinkが有効か
        /// </summary>
        private Boolean upValid;

        /// <summary>
        /// Downlinkが有効か
        /// </summary>
        private Boolean downValid;

        /// <summary>
        /// Uplinkの値
        /// </summary>
        private Int32 uplink;

        /// <summary>
        /// Downlinkの値
        /// </summary>
        private Int32 downlink;

        /// <summary>
        /// Uplinkが有効であるかを取得する
        /// </summary>
        public Boolean IsUpValid
        {
            get { return this.upValid; }
        }

        /// <summary>
        /// Downlinkが有効であるかを取得する
        /// </summary>
        public Boolean IsDownValid
        {
            get { return this.downValid; }
        }

        /// <summary>
        /// Uplinkのデータを取得する
        /// </summary>
        public Int32 Up
        {
            get { return this.uplink; }
            set
            {
                this.uplink = value;
                // Assigning any value, zero included, marks the uplink valid; only InitValue or a
                // failed parse clears the flag.
                this.upValid = true;
            }
        }

        /// <summary>
        /// Downlinkのデータを取得する
        /// </summary>
        public Int32 Down
        {
            get { return this.downlink; }
            set
            {
                this.downlink = value;
                this.downValid = true;
            }
        }

        /// <summary>
        /// RssiInformationを生成して初期化する
        /// </summary>
        public RssiInformation()
        {
            this.InitValue();
        }

        /// <summary>
        /// 全て既定値クリアする
        /// </summary>
        public void InitValue()
        {
            this.upValid = false;
            this.uplink = 0;
            this.downValid = false;
            this.downlink = 0;
        }

        /// <summary>
        /// RssiInformationを生成する
        /// </summary>
        /// <param name="StringRssi">RSSI文字列</param>
        public RssiInformation(string StringRssi)
        {
            // FromString resets all state before parsing, and its success result is dropped here,
            // so callers must read IsUpValid and IsDownValid to learn what parsed.
            this.FromString(StringRssi);
        }

        /// <summary>
        /// Returns 0 for unusable data and 1, 2 or 3 from best to worst, the scale that
        /// ToSimpleString turns into text.
        /// </summary>
        public Int32 GetSimpleStrengthIndex()
        {
            if(false == this.downValid)
            {   // 情報がない場合は「N/A」
                return 0;
            }

            // Zero and positive downlink values are status codes, not levels, so they map by code:
            // active modes count as best and standby modes as worst.
            if(0 <= this.downlink)
            {   // なんらかの非対応表示
                switch(this.downlink)
                {
                case 2: // ホストモード
                case 4: // クライアントモード
                case 6: // アドホックモード
                case 8: // アドホックモード
                    return 1;   // 電波強度｢良好」

                case 1: // ホストモード・スタンバイ
                case 3: // クライアントモード・スタンバイ
                case 5: // アドホックモード・スタンバイ
                case 7: // アドホックモード・スタンバイ
                    return 3;   // 電波強度｢不良」

                case 0: // N/A
                default:
                    return 0;   // 電波強度｢N/A」
                }
            }

            // Negative values are levels. For example, -45 gives 1, -55 gives 2 because it lies
            // between -64 and -49, and -70 gives 3.
            if(-49 <= this.downlink)
            {   // 電波強度｢良好」
                return 1;
            }
            else if(-64 <= this.downlink)
            {   // 電波強度｢通常」
                return 2;
            }
            else
            {   // 電波強度｢不良」
                return 3;
            }
        }

        /// <summary>
        /// ダウンリンクのレシオを得る
        /// </summary>
        public double DownlinkRatio
        {
            get
            {
                // Invalid data and non-negative status codes both give 0.0, so a ratio of 0 does
                // not tell them apart from a very weak signal.
                if(false == this.downValid || 0 <= downlink)
                {   // データがない場合
                    return 0.0;
                }

                // -80dBmを0%、-40dBmを100%とする。
                double rate = ((double)this.downlink + 80.0) / 100.0 * 2.5;
                // The formula works out to (downlink + 80) / 40, e.g. -60 gives 20 / 100 × 2.5 =
                // 0.5. Levels below -80 come out negative and levels above -40 exceed 1, so these
                // clamps keep the result within 0.0 to 1.0.
                if(0.0 > rate)
                {   // アンダーフローは0とする
                    rate = 0.0;
                }
                else if(1.0 < rate)
                {   // オーバーフローは100%とする
                    rate = 1.0;
                }

                return rate;
            }
        }

        /// <summary>
        /// 電波強度を簡易表示する
        /// </summary>
        /// <returns></returns>
        public string ToSimpleString()
        {
            switch(this.GetSimpleStrengthIndex())
            {
            case 0:
                return Resources.Wireless_Na;
            case 1:
                return Resources.Wireless_Excellent;
            case 2:
                return Resources.Wireless_Good;
            case 3:
                return Resources.Wireless_Poor;
            default:
                break;
            }

            return Resources.Wireless_Unknown;
        }

        /// <summary>
        /// 電波強度文字列に変換する
        /// </summary>
        /// <returns>電波強度文字列</returns>
        /// <remarks>
        /// -49/-64 などと表示したい場合は、本関数を使用せずに自力で
        /// 変換すること
        /// </remarks>
        public override string ToString()
        {
            // A valid positive downlink is a mode code and is shown as its mode text; an unlisted
            // code such as 9 prints as the bare number.
            if(true == this.downValid && 0 < this.downlink)
            {   // ダウンリンクによるステータス表示
                switch(this.downlink)
                {
                case 0:
                    return Resources.Wireless_Na;

                case 1:
                    return Resources.Wireless_HostStandby;

                case 2:
                    return Resources.Wireless_HostMode;

                case 3:
                    return Resources.Wireless_ClientStandby;

                case 4:
                    return Resources.Wireless_ClientMode;

                case 5:
                case 7:
                    return Resources.Wireless_AdHocStandby;

                case 6:
                case 8:
                    return Resources.Wireless_AdHocMode;

                default:
                    return this.downlink.ToString();
                }
            }

            // From here on, downlink is zero, negative or invalid. Both sides valid and nonzero
            // print as "down/up", e.g. downlink -55 and uplink -60 give "-55/-60".
            if(true == this.upValid && 0 != this.uplink
            && true == this.downValid && 0 != this.downlink)
            {   // 正常なダウンリンクとアップリンク
                return String.Format("{0}/{1}", this.downlink, this.uplink);
            }
            else if(0 == this.uplink
            && true == this.downValid && 0 != this.downlink)
            {   // 正常なダウンリンクでアップリンクがない場合
                // This branch tests the uplink value, not its flag, so a valid uplink of 0 also
                // prints the downlink alone, e.g. "-55".
                return String.Format("{0}", this.downlink);
            }
            else if(0 == this.downlink
            && 0 != this.uplink && true == this.upValid)
            {   // 正常なアップリンクでダウンリンクがない場合
                // Uplink alone prints with a placeholder for the downlink, e.g. "--/-60"; any
                // other combination falls through to an empty string.
                return String.Format("--/{0}", this.uplink);
            }

            return "";
        }

        /// <summary>
        /// 電波強度文字列を変換する
        /// </summary>
        /// <param name="StringRssi">電波強度文字列</param>
        /// <returns>変換結果</returns>
        public Boolean FromString(string StringRssi)
        {
            // All fields are reset first, so a failed parse never leaves values from an earlier
            // reading.
            this.InitValue();
            if(true == string.IsNullOrWhiteSpace(StringRssi))
            {   // 文字列がない
                return false;
            }

            int slashIndex = StringRssi.IndexOf('/');
            // A leading slash means uplink only, e.g. "/-60" sets uplink to -60 and leaves
            // downlink invalid.
            if(0 == slashIndex)
            {   // アップリンク情報がある場合
                string slstr = StringRssi.Substring(1);
                this.upValid = Int32.TryParse(slstr, out this.uplink);
                return this.upValid;
            }
            else if(0 < slashIndex)
            {   // アップリンクとダウンリンク情報がある場合
                // Text before the slash is the downlink and text after it is the uplink, e.g.
                // "-55/-60" sets both. The result is true only if both parse, but a side that did
                // parse stays valid; a failed TryParse writes 0 and leaves its flag false.
                string slstr = StringRssi.Substring(0, slashIndex);
                this.downValid = Int32.TryParse(slstr, out this.downlink);
                slstr = StringRssi.Substring(slashIndex + 1);
                this.upValid = Int32.TryParse(slstr, out this.uplink);
                return this.downValid && this.upValid;
            }

            // ダウンリンク情報だけがある場合
            this.downValid = Int32.TryParse(StringRssi, out this.downlink);
            return this.downValid;
        }

        /// <summary>
        /// 等しいかどうか
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public override bool Equals(object obj)
        {
            if(obj is RssiInformation)
            {
                RssiInformation rssi = (RssiInformation)obj;
                // Only the two values are compared, not the validity flags, so a reading with an
                // invalid side equals one whose same side is a valid 0.
                if(rssi.uplink == this.uplink && rssi.downlink == this.downlink)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// ハッシュコードを得る
        /// </summary>
        /// <returns>ハッシュコード</returns>
        public override int GetHashCode()
        {
            // Packs the low byte of each value, e.g. uplink -60 (0xC4) and downlink -55 (0xC9)
            // give 0xC4C9. Values that are equal under Equals always give equal codes.
            return ((this.uplink & 0xFF) << 8) | (this.downlink & 0xFF);
        }

        /// <summary>
        /// ほかのRSSI情報をマージする
        /// </summary>
        /// <param name="nrssi">マージするRSSI情報</param>
        /// <returns>
        /// マージした場合... True
        /// マージしなかった場合... False
        /// </returns>
        public Boolean MargeRssiInfo(RssiInformation nrssi)
        {
            // nrssi must not be null: Equals returns false for null, and the flag reads that
            // follow would then throw. Matching values return false even when nrssi carries
            // different validity flags.
            if(true == this.Equals(nrssi))
            {   // 同じ場合は何もしない
                return false;
            }

            if(false == nrssi.upValid && false == nrssi.downValid)
            {   // どちらもない場合も何もしない
                return false;
            }

            // Only valid sides are copied, through the Up and Down setters so that this instance's
            // flags are raised. For example, merging "/-60" into "-55/-50" yields -55/-60 and
            // returns true.
            if(true == nrssi.upValid)
            {   // UPリンクを更新
                this.Up = nrssi.uplink;
            }

            if(true == nrssi.downValid)
            {   // DOWNリンクを更新
                this.Down = nrssi.downlink;
            }

            return true;
        }
    }

    /// <summary>
    /// バージョン情報
    /// </summary>
    public class VersionInfo
    {
        /// <summary>
        /// バージョン番号
        /// </summary>
        public static string VersionString { get { return "1.4.1"; } }

        // ライブラリ名
        public static string LibraryName { get { return "MIRARIA.DLL"; } }

        /// <summary>
        /// SAT-BoxライブラリユーザーエージェントID文字列を取得する
        /// </summary>
        public static string UserAgentString { get { return VersionInfo.LibraryName + "/" + VersionString; } }
    }
}
