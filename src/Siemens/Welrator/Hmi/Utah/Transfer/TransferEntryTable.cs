/*
 * Gives the host a temporary extra IPv4 address on each device subnet that none of its own
 * addresses is on, so devices there can be reached through the same adapter. The constructor finds
 * the adapter's WMI configuration, records the adapter's own IPv4 addresses as non-virtual
 * entries, and derives a /24 subnet for every device address. It keeps the subnets that match no
 * local subnet. For each of those, CreateEntry walks down from the subnet's broadcast address and
 * skips addresses present in the ARP table. It assigns a free address through WMI EnableStatic and
 * keeps it only if it answers a ping. DestroyEntry takes the virtual addresses off the adapter
 * again, and Dispose calls it in auto mode.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using Siemens.Welrator.Hmi.Utah.Common.Base;
using Siemens.Welrator.Hmi.Utah.Device;
using Siemens.Welrator.Hmi.Utah.SystemDiagnosis;


namespace Siemens.Welrator.Hmi.Utah.Transfer
{
    public class TransferEntryTable : ITransferEntryTable, IDisposable
    {
        /// <summary>
        /// Device records; only the "IP_Address" key is read, one subnet per record.
        /// </summary>
        private readonly List<Hashtable> deviceOnlineAccesses;
        /// <summary>
        /// Subnet ID and mask pairs derived from device addresses; the set drops repeats, so
        /// several devices on one subnet yield one pair.
        /// </summary>
        private readonly HashSet<Tuple<IPAddress, string>> remoteSubnetIDs;
        /// <summary>
        /// Subnet ID and mask pairs of the adapter's own IPv4 addresses.
        /// </summary>
        private readonly HashSet<Tuple<IPAddress, string>> localSubnetIDs;
        private readonly NetworkInterface localNetworkinterface;

        /// <summary>
        /// WMI Win32_NetworkAdapterConfiguration instance of the adapter; CreateEntry and
        /// SetVirtualAddress read and change it.
        /// </summary>
        private ManagementObject physicalNetworkDevice;
        /// <summary>
        /// Remote subnets with no matching local subnet; assigned only by ClassifySubnets.
        /// </summary>
        private List<Tuple<IPAddress, string>> subNetCollection;

        /// <summary>
        /// When true, the constructor adds virtual addresses and Dispose removes them; otherwise
        /// the caller uses CreateEntry and DestroyEntry.
        /// </summary>
        public bool AutoMode { get; private set; }
        public List<ITransferEntry> EntryTable { get; private set; }

        /// <summary>
        /// Managed form of one ARP table row. The fixed-size fields give a marshalled size of 24
        /// bytes (4+4+8+4+4), which GetAllDevicesOnLAN uses as the row stride.
        /// </summary>
        private struct MIB_IPNETROW
        {
            [MarshalAs(UnmanagedType.U4)]
            public int dwIndex;
            [MarshalAs(UnmanagedType.U4)]
            public int dwPhysAddrLen;
            [MarshalAs(UnmanagedType.U1)]
            public byte mac0;
            [MarshalAs(UnmanagedType.U1)]
            public byte mac1;
            [MarshalAs(UnmanagedType.U1)]
            public byte mac2;
            [MarshalAs(UnmanagedType.U1)]
            public byte mac3;
            [MarshalAs(UnmanagedType.U1)]
            public byte mac4;
            [MarshalAs(UnmanagedType.U1)]
            public byte mac5;
            [MarshalAs(UnmanagedType.U1)]
            public byte mac6;
            [MarshalAs(UnmanagedType.U1)]
            public byte mac7;
            [MarshalAs(UnmanagedType.U4)]
            public int dwAddr;
            [MarshalAs(UnmanagedType.U4)]
            public int dwType;
        }

        /// <summary>
        /// Reads the IPv4 ARP table. With a zero buffer it writes the needed size into pdwSize; a
        /// non-zero return is an error code.
        /// </summary>
        [DllImport("IpHlpApi.dll", SetLastError = false)]
        [return: MarshalAs(UnmanagedType.U4)]
        private static extern int GetIpNetTable(
            IntPtr pIpNetTable,
            [MarshalAs(UnmanagedType.U4)] ref int pdwSize,
            bool bOrder);

        /// <summary>
        /// Order matters: the WMI adapter must be found first, because ClassifySubnets fills
        /// EntryTable and subNetCollection, which CreateEntry then walks. If no enabled WMI
        /// configuration matches, nothing is classified or added.
        /// </summary>
        public TransferEntryTable(NetworkInterface networkInterface, List<Hashtable> deviceOnlineAccesses, bool autoMode = true)
        {
            AutoMode = autoMode;
            EntryTable = new List<ITransferEntry>();
            remoteSubnetIDs = new HashSet<Tuple<IPAddress, string>>();
            localSubnetIDs = new HashSet<Tuple<IPAddress, string>>();
            localNetworkinterface = networkInterface;
            this.deviceOnlineAccesses = deviceOnlineAccesses;

            if (GetNetworkInterfaceAdvanceInformation())
            {
                ClassifySubnets();

                if (AutoMode)
                {
                    CreateEntry();
                }
            }
        }

        /// <summary>
        /// Undoes only what auto mode added in the constructor.
        /// </summary>
        public void Dispose()
        {
            if (AutoMode)
            {
                DestroyEntry();
            }
        }
        
        public void CreateEntry()
        {
            if (subNetCollection.Count <= 0)
            {
                return;
            }

            // On a DHCP-enabled adapter, no address is added; only a diagnosis warning is logged.
            if ((bool)physicalNetworkDevice["DHCPEnabled"])
            {
                ErrorService.AddMessage(this, OutputChannels.Diagnosis, 9, MessageLevels.Warning, localNetworkinterface.Description + " enabled DHCP.");
                return;
            }

            foreach (var item in subNetCollection)
            {
                var ipMask = item.Item2;
                var ipBroadcast = GetBroadcast(item.Item1.ToString(), ipMask);

                var nextIPAddress = string.Empty;
                if (FindAddress(ipBroadcast.ToString(), ipMask, ref nextIPAddress))
                {
                    AddEntry(nextIPAddress, ipMask, true);
                }
            }
        }

        /// <summary>
        /// Collects the addresses and masks of virtual entries as parallel lists and removes them
        /// from the adapter in one EnableStatic call. The entries themselves stay in EntryTable.
        /// </summary>
        public void DestroyEntry()
        {
            var delIPs = EntryTable.Where(x => x.IsVirtual).Select(y => y.IPAddress.ToString()).ToList();
            var delMasks = EntryTable.Where(x => x.IsVirtual).Select(y => y.SubnetMask).ToList();

            SetVirtualAddress(delIPs, delMasks, false);
        }

        /// <summary>
        /// Picks the first WMI configuration whose Description contains the interface description
        /// and that has IP enabled. Returns false for a null interface or when no instance matches.
        /// </summary>
        private bool GetNetworkInterfaceAdvanceInformation()
        {
            var result = false;

            if (localNetworkinterface != null)
            {
                using var mc = new ManagementClass("Win32_NetworkAdapterConfiguration");
                using var instances = mc.GetInstances();
                
                foreach (ManagementObject mo in instances)
                {
                    if (mo["Description"].ToString().Contains(localNetworkinterface.Description))
                    {
                        if ((bool)mo["IPEnabled"])
                        {
                            physicalNetworkDevice = mo;
                            result = true;
                            break;
                        }
                    }
                }
            }

            return result;
        }

        private void ClassifySubnets()
        {
            GetRemoteSubnetID();
            GetLocalSubnetID();

            subNetCollection = remoteSubnetIDs.Where(x => localSubnetIDs.All(t => !x.Item1.ToString().Equals(t.Item1.ToString()))).ToList();
        }

        /// <summary>
        /// Rewrites the adapter's whole static address list, because EnableStatic replaces it
        /// rather than adding to it. Returns true only when EnableStatic reports 0. With an empty
        /// address or mask list it returns false without touching the adapter.
        /// </summary>
        private bool SetVirtualAddress(List<string> setIPs, List<string> setMasks, bool isAdd = true)
        {
            ManagementBaseObject objParams = null;

            if (setIPs.Count != 0 && setMasks.Count != 0)
            {
                // Refreshes the WMI object so the lists below reflect the current adapter state,
                // including addresses added by earlier calls.
                physicalNetworkDevice.Get();
                var currIPAddresses = new List<string>(physicalNetworkDevice["IPAddress"] as string[]);
                var currIPMasks = new List<string>(physicalNetworkDevice["IPSubnet"] as string[]);

                objParams = physicalNetworkDevice.GetMethodParameters("EnableStatic");

                if (isAdd)
                {
                    currIPAddresses.AddRange(setIPs);
                    currIPMasks.AddRange(setMasks);
                }
                else
                {
                    // Removes by the same index from both lists so addresses and masks stay
                    // paired. Addresses not present on the adapter are ignored.
                    foreach (var ip in setIPs)
                    {
                        var index = currIPAddresses.IndexOf(ip);

                        if (index >= 0)
                        {
                            currIPAddresses.RemoveAt(index);
                            currIPMasks.RemoveAt(index);
                        }
                    }
                }

                objParams["IPAddress"] = currIPAddresses.ToArray();
                objParams["SubnetMask"] = currIPMasks.ToArray();
                var possibleEnabledStatic = (uint)physicalNetworkDevice.InvokeMethod("EnableStatic", objParams, null).Properties["returnValue"].Value;

                return possibleEnabledStatic == 0;
            }

            return false;
        }

        /// <summary>
        /// The broadcast is derived from the given address and mask. The MAC is always that of the
        /// local interface, written as colon-separated two-digit hex bytes such as
        /// 00:1A:2B:3C:4D:5E.
        /// </summary>
        private void AddEntry(string ip, string mask, bool isVirtual)
        {
            TransferEntry entry = new TransferEntry()
            {
                IPAddress = IPAddress.Parse(ip),
                BoardcastAddress = GetBroadcast(ip, mask),
                SubnetMask = mask,
                PhysicalAddress = string.Join(":", localNetworkinterface.GetPhysicalAddress().GetAddressBytes().Select(z => z.ToString("X2")).ToArray()),
                IsVirtual = isVirtual
            };

            EntryTable.Add(entry);
        }

        /// <summary>
        /// Only IPv4 unicast addresses are used. Each one becomes a non-virtual entry and a local
        /// subnet pair.
        /// </summary>
        private void GetLocalSubnetID()
        {
            foreach (UnicastIPAddressInformation ip in localNetworkinterface.GetIPProperties().UnicastAddresses.ToArray())
            {
                if (ip.Address.AddressFamily != AddressFamily.InterNetwork) continue;

                var sip = ip.Address.ToString();
                var smt = ip.IPv4Mask.ToString();

                var subnet = Tuple.Create(GetSubnetID(sip, smt), smt);
               
                AddEntry(sip, smt, false);
                
                localSubnetIDs.Add(subnet);
            }
        }

        private void GetRemoteSubnetID()
        {
            foreach (var deviceOnlineAccess in deviceOnlineAccesses)
            {
                var deviceIp = deviceOnlineAccess["IP_Address"].ToString();
                var deviceMask = "255.255.255.0";
                var subnet = Tuple.Create(GetSubnetID(deviceIp, deviceMask), deviceMask);

                remoteSubnetIDs.Add(subnet);
            }
        }

        private IPAddress GetSubnetID(string ip, string mask)
        {
            uint subnetNum = 0;

            if (IPAddress.TryParse(ip, out var ipAddr) &&
                 IPAddress.TryParse(mask, out var ipMask))
            {
                subnetNum = BitConverter.ToUInt32(ipMask.GetAddressBytes(), 0) & 
                            BitConverter.ToUInt32(ipAddr.GetAddressBytes(), 0);
            }

            return new IPAddress(subnetNum);
        }

        private IPAddress GetBroadcast(string ipAddress, string subnetMask)
        {
            var ipAddressBytes = IPAddress.Parse(ipAddress).GetAddressBytes();
            var maskBytes = IPAddress.Parse(subnetMask).GetAddressBytes();

            for (var i = 0; i < ipAddressBytes.Length; i++)
            {
                ipAddressBytes[i] = (byte)(~(maskBytes[i]) | ipAddressBytes[i]);
            }

            return new IPAddress(ipAddressBytes);
        }

        /// <summary>
        /// Counts down from ipAddress and returns true with nextAddress set to the first address
        /// that can be assigned and answers pings. Reaching .0 ends the search with false and an
        /// empty nextAddress. Any exception is logged and yields false.
        /// </summary>
        private bool FindAddress(string ipAddress, string mask, ref string nextAddress)
        {
            var result = false;
            // The ARP snapshot is taken once, so devices that appear during the search are not
            // seen.
            var lookup = GetAllDevicesOnLAN();

            var currIpAddr = ipAddress;
            try
            {
                while (!result)
                {
                    nextAddress = NextIPAddress(currIpAddr);

                    if (string.IsNullOrEmpty(nextAddress))
                    {
                        nextAddress = string.Empty;
                        break;
                    }

                    var addable = !lookup.ContainsKey(IPAddress.Parse(nextAddress));

                    if (addable)
                    {
                        var ips = new List<string>() { nextAddress };
                        var masks = new List<string>() { mask };

                        // The candidate is put on the adapter before pinging, so the ping targets
                        // the host's own new address.
                        addable = SetVirtualAddress(ips, masks);
                        if (addable)
                        {
                            var pingRetStatus = IPStatus.TimedOut;
                            
                            // Only the status of the tenth ping is kept, so that one decides.
                            for (var i = 0; i < 10; i++)
                            {
                                pingRetStatus = SendPingPacket(nextAddress);
                            }
                            
                            // A failed candidate is removed from the adapter again, and the loop
                            // moves to the next lower address.
                            if (pingRetStatus != IPStatus.Success)
                            {
                                addable = false;
                                SetVirtualAddress(ips, masks, false);
                            }
                        }
                    }

                    result = addable;
                    currIpAddr = nextAddress;
                }
            }
            catch (Exception e)
            {
                ErrorService.AddMessage(this, OutputChannels.Diagnosis, 9, MessageLevels.Error, string.Empty, string.Empty, e);
            }

            return result;
        }

        private string NextIPAddress(string ip)
        {
            var nextIP = string.Empty;
            var dotLastIdx = ip.LastIndexOf(".");
            var nextIdx = int.Parse(ip.Substring(dotLastIdx + 1)) - 1;

            if (nextIdx != 0)
            {
                nextIP = ip.Substring(0, dotLastIdx + 1) + nextIdx.ToString();
            }

            return nextIP;
        }
        
        /// <summary>
        /// Sends one ping with an empty payload and a 100 ms timeout.
        /// </summary>
        private IPStatus SendPingPacket(string selectedIP)
        {
            using var pingSender = new Ping();

            var data = "";
            var buffer = Encoding.ASCII.GetBytes(data);

            var reply = pingSender.Send(selectedIP, 100, buffer);
            
            return reply.Status;
        }

        private List<Hashtable> BuildTestData()
        {
            var list = new List<Hashtable>();

            for(int i = 0; i < 10; i ++)
            {
                list.Add(new Hashtable { ["IP_Address"] = $"192.168.{i}.1{i}", ["Local_SubnetMask"] = "255.255.255.0"});
            }

            return list;
        }
        
        /// <summary>
        /// Maps IP to MAC for the host itself plus every valid ARP row. The host entry comes first,
        /// so an ARP row for the same IP is skipped. On a table error, the exception is logged and
        /// whatever was collected so far is returned.
        /// </summary>
        private Dictionary<IPAddress, PhysicalAddress> GetAllDevicesOnLAN()
        {
            var allDevices = new Dictionary<IPAddress, PhysicalAddress>();

            allDevices.Add(GetIPAddress(), GetMacAddress());

            int spaceNeeded = 0;
            // The first call only reports the buffer size needed; its result is not checked.
            GetIpNetTable(IntPtr.Zero, ref spaceNeeded, false);

            IntPtr table = IntPtr.Zero;
            try
            {
                // dynamic allocate instead of stackallocate for x32 x64 compatible
                table = Marshal.AllocCoTaskMem(spaceNeeded);

                int ret = GetIpNetTable(table, ref spaceNeeded, false);
                if (ret != 0)
                {
                    throw new Exception($"Unable to retrieve network table. Error code {ret}");
                }

                // The buffer starts with a 4-byte row count, followed by the rows back to back.
                int rowsCount = Marshal.ReadInt32(table);
                IntPtr row = new IntPtr(table.ToInt64() + Marshal.SizeOf(typeof(Int32)));

                MIB_IPNETROW[] rows = new MIB_IPNETROW[rowsCount];

                for (int index = 0; index < rowsCount; index++)
                {
                    rows[index] = (MIB_IPNETROW)Marshal.PtrToStructure(
                            new IntPtr(row.ToInt64() + (index * Marshal.SizeOf(typeof(MIB_IPNETROW)))),
                            typeof(MIB_IPNETROW));
                }

                var zeroMac = new PhysicalAddress(new byte[6]);
                var bCastMac = new PhysicalAddress(new byte[] { 255, 255, 255, 255, 255, 255 });
                
                foreach (MIB_IPNETROW deviceAddr in rows)
                {
                    // dwAddr holds the address in network byte order, so its in-memory bytes are
                    // the octets in order.
                    IPAddress ip = new IPAddress(BitConverter.GetBytes(deviceAddr.dwAddr));
                    // Only the first six of the eight MAC bytes are used.
                    PhysicalAddress mac = new PhysicalAddress(new byte[] { deviceAddr.mac0, deviceAddr.mac1, deviceAddr.mac2, deviceAddr.mac3, deviceAddr.mac4, deviceAddr.mac5 });

                    // All-zero and all-FF MACs are treated as invalid rows and dropped.
                    bool isValid = !mac.Equals(zeroMac) && !mac.Equals(bCastMac); // mark for invalid entry

                    if (isValid && !IsMulticast(ip)) // filter multicast entry
                    {
                        if (!allDevices.ContainsKey(ip)) // find dup entry
                        {
                            allDevices.Add(ip, mac);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                ErrorService.AddMessage(this, OutputChannels.Diagnosis, 9, MessageLevels.Error, string.Empty, string.Empty, e);
            }
            finally
            {
                Marshal.FreeCoTaskMem(table);
            }

            return allDevices;
        }

        /// <summary>
        /// Returns the first DNS address of this host that is not IPv6 link-local, which may be
        /// IPv4 or IPv6. If all are link-local it returns the first one, and with no addresses it
        /// returns null.
        /// </summary>
        private IPAddress GetIPAddress()
        {
            var deviceIPAddresses = Dns.GetHostEntry(Dns.GetHostName()).AddressList;

            foreach(var address in deviceIPAddresses)
            {
                if(!address.IsIPv6LinkLocal)
                {
                    return address;
                }
            }

            if(deviceIPAddresses.Length == 0)
            {
                return null;
            }
            else
            {
                return deviceIPAddresses[0];
            }
        }

        /// <summary>
        /// Returns the MAC of the first Ethernet interface that is up, which need not be the
        /// interface this table manages; returns null if there is none.
        /// </summary>
        private PhysicalAddress GetMacAddress()
        {
            var networkInterfaces = NetworkInterface.GetAllNetworkInterfaces();

            foreach (var iface in networkInterfaces)
            {
                if (iface.NetworkInterfaceType == NetworkInterfaceType.Ethernet && iface.OperationalStatus == OperationalStatus.Up)
                {
                    return iface.GetPhysicalAddress();
                }
            }

            return null;
        }

        private bool IsMulticast(IPAddress ip)
        {
            var result = true;

            if (!ip.IsIPv6Multicast)
            {
                var msOctetRange = ip.GetAddressBytes()[0];
                
                if (msOctetRange < 224 || msOctetRange > 239)
                {
                    result = false;
                }
            }
            
            return result;
        }
    }
}
