/*
 * Represents one service UDP message: a 16-byte header of identifier, version, type and command
 * words, followed, for forwarded packets, by a source IPv4 address, port, block length and the
 * data block itself. One constructor prepares an outgoing message, which GetMessageBytes then
 * serializes. The other constructor decodes received bytes, after which IsValidData checks the
 * identifier and version.
 */
using System;

namespace TelleVex
{
	/// <summary>
	/// Service用情報パケットのエレメントを持つクラス
	/// </summary>
	class InformationPacketServiceMessage
	{
		/// <summary>
		/// Silex製品を判別するため固定値
		/// </summary>
		public UInt16 Identifier;

		/// <summary>
		/// Service用UDPメッセージバージョン情報
		/// </summary>
		public UInt16 Version;

		/// <summary>
		/// Service用UDPメッセージタイプ(ClientToService / ServiceToClient)
		/// </summary>
		public InformationPacketServiceMessageType Type;

		/// <summary>
		/// Service用UDPメッセージコマンド
		/// </summary>
		public InformationPacketServiceCommand Command;

		/// <summary>
		/// アドレス、ポート番号
		/// </summary>
		public System.Net.IPEndPoint SourceEndpoint;

		/// <summary>
		/// ConfigDataブロックの長さ
		/// </summary>
		public UInt16 DataBlockLength;

		/// <summary>
		/// ConfigDataブロック
		/// </summary>
		public byte[] DataBlock;

		/// <summary>
		/// コンストラクタ(送信用)
		/// </summary>
		public InformationPacketServiceMessage(
			InformationPacketServiceMessageType messageType,
			InformationPacketServiceCommand command
			)
		{
			Identifier = 0x5358;
			Version = 0;
			Type = messageType;
			Command = command;
			// Outgoing messages default to the IPv4 limited-broadcast address on port 50000 with
			// an empty data block, which gives a 16-byte message.
			SourceEndpoint = new System.Net.IPEndPoint(System.Net.IPAddress.Parse("255.255.255.255"), 50000);
			DataBlockLength = 0;
		}

		/// <summary>
		/// コンストラクタ(受信用)
		/// </summary>
		/// <param name="sourceData"></param>
		public InformationPacketServiceMessage(byte[] sourceData)
		{
			BinaryDataset bds = new BinaryDataset(sourceData);

			Identifier = bds.GetWord(0);
			Version = bds.GetWord(2);
			Type = (InformationPacketServiceMessageType)bds.GetWord(4);
			Command = (InformationPacketServiceCommand)bds.GetWord(6);

			// Only forward messages carry an endpoint and data; for other types, reading stops
			// after eight bytes and SourceEndpoint stays null.
			if ( Type != InformationPacketServiceMessageType.ForwardPacket )
			{
				DataBlockLength = 0;
				DataBlock = null;
				return;
			}

			Int64 IPv4 = bds.GetDwordBE(8);
			int Port = bds.GetWord(12);
			SourceEndpoint = new System.Net.IPEndPoint(IPv4, Port);
			DataBlockLength = bds.GetWord(14);

			// A block length over 2048 is treated as zero and DataBlock stays null. Otherwise the
			// copy needs at least 16 plus the length in bytes, and ConstrainedCopy throws if the
			// source is shorter.
			if ( DataBlockLength > 2048 )
			{
				DataBlockLength = 0;
				return;
			}

			DataBlock = new byte[DataBlockLength];
			System.Array.ConstrainedCopy(sourceData, 16, DataBlock, 0, DataBlockLength);
		}

		/// <summary>
		/// 格納しているUDPメッセージが有効かどうかを返す
		/// </summary>
		/// <returns></returns>
		public bool IsValidData()
		{
			if (Identifier != 0x5358) { return false; }
			if (Version != 0) { return false; }
			return true;
		}

		/// <summary>
		/// コンストラクタで受け取ったパラメータから、UDPメッセージを作って返す
		/// </summary>
		/// <returns></returns>
		public byte[] GetMessageBytes()
		{
			// The array is exactly the header plus DataBlockLength, so DataBlock must hold at
			// least that many bytes whenever the length is nonzero.
			BinaryDataset bds = new BinaryDataset(DataBlockLength + 16);

			bds.SetWord(0, Identifier);
			bds.SetWord(2, Version);
			bds.SetWord(4, (UInt16)Type);
			bds.SetWord(6, (UInt16)Command);
			BinaryDataset ipaddrBin = new BinaryDataset(SourceEndpoint.Address.GetAddressBytes());
			bds.SetDword(8, ipaddrBin.GetDwordBE(0));
			bds.SetWord(12, (UInt16)(SourceEndpoint.Port & 0xffff));
			bds.SetWord(14, DataBlockLength);
			if (DataBlockLength > 0)
			{
				System.Array.ConstrainedCopy(DataBlock, 0, bds.ByteArray, 16, DataBlockLength);
			}
			return bds.ByteArray;
		}
	}
}
