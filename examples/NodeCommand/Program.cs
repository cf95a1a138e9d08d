// Example: finds a node with TelleVex's listener and NodeInfoCollection, runs one command on it
// as a job on SxsScheduler, and prints the result the request class parsed.
//   NodeCommand.exe NODE[,NODE...] COMMAND [ARGUMENT...]
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using TelleVex;
using TelleVex.MiraRia;
using TelleVex.Scheduler;
using TelleVex.Utilities;

namespace NodeCommand
{
    /// <summary>
    /// Main finds each node named on the command line. Run then builds one request per node, queues
    /// the requests on the shared scheduler and waits for them through RunJobs, and Print writes
    /// what each request parsed. nodes and scheduler are shared by all of these and by the event
    /// handlers Main installs.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Printed alone when fewer than two arguments are given, and appended to the error for an
        /// unknown command.
        /// </summary>
        const string Usage =
@"usage: NodeCommand.exe NODE[,NODE...] COMMAND [ARGUMENT...]
  NODE: the node's IP address, MAC address or host name; several nodes run one command as a group.
  COMMAND:
    GetNodeStatus | GetLatestNodeStatus | GetConfigList | GetConfigData
    SetConfigData KEY=VALUE...      SetHostname NAME
    RestartSystem | FactoryDefault | BasicAuthorization | SetSystemTime | SetTimeInfoPacket
    VideoControl StartAutoAdjust|StartMaintenanceMode|StopMaintenanceMode
    LedControl PATTERN              CECControl ViewOn|Standby
    AvControl VideoCaptureAdjust|VideoSaveFrame|AudioSaveFrame|UploadStartupImage FILE|UploadStandbyImage FILE
    StbControl ReloadSchedule|Stop|Pause|Resume|NextContents|NextFrame|Seek POSITION|PlayFile FILE|Custom TEXT
    DeleteNode                      SetNodeSource SOURCE-MAC
    GetFileList [PATH]              GetStorageInfo [PATH]          GetFileHash PATH [LOCAL-FILE]
    ReadFile PATH LOCAL-FILE [START END]      ReadAllFile PATH LOCAL-FILE
    WriteFile LOCAL-FILE PATH [START END]     WriteAllFile LOCAL-FILE PATH
    DeleteFile PATH...              MoveFile PATH NEW-PATH...      CreateDirectory PATH...
    UploadFile SystemFirmware|ImageStartup|ImageNoSignal|ImageMaintenance LOCAL-FILE
    UploadFirmware LOCAL-FILE       CommitFirmware                 BeginTransferContents | EndTransferContents";

        /// <summary>
        /// Filled by the listener's packets and by the masters' node lists; Find searches it, and
        /// the group job builder is given it.
        /// </summary>
        static NodeInfoCollection nodes = new NodeInfoCollection();
        static SxsScheduler scheduler = new SxsScheduler();

        /// <summary>
        /// Exit codes are 0 when every job completed; 1 when listening fails, a node is not found
        /// or a job fails; and 2 for a usage or argument error.
        /// </summary>
        public static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine(Usage);
                return 2;
            }
            InformationPacketListener listener;
            var listening = InformationPacketListenerFactory.CreateStartedListener(out listener);
            if (listening != InformationPacketListenerResult.OK)
            {
                Console.Error.WriteLine("cannot listen for nodes: " + listening);
                return 1;
            }
            // Every information packet a node announces updates or adds its entry, which is how
            // Find sees direct nodes come online.
            listener.informationPacketReceiveEvent += (s, e) => nodes.UpdateItem(e.InformationPacketData);
            // Masters list the nodes known only through them.
            nodes.NodeInfoAddedEvent += (s, e) =>
            {
                // Only direct TX nodes are asked. Each GetNodeList job's callback adds the nodes
                // it lists to the same collection, so relayed nodes show up only after their
                // master's job has run.
                foreach (var master in e.Nodes.Where(n => n.Type == NodeType.TX && n.Routing.IsDirectNode))
                {
                    var list = new GetNodeList(master);
                    list.UpdateNodeInformationEvent += nodes.GetNodeList_Callback;
                    scheduler.AddNewJob(new MiraRiaJob(1, list));
                }
            };
            // Started before the search so the masters' GetNodeList jobs run while Find waits;
            // otherwise relayed nodes could never be found.
            scheduler.StartProcess(2);
            try
            {
                // ToArray runs Find for every name in turn, even after one fails, and each can
                // wait up to 15 seconds. A missing node has already printed its own error, so only
                // the exit code is left to give.
                var targets = args[0].Split(',').Select(Find).ToArray();
                if (targets.Contains(null)) return 1;
                return Run(targets, args[1], args.Skip(2).ToArray());
            }
            catch (Exception e) when (e is ArgumentException || e is InvalidOperationException || e is FormatException)
            {
                // What the request classes report for an argument they refuse.
                Console.Error.WriteLine("{0}: {1}", args[1], e.Message);
                return 2;
            }
            finally
            {
                listener.StopListen();
                scheduler.StopProcess(true);   // a job still running would stop the runtime from ending
            }
        }

        /// <summary>Waits for the node to be announced, or listed by its master.</summary>
        static NodeInfo Find(string name)
        {
            // Polls 75 times, 200 ms apart, about 15 seconds in all, because nodes appear only as
            // packets and node lists arrive.
            for (int waited = 0; waited < 15000; waited += 200)
            {
                // Matches an online node by its IP address text, its exact host name, or its MAC
                // address with or without separators, ignoring case for the MAC. The null check
                // guards only the IP comparison, and ToArray searches a copy while the handlers
                // keep updating the collection.
                var node = nodes.ToArray().FirstOrDefault(n => n.Routing.IsOnline &&
                    (n.IpAddress != null && n.IpAddress.ToString() == name || n.HostName == name
                    || n.MacAddr.ToString().Equals(name, StringComparison.OrdinalIgnoreCase)
                    || n.MacAddr.ToStringWithoutSeparator().Equals(name, StringComparison.OrdinalIgnoreCase)));
                if (node != null)
                {
                    // A relayed node also shows the host name of the master it is reached through.
                    Console.WriteLine("node {0} {1} {2} {3}{4}", node.Model, node.HostName, node.MacAddr, node.IpAddress,
                        node.Routing.IsDirectNode ? "" : " (through " + node.Routing.ParentNode.HostName + ")");
                    return node;
                }
                Thread.Sleep(200);
            }
            Console.Error.WriteLine("node {0} not found", name);
            return null;
        }

        /// <summary>The request for one node, from the command line.</summary>
        static MiraRiaRequest CreateRequest(NodeInfo node, string command, string[] a)
        {
            // Argument problems surface as ArgumentException or FormatException, which Main turns
            // into exit code 2. For a group this runs once per node, so a bad argument fails on
            // the first node.
            switch (command)
            {
                case "GetNodeStatus": return new GetNodeStatus(node);
                case "GetLatestNodeStatus": return new GetLatestNodeStatus(node);
                case "GetConfigList": return new GetConfigList(node);
                case "GetConfigData": return new GetConfigData(node);
                case "SetConfigData": return SetConfigData(node, a);
                case "SetHostname": return new SetHostname(node, Required(a, 0, "NAME"));
                case "RestartSystem": return new RestartSystem(node);
                case "FactoryDefault": return new FactoryDefault(node);
                case "BasicAuthorization": return new BasicAuthorization(node);
                case "SetSystemTime": return new SetSystemTime(node);
                case "SetTimeInfoPacket": return new SetTimeInfoPacket(node);
                case "VideoControl": return new VideoControl(node, Parse<VideoControlSubcommand>(Required(a, 0, "SUBCOMMAND")));
                case "LedControl": return new LedControl(node, uint.Parse(Required(a, 0, "PATTERN")));
                case "CECControl": return new CECControl(node, Parse<CECControl.Subcommand>(Required(a, 0, "SUBCOMMAND")));
                case "AvControl":
                    var sub = Parse<AvControl.Subcommand>(Required(a, 0, "SUBCOMMAND"));
                    // The optional second argument is the FILE that the upload subcommands take.
                    return a.Length > 1 ? new AvControl(node, sub, a[1]) : new AvControl(node, sub);
                case "StbControl":
                    // Every word after COMMAND, joined by spaces, becomes CustomCommand:
                    // StbControl Seek 120 gives "120", and a command without an argument gets an
                    // empty string.
                    return new StbControl(node, Parse<StbControl.Commands>(Required(a, 0, "COMMAND"))) { CustomCommand = string.Join(" ", a.Skip(1)) };
                case "DeleteNode": return new DeleteNode(node);
                case "SetNodeSource": return new SetNodeSource(node, new MacAddress(Required(a, 0, "SOURCE-MAC")));
                case "GetFileList":
                    var list = new GetFileList(node);
                    if (a.Length > 0) list.SetPathName(a[0]);
                    return list;
                case "GetStorageInfo":
                    var storage = new GetStorageInfo(node);
                    if (a.Length > 0) storage.SetTargetPath(a[0]);
                    return storage;
                case "GetFileHash": return new GetFileHash(node, Required(a, 0, "PATH"));
                // Required(a, 1, ...) is evaluated first, so a[0] exists by the time it is read.
                // The constructor takes the local file before the node's path, the reverse of the
                // command-line order.
                case "ReadFile": return Ranged(new ReadFile(node, Required(a, 1, "LOCAL-FILE"), a[0]), a);
                case "ReadAllFile": return new ReadAllFile(node, Required(a, 1, "LOCAL-FILE"), a[0]);
                case "WriteFile":
                    // The library reads the range from the local file until it has it all.
                    if (a.Length > 3 && long.Parse(a[3]) > new System.IO.FileInfo(a[0]).Length) throw new ArgumentException("the range ends past the end of " + a[0]);
                    return Ranged(new WriteFile(node, Required(a, 0, "LOCAL-FILE"), Required(a, 1, "PATH")), a);
                case "WriteAllFile": return new WriteAllFile(node, Required(a, 0, "LOCAL-FILE"), Required(a, 1, "PATH"));
                case "DeleteFile": return Paths(new DeleteFile(node), r => r.Files, a);
                case "MoveFile":
                    // The paths go into Files flat, each PATH followed by its NEW-PATH, so
                    // MoveFile a b c d gives the list a, b, c, d.
                    if (a.Length == 0 || a.Length % 2 != 0) throw new ArgumentException("PATH NEW-PATH pairs expected");
                    return Paths(new MoveFile(node), r => r.Files, a);
                case "CreateDirectory": return Paths(new CreateDirectory(node), r => r.Directories, a);
                case "UploadFile": return new UploadFile(node, Parse<UploadFileType>(Required(a, 0, "TYPE")), Required(a, 1, "LOCAL-FILE"));
                case "UploadFirmware":
                    var firmware = new FirmwareBinaryParser();
                    // The image is checked and its model and version printed before the request
                    // exists; a false from LoadFile ends with exit code 2.
                    if (!firmware.LoadFile(Required(a, 0, "LOCAL-FILE"))) throw new ArgumentException(a[0] + " is not a firmware image");
                    Console.WriteLine("firmware {0} {1}", firmware.ModelName, firmware.VersionString);
                    return new UploadFirmware(node, a[0]);
                case "CommitFirmware": return new CommitFirmware(node);
                case "BeginTransferContents": return new BeginTransferContents(node);
                case "EndTransferContents": return new EndTransferContents(node);
                default: throw new ArgumentException("unknown command\n" + Usage);
            }
        }

        /// <summary>
        /// The selector picks which list of the request to fill, and the generic type hands the
        /// caller back the concrete request it built.
        /// </summary>
        static T Paths<T>(T request, Func<T, List<string>> list, string[] paths) where T : MiraRiaRequest
        {
            list(request).AddRange(paths);
            return request;
        }

        /// <summary>START END, when given, select the bytes from START up to, not including, END.</summary>
        static MiraRiaRequest Ranged(MiraRiaDataTransferRequest request, string[] a)
        {
            // START and END follow the two file arguments, so a.Length > 2 means START is present,
            // and END is then required. For example, ReadFile /p out 100 200 selects 100 bytes,
            // offsets 100 through 199.
            if (a.Length > 2) request.SetTransferRange(long.Parse(a[2]), long.Parse(Required(a, 3, "END")));
            return request;
        }

        static string Required(string[] a, int i, string name)
        {
            // The index i counts from zero within the arguments after COMMAND, so Required(a, 1,
            // ...) needs at least two of them.
            if (a.Length <= i) throw new ArgumentException(name + " missing");
            return a[i];
        }

        static T Parse<T>(string value)
        {
            // Enum.Parse would also accept a number or a comma-separated list of names; checking
            // against GetNames first allows only one exact, case-sensitive name.
            if (!Enum.GetNames(typeof(T)).Contains(value))
                throw new ArgumentException(string.Format("{0} is not one of {1}", value, string.Join(", ", Enum.GetNames(typeof(T)))));
            return (T)Enum.Parse(typeof(T), value);
        }

        /// <summary>Checks each KEY=VALUE against the node's configuration list before sending it.</summary>
        static MiraRiaRequest SetConfigData(NodeInfo node, string[] values)
        {
            // Fetches the node's list with its own job and waits for it, so for a group this
            // happens once per node before any SetConfigData is queued. A failed fetch throws and
            // ends with exit code 2.
            var list = new GetConfigList(node);
            if (RunJobs(new MiraRiaJob[] { new MiraRiaJob(5, list) }) == false) throw new InvalidOperationException("no configuration list");
            foreach (var v in values)
            {
                int eq = v.IndexOf('=');
                uint id = 0;
                // KEY is read as hexadecimal and matched against VarId, so 0403=name looks up
                // VarId 0x403. A line without '=', or one starting with it, gives a null item and
                // is refused.
                var item = eq > 0 && uint.TryParse(v.Substring(0, eq), System.Globalization.NumberStyles.HexNumber, null, out id)
                    ? list.Items.FirstOrDefault(i => i != null && i.VarId == id) : null;
                if (item == null) throw new ArgumentException(v + ": no such setting");
                var choices = item.Range as ConfigEnumItemRange;
                // The error for an enumerated setting lists each choice as its index followed by
                // its label in parentheses; other ranges print their own ToString.
                if (!item.ValidateValue(v.Substring(eq + 1)))
                    throw new ArgumentException(string.Format("{0}: {1} takes {2}", v, item.Label, choices == null ? item.Range.ToString()
                        : "one of " + string.Join(", ", choices.ItemList.Select((label, i) => i + " (" + label + ")"))));
            }
            var request = new SetConfigData(node);
            request.SetConfigDataString(string.Join("", values.Select(v => v + "\r\n")));
            return request;
        }

        /// <summary>A caller's group job builder: one request of the command for each node.</summary>
        class CommandJobBuilder : GroupJobBuilder
        {
            private readonly string command;
            private readonly string[] arguments;

            public CommandJobBuilder(NodeInfoCollection nodes, string command, string[] arguments) : base(nodes)
            {
                this.command = command;
                this.arguments = arguments;
            }

            /// <summary>
            /// Ignores the extra object and builds each node's request from the same command line,
            /// so argument errors are thrown while BuildJobList runs, still inside Main's try.
            /// </summary>
            protected override MiraRiaRequest CreateSingleRequest(NodeInfo node, object o)
            {
                return CreateRequest(node, command, arguments);
            }
        }

        static int Run(NodeInfo[] targets, string command, string[] arguments)
        {
            // Print reads the local-file names from this field after the jobs finish.
            Program.arguments = arguments;
            MiraRiaJob[] jobs;
            if (targets.Length == 1)
            {
                var request = CreateRequest(targets[0], command, arguments);
                var transfer = request as MiraRiaDataTransferRequest;
                // A transfer reports its progress, which keeps its job from counting as failing.
                jobs = new MiraRiaJob[] { transfer != null ? (MiraRiaJob)new MiraRiaDataTransferJob(5, transfer) : new MiraRiaAdaptiveAsyncJob(5, request) };
            }
            else
            {
                jobs = new CommandJobBuilder(nodes, command, arguments).BuildJobList(targets, 5);
            }
            // Completion events can arrive on scheduler threads, hence the lock; Print later looks
            // up each job's code here.
            var results = new Dictionary<SxsJob, MiraRiaResultCode>();
            foreach (var job in jobs)
            {
                job.OnJobProgressUpdateEvent += (s, e) => Console.WriteLine("  ... " + e.Message);
                job.OnJobCompleteEvent += (s, e) => { lock (results) results[e.Job] = e.ResultCode; };
            }
            // Blocks until every job has completed, failed, failed authorization or been
            // cancelled.
            bool ok = RunJobs(jobs);
            foreach (var job in jobs)
            {
                // Results are printed only after all jobs have ended, so they follow the progress
                // lines. Disposable requests are released only after Print has read them.
                Print(job.Request, results[job]);
                var disposable = job.Request as IDisposable;
                if (disposable != null) disposable.Dispose();
            }
            return ok ? 0 : 1;
        }

        /// <summary>Queues the jobs and waits until each has completed or failed.</summary>
        static bool RunJobs(MiraRiaJob[] jobs)
        {
            // One count per job, signalled once when the job reaches a final state; with no jobs
            // the count starts at zero and Wait returns at once.
            var done = new CountdownEvent(jobs.Length);
            bool ok = true;
            EventHandler<MirariaSchedulerEventArgs> watch = (s, e) =>
            {
                // The shared scheduler also reports the masters' GetNodeList jobs and any other
                // batch, and those must not touch this count.
                if (!jobs.Contains(e.Job)) return;
                switch (e.Code)
                {
                    case MirariaSchedulerEventCode.Complete: done.Signal(); break;
                    case MirariaSchedulerEventCode.Failed:
                    case MirariaSchedulerEventCode.AuthFailed:
                    case MirariaSchedulerEventCode.Canceled: ok = false; done.Signal(); break;
                    case MirariaSchedulerEventCode.RetryQueued:
                        Console.WriteLine("  ... {0}: {1}, retrying", e.Job, MiraRiaRequest.ConvertMiraRiaResultMessage(e.MiraRiaCode));
                        break;
                }
            };
            // Subscribed before queueing, so no state change of these jobs can be missed.
            scheduler.OnJobStateChangeEvent += watch;
            foreach (var job in jobs) job.RetryLimit = 0;
            scheduler.AddNewJobRange(jobs);
            done.Wait();
            // Removed so that later calls, such as the configuration lookups, don't pile up
            // handlers on the shared scheduler.
            scheduler.OnJobStateChangeEvent -= watch;
            return ok;
        }

        /// <summary>The command line's arguments, which name the local files.</summary>
        static string[] arguments;

        /// <summary>The result as the request class parsed it.</summary>
        static void Print(MiraRiaRequest request, MiraRiaResultCode result)
        {
            // Shows the code as its number and as the library's message text; MResults holds one
            // result per node of a group request.
            Console.WriteLine("{0}: {1} {2}", request.GetCommandDescription(), (int)result, MiraRiaRequest.ConvertMiraRiaResultMessage(result));
            if (request.MResults != null)
            {
                foreach (var r in request.MResults) Console.WriteLine("  {0}: {1} {2}", r.MacAddr, (int)r.ResultCode, r.ResultString);
            }
            var status = request as GetNodeStatus;
            if (status != null && status.NodeStatus != null)
            {
                foreach (var section in status.NodeStatus.Sections)
                {
                    Console.WriteLine("[{0}]", section.Key);
                    foreach (var key in section.Value) Console.WriteLine("  {0} = {1}", key.Key, key.Value);
                }
            }
            var files = request as GetFileList;
            if (files != null)
            {
                foreach (var f in files.Files) Console.WriteLine("  {0}  {1}", f, f.Hash);
            }
            var storage = request as GetStorageInfo;
            // Printed only when a mount path came back.
            if (storage != null && storage.MountPath.Length > 0)
            {
                Console.WriteLine("  {0}: {1} of {2} blocks of {3} bytes free, {4} of {5} inodes free", storage.MountPath,
                    storage.AvailableBlocks, storage.FileSystemBlocks, storage.BlockSize, storage.FreeInodeCount, storage.InodeCount);
            }
            var hash = request as GetFileHash;
            if (hash != null && hash.HashString != null)
            {
                Console.WriteLine("  SHA-1 {0}", hash.HashString);
                // Here arguments is [PATH, LOCAL-FILE]. The local file's SHA-1 comes from the same
                // utility and is compared as text.
                if (arguments.Length > 1)
                    Console.WriteLine("  {0} {1}", arguments[1], Sha1hashUtil.CalcLocalFileHash(arguments[1]) == hash.HashString ? "has the same hash" : "differs");
            }
            if ((request is ReadFile || request is ReadAllFile) && request.ResultCode == MiraRiaResultCode.OK)
            {
                // ReadFile's local name is the second command-line argument, while ReadAllFile
                // reports its own. The size is read back from the file that was written.
                var local = request is ReadFile ? arguments[1] : ((ReadAllFile)request).GetLocalFilename();
                Console.WriteLine("  {0}: {1} bytes", local, new System.IO.FileInfo(local).Length);
            }
            var list = request as GetConfigList;
            if (list != null && list.Items != null)
            {
                foreach (var item in list.Items.Where(i => i != null)) Console.WriteLine("  {0}  range: {1}", item, item.Range);
            }
            if (request is GetConfigData && request.ResultCode == MiraRiaResultCode.OK)
            {
                // A second GetConfigList job supplies the labels; when it yields no items, the raw
                // keys and values are printed.
                var items = new GetConfigList(request.Node);
                RunJobs(new MiraRiaJob[] { new MiraRiaJob(5, items) });
                // KEY=VALUE lines after the result code, read as an INI file's lines outside any section.
                var values = new IniReader();
                values.LoadString(request.RawResultString, true);
                foreach (var value in values.Sections["default"])
                {
                    // X4 gives four uppercase hex digits, so VarId 0x403 matches the key 0403 but
                    // not a lowercase key.
                    var item = items.Items == null ? null : items.Items.FirstOrDefault(i => i != null && i.VarId.ToString("X4") == value.Key);
                    Console.WriteLine("  {0} = {1}", item != null ? item.Label : value.Key, item != null ? item.ValueToString(value.Value) : value.Value);
                }
            }
        }
    }
}
