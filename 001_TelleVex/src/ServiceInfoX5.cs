/*
 * Decodes one service byte: the low nibble gives a ServiceStatusX5 and the high nibble a
 * ServiceFlagsX5 set.
 */
using System;

namespace TelleVex
{
    /// <summary>
    /// サービスステータスが0x00の際のservicebit
    /// </summary>
    public enum ServiceStatusX5
    {
        Close = 0,
        OpenMulticast = 1,
        OpenUnicast = 2,
        STBmode = 3
    }

    /// <summary>
    /// サービスステータスが0x00の際のservicebit
    /// </summary>
    [Flags]
    public enum ServiceFlagsX5
    {
        Reserved = 0x01,
        STBservice = 0x02,
        UpStream = 0x04,
        DownStream = 0x08
    }

    public class ServiceInfoX5
    {
        public ServiceStatusX5 Status;
        public ServiceFlagsX5 Flags;
        public bool IsSupport
        {
            get
            {
                return (Flags != 0x00);
            }
        }
        public ServiceInfoX5(byte serviceVal)
        {
            // For 0x21 the status is 1 (OpenMulticast) and the flags are 2 (STBservice). IsSupport
            // is true whenever any flag bit is set.
            Status = (ServiceStatusX5)(serviceVal & 0x0F);
            Flags = (ServiceFlagsX5)((serviceVal >> 4) & 0x0F);
        }
    }
}
