/*
 * Reduces a node's routing, status bits and AV status to one user-facing status id. That id is
 * then mapped to display text through a resource key, or to a broad category through its numeric
 * range. The NodeInfo overloads only run FromNodeInfo first and pass its result on.
 */
using System;
using System.Text;
using System.Resources;


namespace TelleVex
{
	/// <summary>
	/// ユーザ向け情報表示用。NodeInfoから変換して利用する。
	/// </summary>
	public class SimplifiedStatus
	{
		/// <summary>
		/// 状態をNodeInfoから計算して返します。
		/// </summary>
		/// <param name="ni">対象情報</param>
		/// <returns>状態表示用ID</returns>
		public static SimplifiedStatusId FromNodeInfo(NodeInfo ni)
		{
			// The checks run in order of precedence: an offline node is Offline even while its
			// firmware is updating, and a firmware update outranks a restart.
			if (!ni.Routing.IsOnline)
			{
				return SimplifiedStatusId.Offline;
			}
			if((ni.Status & NodeStatus.FirmwareUpdating)!=0)
			{
				return SimplifiedStatusId.FirmwareUpdating;
			}
			if((ni.Status & NodeStatus.Restarting) != 0)
			{
				return SimplifiedStatusId.Restarting;
			}
			// Each AV status listed maps to the id of the same name. Any other value throws
			// NotImplementedException, which also escapes from ToString and GetCategory for that
			// node.
			switch(ni.GetAvStatusId())
			{
				case AvStatusId.StandBy:
					return SimplifiedStatusId.Online;
				case AvStatusId.TxMaintenanceMode:
					return SimplifiedStatusId.TxMaintenanceMode;
				case AvStatusId.TxWrongVideoSignal:
					return SimplifiedStatusId.TxWrongVideoSignal;
				case AvStatusId.TxNoVideoInput:
					return SimplifiedStatusId.TxNoVideoInput;
				case AvStatusId.TxVideoInputReady:
					return SimplifiedStatusId.TxVideoInputReady;
				case AvStatusId.TxVideoSending:
					return SimplifiedStatusId.TxVideoSending;
				case AvStatusId.TxAudioInputReady:
					return SimplifiedStatusId.TxAudioInputReady;
				case AvStatusId.TxAudioSending:
					return SimplifiedStatusId.TxAudioSending;
				case AvStatusId.RxStbVideoPlaying:
					return SimplifiedStatusId.RxStbVideoPlaying;
				case AvStatusId.RxStbAudioPlaying:
					return SimplifiedStatusId.RxStbAudioPlaying;
				case AvStatusId.RxVdsVideoPlaying:
					return SimplifiedStatusId.RxVdsVideoPlaying;
				case AvStatusId.RxVdsAudioPlaying:
					return SimplifiedStatusId.RxVdsAudioPlaying;
				case AvStatusId.RxVdsVideoBuffering:
					return SimplifiedStatusId.RxVdsVideoBuffering;
				case AvStatusId.RxVdsAudioBuffering:
					return SimplifiedStatusId.RxVdsAudioBuffering;
				case AvStatusId.RxOsdActive:
					return SimplifiedStatusId.RxOsdActive;
				case AvStatusId.RxMonitorNotConnected:
					return SimplifiedStatusId.RxMonitorNotConnected;
				case AvStatusId.RxMonitorIdentifyError:
					return SimplifiedStatusId.RxMonitorIdentifyError;
				case AvStatusId.RxNoSignalInput:
					return SimplifiedStatusId.RxNoSignalInput;
				case AvStatusId.RxNotSupportResolution:
					return SimplifiedStatusId.RxNotSupportResolution;
				default:
					throw new NotImplementedException(string.Format("{0} is not impremented",ni.GetAvStatusId()));
			}
		}

		/// <summary>
		/// 表示文字列に変換します。
		/// </summary>
		/// <param name="ni">ノード情報</param>
		/// <returns>status表示文字列</returns>
		public static string ToString(NodeInfo ni)
		{
			return ToString(FromNodeInfo(ni));
		}

		/// <summary>
		///IDから表示文字列に変換します。
		/// </summary>
		public static string ToString(SimplifiedStatusId sid)
		{
			// The key is the enum name with a Status_ prefix, so Online looks up Status_Online.
			// ResourceManager.GetString returns null when no such resource exists.
			return Properties.Resources.ResourceManager.GetString("Status_" + sid.ToString() );
		}
		/// <summary>
		/// 大分類を返します。
		/// </summary>
		public static SimplifiedStatusCategory GetCategory(NodeInfo ni)
		{
			return GetCategory(FromNodeInfo(ni));
		}
		/// <summary>
		/// 大分類を返します。
		/// </summary>
		public static SimplifiedStatusCategory GetCategory(SimplifiedStatusId sid)
		{
			// Ids fall into bands of ten: 0-9 Running, 10-19 Standby, 20-29 Error, 30-39
			// Maintenance, 40-49 Restarting, and anything from 50 up Offline. Id 25 therefore
			// gives Error, and a negative id gives Running.
			int id = (int)sid;
			if(id < 10) {
				return SimplifiedStatusCategory.Running;
			}
			if (id < 20) {
				return SimplifiedStatusCategory.Standby;
			}
			if (id < 30) {
				return SimplifiedStatusCategory.Error;
			}
			if (id < 40) {
				return SimplifiedStatusCategory.Maintenance;
			}
			if (id < 50) {
				return SimplifiedStatusCategory.Restarting;
			}
			return SimplifiedStatusCategory.Offline;
		}


	}
}
