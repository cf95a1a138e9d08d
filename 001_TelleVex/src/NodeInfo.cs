/*
 * Holds one device's reported state and the logic built on it. UpdateFrom merges a fresh report
 * into this record field by field, GetAvStatusId reduces the video, audio and node status bits to
 * one AV state, and GetPreferedRouteHostname picks the address to contact by route. Access to the
 * device is serialized through Operation: LockMiraRiaAccess takes it, EnterAsyncWaitMode and
 * ExitAsyncWaitMode switch between active and waiting, and ReleaseMiraRiaAccess gives it back. A
 * node whose preferred route is Remote also locks its parent, recorded in LockedParentNode, so the
 * parent stays busy while the child holds access.
 */
using System;

namespace TelleVex
{
    public class NodeInfo : BasicNodeInfo
    {
        /// <summary>
        /// Set when a lock is delegated to the parent on the Remote route and cleared by
        /// ReleaseMiraRiaAccess from RemoteClientActive.
        /// </summary>
        private NodeInfo LockedParentNode = null;         // 競合制御用、いずれかのターゲットを経由する際に設定

        public uint GroupNumber { get; set; }

        public uint FpgaVersion { get; set; }  
        public string FirmwareVersion { get; set; }

        public ResolutionInfo Resolution { get; set; }

        public RssiInformation Rssi { get; set; }

        public int FrameRate { get; set; }

        /// <summary>
        /// 機器の提供性能(AV系か管理系か)
        /// </summary>
        public ServiceBitmap Services { get; set; }

        public StbFeatureFlags StbFeature { get; set; }

        public NodeStatus Status { get; set; }
        public VideoStatusBitmap VideoStatus { get; set; }
        public AudioStatusBitmap AudioStatus { get; set; }


        public NodeType Type { get; set; }

        public RoutingInformation Routing { get; set; }

        /// <summary>
        /// 認証状態
        /// </summary>
        public AuthStatus AuthStatus { get; set; }

        public uint ExpireTime { get; set; }


        /// <summary>
        /// SxRPC拡張バージョン
        /// </summary>
        public uint MiraRiaVersion { get; set; }


        public OperationState Operation { get; set; }
        public string OperationDescription { get; set; }

        public bool Visible { get; set; }

        /// <summary>
        /// 複数インタフェースを持つSTB端末であっても、資源管理上は一つの物理機器として扱うため、実名が向けられるインタフェース番号を持つ
        /// </summary>
        public int InterfaceNumber { get; set; }

        /// <summary>
        /// 最終の起動時刻から現在までの時間
        /// </summary>
        public TimeSpan Uptime { get; set; }



        /// <summary>
        /// Each Is* property below reads one bit of VideoStatus, AudioStatus or Status on every
        /// call. IsVideoNoSignal and IsVdsMode are the negations of IsVideoInputDetected and
        /// IsStbMode, so exactly one member of each pair is true.
        /// </summary>
        public bool IsVideoInputDetected { get { return (VideoStatus & VideoStatusBitmap.InputDetected) != 0; } }
        public bool IsVideoOutput { get { return (VideoStatus & VideoStatusBitmap.Output) != 0; } }
        public bool IsAudioInputDetected { get { return (AudioStatus & AudioStatusBitmap.InputDetected) != 0; } }
        public bool IsAudioOutput { get { return (AudioStatus & AudioStatusBitmap.Output) != 0; } }
        public bool IsVideoNoSignal { get { return (VideoStatus & VideoStatusBitmap.InputDetected) == 0; } }
        public bool IsVideoMaintenanceMode { get { return (VideoStatus & VideoStatusBitmap.MaintenanceMode) != 0; } }
        public bool IsVideoWrongSignal { get { return (VideoStatus & VideoStatusBitmap.WrongSignal) != 0; } }
        public bool IsVideoOsdActive { get { return (VideoStatus & VideoStatusBitmap.StillOsdMode) != 0; } }
        public bool IsVideoUnknown3g { get { return (VideoStatus & VideoStatusBitmap.Unknown3gdata) != 0; } }
        public bool IsStbMode { get { return (Status & NodeStatus.StbMode) != 0; } }
        public bool IsVdsMode { get { return (Status & NodeStatus.StbMode) == 0; } }
        public bool IsEdidSupport { get { return (VideoStatus & VideoStatusBitmap.EdidSupport) != 0; } }
        public bool IsEdidReceived { get { return (VideoStatus & VideoStatusBitmap.EdidReceived) != 0; } }
        public bool IsEdidValidated { get { return (VideoStatus & VideoStatusBitmap.EdidValidated) != 0; } }

        public bool IsRestarting { get { return (Status & NodeStatus.Restarting) != 0; } }
        public bool IsFirmwareUpdating { get { return (Status & NodeStatus.FirmwareUpdating) != 0; } }

        /// <summary>
        /// Only Routing and Rssi are created here. UpdateFrom calls Equals on MacAddr, HostName,
        /// Alias, IpAddress and Resolution without null checks, so those must be set first, for
        /// example by InitChildObjects.
        /// </summary>
        public NodeInfo()
        {
            Routing = new RoutingInformation();
            Rssi = new RssiInformation();
        }

        /// <summary>
        /// Resets the identity and version members to empty objects and strings and replaces Rssi;
        /// Routing, the status bitmaps and Operation are left as they are.
        /// </summary>
        public void InitChildObjects()
        {
            MacAddr = new MacAddress();
            Model = string.Empty;
            HostName = string.Empty;
            Alias = string.Empty;
            IpAddress = new IPAddressV4();
            FirmwareVersion = string.Empty;
            Resolution = new ResolutionInfo();
            Rssi = new RssiInformation();
            OperationDescription = null;
        }

        /// <summary>
        /// 対象のノード情報オブジェクトを使用し、targetFlagsで指定したプロパティの値を更新します
        /// </summary>
        /// <param name="ni"></param>
        /// <param name="targetFlags"></param>
        /// <returns>更新されたプロパティのフラグ</returns>
        public NodeInfoRecordFlags UpdateFrom(NodeInfo ni, NodeInfoRecordFlags targetFlags)
        {
            // The result collects the flags of fields that were both requested and changed;
            // MacAddr itself never appears in it.
            NodeInfoRecordFlags updatedFlags = 0;

            // MacAddr は必須で、上書きはできない
            if ((targetFlags & NodeInfoRecordFlags.MacAddr) == 0)
                throw new ArgumentException("MacAddr is empty");

            // Both checks throw before any field is touched, so a rejected update leaves the
            // record unchanged.
            if (!MacAddr.Equals(ni.MacAddr))
                throw new ArgumentException("MacAddr can not overwrite");

            // インタフェース番号の小さい方の情報を優先する

            if ((targetFlags & NodeInfoRecordFlags.InterfaceNumber) != 0)
            {
                // A report from a higher-numbered interface than the one on record contributes
                // only its routing. For example, with this=0 and ni=1, ni.Routing is merged as
                // remote routing and Routing is returned, or 0 if Routing was not requested; every
                // other field is ignored. An equal or lower number is adopted: with this=2 and
                // ni=1, InterfaceNumber becomes 1 and the full update continues.
                if (InterfaceNumber < ni.InterfaceNumber)
                {
                    if ((targetFlags & NodeInfoRecordFlags.Routing) != 0)
                    {
                        this.Routing.MargeRemoteRoutingInformation(ni.Routing);
                        return NodeInfoRecordFlags.Routing;
                    }
                    return 0;
                }
                else
                {
                    this.InterfaceNumber = ni.InterfaceNumber;
                    updatedFlags |= NodeInfoRecordFlags.InterfaceNumber;
                }
            }

            if ((targetFlags & NodeInfoRecordFlags.Model) != 0)
            {
                // A null current Model always counts as changed.
                if (this.Model == null || !this.Model.Equals(ni.Model))
                {
                    this.Model = ni.Model;
                    updatedFlags |= NodeInfoRecordFlags.Model;
                }
            }

            if ((targetFlags & NodeInfoRecordFlags.HostName) != 0)
            {
                if (!this.HostName.Equals(ni.HostName))
                {
                    this.HostName = ni.HostName;
                    updatedFlags |= NodeInfoRecordFlags.HostName;
                }
            }

            if ((targetFlags & NodeInfoRecordFlags.Alias) != 0)
            {
                if (!this.Alias.Equals(ni.Alias))
                {
                    this.Alias = ni.Alias;
                    updatedFlags |= NodeInfoRecordFlags.Alias;
                }
            }

            if ((targetFlags & NodeInfoRecordFlags.IpAddress) != 0)
            {
                if (!this.IpAddress.Equals(ni.IpAddress))
                {
                    this.IpAddress = ni.IpAddress;
                    updatedFlags |= NodeInfoRecordFlags.IpAddress;
                }
            }

            if ((targetFlags & NodeInfoRecordFlags.GroupNumber) != 0)
            {
                if (!this.GroupNumber.Equals(ni.GroupNumber))
                {
                    this.GroupNumber = ni.GroupNumber;
                    updatedFlags |= NodeInfoRecordFlags.GroupNumber;
                }
            }

            if ((targetFlags & NodeInfoRecordFlags.FpgaVersion) != 0)
            {
                if (!this.FpgaVersion.Equals(ni.FpgaVersion))
                {
                    this.FpgaVersion = ni.FpgaVersion;
                    updatedFlags |= NodeInfoRecordFlags.FpgaVersion;
                }
            }

            if ((targetFlags & NodeInfoRecordFlags.FirmwareVersion) != 0)
            {
                if (this.FirmwareVersion == null ||
                     !this.FirmwareVersion.Equals(ni.FirmwareVersion))
                {
                    this.FirmwareVersion = ni.FirmwareVersion;
                    updatedFlags |= NodeInfoRecordFlags.FirmwareVersion;
                }
            }

            if ((targetFlags & NodeInfoRecordFlags.MiraRiaVersion) != 0)
            {
                if (!this.MiraRiaVersion.Equals(ni.MiraRiaVersion))
                {
                    this.MiraRiaVersion = ni.MiraRiaVersion;
                    updatedFlags |= NodeInfoRecordFlags.MiraRiaVersion;
                }
            }

            if ((targetFlags & NodeInfoRecordFlags.Resolution) != 0)
            {
                if (!Resolution.Equals(ni.Resolution))
                {
                    this.Resolution = ni.Resolution;
                    updatedFlags |= NodeInfoRecordFlags.Resolution;
                }
            }

            if ((targetFlags & NodeInfoRecordFlags.Rssi) != 0)
            {
                // Rssi is not reassigned here; the flag depends on what MargeRssiInfo returns.
                if (this.Rssi == null || this.Rssi.MargeRssiInfo(ni.Rssi))
                    updatedFlags |= NodeInfoRecordFlags.Rssi;
            }

            if ((targetFlags & NodeInfoRecordFlags.FrameRate) != 0)
            {
                if (!this.FrameRate.Equals(ni.FrameRate))
                {
                    this.FrameRate = ni.FrameRate;
                    updatedFlags |= NodeInfoRecordFlags.FrameRate;
                }
            }

            if ((targetFlags & NodeInfoRecordFlags.TimeStamp) != 0)
            {
                if (!this.TimeStamp.Equals(ni.TimeStamp))
                {
                    this.TimeStamp = ni.TimeStamp;
                    updatedFlags |= NodeInfoRecordFlags.TimeStamp;
                }
            }

            if ((targetFlags & NodeInfoRecordFlags.Services) != 0)
            {
                if (!this.Services.Equals(ni.Services))
                {
                    this.Services = ni.Services;
                    updatedFlags |= NodeInfoRecordFlags.Services;
                }
            }

            if ((targetFlags & NodeInfoRecordFlags.Status) != 0)
            {
                if (!this.Status.Equals(ni.Status))
                {
                    this.Status = ni.Status;
                    updatedFlags |= NodeInfoRecordFlags.Status;
                }
            }

            if ((targetFlags & NodeInfoRecordFlags.VideoStatus) != 0)
            {
                if (!this.VideoStatus.Equals(ni.VideoStatus))
                {
                    this.VideoStatus = ni.VideoStatus;
                    updatedFlags |= NodeInfoRecordFlags.VideoStatus;
                }
            }

            if ((targetFlags & NodeInfoRecordFlags.AudioStatus) != 0)
            {
                if (!this.AudioStatus.Equals(ni.AudioStatus))
                {
                    this.AudioStatus = ni.AudioStatus;
                    updatedFlags |= NodeInfoRecordFlags.AudioStatus;
                }
            }

            if ((targetFlags & NodeInfoRecordFlags.Type) != 0)
            {
                if (!this.Type.Equals(ni.Type))
                {
                    this.Type = ni.Type;
                    updatedFlags |= NodeInfoRecordFlags.Type;
                }
            }

            if ((targetFlags & NodeInfoRecordFlags.Routing) != 0)
            {
                // Routing is merged through MargeRoutingInformation rather than replaced, and this
                // path adds no Routing flag to the result.
                this.Routing.MargeRoutingInformation(ni.Routing);
            }

            if ((targetFlags & NodeInfoRecordFlags.AuthPassword) != 0)
            {
                if (!this.AuthPassword.Equals(ni.AuthPassword))
                {
                    this.AuthPassword = ni.AuthPassword;
                    updatedFlags |= NodeInfoRecordFlags.AuthPassword;
                }
            }

            if ((targetFlags & NodeInfoRecordFlags.ExpireTime) != 0)
            {
                if (ExpireTime != ni.ExpireTime)
                {
                    this.ExpireTime = ni.ExpireTime;
                    updatedFlags |= NodeInfoRecordFlags.ExpireTime;
                }
            }

            if ((targetFlags & NodeInfoRecordFlags.Uptime) != 0)
            {
                if (!this.Uptime.Equals(ni.Uptime))
                {
                    this.Uptime = ni.Uptime;
                    updatedFlags |= NodeInfoRecordFlags.Uptime;
                }
            }

            if ((targetFlags & NodeInfoRecordFlags.StbFeature) != 0)
            {
                if (!this.StbFeature.Equals(ni.StbFeature))
                {
                    this.StbFeature = ni.StbFeature;
                    updatedFlags |= NodeInfoRecordFlags.StbFeature;
                }
            }

            // Example: with targetFlags MacAddr|InterfaceNumber|HostName|Alias, equal interface
            // numbers and only Alias differing, the result is InterfaceNumber|Alias, because an
            // adopted interface number is always marked.
            return updatedFlags;
        }

        /// <summary>
        /// The three status getters delegate to SimplifiedStatus; GetStatusIndex is the integer
        /// form of GetSimplifiedStatus.
        /// </summary>
        public string GetStatusString()
        {
            return SimplifiedStatus.ToString(this);
        }

        public int GetStatusIndex()
        {
            return (int)SimplifiedStatus.FromNodeInfo(this);
        }

        public SimplifiedStatusId GetSimplifiedStatus()
        {
            return SimplifiedStatus.FromNodeInfo(this);
        }


        // モニタの接続状態を確認し、必要であれば状態を置き換える
        private AvStatusId CheckMonitorConnectionStatusBeforeReturnState(AvStatusId preferedStatus)
        {
            // Checks run in order, so playing audio without video wins over every monitor check.
            // When EDID is supported, a missing EDID reports RxMonitorNotConnected before a failed
            // validation is considered.
            if (!IsVideoOutput && IsAudioOutput)
                return AvStatusId.RxVdsAudioPlaying;
            if (!IsEdidSupport)
                return preferedStatus;
            if (!IsEdidReceived)
                return AvStatusId.RxMonitorNotConnected;
            if (!IsEdidValidated)
                return AvStatusId.RxMonitorIdentifyError;

            return preferedStatus;
        }

        public AvStatusId GetAvStatusId()
        {
            // Unknown3gdata overrides everything, node type included, and reports StandBy.
            if ((VideoStatus & VideoStatusBitmap.Unknown3gdata) != 0)
                return AvStatusId.StandBy;

            // For TX and SoftTx the order decides the state: maintenance, then missing video input
            // (falling back to audio states), then wrong signal, then output. Example: input
            // detected, a good signal, no video output but audio output gives TxAudioSending; with
            // video output as well it becomes TxVideoSending.
            if (Type == NodeType.TX || Type == NodeType.SoftTx)
            {
                if (IsVideoMaintenanceMode)
                    return AvStatusId.TxMaintenanceMode;
                if (!IsVideoInputDetected)
                {
                    if (IsAudioInputDetected)
                    {
                        if (IsAudioOutput)
                            return AvStatusId.TxAudioSending;

                        return AvStatusId.TxAudioInputReady;
                    }
                    return AvStatusId.TxNoVideoInput;
                }
                if (IsVideoWrongSignal)
                    return AvStatusId.TxWrongVideoSignal;
                if (!IsVideoOutput)
                {
                    if (IsAudioOutput)
                        return AvStatusId.TxAudioSending;

                    return AvStatusId.TxVideoInputReady;
                }

                return AvStatusId.TxVideoSending;
            }
            else if (Type == NodeType.RX)
            {
                // On RX, an active OSD and STB mode are checked before anything else. In STB mode,
                // video output outranks audio output, and StandBy is returned when neither is set.
                if (IsVideoOsdActive)
                    return AvStatusId.RxOsdActive;
                if (IsStbMode)
                {
                    if (IsVideoOutput)
                        return AvStatusId.RxStbVideoPlaying;
                    if (IsAudioOutput)
                        return AvStatusId.RxStbAudioPlaying;
                    return AvStatusId.StandBy;
                }

                if (IsVideoOutput)
                    return CheckMonitorConnectionStatusBeforeReturnState(AvStatusId.RxVdsVideoPlaying);
                if (IsVideoInputDetected)
                    return AvStatusId.RxVdsVideoBuffering;
                if (IsAudioOutput)
                    return AvStatusId.RxVdsAudioPlaying;
                if (IsAudioInputDetected)
                    return AvStatusId.RxVdsAudioBuffering;
                // With no signal of any kind, group 0 counts as StandBy and any other group as
                // RxNoSignalInput.
                if (GroupNumber == 0)
                    return AvStatusId.StandBy;
                
                return AvStatusId.RxNoSignalInput;
            }

            // Node types other than TX, SoftTx and RX always report StandBy.
            return AvStatusId.StandBy;
        }

        public string GetPreferedRouteHostname()
        {
            // StaticRoute and Remote resolve through another node's own preferred route. The chain
            // is followed until some node answers with its IP, its host name, or null for any
            // other route value.
            switch (this.Routing.GetPreferredRoute())
            {
                case ConnectionRoute.DirectIP:
                    return IpAddress.ToString();
                case ConnectionRoute.DirectHost:
                    return HostName;
                case ConnectionRoute.StaticRoute:
                    return Routing.StaticEntry.GetPreferedRouteHostname();
                case ConnectionRoute.Remote:
                    return Routing.ParentNode.GetPreferedRouteHostname();
                default:
                    return null;
            }
        }

        public override string ToString()
        {
            // Falls back to the base string when MacAddr is null. Otherwise it gives, for example,
            // "<mac> IP=<ip> Type=TX", leaving out the IP part when IpAddress is null.
            if (MacAddr == null)
                return base.ToString();

            if (IpAddress == null)
                return string.Format("{0} Type={1}", MacAddr.ToString(), Type.ToString());
            else
                return string.Format("{0} IP={1} Type={2}", MacAddr.ToString(), IpAddress.ToString(), Type.ToString());
        }

        /// <summary>
        /// SxRPC通信アクセスへの同期排他権をロック（予約）します。
        /// </summary>
        /// <param name="isForwardRequest">経由要求から起動された場合に真</param>
        /// <returns>ロックが解除され使用可能になるまで待つ必要がないか</returns>
        public bool LockMiraRiaAccess(bool isForwardRequest, bool isAsyncQuery)
        {
            // 非同期第二層目が来た
            if (isAsyncQuery && Operation == OperationState.RemoteClientAsyncWaiting)
            {
                // This is a second async layer on a remote client already in
                // RemoteClientAsyncWaiting. The client moves to RemoteClientAsyncQuery and its
                // locked parent to RemoteAsyncQuery, and true is returned without the route step
                // below.
                Operation = OperationState.RemoteClientAsyncQuery;
                if (LockedParentNode != null)
                    LockedParentNode.Operation = OperationState.RemoteAsyncQuery;
                return true;
            }

            // For a request that was not forwarded, and apart from the direct async promotion,
            // only a Ready node may continue; any other state returns false and the caller has to
            // wait.
            if (!isForwardRequest)
            {
                // 各自２段なら進行を妨げない
                if (isAsyncQuery && Operation == OperationState.DirectAsyncWaiting)
                {
                    Operation = OperationState.DirectAsyncQuery;
                    return true;
                }
                if (Operation != OperationState.Ready)
                    return false;
            }
            else if (isAsyncQuery)
            {
                // A forwarded async query is accepted only while this parent is in
                // RemoteAsyncWaiting. It keeps RemoteAsyncQuery through the route step below, so
                // the release returns the parent to waiting.
                if (Operation == OperationState.RemoteAsyncWaiting)
                    Operation = OperationState.RemoteAsyncQuery;
                else
                    return false;
            }
            else
            {
                // A forwarded synchronous request, like a direct one, needs this node to be Ready.
                if (Operation != OperationState.Ready)
                    return false;
            }

            // Trace: client A is routed Remote via parent P, and both are Ready.
            // A.Lock(false,false) passes the Ready check, records P, and calls P.Lock(true,false).
            // P is Ready and its own route is not Remote, so P becomes RemoteAccessActive and
            // returns true, and A becomes RemoteClientActive. A.Release later releases P first,
            // after which both are Ready.
            if (Routing.GetPreferredRoute() == ConnectionRoute.Remote)
            {
                // A forwarded request that reaches a node which itself routes Remote throws, so
                // delegation goes only one parent deep.
                if (isForwardRequest)
                    throw new InvalidOperationException("Multiple remote access!");
                LockedParentNode = Routing.ParentNode;
                // The parent is locked as a forwarded request, so it takes the forward branch
                // above. If it refuses, false is returned and this node's Operation is left
                // unchanged.
                if (!LockedParentNode.LockMiraRiaAccess(true, isAsyncQuery))
                    return false;

                Operation = OperationState.RemoteClientActive;
            }
            else
            {
                // A forwarded async query leaves the parent in RemoteAsyncQuery. A forwarded
                // synchronous request marks it RemoteAccessActive, and a direct request marks this
                // node DirectAccessActive.
                if (isForwardRequest)
                {
                    if (!isAsyncQuery)
                        Operation = OperationState.RemoteAccessActive;
                }
                else
                    Operation = OperationState.DirectAccessActive;
            }

            return true;
        }

        /// <summary>
        /// 外部リクエストなしで、非同期送信を受け入れ可能にする
        /// </summary>
        public void EnterAsyncWaitMode()
        {
            // Only two states can enter waiting. DirectAccessActive becomes DirectAsyncWaiting. A
            // remote client that is active or mid-query becomes RemoteClientAsyncWaiting while its
            // parent becomes RemoteAsyncWaiting. Every other state is left alone.
            if (Operation == OperationState.DirectAccessActive)
            {
                Operation = OperationState.DirectAsyncWaiting;
                return;
            }

            if (LockedParentNode != null)
            {
                if (Operation == OperationState.RemoteClientActive || Operation == OperationState.RemoteClientAsyncQuery)
                {
                    LockedParentNode.Operation = OperationState.RemoteAsyncWaiting;
                    Operation = OperationState.RemoteClientAsyncWaiting;
                }
            }
        }

        /// <summary>
        /// Returns a query state straight to active without passing through waiting.
        /// DirectAsyncQuery becomes DirectAccessActive, and RemoteClientAsyncQuery becomes
        /// RemoteClientActive with the parent set to RemoteAccessActive; waiting states and all
        /// others are unchanged.
        /// </summary>
        public void ExitAsyncWaitMode()
        {
            if (Operation == OperationState.DirectAsyncQuery)
            {
                Operation = OperationState.DirectAccessActive;
                return;
            }
            if (Operation == OperationState.RemoteClientAsyncQuery)
            {
                Operation = OperationState.RemoteClientActive;
                if (LockedParentNode != null)
                    LockedParentNode.Operation = OperationState.RemoteAccessActive;
                return;
            }
        }

        /// <summary>
        /// Requires Ready first. A static entry is then accessible without the online, restart and
        /// firmware-update checks that other nodes must pass.
        /// </summary>
        public bool IsReadyToAccess()
        {
            if (Operation != OperationState.Ready)
                return false;
            if (Routing.IsStaticEntry)
                return true;

            if (!Routing.IsOnline)
                return false;

            if (IsRestarting || IsFirmwareUpdating)
                return false;

            return true;
        }

        public bool IsAsyncWaiting()
        {
            // True only for the three waiting states. The query states, which lie between a
            // second-layer lock and its release, count as not waiting.
            if (Operation == OperationState.RemoteClientAsyncWaiting ||
                Operation == OperationState.DirectAsyncWaiting ||
                Operation == OperationState.RemoteAsyncWaiting)
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        public void ReleaseMiraRiaAccess()
        {
            // Full direct async cycle: Lock(false,false) gives DirectAccessActive,
            // EnterAsyncWaitMode gives DirectAsyncWaiting, and Lock(false,true) gives
            // DirectAsyncQuery. This call then returns it to DirectAsyncWaiting, and a second call
            // ends at Ready. Query states step back to their waiting state, so the async session
            // stays open.
            switch (Operation)
            {
                case OperationState.DirectAccessActive:
                case OperationState.DirectAsyncWaiting:
                case OperationState.RemoteAccessActive:
                    Operation = OperationState.Ready;
                    break;
                // The parent is released through its own state first, for example from
                // RemoteAccessActive to Ready, and then the link is dropped.
                case OperationState.RemoteClientActive:
                    LockedParentNode.ReleaseMiraRiaAccess();
                    LockedParentNode = null;
                    Operation = OperationState.Ready;
                    break;

                case OperationState.RemoteClientAsyncQuery:
                    Operation = OperationState.RemoteClientAsyncWaiting;
                    break;

                case OperationState.RemoteAsyncQuery:
                    Operation = OperationState.RemoteAsyncWaiting;
                    break;

                case OperationState.DirectAsyncQuery:
                    Operation = OperationState.DirectAsyncWaiting;
                    break;
                // Ready, RemoteClientAsyncWaiting, RemoteAsyncWaiting and any other unlisted state
                // are left unchanged.
                default:
                    break;
            }
        }
    }
}
