/*
 * Requests a node list as CSV over HTTP GET and turns each data row into a NodeInfo. The array
 * goes to UpdateNodeInformationEvent subscribers, along with flags naming the columns present and
 * the queried node as parent. Record 1 is the header, data rows start at record 2, and record 0 is
 * not read. For X-5R or X-5T units on firmware 1.1.0, an "STB Feat" column name is inserted into
 * the header before parsing. A load failure or too few records still raises the event, with an
 * empty array.
 */
using TelleVex.Properties;
using System;
using System.Threading.Tasks;
using System.Linq;

namespace TelleVex.MiraRia
{
    /// <summary>
    /// A null array becomes an empty one with flags 0, so handlers can use NodeInfoArr without a
    /// null check.
    /// </summary>
    public class UpdateNodeInformationEventArgs : EventArgs
    {
        public NodeInfo[] NodeInfoArr;
        public NodeInfoRecordFlags RecordFlags;
        /// <summary>
        /// The node the list was requested from; OnUpdateNodeInformation passes Node here.
        /// </summary>
        public NodeInfo ParentNodeInfo;

        public UpdateNodeInformationEventArgs(NodeInfo[] nodeInfoArr, NodeInfoRecordFlags recordFlags,
            NodeInfo parentNodeInfo)
        {
            if (nodeInfoArr == null)
            {
                NodeInfoArr = new NodeInfo[0];
                RecordFlags = 0;
            }
            else
            {
                NodeInfoArr = nodeInfoArr;
                RecordFlags = recordFlags;
            }

            ParentNodeInfo = parentNodeInfo;
        }
    };

    public class GetNodeList : MiraRiaRequest
    {
        /// <summary>
        /// Raised with the parsed rows after a good response, and with an empty array from
        /// AfterRequestError.
        /// </summary>
        public event EventHandler<UpdateNodeInformationEventArgs> UpdateNodeInformationEvent;

        public GetNodeList(NodeInfo ni) : base(ni, MiraRiaCommand.GetNodeList)
        {
        }

        public override MiraRiaResultCode Request()
        {
            if (!BuildRequestObject()) return resultCode;

            return HttpGetRequest();
        }

        /// <summary>
        /// Returns true only when the model cell is exactly "X-5R" or "X-5T" and the firmware cell
        /// is exactly "1.1.0". Values are examined only when the header and the row differ in
        /// length. When the lengths match, the method returns false without reading any cells.
        /// </summary>
        private bool IsX5v110(string[] indexRecord, string[] dataRecord)
        {
            bool bIsX5 = false;
            bool bIsV110 = false;
            if (indexRecord.Count() != dataRecord.Count())
            {
                for (int i = 0; i < indexRecord.Count(); i++)
                {
                    switch (indexRecord[i])
                    {
                        case "Model Name":
                            if (String.Compare(dataRecord[i], "X-5R") == 0 ||
                                String.Compare(dataRecord[i], "X-5T") == 0) bIsX5 = true;
                            break;
                        case "F/W Version":
                            if (String.Compare(dataRecord[i], "1.1.0") == 0) bIsV110 = true;
                            break;
                    }
                }
            }

            return bIsX5 && bIsV110;
        }

        protected override bool AfterReceiveResult()
        {
            CsvReader Csr = new CsvReader();
            // Fewer than three records means no data row exists, since record 0 is unused and
            // record 1 is the header. That case is handled like a request error.
            if (!Csr.LoadString(rawResultString) || Csr.Records.Count < 3)
            {
                return AfterRequestError();
            }

            string[] IndexRecord = Csr.Records[1];
            // There is one slot per data row, so five records give three nodes.
            NodeInfo[] NodeInfoArr = new NodeInfo[Csr.Records.Count - 2];

            // Only the first data row is tested, and the decision applies to every row.
            if (IsX5v110(IndexRecord, Csr.Records[2]))
            {
                // If the header already has "STB Feat", no second copy is inserted.
                if (!IndexRecord.Contains("STB Feat"))
                {
                    // The new header is one name longer, with "STB Feat" placed right after "RPC
                    // Version" and later names shifted one place right. For example, Model Name,
                    // RPC Version, Uptime becomes Model Name, RPC Version, STB Feat, Uptime. If
                    // "RPC Version" is absent, the last slot stays null, and null matches no
                    // parser case.
                    string[] tIndexRecord = new string[IndexRecord.Length + 1];

                    int j = 0;
                    for (int i = 0; i < IndexRecord.Length; i++)
                    {
                        tIndexRecord[j] = IndexRecord[i];
                        if (String.Compare(IndexRecord[i], "RPC Version") == 0)
                        {
                            j++;
                            tIndexRecord[j] = "STB Feat";
                        }

                        j++;
                    }

                    IndexRecord = tIndexRecord;
                }
            }

            // Each iteration writes only its own slot, i - 2, and only reads the shared header, so
            // no locking is used. Row order is kept by the index.
            Parallel.For(2, Csr.Records.Count, (i) =>
            {
                NodeInfoArr[i - 2] = ParseTextRecord(IndexRecord, Csr.Records[i]);
            });

            if (NodeInfoArr.Count() > 0)
            {
                // Flags come from the header alone, so they describe every row alike.
                NodeInfoRecordFlags RecordFlags = ParseTextIndex(IndexRecord);
                OnUpdateNodeInformation(NodeInfoArr, RecordFlags);
            }

            return true;
        }

        /// <summary>
        /// Errors are reported to subscribers as an empty node list. Returning true treats the
        /// error as handled.
        /// </summary>
        protected override bool AfterRequestError()
        {
            OnUpdateNodeInformation(null, 0);
            return true;
        }

        /// <summary>
        /// Sets one flag for each recognised header name; unknown names add nothing. "Status" sets
        /// both Status and VideoStatus because ParseTextRecord fills both from that column.
        /// "NodeStatus" and "VideoStatus" set one flag each.
        /// </summary>
        protected NodeInfoRecordFlags ParseTextIndex(string[] IndexRecord)
        {
            NodeInfoRecordFlags Flags = 0;
            for (int i = 0; i < IndexRecord.Count(); i++)
            {
                switch (IndexRecord[i])
                {
                    case "Node Type":
                        Flags |= NodeInfoRecordFlags.Type;
                        break;
                    case "Model Name":
                        Flags |= NodeInfoRecordFlags.Model;
                        break;
                    case "MAC Address":
                        Flags |= NodeInfoRecordFlags.MacAddr;
                        break;
                    case "IP Address":
                        Flags |= NodeInfoRecordFlags.IpAddress;
                        break;
                    case "Host Name":
                        Flags |= NodeInfoRecordFlags.HostName;
                        break;
                    case "Service":
                        Flags |= NodeInfoRecordFlags.Services;
                        break;
                    case "Group Number":
                        Flags |= NodeInfoRecordFlags.GroupNumber;
                        break;
                    case "F/W Version":
                        Flags |= NodeInfoRecordFlags.FirmwareVersion;
                        break;
                    case "FPGA Version":
                        Flags |= NodeInfoRecordFlags.FpgaVersion;
                        break;
                    case "Status":
                        Flags |= NodeInfoRecordFlags.Status | NodeInfoRecordFlags.VideoStatus;
                        break;
                    case "NodeStatus":
                        Flags |= NodeInfoRecordFlags.Status;
                        break;
                    case "RSSI":
                        Flags |= NodeInfoRecordFlags.Rssi;
                        break;
                    case "Resolution":
                        Flags |= NodeInfoRecordFlags.Resolution;
                        break;
                    case "FPS":
                        Flags |= NodeInfoRecordFlags.FrameRate;
                        break;
                    case "VideoStatus":
                        Flags |= NodeInfoRecordFlags.VideoStatus;
                        break;
                    case "AudioStatus":
                        Flags |= NodeInfoRecordFlags.AudioStatus;
                        break;
                    case "RPC Version":
                        Flags |= NodeInfoRecordFlags.MiraRiaVersion;
                        break;
                    case "Uptime":
                        Flags |= NodeInfoRecordFlags.Uptime;
                        break;
                    case "STB Feat":
                        Flags |= NodeInfoRecordFlags.StbFeature;
                        break;
                }
            }

            return Flags;
        }

        /// <summary>
        /// Walks the header by position and reads the cell at the same position in the row. Unknown
        /// names are ignored. A cell that fails to parse leaves its field as the new NodeInfo holds
        /// it. Most numeric cells are hexadecimal; FPS and Uptime are decimal.
        /// </summary>
        protected NodeInfo ParseTextRecord(string[] IndexRecord, string[] DataRecord)
        {
            uint tempNum;
            NodeInfo NewNodeInfo = new NodeInfo();

            for (int i = 0; i < IndexRecord.Count(); i++)
            {
                switch (IndexRecord[i])
                {
                    case "Node Type":
                        switch (DataRecord[i])
                        {
                            case "TX": NewNodeInfo.Type = NodeType.TX; break;
                            case "RX": NewNodeInfo.Type = NodeType.RX; break;
                            case "BR": NewNodeInfo.Type = NodeType.BR; break;
                            case "BX": NewNodeInfo.Type = NodeType.BX; break;
                            case "AG": NewNodeInfo.Type = NodeType.Agent; break;
                            // Any text besides the five known codes gives NodeType.Unknown.
                            default: NewNodeInfo.Type = NodeType.Unknown; break;
                        }

                        break;
                    case "Model Name":
                        NewNodeInfo.Model = DataRecord[i];
                        break;
                    case "MAC Address":
                        NewNodeInfo.MacAddr = new MacAddress(DataRecord[i]);
                        break;
                    case "IP Address":
                        IPAddressV4 tempIpAddr;
                        if (!IPAddressV4.TryParse(DataRecord[i], out tempIpAddr)) break;
                        NewNodeInfo.IpAddress = tempIpAddr;
                        break;
                    case "Host Name":
                        NewNodeInfo.HostName = DataRecord[i];
                        break;
                    case "Service":
                        // Services are cleared first, then set by letter anywhere in the cell.
                        // "VD" gives Video and Data, and an empty cell gives none.
                        NewNodeInfo.Services = 0;
                        if (DataRecord[i].IndexOf('V') >= 0) NewNodeInfo.Services |= ServiceBitmap.Video;
                        if (DataRecord[i].IndexOf('A') >= 0) NewNodeInfo.Services |= ServiceBitmap.Audio;
                        if (DataRecord[i].IndexOf('D') >= 0) NewNodeInfo.Services |= ServiceBitmap.Data;
                        break;
                    case "Group Number":
                        // Group Number is parsed as hex, so "1F" gives 31.
                        if (!uint.TryParse(DataRecord[i], System.Globalization.NumberStyles.HexNumber, null,
                            out tempNum))
                            break;
                        NewNodeInfo.GroupNumber = tempNum;
                        break;
                    case "F/W Version":
                        NewNodeInfo.FirmwareVersion = DataRecord[i];
                        break;
                    case "FPGA Version":
                        if (!uint.TryParse(DataRecord[i], System.Globalization.NumberStyles.HexNumber, null,
                            out tempNum))
                            break;
                        NewNodeInfo.FpgaVersion = tempNum;
                        break;
                    case "RPC Version":
                        NewNodeInfo.MiraRiaVersion = MirariaVersionConverter.FromString(DataRecord[i]);
                        break;
                    // The conversion reads NewNodeInfo.Type, so the result depends on "Node Type"
                    // appearing before "Status" in the header. This column sets both VideoStatus
                    // and Status. A later "NodeStatus" or "VideoStatus" column overwrites them,
                    // because the last write wins.
                    case "Status":
                        if (!uint.TryParse(DataRecord[i], System.Globalization.NumberStyles.HexNumber, null,
                            out tempNum))
                            break;
                        NodeStatus3G _NodeStatus3G = new NodeStatus3G();
                        _NodeStatus3G.NodeType4G = NewNodeInfo.Type;
                        _NodeStatus3G.ConvertNodeStatus3Gsub((NodeStatus3Gsubcode) tempNum);
                        NewNodeInfo.VideoStatus = _NodeStatus3G.VideoStatus4G;
                        NewNodeInfo.Status = _NodeStatus3G.NodeStatus4G;
                        break;
                    case "RSSI":
                        NewNodeInfo.Rssi = new RssiInformation(DataRecord[i]);
                        break;
                    case "NodeStatus":
                        if (!uint.TryParse(DataRecord[i], System.Globalization.NumberStyles.HexNumber, null,
                            out tempNum))
                            break;
                        NewNodeInfo.Status = (NodeStatus) tempNum;
                        break;
                    case "Resolution":
                        if (!uint.TryParse(DataRecord[i], System.Globalization.NumberStyles.HexNumber, null,
                            out tempNum))
                            break;
                        NewNodeInfo.Resolution = new ResolutionInfo(tempNum);
                        break;
                    case "FPS":
                        int tempInt;
                        // FPS is decimal, unlike the hex status columns.
                        if (!int.TryParse(DataRecord[i], out tempInt)) break;
                        NewNodeInfo.FrameRate = tempInt;
                        break;
                    case "VideoStatus":
                        if (!uint.TryParse(DataRecord[i], System.Globalization.NumberStyles.HexNumber, null,
                            out tempNum))
                            break;
                        NewNodeInfo.VideoStatus = (VideoStatusBitmap) tempNum;
                        break;
                    case "AudioStatus":
                        if (!uint.TryParse(DataRecord[i], System.Globalization.NumberStyles.HexNumber, null,
                            out tempNum))
                            break;
                        NewNodeInfo.AudioStatus = (AudioStatusBitmap) tempNum;
                        break;
                    case "Uptime":
                        if (!uint.TryParse(DataRecord[i], out tempNum)) break;
                        // Clearing the top bit keeps the int cast non-negative. For example,
                        // 4294967295 becomes 2147483647 seconds.
                        NewNodeInfo.Uptime = new TimeSpan(0, 0, (int) (tempNum & Int32.MaxValue));
                        break;
                    case "STB Feat":
                        if (!uint.TryParse(DataRecord[i], System.Globalization.NumberStyles.HexNumber, null,
                            out tempNum))
                            break;
                        NewNodeInfo.StbFeature = (StbFeatureFlags) tempNum;
                        break;
                }
            }

            // Resolution is never left null, even when the header has no Resolution column.
            if (NewNodeInfo.Resolution == null) NewNodeInfo.Resolution = new ResolutionInfo();

            return NewNodeInfo;
        }

        /// <summary>
        /// The delegate is copied first so that a handler removed between the null check and the
        /// call cannot cause a null invocation.
        /// </summary>
        protected virtual void OnUpdateNodeInformation(NodeInfo[] nodeInfoArr, NodeInfoRecordFlags recordFlags)
        {
            EventHandler<UpdateNodeInformationEventArgs> tempEvent = UpdateNodeInformationEvent;
            if (tempEvent != null)
            {
                UpdateNodeInformationEventArgs e = new UpdateNodeInformationEventArgs(nodeInfoArr, recordFlags, Node);
                tempEvent(this, e);
            }
        }
        public override string GetCommandDescription()
        {
            return Properties.Resources.MirariaCmd_GetNodeList;
        }
    }
}
