/*
 * Wraps a typed payload with a status and a message, and Success is true only when Status is OK.
 */
namespace TransferClientLib
{
	public class HttpResult<T>
	{
		public HttpStatusCodeEX Status { get; set; }
		public T Data { get; set; }
		public bool Success => Status == HttpStatusCodeEX.OK;
		public string ResponseMessage { get; set; }
	}
}
