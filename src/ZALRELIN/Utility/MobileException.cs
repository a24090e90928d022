using System;

namespace Utility
{
    /// <summary>
    /// The base of the library's device exceptions; it keeps an error code.
    /// </summary>
    public class MobileException : Exception
    {
        public MobileException(string message, int errorCode)
            : base(message)
        {
            this.ErrorCode = errorCode;
        }

        public MobileException(string message)
            : base(message)
        {
        }

        public int ErrorCode { get; private set; }
    }
}
