/*
 * Fetches a node list as CSV text and turns it into NodeInfo objects handed out through
 * UpdateNodeInformationEvent. AfterReceiveResult loads the raw reply with CsvReader, takes record
 * 1 as the column header and each later record as one node. It patches the header for X-5R/X-5T
 * firmware 1.1.0 replies, which carry an STB Feat value without a matching column name. It then
 * parses the rows in parallel with ParseTextRecord and builds the column flags with
 * ParseTextIndex. A load or size failure goes through AfterRequestError, which raises the same
 * event with an empty list.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
namespace TelleVex.MiraRia
{
    public class GetNodeList : MiraRiaRequest
    {
        public GetNodeList(NodeInfo ni)
            : base(ni, MiraRiaCommand.GetNodeList)
        {
        }
        public override MiraRiaResultCode Request()
        {
            // If building the request fails, the current resultCode is returned and no request is
            // sent.
            if (BuildRequestObject() == false)
            {
                return resultCode;
            }
            return HttpGetRequest();
        }
        /// <summary>
        /// v0.03 では、STB Feat カラムが存在しないが、 v0.02 と区別する必要がある。
        /// </summary>
        private bool IsX5v110(string[] indexRecord, string[] dataRecord)
        {
            bool is_model = false;
            bool is_ver = false;

            // A data row with as many fields as the header already lines up with its columns. Only
            // a count mismatch, for example 12 names against 13 values, can lead to true.
            if (indexRecord.Count() == dataRecord.Count()) { return false; };

            // Fields are read by header position, so the model and version values come from the
            // first data row being checked.
            for (int i = 0; i < indexRecord.Count(); i++)
            {
                switch (indexRecord[i])
                {
                    case "Model Name":
                        if ((String.Compare(dataRecord[i], "X-5R") == 0) ||
                            (String.Compare(dataRecord[i], "X-5T") == 0))
                        {
                            is_model = true;
                        }
                        break;
                    case "F/W Version":
                        if (String.Compare(dataRecord[i], "1.1.0") == 0)
                        {
                            is_ver = true;
                        }
                        break;
                    default:
                        break;
                }
            }
            // Both must hold: the model is exactly X-5R or X-5T and the firmware is exactly
            // "1.1.0". The comparisons are case-sensitive.
            return (is_model & is_ver);
        }
        protected override bool AfterReceiveResult()
        {
            String result = rawResultString;
            CsvReader csr = new CsvReader();
            if (csr.LoadString(result) == false)
            {
                return AfterRequestError();
            }
            // Fewer than three records means there is no node row after the header, and this is
            // handled like a failed request.
            if (csr.Records.Count < 3)
            {
                return AfterRequestError();
            }

            string[] IndexRecord;
            // Record 1 holds the column names and record 0 is not read here. Each record from
            // index 2 on describes one node, so the array has Records.Count - 2 slots.
            IndexRecord = csr.Records[1];
            NodeInfo[] nodeInfoArr = new NodeInfo[csr.Records.Count - 2];

            // v0.2 → v0.3 に変換するため、STB Featカラムを挿入する
            if (IsX5v110(IndexRecord, csr.Records[2]) &&
                !IndexRecord.Contains("STB Feat"))
            {
                // The header grows by one name placed right after "RPC Version", so it lines up
                // with the extra value in each data row. For example, [.., RPC Version, Uptime]
                // becomes [.., RPC Version, STB Feat, Uptime]. If no RPC Version column exists,
                // the last slot stays null and matches no column case.
                string[] NewIndexRecord = new string[IndexRecord.Length + 1];
                int j = 0;
                for (int i = 0; i < IndexRecord.Length; i++)
                {
                    NewIndexRecord[j] = IndexRecord[i];

                    if (String.Compare(IndexRecord[i], "RPC Version") == 0)
                    {
                        j++;
                        NewIndexRecord[j] = "STB Feat";
                    }
                    j++;
                }
                IndexRecord = NewIndexRecord;
            }

            // Each iteration builds its own NodeInfo and writes only slot i-2. The array therefore
            // keeps record order whatever order the parallel work finishes in.
            Parallel.For(2, csr.Records.Count, (i) =>
            {
                NodeInfo ni = ParseTextRecord(IndexRecord, csr.Records[i]);
                nodeInfoArr[i - 2] = ni;
            });
            if (nodeInfoArr.Count() > 0)
            {
                // The flags come from the header alone, once for all rows, and mark which NodeInfo
                // fields the columns fill.
                NodeInfoRecordFlags nodeInfoRecFlags = ParseTextIndex(IndexRecord);
                this.OnUpdateNodeInformation(nodeInfoArr, nodeInfoRecFlags);
            }

            return true;
        }
        protected override bool AfterRequestError()
        {
            // Errors are reported through the same event with a null array, which
            // UpdateNodeInformationEventArgs turns into an empty array with no flags.
            this.OnUpdateNodeInformation(null, 0);
            return true;
        }
        protected NodeInfoRecordFlags ParseTextIndex(String[] IndexRecord)
        {
            // Sets one flag for each recognised column name. Unknown names add nothing, and a
            // repeated name sets the same bit again.
            NodeInfoRecordFlags result = 0;
            for (int i = 0; i < IndexRecord.Count(); i++)
            {
                switch (IndexRecord[i])
                {
                    case "Node Type":
                        result |= NodeInfoRecordFlags.Type;
                        break;
                    case "Model Name":
                        result |= NodeInfoRecordFlags.Model;
                        break;
                    case "MAC Address":
                        result |= NodeInfoRecordFlags.MacAddr;
                        break;
                    case "IP Address":
                        result |= NodeInfoRecordFlags.IpAddress;
                        break;
                    case "Host Name":
                        result |= NodeInfoRecordFlags.HostName;
                        break;
                    case "Service":
                        result |= NodeInfoRecordFlags.Services;
                        break;
                    case "Group Number":
                        result |= NodeInfoRecordFlags.GroupNumber;
                        break;
                    case "F/W Version":
                        result |= NodeInfoRecordFlags.FirmwareVersion;
                        break;
                    case "FPGA Version":
                        result |= NodeInfoRecordFlags.FpgaVersion;
                        break;
                    case "Status":
                        // Status also sets VideoStatus because ParseTextRecord fills both the
                        // Status and VideoStatus fields from this one column.
                        result |= NodeInfoRecordFlags.Status;
                        result |= NodeInfoRecordFlags.VideoStatus;
                        break;
                    case "NodeStatus":
                        result |= NodeInfoRecordFlags.Status;
                        break;
                    case "RSSI":
                        result |= NodeInfoRecordFlags.Rssi;
                        break;
                    case "Resolution":
                        result |= NodeInfoRecordFlags.Resolution;
                        break;
                    case "FPS":
                        result |= NodeInfoRecordFlags.FrameRate;
                        break;
                    case "VideoStatus":
                        result |= NodeInfoRecordFlags.VideoStatus;
                        break;
                    case "AudioStatus":
                        result |= NodeInfoRecordFlags.AudioStatus;
                        break;
                    case "RPC Version":
                        result |= NodeInfoRecordFlags.MiraRiaVersion;
                        break;
                    case "Uptime":
                        result |= NodeInfoRecordFlags.Uptime;
                        break;
                    case "STB Feat":
                        result |= NodeInfoRecordFlags.StbFeature;
                        break;
                }
            }
            return result;
        }
        protected NodeInfo ParseTextRecord(String[] IndexRecord, String[] DataRecord)
        {
            uint value;
            // Each recognised column sets one NodeInfo field and unknown columns are ignored. A
            // value that fails to parse leaves the field as the new NodeInfo had it.
            NodeInfo ni = new NodeInfo();
            for (int i = 0; i < IndexRecord.Count(); i++)
            {
                switch (IndexRecord[i])
                {
                    case "Node Type":
                        // Unrecognised type codes map to NodeType.Unknown instead of failing.
                        switch (DataRecord[i])
                        {
                            case "TX":
                                ni.Type = NodeType.TX;
                                break;
                            case "RX":
                                ni.Type = NodeType.RX;
                                break;
                            case "BR":
                                ni.Type = NodeType.BR;
                                break;
                            case "BX":
                                ni.Type = NodeType.BX;
                                break;
                            case "AG":
                                ni.Type = NodeType.Agent;
                                break;
                            default:
                                ni.Type = NodeType.Unknown;
                                break;
                        }
                        break;
                    case "Model Name":
                        ni.Model = DataRecord[i];
                        break;
                    case "MAC Address":
                        ni.MacAddr = new MacAddress(DataRecord[i]);
                        break;
                    case "IP Address":
                        if (TelleVex.MiraRia.IPAddressV4.TryParse(DataRecord[i], out IPAddressV4 ip) == false) break;
                        ni.IpAddress = ip;
                        break;
                    case "Host Name":
                        ni.HostName = DataRecord[i];
                        break;
                    case "Service":
                        // Each letter is tested on its own, so order does not matter: "VA" and
                        // "AV" both give Video|Audio, and a string without V, A or D gives 0.
                        ni.Services = 0;
                        if (DataRecord[i].IndexOf('V') >= 0)
                        {
                            ni.Services |= ServiceBitmap.Video;
                        }
                        if (DataRecord[i].IndexOf('A') >= 0)
                        {
                            ni.Services |= ServiceBitmap.Audio;
                        }
                        if (DataRecord[i].IndexOf('D') >= 0)
                        {
                            ni.Services |= ServiceBitmap.Data;
                        }
                        break;
                    case "Group Number":
                        // Numeric columns other than FPS and Uptime are read as hexadecimal, so
                        // "1F" becomes 31.
                        if (uint.TryParse(DataRecord[i], NumberStyles.HexNumber, null, out value) == false) break;
                        ni.GroupNumber = value;
                        break;
                    case "F/W Version":
                        ni.FirmwareVersion = DataRecord[i];
                        break;
                    case "FPGA Version":
                        if (uint.TryParse(DataRecord[i], NumberStyles.HexNumber, null, out value) == false) break;
                        ni.FpgaVersion = value;
                        break;
                    case "RPC Version":
                        ni.MiraRiaVersion = MirariaVersionConverter.FromString(DataRecord[i]);
                        break;
                    case "Status":
                        {
                            if (uint.TryParse(DataRecord[i], NumberStyles.HexNumber, null, out value) == false) break;
                            // The legacy Status code is converted with the node type parsed so
                            // far. The Node Type column must therefore come before Status in the
                            // header; otherwise the conversion sees whatever Type the new NodeInfo
                            // starts with.
                            NodeStatus3G nodestat3g = new NodeStatus3G();
                            nodestat3g.NodeType4G = ni.Type;
                            nodestat3g.ConvertNodeStatus3Gsub((NodeStatus3Gsubcode)value);
                            ni.VideoStatus = nodestat3g.VideoStatus4G;
                            ni.Status = nodestat3g.NodeStatus4G;
                        }
                        break;
                    case "RSSI":
                        ni.Rssi = new RssiInformation(DataRecord[i]);
                        break;
                    case "NodeStatus":
                        if (uint.TryParse(DataRecord[i], NumberStyles.HexNumber, null, out value) == false) break;
                        ni.Status = (NodeStatus)value;
                        break;
                    case "Resolution":
                        if (uint.TryParse(DataRecord[i], NumberStyles.HexNumber, null, out value) == false) break;
                        ni.Resolution = new ResolutionInfo(value);
                        break;
                    case "FPS":
                        // FPS is parsed as a plain decimal integer.
                        if (int.TryParse(DataRecord[i], out int intValue) == false) break;
                        ni.FrameRate = intValue;
                        break;
                    case "VideoStatus":
                        if (uint.TryParse(DataRecord[i], NumberStyles.HexNumber, null, out value) == false) break;
                        ni.VideoStatus = (VideoStatusBitmap)value;
                        break;
                    case "AudioStatus":
                        if (uint.TryParse(DataRecord[i], NumberStyles.HexNumber, null, out value) == false) break;
                        ni.AudioStatus = (AudioStatusBitmap)value;
                        break;
                    case "Uptime":
                        // Uptime is decimal seconds.
                        if (uint.TryParse(DataRecord[i], out value) == false) break;
                        // Masking with int.MaxValue clears the sign bit after the cast, so a large
                        // value cannot give a negative span; 2147483649 becomes 1 second.
                        ni.Uptime = new TimeSpan(0, 0, (int)value & int.MaxValue);
                        break;
                    case "STB Feat":
                        if (uint.TryParse(DataRecord[i], NumberStyles.HexNumber, null, out value) == false) break;
                        ni.StbFeature = (StbFeatureFlags)value;
                        break;
                }
            }
            // Callers always get a non-null Resolution, even when the column is absent or its
            // value failed to parse.
            if (ni.Resolution == null)
            {
                ni.Resolution = new ResolutionInfo();
            }
            return ni;
        }
        public event EventHandler<UpdateNodeInformationEventArgs> UpdateNodeInformationEvent;
        protected virtual void OnUpdateNodeInformation(NodeInfo[] nodeInfoArr, NodeInfoRecordFlags recordFlags)
        {
            // Copying the delegate first means a handler removed between the null check and the
            // call cannot cause a call through null.
            EventHandler<UpdateNodeInformationEventArgs> handler = UpdateNodeInformationEvent;
            if (handler != null)
            {
                // Node, the node this request was sent to, is passed as the parent of every listed
                // node.
                UpdateNodeInformationEventArgs args = new UpdateNodeInformationEventArgs(nodeInfoArr, recordFlags, Node);
                handler(this, args);
            }
        }
        public override string GetCommandDescription()
        {
            return Properties.Resources.MirariaCmd_GetNodeList;
        }
    }
    public class UpdateNodeInformationEventArgs : EventArgs
    {
        public NodeInfo[] NodeInfoArr;
        public NodeInfoRecordFlags RecordFlags;
        public NodeInfo ParentNodeInfo;
        public UpdateNodeInformationEventArgs(NodeInfo[] nodeInfoArr, NodeInfoRecordFlags recordFlags, NodeInfo parentNodeInfo)
        {
            // A null array, as sent by the error path, becomes an empty array and the given flags
            // are dropped, so handlers never see a null NodeInfoArr.
            if (nodeInfoArr == null)
            {
                this.NodeInfoArr = new NodeInfo[0];
                this.RecordFlags = 0;
            }
            else
            {
                this.NodeInfoArr = nodeInfoArr;
                this.RecordFlags = recordFlags;
            }
            ParentNodeInfo = parentNodeInfo;
        }
    }
}
