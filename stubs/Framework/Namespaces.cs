// Stand-in for the engineering system's framework: namespaces that the sources import and whose types they don't use.
namespace Siemens.Welrator.Hmi.Utah.Common.Services.Interfaces { internal static class NamespaceMarker { } }
namespace Siemens.Welrator.Hmi.Utah.Common.Utility { internal static class NamespaceMarker { } }
namespace Siemens.Welrator.Hmi.Utah.DeviceCommandError { internal static class NamespaceMarker { } }
namespace Siemens.Welrator.Hmi.Utah.Utils { internal static class NamespaceMarker { } }
namespace Siemens.Welrator.Hmi.Utah.DosLayer { internal static class NamespaceMarker { } }
namespace Siemens.Welrator.Hmi.Utah.SchemaUtils { internal static class NamespaceMarker { } }
namespace Siemens.Welrator.Hmi.Utah.WinCCFlexible { internal static class NamespaceMarker { } }
namespace Siemens.Welrator.Hmi.Utah.WinCCFlexible.FileSystem { internal static class NamespaceMarker { } }
namespace Siemens.Welrator.Hmi.Utah.OnlineConfiguration.Interfaces { internal static class NamespaceMarker { } }
namespace Siemens.Welrator.Hmi.Utah.UWS.Interfaces { internal static class NamespaceMarker { } }
namespace Siemens.Welrator.Hmi.Utah.SystemDiagnosis.Interfaces { internal static class NamespaceMarker { } }
namespace Siemens.Welrator.PDiag.Interfaces { internal static class NamespaceMarker { } }
