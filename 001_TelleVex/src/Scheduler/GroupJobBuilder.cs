/*
 * Turns a list of target nodes into scheduler jobs by grouping the nodes by GroupNumber. For each
 * group it makes one multi-target job, one Xall/Xrtp job sent through a TX node, or one job per
 * node. Subclasses supply the requests by overriding CreateSingleRequest and optionally
 * CreateAdditionalRequest; this class only decides how they are combined. Callers set the schedule
 * time and the request parameter before BuildJobList, because every request reads the shared param
 * field and runTime is stamped on the jobs at the end. Each extra request becomes a second job
 * linked to its main job through SetRelatedJob.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TelleVex.Scheduler
{
    /// <summary>
    /// Only subclasses can construct this, because the constructor is protected, and they must
    /// override CreateSingleRequest because the base version throws.
    /// </summary>
    public class GroupJobBuilder
    {
        //所属する完了通知受信ポートに接続している端末群
        protected NodeInfoCollection masterNodes;
        //ジョブの実行予約時間
        protected DateTime runTime;
        //ジョブの生成のためのパラメータ引き渡し用変数
        protected object param;

        /// <summary>
        /// Collects every job that is built. It is created once in the constructor and BuildJobList
        /// does not clear it, so jobs from an earlier call stay in it and are returned again by a
        /// later call.
        /// </summary>
        private List<MiraRiaJob> jobList;
        protected GroupJobBuilder(NodeInfoCollection masterNodes)
        {
            this.masterNodes = masterNodes;
            jobList = new List<MiraRiaJob>();

            //実行予約指定をしない場合は最小値を設定
            runTime = DateTime.MinValue;
        }

        /// <summary>
        /// ジョブの実行予約時間を設定します
        /// </summary>
        /// <param name="dt">実行予約時間</param>
        public void SetDefaultSchedule(DateTime dt)
        {
            // Any value other than DateTime.MinValue is copied onto each job's RunTime at the end
            // of BuildJobList.
            runTime = dt;
        }

        /// <summary>
        /// ジョブの生成引数を渡します
        /// </summary>
        public void SetParam(object o)
        {
            // Passed unchanged to every CreateSingleRequest and CreateAdditionalRequest call, so
            // it must be set before BuildJobList runs.
            param = o;
        }

        /// <summary>
        /// 個別端末に送信するリクエストをビルドします
        /// </summary>
        /// <param name="node">リクエスト対象端末ノード</param>
        /// <param name="o">リクエスト作成用パラメータ</param>
        /// <returns>作成した個別端末向けのリクエスト</returns>
        protected virtual MiraRiaRequest CreateSingleRequest(NodeInfo node, Object o)
        {
            throw new NotImplementedException("CreateSingleRequest is not impremented!");
        }

        /// <summary>
        /// 同期クエリで必要な場合に送信する2回目のリクエストをビルドします
        /// </summary>
        /// <param name="node">リクエスト対象端末ノード</param>
        /// <param name="o">リクエスト作成用パラメータ</param>
        /// <returns>作成した２回目のリクエスト</returns>
        /// <description>
        /// そのままのリクエストを２回投げるケースの場合はnullを返してください
        /// </description>
        protected virtual MiraRiaRequest CreateAdditionalRequest(NodeInfo node, Object o)
        {
            // Returning null means no second job is queued and no target-mode setter is called for
            // it.
            return null;
        }


        /// <summary>
        /// ジョブリストを生成する
        /// </summary>
        /// <param name="targetNodes">送信対象ノード</param>
        /// <param name="priority">基本優先度</param>
        /// <returns>生成しジョブリスト</returns>
        public MiraRiaJob[] BuildJobList(NodeInfo[] targetNodes, int priority)
        {
            // Uses group priority, so targets that are directly reachable stay inside the
            // multi-target request.
            return BuildJobList(targetNodes, priority, true);
        }

        /// <summary>
        /// ジョブリストを生成する
        /// </summary>
        /// <param name="targetNodes">送信対象ノード</param>
        /// <param name="priority">基本優先度</param>
        /// <param name="groupingPriority">グループジョブの優先度設定を利用する</param>
        /// <returns>生成しジョブリスト</returns>
        public MiraRiaJob[] BuildJobList(NodeInfo[] targetNodes, int priority, bool groupingPriority)
        {
            // Each group is handled on its own, and any group that no branch below ends with
            // continue falls through to one job per node at the bottom of the loop.
            var r = from node in targetNodes group node by node.GroupNumber into g select g;
            foreach (var g in r)
            {
                //２台以上の送信なら最適なリクエスト方法を選択
                if (g.Count() > 1)
                {
                    // Built only to ask the subclass which grouped sending modes its requests
                    // support; this request itself is never queued.
                    var iR = CreateSingleRequest(g.First(), param);

                    if (iR.IsMultipleTargetSupport() == true)
                    {
                            //マルチターゲットの場合は受信端末のうちマックアドレスが最小の物を制御端末に設定
                            var ctlNode = masterNodes.Where(node => node.GroupNumber == g.Key && node.Type == NodeType.TX).OrderBy(node => node.MacAddr.i64).FirstOrDefault();

                            //受信端末だけという場合はIndivisualリクエストを積む
                            if (ctlNode != null)
                            {
                                // The group request is addressed to the TX node with the lowest
                                // MAC in masterNodes, which need not be one of the targets; the
                                // targets themselves go into MTargets.
                                var mRq = CreateSingleRequest(ctlNode, param);
                                mRq.SetMultipleTarget();

                                var aRq = CreateAdditionalRequest(ctlNode, param);
                                if (aRq != null)
                                {
                                    aRq.SetMultipleTarget();
                                }

                                foreach (var mt in targetNodes.Where(node => node.GroupNumber == g.Key))
                                {
                                    // When groupingPriority is false, a target whose Routing
                                    // reports it as directly accessible online gets its own job
                                    // with the type-based priority instead of joining the group
                                    // request.
                                    if(groupingPriority == false && mt.Routing.IsOnlineDirectAccessable)
                                    {
                                        AddIndivisualRequestToQueue(mt, priority);
                                    }
                                    else
                                    {
                                        mRq.MTargets.Add(mt.MacAddr);
                                        if(aRq != null)
                                        {
                                            aRq.MTargets.Add(mt.MacAddr);
                                        }
                                    }
                                }


                                // If every target went to an individual job, no group job is
                                // added, but continue still skips the per-node fallback.
                                if(mRq.MTargets.Count > 0)
                                {
                                    // Group jobs keep the base priority, without the per-type
                                    // increment that individual jobs get.
                                    var jObj = new MiraRiaJob(priority, mRq);
                                    jobList.Add(jObj);

                                    if(aRq != null)
                                    {
                                        var aObj = new MiraRiaJob(priority, aRq);
                                        jobList.Add(aObj);

                                        aObj.SetRelatedJob(jObj);
                                    }
                                }

                                continue;
                            }
                    }
                    else if (iR.IsXallSupport() == true)
                    {
                        // All master nodes of the group sorted by Type, so First below is the node
                        // with the lowest Type value.
                        var XrTargets = masterNodes.Where(node => node.GroupNumber == g.Key).OrderBy(node => node.Type);
                        
                        var xrCnt = XrTargets.Count();
                        var brCnt = XrTargets.Where(node => node.Type != NodeType.TX).Count();

                        // Only counts are compared, not which nodes are targeted. For example, one
                        // TX and three other nodes give xrCnt 4 and brCnt 3: four targets choose
                        // Xall, three choose Xrtp, and two fall through to individual jobs.
                        if (xrCnt == g.Count() || brCnt == g.Count())
                        {
                            var trNode = XrTargets.First();

                            // If the first sorted node is not TX, as in a group without any TX, no
                            // grouped job is made and the group falls through.
                            if (trNode.Type == NodeType.TX)
                            {
                                var xaRq = CreateSingleRequest(trNode, param);
                                var xaAR = CreateAdditionalRequest(trNode, param);

                                if (xrCnt == g.Count())
                                {
                                    xaRq.SetXallTarget();
                                    if (xaAR != null)
                                    {
                                        xaAR.SetXallTarget();
                                    }
                                }
                                else
                                {
                                    xaRq.SetXrtpTarget();
                                    if (xaAR != null)
                                    {
                                        xaAR.SetXrtpTarget();
                                    }
                                }

                                var xJob = new MiraRiaJob(priority, xaRq);
                                jobList.Add(xJob);

                                if (xaAR != null)
                                {
                                    var xrJob = new MiraRiaJob(priority, xaAR);
                                    xrJob.SetRelatedJob(xJob);
                                    jobList.Add(xrJob);
                                }
                                continue;
                            }
                        }
                    }

                }
                // Fallback for single-node groups and for groups where no grouped job was
                // possible; the nodes are queued in descending Type order.
                var tmpL = targetNodes.Where(node => node.GroupNumber == g.Key).OrderByDescending(node => node.Type);
                foreach (var n in tmpL)
                {
                    AddIndivisualRequestToQueue(n, priority);
                }
            }

            //Job実行時間指定
            if(runTime != DateTime.MinValue)
            {
                foreach (var j in jobList)
                {
                    j.RunTime = runTime;
                }
            }

            return jobList.ToArray();
        }


        /// <summary>
        /// 個別端末向けリクエストをジョブに積む
        /// </summary>
        /// <param name="node">リクエスト対象の端末</param>
        /// <param name="priority">基本優先度</param>
        protected void AddIndivisualRequestToQueue(NodeInfo node, int priority)
        {
            var iR = CreateSingleRequest(node, param);
            var aR = CreateAdditionalRequest(node, param);

            //端末種別の優先度
            var tmpPriorit = priority;
            // Example with priority 10: a TX node gets 14 and its additional job 15, a BR node
            // gets 12 and 13, and any other type gets 10 and 11.
            switch (node.Type)
            {
                case NodeType.TX:
                    tmpPriorit += 4;
                    break;
                case NodeType.BR:
                    tmpPriorit += 2;
                    break;
            }

            var iJob = new MiraRiaJob(tmpPriorit, iR);
            jobList.Add(iJob);

            // The additional job gets one more than its main job and is linked to it through
            // SetRelatedJob.
            if(aR != null)
            {
                var aJob = new MiraRiaJob(tmpPriorit + 1, aR);
                aJob.SetRelatedJob(iJob);
                jobList.Add(aJob);
            }
        }
    }

}
