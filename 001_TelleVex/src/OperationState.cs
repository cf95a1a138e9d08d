/*
 * Plain numbered states: Ready, then direct, remote and remote-client groups that each step
 * through Active, AsyncQuery and AsyncWaiting.
 */
namespace TelleVex
{
    /// <summary>
    /// 通信処理の状態
    /// </summary>
    public enum OperationState : int
    {
        Ready = 0,
        DirectAccessActive = 1,
        DirectAsyncQuery = 2,
        DirectAsyncWaiting = 3,
        RemoteAccessActive = 4,
        RemoteAsyncQuery = 5,
        RemoteAsyncWaiting = 6,
        RemoteClientActive = 7,
        RemoteClientAsyncQuery = 8,
        RemoteClientAsyncWaiting = 9,
    }
}
