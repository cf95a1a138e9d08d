/*
 * Caches the IPv4 addresses and subnet masks of the machine's network interfaces, and reports
 * whether a target address lies in any of those networks according to IsInNetwork. Rebuilds and
 * queries take the same lock.
 */
using System;
using System.Collections.Generic;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace TelleVex
{
	public class IpAddressMap
	{
		private object listLockObj;
		public List<IpAddressRecord> Records;
		DateTime lastLoadedTime;

		public IpAddressMap()
		{
			listLockObj = new object();
			lastLoadedTime = DateTime.MinValue;
			Records = new List<IpAddressRecord>();

		}

		public bool IsInListedNetwork(IPAddressV4 targetAddr)
		{
			lock (listLockObj)
			{
				foreach (var ipRec in Records)
				{
					if (targetAddr.IsInNetwork(ipRec.UnicastAddress, ipRec.SubnetMask))
					{
						return true;
					}
				}
			}
			return false;
		}

		public int LoadDirectAccessableList(int cacheSeconds)
		{
			// Within cacheSeconds of the last load, nothing is reloaded and -1 is returned;
			// lastLoadedTime starts at DateTime.MinValue, so a first call loads.
			if (lastLoadedTime.AddSeconds(cacheSeconds) > DateTime.Now)
			{
				return -1;
			}
			return LoadDirectAccessableList();
		}
		public int LoadDirectAccessableList()
		{
			int recordAdded = 0;
			lock (listLockObj)
			{
				Records.Clear();
				foreach (NetworkInterface netif in NetworkInterface.GetAllNetworkInterfaces())
				{
					foreach (var ip in netif.GetIPProperties().UnicastAddresses)
					{
						// Only IPv4 unicast addresses that report a mask are recorded, and the
						// returned count is the number added.
						if ((ip.Address.AddressFamily == AddressFamily.InterNetwork) && (ip.IPv4Mask != null))
						{
							var ipv4 = new IPAddressV4(ip.Address);
							var mask = new IPAddressV4(ip.IPv4Mask);
							Records.Add(new IpAddressRecord(ipv4, mask));
							recordAdded++;
						}
					}
				}
			}
			lastLoadedTime = DateTime.Now;
			return recordAdded;
		}
	}
	public class IpAddressRecord
	{
		public IPAddressV4 UnicastAddress;
		public IPAddressV4 SubnetMask;

		public IpAddressRecord(IPAddressV4 addr, IPAddressV4 mask)
		{
			UnicastAddress = addr;
			SubnetMask = mask;
		}
	}
}
