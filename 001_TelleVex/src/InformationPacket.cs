/*
 * Holds the fields of a node's information packet, fills them from a received UDP datagram and
 * serializes them back into one. Parse reads the leading big-endian 32-bit version and uses its
 * upper 16 bits to pick one of three layout-specific parsers. Each parser checks a minimum header
 * length, reads fixed offsets through BinaryDataset, then bounds-checks and decodes a trailing
 * ASCII SDP block, from which GetSdpValue pulls firmware and model strings. BuildInformationPacket
 * uses the same version bits to choose the v100 or v200 writer. The constructors create the
 * MacAddress, ResolutionInfo and RssiInformation objects that the parsers fill in place.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;

namespace TelleVex
{
	/// <summary>
	/// 情報パケットの情報を保持するクラス
	/// </summary>
	public class InformationPacket
	{
		/// <summary>
		/// バージョン情報 (32bit: unsigned big-endian)
		/// 情報パケットの形式に変更があった場合に番号を上げる。
		/// </summary>
		public UInt32 Version;

		/// <summary>
		/// 情報パケットヘッダ (3.xG,4Gのみ)
		/// </summary>
		public NodeStatus Status;

		/// <summary>
		/// 情報パケットヘッダ
		/// </summary>
		public UInt32 SequenceNumber;

		/// <summary>
		/// 情報パケットヘッダ
		/// </summary>
		public InformationPacketType PacketType;

		/// <summary>
		/// サービス
		/// </summary>
		public ServiceBitmap Services;

		/// <summary>
		/// STB拡張機能情報
		/// </summary>
		public StbFeatureFlags StbFeature;

		/// <summary>
		/// 経路上のファームウェアの動作状況
		/// </summary>
		public TransportPathBitmap TransportPath;

		/// <summary>
		/// ビデオユーザがオーバーフローなしで参加可能なグループ番号
		/// </summary>
		public UInt32 GroupNumber;

		/// <summary>
		/// FPGAのTMO時刻 (100usec)
		/// </summary>
		public UInt32 FPGATime;

		/// <summary>
		/// 後続するSDPパケットのサイズ
		/// </summary>
		public UInt32 SdpDataLength;

		/// <summary>
		/// ホスト名
		/// </summary>
		public string HostName;

		/// <summary>
		/// MACアドレス
		/// </summary>
		public MacAddress MacAddr;

		/// <summary>
		/// ルータ動作中のみ有効
		/// </summary>
		public IPAddress IpAddress;

		/// <summary>
		/// ファームウェアバージョン (x.x.x.x)
		/// </summary>
		public string FirmwareVer;

		/// <summary>
		/// FPGAバージョン番号
		/// </summary>
		public UInt32 FpgaVer;

		/// <summary>
		/// SxRpcプロトコルバージョン番号
		/// </summary>
		public UInt32 MiraRiaVersion;

		/// <summary>
		/// SDP (最大1500バイト)
		/// </summary>
		public string Sdp;

		/// <summary>
		/// SDPの pd属性として拾った機種名
		/// </summary>
		public string ModelName;

		/// <summary>
		/// オーバーレイ画面などの解像度情報
		/// </summary>
		public ResolutionInfo Resolition;

		/// <summary>
		/// オーバーレイ画面などのフレームレート
		/// </summary>
		public UInt16 Fps;

		/// <summary>
		/// ノードの起動以来の経過時間
		/// </summary>
		public UInt32 SysUptime;

		/// <summary>
		/// 無線信号強度 (4G v1.0.0.x〜)
		/// </summary>
		public RssiInformation Rssi;

		/// <summary>
		/// 映像ステータス情報
		/// </summary>
		public VideoStatusBitmap VideoStatus;

		/// <summary>
		/// v200 音声・映像の状態
		/// </summary>
		public AudioStatusBitmap AudioStatus;

		/// <summary>
		/// X.5G タイプ情報
		/// </summary>
		public NodeType Type;

		/// <summary>
		/// X.5G 有効期限 (秒)
		/// </summary>
		public UInt32 ExpireTime;

		/// <summary>
		/// X.5G RTC情報
		/// </summary>
		public DateTime RtcDateTime;

		/// <summary>
		/// X.5G NTP情報更新日時
		/// </summary>
		public DateTime NtpUpdateTimestamp;

		/// <summary>
		/// X.5G NTPソースランク
		/// </summary>
		public UInt16 NtpSourceRank;

		/// <summary>
		/// X.5G マルチバーナーで使用しているネットワークインターフェイス
		/// </summary>
		public UInt16 InterfaceNumber;

		/// <summary>
		/// デフォルトコンストラクタ
		/// </summary>
		public InformationPacket()
		{
			// The parsers call methods on these three objects rather than assigning new ones, so
			// the objects have to exist before Parse runs.
			MacAddr = new MacAddress();
			Resolition = new ResolutionInfo();
			Rssi = new RssiInformation();
		}

		/// <summary>
		/// Versionを指定してインスタンス生成する
		/// </summary>
		/// <param name="version"></param>
		public InformationPacket(uint version)
		{
			// Version is what BuildInformationPacket switches on, and the v200 writer copies it
			// unchanged into the first four bytes of the packet.
			Version = version;
			MacAddr = new MacAddress();
			Resolition = new ResolutionInfo();
			Rssi = new RssiInformation();
		}

		/// <summary>
		/// UDPで受信したバイト配列を分解してフィールドへセットする
		/// </summary>
		/// <param name="Buffer">バイト配列</param>
		/// <returns>成功=true / 失敗(不正な情報パケットだった)=false</returns>
		public bool Parse(Byte[] Buffer)
		{
			// Four bytes are the least needed to read the version dword; each per-version parser
			// then enforces its own larger minimum.
			if (Buffer.Length < 4) { return false; }
			this.Version = BinaryDataset.Byte2DwordBE(Buffer, 0);
			// Only the upper 16 bits choose the layout: for example, 0x00010003 masks to
			// 0x00010000 and goes to ParseV100, while 0x00020005 masks to 0x00020000 and goes to
			// ParseV200.
			switch (this.Version & 0xFFFF0000)
			{
				// In the zero range only exactly 1 is accepted; a version of 0 or 2 falls through
				// the break, and Parse returns false.
				case 0x00000000:
					if (this.Version == 1)
					{
						return ParseV001(Buffer);
					}
					break;
				case 0x00010000:
					return ParseV100(Buffer);
				case 0x00020000:
				// This second value is parsed with the same v200 layout.
				case 0x45500000:
					return ParseV200(Buffer);
				default:
					break;
			}
			return false;
		}

		/// <summary>
		/// SDP文字列内にセットされている各キーの値を探し出す
		/// </summary>
		/// <param name="KeyName"></param>
		/// <returns></returns>
		public string GetSdpValue(string KeyName)
		{
			Int32 p = Sdp.IndexOf(KeyName + "-");
			if (p >= 0)
			{
				// Skip the key and its dash so that the substring starts at the value.
				p = p + KeyName.Length;
				p++;

				string s = Sdp.Substring(p);
				p = s.IndexOf(':');
				if (p >= 0)
				{
					return s.Substring(0, p);
				}
				else
				{
					return s;
				}
			}
			return "";
		}

		/// <summary>
		/// V001解釈
		/// </summary>
		/// <param name="Buffer">パケットのバイト列</param>
		/// <returns>解釈できたらtrue</returns>
		private bool ParseV001(Byte[] Buffer)
		{
			// 96 bytes is the fixed v001 header, and the SDP starts right after it.
			if (Buffer.Length < (96)) { return false; }
			BinaryDataset Ds = new BinaryDataset(Buffer);
			// In v001 one status dword carries video status, node status and node type together;
			// NodeStatus3G splits it into the separate fields that the later layouts read
			// directly.
			NodeStatus3G Status3G = new NodeStatus3G(Ds.GetDwordBE(4));
			VideoStatus = Status3G.VideoStatus4G;
			Status = Status3G.NodeStatus4G;
			Type = Status3G.NodeType4G;
			SequenceNumber = Ds.GetDwordBE(8);
			PacketType = (InformationPacketType)Ds.GetDwordBE(12);
			Services = (ServiceBitmap)Ds.GetDwordBE(16);
			TransportPath = (TransportPathBitmap)Ds.GetDwordBE(20);
			GroupNumber = Ds.GetDwordBE(28);
			FPGATime = Ds.GetDwordBE(36);
			SdpDataLength = Ds.GetDwordBE(40);
			ExpireTime = Ds.GetDwordBE(24);

			// ホスト名
			HostName = Encoding.ASCII.GetString(Buffer, 48, 15);
			// The name field is fixed-width and NUL-padded, so everything from the first NUL on is
			// cut off; a name that fills the whole field has no NUL and is kept whole.
			int p = HostName.IndexOf('\0');
			if (p >= 0)
			{
				HostName = HostName.Remove(p);
			}

			// MACアドレス
			MacAddr.ConvertFromByteArray(Buffer, 64);

			// The declared SDP length must fit both the 1500-byte cap and the bytes actually
			// received after the header. A 200-byte datagram allows at most 104, so a length of
			// 120 rejects the packet. The fields read above stay set even when false is returned.
			if ((SdpDataLength > 1500) || (SdpDataLength > (Buffer.Length - 96)))
			{
				return false;
			}

			Sdp = Encoding.ASCII.GetString(Buffer, 96, (int)SdpDataLength);

			FirmwareVer = GetSdpValue("fw");
			MiraRiaVersion = MirariaVersionConverter.FromString(GetSdpValue("rpc"));
			// The fpga value is parsed as hex; if the key is missing or malformed, TryParse leaves
			// FpgaVer at 0. The sut value below is handled the same way but read as decimal.
			UInt32.TryParse(GetSdpValue("fpga"), System.Globalization.NumberStyles.HexNumber, null, out FpgaVer);
			ModelName = GetSdpValue("pd");
			// An empty pd value is replaced by a generation label, so ModelName is never empty
			// after a successful parse.
			if (ModelName.Length == 0) { ModelName = "[3.xG]"; }
			UInt32.TryParse(GetSdpValue("sut"), out SysUptime);
			Rssi.FromString(GetSdpValue("rssi"));
			// v001 and v100 packets carry no STB feature word, so a fixed value is set here
			// instead of whatever an earlier parse left behind.
			StbFeature = StbFeatureFlags.LegacyOrNotSupport;
			return true;
		}

		/// <summary>
		/// V100解釈
		/// </summary>
		/// <param name="Buffer">パケットのバイト列</param>
		/// <returns>解釈できたらtrue</returns>
		private bool ParseV100(Byte[] Buffer)
		{
			// 224 bytes is the fixed v100 header, after which the SDP begins.
			if (Buffer.Length < (224)) { return false; }
			BinaryDataset Ds = new BinaryDataset(Buffer);
			UInt16 version = Ds.GetWordBE(4);
			UInt16 infoLen = Ds.GetWordBE(6);
			// A second version word inside the header must also be 1, otherwise the packet is
			// rejected before any other field is assigned.
			if (version != 0x0001) { return false; }
			// Node type arrives as a bitmap word and is converted to the NodeType enum;
			// BuildInformationPacket_v100 does the reverse conversion at the same offset 88.
			Type = NodeTypeConverter.NodeTypeBitmapToNodeType((NodeTypeBitmap)Ds.GetWordBE(88));
			Status = (NodeStatus)Ds.GetWordBE(46);
			SequenceNumber = Ds.GetDwordBE(8);
			PacketType = (InformationPacketType)Ds.GetDwordBE(12);
			Services = (ServiceBitmap)Ds.GetWordBE(160);
			GroupNumber = Ds.GetDwordBE(80);
			FPGATime = Ds.GetDwordBE(148);
			// In v100 the SDP length is a 16-bit word at 208, the same offset the v100 writer
			// uses.
			SdpDataLength = Ds.GetWordBE(208);

			MiraRiaVersion = Ds.GetDwordBE(128);
			FpgaVer = Ds.GetDwordBE(144);
			Resolition.ConvertFromDword(Ds.GetDwordBE(152));
			Fps = Ds.GetWordBE(162);
			SysUptime = Ds.GetDwordBE(92);
			// This layout carries only the downlink strength, read as a signed word.
			Rssi.Down = Ds.GetSWordBE(42);
			VideoStatus = (VideoStatusBitmap)Ds.GetWordBE(164);
			ExpireTime = Ds.GetDwordBE(84);

			// ホスト名
			HostName = Encoding.ASCII.GetString(Buffer, 64, 15);
			int p = HostName.IndexOf('\0');
			if (p >= 0)
			{
				HostName = HostName.Remove(p);
			}

			// MACアドレス
			MacAddr.ConvertFromByteArray(Buffer, 32);

			// Same bound as in v001, but counted after the 224-byte header.
			if ((SdpDataLength > 1500) || (SdpDataLength > (Buffer.Length - 224)))
			{
				return false;
			}

			Sdp = Encoding.ASCII.GetString(Buffer, 224, (int)SdpDataLength);

			FirmwareVer = GetSdpValue("fw");
			ModelName = GetSdpValue("pd");
			if (ModelName.Length == 0) { ModelName = "[4G]"; }
			StbFeature = StbFeatureFlags.LegacyOrNotSupport;
			return true;
		}

		/// <summary>
		/// V200解釈
		/// </summary>
		/// <param name="Buffer">パケットのバイト列</param>
		/// <returns>解釈できたらtrue</returns>
		private bool ParseV200(Byte[] Buffer)
		{
			// 116 bytes is the fixed v200 header.
			if (Buffer.Length < (116)) { return false; }
			BinaryDataset Ds = new BinaryDataset(Buffer);

			// 固定長
			Type = NodeTypeConverter.NodeTypeBitmapToNodeType((NodeTypeBitmap)Ds.GetWordBE(4));
			Status = (NodeStatus)Ds.GetWordBE(6);
			SequenceNumber = Ds.GetDwordBE(8);
			PacketType = (InformationPacketType)Ds.GetDwordBE(12);
			// The MAC sits at offset 18 here, not 32 as in v100, and the v200 writer uses the same
			// offset.
			MacAddr.ConvertFromByteArray(Buffer, 18);
			Rssi.Down = Ds.GetSWordBE(24);
			// The interface number is a single byte at 26.
			InterfaceNumber = Ds.GetByte(26);
			SysUptime = Ds.GetDwordBE(32);
			FPGATime = Ds.GetDwordBE(36);
			GroupNumber = Ds.GetDwordBE(56);
			ExpireTime = Ds.GetDwordBE(60);
			// ホスト名
			HostName = Encoding.ASCII.GetString(Buffer, 64, 16);
			// Here the name field is read as 16 bytes, then cut at the first NUL as in the other
			// parsers.
			int p = HostName.IndexOf('\0');
			if (p >= 0)
			{
				HostName = HostName.Remove(p);
			}
			// Each of these three bytes describes one service, and only its IsSupport flag is
			// kept.
			ServiceInfoX5 Video = new ServiceInfoX5(Ds.GetByte(80));
			ServiceInfoX5 Audio = new ServiceInfoX5(Ds.GetByte(81));
			ServiceInfoX5 Hid = new ServiceInfoX5(Ds.GetByte(82));
			// The three flags become ServiceBitmap bits 1, 2 and 4; with video and HID supported
			// but not audio, the result is 1 | 4 = 5.
			Services = (ServiceBitmap)((Video.IsSupport ? 1 : 0) | (Audio.IsSupport ? 2 : 0) | (Hid.IsSupport ? 4 : 0));
			// Only v200 carries real STB feature flags; the older parsers set a fixed value
			// instead.
			StbFeature = (StbFeatureFlags)Ds.GetWordBE(88);
			VideoStatus = (VideoStatusBitmap)Ds.GetWordBE(96);
			AudioStatus = (AudioStatusBitmap)Ds.GetWordBE(98);
			Fps = Ds.GetWordBE(102);
			Resolition.ConvertFromDword(Ds.GetDwordBE(104));
			SdpDataLength = Ds.GetWordBE(112);

			if ((SdpDataLength > 1500) || (SdpDataLength > (Buffer.Length - 116)))
			{
				return false;
			}
			Sdp = Encoding.ASCII.GetString(Buffer, 116, (int)SdpDataLength);

			FirmwareVer = GetSdpValue("fw");
			MiraRiaVersion = MirariaVersionConverter.FromString(GetSdpValue("rpc"));
			ModelName = GetSdpValue("pd");
			if (ModelName.Length == 0) { ModelName = "[5G]"; }
			// v200 carries no FPGA version, so any value left from an earlier parse of this
			// instance is cleared.
			FpgaVer = 0;
			return true;
		}

		/// <summary>
		/// 送信する情報パケットをバイト配列にセットして返す
		/// </summary>
		/// <returns>成功=バイト配列 / 失敗=null</returns>
		public Byte[] BuildInformationPacket()
		{
			// Only the v100 and v200 layouts can be written. A zero upper half (v001), the second
			// v200 value accepted by Parse, and any other value all return null.
			switch (this.Version & 0xFFFF0000)
			{
				case 0x00000000:
					return null;
				case 0x00010000:
					return this.BuildInformationPacket_v100();
				case 0x00020000:
					return this.BuildInformationPacket_v200();
				default:
					return null;
			}
		}

		/// <summary>
		/// V100情報パケットの構築処理
		/// </summary>
		/// <returns>情報パケットのバイト配列</returns>
		public Byte[] BuildInformationPacket_v100()
		{
			// 1400バイトは小さめなMTUの目安
			BinaryDataset Ds = new BinaryDataset(1400);

			// ヘッダ
			Ds.SetDwordBE(0, 0x00010000);			// バージョン 32bit
			// This inner version word must be 1, or ParseV100 rejects the packet.
			Ds.SetWordBE(4, 1);						// バージョン
			Ds.SetWordBE(6, 1);						// インフォメーションパケットの大きさ
			Ds.SetDwordBE(8, this.SequenceNumber);			// シーケンスナンバ
			Ds.SetDwordBE(12, (UInt32)this.PacketType);		// パケットタイプ

			MacAddr.ConvertToByteArray(Ds.ByteArray, 32);	// MACアドレス
			Ds.SetWordBE(38, 3);					// (Padding)
			Ds.SetWordBE(46, (UInt16)Status);

			// A host name longer than 16 characters is cut to its first 16 before being written at
			// offset 64.
			int hostLength = HostName.Length;
			if( hostLength > 16 ){ hostLength = 16; }
			Encoding.ASCII.GetBytes(HostName, 0, hostLength, Ds.ByteArray, 64);

			Ds.SetDwordBE(80, this.GroupNumber);			// ビデオユーザが優先表示する映像デバイスのグループ番号
			// The life-time is written as a fixed value rather than taken from ExpireTime, which
			// ParseV100 reads from this same offset.
			Ds.SetDwordBE(84, 60);							// Life-time
			// Reverses the bitmap-to-enum conversion that ParseV100 applies at offset 88.
			Ds.SetWordBE(88, (UInt16)NodeTypeConverter.NodeTypeToNodeTypeBitmap(this.Type));
			Ds.SetDwordBE(92, this.SysUptime);
			Ds.SetDwordBE(128, this.MiraRiaVersion);
			Ds.SetDwordBE(144, FpgaVer);
			Ds.SetDwordBE(148, this.FPGATime);

			Ds.SetWordBE(158, 2000);
			Ds.SetWordBE(160, (UInt16)this.Services);
			Ds.SetWordBE(164, (UInt16)this.VideoStatus);

			if (Sdp != null && Sdp.Length > 0)
			{
				// Sizes the array to header plus SDP, so the datagram carries no trailing padding and
				// an SDP longer than 1176 bytes still fits.
				Ds.SetLength(224 + this.Sdp.Length);
				Encoding.ASCII.GetBytes(this.Sdp, 0, this.Sdp.Length, Ds.ByteArray, 224);
				// The length stored is the character count, which equals the byte count because
				// ASCII encoding writes one byte per character.
				Ds.SetWordBE(208, (UInt16)this.Sdp.Length);
			}
			else
			{
				Ds.SetLength(224);
			}
			return Ds.ByteArray;
		}

		/// <summary>
		/// v200情報パケットの構築処理
		/// </summary>
		/// <returns>情報パケットのバイト配列</returns>
		public Byte[] BuildInformationPacket_v200()
		{
			// 1400バイトは小さめなMTUの目安
			BinaryDataset Ds = new BinaryDataset(1400);

			// ヘッダ
			Ds.SetDwordBE(0, this.Version);															// バージョン 32bit
			// These header fields sit at the offsets ParseV200 reads, so a built v200 packet
			// parses back with the same type, status, sequence number, packet type and MAC.
			Ds.SetWordBE(4, (UInt16)NodeTypeConverter.NodeTypeToNodeTypeBitmap(this.Type));			// ノードタイプ
			Ds.SetWordBE(6, (ushort)this.Status);													// 動作状態フラグ
			Ds.SetDwordBE(8, this.SequenceNumber);													// シーケンスナンバ
			Ds.SetDwordBE(12, (UInt32)this.PacketType);												// パケットタイプ
			MacAddr.ConvertToByteArray(Ds.ByteArray, 18);											// MACアドレス

			Ds.SetDwordBE(32, SysUptime);                                                           // 起動時間
			Ds.SetDwordBE(36, FPGATime);                                                            // タイムスタンプ

			// RtcDateTime is encoded as an NTP timestamp: whole seconds since the epoch below go
			// at offset 40, and the fraction of a second, scaled by 2^32, goes at 44.
			DateTime NtpRef = new DateTime(1900, 01, 01, 00, 00, 00, DateTimeKind.Utc);
			TimeSpan SinceNtpRef = RtcDateTime.Subtract(NtpRef);
			Ds.SetDwordBE(40, (UInt32)SinceNtpRef.TotalSeconds);
			// Only the millisecond part feeds the fraction, so finer precision is dropped; for
			// example, 500 ms gives 0.5 × 4294967296 = 2147483648.
			Double NtpFraction = SinceNtpRef.Milliseconds / 1000.0;
			NtpFraction = NtpFraction * 4294967296.0;
			Ds.SetDwordBE(44, (UInt32)NtpFraction);

			// The NTP update time is written as whole seconds only, with no fraction word.
			SinceNtpRef = NtpUpdateTimestamp.Subtract(NtpRef);
			Ds.SetDwordBE(48, (UInt32)SinceNtpRef.TotalSeconds);                                             // ntpソースの更新日時
			Ds.SetWordBE(52, NtpSourceRank);                                                          // ntpソースランク

			// As in v100, a host name longer than 16 characters is cut to its first 16.
			int hostLength = HostName.Length;
			if (hostLength > 16) { hostLength = 16; }
			Encoding.ASCII.GetBytes(HostName, 0, hostLength, Ds.ByteArray, 64);

			Ds.SetDwordBE(56, this.GroupNumber);                                                    // ビデオユーザが優先表示する映像デバイスのグループ番号
			Ds.SetDwordBE(60, ExpireTime);                                                          // 情報パケットの有効期限
			// Of the status words only video status is written; audio status, services, fps,
			// resolution and STB flags are not set at their parse offsets.
			Ds.SetWordBE(96, (ushort)VideoStatus);

			// The SDP is rebuilt from FirmwareVer and ModelName and stored back into the Sdp
			// field, replacing any SDP set earlier; it uses the fw- and pd- keys that GetSdpValue
			// later looks for.
			Sdp = string.Format("v=0\r\nc=IN IP4 0.0.0.0\r\nd=fw-{0}:pd-{1}", FirmwareVer, ModelName);
			if (Sdp != null && Sdp.Length > 0)
			{
				// The SDP follows the 116-byte header, and the packet is sized to end exactly
				// after it.
				Encoding.ASCII.GetBytes(Sdp, 0, Sdp.Length, Ds.ByteArray, 116);
				Ds.SetWordBE(112, (UInt16)Sdp.Length);
				Ds.SetLength(116 + Sdp.Length);
			}
			else
			{
				Ds.SetLength(116);
			}
			return Ds.ByteArray;
		}

	}
}
