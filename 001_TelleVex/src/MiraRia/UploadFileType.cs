/*
 * Numbers upload targets: system firmware, or the startup, no-signal and maintenance images.
 */
namespace TelleVex.MiraRia
{
    public enum UploadFileType : int
    {
        SystemFirmware = 0,
        ImageStartup = 1,
        ImageNoSignal = 2,
        ImageMaintenance = 3,
    }
}
