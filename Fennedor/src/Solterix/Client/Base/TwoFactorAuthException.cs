/*
 * An exception type that derives from WebServiceException, so catch blocks and type tests for
 * WebServiceException also match it. Its constructors only forward to the base.
 */
using System;
using ServiceStack;

namespace Solterix.Client.Base
{
    public class TwoFactorAuthException : WebServiceException
    {
        public TwoFactorAuthException() : base()
        {
        }
        public TwoFactorAuthException(string message) : base(message)
        {
        }
        public TwoFactorAuthException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
