/*
 * Defines two exceptions: one for a failed verification-code email, which wraps the cause and
 * carries a debug code, and one for an exceeded send rate, which carries only a message.
 */
using System;
using System.Net.Mail;
using Microsoft.Extensions.Logging;

namespace BraneRen.Core.Services
{
    /// <summary>
    /// 验证码邮件投递失败。
    /// </summary>
    public class EmailDeliveryException : Exception
    {
        /// <summary>
        /// Caller-supplied code, kept apart from the fixed message text so it can be read without
        /// parsing the message.
        /// </summary>
        public string DebugCode { get; }

        /// <summary>
        /// The message is always the same fixed text, and the underlying failure is kept as
        /// InnerException.
        /// </summary>
        public EmailDeliveryException(string debugCode, Exception innerException)
            : base("验证码邮件发送失败", innerException)
        {
            DebugCode = debugCode;
        }
    }

    /// <summary>
    /// 验证码发送频率超限。
    /// </summary>
    public class RateLimitExceededException : Exception
    {
        public RateLimitExceededException(string message) : base(message) { }
    }
}
