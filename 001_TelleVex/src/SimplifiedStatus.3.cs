/*
 * Reduces a NodeInfo to one display status. Offline, firmware updating and restarting are checked
 * in that order, and only then is the audio/video status mapped one to one. The result can be
 * turned into a localized string through a resource name built from the enum name, or grouped into
 * a category by the numeric range of its value.
 */
using System;
using System.Text;

namespace TelleVex
{
	public class SimplifiedStatus
	{
		public static SimplifiedStatusId FromNodeInfo(NodeInfo ni)
		{
			if (!ni.Routing.IsOnline)
			{
				return SimplifiedStatusId.Offline;
			}
			// Firmware updating takes priority over restarting when both status bits are set.
			if ((ni.Status & NodeStatus.FirmwareUpdating) != 0) { return SimplifiedStatusId.FirmwareUpdating; }
			if ((ni.Status & NodeStatus.Restarting) != 0) { return SimplifiedStatusId.Restarting; }
			switch (ni.GetAvStatusId())
			{
				case AvStatusId.StandBy: return SimplifiedStatusId.Online;
				case AvStatusId.TxMaintenanceMode: return SimplifiedStatusId.TxMaintenanceMode;
                case AvStatusId.TxWrongVideoSignal: return SimplifiedStatusId.TxWrongVideoSignal;
				case AvStatusId.TxNoVideoInput: return SimplifiedStatusId.TxNoVideoInput;
				case AvStatusId.TxVideoInputReady: return SimplifiedStatusId.TxVideoInputReady;
				case AvStatusId.TxVideoSending: return SimplifiedStatusId.TxVideoSending;
				case AvStatusId.TxAudioInputReady: return SimplifiedStatusId.TxAudioInputReady;
				case AvStatusId.TxAudioSending: return SimplifiedStatusId.TxAudioSending;
				case AvStatusId.RxStbVideoPlaying: return SimplifiedStatusId.RxStbVideoPlaying;
				case AvStatusId.RxStbAudioPlaying: return SimplifiedStatusId.RxStbAudioPlaying;
				case AvStatusId.RxVdsVideoPlaying: return SimplifiedStatusId.RxVdsVideoPlaying;
				case AvStatusId.RxVdsAudioPlaying: return SimplifiedStatusId.RxVdsAudioPlaying;
				case AvStatusId.RxVdsVideoBuffering: return SimplifiedStatusId.RxVdsVideoBuffering;
				case AvStatusId.RxVdsAudioBuffering: return SimplifiedStatusId.RxVdsAudioBuffering;
				case AvStatusId.RxOsdActive: return SimplifiedStatusId.RxOsdActive;
				case AvStatusId.RxMonitorNotConnected: return SimplifiedStatusId.RxMonitorNotConnected;
				case AvStatusId.RxMonitorIdentifyError: return SimplifiedStatusId.RxMonitorIdentifyError;
				case AvStatusId.RxNoSignalInput: return SimplifiedStatusId.RxNoSignalInput;
				case AvStatusId.RxNotSupportResolution: return SimplifiedStatusId.RxNotSupportResolution;
				// Any AV status without a case here throws, so a new AvStatusId value cannot be
				// shown until it is mapped.
				default: throw new NotImplementedException(string.Format("{0} is not impremented", ni.GetAvStatusId()));
			}
		}

		public static string ToString(NodeInfo ni)
		{
			return ToString(FromNodeInfo(ni));
		}

		public static string ToString(SimplifiedStatusId sid)
		{
			// The resource key is 'Status_' plus the enum member name, for example
			// 'Status_Offline'; ResourceManager returns null when no such resource exists.
			return TelleVex.Properties.Resources.ResourceManager.GetString("Status_" + sid.ToString());
		}

		public static SimplifiedStatusCategory GetCategory(NodeInfo ni)
		{
			return GetCategory(FromNodeInfo(ni));
		}

		public static SimplifiedStatusCategory GetCategory(SimplifiedStatusId sid)
		{
			// Categories are bands of ten: 0–9 running, 10–19 standby, 20–29 error, 30–39
			// maintenance, 40–49 restarting, and 50 or more offline. An id of 23, for example, is
			// Error.
			int i = (int)sid;
			if (i < 10) { return SimplifiedStatusCategory.Running; }
			if (i < 20) { return SimplifiedStatusCategory.Standby; }
			if (i < 30) { return SimplifiedStatusCategory.Error; }
			if (i < 40) { return SimplifiedStatusCategory.Maintenance; }
			if (i < 50) { return SimplifiedStatusCategory.Restarting; }
			return SimplifiedStatusCategory.Offline;
		}
	}
}
