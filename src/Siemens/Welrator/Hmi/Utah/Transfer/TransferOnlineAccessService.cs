/*
 * Discovers, reads and reconfigures network devices through native S7Dos calls and through SNMP v1
 * requests sent with SharpSnmpLib. SetS7DosConnection must run first, because every native call
 * passes the handle it stores in rhs7dos, and each native request is preceded by SetNetworkParam,
 * whose failure skips it. GetLifeLists turns each identified node into a Hashtable and fills it
 * through GetIeParams. GetAccessibleDevices then queries devices still lacking firmware, type and
 * MLFB over SNMP, queues the replies in consumerQueue and parses them into the same tables. The
 * set methods write addresses, DHCP data and station names back in layouts that the read path
 * decodes again.
 */
using Siemens.Welrator.Hmi.Utah.Common.Base;
using Siemens.Welrator.Hmi.Utah.Project;
using System;
using Siemens.Welrator.Hmi.Utah.S7DosWrapper;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Security;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Lextm.SharpSnmpLib;
using Lextm.SharpSnmpLib.Messaging;
using Siemens.Welrator.Hmi.Utah.SystemDiagnosis;
using Siemens.Welrator.Hmi.Utah.Common.Services;
using System.Collections.Concurrent;
using System.Text.RegularExpressions;

namespace Siemens.Welrator.Hmi.Utah.Transfer
{
    /// <summary>
    /// Attach registers this instance as a service and Detach tears it down. The native handle, the
    /// cancellation source and the packet queue are per-instance state, so discovery calls on one
    /// instance share them.
    /// </summary>
    [UtahGlobal, UtahManagerService]
    public class TransferOnlineAccessService : ITransferOnlineAccessService, ILoadable
    {
        /// <summary>
        /// Assigned in Attach, where the context must also implement IServiceContainer.
        /// </summary>
        IContext context;

        /// <summary>
        /// the S7DOS handle
        /// </summary>
        private IntPtr rhs7dos = IntPtr.Zero;

        /// <summary>
        /// sharpsnmplib variables
        /// </summary>
        private CancellationTokenSource sendCancelTokenSource;
        /// <summary>
        /// Each device's share of the SNMP send budget in milliseconds, as passed to the
        /// CancellationTokenSource constructor in GetAccessibleDevices. Three devices give a budget
        /// of 1500 ms.
        /// </summary>
        private const int SEND_TIME_OUT_SPAN = 500;
        /// <summary>
        /// Upper bound for that budget. With 30 devices, 500 × 30 = 15000 is cut down to 10000 ms.
        /// </summary>
        private const int MAX_TIME_OUT_SPAN = 10000;

        /// <summary>
        /// SNMP Oid strings
        /// </summary>
        private readonly List<string> oidList = new List<string>()
        {
            "1.3.6.1.2.1.1.1.0"
        };
        /// <summary>
        /// Position of the MLFB text among the comma-separated pieces that FillDeviceDetails splits
        /// from the SNMP reply. A reply with fewer than four pieces makes this index throw; the
        /// callers' empty catch absorbs the exception after the earlier fields have already been
        /// written.
        /// </summary>
        private const int MLFB_INDEX = 3;

        /// <summary>
        /// Device Online Access hashtable variables
        /// </summary>
        private const string COMPANY_NAME = "Siemens";
        /// <summary>
        /// Compared with each node's STATION_TYPE to choose devices for SNMP and to match replies.
        /// It is also compared with the second field of the DHCP client-id string in GetIeParams.
        /// </summary>
        private const string DISPLAY_DEVICE_TYPE = "Smart HMI";
        /// <summary>
        /// STATION_TYPE through DHCP_CLIENTID are the Hashtable keys of each discovered device. The
        /// SNMP path reads the same keys back, so renaming one breaks the match between discovery
        /// and parsing.
        /// </summary>
        private const string STATION_TYPE = "Station_Type";
        private const string IP_ADDRESS = "IP_Address";
        private const string MAC_ADDRESS = "MAC_Address";
        private const string STATION_NAME = "Station_Name";
        private const string LTSAP = "LTSAP";
        private const string RTSAP = "RTSAP";
        private const string LOCAL_IPADDRESS = "Local_IPAddress";
        private const string LOCAL_SUBNETMASK = "Local_SubnetMask";
        private const string LOCAL_DEFAULROUTER = "Local_Defaultrouter";
        private const string LOCAL_GATEWAY = "Local_Gateway";
        private const string DHCP_ACTIVE = "DHCP_Active";
        private const string FW_VERSION = "FW_Version";
        private const string DEVICE_TYPE = "Device_Type";
        private const string SERIAL_NUMBER = "Serial_Number";
        private const string HW_VERSION = "HW_Version";
        private const string MLFB = "MLFB";
        private const string DNS_ACTIVE = "DNS_Active";
        private const string LOCAL_DNSADDRESS = "Local_DNSAddress";
        private const string DHCP_CLIENTID = "DHCP_ClientID";

        /// <summary>
        /// The queue of received SNMP packets
        /// </summary>
        ConcurrentQueue<Tuple<string, ISnmpMessage>> consumerQueue = new ConcurrentQueue<Tuple<string, ISnmpMessage>>();

        /// <summary>
        /// The name of the interface from S7DOS
        /// </summary>
        private string interfaceNameFromS7Dos;

        /// <summary>
        /// The network interface with it's description matched with
        /// S7DOS connection
        /// </summary>
        private NetworkInterface interfaceFromDotNet;

        /// <summary>
        /// Snmp Request ID generator
        /// </summary>
        private readonly RequestIDGenerator requestIDGenerator = new RequestIDGenerator();

        public TransferOnlineAccessService()
        {
        }

        public bool Attach(IContext context)
        {
            // Stores the context and publishes this instance as ITransferOnlineAccessService. The
            // context must implement IServiceContainer; otherwise the as-cast yields null and the
            // call throws NullReferenceException. The method always returns true.
            this.context = context;

            // Make this service accessible for other services.
            (this.context as IServiceContainer).AddService(typeof(ITransferOnlineAccessService), this);

            return true;
        }

        public void PostAttach() { }

        public PreDetachResult PreDetach(bool canCloseQuery)
        {
            // Never vetoes detaching, whatever canCloseQuery says.
            return PreDetachResult.Detached;
        }

        public void Detach()
        {
            // The native handle is closed only when SetS7DosConnection has filled it. A failing
            // close is reported through ErrorService and detaching continues.
            if (rhs7dos != System.IntPtr.Zero)
            {
                try
                {
                    this.CloseS7DosDB();
                }
                catch (Exception ex)
                {
                    ErrorService.AddMessage(this, OutputChannels.EngineeringStatus, (uint)MessageClasses.EngineeringData, MessageLevels.Error, string.Empty, string.Empty, ex, string.Empty);
                }
            }

            // Once the queue is null, GetAccessibleDevices throws NullReferenceException as soon
            // as SendSNMPRequestAsync enqueues or ParsePacket dequeues a packet.
            consumerQueue = null;
            interfaceFromDotNet = null;
            interfaceNameFromS7Dos = string.Empty;
        }

        /// <summary>
        /// Set up S7DOS connection.
        /// The first thing about communicating with the smart line through S7DOS 
        /// is to make the connection.
        /// </summary>
        [SecurityCritical]
        public S7DosError SetS7DosConnection(string nic)
        {
            // The NIC name is kept so GetInterfaceInfo can find the .NET NetworkInterface whose
            // Description occurs inside it; without a match, interfaceFromDotNet becomes null. nic
            // must not be null, because GetInterfaceInfo calls Contains on it.
            this.interfaceNameFromS7Dos = nic;
            this.GetInterfaceInfo();

            //The TARGET_OBJ structure identifies the connection type, address, PLC, modules, and databases.
            S7DosStruct.TARGET_OBJ to;
            to.db_obj_typ = 7;
            // The device string is allocated in unmanaged memory, as UTF-16 in a 64-bit process
            // and as ANSI in a 32-bit one. The finally block frees it whether the open call
            // succeeds, fails or throws.
            to.device_str = Environment.Is64BitProcess
                                ? Marshal.StringToHGlobalUni(nic)						// Allocate string
                                : Marshal.StringToHGlobalAnsi(nic);						// Allocate string
            to.address_ex_ptr = IntPtr.Zero;

            //The DB_INFO_BLK structure contains information supplied by the connected PLC.
            S7DosStruct.DB_INFO_BLK ib = new S7DosStruct.DB_INFO_BLK();
            ib.plc.legitimation_state = 0;
            ib.plc.max_pdu_size = 0;

            // result starts at -1, so an exception from the native call yields
            // SetConnectionFailed. Only a return value of 0 counts as success.
            int result = -1;
            try
            {
                // The handle is written into rhs7dos by ref. Every later S7Dos call in this class
                // passes that field, so this method has to succeed before discovery or any set
                // operation.
                result = S7DosFuncs.S7db_open(IntPtr.Zero, IntPtr.Zero, 0, ref to, ref this.rhs7dos, ref ib, 136);
            }
            catch (Exception ex)
            {
                ErrorService.AddMessage(this, OutputChannels.EngineeringStatus, (uint)MessageClasses.EngineeringData, MessageLevels.Error, string.Empty, string.Empty, ex, string.Empty);
            }
            finally
            {
                Marshal.FreeHGlobal(to.device_str);
            }
            return (result == 0) ? S7DosError.NoError : S7DosError.SetConnectionFailed;

        }

        /// <summary>
        /// Sets the network parameter.
        /// </summary>
        /// <param name="max_repeat">The max repeat.</param>
        /// <param name="timeout">The timeout.</param>
        /// <param name="discover_time">The discover time.</param>
        [SecurityCritical]
        public bool SetNetworkParam(byte max_repeat = 0, byte timeout = 0, byte discover_time = 0)
        {
            // All three values default to 0. Discovery and ShowDeviceLocation call this with the
            // defaults, while GetIeParams and the set methods pass (2, 1, 0) right before their
            // native request.
            S7DosStruct.S7IE_REQ_SetNetworkParam s7IE_REQ_SetNetworkParam = new S7DosStruct.S7IE_REQ_SetNetworkParam()
            {
                MaxRepeat = max_repeat,	// Maximum number of missing responses can be netscanhosts-1
                Timeout = timeout,
                DiscoverTime = discover_time	// no MRP
            };

            bool success = false;
            try
            {
                // Success means the native call returned 0. An exception is reported and leaves
                // the result false, which makes each caller skip its following request.
                success = S7DosFuncs.S7ie_SetNetworkParam(this.rhs7dos, IntPtr.Zero, IntPtr.Zero, 0, ref s7IE_REQ_SetNetworkParam, Marshal.SizeOf(s7IE_REQ_SetNetworkParam)) == 0;
            }
            catch (Exception ex)
            {
                ErrorService.AddMessage(this, OutputChannels.EngineeringStatus, (uint)MessageClasses.EngineeringData, MessageLevels.Error, string.Empty, string.Empty, ex, string.Empty);
            }
            return success;
        }

        /// <summary>
        /// Looking for all the devices in the same subnet, and put them in the deviceOnllineAccessList than
        /// judge if the device is HMI.
        /// Updates the get life lists.
        /// </summary>
        /// <returns>A List<Hashtable></Hashtable></returns>
        [SecurityCritical]
        public List<Hashtable> GetLifeLists()
        {
            // Returns this empty list when SetNetworkParam fails or when anything in the scan
            // throws.
            List<Hashtable> deviceOnlineAccesses = new List<Hashtable>();
            S7DosStruct.S7IE_REQ_Identify s7IE_REQ_Identify = new S7DosStruct.S7IE_REQ_Identify();
            S7DosStruct.S7IE_RES_Identify s7IE_RES_Identify = new S7DosStruct.S7IE_RES_Identify();
            uint uipCountOfNodes = 0;

            // The request buffer is the marshalled request size plus 4 + 256 extra bytes, the same
            // extra space SetStationName adds to its request.
            int reqSize = Marshal.SizeOf(new S7DosStruct.S7IE_REQ_Identify()) + 4 + 256;

            // Within the C_REQ_Identify structure, enter the address of the target station (broadcast address in this case).
            // These parameters are still supplied for compatibility with Toolbox-II.
            s7IE_REQ_Identify.LengthOfMACAddress = 6;
            // A MAC of six 0xFF bytes addresses every station. With CountOfFilters 0, the request
            // length argument below evaluates to 8.
            s7IE_REQ_Identify.MACAddress = Enumerable.Repeat<byte>(0xFF, 6).ToArray();
            s7IE_REQ_Identify.CountOfFilters = 0; //Filters do not need to be specified. All communications-capable devices are to respond.           
            // The response buffer holds a ushort count followed by room for 2048 node structures,
            // so one scan can describe at most 2048 nodes.
            int resStructSize = sizeof(ushort) + Marshal.SizeOf(new S7DosStruct.CD7NODESTRUCT()) * 2048;
            try
            {
                if (SetNetworkParam())
                {
                    // Both structures are copied into unmanaged buffers of the computed sizes. The
                    // inner finally releases the buffers even when the native call or the parsing
                    // throws.
                    IntPtr ptrIds = TypeConverter.StructToIntPtr(s7IE_REQ_Identify, reqSize);
                    IntPtr ptrResIds = TypeConverter.StructToIntPtr(s7IE_RES_Identify, resStructSize);
                    try
                    {
                        S7DosFuncs.S7ie_Identify(this.rhs7dos, // Handle from DB_OPEN
                            IntPtr.Zero, // Time out
                            IntPtr.Zero, // Sequence-number
                            0, // Timeout and sequence-number need not be supplied; the DB library supplies these automatically.
                            ptrIds, // In Struct
                            (uint)((s7IE_REQ_Identify.CountOfFilters == 0) ? 8 : 267), // Length of the C_REQ_Identify structure
                            ptrResIds, // Out Struct 
                            (uint)resStructSize, // Length of the C_RES_Identify structure
                            ref uipCountOfNodes); // Number of network-capable devices           

                        // The node count used later is the CountOfNodes field read back from the
                        // response buffer, not uipCountOfNodes.
                        S7DosStruct.S7IE_RES_Identify ret = (S7DosStruct.S7IE_RES_Identify)Marshal.PtrToStructure(ptrResIds, typeof(S7DosStruct.S7IE_RES_Identify));
                        // Network parameters are set once more before GetDeviceNetworkParams,
                        // which in turn calls SetNetworkParam(2, 1, 0) for each node through
                        // GetIeParams.
                        if (SetNetworkParam())
                        {
                            deviceOnlineAccesses = this.GetDeviceNetworkParams(ret);
                        }                       
                    }
                    finally
                    {
                        Marshal.FreeHGlobal(ptrIds);
                        Marshal.FreeHGlobal(ptrResIds);
                    }
                }
            }
            catch (Exception ex)
            {
                ErrorService.AddMessage(this, OutputChannels.EngineeringStatus, (uint)MessageClasses.EngineeringData, MessageLevels.Error, string.Empty, string.Empty, ex, string.Empty);
            }

            return deviceOnlineAccesses;
        }

        /// <summary>
        /// Gets the device network parameters.
        /// </summary>
        /// <param name="s7IE_RES_Identify">The <see cref="S7DosStruct.S7IE_RES_Identify"/> instance containing the event data.</param>
        [SecurityCritical]
        public List<Hashtable> GetDeviceNetworkParams(S7DosStruct.S7IE_RES_Identify s7IE_RES_Identify)
        {
            // Builds one Hashtable per node. A node is kept only if GetIeParams returns true, so
            // nodes whose IP parameters cannot be read are dropped. An exception ends the loop,
            // and the devices collected so far are returned.
            List<Hashtable> list = new List<Hashtable>();

            if (s7IE_RES_Identify.CountOfNodes == 0)
            {
                return list;
            }

            try
            {
                for (int j = 0; j < s7IE_RES_Identify.CountOfNodes; j++)
                {
                    S7DosStruct.CD7NODESTRUCT node = s7IE_RES_Identify.Node[j];
                    // The first keys come straight from the identify response: the station type
                    // with trailing NULs trimmed, the node's IP, and the MAC formatted by
                    // BitConverter with hyphens, such as AA-BB-CC-DD-EE-FF. Both TSAP entries are
                    // set to 513.
                    Hashtable device = new Hashtable
                    {
                        [STATION_TYPE] = Encoding.Default.GetString(node.TypeOfStation).Trim('\0'),
                        [IP_ADDRESS] = new IPAddress(node.IPAdress),
                        [MAC_ADDRESS] = BitConverter.ToString(node.MacAddress),
                        [LTSAP] = 513u,
                        [RTSAP] = 513u
                    };
                    if (GetIeParams(node, device))
                    {
                        // The V5 branch needs DEVICE_TYPE and FW_VERSION, which GetIeParams sets
                        // together only when the DHCP client-id string parses. A LengthName of at
                        // least 5 leaves room for the separator byte and the four DNS bytes.
                        if (device[DEVICE_TYPE] != null && IsV5Device(device[DEVICE_TYPE].ToString(), device[FW_VERSION].ToString()) && node.LengthName >= 5)
                        {
                            //Device smart v5.0.0.0 needs further work,
                            //because the v5.0 stationName is based on this specification {StationName.#.DNS}
                            //First, get stationName from device.
                            //Then, get the dns ip from device too.
                            byte[] stationName = new byte[node.LengthName - 5];
                            // The name is LengthName minus 5 bytes, followed by one separator byte
                            // and four DNS bytes, the layout SetStationName writes. LengthName 9
                            // gives a 4-byte name, a separator at index 4 and DNS bytes at indexes
                            // 5 to 8, which are joined as dotted decimal.
                            Array.Copy(node.NameOfStation, stationName, stationName.Length);
                            device[STATION_NAME] = Encoding.Default.GetString(stationName).Trim('\0');
                            byte[] dns = new byte[4];
                            Array.Copy(node.NameOfStation, stationName.Length + 1, dns, 0, dns.Length);
                            device[LOCAL_DNSADDRESS] = string.Join(".", dns.Select(x => x.ToString()).ToArray());
                        }
                        else
                        {
                            device[STATION_NAME] = Encoding.Default.GetString(node.NameOfStation).Trim('\0');
                            if (!device.ContainsKey(LOCAL_DNSADDRESS))
                            {
                                device[LOCAL_DNSADDRESS] = "0.0.0.0";
                            }
                        }

                        list.Add(device);
                    }

                }
            }
            catch (Exception ex)
            {
                ErrorService.AddMessage(this, OutputChannels.EngineeringStatus, (uint)MessageClasses.EngineeringData, MessageLevels.Error, string.Empty, string.Empty, ex, string.Empty);              
            }

            return list;
        }

        [SecurityCritical]
        public bool GetIeParams(S7DosStruct.CD7NODESTRUCT node, Hashtable device)
        {
            S7DosStruct.S7IE_REQ_GetIeParams reqGetIeParams = new S7DosStruct.S7IE_REQ_GetIeParams();
            S7DosStruct.S7IE_RES_GetIeParams resGetIeParams = new S7DosStruct.S7IE_RES_GetIeParams();
            int errorType = 0;

            // Only the lowest bit of NodeInfo selects the protocol for the request. The MAC is
            // taken unchanged from the identify response.
            reqGetIeParams.CD7Protocol = (byte)(node.NodeInfo & 0x1);
            reqGetIeParams.MACAddress = node.MacAddress;
            reqGetIeParams.LengthOfMACAddress = 6;
            reqGetIeParams.reserved_1 = 0;
            reqGetIeParams.reserved_2 = 0;

            // LengthOfIpStruct stays 0 unless the native call fills it, and the check after the
            // call relies on that.
            resGetIeParams.LengthOfIpStruct = 0;
            resGetIeParams.IpStruct = new S7DosStruct.IPSTRUCT
            {
                IpActive = false,
                LocalIpAddress = 0,
                LocalSubnetMask = 0,
                LocalDefaultRouter = 0
            };
            resGetIeParams.LengthOfDhcpStruct = 0;
            resGetIeParams.DhcpStruct = new S7DosStruct.DHCPSTRUCT
            {
                DhcpActive = false,
                ServerIpAddress = 0,
                LocalSubnetMask = 0,
                LocalDefaultRouter = 0,
                NextDHCPDatasetID = 0,
                optioncode1 = 0,
                optionlength1 = 0,
                optionvalue1 = Enumerable.Repeat<byte>(0, 250).ToArray()
            };

            // A failed SetNetworkParam, a nonzero result or an empty IP structure makes the method
            // return false, which drops the node from GetDeviceNetworkParams.
            if (SetNetworkParam(2, 1, 0))
            {
                try
                {
                    int result = S7DosFuncs.S7ie_GetIeParam(this.rhs7dos, (IntPtr)0, IntPtr.Zero, 0, ref reqGetIeParams, Marshal.SizeOf(reqGetIeParams), ref resGetIeParams, Marshal.SizeOf(resGetIeParams), ref errorType);
                    if (0 == result && resGetIeParams.LengthOfIpStruct > 0)
                    {
                        // The native values arrive as host-order integers. HostToNetworkOrder
                        // flips them so that IPAddress(long) yields the usual dotted form: on a
                        // little-endian machine, 0xC0A8000A becomes 0x0A00A8C0, which IPAddress
                        // shows as 192.168.0.10.
                        uint ipNum = (uint)IPAddress.HostToNetworkOrder((int)resGetIeParams.IpStruct.LocalIpAddress);
                        device[LOCAL_IPADDRESS] = new IPAddress(ipNum);

                        uint maskNum = (uint)IPAddress.HostToNetworkOrder((int)resGetIeParams.IpStruct.LocalSubnetMask);
                        device[LOCAL_SUBNETMASK] = new IPAddress(maskNum).ToString();

                        uint gwNum = (uint)IPAddress.HostToNetworkOrder((int)resGetIeParams.IpStruct.LocalDefaultRouter);
                        device[LOCAL_GATEWAY] = new IPAddress(gwNum).ToString();
                        // Gateway and default router hold the same value. LOCAL_IPADDRESS stays an
                        // IPAddress, while the mask and gateway are stored as strings.
                        device[LOCAL_DEFAULROUTER] = device[LOCAL_GATEWAY];
                        device[DHCP_ACTIVE] = resGetIeParams.DhcpStruct.DhcpActive;

                        //officel tool used this to parse.
                        var oridata = new byte[resGetIeParams.DhcpStruct.optionvalue1.Length + 1];
                        oridata[0] = resGetIeParams.DhcpStruct.optionlength1;
                        Array.Copy(resGetIeParams.DhcpStruct.optionvalue1, 0, oridata, 1, resGetIeParams.DhcpStruct.optionvalue1.Length);
                        string optionvalue1_str = Encoding.Default.GetString(oridata).Trim('\0');
                        
                        //Smart Panel device's DHCP_ClientID will be seperated via commas and in following sequency. 
                        //CompanyName,DisplayDeviceType,DeviceType,MLFB,HWVersion,FWVersion,SerialNumber[,DNSAddress]
                        
                        if (!string.IsNullOrEmpty(optionvalue1_str))
                        {
                            string[] parse_data = optionvalue1_str.Split(',');
                            // Fields are taken only when there are at least seven and the first
                            // two equal COMPANY_NAME and DISPLAY_DEVICE_TYPE. Otherwise the device
                            // keeps just its IP data, and the method still returns true.
                            if (parse_data.Length >= 7 && parse_data[0].Equals(TransferOnlineAccessService.COMPANY_NAME) && parse_data[1].Equals(DISPLAY_DEVICE_TYPE))
                            {
                                device[FW_VERSION] = FormatFWVersionStr(parse_data[5]);
                                device[DEVICE_TYPE] = FormatDeviceTypeStr(parse_data[2]);
                                device[MLFB] = parse_data[3];
                                device[HW_VERSION] = parse_data[4];
                                device[SERIAL_NUMBER] = parse_data[6];
                                device[DHCP_CLIENTID] = optionvalue1_str;
                                // The eighth field is stored as DNS only for non-V5 devices. For
                                // V5 devices, GetDeviceNetworkParams reads the DNS from the
                                // station-name bytes instead.
                                if (!IsV5Device(device[DEVICE_TYPE].ToString(), device[FW_VERSION].ToString()))
                                {
                                    if (parse_data.Length >= 8)
                                    {
                                        device[LOCAL_DNSADDRESS] = parse_data[7];
                                    }
                                }
                            }
                        }

                        return (result == 0);
                    }
                }
                catch (Exception ex)
                {
                    ErrorService.AddMessage(this, OutputChannels.EngineeringStatus, (uint)MessageClasses.EngineeringData, MessageLevels.Error, string.Empty, string.Empty, ex, string.Empty);
                }
            }

            return false;
        }

        /// <summary>
        /// Shows the device location.
        /// </summary>
        [SecurityCritical]
        public bool ShowDeviceLocation(IDeviceOnlineAccess device)
        {
            // A null device returns false without touching the network. The MAC string is
            // converted back to six bytes for the request.
            if (device != null)
            {
                S7DosStruct.S7IE_REQ_ShowLocation s7IE_REQ_ShowLocation;
                s7IE_REQ_ShowLocation.LengthOfMACAddress = 6;
                s7IE_REQ_ShowLocation.reserved_1 = 0;
                s7IE_REQ_ShowLocation.MACAddress = TypeConverter.MacAddressStrToBytes(device.MACAddress);
                s7IE_REQ_ShowLocation.CD7Protocol = 0;
                s7IE_REQ_ShowLocation.Modifier = 0;
                try
                {
                    // Returns true only when SetNetworkParam succeeds and the native call returns
                    // 0. Exceptions are reported and give false.
                    if (SetNetworkParam())
                    {
                        return S7DosFuncs.S7ie_ShowLocation(rhs7dos, (IntPtr)0, IntPtr.Zero, 0, ref s7IE_REQ_ShowLocation, Marshal.SizeOf(s7IE_REQ_ShowLocation)) == 0;
                    }
                }
                catch (Exception ex)
                {
                    ErrorService.AddMessage(this, OutputChannels.EngineeringStatus, (uint)MessageClasses.EngineeringData, MessageLevels.Error, string.Empty, string.Empty, ex, string.Empty);
                }
            }

            return false;
        }

        /// <summary>
        /// Sets the I e params.
        /// </summary>
        /// <param name="input_ip">The new value of local IP address.</param>
        [SecurityCritical]
        public S7DosError SetIeParams(string input_ip, string input_netmask, string input_gateway, IDeviceOnlineAccess device)
        {
            // A null device, a failed SetNetworkParam(2, 1, 0) or an exception gives SetIpFailed.
            // The result of the first SetNetworkParam call is not checked.
            if (device != null)
            {
                SetNetworkParam();
                S7DosStruct.S7IE_REQ_SetIeParams s7IE_REQ_SetIeParams = new S7DosStruct.S7IE_REQ_SetIeParams();

                uint ipNum = (uint)IPAddress.NetworkToHostOrder(BitConverter.ToInt32(IPAddress.Parse(input_ip ?? device.LocalIPAddress.ToString()).GetAddressBytes(), 0));
                uint maskNum = (uint)IPAddress.NetworkToHostOrder(BitConverter.ToInt32(IPAddress.Parse(input_netmask ?? device.LocalSubnetMask.ToString()).GetAddressBytes(), 0));
                uint gwNum = (uint)IPAddress.NetworkToHostOrder(BitConverter.ToInt32(IPAddress.Parse(input_gateway ?? device.LocalGateway.ToString()).GetAddressBytes(), 0));

                s7IE_REQ_SetIeParams.LengthOfMACAddress = 6;
                s7IE_REQ_SetIeParams.reserved_1 = 0;
                s7IE_REQ_SetIeParams.MACAddress = TypeConverter.MacAddressStrToBytes(device.MACAddress);
                s7IE_REQ_SetIeParams.CD7Protocol = 0;
                // Each set request in this class uses RemanetStorage 1, a 6-byte MAC length and
                // protocol 0.
                s7IE_REQ_SetIeParams.RemanetStorage = 1;
                S7DosStruct.IPSTRUCT ipStruct = new S7DosStruct.IPSTRUCT();
                // Only the IP structure gets a nonzero length here; the DHCP structure length
                // stays 0.
                s7IE_REQ_SetIeParams.LengthOfIpStruct = (ushort)Marshal.SizeOf(ipStruct);
                s7IE_REQ_SetIeParams.IpStruct = new S7DosStruct.IPSTRUCT
                {
                    IpActive = true,
                    LocalIpAddress = ipNum,
                    LocalSubnetMask = maskNum,
                    LocalDefaultRouter = gwNum
                };
                if (SetNetworkParam(2, 1, 0))
                {
                    try
                    {
                        return (S7DosFuncs.S7ie_SetIeParam(this.rhs7dos, IntPtr.Zero, IntPtr.Zero, 0, ref s7IE_REQ_SetIeParams, Marshal.SizeOf(s7IE_REQ_SetIeParams)) == 0) ? S7DosError.NoError : S7DosError.SetIpFailed;
                    }
                    catch (Exception ex)
                    {
                        ErrorService.AddMessage(this, OutputChannels.EngineeringStatus, (uint)MessageClasses.EngineeringData, MessageLevels.Error, string.Empty, string.Empty, ex, string.Empty);
                    }
                }
            }

            return S7DosError.SetIpFailed;
        }

        /// <summary>
        /// Sets the Dynamic Host Configuration Protocol
        /// </summary>
        /// <param name="device">The device with DHCP</param>
        /// <returns>S7 Dos Error</returns>
        [SecurityCritical]
        public S7DosError SetIeParamsDHCP(string input_dns, IDeviceOnlineAccess device)
        {
            // A null device, an empty or over-long DNS text, a failed SetNetworkParam(2, 1, 0) or
            // an exception gives SetIpFailed.
            if (device != null)
            {
                SetNetworkParam();
                S7DosStruct.S7IE_REQ_SetIeParams s7IE_REQ_SetIeParams = new S7DosStruct.S7IE_REQ_SetIeParams();

                s7IE_REQ_SetIeParams.LengthOfMACAddress = 6;
                s7IE_REQ_SetIeParams.reserved_1 = 0;
                s7IE_REQ_SetIeParams.MACAddress = TypeConverter.MacAddressStrToBytes(device.MACAddress);
                s7IE_REQ_SetIeParams.CD7Protocol = 0;
                s7IE_REQ_SetIeParams.RemanetStorage = 1;
                S7DosStruct.DHCPSTRUCT dhcpStruct = new S7DosStruct.DHCPSTRUCT();
                s7IE_REQ_SetIeParams.LengthOfDhcpStruct = (ushort)Marshal.SizeOf(dhcpStruct);

                // A null DNS text becomes empty. Empty text, like text longer than 250 bytes,
                // returns SetIpFailed before any request is sent.
                byte[] dnsByte = System.Text.Encoding.Default.GetBytes(input_dns ?? string.Empty);
                //there's no meaning for devices below v5.0.0.0, so there will throw an exception of index out of range...
                if (dnsByte.Length == 0 || dnsByte.Length > 250)
                {
                    return S7DosError.SetIpFailed;
                }
                byte[] optionvalue1 = new byte[250];
                // The fourth byte of the dataset id is the text length plus two, and BitConverter
                // packs the four bytes in the machine's byte order. For a 3-byte text the bytes
                // are 00 00 3D 05.
                byte[] nextDHCPDatasetID = new byte[] { 0x00, 0x00, 0x3d, (byte)(dnsByte.Length + 2) };
                //remove the first byte of string
                System.Array.Copy(dnsByte, 1, optionvalue1, 0, dnsByte.Length - 1);
                s7IE_REQ_SetIeParams.DhcpStruct = new S7DosStruct.DHCPSTRUCT
                {
                    DhcpActive = true,
                    ServerIpAddress = 0,
                    LocalSubnetMask = 0,
                    LocalDefaultRouter = 0,
                    NextDHCPDatasetID = BitConverter.ToUInt32(nextDHCPDatasetID, 0),
                    optioncode1 = 0,
                    optionlength1 = dnsByte[0],
                    optionvalue1 = optionvalue1
                };
                if (SetNetworkParam(2, 1, 0))
                {
                    try
                    {
                        return (S7DosFuncs.S7ie_SetIeParam(this.rhs7dos, IntPtr.Zero, IntPtr.Zero, 0, ref s7IE_REQ_SetIeParams, Marshal.SizeOf(s7IE_REQ_SetIeParams)) == 0) ? S7DosError.NoError : S7DosError.SetIpFailed;
                    }
                    catch (Exception ex)
                    {
                        ErrorService.AddMessage(this, OutputChannels.EngineeringStatus, (uint)MessageClasses.EngineeringData, MessageLevels.Error, string.Empty, string.Empty, ex, string.Empty);
                    }
                }
            }

            return S7DosError.SetIpFailed;
        }

        /// <summary>
        /// Sets the name of the station.
        /// SetNameOfStation prepares the setting of a station name. By permanent setting of the station name to the
        ///  communication-capable device with the function call S7ie_SetNameOfStation, the information becomes active.
        /// </summary>
        [SecurityCritical]
        public S7DosError SetStationName(string input_stationName, string input_dns, IDeviceOnlineAccess device)
        {
            // Returns SetStationNameFailed for a null device, an empty V5 DNS text, a failed
            // network-parameter call or an exception.
            if (device != null)
            {
                SetNetworkParam();
                S7DosStruct.S7IE_REQ_SetNameOfStation s7IE_REQ_SetNameOfStation = new S7DosStruct.S7IE_REQ_SetNameOfStation();

                // A null name keeps the device's current name. The size passed to the native call
                // is the struct size plus 4 + 256, not Marshal.SizeOf alone.
                string stationName = input_stationName ?? device.StationName;
                int reqStructSize = Marshal.SizeOf(s7IE_REQ_SetNameOfStation) + 4 + 256;

                s7IE_REQ_SetNameOfStation.LengthOfMACAddress = 6;
                s7IE_REQ_SetNameOfStation.reserved_1 = 0;
                s7IE_REQ_SetNameOfStation.MACAddress = TypeConverter.MacAddressStrToBytes(device.MACAddress);
                s7IE_REQ_SetNameOfStation.CD7Protocol = 0;
                s7IE_REQ_SetNameOfStation.RemanetStorage = 1;
                s7IE_REQ_SetNameOfStation.reserved_2 = 0;
                s7IE_REQ_SetNameOfStation.StationName = new byte[255];

                //for smartv5.0.0.0, it needs to provide the DNS server
                if (IsV5Device(device.DeviceType, device.FWVersion))
                {
                    // V5 devices store the name, then '#', then the DNS bytes from GetByteArray.
                    // An empty DNS fails at once, and a part that is not a number from 0 to 255
                    // makes byte.Parse throw before the try block.
                    string dns = input_dns ?? device.LocalDNSAddress.ToString();
                    if (dns.Length == 0)
                    {
                        return S7DosError.SetStationNameFailed;
                    }
                    byte[] dnsBytes = GetByteArray(dns);
                    stationName = stationName + "#";
                    //Write V5 stationName bytes
                    var v5nameBytes = Encoding.Default.GetBytes(stationName);
                    v5nameBytes.CopyTo(s7IE_REQ_SetNameOfStation.StationName, 0);
                    //Write V5 stationName/DNS bytes
                    var tempLength = v5nameBytes.Length;
                    for (int i = tempLength; i < tempLength + dnsBytes.Length; i++)
                    {
                        s7IE_REQ_SetNameOfStation.StationName[i] = dnsBytes[i - tempLength];
                    }
                    s7IE_REQ_SetNameOfStation.LengthOfStationName = (byte)(stationName.Length + dnsBytes.Length);
                }
                else
                {
                    // Other devices get the plain encoded name, with its character count as the
                    // length.
                    s7IE_REQ_SetNameOfStation.LengthOfStationName = (byte)stationName.Length;
                    Encoding.Default.GetBytes(stationName).CopyTo(s7IE_REQ_SetNameOfStation.StationName, 0);
                }
                if (SetNetworkParam(2, 1, 0))
                {
                    try
                    {
                        return (S7DosFuncs.S7ie_SetNameOfStation(rhs7dos, IntPtr.Zero, IntPtr.Zero, 0, ref s7IE_REQ_SetNameOfStation, reqStructSize) == 0) ? S7DosError.NoError : S7DosError.SetStationNameFailed;
                    }
                    catch (Exception ex)
                    {
                        ErrorService.AddMessage(this, OutputChannels.EngineeringStatus, (uint)MessageClasses.EngineeringData, MessageLevels.Error, string.Empty, string.Empty, ex, string.Empty);
                    }
                }
            }

            return S7DosError.SetStationNameFailed;
        }

        /// <summary>
        /// Close the S7DOS connection after communication with the smart line.
        /// </summary>
        [SecurityCritical]
        public bool CloseS7DosDB()
        {
            int result = -1;
            // Returns false when no handle is open, when S7db_close returns nonzero or when it
            // throws.
            if (rhs7dos != IntPtr.Zero) {
                try
                {
                    result = S7DosFuncs.S7db_close(rhs7dos, IntPtr.Zero,IntPtr.Zero);
                }
                catch (Exception ex)
                {
                    ErrorService.AddMessage(this, OutputChannels.EngineeringStatus, (uint)MessageClasses.EngineeringData, MessageLevels.Error, string.Empty, string.Empty, ex, string.Empty);
                }
            }

            return (result == 0);
        }

        /// <summary>
        /// Gets the NIC.
        /// </summary>
        /// <param name="index">The index.</param>
        [SecurityCritical]
        public S7DosError GetNIC(int index, out string nicName)
        {
            // lengthName and length_value are passed by ref as the buffer lengths for the two
            // lookup calls.
            int lengthName = 259;
            int result = -1;
            bool isValidNic = false;

            string found_nic = String.Empty;

            try
            {
                // Reads the entry at index from the H1 list. The NIC is accepted only if its
                // DeviceID equals MSTCP.
                result = S7DosFuncs.LogDeviceGetEnum("H1", index, out found_nic, ref lengthName);
                if (0 == result)
                {
                    int length_value = 200;
                    string found_device_id;
                    if (0 == S7DosFuncs.LogDeviceGetValue(found_nic, "DeviceID", out found_device_id, ref length_value))
                    {
                        isValidNic = found_device_id.Equals("MSTCP");
                    }
                }
            }
            catch (Exception ex)
            {
                ErrorService.AddMessage(this, OutputChannels.EngineeringStatus, (uint)MessageClasses.EngineeringData, MessageLevels.Error, string.Empty, string.Empty, ex, string.Empty);
            }
            // NoError only means the enumeration succeeded. An entry with another DeviceID still
            // returns NoError but with an empty nicName, so callers have to check the name as well
            // as the error.
            nicName = isValidNic ? found_nic : string.Empty;
            return (result == 0) ? S7DosError.NoError : S7DosError.GetNicError;
        }

        #region sharpsnmplib functions
        /// <summary>
        /// Stops all sharpsnmplib communiaction.
        /// </summary>
        public void StopSNMPCommunication()
        {
            // The broadcast loop in SendSNMPRequestAsync stops at its next check, because it exits
            // once sendCancelTokenSource is null or cancelled.
            this.sendCancelTokenSource?.Cancel();
            this.sendCancelTokenSource?.Dispose();
            this.sendCancelTokenSource = null;
        }

        /// <summary>
        /// Using ping to check if the device is connected(reachable).
        /// </summary>
        /// <param name="selectedIP">The selected ip.</param>
        public IPStatus Connection(IPAddress selectedIP)
        {
            // Any exception from Ping.Send leaves the status at TimedOut, so an invalid target
            // looks the same as a real timeout. The timeout is 2000 ms.
            IPStatus status = IPStatus.TimedOut;
            using Ping newPing = new Ping();

            try
            {
                status = newPing.Send(selectedIP, 2000).Status;
            }
            catch (Exception)
            {
            }

            return status;
        }

        /// <summary>
        /// Getting S7DOS handle asynchronously
        /// </summary>
        /// <param name="nic">network interface card name</param>
        /// <returns>action event error occured when getting handle</returns>
        public async Task<S7DosError> AsyncSetS7DosConnection(string nic)
        {
            // Runs the blocking connection setup on a thread-pool thread.
            return await Task.Run(() => SetS7DosConnection(nic));
        }

        /// <summary>
        /// Asynchronously getting all the devies in the same subnet
        /// </summary>
        /// <returns>parsed packet list ready for data updates</returns>
        public async Task<List<Hashtable>> AsyncGetLifeLists()
        {
            // Runs GetAccessibleDevices, which adds the SNMP step, rather than GetLifeLists alone.
            return await Task.Run(() => GetAccessibleDevices());
        }

        /// <summary>
        /// Asynchronously getting device's connection status
        /// </summary>
        /// <param name="selectedIP">device selected IPAddress</param>
        /// <returns>return IPStatus</returns>
        public async Task<IPStatus> AsyncConnection(IPAddress selectedIP)
        {
            // Unlike Connection, this does not catch exceptions from Ping.Send; they surface
            // through the returned task.
            return await Task.Run(() =>
            {
                using Ping newPing = new Ping();
                return newPing.Send(selectedIP, 2000).Status;
            });
        }

        /// <summary>
        /// Asynchronously set device's network params
        /// </summary>
        /// <param name="deviceOnlineAccess">the current device</param>
        /// <param name="inputParams">network parameters ip,gateway and netmask</param>
        /// <returns>return S7DOS error</returns>
        public async Task<S7DosError> AsyncSetIeParams(IDeviceOnlineAccess deviceOnlineAccess, string[] inputParams)
        {
            // inputParams must hold at least four elements: index 1 is the IP, 2 the netmask and 3
            // the gateway, where null keeps the current value.
            return await Task.Run(() => SetIeParams(inputParams[1], inputParams[2], inputParams[3], deviceOnlineAccess));
        }

        /// <summary>
        /// Asynchronously set device's name and DNS。
        /// </summary>
        /// <param name="deviceOnlineAccess">the current device</param>
        /// <param name="inputParams">station name and DNS</param>
        /// <returns>return S7DOS error</returns>
        public async Task<S7DosError> AsyncSetStationName(IDeviceOnlineAccess deviceOnlineAccess, string[] inputParams)
        {
            // inputParams[0] is the station name, and [1] is the DNS text used for V5 devices.
            return await Task.Run(() => SetStationName(inputParams[0], inputParams[1], deviceOnlineAccess));
        }

        /// <summary>
        /// Get advanced device information with lower rate blocking issues.
        /// </summary>
        /// <param name="deviceOnlineAccess">device that needs to search advanced parameters</param>
        public void GetSingleAdvancedInformation(ref Hashtable deviceOnlineAccess)
        {
            // The hashtable must contain IP_ADDRESS, because IPAddress.Parse throws on null before
            // any try block. Every OID is requested in five rounds, and each successful reply
            // fills the table again.
            string selectedIP = deviceOnlineAccess[IP_ADDRESS]?.ToString();
            string sourceMac = deviceOnlineAccess[MAC_ADDRESS]?.ToString().Replace('-', ':');
            var targetEndpoint = new IPEndPoint(IPAddress.Parse(selectedIP), 161);
            for (int i = 0; i < 5; i++)
            {
                foreach (var oidListItem in this.oidList)
                {
                    var message = new GetRequestMessage(this.requestIDGenerator.NextId,
                        VersionCode.V1,
                        new OctetString("public"),
                        new List<Variable>()
                        {
                            new Variable(new ObjectIdentifier(oidListItem))
                        });

                    try
                    {
                        // Requests use SNMP v1 with community public on port 161. Replies with an
                        // error status are not parsed, and any exception, such as a timeout, is
                        // swallowed so the remaining rounds still run.
                        var response = message.GetResponse(3, targetEndpoint);
                        if (response.Pdu().ErrorStatus.ToErrorCode() != ErrorCode.NoError)
                        {
                            ErrorException.Create(
                                "error in response",
                                IPAddress.Parse(selectedIP),
                                response);
                        }
                        else
                        {
                            // Without a MAC, the reply is applied directly to this table. With
                            // one, it goes through the MAC-matching overload, which fills the
                            // table only when its MAC and STATION_TYPE match.
                            if (string.IsNullOrEmpty(sourceMac))
                            {
                                ParseSnmpMessage(response, deviceOnlineAccess);
                            }
                            else
                            {
                                ParseSnmpMessage(new Tuple<string, ISnmpMessage>(sourceMac, response), new List<Hashtable> { deviceOnlineAccess });
                            }
                        }
                    }
                    catch { }
                }
            }
        }

        /// <summary>
        /// Gets the accessible devices.
        /// </summary>
        private List<Hashtable> GetAccessibleDevices()
        {
            // Runs discovery first and starts SNMP only when devices were found. An empty result
            // posts a localized message and returns the empty list.
            List<Hashtable> deviceOnlineAccesses = this.GetLifeLists();
            int deviceCount = deviceOnlineAccesses.Count;
            if (deviceCount > 0)
            {
                this.sendCancelTokenSource?.Dispose();
                // When the budget elapses, the token is cancelled and the send loop stops. For
                // example, 4 devices give min(2000, 10000) = 2000 ms.
                this.sendCancelTokenSource = new CancellationTokenSource(Math.Min((TransferOnlineAccessService.SEND_TIME_OUT_SPAN * deviceCount), TransferOnlineAccessService.MAX_TIME_OUT_SPAN));

                //UDP packets producer
                Task taskSendSNMPRequest = Task.Factory.StartNew(() => this.SendSNMPRequestAsync(deviceOnlineAccesses), this.sendCancelTokenSource.Token);

                Task.WaitAll(taskSendSNMPRequest);
                ParsePacket(deviceOnlineAccesses);
            }
            else
            {
                ErrorService.AddMessage(this, OutputChannels.General, (uint)MessageClasses.EngineeringData, MessageLevels.Error, new MultiLanguageString("noLiveDeviceFound.Text", typeof(TransferOnlineAccessService)).ToString());
            }
            return deviceOnlineAccesses;
        }

        /// <summary>
        /// Gets the information such as the index of the NIC got with S7DOS
        /// and the NetworkInterface reports
        /// </summary>
        private void GetInterfaceInfo()
        {
            // Picks the first interface whose Description occurs inside the S7Dos NIC name, or
            // null if none does.
            this.interfaceFromDotNet = NetworkInterface.GetAllNetworkInterfaces()
                                                .Where(x => this.interfaceNameFromS7Dos.Contains(x.Description))
                                                .FirstOrDefault();
        }

        /// <summary>
        /// sharpsnmplib Client/Device runs asynchronously.
        /// Send with customized edit data below to client ports.
        /// </summary>
        private void SendSNMPRequestAsync(List<Hashtable> deviceOnlineAccesses)
        {
            // filter out V5 devices that already returned all the required information from the initial scanning
            IEnumerable<Hashtable> deviceOnlineAccessesForSNMP = deviceOnlineAccesses.Where(d => d[STATION_TYPE].ToString().Equals(DISPLAY_DEVICE_TYPE))
                                                                                    .GroupBy(x => x[IP_ADDRESS].ToString())
                                                                                    .Where(g => g.Count() == 1)
                                                                                    .Select(g => g.ElementAt(0));

            // Broadcast SNMP Request loop
            while (!this.sendCancelTokenSource?.IsCancellationRequested ?? false)
            {
                // Only devices whose STATION_TYPE equals DISPLAY_DEVICE_TYPE and whose IP is
                // unique among them are queried. The query is lazy, so it is re-evaluated on each
                // pass and by Count() below. getPacketCnt counts the error-free replies in the
                // current pass.
                int getPacketCnt = 0;
                foreach (var device in deviceOnlineAccessesForSNMP)
                {
                    // CheckDeviceInformationCompleteness returns true when FW version, device type
                    // and MLFB are all empty, so only devices that GetIeParams could not describe
                    // are queried.
                    if (CheckDeviceInformationCompleteness(device))
                    {
                        string selectedIP = device[IP_ADDRESS]?.ToString();
                        string sourceMac = device[MAC_ADDRESS]?.ToString().Replace('-', ':');
                        var targetEndpoint = new IPEndPoint(IPAddress.Parse(selectedIP), 161);
                        foreach (var oidListItem in this.oidList)
                        {
                            var message = new GetRequestMessage(this.requestIDGenerator.NextId,
                                VersionCode.V1,
                                new OctetString("public"),
                                new List<Variable>()
                                {
                            new Variable(new ObjectIdentifier(oidListItem))
                                });
                            try
                            {
                                // Each reply is queued with the MAC in colon form, the key
                                // ParseSnmpMessage uses to find the device. Timeouts and other
                                // exceptions are swallowed, and the device is tried again on the
                                // next pass.
                                var response = message.GetResponse(1, targetEndpoint);
                                if (response.Pdu().ErrorStatus.ToErrorCode() != ErrorCode.NoError)
                                {
                                    ErrorException.Create(
                                        "error in response",
                                        IPAddress.Parse(selectedIP),
                                        response);
                                }
                                else
                                {
                                    getPacketCnt++;
                                    consumerQueue.Enqueue(new Tuple<string, ISnmpMessage>(sourceMac, response));
                                }
                            }
                            catch { }
                        }
                    }
                }
                // The loop ends early once the error-free replies in one pass equal the number of
                // filtered devices. Otherwise it repeats until the token's timeout cancels it.
                if (getPacketCnt == deviceOnlineAccessesForSNMP.Count())
                {
                    sendCancelTokenSource.Cancel();
                    sendCancelTokenSource.Dispose();
                    sendCancelTokenSource = null;
                }
            }
        }

        /// <summary>
        /// Parses the packet.
        /// </summary>
        private void ParsePacket(List<Hashtable> deviceOnlineAccesses)
        {
            // Drains every queued reply. ParseSnmpMessage ignores replies whose MAC matches no
            // device in the list.
            while (consumerQueue.TryDequeue(out Tuple<string, ISnmpMessage> packetTuple))
            {
                if (packetTuple != null)
                {
                    ParseSnmpMessage(packetTuple, deviceOnlineAccesses);
                }
            }
        }

        /// <summary>
        /// Parses the snmp message.
        /// </summary>
        /// <param name="packet">The incoming sharpsnmplib message.</param>
        private void ParseSnmpMessage(Tuple<string, ISnmpMessage> packet, List<Hashtable> deviceOnlineAccesses)
        {
            // Uses only a reply whose first variable is not Null and whose OID is in oidList. Its
            // text is split at commas and applied to the first device whose hyphenated MAC,
            // rewritten with colons, equals the packet's MAC and whose STATION_TYPE is
            // DISPLAY_DEVICE_TYPE. Exceptions from FillDeviceDetails are swallowed, and fields
            // already written stay set.
            string sourceMac = packet.Item1;
            Variable variable = packet.Item2.Scope.Pdu.Variables[0];
            if (variable.Data.TypeCode != SnmpType.Null && this.oidList.Contains(variable.Id.ToString()))
            {
                string[] substr = variable.ToString().Split(',');
                Hashtable targetDevice = deviceOnlineAccesses.Where(x => x[MAC_ADDRESS]?.ToString().Replace('-', ':') == sourceMac && x[STATION_TYPE].ToString().Equals(DISPLAY_DEVICE_TYPE)).FirstOrDefault();
                if (targetDevice != null)
                {
                    try
                    {
                        FillDeviceDetails(targetDevice, substr);
                    }
                    catch { }
                }
            }
        }

        /// <summary>
        /// Parses the SNMP message.
        /// </summary>
        /// <param name="packet">The packet.</param>
        /// <param name="targetDevice">The target device.</param>
        private void ParseSnmpMessage(ISnmpMessage packet, Hashtable targetDevice)
        {
            // Applies the same variable checks as the tuple overload, but the target is given
            // directly, so no MAC matching happens. The target needs a STATION_TYPE entry equal to
            // DISPLAY_DEVICE_TYPE.
            Variable variable = packet.Scope.Pdu.Variables[0];
            if (variable.Data.TypeCode != SnmpType.Null && this.oidList.Contains(variable.Id.ToString()))
            {
                string[] substr = variable.ToString().Split(',');
                if (targetDevice != null && targetDevice[STATION_TYPE].ToString().Equals(DISPLAY_DEVICE_TYPE))
                {
                    try
                    {
                        FillDeviceDetails(targetDevice, substr);
                    }
                    catch { }
                }
            }
        }

        /// <summary>
        /// Fills the device details.
        /// </summary>
        /// <param name="targetDevice">The target device.</param>
        /// <param name="substr">The substring from the sharpsnmplib messageg.</param>
        private void FillDeviceDetails(Hashtable targetDevice, string[] substr)
        {
            // 8.7.7.3
            // Support software: Siemens:         SW:                          V5.2.SP1.Upd1
            // Support software: Siemens:         SW:5.3
            // 8.8.8.1
            // Support software: Siemens:         SW:                          5.4.0.0_4
            string support_software_from_snmp = substr.Where(x => x.Contains("SW:"))
                            .FirstOrDefault()?.Replace("SW:", "")
                            .Trim() ?? String.Empty;
            targetDevice[FW_VERSION] = FormatFWVersionStr(support_software_from_snmp);

            // Siemens:         WELRATOR:                  Smart Line HMI
            // Siemens:         WELRATOR:                  Smart Panel HMI
            // Siemens:         WELRATOR:                  Smart Panel Plus HMI
            // Siemens:         WELRATOR:SMART_LINE_HMI    Smart Line HMI
            // Siemens:         WELRATOR:SMART_PANEL_HMI   Smart Panel HMI
            // Siemens:         WELRATOR:SMART_PANEL_PLUS_HMI Smart Panel Plus HMI
            //8.8.8.2
            // Siemens:         WELRATOR:Smart_HMI Smart Panel HMI
            // Siemens:         WELRATOR:Smart_HMI Smart Panel Plus HMI
            string devicetype_from_snmp = substr.Where(x => x.Contains("Smart"))
                                                    .FirstOrDefault()?.Replace("Smart Smart", "Smart").Trim() ?? String.Empty;
            // The first piece containing Smart, with a doubled word collapsed, goes through
            // FormatDeviceTypeStr. SERIAL_NUMBER and HW_VERSION below follow the same first-match
            // rule and fall back to empty strings.
            targetDevice[DEVICE_TYPE] = FormatDeviceTypeStr(devicetype_from_snmp);

            // Siemens:         HW:Q1217 SV-160718-HD000123
            // Siemens:         HW:              SV-110716-RN000169
            targetDevice[SERIAL_NUMBER] = substr.Where(x => x.Contains("SV-"))
                                .FirstOrDefault()?.Trim() ?? String.Empty;

            // Siemens:         HW:1.1    SV-160718-HD000123
            // Siemens:         HW:4.0
            targetDevice[HW_VERSION] = substr.Where(x => x.Contains("HW:"))
                                                .FirstOrDefault()?.Replace("HW:", "")
                                                .Trim() ?? String.Empty;

            // Siemens.SMART_LINE_HMI,6AV6647-0AB11-3AX0_1.1,_6.17.0.0
            targetDevice[MLFB] = substr[TransferOnlineAccessService.MLFB_INDEX]?.Trim() ?? String.Empty;
        }

        /// <summary>
        /// 6.17.0.0_2-083b -> 6.17.0.0
        /// </summary>
        private string FormatFWVersionStr(string oriStr)
        {
            string formatedStr = string.Empty;
            if (!string.IsNullOrEmpty(oriStr))
            {
                string fwUpdateStr = oriStr.Contains("_", StringComparison.CurrentCulture) ? oriStr.Remove(oriStr.IndexOf("_")) : oriStr;
                string[] fwUpdateStrArray = fwUpdateStr.Split('.');
                foreach (string version_str in fwUpdateStrArray)
                {
                    string temp_str = string.Empty;
                    if (Int32.TryParse(version_str, out int temp))
                    {
                        temp_str = temp.ToString();
                    }
                    else
                    {
                        temp_str = version_str;
                    }
                    formatedStr += temp_str + ".";
                }
                //remove the last pointer
                formatedStr = formatedStr.TrimEnd('.');
            }
            return formatedStr;
        }

        /// <summary>
        /// Smart Line HMI -> Smart Line HMI
        /// Smart Panel HMI -> Smart Panel HMI
        /// SMART_LINE_HMI -> SMART LINE HMI
        /// SMART_PANEL_HMI -> SMART PANEL HMI
        /// IEV1_2_TP700_Comfort -> IE V1 2 TP700 Comfort
        /// </summary>
        private string FormatDeviceTypeStr(string oriStr)
        {
            // The first pattern inserts a space after a lowercase letter followed by a capital or
            // digit, and after a digit followed by a capital other than S. The second pattern
            // separates IE from a following V and digit, and then underscores become spaces.
            // IEV1_2_TP700_Comfort thus gives IE V1 2 TP700 Comfort.
            return Regex.Replace(Regex.Replace(oriStr, "(?<=[a-z])(?=[A-Z0-9])|(?<=[0-9])(?=[A-RT-Z])", " "), "(IE)(V\\d)", "IE $2").Replace('_', ' ');
        }

        /// <summary>
        /// Check if the device doesn't have MLFB, DeviceType, FWVersion information
        /// </summary>
        /// <param name="deviceOnlineAccess">device to check</param>
        private bool CheckDeviceInformationCompleteness(Hashtable deviceOnlineAccess)
        {
            // Returns true only when FW_VERSION, DEVICE_TYPE and MLFB are all missing or empty,
            // which is the condition under which SendSNMPRequestAsync queries a device.
            return (string.IsNullOrEmpty(deviceOnlineAccess[FW_VERSION]?.ToString()) && string.IsNullOrEmpty(deviceOnlineAccess[DEVICE_TYPE]?.ToString()) && string.IsNullOrEmpty(deviceOnlineAccess[MLFB]?.ToString()));
        }
        #endregion

        #region snmp device version function
        private byte[] GetByteArray(string dns)
        {
            string[] parts = dns.Split('.');
            byte[] dnsBytes = new byte[parts.Length];
            for (int i = 0; i < parts.Length; i++)
            {
                dnsBytes[i] = byte.Parse(parts[i]);
            }
            return dnsBytes;
        }

        public bool IsV5Device(string deviceType, string fwVersion)
        {
            return !deviceType.StartsWith("Smart Plus") && deviceType.StartsWith("Smart") && fwVersion.Equals("5.0.0.0");
        }

        public bool IsDeviceUnderV5(string deviceType)
        {
            // For Smart types other than Smart Plus, the last character is read as a digit and
            // compared with 5. A type ending in 3 returns true, and one ending in a letter returns
            // false.
            if (!deviceType.StartsWith("Smart Plus") && deviceType.StartsWith("Smart"))
            {
                if (int.TryParse(deviceType[deviceType.Length - 1].ToString(), out int version))
                {
                    return version <= 5;
                }
            }
            return false;
        }
        #endregion
    }
}
