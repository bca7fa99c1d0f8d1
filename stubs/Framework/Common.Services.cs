// Stand-in for the engineering system's framework: the host services that the transfer services ask for.
using System.Windows.Forms;
using Siemens.Welrator.Hmi.Utah.Common.Base;

namespace Siemens.Welrator.Hmi.Utah.Common.Services
{
	public interface IAppTransferManager
	{
		string GetImagePath(string deviceType);
	}

	public interface IConfiguration
	{
		string BaseDirectory { get; }
	}

	public interface IDeviceOnlineAccess
	{
		string MACAddress { get; }

		string StationName { get; }

		string DeviceType { get; }

		string FWVersion { get; }

		object LocalIPAddress { get; }

		object LocalSubnetMask { get; }

		object LocalGateway { get; }

		object LocalDNSAddress { get; }
	}

	public interface IDeviceProxyService
	{
		bool CheckProxyExists(Type proxyType, Type deviceType);

		IHmiObject CreateHmiDeviceProxy(Type proxyType, Type deviceType);
	}

	public interface IDeviceTypeService
	{
		IEnumerable<IDeviceTypeInfo> DeviceTypeInfoList { get; }

		IDeviceTypeInfo GetDeviceTypeInfo(string device, bool requestedUnknownDevice);

		IPropertyAccess GetDeviceTypeProxy(Type deviceType);
	}

	public interface IUIErrorService
	{
		DialogResult DisplayErrorMessage(Control owner, System.Windows.Forms.MessageBoxButtons buttons, UIErrorServiceLevel level, string caption, string message);
	}

	/// <summary>
	/// An accessible device as the host's online access view hands it to the services.
	/// </summary>
	public class DeviceOnlineAccess : IDeviceOnlineAccess
	{
		public string MACAddress { get; set; }

		public string StationName { get; set; }

		public string DeviceType { get; set; }

		public string FWVersion { get; set; }

		public object LocalIPAddress { get; set; }

		public object LocalSubnetMask { get; set; }

		public object LocalGateway { get; set; }

		public object LocalDNSAddress { get; set; }
	}
}
