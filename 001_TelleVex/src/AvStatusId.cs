namespace TelleVex
{
    /// <summary>
    /// AvStatusは以下の内訳で、x5はIPCのMcRcvLoader内
    ///     送受信処理状態・・・TX：全モデル、RX：STB Mode以外のモデル
    ///     TX/RX/STB STB Mode 処理状態・・・TX：全モデル、RX：STB Modeのモデル
    ///     RTP・VDS処理状態・・・RX：全モデル。MCかUC で分割されている。
    /// のなかでValueが重複しないように独自処理をしていた。
    /// 今回はx5の実装
    /// </summary>
    public enum AvStatusId
    {
        // TX系 Status Code
        StandBy = 0,
        /// <summary>
        /// TX codes use 101–108 and RX codes use 201–211, so codes from different status sources
        /// never share a value. StandBy 0 is shared by both sides.
        /// </summary>
        TxMaintenanceMode = 101,
        TxWrongVideoSignal = 102,
        TxNoVideoInput = 104,
        TxVideoInputReady = 105,
        TxVideoSending = 106,
        TxAudioInputReady = 107,
        TxAudioSending = 108,

        // RX系 Status Code
        RxStbVideoPlaying = 201, //STBモードのみ
        RxStbAudioPlaying = 202,
        //MC,UC状態
        RxVdsVideoPlaying = 203,
        RxVdsAudioPlaying = 204,
        RxVdsVideoBuffering = 205,
        RxVdsAudioBuffering = 206,
        RxOsdActive = 207,
        RxMonitorNotConnected = 208,
        RxMonitorIdentifyError = 209,
        RxNoSignalInput = 210, //入力信号設定
        RxNotSupportResolution = 211, //入力信号設定
    }
}
