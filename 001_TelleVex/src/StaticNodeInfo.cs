/*
 * Plain mutable holder pairing a host name with an integer update interval.
 */
namespace TelleVex
{
    public class StaticNodeInfo
    {
        public string HostName;
        public int UpdateInterval;
    }
}
