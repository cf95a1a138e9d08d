/*
 * Numbers video control subcommands: start auto-adjust, and start or stop maintenance mode.
 */
namespace TelleVex.MiraRia
{
    public enum VideoControlSubcommand : int
    {
        StartAutoAdjust = 0,
        StartMaintenanceMode = 1, 
        StopMaintenanceMode = 2,
    }
}
