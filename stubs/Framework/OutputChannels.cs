// Stand-in for the engineering system's framework: output channels of the error service.
namespace Siemens.Welrator.Hmi.Utah.Common.Base
{
	[Flags]
	public enum OutputChannels
	{
		General = 1,
		Log = 2,
		ERROR = 4,
		EngineeringStatus = 8,
		MessageBox = 16,
		UserProtocol = 32,
		DatabaseLog = 64
	}
}
