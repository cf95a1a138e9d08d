/*
 * Enumerations for information-packet traffic: the result a listener start-up reports, the command
 * and message-type codes exchanged with the service, and the packet kinds. They are plain value
 * sets with no behavior. The numbering has gaps (commands 2 and 7–9, packet types 6–15), so each
 * value must keep its explicit number rather than be renumbered.
 */
namespace TelleVex
{
    /// <summary>
    /// Zero means success, and every other value names the step that failed during start-up.
    /// </summary>
    public enum InformationPacketListenerResult
    {
        /// <summary>
        /// OK
        /// </summary>
        OK = 0,

        /// <summary>
        /// UDPSocketを適切に開くことができなかった
        /// </summary>
        UdpSocketOpenFailed = 1,

        /// <summary>
        /// FinderAgentとの接続を適切に開くことができなかった
        /// </summary>
        FinderAgentStartFailed = 2,

        /// <summary>
        /// FinderAgentの接続が接続に失敗した
        /// </summary>
        FinderAgentConnectionFailed = 3,

        /// <summary>
        /// FinderAgentは前の通信が停止できていないか、コマンドを実行できない状態にある
        /// </summary>
        FinderAgentBusy = 4
    }

    public enum InformationPacketServiceCommand
    {
        None = 0,

        /// <summary>
        /// Sender or Receiver to Agent
        /// </summary>
        Ping = 1,
        Unscribe = 3,

        SenderRequest = 4,
        SenderRelease = 5,
        SendData = 6,
        NotifyAddressChange = 10
    }

    public enum InformationPacketServiceMessageType
    {
        ForwardPacket = 0,

        Command = 1,
        Ack = 2,
        Nak = 3,
        Notify = 4
    }

    public enum InformationPacketType
    {
        CoordinatorAnnounce = 0,
        DeviceAnnounce = 1,
        DataStartUnicast = 2,
        DataStartMulticast = 3,
        DataStop = 4,
        RequestUnicast = 5,
        SoftwareAnnouce = 16
    }
}
