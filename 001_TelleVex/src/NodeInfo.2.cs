/*
 * Holds the state reported for one network node and turns it into merged records, display statuses
 * and an access lock. UpdateFrom merges a record for the same MAC address field by field and
 * returns flags for the fields that changed. The Is* properties decode the Status, VideoStatus and
 * AudioStatus bitmaps, and GetAvStatusId ranks them into one A/V status. LockMiraRiaAccess,
 * EnterAsyncWaitMode, ExitAsyncWaitMode and ReleaseMiraRiaAccess move Operation through a state
 * machine; when the preferred route is Remote the node also locks its routing parent and keeps it
 * in LockedParentNode, so a synchronous lock on either node fails until the matching release.
 */
using System;

namespace TelleVex
{
    public class NodeInfo : BasicNodeInfo
    {
        /// <summary>
        /// Parent locked on behalf of this node during a relayed call. It is set only by
        /// LockMiraRiaAccess and cleared on release.
        /// </summary>
        private NodeInfo LockedParentNode;
        /// <summary>
        /// On an RX node in VDS mode with no audio or video activity, GetAvStatusId reports StandBy
        /// when this is 0 and RxNoSignalInput otherwise.
        /// </summary>
        public UInt32 GroupNumber { get; set; }
        public UInt32 FpgaVersion { get; set; }
        public String FirmwareVersion { get; set; }
        public ResolutionInfo Resolution { get; set; }
        public RssiInformation Rssi { get; set; }
        public int FrameRate { get; set; }
        public ServiceBitmap Services { get; set; }
        public StbFeatureFlags StbFeature { get; set; }
        public NodeStatus Status { get; set; }
        public VideoStatusBitmap VideoStatus { get; set; }
        public AudioStatusBitmap AudioStatus { get; set; }
        public NodeType Type { get; set; }
        public RoutingInformation Routing { get; set; }
        public AuthStatus AuthStatus { get; set; }
        public UInt32 ExpireTime { get; set; }
        public UInt32 MiraRiaVersion { get; set; }
        /// <summary>
        /// Lock state driven by LockMiraRiaAccess, EnterAsyncWaitMode, ExitAsyncWaitMode and
        /// ReleaseMiraRiaAccess; IsReadyToAccess only returns true while it is Ready.
        /// </summary>
        public OperationState Operation { get; set; }
        public String OperationDescription { get; set; }
        public bool Visible { get; set; }
        /// <summary>
        /// UpdateFrom uses this as a priority: a record with a higher number than the stored one
        /// only contributes routing information.
        /// </summary>
        public int InterfaceNumber { get; set; }
        public TimeSpan Uptime { get; set; }

        public bool IsVideoInputDetected { get { return ((VideoStatus & VideoStatusBitmap.InputDetected) != 0); } }
        public bool IsVideoOutput { get { return ((VideoStatus & VideoStatusBitmap.Output) != 0); } }
        public bool IsAudioInputDetected { get { return ((AudioStatus & AudioStatusBitmap.InputDetected) != 0); } } 
        public bool IsAudioOutput { get { return ((AudioStatus & AudioStatusBitmap.Output) != 0); } }
        /// <summary>
        /// Exact inverse of IsVideoInputDetected: true whenever the InputDetected bit is clear.
        /// </summary>
        public bool IsVideoNoSignal { get { return ((VideoStatus & VideoStatusBitmap.InputDetected) == 0); } }
        public bool IsVideoMaintenanceMode { get { return ((VideoStatus & VideoStatusBitmap.MaintenanceMode) != 0); } }
        public bool IsVideoWrongSignal { get { return ((VideoStatus & VideoStatusBitmap.WrongSignal) != 0); } } 
        public bool IsVideoOsdActive { get { return ((VideoStatus & VideoStatusBitmap.StillOsdMode) != 0); } } 
        public bool IsVideoUnknown3g { get { return ((VideoStatus & VideoStatusBitmap.Unknown3gdata) != 0); } } 
        public bool IsStbMode { get { return ((Status & NodeStatus.StbMode) != 0); } }
        /// <summary>
        /// Exact inverse of IsStbMode, so every node is in exactly one of the two modes.
        /// </summary>
        public bool IsVdsMode { get { return ((Status & NodeStatus.StbMode) == 0); } }
        public bool IsEdidSupport { get { return ((VideoStatus & VideoStatusBitmap.EdidSupport) != 0); } }
        public bool IsEdidReceived { get { return ((VideoStatus & VideoStatusBitmap.EdidReceived) != 0); } }
        public bool IsEdidValidated { get { return ((VideoStatus & VideoStatusBitmap.EdidValidated) != 0); } }
        public bool IsRestarting { get { return ((Status & NodeStatus.Restarting) != 0); } }
        public bool IsFirmwareUpdating { get { return ((Status & NodeStatus.FirmwareUpdating) != 0); } }        

        /// <summary>
        /// Only Routing and Rssi are created here; MacAddr, HostName, Alias, IpAddress and
        /// Resolution stay unset until InitChildObjects runs, and UpdateFrom dereferences them
        /// without a null check.
        /// </summary>
        public NodeInfo()
        {
            Routing = new RoutingInformation();
            Rssi = new RssiInformation();
        }

        /// <summary>
        /// Resets the identity and measurement fields to empty values and replaces the Rssi created
        /// by the constructor; Routing and Operation are left untouched.
        /// </summary>
        public void InitChildObjects()
        {
            MacAddr = new MacAddress();
            Model = String.Empty;
            HostName = String.Empty;
            Alias = String.Empty;
            IpAddress = new IPAddressV4();
            FirmwareVersion = String.Empty;
            Resolution = new ResolutionInfo();
            Rssi = new RssiInformation();
            OperationDescription = null;
        }

        /// <summary>
        /// Copies each field selected in targetFlags whose value differs from ni and ORs that
        /// field's flag into the result, so the caller learns exactly which fields changed.
        /// Example: targetFlags = MacAddr|HostName|FrameRate with only FrameRate differing returns
        /// FrameRate alone.
        /// </summary>
        public NodeInfoRecordFlags UpdateFrom(NodeInfo ni, NodeInfoRecordFlags targetFlags)
        {
            NodeInfoRecordFlags ret = 0;
            // The MAC address is the record key, so it must be selected and must match; any other
            // combination throws before anything is changed.
            if ((targetFlags & NodeInfoRecordFlags.MacAddr) == 0)                        { throw new ArgumentException("MacAddr is empty"); }
            if (MacAddr.Equals(ni.MacAddr) == false)                                     { throw new ArgumentException("MacAddr can not overwrite"); }
            // Example: stored InterfaceNumber 1, incoming 2: only the remote routing is merged and
            // Routing (or 0 without the Routing flag) is returned at once. Stored 2, incoming 1:
            // the number becomes 1, the flag is set even when both were equal, and the remaining
            // fields are processed.
            if ((targetFlags & NodeInfoRecordFlags.InterfaceNumber) != 0)                { if (InterfaceNumber < ni.InterfaceNumber)
                                                                                            {   if ((targetFlags & NodeInfoRecordFlags.Routing) != 0)
                                                                                                {
                                                                                                    Routing.MargeRemoteRoutingInformation(ni.Routing);
                                                                                                    return NodeInfoRecordFlags.Routing; 
                                                                                                } else {
                                                                                                    return 0;
                                                                                                }
                                                                                            } else {
                                                                                                InterfaceNumber = ni.InterfaceNumber;                    ret |= NodeInfoRecordFlags.InterfaceNumber;
                                                                                            } }
            // Model and FirmwareVersion are the only strings checked for null on this side; a null
            // value is always overwritten and flagged.
            if ((targetFlags & NodeInfoRecordFlags.Model) != 0)                          { if ((Model == null) || (Model.Equals(ni.Model) == false))
                                                                                                                                                     { Model = ni.Model;                                      ret |= NodeInfoRecordFlags.Model; } }
            if ((targetFlags & NodeInfoRecordFlags.HostName) != 0)                       { if (HostName.Equals(ni.HostName) == false)
                                                                                                                                                     { HostName = ni.HostName;                                ret |= NodeInfoRecordFlags.HostName; } }
            if ((targetFlags & NodeInfoRecordFlags.Alias) != 0)                          { if (Alias.Equals(ni.Alias) == false)
                                                                                                                                                     { Alias = ni.Alias;                                      ret |= NodeInfoRecordFlags.Alias; } }
            if ((targetFlags & NodeInfoRecordFlags.IpAddress) != 0)                      { if (IpAddress.Equals(ni.IpAddress) == false)
                                                                                                                                                     { IpAddress = ni.IpAddress;                              ret |= NodeInfoRecordFlags.IpAddress; } }
            if ((targetFlags & NodeInfoRecordFlags.GroupNumber) != 0)                    { if (GroupNumber.Equals(ni.GroupNumber) == false)
                                                                                                                                                     { GroupNumber = ni.GroupNumber;                          ret |= NodeInfoRecordFlags.GroupNumber; } }
            if ((targetFlags & NodeInfoRecordFlags.FpgaVersion) != 0)                    { if (FpgaVersion.Equals(ni.FpgaVersion) == false)
                                                                                                                                                     { FpgaVersion = ni.FpgaVersion;                          ret |= NodeInfoRecordFlags.FpgaVersion; } }
            if ((targetFlags & NodeInfoRecordFlags.FirmwareVersion) != 0)                { if ((FirmwareVersion == null) || (FirmwareVersion.Equals(ni.FirmwareVersion) == false))
                                                                                                                                                     { FirmwareVersion = ni.FirmwareVersion;                  ret |= NodeInfoRecordFlags.FirmwareVersion; } }
            if ((targetFlags & NodeInfoRecordFlags.MiraRiaVersion) != 0)                   { if (MiraRiaVersion.Equals(ni.MiraRiaVersion) == false)
                                                                                                                                                     { MiraRiaVersion = ni.MiraRiaVersion;                        ret |= NodeInfoRecordFlags.MiraRiaVersion; } }
            if ((targetFlags & NodeInfoRecordFlags.Resolution) != 0)                     { if (Resolution.Equals(ni.Resolution) == false)
                                                                                                                                                     { Resolution = ni.Resolution;                            ret |= NodeInfoRecordFlags.Resolution; } }
            // The flag is set when Rssi is null (nothing is merged then) or when MargeRssiInfo
            // returns true; the merge itself updates Rssi in place instead of replacing it.
            if ((targetFlags & NodeInfoRecordFlags.Rssi) != 0)                           { if ((Rssi == null) || (Rssi.MargeRssiInfo(ni.Rssi)))     { ret |= NodeInfoRecordFlags.Rssi; } }
            if ((targetFlags & NodeInfoRecordFlags.FrameRate) != 0)                      { if (FrameRate.Equals(ni.FrameRate) == false)
                                                                                                                                                     { FrameRate = ni.FrameRate;                              ret |= NodeInfoRecordFlags.FrameRate; } }
            if ((targetFlags & NodeInfoRecordFlags.TimeStamp) != 0)                      { if (TimeStamp.Equals(ni.TimeStamp) == false)
                                                                                                                                                     { TimeStamp = ni.TimeStamp;                              ret |= NodeInfoRecordFlags.TimeStamp; } }
            if ((targetFlags & NodeInfoRecordFlags.Services) != 0)                       { if (Services.Equals(ni.Services) == false)               { Services = ni.Services;                                ret |= NodeInfoRecordFlags.Services; } }
            if ((targetFlags & NodeInfoRecordFlags.Status) != 0)                         { if (Status.Equals(ni.Status) == false)
                                                                                                                                                     { Status = ni.Status;                                    ret |= NodeInfoRecordFlags.Status; } }
            if ((targetFlags & NodeInfoRecordFlags.VideoStatus) != 0)                    { if (VideoStatus.Equals(ni.VideoStatus) == false)
                                                                                                                                                     { VideoStatus = ni.VideoStatus;                          ret |= NodeInfoRecordFlags.VideoStatus; } }
            if ((targetFlags & NodeInfoRecordFlags.AudioStatus) != 0)                    { if (AudioStatus.Equals(ni.AudioStatus) == false)
                                                                                                                                                     { AudioStatus = ni.AudioStatus;                          ret |= NodeInfoRecordFlags.AudioStatus; } }
            if ((targetFlags & NodeInfoRecordFlags.Type) != 0)                           { if (Type.Equals(ni.Type) == false)
                                                                                                                                                     { Type = ni.Type;                                        ret |= NodeInfoRecordFlags.Type; } }
            // Routing is merged in place but never added to the result, so a routing change alone
            // returns no flag on this path.
            if ((targetFlags & NodeInfoRecordFlags.Routing) != 0)                        { Routing.MargeRoutingInformation(ni.Routing); }
            if ((targetFlags & NodeInfoRecordFlags.AuthPassword) != 0)                   { if (AuthPassword.Equals(ni.AuthPassword) == false)
                                                                                                                                                     { AuthPassword = ni.AuthPassword;                        ret |= NodeInfoRecordFlags.AuthPassword; } }
            if ((targetFlags & NodeInfoRecordFlags.ExpireTime) != 0)                     { if (ExpireTime != ni.ExpireTime)                         { ExpireTime = ni.ExpireTime;                            ret |= NodeInfoRecordFlags.ExpireTime; } }
            if ((targetFlags & NodeInfoRecordFlags.Uptime) != 0)                         { if (Uptime.Equals(ni.Uptime) == false)                   { Uptime = ni.Uptime;                                    ret |= NodeInfoRecordFlags.Uptime; } }
            if ((targetFlags & NodeInfoRecordFlags.StbFeature) != 0)                     { if (StbFeature.Equals(ni.StbFeature) == false)           { StbFeature = ni.StbFeature;                            ret |= NodeInfoRecordFlags.StbFeature; } }
            // Zero means no selected field differed.
            return ret;
        }

        public string GetStatusString()
        {
            return SimplifiedStatus.ToString(this);
        }

        /// <summary>
        /// Returns the integer value of the SimplifiedStatusId that GetSimplifiedStatus returns.
        /// </summary>
        public int GetStatusIndex()
        {
            return (int)SimplifiedStatus.FromNodeInfo(this);
        }

        public SimplifiedStatusId GetSimplifiedStatus()
        {
            return SimplifiedStatus.FromNodeInfo(this);
        }

        /// <summary>
        /// Only applied to a playing VDS receiver: without EDID support the preferred status
        /// stands, otherwise a missing EDID means no monitor and an unvalidated one an identify
        /// error. The first check maps audio-only output to RxVdsAudioPlaying.
        /// </summary>
        private AvStatusId CheckMonitorConnectionStatusBeforeReturnState (AvStatusId preferedStatus)
        {
            if ((IsVideoOutput == false) && (IsAudioOutput == true)) { return AvStatusId.RxVdsAudioPlaying; }
            if (IsEdidSupport == false)       { return preferedStatus; }
            if (IsEdidReceived == false)      { return AvStatusId.RxMonitorNotConnected; }
            if (IsEdidValidated == false)     { return AvStatusId.RxMonitorIdentifyError; }
            return preferedStatus;
        }

        /// <summary>
        /// Checks run in priority order, so the first match wins. Unknown3g data overrides
        /// everything; TX and SoftTx nodes rank maintenance, missing input, wrong signal and
        /// output; RX nodes rank OSD, then STB or VDS playback. Example: an RX in VDS mode with
        /// video input detected but no video output returns RxVdsVideoBuffering. Any other node
        /// type returns StandBy.
        /// </summary>
        public AvStatusId GetAvStatusId()
        {
            if ( IsVideoUnknown3g == true )
            {
                return AvStatusId.StandBy;
            }
            if ( (Type == NodeType.TX) || (Type == NodeType.SoftTx) )
            {
                if ( IsVideoMaintenanceMode == true ) { return AvStatusId.TxMaintenanceMode;  }
                if ( IsVideoInputDetected == false )
                {
                    if ( IsAudioInputDetected == true )
                    {
                        if ( IsAudioOutput == true ) { return AvStatusId.TxAudioSending;     }
                        else                         { return AvStatusId.TxAudioInputReady;  }
                    }
                    else
                    {
                        return AvStatusId.TxNoVideoInput;
                    }
                }
                else 
                {
                    // A wrong signal is only reported once an input is detected; it takes priority
                    // over whether video is being sent.
                    if ( IsVideoWrongSignal == true )
                    {
                        return AvStatusId.TxWrongVideoSignal;
                    }

                    if (IsVideoOutput == false)
                    {
                        if ( IsAudioOutput == true )   { return AvStatusId.TxAudioSending; }
                        else                           { return AvStatusId.TxVideoInputReady; }
                    }
                    else
                    { 
                        return AvStatusId.TxVideoSending; 
                    }
                }
            }

            if ( Type == NodeType.RX )
            {
                if ( IsVideoOsdActive == true ) { return AvStatusId.RxOsdActive;        }
                if ( IsStbMode == true)
                {
                    if (IsVideoOutput == true) { return AvStatusId.RxStbVideoPlaying; }
                    else if (IsAudioOutput == true) { return AvStatusId.RxStbAudioPlaying; }
                    else return AvStatusId.StandBy;
                }
                else
                {
                    if (IsVideoOutput == true) { return CheckMonitorConnectionStatusBeforeReturnState(AvStatusId.RxVdsVideoPlaying); }
                    else if (IsVideoInputDetected == true) { return AvStatusId.RxVdsVideoBuffering; }
                    else if (IsAudioOutput == true) { return AvStatusId.RxVdsAudioPlaying; }
                    else if (IsAudioInputDetected == true) { return AvStatusId.RxVdsAudioBuffering; }
                    else if (GroupNumber == 0) { return AvStatusId.StandBy;            }
                    else                       { return AvStatusId.RxNoSignalInput;    }
                }
            }
        
            return AvStatusId.StandBy;
        }

        /// <summary>
        /// Resolves the address to use for the preferred route; StaticRoute and Remote recurse into
        /// the static entry or the parent node, so a chain of remote parents is followed to its
        /// end. Routes not listed return null.
        /// </summary>
        public String GetPreferedRouteHostname()
        {
            switch (Routing.GetPreferredRoute())
            {
                case ConnectionRoute.DirectIP:     { return IpAddress.ToString(); }
                case ConnectionRoute.DirectHost:   { return HostName; }
                case ConnectionRoute.StaticRoute:  { return Routing.StaticEntry.GetPreferedRouteHostname(); }
                case ConnectionRoute.Remote:       { return Routing.ParentNode.GetPreferedRouteHostname(); }
            }
            return null;
        }

        /// <summary>
        /// Example output: "&lt;mac&gt; IP=&lt;ip&gt; Type=TX"; the IP part is dropped when
        /// IpAddress is null, and the base string is used when MacAddr is null.
        /// </summary>
        public override String ToString()
        {
            if (MacAddr == null) { return base.ToString(); }
            if (IpAddress == null) { return String.Format("{0} Type={1}", MacAddr.ToString(), Type.ToString()); }
            return String.Format("{0} IP={1} Type={2}", MacAddr.ToString(), IpAddress.ToString(), Type.ToString());
        }

        /// <summary>
        /// Returns true when the node has been locked for a call. isForwardRequest marks a call
        /// made by a child on its parent; isAsyncQuery marks a query issued while an asynchronous
        /// operation is waiting. Example: a Ready node with a direct route becomes
        /// DirectAccessActive for (false, false) and RemoteAccessActive for (true, false); any
        /// other state fails a synchronous lock.
        /// </summary>
        public bool LockMiraRiaAccess(bool isForwardRequest, bool isAsyncQuery)
        {
            // A child waiting on a remote async call resumes without going through the route
            // check, setting the stored parent straight to RemoteAsyncQuery.
            if ((isAsyncQuery != false) && (Operation == OperationState.RemoteClientAsyncWaiting))
            {
                Operation = OperationState.RemoteClientAsyncQuery;
                if (LockedParentNode != null) { LockedParentNode.Operation = OperationState.RemoteAsyncQuery; }
                return true;
            }
            if (isForwardRequest == false)
            {
                // A direct async query is only allowed from DirectAsyncWaiting; a Ready node falls
                // through and is locked like a synchronous call.
                if ((Operation == OperationState.DirectAsyncWaiting) & (isAsyncQuery != false)) { Operation = OperationState.DirectAsyncQuery; return true; }
                else if (Operation != OperationState.Ready) { return false; }
            } else {
                if (isAsyncQuery != false)
                {
                    // A forwarded async query is accepted only while this parent is waiting on a
                    // child's async call. It keeps the query state through the route check, so the
                    // release returns the parent to waiting.
                    if (Operation == OperationState.RemoteAsyncWaiting) { Operation = OperationState.RemoteAsyncQuery; }
                    else { return false; }
                } else {
                    if (Operation != OperationState.Ready) { return false; }
                }
            }

            
            // Only one remote hop is allowed: a forwarded request arriving at a node whose own
            // preferred route is Remote throws.
            if (Routing.GetPreferredRoute() == ConnectionRoute.Remote)
            {
                if (isForwardRequest != false) { throw new InvalidOperationException("Multiple remote access!"); }
                // The parent is stored before it is locked, so EnterAsyncWaitMode and
                // ReleaseMiraRiaAccess later address the same parent even if Routing.ParentNode
                // changes meanwhile. If the parent lock fails, the stored reference stays and
                // Operation is left unchanged.
                this.LockedParentNode = this.Routing.ParentNode;
                // The parent is locked as a forwarded request, so it must itself be Ready (or
                // RemoteAsyncWaiting for an async query) and must not route remotely.
                if (LockedParentNode.LockMiraRiaAccess(true, isAsyncQuery) == false) { return false; }
                Operation = OperationState.RemoteClientActive;
                return true;
            }

            // A forwarded async query leaves Operation at RemoteAsyncQuery as set above; a direct
            // lock always ends in DirectAccessActive, even for an async query from Ready.
            if (isForwardRequest != false) { if (isAsyncQuery == false) { Operation = OperationState.RemoteAccessActive; } }
            else { Operation = OperationState.DirectAccessActive; }
            return true;
        }

        /// <summary>
        /// Moves an active lock into a waiting state so the node can accept async queries. Example:
        /// DirectAccessActive becomes DirectAsyncWaiting; RemoteClientActive becomes
        /// RemoteClientAsyncWaiting with the parent at RemoteAsyncWaiting. Other states, or a
        /// remote state without a stored parent, are left unchanged.
        /// </summary>
        public void EnterAsyncWaitMode()
        {
            if (this.Operation == OperationState.DirectAccessActive) { Operation = OperationState.DirectAsyncWaiting;    return; }
            if (LockedParentNode != null)
            {
                if ((Operation == OperationState.RemoteClientActive) || (Operation == OperationState.RemoteClientAsyncQuery)) 
                {
                    // The parent is set to waiting together with the child, so a later async query
                    // through LockMiraRiaAccess can resume both.
                    LockedParentNode.Operation = OperationState.RemoteAsyncWaiting;
                    Operation = OperationState.RemoteClientAsyncWaiting;
                }
            }
        }

        /// <summary>
        /// Leaves the query state for the active state: DirectAsyncQuery returns to
        /// DirectAccessActive, and RemoteClientAsyncQuery returns to RemoteClientActive with the
        /// parent set to RemoteAccessActive so a later release of the child also releases the
        /// parent. Other states are unchanged.
        /// </summary>
        public void ExitAsyncWaitMode()
        {
            if (this.Operation == OperationState.DirectAsyncQuery) { Operation = OperationState.DirectAccessActive; return; }
            if (Operation == OperationState.RemoteClientAsyncQuery)
            {
                Operation = OperationState.RemoteClientActive;
                if (LockedParentNode != null) { LockedParentNode.Operation = OperationState.RemoteAccessActive; }
            }
        }

        /// <summary>
        /// Checks run in this order, so a static route entry counts as ready without the online,
        /// restarting and firmware-update checks; every other node must be Ready, online and
        /// neither restarting nor updating.
        /// </summary>
        public bool IsReadyToAccess()
        {
            if (Operation != OperationState.Ready) { return false; }
            if (this.Routing.IsStaticEntry == true) { return true; }
            if (this.Routing.IsOnline == false) { return false; }
            if ((IsRestarting == true) || (IsFirmwareUpdating == true)) { return false; }
            return true;
        }

        /// <summary>
        /// True for the three waiting states that EnterAsyncWaitMode and ReleaseMiraRiaAccess
        /// produce, on direct nodes, remote children and their parents.
        /// </summary>
        public bool IsAsyncWaiting()
        {
            if ((Operation == OperationState.RemoteClientAsyncWaiting) || 
                (Operation == OperationState.DirectAsyncWaiting)       ||
                (Operation == OperationState.RemoteAsyncWaiting)         )
            {
                return true;
            }
            return false;
        }
        
        /// <summary>
        /// Ends the current lock step. Active states return to Ready; query states return to their
        /// waiting state, so an async operation stays open until a release from DirectAsyncWaiting.
        /// Ready, RemoteAsyncWaiting and RemoteClientAsyncWaiting are left as they are.
        /// </summary>
        public void ReleaseMiraRiaAccess()
        {
            switch (Operation)
            {
                case OperationState.DirectAccessActive:     { Operation = OperationState.Ready;      return; }
                case OperationState.DirectAsyncWaiting:     { Operation = OperationState.Ready;      return; }
                case OperationState.RemoteAccessActive:     { Operation = OperationState.Ready;      return; }
                // The parent is released first, returning it from RemoteAccessActive to Ready,
                // then the stored reference is cleared so a later lock stores the current routing
                // parent.
                case OperationState.RemoteClientActive:     { this.LockedParentNode.ReleaseMiraRiaAccess(); LockedParentNode = null; Operation = OperationState.Ready;      return; }
                // Only this node returns to waiting; its parent keeps RemoteAsyncQuery until the
                // parent is released on its own.
                case OperationState.RemoteClientAsyncQuery: { Operation = OperationState.RemoteClientAsyncWaiting;      return; }
                case OperationState.RemoteAsyncQuery:       { Operation = OperationState.RemoteAsyncWaiting;      return; }
                case OperationState.DirectAsyncQuery:       { Operation = OperationState.DirectAsyncWaiting;      return; }
            }
        }
    }
}
