/*
 * Describes one configuration variable read from a CSV table: its hexadecimal id, its label, its
 * value type, the node models it applies to, its access permissions, and a range object that
 * validates values. CreateConfigItemArrFromCsvr builds one item per data record by calling
 * ParseConfigRecord. That method picks the value type and range class from the type field and, for
 * strings and enums, from the id. After a successful parse the properties only read the stored
 * state, and ValidateValue and ValueToString defer to or inspect the range chosen there.
 */
namespace TelleVex
{
    using System;

    public class ConfigItem
    {
        protected uint varId;
        protected string label;
        protected ConfigItemValueType valueType;
        protected ConfigTargetModels targetModel;
        protected ConfigItemPermission permission;
        protected ConfigItemRange range;

        public uint VarId
        {
            get { return varId; }
        
        }
        public string Label
        {
            get { return label; }
        }
        
        public ConfigItemValueType Type
        {
            get { return valueType; }
        }

        public ConfigTargetModels TargetModel
        {
            get { return targetModel; }
        }

        public ConfigItemPermission Permission
        {
            get { return permission; }
        }

        public ConfigItemRange Range
        {
            get { return range; }
        }


        /// <summary>
        /// Leaves every field at its default, range included, until ParseConfigRecord succeeds.
        /// ValidateValue calls through range, so it needs a parsed item.
        /// </summary>
        public ConfigItem()
        {
        }
        /// <summary>
        /// Tests the model flags set from field 3. StaticEntry, or any other node type without a
        /// case here, is never applicable.
        /// </summary>
        public bool IsApplicableModel(NodeType nodeType)
        {
            switch (nodeType)
            {
                case NodeType.TX:
                    if ((targetModel & ConfigTargetModels.TX) != 0) return true;
                    return false;
                case NodeType.RX:
                    if ((targetModel & ConfigTargetModels.RX) != 0) return true;
                    return false;
                case NodeType.BR:
                    if ((targetModel & ConfigTargetModels.BR) != 0) return true;
                    return false;
            }
            return false;
        }
        /// <summary>
        /// Fields: 0 hex id, 1 label, 2 type, 3 models (T/R/B), 4 permissions (R/W/I/T), 5 bulk
        /// (R/W), 6 and on range data. Every type but IPV4 reads strs[6] and strs[7], so it needs 8
        /// fields; an ENUM with fewer items than its count still throws IndexOutOfRangeException.
        /// </summary>
        public bool ParseConfigRecord(string[] strs)
        {
            if (strs.Length < 6) return false;
            if (strs.Length < 8 && strs[2] != "IPV4" && strs[2] != "IPAD") return false;
            // Field 0 is plain hex: "01A0" gives 416. On this or any later false return, the
            // fields already written stay written.
            if (uint.TryParse(strs[0], System.Globalization.NumberStyles.HexNumber, null, out this.varId) == false) return false;
            this.label = strs[1];

            ConfigEnumItemRange enumRange;
           
            // The type is checked before the models and permissions are parsed, so an unknown type
            // returns false with varId and label already set.
            switch (strs[2])
            {
                case "STR":
                    // Within STR, the id decides the range class: WEP key ids first, then
                    // host-name ids, then numeric-string ids, and plain ASCII otherwise. A WEP key
                    // reads only field 7, but the length check above still requires 8 fields.
                    if (ConfigWepkeyItemRange.IsWepkeyVarId(this.varId))
                    {
                        this.valueType = ConfigItemValueType.WepKey;
                        this.range = new ConfigWepkeyItemRange(strs[7]);
                        break;
                    }
                    if (ConfigHostnameStringItemRange.IsHostnameVarId(this.varId)) {
						valueType = ConfigItemValueType.String;
                        range = new ConfigHostnameStringItemRange(strs[6], strs[7]);
                    } else
                    if (ConfigNumbersStringItemRange.IsNumverStrVarId(this.varId))
					{
                        valueType = ConfigItemValueType.String;
                        range = new ConfigNumbersStringItemRange(strs[6], strs[7]);
                    }
                    else
                    {
                        this.valueType = ConfigItemValueType.String;
                        this.range = new ConfigAsciiStringItemRange(strs[6], strs[7]);
                    }
                    break;
                case "IPV4":
                case "IPAD":
                    this.valueType = ConfigItemValueType.Ipv4;
                    this.range = new ConfigIpv4ItemRange();
                    break;
                case "INT":
                    this.valueType = ConfigItemValueType.Integer;
                    this.range = new ConfigIntegerItemRange(strs[6], strs[7]);

                    break;
               case "ENUM":
                    // The two video-mode table ids get the video-mode range class, each with its
                    // own value type; every other id gets the plain enum range.
                    if (this.varId == (uint)VarIdMap.VIDEO_MODE_TABLE)
                    {
                        enumRange = new ConfigVideoModeEnumItemRange(strs[6]);
                        this.valueType = ConfigItemValueType.VideoModeEnum;
                    }
                    else if (this.varId == (uint)VarIdMap.VIDEO_MODE_XR_TABLE)
                    {
                        enumRange = new ConfigVideoModeEnumItemRange(strs[6]);
                        this.valueType = ConfigItemValueType.VideoModeEnumX5;
                    }
                    else
                    {
                        enumRange = new ConfigEnumItemRange(strs[6]);
                        this.valueType = ConfigItemValueType.Enum;
                    }
                    // Item names follow field 7 in order, one per index. With an ItemCount of 3
                    // they come from fields 7, 8 and 9, so such a record needs 10 fields.
                    for (int i = 0; i < enumRange.ItemCount; i++)
                    {
                        enumRange.AddItem(strs[7 + i]);
                    }
                    this.range = enumRange;
                    break;
                 case "DWORD":
                    this.valueType = ConfigItemValueType.DwordHex;
                    this.range = new ConfigDwordHexItemRange(strs[6], strs[7]);
                    break;
                default:
                    return false;
            }

            // Letters may appear anywhere and in any order: "RT" and "TR" both give TX and RX. An
            // empty field sets no model, and IsApplicableModel is then false for every node type.
            this.targetModel = (ConfigTargetModels)0;
            if (strs[3].IndexOf('T') >= 0) this.targetModel |= ConfigTargetModels.TX;
            if (strs[3].IndexOf('R') >= 0) this.targetModel |= ConfigTargetModels.RX;
            if (strs[3].IndexOf('B') >= 0) this.targetModel |= ConfigTargetModels.BR;

            // The same letter means different things in different columns: 'T' is TX in field 3
            // but Table in field 4. Field 5's R and W add only the bulk flags.
            this.permission = 0;
            if (strs[4].IndexOf('R') >= 0) this.permission |= ConfigItemPermission.Read;
            if (strs[4].IndexOf('W') >= 0) this.permission |= ConfigItemPermission.Write;
            if (strs[4].IndexOf('I') >= 0) this.permission |= ConfigItemPermission.Index;
            if (strs[4].IndexOf('T') >= 0) this.permission |= ConfigItemPermission.Table;
            if (strs[5].IndexOf('R') >= 0) this.permission |= ConfigItemPermission.BulkRead;
            if (strs[5].IndexOf('W') >= 0) this.permission |= ConfigItemPermission.BulkWrite;


            return true;
        }
        public bool ValidateValue(string s)
        {
            return this.range.Validate(s);
        }

        /// <summary>
        /// The id is printed as at least four zero-padded hex digits: 0x1A shows as [001A].
        /// </summary>
        public override string ToString()
        {
            return string.Format("[{0:X4}] {1} / T={2} / M={3} / P={4}", this.varId, this.label, this.valueType.ToString(), this.targetModel.ToString(), this.permission.ToString());
        }

        /// <summary>
        /// For enum types the stored value is an item index: "2" with items A, B, C gives "C". A
        /// non-numeric value, an out-of-range index or a null item falls through and returns value
        /// unchanged. WEP keys lose every \x marker, so "\x41\x42" becomes "4142". Every other type
        /// returns value as it is.
        /// </summary>
        public string ValueToString(string value)
        {
            switch (this.valueType)
            {
                case ConfigItemValueType.EnumRadioButton:
                case ConfigItemValueType.VideoModeEnumX5:
                case ConfigItemValueType.VideoModeEnum:
                case ConfigItemValueType.Enum:
                    ConfigEnumItemRange er = this.range as ConfigEnumItemRange;
                    int num;
                    if (Int32.TryParse(value, out num) && er != null)
                    {
                        string[] itemStrings = er.ItemList;
                        if (itemStrings != null && num >= 0 && itemStrings.Length > num)
                        {
                            string itemStr = itemStrings[num];
                            if (itemStr != null)
                            {
                                return itemStr;
                            }
                        }
                    }
                    break;
                case ConfigItemValueType.WepKey:
                    return value.Replace("\\x", "");
               
            }
            return value;
        }
        /// <summary>
        /// Record 0 is skipped as a header, so item i comes from record i + 1. A rejected record
        /// leaves null in its slot instead of shortening the array, which keeps each item's index
        /// tied to its record. Fewer than two records return null, not an empty array.
        /// </summary>
        public static ConfigItem[] CreateConfigItemArrFromCsvr(CsvReader csv)
        {
            if (csv.Records.Count < 2) return null;
            ConfigItem[] arr = new ConfigItem[csv.Records.Count -1];
            for (int i = 0; i < csv.Records.Count - 1; i++)
            {
                arr[i] = new ConfigItem();
                if (arr[i].ParseConfigRecord(csv.Records[i + 1]) == false) arr[i] = null;
            }
            return arr;

        }

    } /* END of ConfigItem */

}
