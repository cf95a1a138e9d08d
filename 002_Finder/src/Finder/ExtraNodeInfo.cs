

/*
 * Holds one scheduler job reference, which the constructor leaves null.
 */
namespace Finder
{
    internal class ExtraNodeInfo
    {
        public TelleVex.Scheduler.SxsJob GetNodeListJob;

        public ExtraNodeInfo()
        {
            this.GetNodeListJob = null;
        }
    }
}
