/*
 * Compares the decoded crypto string with the decoded signature string. When they differ, it
 * throws SignatureVerificationException recording both values; payloadJson is not read.
 */
using JWT;

namespace ELLEDEX.Monitor.Common.ThirdParty.JWT
{
    public sealed class JwtSignatureValidator : IJwtValidator
    {
        public void Validate(string payloadJson, string decodedCrypto, string decodedSignature)
        {
            if (decodedCrypto != decodedSignature)
            {
                var ex = new SignatureVerificationException(ResourceStringDecoder.GetString(-735859729));

                ex.SetExpected(decodedCrypto);
                ex.SetReceived(decodedSignature);

                throw ex;
            }
        }
    }
}
