/*
 * Tracks the loaded and edited value of each configuration variable, keyed by variable id. Each
 * ConfigValue pairs a ConfigItem, which validates values, with the value read from a file and the
 * value currently set on the form. The collection runs validation, change reverting and text
 * export across its entries. Items can be grouped under a parent variable id, and check marks are
 * set and read for the whole group through that parent. Key 0 holds a placeholder entry that
 * validation, export and counting skip.
 */
using System;
using System.Linq;

namespace TelleVex
{
   /// <summary>
   /// コンフィグ１項目データ
   /// TVF上の値表示に使用する
   /// </summary>
    public class ConfigValue
    {
		public UInt32 VarId;
		public ConfigItem Config;
		/// <summary>
		/// カテゴリ付きアイテムであるかどうか
		/// </summary>
		public bool IsCategorised;
		/// <summary>
		/// 状態確認要求时にチエックがついている項目であるどうか
		/// </summary>
		public bool IsChecked;
		/// <summary>
		/// 読み込んだファイルで指定されている値
		/// </summary>
		public string OriginalValue;
		/// <summary>
		/// フォーム上で設定されている最新の値
		/// </summary>
		public string ActualValue;
		/// <summary>
		/// アイテム内の階層構造を確認する場合に親を指定する
		/// </summary>
		public UInt32 ParentVarId;

		/// <summary>
		/// Both values start equal, so IsChanged is false until ActualValue is assigned;
		/// ParentVarId 0 means the item has no parent.
		/// </summary>
		public ConfigValue(UInt32 varId, ConfigItem config, string value)
        {
            this.VarId = varId;
            this.Config = config;
            this.OriginalValue = value;
            this.ActualValue = value;
            this.IsCategorised = false;
            this.IsChecked = false;
            this.ParentVarId = 0;
        }

		/// <summary>
		/// 現在値が値指定の要件を満たすかどうかをチェック
		/// </summary>
		/// <returns></returns>
		public bool ValidateActualValue()
		{
			return Config.ValidateValue(ActualValue);
		}

		/// <summary>
		/// 読み込み時の値から変更されているかどうか。
		/// </summary>
		/// <returns></returns>
		public bool IsChanged()
		{
			// Ordinal, case-sensitive comparison: "ON" and "on" count as a change.
			return !(OriginalValue.Equals(ActualValue));
		}

		/// <summary>
		/// 親VarIdを返す。親が0の場合はMy VarIdを返す。
		/// </summary>
		/// <returns></returns>
		public UInt32 GetParentOrMyVarId()
		{
			uint varid = ParentVarId;

			if (varid == 0)
			{
				varid = VarId;
			}

			return varid;
		}
    }

	/// <summary>
	/// ConfigValueのコレクション
	/// </summary>
	/// <remarks>
	/// 変数IDが0は不正値
	/// </remarks>
	public class ConfigValueCollection : System.Collections.ObjectModel.KeyedCollection<uint, ConfigValue>
	{

		public ConfigValueCollection()
		{
			// Placeholder at key 0. Its ConfigItem has no range, so loops must skip VarId 0 rather
			// than validate it. Adding another item with VarId 0 throws, because that key is
			// already taken.
			ConfigValue rec = new ConfigValue(0, new ConfigItem(), "");
			this.Add(rec);
		}


		/// <summary>
		/// keyとしてVarIdを返す
		/// </summary>
		/// <param name="item"></param>
		/// <returns></returns>
		protected override UInt32 GetKeyForItem(ConfigValue item)
		{
			return item.VarId;
		}

		/// <summary>
		/// 現在設定している値がすべて値の指定条件を満たすかどうか
		/// </summary>
		/// <param name="isCheckedItemsOnly">trueの場合はチェックが入っている項目のみを検査する</param>
		/// <returns>不正値の数</returns>
		public int ValidateValues(bool isCheckedItemsOnly)
		{
			int cnt = 0;

			foreach (ConfigValue item in this)
			{
				if (item.VarId == 0)
				{
					continue;
				}
				if (isCheckedItemsOnly && !item.IsChecked)
				{
					continue;
				}

				if (!item.ValidateActualValue())
				{
					cnt++;
				}
			}

			return cnt;
		}

		/// <summary>
		/// テキスト及びCSVファイルフォーマットで現在設定している値をテキストで取得する
		/// </summary>
		/// <param name="isCheckedItemsOnly">trueの場合はチェックが入っている項目のみを取得する</param>
		/// <returns></returns>
		public string ExportValueList(bool isCheckedItemsOnly)
		{
			string rslt = "";

			string s;
			foreach (ConfigValue item in this)
			{
				if (item.VarId == 0)
				{
					continue;
				}
				if (isCheckedItemsOnly && !item.IsChecked)
				{
					continue;
				}
				// Only writable or index items are exported, one line each: VarId 0x403 with value
				// "cam1" gives "0403=cam1" followed by CRLF.
				if ((item.Config.Permission & (ConfigItemPermission.Write | ConfigItemPermission.Index)) != 0)
				{
					s = string.Format(@"{0:X4}={1}" + "\r\n", item.VarId, item.ActualValue);
					rslt += s;
				}
			}
			return rslt;
		}

		/// <summary>
		/// チェックが入っている項目数を返す
		/// </summary>
		/// <returns></returns>
		public int GetCheckedItemCount()
		{
			var q = from val in this
					where val.IsChecked && val.VarId != 0
					select val;
			return q.Count();
		}

		/// <summary>
		/// 読み込んだ際（OriginalValue）の状態に戻す
		/// </summary>
		public void RevertOriginalValue()
		{
			foreach (ConfigValue item in this)
			{
				if (item.IsChanged())
				{
					item.ActualValue = item.OriginalValue;
				}
			}
		}

		/// <summary>
		/// フォーム上でチェックマークのカテゴリ内アイテムをチェックマークの在り方を変更する
		/// </summary>
		/// <param name="varId">Itemのキーワード：VarId</param>
		/// <param name="check"></param>
		public void SetCheckFamily(UInt32 varId, bool check)
		{
			if(!this.Contains(varId))
			{
				return;
			}

			// Example: an item with ParentVarId 0x5000 resolves to 0x5000, so the parent and every
			// item sharing that parent get the same check state.
			uint varid = this[varId].ParentVarId;

			if(varid == 0)
			{
				varid = varId;
			}

			var q = from val in this
					where (val.VarId == varid || val.ParentVarId == varid)
					select val;
			foreach (var item in q)
			{
				item.IsChecked = check;
			}
		}

		/// <summary>
		/// フォーム上でアイテムがチェックマークが入っているかどうか
		/// </summary>
		/// <param name="varId"></param>
		public bool GetCheckFamily(UInt32 varId)
		{
			if (!this.Contains(varId))
			{
				return false;
			}

			uint varid = this[varId].ParentVarId;

			if (varid == 0)
			{
				varid = varId;
			}

			// The group's state is the parent's flag, so the parent must be in the collection or
			// the indexer throws KeyNotFoundException.
			return this[varid].IsChecked;
		}
	}
}
