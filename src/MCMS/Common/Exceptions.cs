/*
 * An exception that carries only its message.
 */
using System;

namespace MCMS.Common.Exceptions
{
    public class McmsException : Exception
    {
        public McmsException(string message) : base(message)
        {
        }
    }
}
