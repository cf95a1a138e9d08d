/*
 * Declares integer-backed enums for packet types, node types, listener results, service commands
 * and service message types. The file has no logic, so each value matters only as the number it
 * carries.
 */
using System.Xml.Serialization;
using System.Net.Sockets;


namespace TelleVex
{
    /// <summary>
    /// Values 0 through 5 are consecutive, then SoftwareAnnouce jumps to 16, so code must not treat
    /// this range as contiguous.
    /// </summary>
    public enum InformationPacketType : int {
    /// <remarks/>
    CoordinatorAnnounce = 0,

    /// <remarks/>
    DeviceAnnounce = 1,

    /// <remarks/>
    DataStartUnicast = 2,

    /// <remarks/>
    DataStartMulticast = 3,

    /// <remarks/>
    DataStop = 4,

    /// <remarks/>
    RequestUnicast = 5,
    SoftwareAnnouce = 16,
}

/// <remarks/>
public enum NodeType : int {
    
    /// <remarks/>
    Unknown = 0,
    
    /// <remarks/>
    TX = 1,
    
    /// <remarks/>
    RX = 2,
    
    /// <remarks/>
    BR = 3,
    
    Agent = 4,
    BX = 5,
    StaticEntry = 6,
    Software = 7,
    SoftTx = 8,
}


    /// <summary>
    /// OK is 0, which is also the default value of an unset field of this type.
    /// </summary>
    public enum InformationPacketListenerResult : int {
    /// <remarks/>
    OK = 0,

    /// <remarks/>
    UdpSocketOpenFailed = 1,

    /// <remarks/>
    FinderAgentStartFailed = 2,

    /// <remarks/>
    FinderAgentConnectionFailed = 3,

    /// <remarks/>
    FinderAgentBusy = 4,
}
/// <summary>
/// Values skip 2 and 7 through 9, so casting an arbitrary int here can yield an undefined member.
/// </summary>
public enum InformationPacketServiceCommand : int {
    
    /// <remarks/>
    None = 0,
    
    /// <remarks/>
    Ping = 1,
    
    /// <remarks/>
    Unscribe = 3,
    
    /// <remarks/>
    SenderRequest = 4,
    
    /// <remarks/>
    SenderRelease = 5,
    
    /// <remarks/>
    SendData = 6,
    
    /// <remarks/>
    NotifyAddressChange = 10,
}

/// <remarks/>
    public enum InformationPacketServiceMessageType : int {
    
    /// <remarks/>
    ForwardPacket = 0,
    
    /// <remarks/>
    Command = 1,
    
    /// <remarks/>
    Ack = 2,
    
    /// <remarks/>
    Nak = 3,
    
    /// <remarks/>
    Notify = 4,
}
}
