/*
 * Exception carrying a numeric error code beside its message; the code can be set only through the
 * constructor.
 */
using System;

namespace Zenlanix
{
    /// <summary>
    /// 带错误码的异常
    /// </summary>
    public class FIException : Exception
    {
        /// <summary>
        /// 错误码
        /// </summary>
        public uint ErrorCode { get; private set; }

        public FIException(uint code, string message)
            : base(message)
        {
            this.ErrorCode = code;
        }
    }
}
