/*
 * Exception for an invalid certificate, built either with a fixed default message or a message the
 * caller supplies.
 */
using System;
namespace TransferClientLib
{
    public class CertInvalidException : Exception
    {
        private static readonly string Default_Message = "Cert is invalid!";
        public CertInvalidException()
            : base(Default_Message)
        {
        }
        public CertInvalidException(string message) : base(message)
        {
        }
    }
}
