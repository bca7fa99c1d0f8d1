/*
 * Contract for finding and configuring stations: S7DOS calls pick a network card, read the life
 * lists, and set IP parameters, DHCP or station names, while SNMP supplies device details and
 * reachability checks return System.Net.NetworkInformation's IPStatus. Device records travel as
 * Hashtables. Connection set-up, life lists, reachability, IE parameters and station naming also
 * come as Task-returning variants.
 */
using System.Collections;
using System.Net;
using System.Net.NetworkInformation;
using Siemens.Welrator.Hmi.Utah.Common.Services;
using Siemens.Welrator.Hmi.Utah.S7DosWrapper;

namespace Siemens.Welrator.Hmi.Utah.Transfer
{
    /// <summary>
    /// Accessible devices: the stations on the network over S7DOS and their details over SNMP.
    /// </summary>
    public interface ITransferOnlineAccessService
    {
        S7DosError SetS7DosConnection(string nic);

        /// <summary>
        /// All three limits default to 0 when left out.
        /// </summary>
        bool SetNetworkParam(byte max_repeat = 0, byte timeout = 0, byte discover_time = 0);

        List<Hashtable> GetLifeLists();

        /// <summary>
        /// Takes an S7DOS identify response and returns its network parameters as Hashtables, the
        /// record form GetLifeLists also returns.
        /// </summary>
        List<Hashtable> GetDeviceNetworkParams(S7DosStruct.S7IE_RES_Identify s7IE_RES_Identify);

        bool GetIeParams(S7DosStruct.CD7NODESTRUCT node, Hashtable device);

        bool ShowDeviceLocation(IDeviceOnlineAccess device);

        S7DosError SetIeParams(string input_ip, string input_netmask, string input_gateway, IDeviceOnlineAccess device);

        S7DosError SetIeParamsDHCP(string input_dns, IDeviceOnlineAccess device);

        S7DosError SetStationName(string input_stationName, string input_dns, IDeviceOnlineAccess device);

        bool CloseS7DosDB();

        S7DosError GetNIC(int index, out string nicName);

        void StopSNMPCommunication();

        IPStatus Connection(IPAddress selectedIP);

        Task<S7DosError> AsyncSetS7DosConnection(string nic);

        Task<List<Hashtable>> AsyncGetLifeLists();

        Task<IPStatus> AsyncConnection(IPAddress selectedIP);

        Task<S7DosError> AsyncSetIeParams(IDeviceOnlineAccess deviceOnlineAccess, string[] inputParams);

        Task<S7DosError> AsyncSetStationName(IDeviceOnlineAccess deviceOnlineAccess, string[] inputParams);

        /// <summary>
        /// Passed by ref, so an implementation may hand back a different Hashtable than it
        /// received.
        /// </summary>
        void GetSingleAdvancedInformation(ref Hashtable deviceOnlineAccess);

        bool IsV5Device(string deviceType, string fwVersion);

        bool IsDeviceUnderV5(string deviceType);
    }
}
