/*
 * Exception type that only passes a message through to the base Exception.
 */
using System;

namespace Fennedor.Common.Exceptions
{
    public class OtekRequiredException: Exception
    {
        public OtekRequiredException(string message) : base(message) { }
    }
}
