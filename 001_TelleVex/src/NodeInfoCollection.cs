/*
 * Keeps NodeInfo entries keyed by each node's MAC address as a long, merging incoming records into
 * stored entries in place and adding unknown nodes. Records come through UpdateItem, either built
 * from an InformationPacket or per listed node by GetNodeList_Callback, which also clears and
 * reassigns routes. A pool thread started by StartBackgroundService runs UpdateAllNodeOnlineStatus
 * every interval to expire routes and reset nodes that went offline. Added, online-change and
 * video-status events go through QueueWhileSuspended: between SuspendEventReport and the last
 * matching FlushEventReport they are queued, then raised as batches. CollectionLockObject guards
 * the collection scans, the queues and the suspension count.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections.ObjectModel;
using System.Threading;
using System.Xml.Serialization;
using TelleVex.MiraRia;

#pragma warning disable CS1591

namespace TelleVex
{
    /// <summary>
    /// ノード情報を収集するためのクラス
    /// </summary>
    public class NodeInfoCollection : KeyedCollection<long, NodeInfo>
    {
        /// <summary>
        /// スレッド完了通知用のイベント
        /// </summary>
        private AutoResetEvent ServiceShutdownCompleteEvent;
        /// <summary>
        /// スレッド終了要求用の共有イベント
        /// </summary>
        private AutoResetEvent ServiceShutdownRequestEvent;

        /// <summary>
        /// 排他領域用オブジェクト
        /// </summary>
        protected object CollectionLockObject;

        /// <summary>
        /// 通知抑止中に発生したビデオステータス変化情報
        /// </summary>
        protected List<NodeVideoStatusChangeInfo> NodeStatusChangeInfoList;

        /// <summary>
        /// 通知抑止中に追加されたノード情報
        /// </summary>
        protected List<NodeInfo> NodeAddedInfoList;

        /// <summary>
        /// 通知抑止中にオンライン状態が変化したノード情報
        /// </summary>
        protected List<NodeInfo> NodeOnlineStateChangedList;

        /// <summary>
        /// バックグラウンドスレッドが動作中ならtrue
        /// </summary>
        protected bool BackgroundServiceRunning;

        /// <summary>
        /// イベント通知を抑止中ならtrue
        /// </summary>
        protected bool suspendEventFlag;

        /// <summary>
        /// How many suspensions have not been flushed yet: the last flush raises the queued events.
        /// It, the flag and the lists change under CollectionLockObject.
        /// </summary>
        protected int suspendEventCount;

        /// <summary>
        /// バックグラウンドスレッドで例外が発生した場合に通知するイベント
        /// </summary>
        public event EventHandler<ThreadExceptionEventArgs> ThreadException;

        /// <summary>
        /// コレクションを初期化します。
        /// </summary>
        public NodeInfoCollection()
        {
            // Both events start unsignaled, and an AutoResetEvent resets after releasing one wait,
            // so each Set of the request event ends one worker loop and each Set of the complete
            // event releases one shutdown wait.
            this.ServiceShutdownCompleteEvent = new AutoResetEvent(false);
            this.ServiceShutdownRequestEvent = new AutoResetEvent(false);
            // The same lock serializes Add, the snapshot taken by the background pass, the route
            // scans in DropGroupChildrenRoute, and every change to the three queues and the
            // suspension state.
            this.CollectionLockObject = new object();
            this.NodeStatusChangeInfoList = new List<NodeVideoStatusChangeInfo>();
            this.NodeAddedInfoList = new List<NodeInfo>();
            this.NodeOnlineStateChangedList = new List<NodeInfo>();
        }

        /// <summary>
        /// クラスを破棄するときに、バックグラウンドスレッドを終了できるように
        /// </summary>
        ~NodeInfoCollection()
        {
            // Only acts when BackgroundServiceRunning is true, and then blocks until the worker's
            // finally signals completion.
            this.ShutdownBackgroundService();
        }

        #region バックグラウンド・ステータス更新スレッドの制御
        /// <summary>
        /// バックグラウンドの状態更新スレッドを起動します。
        /// </summary>
        /// <param name="interval">状態更新間隔。単位はミリ秒</param>
        public void StartBackgroundService(int interval)
        {
            // The interval arrives boxed as an object; a non-int value makes the worker fall back
            // to 1000 ms. BackgroundServiceRunning is set before the pool thread starts, so a
            // shutdown called immediately after this returns still stops and waits for it.
            BackgroundServiceRunning = true;
            ThreadPool.QueueUserWorkItem(UpdateOnlineStatusThreadMain, interval);
        }

        /// <summary>
        /// バックグラウンドの状態更新スレッドを終了させます。
        /// </summary>
        public void ShutdownBackgroundService()
        {
            // Set wakes the worker's timed wait with true, ending its loop, and WaitOne then
            // blocks until the worker's finally sets the complete event. When the worker has
            // already stopped on an exception, the flag is false and nothing is signaled or
            // awaited.
            if (BackgroundServiceRunning == true)
            {
                ServiceShutdownRequestEvent.Set();
                ServiceShutdownCompleteEvent.WaitOne();
                BackgroundServiceRunning = false;
            }
        }

        /// <summary>
        /// オンライン状態を一定の間隔で更新するスレッドのエントリポイント
        /// </summary>
        /// <param name="o"></param>
        protected void UpdateOnlineStatusThreadMain(object o)
        {
            try
            {
                int interval = 1000;
                if (o is int)
                {
                    interval = (int)o;
                }

                BackgroundServiceRunning = true;
                Thread.CurrentThread.Name = "Update Online State Thread";

                // WaitOne returns false on timeout and true once shutdown is requested, so with an
                // interval of 500 a pass runs every 500 ms, the first only after a full interval,
                // and the loop ends at the first request.
                while (this.ServiceShutdownRequestEvent.WaitOne(interval, false) == false)
                {
                    this.UpdateAllNodeOnlineStatus();
                }
            }
            catch (Exception e)
            {
                // Only exceptions thrown outside UpdateAllNodeOnlineStatus, which reports its own,
                // reach here and end the loop. Clearing the flag makes a later
                // ShutdownBackgroundService return without waiting. The handler runs on this pool
                // thread.
                BackgroundServiceRunning = false;
                if (this.ThreadException != null)
                {
                    this.ThreadException(this, new ThreadExceptionEventArgs(e));
                }
            }
            finally
            {
                // Signals on every exit, whether by request or by exception, and this is what
                // releases the WaitOne in ShutdownBackgroundService.
                this.ServiceShutdownCompleteEvent.Set();
            }
        }

        /// <summary>
        /// 全ノードの経路情報を調べ、期限切れのルートを消去
        /// </summary>
        protected void UpdateAllNodeOnlineStatus()
        {
            // Records whether the normal flush was reached, so the finally ends this pass's
            // suspension exactly once; a second flush would decrement the count held by another
            // open suspension.
            bool flushed = false;
            try
            {
                // Holding a suspension for the whole pass collects every node that went offline
                // into NodeOnlineStateChangedList, so they are reported as one event at the flush.
                this.SuspendEventReport();

                NodeInfo[] nodeInfos;

                lock (this.CollectionLockObject)
                {
                    // Copying under the lock lets routes be checked without holding it while other
                    // threads add nodes. Nodes added after the copy wait for the next pass.
                    nodeInfos = this.ToArray();
                }

                foreach (NodeInfo node in nodeInfos)
                {
                    // Visible holds the state seen at the previous pass, so only a change acts.
                    // Example: Visible true with the route expiring to IsOnline false takes the
                    // offline branch. Visible false with IsOnline true only sets Visible and
                    // raises no event here, because UpdateItem reports offline-to-online when
                    // routing is supplied.
                    bool wasVisible = node.Visible;
                    node.Routing.CheckExpiredRoute();
                    if (wasVisible != node.Routing.IsOnline)
                    {
                        if (!node.Routing.IsOnline)
                        {
                            // Offline
                            // オフラインになったことを通知
                            if (this.QueueWhileSuspended(NodeOnlineStateChangedList, node) == false)
                            {
                                this.OnOnlineStatusChanged(new NodeOnlineStateChangedEventArgs(node));
                            }
                            // 未到達のインタフェース番号
                            node.InterfaceNumber = 0xFF;
                            // RSSI値の初期化:RSSI値なし
                            node.Rssi.InitValue();
                            // レジディエントルートを開放
                            node.Routing.DropRoute();
                            // 可視品質(オンライン品質)の消去
                            node.Visible = false;
                        }
                        else
                        {
                            // Online
                            node.Visible = true; // 内部関数からのアクセスのため
                        }
                    }
                }
                // The flag is set before the call so that when FlushEventReport throws, for
                // example from an event handler, the finally does not flush again. The exception
                // then reaches ThreadException through the catch.
                flushed = true;
                this.FlushEventReport();
            }
            catch (Exception e)
            {
                // Reported as the worker reports its own exceptions; the next pass runs as usual.
                if (this.ThreadException != null)
                {
                    this.ThreadException(this, new ThreadExceptionEventArgs(e));
                }
            }
            finally
            {
                // When a step above threw before the flush, this pass's suspension still ends
                // here, and what it queued is raised unless another batch is still running.
                if (!flushed)
                {
                    this.FlushEventReport();
                }
            }
        }
        #endregion

        /// <summary>
        /// MVDS-3Gコマンド メッセージID 11h ノード一覧取得の応答を処理するコールバック
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        public void GetNodeList_Callback(object sender, UpdateNodeInformationEventArgs e)
        {
            // Suspended before the try and flushed in the finally, so every node added or brought
            // online by this list is reported in one batch once the whole list is processed, or
            // later if an outer suspension is still open.
            this.SuspendEventReport();
            try
            {

                // グループが切り替わった際の、以前の含まれていたノードのルートを消去
                // 関係する送信機のノードを取得
                // 状態に応じてBRを通るルートとそうでないルートを消去
                this.DropGroupChildrenRoute(e);

                // pre is the node that RX entries attach to. It starts at the list's parent and
                // moves to each stored TX entry. preBridge is set only when the parent is a BR
                // node, and that switches every element to the bridge path.
                var parent = e.ParentNodeInfo;
                var pre = parent;
                var preBridge = parent.Type == NodeType.BR ? parent : null;

                for (int i = 0; i < e.NodeInfoArr.Length; i++)
                {
                    var node = e.NodeInfoArr[i];
                    // Every listed node gets InterfaceNumber 9. The non-bridge path copies it
                    // through the InterfaceNumber flag, while the bridge path copies it only if
                    // e.RecordFlags includes that flag.
                    node.InterfaceNumber = 9;

                    // On the bridge path, only nodes already stored as RX are touched: they get
                    // the bridge as parent and a merge with e.RecordFlags. Unknown or non-RX nodes
                    // are ignored, and nothing is added.
                    if (preBridge != null )
                    {
                        // BR経由のルートを追加
                        if( this.Contains(node.MacAddr.GetLong()) )
                        {
                            NodeInfo oldNode = this[node.MacAddr.GetLong()];
                            if (oldNode.Type == NodeType.RX)
                            {
                                oldNode.Routing.SetParentNode(preBridge);
                                oldNode.UpdateFrom(node, e.RecordFlags);
                            }
                        }
                    }
                    else
                    {
                        // Example with parent P (TX) and list [P, R1]: P matches pre, so no parent
                        // is set and P's stored entry becomes pre; R1 then gets that entry as
                        // parent. With list [T1 (TX), R1], T1 gets P and R1 gets T1.
                        if (!pre.MacAddr.Equals(node.MacAddr))
                        {
                            if (node.Type == NodeType.TX)
                            {
                                node.Routing.SetParentNode(parent);
                            }
                            else
                            {
                                node.Routing.SetParentNode(pre);
                            }
                        }
                        // Routing is added to the flags so the parent just set is copied into the
                        // stored entry and an offline-to-online change can be detected. createNew
                        // adds unknown nodes, so the result is never null here.
                        var updated = this.UpdateItem(node, e.RecordFlags | NodeInfoRecordFlags.Routing | NodeInfoRecordFlags.InterfaceNumber, true);
                        if (node.Type == NodeType.TX)
                        {
                            // UpdateItem returns the stored entry rather than the list element, so
                            // later RX nodes attach to the object kept in the collection.
                            pre = updated;
                        }
                    }

                    if (i == 0 && node.Type == NodeType.RX)
                    {
                        // 先頭がRXノードの場合は以降を処理しない
                        break;
                    }
                }
            }
            finally
            {
                // Ends the suspension even when a step above throws.
                this.FlushEventReport();
            }
        }
       


        /// <summary>
        /// 送信機のノードから見たグループの切り替わりに対応(受信ノードから送信機を選択した時の情報は表側では加味しない)
        /// </summary>
        /// <param name="e"></param>
        private void DropGroupChildrenRoute(UpdateNodeInformationEventArgs e)
        {
            // The parent's type chooses which route link to scan: ParentNode for TX, BridgeNode
            // for BR, and StaticEntry for StaticEntry. Any other type clears nothing.
            var type = e.ParentNodeInfo.Type;

                switch (type)
                {
                    case NodeType.TX:
                        {
                            NodeInfo[] droped;
                            lock (this.CollectionLockObject)
                            {
                                droped = (from node in this where (node.Routing.ParentNode == e.ParentNodeInfo) select node).ToArray();
                            }
                        
                            // Join keeps the attached nodes whose MacAddr appears in the new list,
                            // and Except removes those, leaving the nodes that left the group.
                            // Example: attached A, B and C with list [A, C] clears only B's route
                            // of this type.
                            foreach (var item in droped.Except(droped.Join(e.NodeInfoArr, (node) => node.MacAddr, (gotnode) => gotnode.MacAddr,
                                (node, gotnode) => node)))
                            {
                                item.Routing.ClearRoute(type);
                            }
                            break;
                        }
                    case NodeType.BR:
                    {
                            NodeInfo[] droped;
                            lock (this.CollectionLockObject)
                            {
                                // This is the same difference as in the TX case, over nodes
                                // reached through this bridge.
                                droped = (from node in this where (node.Routing.BridgeNode == e.ParentNodeInfo) select node).ToArray();
                            }
                            foreach (var item in droped.Except(droped.Join(e.NodeInfoArr, (node) => node.MacAddr, (gotnode) => gotnode.MacAddr,
                                (node, gotnode) => node)))
                            {
                                item.Routing.ClearRoute(type);
                            }
                            break;
                        }
                    case NodeType.StaticEntry:
                    {
                            NodeInfo[] droped;
                            lock (this.CollectionLockObject)
                            {
                                droped = (from node in this where (node.Routing.StaticEntry == e.ParentNodeInfo) select node).ToArray();
                            }
                            foreach (var item in droped.Except(droped.Join(e.NodeInfoArr, (node) => node.MacAddr, (gotnode) => gotnode.MacAddr, 
                                (node, gotnode) => node )))
                            {
                                item.Routing.ClearRoute(type);
                            }
                            break;
                        }
                }
        }

        /// <summary>
        /// キーを取得
        /// </summary>
        protected override long GetKeyForItem(NodeInfo item)
        {
            // UpdateItem and GetNodeList_Callback convert the MAC the same way, so lookups by
            // GetLong match stored keys. KeyedCollection throws ArgumentException when a second
            // item with an existing key is added.
            return item.MacAddr.GetLong();
        }

        /// <summary>
        /// ノードインフォのイベント通知を抑止|[Nuber-01-22]
        /// </summary>
        public bool SuspendEventReport()
        {
            // Suspensions are counted: nested or concurrent ones end with the last flush.
            lock (this.CollectionLockObject)
            {
                // The count and the flag change together under the lock, so a flush on another
                // thread cannot see one without the other.
                this.suspendEventCount++;
                this.suspendEventFlag = true;
            }
            return suspendEventFlag;
        }

        /// <summary>
        /// ノードインフォのイベント通知を再開
        /// </summary>
        public bool FlushEventReport()
        {
            NodeVideoStatusChangeInfo[] statusChanges;
            NodeInfo[] added;
            NodeInfo[] onlineChanges;
            lock (this.CollectionLockObject)
            {
                // A flush with no open suspension changes nothing and returns false.
                if (suspendEventFlag == false)
                {
                    return false;
                }
                // While another suspension is open, its flush raises what was queued.
                if (--this.suspendEventCount > 0)
                {
                    // Example: two open suspensions give a count of 2. The first flush lowers it
                    // to 1 and returns true without raising anything; the second reaches 0 and
                    // raises the queued events.
                    return true;
                }

                // The lists are emptied here and their events raised outside the lock.
                statusChanges = this.NodeStatusChangeInfoList.ToArray();
                this.NodeStatusChangeInfoList.Clear();
                added = this.NodeAddedInfoList.ToArray();
                this.NodeAddedInfoList.Clear();
                onlineChanges = this.NodeOnlineStateChangedList.ToArray();
                this.NodeOnlineStateChangedList.Clear();
                // Because the lists are taken and the flag cleared in one locked step, a change
                // arriving afterwards is raised directly by its caller instead of being queued
                // into lists that no flush will take.
                this.suspendEventFlag = false;
            }

            // Batched events are raised in this order: video status first, then additions, then
            // online changes.
            if (statusChanges.Length > 0)
            {
                // Each kind goes out as one event carrying all of its queued items in queue order.
                // A kind with nothing queued raises nothing.
                this.OnNodeVideoStatusChanged(new NodeVideoStatusChangedEventArgs(statusChanges));
            }

            if (added.Length > 0)
            {
                this.OnNodeInfoAdded(new NodeInfoUpdateEventArgs(added, true));
            }

            if (onlineChanges.Length > 0)
            {
                this.OnOnlineStatusChanged(new NodeOnlineStateChangedEventArgs(onlineChanges));
            }

            return true;
        }

        /// <summary>
        /// Queues item while events are suspended; false when its event is to be raised now.
        /// </summary>
        protected bool QueueWhileSuspended<T>(List<T> list, T item)
        {
            // Testing the flag and adding in one locked step means an item either lands in the
            // lists a flush takes or is left to its caller to raise. True means queued; false
            // means the caller must raise the event now.
            lock (this.CollectionLockObject)
            {
                if (this.suspendEventFlag)
                {
                    list.Add(item);
                }
                return this.suspendEventFlag;
            }
        }


        /// <summary>
        /// 9090 Query response packetから読み取ったノード情報をコレクションに追加する
        /// </summary>
        /// <param name="infoPkt"></param>
        public NodeInfo UpdateItem(InformationPacket infoPkt)
        {
            // Builds a fresh NodeInfo from the packet with its own RoutingInformation, then merges
            // it through the general UpdateItem with every listed field, adding the node when it
            // is unknown.
            NodeInfo node = new NodeInfo();
            node.MacAddr = infoPkt.MacAddr;
            node.IpAddress = new IPAddressV4(infoPkt.IpAddress);
            node.Model = infoPkt.ModelName;
            node.Resolution = infoPkt.Resolition;
            node.Rssi = infoPkt.Rssi;
            node.HostName = infoPkt.HostName;
            node.GroupNumber = infoPkt.GroupNumber;
            node.Services = infoPkt.Services;
            node.FirmwareVersion = infoPkt.FirmwareVer;
            node.MiraRiaVersion = infoPkt.MiraRiaVersion;
            node.FpgaVersion = infoPkt.FpgaVer;
            node.FrameRate = infoPkt.Fps;
            node.VideoStatus = infoPkt.VideoStatus;
            node.AudioStatus = infoPkt.AudioStatus;
            node.Type = infoPkt.Type;
            node.Status = infoPkt.Status;
            node.Routing = new RoutingInformation();
            node.ExpireTime = infoPkt.ExpireTime;
            node.InterfaceNumber = infoPkt.InterfaceNumber;
            // Masking clears the top bit so the int cast is never negative. Example: SysUptime
            // 0x80000010 becomes 16 seconds.
            node.Uptime = new TimeSpan(0, 0, (int)(infoPkt.SysUptime & 0x7fffffff));
            node.StbFeature = infoPkt.StbFeature;

            //新規ノードを発見したとき、または、まだオンライン状態にあることを示す情報が到来したとき、
            //ノードの紹介元を直接、到来したノードに設定する
            if (node.ExpireTime <= 0)
            {
                // protocol version 16, 17
                node.ExpireTime = 10;
            }

            // +++ ver 1.02 require for ST-RX250
            if ((node.Status & NodeStatus.FirmwareUpdating) != 0)
            {
                node.ExpireTime += 120;
            }
            if ((node.Status & NodeStatus.Restarting) != 0)
            {
                node.ExpireTime += 20;
            }

            // ExpireTime reaches here after the adjustments above: a packet value of 0 with both
            // FirmwareUpdating and Restarting set gives 10 + 120 + 20 = 150. The direct route is
            // set before the merge, and the Routing flag below copies it, so a node coming back
            // online is reported.
            node.Routing.SetDirectRoute((int)node.ExpireTime);

            return this.UpdateItem(node, 
                NodeInfoRecordFlags.MacAddr | 
                NodeInfoRecordFlags.Model | 
                NodeInfoRecordFlags.HostName | 
                NodeInfoRecordFlags.IpAddress | 
                NodeInfoRecordFlags.GroupNumber |
                NodeInfoRecordFlags.FpgaVersion |
                NodeInfoRecordFlags.FirmwareVersion |
                NodeInfoRecordFlags.Resolution |
                NodeInfoRecordFlags.Rssi |
                NodeInfoRecordFlags.FrameRate |
                NodeInfoRecordFlags.Services | 
                NodeInfoRecordFlags.Status |
                NodeInfoRecordFlags.VideoStatus |
                NodeInfoRecordFlags.Type |
                NodeInfoRecordFlags.Routing |
                NodeInfoRecordFlags.MiraRiaVersion |
                NodeInfoRecordFlags.ExpireTime |
                NodeInfoRecordFlags.AudioStatus |
                NodeInfoRecordFlags.InterfaceNumber |
                NodeInfoRecordFlags.Uptime |
                NodeInfoRecordFlags.StbFeature, true);
        }

        /// <summary>
        /// 9090 Query response packetから読み取ったノード情報で、コレクション内の情報を更新する
        /// 新規のノードで登録されていない場合には、追加する
        /// </summary>
        /// <param name="newItem"></param>
        /// <param name="uFlags">更新するフラグ情報</param>
        /// <param name="createNew">新規追加を許す場合にはtrue</param>
        public NodeInfo UpdateItem( NodeInfo newItem, NodeInfoRecordFlags uFlags, bool createNew)
        {
            // Stamping newItem before the merge and adding TimeStamp to the flags makes the stored
            // entry take this arrival time. A new node is stored with the stamp already set.
            long key = newItem.MacAddr.GetLong();

            // 到着時刻を記録
            newItem.UpdateTimestamp();

            // For a known key, the stored object is merged and returned instead of newItem. An
            // unknown key is added only with createNew; otherwise the result is null and the
            // collection is unchanged.
            if (this.Contains(key))
            {
                var oldItem = this.Dictionary[key];

                // ビデオステータス変化の検査
                if ((uFlags & NodeInfoRecordFlags.VideoStatus) != 0)
                {
                    // Runs before UpdateFrom overwrites the stored status, because the comparison
                    // needs the old value.
                    this.CheckVideoStatusDiff(oldItem, newItem);
                }

                // IPアドレスに変化があった場合には認証情報をクリアする
                if (((uFlags & NodeInfoRecordFlags.IpAddress) != 0) && (oldItem.IpAddress.Equals(newItem.IpAddress) == false))
                {
                    // Only an actual change of a supplied IP address resets authentication; a
                    // record without the IpAddress flag leaves it as it is.
                    oldItem.AuthStatus = AuthStatus.Unknown;
                }

                // ステータス更新時、ファームウェア更新中・リブート中だったら認証情報をクリアする|[Number-05-29]

                // +++ ver 1.02 require for ST-RX250
                if ((uFlags & NodeInfoRecordFlags.Status) != 0)
                {
                    // Tests the stored item before the merge, so authentication is reset on the
                    // first status record after the node was seen restarting or updating firmware,
                    // whatever the new record says.
                    if ((oldItem.IsRestarting == true) || (oldItem.IsFirmwareUpdating == true))
                    {
                        oldItem.AuthStatus = AuthStatus.Unknown;
                    }
                }

                // Captured before the merge so the transition can be detected afterwards.
                bool wasOnline = oldItem.Routing.IsOnline;

                // コレクションのアイテムを更新
                oldItem.UpdateFrom(newItem, uFlags | NodeInfoRecordFlags.TimeStamp);

                // オフライン→オンライン（未到達→到達）
                if ((uFlags & NodeInfoRecordFlags.Routing) != 0 && wasOnline == false && oldItem.Routing.IsOnline == true)
                {
                    // Only offline-to-online is reported here, and only when Routing was supplied.
                    // Going offline is detected by the background pass.
                    if (this.QueueWhileSuspended(NodeOnlineStateChangedList, oldItem) == false)
                    {
                        this.OnOnlineStatusChanged(new NodeOnlineStateChangedEventArgs(oldItem));
                    }
                }

                return oldItem;
            }
            else if (createNew)
            {
                lock (this.CollectionLockObject)
                {
                    // Taken under the same lock as the background snapshot and the route scans,
                    // which enumerate the collection.
                    this.Add(newItem);
                }
                // The added event is queued or raised after the lock is released, so handlers run
                // without holding it.
                if (this.QueueWhileSuspended(NodeAddedInfoList, newItem) == false)
                {
                    this.OnNodeInfoAdded(new NodeInfoUpdateEventArgs(newItem, true));
                }

                return newItem;
            }

            return null;
        }

        /// <summary>
        /// Collectionクラスの提供する機能をオープンする
        /// </summary>
        /// <param name="idx"></param>
        /// <returns></returns>
        public NodeInfo GetNodeInfoFromIndex(int idx)
        {
            // Returns an item by its position in insertion order, without taking the lock. An
            // index outside 0 to Count - 1 throws.
            return this.Items[idx];
        }

        /// <summary>
        /// ビデオステータス情報の変化を調べ、変化していればイベントを送る
        /// </summary>
        /// <param name="oldInfo"></param>
        /// <param name="newInfo"></param>
        private void CheckVideoStatusDiff( NodeInfo oldInfo, NodeInfo newInfo )
        {
            // The queued entry pairs the stored node with the new ID. Because this runs before the
            // merge, a handler raised directly from here still sees the old status on that node.
            var oldStatusId = oldInfo.GetAvStatusId();
            var newStatusId = newInfo.GetAvStatusId();

            if (oldStatusId != newStatusId)
            {
                if (this.QueueWhileSuspended(this.NodeStatusChangeInfoList, new NodeVideoStatusChangeInfo(oldInfo, newStatusId)) == false)
                {
                    this.OnNodeVideoStatusChanged(new NodeVideoStatusChangedEventArgs(oldInfo, newStatusId));
                }
            }
        }

        /// <summary>
        /// ノードインフォ追加イベントハンドラ
        /// </summary>
        public event EventHandler<NodeInfoUpdateEventArgs> NodeInfoAddedEvent;

        /// <summary>
        /// ノード情報追加イベントRaising領域
        /// </summary>
        /// <param name="e"></param>
        protected virtual void OnNodeInfoAdded(NodeInfoUpdateEventArgs e)
        {
            // Copying the delegate first stops a concurrent unsubscribe between the null check and
            // the call from causing a null call. Handlers run synchronously on the raising thread.
            EventHandler<NodeInfoUpdateEventArgs> handler = this.NodeInfoAddedEvent;
            if (handler != null)
            {
                handler(this, e);
            }
        }

        /// <summary>
        /// ノードビデオステータス変化イベントハンドラ（S-XRPC専用イベント）
        /// </summary>
        public event EventHandler<NodeVideoStatusChangedEventArgs> NodeVideoStatusChangedEvent;

        /// <summary>
        /// ノードビデオステータス変化イベントRaising領域
        /// </summary>
        /// <param name="e"></param>
        protected virtual void OnNodeVideoStatusChanged(NodeVideoStatusChangedEventArgs e)
        {
            EventHandler<NodeVideoStatusChangedEventArgs> handler = this.NodeVideoStatusChangedEvent;
            if (handler != null)
            {
                handler(this, e);
            }
        }

        /// <summary>
        /// ノードオンライン状態変化イベントハンドラ（S-XRPC専用イベント）
        /// </summary>
        public event EventHandler<NodeOnlineStateChangedEventArgs> NodeOnlineStatusChangedEvent;

        /// <summary>
        /// ノードオンライン状態変化イベントRaising領域
        /// </summary>
        /// <param name="e"></param>
        protected virtual void OnOnlineStatusChanged(NodeOnlineStateChangedEventArgs e)
        {
            // For offline batches from the background pass, this runs on the pool worker thread,
            // and an exception thrown by a handler there goes to ThreadException.
            EventHandler<NodeOnlineStateChangedEventArgs> handler = this.NodeOnlineStatusChangedEvent;
            if (handler != null)
            {
                handler(this, e);
            }
        }
    }

    /// <summary>
    /// ビデオステータス変化情報クラス
    /// </summary>
    public class NodeVideoStatusChangeInfo
    {
        /// <summary>
        /// ノード情報
        /// </summary>
        public NodeInfo Node;

        /// <summary>
        /// 新しいビデオステータス情報
        /// </summary>
        public AvStatusId VideoStatus;

        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="node">ノード情報</param>
        /// <param name="vstatus">新しいビデオステータスを示すAvStatusID</param>
        public NodeVideoStatusChangeInfo(NodeInfo node, AvStatusId vstatus)
        {
            Node = node;
            VideoStatus = vstatus;
        }
    }


    /// <summary>
    /// ビデオステータス変化イベントの拡張情報クラス
    /// </summary>
    public class NodeVideoStatusChangedEventArgs : EventArgs
    {
        /// <summary>
        /// ステータスが変化したノード情報
        /// </summary>
        public NodeVideoStatusChangeInfo[] StatusChanges;

        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="node">ノード情報</param>
        /// <param name="newVideoStatusId">新しいビデオステータスを示すAvStatusID</param>
        public NodeVideoStatusChangedEventArgs(NodeInfo node, AvStatusId newVideoStatusId)
        {
            // The single-change form wraps one entry in an array, so handlers read StatusChanges
            // the same way for immediate and batched events.
            StatusChanges = new NodeVideoStatusChangeInfo[1];
            StatusChanges[0] = new NodeVideoStatusChangeInfo(node, newVideoStatusId);
        }

        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="StatusChanges">ステータスが変更されたノード一覧</param>
        public NodeVideoStatusChangedEventArgs(NodeVideoStatusChangeInfo[] StatusChanges)
        {
            this.StatusChanges = StatusChanges;
        }
    }

    /// <summary>
    /// ノードインフォ変化イベントの拡張情報クラス
    /// </summary>
    public class NodeInfoUpdateEventArgs : EventArgs
    {
        /// <summary>
        /// 変化したノードの情報リスト
        /// </summary>
        public NodeInfo[] Nodes;

        /// <summary>
        /// 新規ノードである場合にはtrueを設定
        /// </summary>
        public bool IsNewNode;

        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="node">変化したノード情報</param>
        /// <param name="isNewNode">新規ノードであればtrue</param>
        public NodeInfoUpdateEventArgs(NodeInfo node, bool isNewNode)
        {
            // Wrapped like the batched form. Every call inside this class passes true for
            // IsNewNode.
            Nodes = new NodeInfo[1];
            Nodes[0] = node;
            IsNewNode = isNewNode;
        }

        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="nodes">変化したノード情報の配列</param>
        /// <param name="isNewNode">新規ノードであればtrue</param>
        public NodeInfoUpdateEventArgs(NodeInfo[] nodes, bool isNewNode)
        {
            Nodes = nodes;
            IsNewNode = isNewNode;
        }
    }

    /// <summary>
    /// ノードオンライン状態変化イベントの拡張情報クラス
    /// </summary>
    public class NodeOnlineStateChangedEventArgs : EventArgs
    {
        /// <summary>
        /// 状態が変化したノードの情報
        /// </summary>
        public NodeInfo[] Nodes;

        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="node">状態変化が発生したノード情報</param>
        public NodeOnlineStateChangedEventArgs(NodeInfo node)
        {
            Nodes = new NodeInfo[1];
            Nodes[0] = node;
        }

        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="nodes">状態変化したノード情報の配列</param>
        public NodeOnlineStateChangedEventArgs(NodeInfo[] nodes)
        {
            Nodes = nodes;
        }
    }
}
