/*
 * Defines a 32-bit video status word where each member is one bit, so states combine;
 * InputDetected with DigitalMode gives 5.
 */
using System;

namespace TelleVex
{
    [Flags]
    public enum VideoStatusBitmap : uint 
    {
        InputDetected = 1,
        Output = 1 << 1,
        DigitalMode = 1 << 2,
        NotRunning = 1 << 3,
        MaintenanceMode = 1 << 4,
        StillOsdMode = 1 << 5,
        OsdMode = 1 << 6,
        WrongSignal = 1 << 7,
        EdidValidated = 1 << 8,
        EdidReceived = 1 << 9,
        EdidSupport = 1 << 10,
        /// <summary>
        /// Bit 16, value 65536; bits 11 to 15 have no member here.
        /// </summary>
        Unknown3gdata = 1 << 16,
    }
}
