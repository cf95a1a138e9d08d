/*
 * Classifies MiraRiaResultCode values with three static switch tests. IsErrorCode treats
 * everything except OK, CompleteAsyncCmd, AcceptAsyncCmd and AsyncCmdInProgress as an error.
 * IsCompleteCode accepts only OK and CompleteAsyncCmd, and IsTemporaryError picks out busy,
 * timeout and connection-level failures.
 */
namespace TelleVex
{
    public class MiraRiaResultParser
    {
        public static bool IsErrorCode(MiraRiaResultCode code)
        {
            // Any code not named here takes the default branch and counts as an error, including
            // None, the HTTP success codes and values outside the enum.
            switch (code)
            {
                case MiraRiaResultCode.OK:
                case MiraRiaResultCode.AcceptAsyncCmd:
                case MiraRiaResultCode.CompleteAsyncCmd:
                case MiraRiaResultCode.AsyncCmdInProgress:
                    return false;
                default:
                    return true;
            }
        }

        public static bool IsCompleteCode(MiraRiaResultCode code)
        {
            switch (code)
            {
                case MiraRiaResultCode.OK:
                case MiraRiaResultCode.CompleteAsyncCmd:
                    return true;
                default:
                    return false;
            }

        }

        /// <summary>
        /// Every code listed here also falls into the default branch of IsErrorCode, so a temporary
        /// error is always an error too.
        /// </summary>
        public static bool IsTemporaryError(MiraRiaResultCode code)
        {
            switch (code)
            {
                case MiraRiaResultCode.NoRouteToHost:
                case MiraRiaResultCode.AsyncCmdBusy:
                case MiraRiaResultCode.CmdTempUnacceptable:
                case MiraRiaResultCode.AsyncResultTimeout:
                case MiraRiaResultCode.NameResolutionFailure:
                case MiraRiaResultCode.ConnectFailure:
                case MiraRiaResultCode.SendFailure:
                case MiraRiaResultCode.RequestCanceled:
                case MiraRiaResultCode.ConnectionClosed:
                case MiraRiaResultCode.Timeout:
                    return true;
                default:
                    return false;
            }
        }
    }
}
