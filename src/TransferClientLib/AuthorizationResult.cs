/*
 * Plain data holder pairing an integer result code with user and password strings.
 */
using System.Text.Json;
namespace TransferClientLib
{
    public class AuthorizationResult
    {
        public int Result { get; set; }
        public string User { get; set; }
        public string Password { get; set; }
    }
}
