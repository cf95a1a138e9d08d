/*
 * Turns a set of target nodes into scheduler jobs. Nodes that share a group number are merged into
 * one request addressed to a master node when the request type allows it. A subclass supplies
 * CreateSingleRequest, and optionally CreateAdditionalRequest for a companion job linked to each
 * main job. BuildJobList groups the targets and tries the multiple-target path, then the
 * all-in-group path, and otherwise falls back to one job per node. A schedule set through
 * SetDefaultSchedule is stamped on the collected jobs at the end. Two job variants are also
 * defined here: one lengthens its async polling interval step by step, and one clears its error
 * count whenever its transfer reports progress.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TelleVex.MiraRia;

namespace TelleVex.Scheduler {
    public class MiraRiaAdaptiveAsyncJob : MiraRiaJob {
        private const int BaseInterval = 100;
        private int ratio = 1;

        public MiraRiaAdaptiveAsyncJob(int priority, MiraRiaRequest request) : base(priority, request) { }

        /// <summary>
        /// The polling interval starts at 100 and doubles on each call until it reaches the
        /// interval passed in. For 1000, successive calls return 100, 200, 400 and 800, then 1000
        /// from then on, with ratio left at 16.
        /// </summary>
        public override int GetAsyncInterval(int interval) {
            int retInterval = BaseInterval * ratio;
            // Stops doubling once the given interval is reached, so the ratio cannot overflow.
            if(retInterval < interval) {
                ratio = ratio * 2;
            }
            if(retInterval > interval) {
                retInterval = interval;
            }
            return retInterval;
        }
    }

    public class MiraRiaDataTransferJob : MiraRiaJob {
        public MiraRiaDataTransferJob(int priority, MiraRiaDataTransferRequest request) : base(priority, request) {
            request.OnTransferProgressUpdate += OnTransferProgressUpdate;
        }

        /// <summary>
        /// Any progress report from the transfer resets the job's error count to zero.
        /// </summary>
        private void OnTransferProgressUpdate(object sender, MiraRiaDataTransferProgressEventArgs e) {
            if(ErrorCount > 0) {
                ErrorCount = 0;
            }
        }
    }

    public class GroupJobBuilder {
        /// <summary>
        /// Jobs accumulate across BuildJobList calls on the same builder. The list is not cleared,
        /// so each returned array also holds the jobs from earlier calls.
        /// </summary>
        private List<MiraRiaJob> jobList;
        protected NodeInfoCollection masterNodes;
        /// <summary>
        /// DateTime.MinValue means no default schedule, and each job's RunTime is then left
        /// untouched.
        /// </summary>
        protected DateTime runTime;
        protected object param;

        /// <summary>
        /// Initialize instance.
        /// </summary>
        protected GroupJobBuilder(NodeInfoCollection masterNodes) {
            this.masterNodes = masterNodes;
            jobList = new List<MiraRiaJob>();
            runTime = DateTime.MinValue;
        }

        public void SetDefaultSchedule(DateTime dt) {
            runTime = dt;
        }

        public void SetParam(object o) {
            param = o;
        }

        /// <summary>
        /// Subclasses must override this, because the base version throws. BuildJobList calls it
        /// for groups, master nodes and individual nodes.
        /// </summary>
        protected virtual MiraRiaRequest CreateSingleRequest(NodeInfo node, object o) {
            throw new NotImplementedException("CreateSingleRequest is not impremented!");
        }

        /// <summary>
        /// Returning null means no companion job. A non-null request becomes a second job linked to
        /// the main one through SetRelatedJob.
        /// </summary>
        protected virtual MiraRiaRequest CreateAdditionalRequest(NodeInfo node, object o) {
            return null;
        }

        /// <summary>
        /// Create job list with group detection.
        /// </summary>
        public MiraRiaJob[] BuildJobList(NodeInfo[] targetNodes, int priority) {
            return BuildJobList(targetNodes, priority, true);
        }

        /// <summary>
        /// Create job list with group detection.
        /// </summary>
        public MiraRiaJob[] BuildJobList(NodeInfo[] targetNodes, int priority, bool groupingPriority) {
            // A group with a single node skips the grouped paths and always ends in the per-node
            // loop at the bottom.
            var nodeGroup = targetNodes.GroupBy(node => node.GroupNumber);

            foreach(var g in nodeGroup) {
                // Group Check
                if(g.Count() > 1) {
                    // This request is built only to ask the request type which grouped modes it
                    // supports. It is never queued.
                    MiraRiaRequest singleRequest = CreateSingleRequest(g.First(), param);
                    if(singleRequest.IsMultipleTargetSupport()) {
                        //Xm/Xam
                        var masterNode = masterNodes.Where(node => node.GroupNumber == g.Key && node.Type == NodeType.TX)
                                .OrderBy(node => node.MacAddr.i64).FirstOrDefault();
                        if(masterNode != null) {
                            MiraRiaRequest xRequest = CreateSingleRequest(masterNode, param);
                            xRequest.SetMultipleTarget();
                            MiraRiaRequest xAdditionalRequest = CreateAdditionalRequest(masterNode, param);
                            if(xAdditionalRequest != null) {
                                xAdditionalRequest.SetMultipleTarget();
                            }

                            foreach(var node in targetNodes.Where(node => node.GroupNumber == g.Key)) {
                                // When groupingPriority is false, nodes that are reachable
                                // directly online get their own jobs. All other nodes are added as
                                // MAC targets of the master's request.
                                if(!groupingPriority && node.Routing.IsOnlineDirectAccessable) {
                                    // if direct access mode and groupingPriority =false  AND online access available , make individual ordering.
                                    AddIndivisualRequestToQueue(node, priority);
                                }
                                else {
                                    xRequest.MTargets.Add(node.MacAddr);
                                    if(xAdditionalRequest != null) {
                                        xAdditionalRequest.MTargets.Add(node.MacAddr);
                                    }
                                }
                            }
                            // If every node took the direct route, MTargets is empty and no
                            // grouped job is queued; only the individual jobs remain.
                            if(xRequest.MTargets.Count > 0) {
                                var job = new MiraRiaJob(priority, xRequest);
                                jobList.Add(job);
                                if(xAdditionalRequest != null) {
                                    var addJob = new MiraRiaJob(priority, xAdditionalRequest);
                                    jobList.Add(addJob);
                                    addJob.SetRelatedJob(job);
                                }
                            }
                            continue; //Xm/Xam
                        }
                    }
                    //Xa
                    else if(singleRequest.IsXallSupport()) {
                        // These are the group's nodes from masterNodes, sorted by NodeType. The
                        // grouped request is used only when the group's target count equals either
                        // the count of all these nodes or the count of the non-TX ones, and the
                        // first sorted node is TX.
                        var list = masterNodes.Where(node => node.GroupNumber == g.Key).OrderBy(node => node.Type);

                        var countall = list.Count();
                        var countrtp = list.Where(node => node.Type != NodeType.TX).Count();
                        if((countall == g.Count()) || (countrtp == g.Count())) {
                            var masterNode = list.First();
                            if(masterNode.Type == NodeType.TX) {
                                MiraRiaRequest xRequest = CreateSingleRequest(masterNode, param);
                                MiraRiaRequest xAdditionalRequest = CreateAdditionalRequest(masterNode, param);
                                // Matching the count of all nodes selects the Xall target.
                                // Matching only the non-TX count selects Xrtp.
                                if(countall == g.Count()) {
                                    xRequest.SetXallTarget();
                                    if(xAdditionalRequest != null) {
                                        xAdditionalRequest.SetXallTarget();
                                    }
                                }
                                else {
                                    xRequest.SetXrtpTarget();
                                    if(xAdditionalRequest != null) {
                                        xAdditionalRequest.SetXrtpTarget();
                                    }
                                }
                                var job = new MiraRiaJob(priority, xRequest);
                                jobList.Add(job);
                                if(xAdditionalRequest != null) {
                                    var addJob = new MiraRiaJob(priority, xAdditionalRequest);
                                    addJob.SetRelatedJob(job);
                                    jobList.Add(addJob);
                                }
                                continue; //Xa
                            }
                        }
                    }
                }
                // Fallback path: one job per node, ordered by NodeType descending.
                foreach(var node in targetNodes.Where(node => node.GroupNumber == g.Key).OrderByDescending(node => node.Type)) {
                    AddIndivisualRequestToQueue(node, priority);
                }
            }

            // This runs after building and overwrites the RunTime of every job in the list,
            // including jobs left from earlier calls.
            if(runTime != DateTime.MinValue) {
                foreach(var job in jobList) {
                    job.RunTime = runTime;
                }
            }

            return jobList.ToArray();
        }

        protected void AddIndivisualRequestToQueue(NodeInfo node, int priority) {
            MiraRiaRequest request = CreateSingleRequest(node, param);
            MiraRiaRequest a_request = CreateAdditionalRequest(node, param);

            // The priority is offset by node type. With priority 10, a TX node's job gets 14 and
            // its companion 15, a BR node's job gets 12 and 13, and other nodes get 10 and 11.
            int optionPriority = priority;
            switch(node.Type) {
                case NodeType.TX:
                    optionPriority += 4;
                    break;
                case NodeType.BR:
                    optionPriority += 2;
                    break;
            }
            MiraRiaJob job = new MiraRiaJob(optionPriority, request);
            jobList.Add(job);
            if(a_request != null) {
                MiraRiaJob aJob = new MiraRiaJob(optionPriority + 1, a_request);
                aJob.SetRelatedJob(job);
                jobList.Add(aJob);
            }
        }
    }
}
