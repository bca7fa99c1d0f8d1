namespace TransferClientLib
{
	/// <summary>
	/// HTTP status codes of the transfer service, extended by the client's own failure states.
	/// </summary>
	public enum HttpStatusCodeEX
	{
		OK = 200,
		Unauthorized = 401,
		Forbidden = 403,
		RequestEntityTooLarge = 413,
		ExpectationFailed = 417,
		RequestCanceled = 1000,
		IOException = 1001,
		HttpRequestException = 1002,
		CertInvalid = 1003
	}
}
