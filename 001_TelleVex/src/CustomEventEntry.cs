/*
 * Three enumerations describe a custom event: the item it concerns, the comparison method (Over or
 * Under) and its severity level.
 */
namespace TelleVex
{
    /// <summary>
    /// カスタムイベント
    /// </summary>
    public enum CustomEventItem
    {
        Unknown = -1,
        Status = 0,
        RssiUp = 1,
        RssiDown = 2,

        VideoRecv = 3,
        VideoLost = 4,
        AudioRecv = 5,
        AudioLost = 6,
    }

    /// <summary>
    /// カスタムイベント
    /// </summary>
    public enum CustomEventMethod
    {
        Unknown = -1,
        Over    = 0,
        Under   = 1,
    }

    /// <summary>
    /// カスタムイベント
    /// </summary>
    public enum CustomEventLevel
    {
        /// <summary>
        /// Unknown is 0 here but -1 in the other two sets, so a default-initialized level reads as
        /// Unknown.
        /// </summary>
        Unknown = 0,
        Critical = 1,
        Error = 2,
        Warning = 3,
        Complete = 4,
        Information = 5,
        Debug = 10,
    }
}
