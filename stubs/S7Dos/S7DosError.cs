// Stand-in for the S7DOS wrapper: the results that the online access service reports.
namespace Siemens.Welrator.Hmi.Utah.S7DosWrapper
{
	public enum S7DosError
	{
		NoError = 0,
		SetConnectionFailed,
		SetIpFailed,
		SetStationNameFailed,
		GetNicError
	}
}
