/*
 * Carries one command outcome: a result code, its text and an optional MAC address, which the
 * two-argument constructor leaves null.
 */
namespace TelleVex
{
    public class MiraRiaResultSet
    {
        public MiraRiaResultCode ResultCode;

        public string ResultString;

        public MacAddress MacAddr;

        public MiraRiaResultSet(MiraRiaResultCode resultCode, string resultString)
        {
            ResultCode = resultCode;
            ResultString = resultString;
            MacAddr = null;
        }

        public MiraRiaResultSet(MiraRiaResultCode resultCode, string resultString, MacAddress mac)
        {
            ResultCode = resultCode;
            ResultString = resultString;
            MacAddr = mac;
        }
    }
}
