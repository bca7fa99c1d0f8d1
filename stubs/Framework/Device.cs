// Stand-in for the engineering system's framework: the HMI device of a project and its interface settings.
using Siemens.Welrator.Hmi.Utah.Common.Base;
using Siemens.Welrator.Hmi.Utah.Device;

namespace Siemens.Welrator.Hmi.Utah
{
	public interface IHmiDevice
	{
		string Name { get; }

		IContext Context { get; }

		DeviceInterfaceInfo DeviceInterface { get; }

		Type GetDeviceType();

		IDeviceTypeInfo GetDeviceTypeInfo();

		object GetDeviceTypeInfo(string typeInfoName);
	}
}

namespace Siemens.Welrator.Hmi.Utah.Device
{
	public class DeviceInterfaceInfo
	{
		public string InterfaceType { get; set; }

		public string Parameter1 { get; set; }

		public string Parameter2 { get; set; }
	}

	/// <summary>
	/// The interfaces that a device type offers.
	/// </summary>
	public class Device_Interfaces
	{
	}

	public class HmiDevice : IHmiDevice
	{
		private readonly IDeviceTypeInfo typeInfo;

		public HmiDevice(IContext context, string name, IDeviceTypeInfo typeInfo, DeviceInterfaceInfo deviceInterface)
		{
			Context = context;
			Name = name;
			this.typeInfo = typeInfo;
			DeviceInterface = deviceInterface;
		}

		public string Name { get; }

		public IContext Context { get; }

		public DeviceInterfaceInfo DeviceInterface { get; }

		public Type GetDeviceType()
		{
			return typeInfo.DeviceType;
		}

		public IDeviceTypeInfo GetDeviceTypeInfo()
		{
			return typeInfo;
		}

		public object GetDeviceTypeInfo(string typeInfoName)
		{
			return typeInfoName == nameof(Device_Interfaces) ? new Device_Interfaces() : null;
		}
	}
}

namespace Siemens.Welrator.Hmi.Utah.Project
{
	public interface IHmiProject
	{
	}

	public class HmiProject : IHmiProject
	{
	}
}
