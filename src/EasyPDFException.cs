/*
 * Adds a numeric error code and the message to a standard exception. The second constructor also
 * keeps the causing exception, which it passes to the base as InnerException and exposes again as
 * OriginalException.
 */
using System;

namespace EasyPDF
{
    public class EasyPDFException : Exception
    {
        public EasyPDFException(int errorCode, string errorMsg) : base(errorMsg)
        {
            ErrorCode = errorCode;
            ErrorMsg = errorMsg;
        }

        public EasyPDFException(int errorCode, string errorMsg, Exception originalException) : base (errorMsg, originalException)
        {
            ErrorCode = errorCode;
            ErrorMsg = errorMsg;
            OriginalException = originalException;
        }

        public int ErrorCode { get; }
        public string ErrorMsg { get; }
        public Exception OriginalException { get; }
    }
}
