/*
 * Keeps downlink and uplink signal values, each with a validity flag that is set only when the
 * value is assigned or parsed. FromString fills them from text in the form down/up, /up or a
 * single number. A positive downlink is read as a mode number and a negative one as dBm.
 * GetSimpleStrengthIndex, DownlinkRatio, ToSimpleString and ToString turn the stored values into
 * display forms, and MargeRssiInfo merges a newer reading into this one.
 */
using System;

namespace TelleVex
{
    /// <summary>
    /// RSSI情報 RxのKey4:REC_STB_FPGAStatusから取得できる情報（Up/Downの通信品質）を保持する
    /// </summary>
    public class RssiInformation
    {
        /// <summary>
        /// The flags change only through InitValue, the Up and Down setters and FromString. A value
        /// of 0 with its flag false means unknown.
        /// </summary>
        private bool upValid;
        private bool downValid;
        private int uplink;
        private int downlink;

        public bool IsUpValid
        {
            get
            {
                return upValid;
            }
        }

        public bool IsDownValid
        {
            get
            {
                return downValid;
            }
        }

        public int Up
        {
            get
            {
                return uplink;
            }
            set
            {
                uplink = value;
                upValid = true;
            }
        }

        public int Down
        {
            get
            {
                return downlink;
            }
            set
            {
                downlink = value;
                downValid = true;
            }
        }

        public RssiInformation()
        {
            InitValue();
        }

        public void InitValue()
        {
            upValid = false;
            uplink = 0;
            downValid = false;
            downlink = 0;
        }

        public RssiInformation(string StringRssi)
        {
            // FromString clears every field first, so the object reflects only this text; its
            // success result is discarded here.
            FromString(StringRssi);
        }

        /// <summary>
        /// RSSIアイコン表示用の強度 0(不明), 1(excellent) , 2(good), 3(poor)
        /// </summary>
        /// <returns></returns>
        public int GetSimpleStrengthIndex()
        {
            if(!downValid)
            {
                return 0;
            }

            // A downlink of zero or more is a mode code. Even codes 2–8 map to 1 and odd codes 1–7
            // map to 3, while 0 and anything above 8 give 0.
            if (downlink >= 0)
            {
                switch (downlink)
                {
                    case 2:
                    case 4:
                    case 6:
                    case 8:
                        return 1;

                    case 1:
                    case 3:
                    case 5:
                    case 7:
                        return 3;

                    default:
                        return 0;
                }
            }
            else //dBm表記
            {
                // Negative values are dBm: -40 gives 1, -55 gives 2 and -70 gives 3.
                if (downlink >= -49)
                {
                    return 1;
                }
                else if (downlink >= -64)
                {
                    return 2;
                }
                else   //-65dB〜-∞
                {
                    return 3;
                }
            }
        }


        /// <summary>
        /// 距離/レベルのメーターアイコンの表示スケールに合わせて、下り品質を正規化して取得する（0.0〜1.0)
        /// </summary>
        public double DownlinkRatio
        {
            get
            {
                if (!downValid)
                {
                    return 0.0f;
                }

                //-80→0, -40→1になるように正規化
                if (downlink < 0)
                {
                    // For -60 the result is (−60+80)/100.0*2.5 = 0.5. A reading of -90 clamps to
                    // 0.0, and -30 clamps to 1.0.
                    int normalized = downlink + 80;
                    double result = normalized / 100.0 * 2.5;

                    if (result < 0.0f)
                    {
                        result = 0.0f;
                    }
                    else if (result > 1.0f)
                    {
                        result = 1.0f;
                    }

                    return result;
                }

                //dBm表記以外
                return 0.0f;
            }
        }


        /// <summary>
        ///  RSSIアイコン表示用の文字表現
        /// </summary>
        /// <returns></returns>
        public string ToSimpleString()
        {
            // Index 2 comes only from the dBm branch, so mode-code downlinks show only as
            // excellent, poor or not available.
            switch (GetSimpleStrengthIndex())
            {
                case 0:
                    return Properties.Resources.Wireless_Na;

                case 1:
                    return Properties.Resources.Wireless_Excellent;

                case 2:
                    return Properties.Resources.Wireless_Good;

                case 3:
                    return Properties.Resources.Wireless_Poor;

                default:
                    return Properties.Resources.Wireless_Unknown;
            }
        }

        /// <summary>
        /// テキストの表現
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            // Positive downlinks are mode codes. Codes 1–8 get a named resource string, and any
            // higher code prints as its number, so 12 gives "12".
            if (downValid && downlink > 0) //モード値
            {
                switch (downlink)
                {
                    case 0:
                        return Properties.Resources.Wireless_Na;
                    case 1:
                        //special case. HOST_READY
                        return Properties.Resources.Wireless_HostStandby;
                    case 2:
                        return Properties.Resources.Wireless_HostMode;
                    case 3:
                        return Properties.Resources.Wireless_ClientStandby;
                    case 4:
                        return Properties.Resources.Wireless_ClientMode;
                    case 5:
                    case 7:
                        return Properties.Resources.Wireless_AdHocStandby;
                    case 6:
                    case 8:
                        return Properties.Resources.Wireless_AdHocMode;
                    default:
                        return downlink.ToString();
                }
            }

            //数値の場合
            if( upValid && uplink != 0 && downValid && downlink != 0 )
            {
                // The cases below handle zero or negative downlinks. With both values valid and
                // non-zero, the text is down/up, such as -55/-60.
                return string.Format("{0}/{1}", downlink, uplink);
            }
            else if((uplink == 0) && downValid && downlink !=0)
            {
                return string.Format("{0}", downlink);
            }
            else if((downlink == 0) && uplink != 0 && upValid)
            {
                // An uplink-only reading prints -- for the down part, as in --/-60. All remaining
                // cases give an empty string.
                return string.Format("--/{0}", uplink);
            }
            else
            {
                return "";
            }
        }

        public bool FromString(string StringRssi)
        {
            // Clearing first means a failed or partial parse never keeps values from an earlier
            // reading.
            InitValue();
            if (string.IsNullOrWhiteSpace(StringRssi))
            {
                return false;
            }

            //Down/Upの形
            int SlcPosition = StringRssi.IndexOf('/');

            //上下とも設定されていた
            if (SlcPosition > 0)
            {
                // The text before the slash is the downlink and the text after it is the uplink,
                // so "-55/-60" sets down to -55 and up to -60. Each half is validated separately,
                // so "-55/x" keeps a valid downlink but still returns false.
                string StrTemp = StringRssi.Substring(0, SlcPosition);
                downValid = int.TryParse(StrTemp , out downlink);

                StrTemp = StringRssi.Substring(SlcPosition + 1);
                upValid = int.TryParse(StrTemp, out uplink);

                if(downValid && upValid)
                {
                    return true;
                }

                return false;
            }
            else if (SlcPosition == 0) ///XXの形
            {
                // A leading slash means uplink only: "/-60" sets up to -60 and leaves down
                // invalid.
                string StrTemp = StringRssi.Substring(1);
                if (int.TryParse(StrTemp, out uplink))
                {
                    upValid = true;
                    return true;
                }
                return false;
            }
            else //Downのみの形かdBm単位の値
            {
                // With no slash, the whole text is the downlink, either a mode code such as 4 or a
                // dBm value such as -55.
                downValid = int.TryParse(StringRssi, out downlink);
                return downValid;
            }
        }

        /// <summary>
        /// シンボリックな値での比較
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public override bool Equals(object obj)
        {
            if (obj is RssiInformation)
            {
                RssiInformation nrssi = (RssiInformation)obj;
                // Only the numbers are compared, not the validity flags, so an unset instance
                // equals a valid 0/0 reading.
                if (nrssi.uplink == this.uplink && nrssi.downlink == this.downlink)
                {
                    return true;
                }
                return false;
            }

            //RssiInformation以外は常にFalse
            return false;
        }

        /// <summary>
        /// Equalsと整合するハッシュコード（シンボリックに同じならハッシュコードが一致する）
        /// </summary>
        /// <returns></returns>
        public override int GetHashCode()
        {
            // Uses the low byte of each value, so instances that are equal under Equals always
            // hash alike. A downlink of -55 with an uplink of 0 gives 0xC9.
            return ((uplink & 0xFF) << 8) | (downlink & 0xFF);
        }

        /// <summary>
        /// RssiInfomationをマージして、情報が更新されればtrueを返す
        /// </summary>
        /// <param name="nrssi"></param>
        /// <returns></returns>
        public bool MargeRssiInfo(RssiInformation nrssi)
        {
            // Returns false when nothing would change: the numbers are identical, or neither side
            // of the incoming reading is valid. Otherwise each valid side is copied through its
            // setter, which also marks it valid, and an invalid side keeps its current value.
            if(Equals(nrssi))
            {
                return false;
            }
            else if (nrssi.upValid == false && nrssi.downValid == false)
            {
                return false;
            }

            if(nrssi.upValid)
            {
                Up = nrssi.uplink;
            }

            if(nrssi.downValid)
            {
                Down = nrssi.downlink;
            }
            return true;

        }

    }
}
