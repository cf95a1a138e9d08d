namespace TelleVex
{
    /// <summary>
    /// AudioStatus用プロパティデータ
    /// </summary>
    [System.Flags]
    public enum AudioStatusBitmap : uint
    {
        /// <summary>
        /// 音声入力が検出された場合にセットされる
        /// </summary>
        InputDetected = 0x00000001,

        /// <summary>
        /// 音声出力中にセットされる
        /// </summary>
        Output = 0x00000002,
    }
}
