/*
 * Routes a connection can take. Value 5 is unassigned, so RecvOnly is 6 and IpAddressOutOfRange is
 * 7.
 */
namespace TelleVex
{
    /// <summary>
    /// コネクションの経路情報
    /// </summary>
    public enum ConnectionRoute
    {
        None = 0,

        DirectIP = 1,

        Remote = 2,

        DirectHost = 3,

        StaticRoute = 4,

        RecvOnly = 6,

        /// <summary>
        /// IPアドレスの範囲が**.**.**.のFFであるなど、範囲外の場合に使われる
        /// </summary>
        IpAddressOutOfRange = 7,
    }

}
