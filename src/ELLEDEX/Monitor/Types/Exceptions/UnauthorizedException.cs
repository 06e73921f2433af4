using System;

namespace ELLEDEX.Monitor.Types.Exceptions
{
    /// <summary>
    /// Numbered from 1, so no code is 0.
    /// </summary>
    public enum JWTErrorCodes
    {
        IncorrectJwt = 1,
        TokenExpired = 2,
        SignatureVerification = 3
    }

    /// <summary>
    /// A token that cannot be trusted; ErrorCode says why.
    /// </summary>
    public class UnauthorizedException : Exception
    {
        public UnauthorizedException(string message, JWTErrorCodes errorCode) : base(message)
        {
            ErrorCode = errorCode;
        }

        public UnauthorizedException(string message, Exception innerException, JWTErrorCodes errorCode) : base(message, innerException)
        {
            ErrorCode = errorCode;
        }

        /// <summary>
        /// Set by both constructors and read-only afterwards.
        /// </summary>
        public JWTErrorCodes ErrorCode { get; }
    }
}
