// Stand-in for the engineering system's framework: the device-type catalog, read from DeviceTypes.txt.
using System.Reflection;
using System.Reflection.Emit;
using Siemens.Welrator.Hmi.Utah.Common.Base;
using Siemens.Welrator.Hmi.Utah.Common.Services;

namespace Siemens.Welrator.Hmi.Utah.Framework
{
	public class DeviceTypeService : IDeviceTypeService
	{
		private readonly List<DeviceTypeInfo> deviceTypes = new List<DeviceTypeInfo>();

		public DeviceTypeService() : this(Path.Combine(AppContext.BaseDirectory, "DeviceTypes.txt"))
		{
		}

		public DeviceTypeService(string catalogFile)
		{
			// device types are classes of the host's device packages: one empty type stands for each entry
			ModuleBuilder module = AssemblyBuilder.DefineDynamicAssembly(new AssemblyName("DeviceTypes"), AssemblyBuilderAccess.Run).DefineDynamicModule("DeviceTypes");
			foreach (string line in File.ReadAllLines(catalogFile).Where(l => l.Length > 0 && !l.StartsWith('#')))
			{
				string[] columns = line.Split(';');
				Type type = module.DefineType("Device" + deviceTypes.Count, TypeAttributes.Public | TypeAttributes.Sealed).CreateType();
				deviceTypes.Add(new DeviceTypeInfo(type, columns[0], columns[1], columns[2], columns[3]));
			}
		}

		public IEnumerable<IDeviceTypeInfo> DeviceTypeInfoList => deviceTypes;

		public IDeviceTypeInfo GetDeviceTypeInfo(string device, bool requestedUnknownDevice)
		{
			return deviceTypes.FirstOrDefault(t => t.InternalVersionAndName == device || t.OfficialDeviceName == device || t.ProSaveName == device);
		}

		public IPropertyAccess GetDeviceTypeProxy(Type deviceType)
		{
			return deviceTypes.FirstOrDefault(t => t.DeviceType == deviceType);
		}

		private sealed class DeviceTypeInfo : IDeviceTypeInfo, IPropertyAccess
		{
			public DeviceTypeInfo(Type type, string officialName, string internalVersionAndName, string proSaveName, string proToolName)
			{
				DeviceType = type;
				OfficialDeviceName = officialName;
				InternalVersionAndName = internalVersionAndName;
				ProSaveName = proSaveName;
				ProToolName = proToolName;
			}

			public Type DeviceType { get; }

			public string InternalVersionAndName { get; }

			public string OfficialDeviceName { get; }

			public string OfficialDisplayDeviceName => OfficialDeviceName;

			public string ProSaveName { get; }

			public string ProToolName { get; }

			public object GetProperty(string name, out PropertyResults result)
			{
				result = PropertyResults.Passed;
				switch (name)
				{
					case "Transfer_ProSaveName":
						return ProSaveName;
					case "Transfer_ProToolName":
						return ProToolName;
				}
				result = PropertyResults.Failed;
				return null;
			}
		}
	}
}
