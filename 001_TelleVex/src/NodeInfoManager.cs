/*
 * Keeps known network nodes keyed by MAC address, merges incoming packets and node-list reports
 * into the stored entries, and reports additions, video-status changes and online transitions as
 * events. Data reaches UpdateItem directly from a packet or through GetNodeList_Callback, which
 * first clears routes of children a parent stopped reporting, then links each reported node to a
 * parent. A pool thread started by StartBackgroundService periodically expires routes and marks
 * nodes offline. Work wrapped in SuspendEventReport queues its events in three lists, and the
 * matching FlushEventReport raises them in batches.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using TelleVex.MiraRia;

namespace TelleVex
{
  /// <summary>
  /// Collection specialized in storing nodes and managing them.
  /// </summary>
  public class NodeInfoCollection : KeyedCollection<long, NodeInfo>
  {
    /// <summary>
    /// Shutdown handshake with the worker: the request event ends its wait loop, and the complete
    /// event is set in the worker's finally, which ShutdownBackgroundService waits for.
    /// </summary>
    private AutoResetEvent ServiceShutdownCompleteEvent;
    private AutoResetEvent ServiceShutdownRequestEvent;
    protected object CollectionLockObject;

    protected List<NodeVideoStatusChangeInfo> NodeStatusChangeInfoList;
    protected List<NodeInfo> NodeAddedInfoList;
    protected List<NodeInfo> NodeOnlineStateChangedList;

    protected bool BackgroundServiceRunning;

    public event EventHandler<ThreadExceptionEventArgs> ThreadException;
    protected bool suspendEventFlag;
    /// <summary>
    /// Suspensions not flushed yet: the last flush raises the queued events. It, the flag and the
    /// lists change under CollectionLockObject.
    /// </summary>
    protected int suspendEventCount;
    /// <summary>
    /// constructor
    /// </summary>
    public NodeInfoCollection()
    {
      ServiceShutdownCompleteEvent = new AutoResetEvent(false);
      ServiceShutdownRequestEvent = new AutoResetEvent(false);
      CollectionLockObject = new object();

      NodeStatusChangeInfoList = new List<NodeVideoStatusChangeInfo>();
      NodeAddedInfoList = new List<NodeInfo>();
      NodeOnlineStateChangedList = new List<NodeInfo>();
    }

    /// <summary>
    /// Stops the worker if it is still marked running; finalization blocks until the worker signals
    /// completion.
    /// </summary>
    ~NodeInfoCollection()
    {
      ShutdownBackgroundService();
    }

    /// <summary>
    /// start background service
    /// </summary>
    /// <param name="interval">Recalcurate interval [ms]</param>
    public void StartBackgroundService(int interval)
    {
      // The interval travels as the work-item state. BackgroundServiceRunning is set here, before
      // the pool thread starts, so that a shutdown right after this still stops the worker.
      BackgroundServiceRunning = true;
      ThreadPool.QueueUserWorkItem(UpdateOnlineStatusThreadMain, interval);
    }

    public void ShutdownBackgroundService()
    {
      // After the worker has ended through an exception it has already cleared
      // BackgroundServiceRunning, so this returns without waiting.
      if (BackgroundServiceRunning)
      {
        ServiceShutdownRequestEvent.Set();
        ServiceShutdownCompleteEvent.WaitOne();
        BackgroundServiceRunning = false;
      }
    }

    /// <summary>
    /// Background service to update node's state
    /// </summary>
    /// <param name="o"></param>
    protected void UpdateOnlineStatusThreadMain(object o)
    {
      try
      {
        int interval;
        // Any state that is not an int falls back to 1000 ms between passes.
        if (o is int)
          interval = (int)o;
        else
          interval = 1000;


        BackgroundServiceRunning = true;
        Thread.CurrentThread.Name = "Update Online State Thread";
        // WaitOne returns false on timeout, so a pass runs every interval until the request event
        // is set; a request arriving mid-pass ends the loop after that pass finishes.
        while (!ServiceShutdownRequestEvent.WaitOne(interval, false))
        {
          UpdateAllNodeOnlineStatus();
        }
      }
      catch (Exception e)
      {
        BackgroundServiceRunning = false;
        if (ThreadException != null)
          ThreadException(this, new ThreadExceptionEventArgs(e));
      }
      finally
      {
        ServiceShutdownCompleteEvent.Set();
      }
    }

    protected void UpdateAllNodeOnlineStatus()
    {
      bool flushed = false;
      try
      {
        NodeInfo[] nodeArray;
        // Changes found in this pass are queued and raised together by FlushEventReport. If the
        // pass throws, the finally still ends its suspension.
        SuspendEventReport();
        lock (CollectionLockObject)
        {
          // Copies the nodes under the lock so the pass iterates a snapshot and does not hold the
          // lock while routing checks and event code run.
          nodeArray = this.ToArray();
        }
        foreach (NodeInfo node in nodeArray)
        {
          // Visible holds the state recorded by the previous pass; comparing it with IsOnline
          // after expiring routes finds the transitions.
          bool last_visible = node.Visible;
          node.Routing.CheckExpiredRoute();

          // changed online state transition(online <--> offline)
          if (last_visible != node.Routing.IsOnline)
          {
            if (!node.Routing.IsOnline)
            {
              // The pass holds a suspension, so the offline node is normally queued and reported
              // at the flush, after the resets below have been applied.
              if (!QueueWhileSuspended(NodeOnlineStateChangedList, node))
              {
                OnOnlineStatusChanged(new NodeOnlineStateChangedEventArgs(node));
              }
              node.InterfaceNumber = 0xff;
              node.Rssi.InitValue();
              node.Routing.DropRoute();
              node.Visible = false;
            }
            else
            {
              // No event is raised here for this direction; UpdateItem raises one when a routing
              // update brings a node online.
              node.Visible = true;
            }
          }
        }
        // Set before the call so that if the flush itself throws, the finally does not flush again
        // and decrement the suspension count twice.
        flushed = true;
        FlushEventReport();
      }
      catch (Exception e)
      {
        // Reported as the worker reports its own exceptions; the next pass runs as usual.
        if (ThreadException != null)
          ThreadException(this, new ThreadExceptionEventArgs(e));
      }
      finally
      {
        // Ends this pass's suspension when a step above threw before the flush.
        if (!flushed)
          FlushEventReport();
      }
    }


    /// <summary>
    /// Handles a node-list report from a parent node. Outside a bridge parent, each reported node
    /// other than the current anchor gets a parent: TX entries the reporting parent, others the
    /// latest TX. Example for parent P reporting [TX1, RX1, TX2, RX2]: TX1 and TX2 get P, RX1 gets
    /// TX1, RX2 gets TX2. All events from the report go out in one flush.
    /// </summary>
    public void GetNodeList_Callback(object sender, UpdateNodeInformationEventArgs e)
    {
      SuspendEventReport();
      try
      {
        DropGroupChildrenRoute(e);

        NodeInfo parentNodeInfo = e.ParentNodeInfo;
        NodeInfo preNodeInfo = parentNodeInfo;
        NodeInfo brNode;

        // A bridge parent switches to the update-only path below.
        if (parentNodeInfo.Type == NodeType.BR)
          brNode = parentNodeInfo;
        else
          brNode = null;

        for (int i = 0; i < e.NodeInfoArr.Length; i++)
        {
          NodeInfo rcvinfo = e.NodeInfoArr[i];
          rcvinfo.InterfaceNumber = 9;

          if (brNode != null)
          {
            // Under a bridge only nodes already in the collection and of type RX are touched;
            // other reported nodes are neither added nor changed.
            if (Contains(rcvinfo.MacAddr.GetLong()))
            {
              NodeInfo cnode = this[rcvinfo.MacAddr.GetLong()];
              if (cnode.Type == NodeType.RX)
              {
                cnode.Routing.SetParentNode(brNode);
                cnode.UpdateFrom(rcvinfo, e.RecordFlags);
              }
            }
          }
          else
          {
            // The anchor starts as the parent itself, so an entry carrying the parent's own MAC is
            // stored without being given a parent.
            if (!preNodeInfo.MacAddr.Equals(rcvinfo.MacAddr))
            {
              if (rcvinfo.Type == NodeType.TX)
              {
                rcvinfo.Routing.SetParentNode(parentNodeInfo);
              }
              else
              {
                rcvinfo.Routing.SetParentNode(preNodeInfo);
              }
            }

            // Routing and InterfaceNumber are forced into the flags so the parent link and
            // interface number set above are written; createNew adds nodes not yet known.
            NodeInfo addedNode = UpdateItem(rcvinfo,
              e.RecordFlags | NodeInfoRecordFlags.Routing | NodeInfoRecordFlags.InterfaceNumber, true);
            if (rcvinfo.Type == NodeType.TX)
            {
              // The stored instance, not the received copy, becomes the anchor, so later entries
              // link to the node held in the collection.
              preNodeInfo = addedNode;
            }
          }

          // When the first entry is an RX, only that entry is processed and the rest of the array
          // is ignored.
          if (i == 0 && rcvinfo.Type == NodeType.RX)
          {
            break;
          }
        }
      }
      finally
      {
        // Ends the suspension even when a step above throws.
        FlushEventReport();
      }
    }

    /// <summary>
    /// For TX, BR and StaticEntry parents, finds nodes whose matching routing field (ParentNode,
    /// BridgeNode or StaticEntry) is this parent, drops those whose MAC appears in the new report,
    /// and clears the route of the rest with the parent type. Any other parent type leaves routes
    /// unchanged.
    /// </summary>
    private void DropGroupChildrenRoute(UpdateNodeInformationEventArgs e)
    {
      NodeType parentType = e.ParentNodeInfo.Type;
      switch (parentType)
      {
        case NodeType.TX:
            {
                NodeInfo[] children;

                lock (CollectionLockObject)
                {
                    children = this.Where(node => (node.Routing.ParentNode == e.ParentNodeInfo)).ToArray();
                }
                var lostNode = children.Except(children.Join(e.NodeInfoArr, node => node.MacAddr, gotnode => gotnode.MacAddr, (node, gotnode) => node));
                foreach (NodeInfo node in lostNode)
                {
                    node.Routing.ClearRoute(parentType);
                }
                break;
            }
        case NodeType.BR:
        {
          NodeInfo[] children;

                lock (CollectionLockObject)
                {
                    children = this.Where(node => (node.Routing.BridgeNode == e.ParentNodeInfo)).ToArray();
                }
                var lostNode = children.Except(children.Join(e.NodeInfoArr, node => node.MacAddr, gotnode => gotnode.MacAddr, (node, gotnode) => node));
                foreach (NodeInfo node in lostNode)
                {
                    node.Routing.ClearRoute(parentType);
                }
                break;
                }
        case NodeType.StaticEntry:
            {
                NodeInfo[] children;

                lock (CollectionLockObject)
                {
                    children = this.Where(node => (node.Routing.StaticEntry == e.ParentNodeInfo)).ToArray();
                }
                var lostNode = children.Except(children.Join(e.NodeInfoArr, node => node.MacAddr, gotnode => gotnode.MacAddr, (node, gotnode) => node));
                foreach (NodeInfo node in lostNode)
                {
                    node.Routing.ClearRoute(parentType);
                }
                break;
            }
      }
    }

    /// <summary>
    /// Keys are the MAC address as a long, so Contains(key) finds an entry by address and adding a
    /// second node with the same MAC throws.
    /// </summary>
    protected override long GetKeyForItem(NodeInfo item)
    {
      return item.MacAddr.GetLong();
    }

    public bool SuspendEventReport()
    {
      // Counted: nested or concurrent suspensions end with the last flush.
      lock (CollectionLockObject)
      {
        suspendEventCount++;
        suspendEventFlag = true;
      }
      return suspendEventFlag;
    }

    /// <summary>
    /// Raises queued events in a fixed order: video status, then additions, then online changes.
    /// Returns false and raises nothing when events are not suspended, and raises nothing while
    /// another suspension is still open. The lists are emptied before their events are raised.
    /// </summary>
    public bool FlushEventReport()
    {
      NodeVideoStatusChangeInfo[] statusChanges;
      NodeInfo[] added;
      NodeInfo[] onlineChanges;
      lock (CollectionLockObject)
      {
        // A flush with no open suspension changes nothing and leaves the count alone.
        if (!suspendEventFlag)
        {
          return false;
        }
        // Example: with two open suspensions the first flush takes the count from 2 to 1 and
        // returns true; the second takes it to 0 and raises the events.
        if (--suspendEventCount > 0)
        {
          return true;
        }
        // Snapshots are taken and cleared under the lock while the events below run outside it, so
        // handlers can call back into the collection, and later events go to fresh lists or are
        // raised at once.
        statusChanges = NodeStatusChangeInfoList.ToArray();
        NodeStatusChangeInfoList.Clear();
        added = NodeAddedInfoList.ToArray();
        NodeAddedInfoList.Clear();
        onlineChanges = NodeOnlineStateChangedList.ToArray();
        NodeOnlineStateChangedList.Clear();
        suspendEventFlag = false;
      }

      if (statusChanges.Length > 0)
      {
        OnNodeVideoStatusChanged(new NodeVideoStatusChangedEventArgs(statusChanges));
      }

      if (added.Length > 0)
      {
        OnNodeInfoAdded(new NodeInfoUpdateEventArgs(added, true));
      }

      if (onlineChanges.Length > 0)
      {
        OnOnlineStatusChanged(new NodeOnlineStateChangedEventArgs(onlineChanges));
      }
      return true;
    }

    /// <summary>
    /// Queues item while events are suspended; false when its event is to be raised now.
    /// </summary>
    protected bool QueueWhileSuspended<T>(List<T> list, T item)
    {
      lock (CollectionLockObject)
      {
        // Checking and adding under one lock keeps an item from entering a list after a flush has
        // already copied and cleared it.
        if (suspendEventFlag)
        {
          list.Add(item);
        }
        return suspendEventFlag;
      }
    }

    /// <summary>
    /// Builds a full NodeInfo from a received packet, with a fresh direct route, and merges every
    /// field through UpdateItem, adding the node if its MAC is new.
    /// </summary>
    public NodeInfo UpdateItem(InformationPacket infoPkt)
    {
      NodeInfo newItem = new NodeInfo();
      newItem.MacAddr = infoPkt.MacAddr;
      newItem.IpAddress = new IPAddressV4(infoPkt.IpAddress);
      newItem.Model = infoPkt.ModelName;
      newItem.Resolution = infoPkt.Resolition;
      newItem.Rssi = infoPkt.Rssi;
      newItem.HostName = infoPkt.HostName;
      newItem.GroupNumber = infoPkt.GroupNumber;
      newItem.Services = infoPkt.Services;
      newItem.FirmwareVersion = infoPkt.FirmwareVer;
      newItem.MiraRiaVersion = infoPkt.MiraRiaVersion;
      newItem.FpgaVersion = infoPkt.FpgaVer;
      newItem.FrameRate = infoPkt.Fps;
      newItem.VideoStatus = infoPkt.VideoStatus;
      newItem.AudioStatus = infoPkt.AudioStatus;
      newItem.Type = infoPkt.Type;
      newItem.Status = infoPkt.Status;
      newItem.Routing = new RoutingInformation();
      newItem.ExpireTime = infoPkt.ExpireTime;
      newItem.InterfaceNumber = infoPkt.InterfaceNumber;
      // Clearing bit 31 keeps the cast to int non-negative; the value is taken as seconds.
      newItem.Uptime = new TimeSpan(0, 0, (int)(infoPkt.SysUptime & 0x7fffffff));
      newItem.StbFeature = infoPkt.StbFeature;

      // Expiry defaults to 10 when not positive and is extended for nodes restarting or updating
      // firmware; for example 0 with both flags set gives 10 + 120 + 20 = 150, which becomes the
      // direct route's lifetime.
      if (newItem.ExpireTime <= 0)
      {
        newItem.ExpireTime = 10;
      }
      if ((newItem.Status & NodeStatus.FirmwareUpdating) != 0)
      {
        newItem.ExpireTime += 120;
      }
      if ((newItem.Status & NodeStatus.Restarting) != 0)
      {
        newItem.ExpireTime += 20;
      }
      newItem.Routing.SetDirectRoute((int)(newItem.ExpireTime));

      return UpdateItem(newItem, NodeInfoRecordFlags.MacAddr | NodeInfoRecordFlags.Model | NodeInfoRecordFlags.HostName
        | NodeInfoRecordFlags.IpAddress | NodeInfoRecordFlags.GroupNumber | NodeInfoRecordFlags.FpgaVersion
        | NodeInfoRecordFlags.FirmwareVersion | NodeInfoRecordFlags.Resolution | NodeInfoRecordFlags.Rssi
        | NodeInfoRecordFlags.FrameRate | NodeInfoRecordFlags.Services | NodeInfoRecordFlags.Status
        | NodeInfoRecordFlags.VideoStatus | NodeInfoRecordFlags.Type | NodeInfoRecordFlags.Routing
        | NodeInfoRecordFlags.MiraRiaVersion | NodeInfoRecordFlags.ExpireTime | NodeInfoRecordFlags.AudioStatus
        | NodeInfoRecordFlags.InterfaceNumber | NodeInfoRecordFlags.Uptime | NodeInfoRecordFlags.StbFeature, true);
    }

    /// <summary>
    /// Merges newItem into the stored node with the same MAC, copying only the fields named in
    /// uFlags, and returns the stored instance; an unknown MAC is added when createNew is true,
    /// otherwise null is returned.
    /// </summary>
    public NodeInfo UpdateItem(NodeInfo newItem, NodeInfoRecordFlags uFlags, bool createNew)
    {
      long key = newItem.MacAddr.GetLong();
      newItem.UpdateTimestamp();
      if (Contains(key))
      {
        bool preOnlineState;
        NodeInfo oldInfo = Dictionary[key];

        // Runs before UpdateFrom because the comparison needs the stored status before it is
        // overwritten.
        if ((uFlags & NodeInfoRecordFlags.VideoStatus) != 0)
        {
          CheckVideoStatusDiff(oldInfo, newItem);
        }

        // Authentication is reset when the address changes, and below when the stored node was
        // restarting or updating firmware, both before the new values are copied in.
        if ((uFlags & NodeInfoRecordFlags.IpAddress) != 0)
        {
          if (!oldInfo.IpAddress.Equals(newItem.IpAddress))
          {
            oldInfo.AuthStatus = AuthStatus.Unknown;
          }
        }

        if ((uFlags & NodeInfoRecordFlags.Status) != 0)
        {
          if (oldInfo.IsRestarting || oldInfo.IsFirmwareUpdating)
          {
            oldInfo.AuthStatus = AuthStatus.Unknown;
          }
        }

        // Captured before UpdateFrom so an offline-to-online transition caused by the new routing
        // data can be detected; the opposite transition is reported by the background pass.
        preOnlineState = oldInfo.Routing.IsOnline;
        oldInfo.UpdateFrom(newItem, uFlags | NodeInfoRecordFlags.TimeStamp);

        if ((uFlags & NodeInfoRecordFlags.Routing) != 0)
        {
          if (!preOnlineState && oldInfo.Routing.IsOnline)
          {
            if (!QueueWhileSuspended(NodeOnlineStateChangedList, oldInfo))
            {
              OnOnlineStatusChanged(new NodeOnlineStateChangedEventArgs(oldInfo));
            }
          }
        }

        // The stored instance is returned, not newItem, so callers keep the object held by the
        // collection.
        return oldInfo;
      }
      else
      {
        if (createNew)
        {
          lock (CollectionLockObject)
          {
            // The lock is the same one the background pass and DropGroupChildrenRoute take while
            // copying the collection.
            Add(newItem);
          }

          if (!QueueWhileSuspended(NodeAddedInfoList, newItem))
          {
            OnNodeInfoAdded(new NodeInfoUpdateEventArgs(newItem, true));
          }
          return newItem;
        }
      }

      return null;
    }

    /// <summary>
    /// Indexes follow insertion order in the underlying list; an index outside 0..Count-1 throws
    /// ArgumentOutOfRangeException.
    /// </summary>
    public NodeInfo GetNodeInfoFromIndex(int idx)
    {
      return Items[idx];
    }

    private void CheckVideoStatusDiff(NodeInfo oldInfo, NodeInfo newInfo)
    {
      AvStatusId oldVs = oldInfo.GetAvStatusId();
      AvStatusId newVs = newInfo.GetAvStatusId();

      if (oldVs != newVs)
      {
        // The entry pairs the stored node with the new status id; when raised at once, handlers
        // run before UpdateFrom, so the node's own fields still show the old status.
        if (!QueueWhileSuspended(NodeStatusChangeInfoList, new NodeVideoStatusChangeInfo(oldInfo, newVs)))
        {
          OnNodeVideoStatusChanged(new NodeVideoStatusChangedEventArgs(oldInfo, newVs));
        }
      }
    }
    

    public event EventHandler<NodeInfoUpdateEventArgs> NodeInfoAddedEvent;

    protected virtual void OnNodeInfoAdded(NodeInfoUpdateEventArgs e)
    {
      // Copying the delegate first keeps a handler removed on another thread between the null
      // check and the call from causing a null invocation.
      EventHandler<NodeInfoUpdateEventArgs> eh = NodeInfoAddedEvent;
      if (eh != null)
      {
        eh(this, e);
      }
    }

    public event EventHandler<NodeVideoStatusChangedEventArgs> NodeVideoStatusChangedEvent;

    protected virtual void OnNodeVideoStatusChanged(NodeVideoStatusChangedEventArgs e)
    {
      EventHandler<NodeVideoStatusChangedEventArgs> eh = NodeVideoStatusChangedEvent;

      if (eh != null)
      {
        eh(this, e);
      }
    }

    public event EventHandler<NodeOnlineStateChangedEventArgs> NodeOnlineStatusChangedEvent;

    protected virtual void OnOnlineStatusChanged(NodeOnlineStateChangedEventArgs e)
    {
      EventHandler<NodeOnlineStateChangedEventArgs> eh = NodeOnlineStatusChangedEvent;
      if (eh != null)
      {
        eh(this, e);
      }
    }
  }

  public class NodeVideoStatusChangeInfo
  {
    public NodeInfo Node;
    public AvStatusId VideoStatus;

    public NodeVideoStatusChangeInfo(NodeInfo node, AvStatusId vstatus)
    {
      this.Node = node;
      VideoStatus = vstatus;
    }
  }

  public class NodeVideoStatusChangedEventArgs : EventArgs
  {
    public NodeVideoStatusChangeInfo[] StatusChanges;

    /// <summary>
    /// Single-node constructors here and in the other event classes wrap the node in a one-element
    /// array, so handlers read batched and immediate events the same way.
    /// </summary>
    public NodeVideoStatusChangedEventArgs(NodeInfo node, AvStatusId newVideoStatusId)
    {
      StatusChanges = new NodeVideoStatusChangeInfo[1];
      StatusChanges[0] = new NodeVideoStatusChangeInfo(node, newVideoStatusId);
    }

    public NodeVideoStatusChangedEventArgs(NodeVideoStatusChangeInfo[] StatusChanges)
    {
      this.StatusChanges = StatusChanges;
    }
  }

  public class NodeInfoUpdateEventArgs : EventArgs
  {
    public NodeInfo[] Nodes;
    public bool IsNewNode;

    public NodeInfoUpdateEventArgs(NodeInfo node, bool isNewNode)
    {
      Nodes = new NodeInfo[1];
      Nodes[0] = node;
      IsNewNode = isNewNode;
    }

    public NodeInfoUpdateEventArgs(NodeInfo[] nodes, bool isNewNode)
    {
      Nodes = nodes;
      IsNewNode = isNewNode;
    }
  }

  public class NodeOnlineStateChangedEventArgs : EventArgs
  {
    public NodeInfo[] Nodes;

    public NodeOnlineStateChangedEventArgs(NodeInfo node)
    {
      Nodes = new NodeInfo[1];
      Nodes[0] = node;
    }

    public NodeOnlineStateChangedEventArgs(NodeInfo[] nodes)
    {
      Nodes = nodes;
    }
  }
}
