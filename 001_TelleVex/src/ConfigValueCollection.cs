/*
 * Holds configuration values keyed by VarId, each pairing a ConfigItem definition with the value
 * first read and the value being edited. Values can be grouped under a parent VarId, and checking
 * works on whole groups. The collection validates, exports and reverts values; its validate,
 * export and count operations skip the VarId 0 entry that the constructor inserts.
 */
using System;
using System.Linq;
using System.Collections.ObjectModel;

namespace TelleVex
{
	public class ConfigValue
	{
		public uint VarId;
		public ConfigItem Config;
		public bool IsCategorised;
		public bool IsChecked;
		public string OriginalValue;
		public string ActualValue;
		public uint ParentVarId;
		public ConfigValue(UInt32 varId, ConfigItem config, string value)
		{
			VarId = varId;
			Config = config;
			OriginalValue = value;
			ActualValue = value;
			IsCategorised = false;
			IsChecked = false;
			ParentVarId = 0;
		}
		public bool ValidateActualValue()
		{
			return Config.ValidateValue(ActualValue);
		}
		public bool IsChanged()
		{
			return (!(OriginalValue.Equals(ActualValue)));
		}
		/// <summary>
		/// A ParentVarId of 0 means the value has no parent and stands for its own group.
		/// </summary>
		public uint GetParentOrMyVarId()
		{
			UInt32 parentVarId = ParentVarId;
			if (parentVarId == 0)
			{
				parentVarId = VarId;
			}
			return parentVarId;
		}
	}
	public class ConfigValueCollection : KeyedCollection<UInt32, ConfigValue>
	{
		public ConfigValueCollection()
		{
			// Reserves key 0 with an empty placeholder; adding another value with VarId 0 throws
			// because keys must be unique.
			this.Add(new ConfigValue(0, new ConfigItem(), ""));
		}

		protected override UInt32 GetKeyForItem(ConfigValue item)
		{
			return item.VarId;
		}

		public int ValidateValues(bool isCheckedItemsOnly)
		{
			int nInvalid = 0;
			foreach (ConfigValue cfg in this)
			{
				if (cfg.VarId != 0)
				{
					if ((!isCheckedItemsOnly) || (cfg.IsChecked))
					{
						if (!(cfg.ValidateActualValue()))
						{
							nInvalid++;
						}
					}
				}
			}
			return nInvalid;
		}
		public string ExportValueList(bool isCheckedItemsOnly)
		{
			string s = "";
			foreach (ConfigValue cfg in this)
			{
				if (cfg.VarId != 0)
				{
					if ((!isCheckedItemsOnly) || (cfg.IsChecked))
					{
						// Only values whose permission includes the Write or Index flag are
						// exported.
						if ((cfg.Config.Permission & (ConfigItemPermission.Write | ConfigItemPermission.Index)) != 0)
						{
							// VarId is written as at least four uppercase hex digits, so VarId
							// 0x12 with value 5 gives "0012=5" followed by CRLF.
							var l = String.Format("{0:X4}={1}\r\n", cfg.VarId, cfg.ActualValue);
							s += l;
						}
					}
				}
			}
			return s;
		}

		public int GetCheckedItemCount()
		{
			return (this.Where(val => ((val.IsChecked) && (val.VarId != 0))).Count());
		}

		public void RevertOriginalValue()
		{
			foreach (var val in this)
			{
				if (val.IsChanged())
				{
					val.ActualValue = val.OriginalValue;
				}
			}
		}

		public void SetCheckFamily(UInt32 varId, bool check)
		{
			if (!(Contains(varId)))
			{
				return;
			}
			var cfg = this[varId];
			var parentVarId = cfg.ParentVarId;
			if (parentVarId == 0)
			{
				parentVarId = varId;
			}
			// Checking any member sets the same state on the parent and on every value that names
			// that parent.
			foreach (var val in this.Where(val => ((val.VarId == parentVarId) || (val.ParentVarId == parentVarId))))
			{
				val.IsChecked = check;
			}
		}
		public bool GetCheckFamily(UInt32 varId)
		{
			if (!(Contains(varId)))
			{
				return false;
			}
			var parentVarId = this[varId].ParentVarId;
			if (parentVarId == 0)
			{
				parentVarId = varId;
			}
			// The group state is read from the parent entry, not from the value asked about.
			return this[parentVarId].IsChecked;
		}
	}
}
