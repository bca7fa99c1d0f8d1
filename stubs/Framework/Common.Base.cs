// Stand-in for the engineering system's framework: the base contracts of loadable services.
namespace Siemens.Welrator.Hmi.Utah.Common.Base
{
	public interface ILoadable
	{
		bool Attach(IContext context);

		void PostAttach();

		PreDetachResult PreDetach(bool canCloseQuery);

		void Detach();
	}

	public interface IContext : IServiceProvider
	{
		object Project { get; }

		void AddService(Type serviceType, object serviceInstance);
	}

	public enum PreDetachResult
	{
		Ok,
		Detach = Ok,
		Detached = Ok
	}

	[AttributeUsage(AttributeTargets.Class)]
	public sealed class UtahGlobalAttribute : Attribute
	{
	}

	[AttributeUsage(AttributeTargets.Class)]
	public sealed class UtahManagerServiceAttribute : Attribute
	{
	}

	public delegate void EnableCancelEventHandler(bool canBeCancelled);

	public interface IDeviceTypeInfo
	{
		Type DeviceType { get; }

		string InternalVersionAndName { get; }

		string OfficialDeviceName { get; }

		string OfficialDisplayDeviceName { get; }
	}

	public interface IHmiObject
	{
	}

	public interface IPropertyAccess
	{
		object GetProperty(string name, out PropertyResults result);
	}

	public enum PropertyResults
	{
		Passed,
		Failed
	}

	public static class TypeResolver
	{
		public static readonly Type Recipe = typeof(RecipeObject);

		public static readonly Type RTUser = typeof(RTUserObject);

		private sealed class RecipeObject { }

		private sealed class RTUserObject { }
	}

	public enum MessageClasses : uint
	{
		EngineeringData = 1
	}

	public enum MessageLevels
	{
		Verbose,
		Info,
		Information = Info,
		Action,
		Notify,
		Service,
		Success,
		Warning,
		Error
	}

	public enum UIErrorServiceLevel
	{
		Information,
		Warning,
		Error,
		Question
	}
}
