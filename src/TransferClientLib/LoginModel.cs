/*
 * Login credentials with lowercase property names, plus a login identifier.
 */
namespace TransferClientLib
{
	public class LoginModel
	{
		public string username { get; set; }
		public string password { get; set; }
		public string loginID { get; set; }
	};
}
