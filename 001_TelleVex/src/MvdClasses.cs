using System;
using System.Xml.Serialization;
using System.Net.Sockets;
using System.Diagnostics;

namespace TelleVex
{
	/// <summary>
	/// Bits can be combined. For example, Device | Bridge is 6.
	/// </summary>
	[Flags]
	public enum NodeTypeBitmap
	{

		Unknown = 0,

		Coordinator = 1,

		Device = 2,

		Bridge = 4,

		Agent = 8,

		Software = 16,
	}
	/// <summary>
	/// Each bit marks a field of a node record. The bits from 0x80000 to 0x400000 are not defined,
	/// so MiraRiaVersion starts at 0x800000.
	/// </summary>
	[Flags]
	public enum NodeInfoRecordFlags : ulong
	{

		MacAddr = 0x0001,

		Model = 0x0002,

		HostName = 0x0004,

		Alias = 0x0008,

		IpAddress = 0x0010,


		GroupNumber = 0x0020,

		FpgaVersion = 0x0040,

		FirmwareVersion = 0x0080,

		Resolution = 0x0100,

		Rssi = 0x0200,

		FrameRate = 0x0400,

		TimeStamp = 0x0800,

		Services = 0x1000,

		Status = 0x2000,

		VideoStatus = 0x4000,

		Type = 0x8000,

		Routing = 0x10000,

		AuthPassword = 0x20000,

		CacheObject = 0x40000,

		MiraRiaVersion = 0x800000,

		ExpireTime = 0x1000000,

		AudioStatus = 0x2000000,

		InterfaceNumber = 0x04000000,

		Uptime = 0x08000000,

		StbFeature = 0x10000000,


	}

	/// <summary>
	/// 노드의 고유 상태
	/// </summary>
	[Flags]
	public enum NodeStatus : uint
	{
		/// <summary>
		/// These are flags, so a node can be Restarting and FirmwareUpdating at once, giving 0x3.
		/// </summary>
		Restarting = 0x00000001,
		FirmwareUpdating = 0x00000002,
		StbMode = 0x00000004
	}

	/// <summary>
	/// 노드 A/V 상태
	/// </summary>
	public enum AvStatusId
	{
		/// <summary>
		/// Tx codes are in the 0x65 to 0x6c range and Rx codes in the 0xc9 to 0xd3 range. This is a
		/// plain enum, so each value is a single status code and not a bit combination.
		/// </summary>
		StandBy                     = 0x00,

		// Tx
		TxMaintenanceMode           = 0x65,
		TxWrongVideoSignal          = 0x66,
		TxNoVideoInput              = 0x68,
		TxVideoInputReady           = 0x69, 
		TxVideoSending              = 0x6a,
		TxAudioInputReady           = 0x6b,
		TxAudioSending              = 0x6c,
		
		// Rx
		RxStbVideoPlaying           = 0xc9,
		RxStbAudioPlaying           = 0xca,
		RxVdsVideoPlaying           = 0xcb,
		RxVdsAudioPlaying           = 0xcc,
		RxVdsVideoBuffering         = 0xcd,
		RxVdsAudioBuffering         = 0xce,
		RxOsdActive                 = 0xcf,
		RxMonitorNotConnected       = 0xd0,
		RxMonitorIdentifyError      = 0xd1,
		RxNoSignalInput             = 0xd2,
		RxNotSupportResolution      = 0xd3

	}

	/// <summary>
	/// 노드 상태에 대한 서브코드
	/// </summary>
	public enum  NodeStatus3Gsubcode
	{

		/// <remarks/>
		PowerUp = 0,

		/// <remarks/>
		NoData = 1,

		/// <remarks/>
		Running = 2,

		/// <remarks/>
		Maintenance = 3,

		/// <remarks/>
		NoRtpConnection = 4,

		/// <remarks/>
		Restarting = 5,
	}

	/// <summary>
	/// 3G 노드의 고유 Status
	/// </summary>
	[Flags]
	public enum NodeStatus3GBitmap : uint
	{
		/// <summary>
		/// The low bit and the high bits are used on their own. No values are defined between
		/// 0x00000002 and 0x04000000.
		/// </summary>
		DenyGroupError          = 0x00000001,

		Bridge                  = 0x08000000,
		StaticNode              = 0x10000000,
		ConnectionUnicast       = 0x20000000,
		ConnectionMulticast     = 0x40000000,
		Coordinator             = 0x80000000,
	}


  
  public enum ConnectionRoute {


        None = 0,

        DirectIP = 1, 
        
        Remote = 2,

        DirectHost = 3,
        
        StaticRoute = 4,

        /// <summary>
        /// The value 5 is not used in this enum.
        /// </summary>
        RecvOnly = 6,

        IpAddressOutOfRange = 7,

    }
	
	/// <remarks/>
[Flags]
public enum  ConnectionType : int {
    
    /// <remarks/>
    None = 0,
    
    /// <remarks/>
    Direct = 1,
    
    /// <remarks/>
    Remote = 2,
    
    /// <remarks/>
    StaticEntry = 4,
    
    /// <remarks/>
    Static = 8,
    
    /// <remarks/>
    Agent = 16,
    
    /// <remarks/>
    Bridge = 32,

    IpAddressOutOfRange = 64,

    /// <summary>
    /// The Force values occupy high bits separate from the route bits, so they can be combined with
    /// them. For example, Direct | ForceDirect is 4097.
    /// </summary>
    ForceDirect = 4096,

    ForceRemote = 8192,

    ForceAgent = 16384,
    
}



    /// <remarks/>
[Flags]
public enum AudioStatusBitmap : uint {
    
    InputDetected = 0x0001,
    Output = 0x0002
}

/// <remarks/>
public enum AuthStatus : int
    {
        /// <remarks/>
        Unknown = 0,

        /// <remarks/>
        NoPassword = 1,

        /// <remarks/>
        Successed = 2,

        /// <remarks/>
        WrongPassword = 3,

        /// <remarks/>
        UseParentAuth = 4
    }

/// <remarks/>
[Flags]
public enum ConfigTargetModels : int {
    
    /// <remarks/>
    TX = 1,
    
    /// <remarks/>
    RX = 2,
    
    /// <remarks/>
    BR = 4,
}

/// <remarks/>
[Flags]
public enum ConfigItemPermission : int {
    
    /// <remarks/>
    Read = 1,
    
    /// <remarks/>
    Write = 2,

    /// <summary>
    /// This flag set skips 4 and 8, so Read | Write | Table is 35.
    /// </summary>
    Index = 16,
    
    /// <remarks/>
    Table = 32,
        
    BulkRead = 256,
    
    BulkWrite = 512,
}

/// <remarks/>
public enum ConfigItemValueType : int {
    
    /// <remarks/>
    Integer = 0,


    /// <remarks/>
    DwordHex = 1,
    
    /// <remarks/>
    String = 2,
    
    /// <remarks/>
    Enum = 3,
    
    /// <remarks/>
    EnumRadioButton = 4,
    
    /// <remarks/>
    Ipv4 = 5,
    
    /// <remarks/>
    Ipv6 = 6,
    
    /// <remarks/>
    WepKey = 7,
    
    /// <remarks/>
    VideoModeEnum = 8,

    VideoModeEnumX5 = 9

}

/// <remarks/>
    public enum CustomEventMethod : int
    {
        /// <remarks/>
        Unknown = -1,

        /// <remarks/>
        Over = 0,

        /// <remarks/>
        Under = 1
    }

    /// <remarks/>
    public enum CustomEventItem : int
    {
        /// <remarks/>
        Unknown = -1,

        /// <remarks/>
        Status = 0,

        /// <remarks/>
        RssiUp = 1,

        /// <remarks/>
        RssiDown = 2,

        /// <remarks/>
        VideoRecv = 3,

        /// <remarks/>
        VideoLost = 4,

        /// <remarks/>
        AudioRecv = 5,

        /// <remarks/>
        AudioLost = 6
    }

    /// <remarks/>
    public enum CustomEventLevel : int
    {

        /// <remarks/>
        Unknown = 0,

        /// <remarks/>
        Critical = 1,

        /// <remarks/>
        Error = 2,

        /// <remarks/>
        Warning = 3,

        /// <remarks/>
        Complete = 4,

        /// <remarks/>
        Information = 5,

        /// <remarks/>
        Debug = 10,

    }

}
