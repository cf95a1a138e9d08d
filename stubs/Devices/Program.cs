// Command line of the device stand-in (see DeviceStandIn.cs).
using System;
using System.Net;
using System.Threading;

namespace Stubs.Devices
{
    public static class Program
    {
        const string Usage = "usage: DeviceStandIn.exe [--interval SECONDS] [--expire SECONDS] [--finder ADDRESS:PORT] [--files FOLDER] NODE...\n" +
            "  NODE: TYPE,MODEL,MAC,ADDRESS,HOSTNAME[,MASTER-HOSTNAME][,silent]\n" +
            "  e.g.  TX,VX-T1,00:11:22:33:44:55,127.0.0.2,master  RX,VX-R1,00:11:22:33:44:66,127.0.0.3,slave1,master";

        public static int Main(string[] args)
        {
            var devices = new DeviceStandIn();
            try
            {
                for (int i = 0; i < args.Length; i++)
                {
                    switch (args[i])
                    {
                        case "--interval": devices.AnnounceIntervalMs = int.Parse(args[++i]) * 1000; break;
                        case "--expire": devices.ExpireSeconds = uint.Parse(args[++i]); break;
                        case "--files": devices.KeepFilesIn(args[++i]); break;
                        case "--finder":
                            var f = args[++i].Split(':');
                            devices.FinderEndpoint = new IPEndPoint(IPAddress.Parse(f[0]), int.Parse(f[1]));
                            break;
                        default: devices.Nodes.Add(Node.Parse(args[i], devices.Nodes)); break;
                    }
                }
                if (devices.Nodes.Count == 0) throw new FormatException("no node given");
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e.Message);
                Console.Error.WriteLine(Usage);
                return 2;
            }

            devices.Start();
            foreach (var n in devices.Nodes)
            {
                Console.WriteLine("{0} {1} {2} {3} {4}{5}", n.Type, n.Model, n.Mac, n.Address, n.HostName,
                    n.Announces ? "" : " (known only through " + n.Master.HostName + ")");
            }
            Console.WriteLine("playing {0} node(s); Ctrl+C stops", devices.Nodes.Count);
            var stop = new ManualResetEvent(false);
            Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.Set(); };
            stop.WaitOne();
            devices.Dispose();
            return 0;
        }
    }
}
