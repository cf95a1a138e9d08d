/*
 * Keeps a list of the machine's IPv4 unicast addresses with their subnet masks and answers whether
 * a target address lies in any of those subnets. LoadDirectAccessableList rebuilds the list from
 * the network interfaces, optionally only after a cache period has passed. IsInListedNetwork scans
 * that list, and both take listLockObj so a scan never runs in the middle of a rebuild.
 */
using System;
using System.Collections.Generic;

using System.Net.Sockets;
using System.Net.NetworkInformation;

namespace TelleVex
{
    public class IpAddressMap
    {
        object listLockObj;
        public List<IpAddressRecord> Records;
        DateTime lastLoadedTime;

        public IpAddressMap()
        {
            listLockObj = new object();
            // MinValue makes the first cached load always rebuild.
            lastLoadedTime = DateTime.MinValue;
            Records = new List<IpAddressRecord>();
        }

        /// <summary>
        /// 登録された自分のIPアドレス群から向かい合う組を調べ、到達可能なアドレスであれば、真を返します
        /// </summary>
        /// <param name="targetAddr">比較対象</param>
        public bool IsInListedNetwork(IPAddressV4 targetAddr)
        {
            lock (listLockObj)
            {
                foreach (IpAddressRecord eachRecord in Records)
                {
                    // Returns on the first record whose network contains the target; with an empty
                    // list the result is false.
                    if (targetAddr.IsInNetwork(eachRecord.UnicastAddress, eachRecord.SubnetMask))
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// キャッシュ期限を過ぎていれば、リストを再構築します。期限内であれば -1 を返します
        /// </summary>
        /// <param name="cacheSeconds"></param>
        /// <returns></returns>
        public int LoadDirectAccessableList(int cacheSeconds)
        {
            // Example: if the list was loaded at 10:00:00 and cacheSeconds is 30, a call at
            // 10:00:20 returns -1 and keeps the list, while one at 10:00:31 rebuilds it.
            if (lastLoadedTime.AddSeconds(cacheSeconds) > DateTime.Now)
                return -1;

            return LoadDirectAccessableList();
        }
        /// <summary>
        /// IPv4アドレスのテーブルを作る
        /// </summary>
        public int LoadDirectAccessableList()
        {
            int addressCount = 0;

            lock (listLockObj)
            {
                Records.Clear();

                NetworkInterface[] nifarr = NetworkInterface.GetAllNetworkInterfaces();
                foreach (var eachNif in nifarr)
                {
                    var addressInfo = eachNif.GetIPProperties().UnicastAddresses;

                    foreach (var a in addressInfo)
                    {
                        // Only IPv4 entries that carry a mask are kept; interfaces are not
                        // filtered by operational status, so every interface reported contributes
                        // its addresses.
                        if (a.Address.AddressFamily != AddressFamily.InterNetwork ||
                            a.IPv4Mask == null)
                            continue;

                        IPAddressV4 addr = new IPAddressV4(a.Address);
                        IPAddressV4 mask = new IPAddressV4(a.IPv4Mask);

                        Records.Add(new IpAddressRecord(addr, mask));
                        addressCount++;
                    }
                }
            }
            lastLoadedTime = DateTime.Now;
            // The count equals the number of records now in the list.
            return addressCount;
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
