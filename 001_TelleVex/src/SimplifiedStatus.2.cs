/*
 * Simplified status ids are grouped by tens: 0–6 for playing or sending, 10–12 for online or input
 * ready, 20–27 for error conditions, 30–31 for maintenance or OSD, 40–41 for restart or update,
 * and 50 for offline. SimplifiedStatusCategory numbers six coarse categories from 0 to 5.
 */
namespace TelleVex
{
    /// <summary>
    /// 簡略化のStatus Id
    /// </summary>
    public enum SimplifiedStatusId
    {
        Running = 0,
        RxVdsVideoPlaying = 1,
        RxStbVideoPlaying = 2,
        RxVdsAudioPlaying = 3,
        RxStbAudioPlaying = 4,
        TxVideoSending = 5,
        TxAudioSending = 6,
        Online = 10,
        TxVideoInputReady = 11,
        TxAudioInputReady = 12,
        TxNoVideoInput = 20,
        TxWrongVideoSignal = 21,
        RxVdsAudioBuffering = 22,
        RxVdsVideoBuffering = 23,
        RxMonitorNotConnected = 24,
        RxMonitorIdentifyError = 25,
        RxNoSignalInput = 26,
        RxNotSupportResolution = 27,
        TxMaintenanceMode = 30,
        RxOsdActive = 31,
        Restarting = 40,
        FirmwareUpdating = 41,
        Offline = 50,
    }

    /// <summary>
    /// 簡略化ステータスのカテゴリ
    /// </summary>
    public enum SimplifiedStatusCategory
    {
        Running = 0,
        Standby = 1,
        Error = 2,
        Maintenance = 3,
        Restarting = 4,
        Offline = 5,
    }
}
