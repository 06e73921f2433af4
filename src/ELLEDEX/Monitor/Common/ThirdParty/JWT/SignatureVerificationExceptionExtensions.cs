using JWT;

namespace ELLEDEX.Monitor.Common.ThirdParty.JWT
{
    /// <summary>
    /// The exception's own setters are internal; its Expected and Received read these Data entries.
    /// </summary>
    public static class SignatureVerificationExceptionExtensions
    {
        public static void SetExpected(this SignatureVerificationException exception, string value)
        {
            exception.Data["Expected"] = value;
        }

        public static void SetReceived(this SignatureVerificationException exception, string value)
        {
            exception.Data["Received"] = value;
        }
    }
}
