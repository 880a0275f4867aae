using System;
using System.Diagnostics.CodeAnalysis;


namespace Zalvizo.DswsApi
{
    /// <summary>
    /// Zalvizo Web Service API exception.
    /// </summary>
    public class DSException : Exception
    {
        /// <summary>
        /// Gets a the error-code associated with this exception.
        /// </summary>
        public string Code { get; private set; }

        /// <summary>
        /// Gets a the sub error-code (if any) associated with this exception.
        /// </summary>
        public string SubCode { get; private set; }

        /// <summary>
        /// Ctor which sets the message
        /// </summary>
        /// <param name="message">Message</param>
        internal DSException(string message)
            : base(message)
        {
        }

        /// <summary>
        /// Ctor which sets the message and error code
        /// </summary>
        /// <param name="message">Message</param>
        /// <param name="code">Error-code</param>
        internal DSException(string message, string code)
            : base(message)
        {
            Code = code;
        }

        /// <summary>
        /// Ctor which sets the message and error code
        /// </summary>
        /// <param name="message">Message</param>
        /// <param name="code">Error-code</param>
        /// <param name="subCode">Sub Error-code</param>
        internal DSException(string message, string code, string subCode)
            : base(message)
        {
            Code = code;
            SubCode = subCode;
        }

        /// <summary>
        /// Ctor which sets the message and inner exception
        /// </summary>
        /// <param name="message">Message</param>
        /// <param name="innerException">Inner exception</param>
        internal DSException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        /// <summary>
        /// Ctor which sets the message and inner exception
        /// </summary>
        /// <param name="message">Message</param>
        /// <param name="code">Error-code</param>
        /// <param name="innerException">Inner exception</param>
        internal DSException(string message, string code, Exception innerException)
            : base(message, innerException)
        {
            Code = code;
        }

        /// <summary>
        /// Ctor which sets the message and inner exception
        /// </summary>
        /// <param name="message">Message</param>
        /// <param name="code">Error-code</param>
        /// <param name="subCode">Sub Error-code</param>
        /// <param name="innerException">Inner exception</param>
        internal DSException(string message, string code, string subCode, Exception innerException)
            : base(message, innerException)
        {
            Code = code;
            SubCode = subCode;
        }
    }
}
