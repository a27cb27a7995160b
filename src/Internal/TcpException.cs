/*
 * A TCP failure with an ETcpExceptionType, so callers can tell a failed connection from a null
 * response by Type.
 */
using System;

namespace org.ElvoMex.Internal
{
    public enum ETcpExceptionType
    {
        Connect,
        ResponseIsNull
    }

    public class TcpException : Exception
    {
        public ETcpExceptionType Type { get; private set; }

        public TcpException(ETcpExceptionType type, string message) : base(message)
        {
            Type = type;
        }
    }
}
