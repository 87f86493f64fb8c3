// Stand-in for the host SDK's exception type: an error carrying one of the SDK's error codes.
using System;
using AlgoFoundation;

namespace ViperExceptions
{
    public class ViperException : Exception
    {
        public ViperException(ErrorCodes errorCode, string message) : base(message)
        {
            ErrorCode = errorCode;
        }

        public ErrorCodes ErrorCode { get; }
    }
}
