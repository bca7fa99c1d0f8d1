// Stand-in for the engineering system's framework: the application, its service context and its message box enums.
using System.Collections.Concurrent;
using System.ComponentModel.Design;
using System.Resources;
using System.Windows.Forms;
using Siemens.Welrator.Hmi.Utah.Common.Base;
using Siemens.Welrator.Hmi.Utah.Common.Services;

namespace Siemens.Welrator.Hmi.Utah.Framework
{
	public static class UtahApplication
	{
		private static readonly ConcurrentDictionary<Type, ResourceManager> resourceManagers = new ConcurrentDictionary<Type, ResourceManager>();

		public static IServiceProvider ManagerContext { get; set; }

		public static IServiceProvider SnapinContext { get; set; }

		/// <summary>
		/// Port of the TransferTool server.
		/// </summary>
		public static int TransferServerPort { get; set; } = 2308;

		public static ResourceManager CachedResourceManager(Type resourceAnchor)
		{
			return resourceManagers.GetOrAdd(resourceAnchor, type => new ResourceManager(type));
		}

		public static int GetTransferServerPort()
		{
			return TransferServerPort;
		}
	}

	/// <summary>
	/// The context that the host hands to the services it loads.
	/// </summary>
	public class UtahContext : ServiceContainer, IContext
	{
		public object Project { get; set; }
	}

	public class Configuration : IConfiguration
	{
		public string BaseDirectory { get; set; } = AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
	}

	public interface IWorkbenchFrame
	{
		Control MainFrame { get; }
	}

	public enum UtahMessageBoxButtons
	{
		OK = 0
	}

	public enum UtahMessageBoxIcon
	{
		Warning = 0x30
	}

	public enum UtahMessageBoxDefaultButton
	{
		button2 = 0x100
	}

	public enum UtahMessageBoxResult
	{
		IDOK = 1
	}
}
