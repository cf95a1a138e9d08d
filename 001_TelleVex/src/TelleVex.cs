using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Xml.Serialization;
using System.Diagnostics;
using System.Threading;
using System.Management;

namespace TelleVex
{
	/// <summary>
	/// Various codes defined for RPC session control
	/// </summary>
	public enum MiraRiaResultCode
	{
		//..The effective error codes returned from RPC functions
		None = 0,                    //.. No Error (in Non-Blocking mode operation)
		/// <summary>
		/// Codes are grouped by decade: 10s for local failures, 20s and 30s for success or
		/// asynchronous progress, 40s to 80s for device-reported errors, 200 to 503 for HTTP status
		/// codes with their usual numbers, and 901 upward for transport failures.
		/// </summary>
		AnalyzeError = 10,           //.. Data analyze error
		NoRouteToHost = 11,          //.. Destination unreachable
		Canceled = 12,               //.. Canceled by myself
		InternalSchedulerError = 13, //.. Internal scheduling error
		LocalFileIOError = 14,       //.. Local File I/O error

		/// <summary>
		/// OK and CompleteAsyncCmd both mean success, so a success check must accept more than one
		/// code.
		/// </summary>
		OK = 20,                     //.. Success but no retrun data
		CompleteAsyncCmd = 21,       //.. An asnchronous command has been completed.
		/// <summary>
		/// AcceptAsyncCmd is not the final result: the outcome has to be fetched later, and
		/// AsyncCmdInProgress reports that it is still pending.
		/// </summary>
		AcceptAsyncCmd = 30,         //.. Accepted asnchronous command
		AsyncCmdInProgress = 31,     //.. Indicates asynchronous command in progress for Async Query
		MultipleResult = 32,         //.. return result element contains several element

		CmdNotFound = 40,            //.. ""
		NodeNotFound = 41,           //.. "node id does not exist"
		DataBodyMissing = 42,        //.. "Not included required command"
		DataBodyError = 43,          //.. "invalid request data body"
		CmdNotSupport = 44,          //.. "Batch command" not suport in this node.
		AsyncPidError = 45,          //.. "The requested Process ID is not matched."
		RemoteTargetNotSupport = 46, //.. "The remote node is not support SMF-RPC protocol"

		AsyncCmdBusy = 50,           //.. "Busy to carry out previous command", error 531, 532 
		/// <summary>
		/// The value 51 stays reserved under this name, so AsyncPidError uses 45 instead.
		/// </summary>
		Obsolute__AsyncPidError = 51,//.. "OBSOLUTED: The requested Process ID is not matched."
		CmdTempUnacceptable = 52,    //.. "The command cannot be executed temporarily.
		AsyncResultTimeout = 53,     //.. Sessin of async query ends due to timeout.

		FileNotFound = 60,           //.. "requested file does not exist"
		StorageDeviceNotReady = 61,  //.. "memory device (SD etc) is not initialized."
		FileSizeLimitExceed = 62,    //.. "the file size is 32M over"
		PermissionDenied = 63,       //.. Not permitted to do that.
		GeneralFileIoError = 64,     //.. "file save, read error"
		NotEnoughDiskSpace = 65,     //.. "saved file size is bigger than memory space"

		InternalServerError = 80,    //.. "the target device fault"
		RejectedByUser = 81,         //.. "Rejected by user operation"

		HttpOk = 200,                //.. "200 OK"
		HttpCreated = 201,           //.. "Created"
		HttpAccepted = 202,          //.. "Accepted"
		HttpNoContent = 204,         //.. "No Content"

		HttpMultipleChoices = 300,   //.. "Multiple Choices (Redirection)"
		HttpMovedPermanently = 301,  //.. "Moved Permanently"
		HttpMovedTemporarily = 302,  //.. "Moved Temporarily"
		HttpNotModified = 304,       //.. "Not Modified"

		HttpBadRequest = 400,        //.. "Bad Request"
		HttpUnauthorized = 401,      //.. "Unauthorized"
		HttpPaymentRequired = 402,   //.. "Payment Required"
		HttpForbidden = 403,         //.. "Forbidden"
		HttpNotFound = 404,          //.. "Not Found", there is no such file e.g.
		HttpPreconditionFailed = 412,//.. "Precondition Failed"

		HttpInternalServerError = 500, //.. "Internal Server Error"
		HttpNotImplemented = 501,    //.. "Not Implemented"
		HttpBadGateway = 502,        //.. "Bad Gateway"
		HttpServiceUnavailable = 503,//.. "Service Unavailable"

		//.. Mainly from System.Net.WebExceptionStatus
		//
		NameResolutionFailure = 901, //.. "The name resolver service could not resolve the host name."
		/// <summary>
		/// From here on each value lines up with System.Net.WebExceptionStatus in declaration
		/// order, offset by 900, and NameResolutionFailure is 901; keep this order if converting by
		/// offset.
		/// </summary>
		ConnectFailure = 902,        //.. "The remote service point could not be contacted at the transport level."
		ReceiveFailure = 903,        //.. "A complete response was not received from the remote server."
		SendFailure = 904,           //.. "A complete request could not be sent to the remote server."
		PipelineFailure = 905,       //.. "The request was a piplined request and the connection was closed before the response was received."
		RequestCanceled = 906,       //.. "The request was canceled, the Abort() method was called, or an unclassifiable error occurred."
		ProtocolError = 907,         //.. "The response received from the server was complete but indicated a protocol-level error. For example, an HTTP protocol error such as 401 Access Denied would use this status."
		ConnectionClosed = 908,      //.. "The connection was prematurely closed."
		TrustFailure = 909,          //.. "A server certificate could not be validated."
		SecureChannelFailure = 910,  //.. "An error occurred while establishing a connection using SSL."
		ServerProtocolViolation = 911, //.. "The server response was not a valid HTTP response."
		KeepAliveFailure = 912,      //.. "The connection for a request that specifies the Keep-alive header was closed unexpectedly."
		Pending = 913,               //.. "An internal asynchronous request is pending."
		Timeout = 914,               //.. "No response was received during the time-out period for a request."
		ProxyNameResolutionFailure = 915, //.. "The name resolver service could not resolve the proxy host name."
		UnknownError = 916,          //.. "An exception of unknown type has occurred."
		MessageLengthLimitExceeded = 917, //.. "A message was received that exceeded the specified limit when sending a request or receiving a response from the server."
		CacheEntryNotFound = 918,    //.. "The specified cache entry was not found."
		RequestProhibitedByCachePolicy = 919, //.. "The request was not permitted by the cache policy
		RequestProhibitedByProxy = 920, //.. "This request was not permitted by the proxy.

	}

	/// <summary>
	/// Internal operation state categories of MIRARIA object
	/// </summary>
	public enum OperationState
	{
		/// <summary>
		/// These states come in three groups of direct, remote and remote-client access, each with
		/// an active, a query and a waiting stage; the query stage comes before the asynchronous
		/// process id has been read.
		/// </summary>
		Ready,                      //.. Ready without a Sync or Async cmd
		DirectAccessActive,         //.. Running with blocking mode
		DirectAsyncQuery,           //.. Start async handshaking (before read asnc pid)
		DirectAsyncWaiting,         //.. Waiting for in async command result
		RemoteAccessActive,         //.. Access to remote node with blocking mode
		RemoteAsyncQuery,           //.. Start async handshaking (before read asnc pid)
		RemoteAsyncWaiting,         //.. Waiting for in async command result
		RemoteClientActive,         //.. Try connecting to remote client node
		RemoteClientAsyncQuery,     //.. Start async handshaking (before read asnc pid)
		RemoteClientAsyncWaiting    //.. Waiting for in async command result
	}

	/// <summary>
	/// Categories of a MIRARIA session.
	/// Category are used by assigned commands.
	/// </summary>
	public enum MiraRiaCommand
	{
		Unknown,
		/// <summary>
		/// Members without explicit values are numbered from Unknown = 0 in declaration order, so
		/// GetNodeList is 1 and CommitFirmware is 22; adding a member in the middle renumbers all
		/// that follow.
		/// </summary>
		GetNodeList, GetNodeStatus, GetLatestNodeStatus, GetConfigList,
		GetConfigData, SetConfigData, UploadFile,
		RestartSystem, FactoryDefault, VideoControl,
		GetAsyncResult, GetProtocolVersion,
		BasicAuthorization,
		GalredexSetIpAddress,
		SetIpAddress,
		SetHostname,
		GetFileList,
		ReadFile,
		WriteFile,
		DeleteFile,
		MoveFile,
		UploadFirmware,
		CommitFirmware,
		/// <summary>
		/// Explicit 25 breaks the implicit run: the previous member CommitFirmware is 22, so 23 and
		/// 24 are unused and everything after continues from 25. Inserting or reordering members
		/// above this line shifts every value below it, which changes any stored or transmitted
		/// command number.
		/// </summary>
		CreateDirectory = 25,
		GetStorageInfo,
		WriteAllFile,
		ReadAllFile,
		SetTimeInfoPacket,
		AVControl,
		STBControl,
		LEDControl,
		SetSystemTime,
		CECControl,
		BeginTransferContents,
		EndTransferContents,
		GetFileHash
	}

	/// <summary>
	/// Bitmap status of UWB-VDS: Format(0x5A).ServiceStatus@VDS[0].ServiceFlags@RX[1]
	/// </summary>
	[Flags]
	public enum ServiceBitmap
	{
		Video = 0x0001,
		Audio = 0x0002,
		Data = 0x0004,
		EthernetBridge = 0x0008,
	}

	/// <summary>
	/// Feature flags of STB: Format (0x5C)
	/// </summary>
	[Flags]
	public enum StbFeatureFlags
	{
		/// <summary>
		/// A zero member in a [Flags] enum cannot be tested with HasFlag, which is true for zero on
		/// any value; compare with equality instead.
		/// </summary>
		LegacyOrNotSupport = 0x0000,
		FlagsSupport = 0x0001,
		MultiLayers = 0x0002,
		SdCardMedia = 0x0004,           //.. Only Format 0x5C
		/// <summary>
		/// Kept as a named placeholder so the bit stays reserved and is not reused for another
		/// meaning.
		/// </summary>
		Reserved0x08 = 0x0008,          //.. Reserved
		SupportFormat1 = 0x0010,        //.. Format version AAbb, e.g. 0101
		SupportFormat2 = 0x0020,
	}

	/// <summary>
	/// Status label for the higher abstraction status: Format(0x58).TxPhysicalStatusId,SimplifiedStatusId, 
	/// Includes physical status with their categorized status id
	/// </summary>
	public enum SimplifiedStatusId
	{
		/// <summary>
		/// The values leave gaps (7 to 9, 13 to 19, 28 to 29, 32 to 39, 42 to 49), so a received
		/// number can lie outside the defined members; casting it does not fail, and Enum.IsDefined
		/// will be false for it.
		/// </summary>
		Running = 0,                //.. Normal status

		RxVdsVideoPlaying = 1,      //.. VDS is playing the video
		RxStbVideoPlaying = 2,      //.. STB is playing the video
		RxVdsAudioPlaying = 3,      //.. VDS is playing the audio
		RxStbAudioPlaying = 4,      //.. STB is playing the audio

		TxVideoSending = 5,         //.. Sending video
		TxAudioSending = 6,         //.. Sending audio

		Online = 10,                //.. Just Online
		TxVideoInputReady = 11,     //.. Source video input is avairable
		TxAudioInputReady = 12,     //.. Source audio input is avairable

		TxNoVideoInput = 20,        //.. No availiable video input
		TxWrongVideoSignal = 21,    //.. Wrong video signal input
		RxVdsAudioBuffering = 22,   //.. VDS is buffering(preparing) the audio data
		RxVdsVideoBuffering = 23,   //.. VDS is buffering(preparing) the video data

		RxMonitorNotConnected = 24, //.. Not connected to Monitor
		RxMonitorIdentifyError = 25, //.. Cannot identify the Monitor
		RxNoSignalInput = 26,       //.. No signal input from source
		RxNotSupportResolution = 27, //.. Unsupported video signal resolution

		TxMaintenanceMode = 30,     //.. maintenance mode in the sender

		RxOsdActive = 31,           //.. Something OSD is active

		Restarting = 40,            //.. Now restarting

		FirmwareUpdating = 41,
		Offline = 50,               //.. Device is OFF-LINE
	}

	/// <summary>
	/// Status Category Id:
	/// Varbose status category
	/// </summary>
	public enum SimplifiedStatusCategory
	{
		/// <summary>
		/// Implicit values from Running = 0 to Offline = 5; these are categories only and do not
		/// share numbers with SimplifiedStatusId, where Offline is 50.
		/// </summary>
		Running,
		Standby,
		Error,
		Maintenance,
		Restarting,
		Offline
	}

	/// <summary>
	/// UWB-ACCE Format Ver 1.1: Video Service Status or Mode
	/// </summary>
	public enum ServiceStatusX5
	{
		/// <summary>
		/// Values are implicit, from Close = 0 to STBmode = 3, and follow declaration order.
		/// </summary>
		Close,
		OpenMulticast,
		OpenUnicast,
		STBmode
	}

	/// <summary>
	/// UWB-ACCE Format Ver 1.1: Video Service Flags about Transfer direction
	/// </summary>
	[Flags]
	public enum ServiceFlagsX5
	{
		/// <summary>
		/// Bit 0x1 is reserved; UpStream and DownStream are separate bits, so both directions may
		/// be set at once.
		/// </summary>
		Reserved = 0x1,
		STBservice = 0x2,
		UpStream = 0x4,
		DownStream = 0x8
	}

	/// <summary>
	/// TransportPathBitmap: connection kinds in the upper bits
	/// </summary>
	[Flags]
	public enum TransportPathBitmap : uint
	{
		/// <summary>
		/// The underlying type is uint so that the top bit 0x80000000 fits; with the default int
		/// base this value would not compile without unchecked. These flags occupy only the upper
		/// four bits, leaving the lower bits of the same word free for other data, and they may be
		/// combined with bitwise OR.
		/// </summary>
		BluetoothConnection = 0x80000000,
		UwbConnection = 0x40000000,
		WifiConnection = 0x20000000,
		EthernetConnection = 0x10000000
	}

	/// <summary>
	/// Values are implicit, with None = 0 meaning no additional request body.
	/// </summary>
	public enum MiraRiaAdditionalRequestDataType
	{
		None,
		TextPlainData,
		MultipartMixed
	}
}
