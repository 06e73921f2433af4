/*
 * Signs JWT input as RS256 with the private key of the certificate given at construction. Each
 * call reopens that key's CSP container.
 */
using JWT;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

/// <summary>
/// Internal sealed class RsaSha256Algorithm
/// </summary>
internal sealed class RsaSha256Algorithm : IJwtAlgorithm
{
    private readonly X509Certificate2 _certificate;

    public RsaSha256Algorithm(X509Certificate2 certificate)
    {
        _certificate = certificate;
    }

    public byte[] Sign(byte[] key, byte[] bytesToSign)
    {
        // The cast throws unless the certificate's private key is a CSP-backed RSA key.
        RSACryptoServiceProvider rsaPrivateKey = (RSACryptoServiceProvider)_certificate.PrivateKey;
        // The container name and key number identify the same stored key, so the new provider
        // signs with it.
        CspParameters p = new CspParameters
        {
            KeyContainerName = rsaPrivateKey.CspKeyContainerInfo.KeyContainerName,
            KeyNumber = rsaPrivateKey.CspKeyContainerInfo.KeyNumber == KeyNumber.Exchange ? (int)KeyNumber.Exchange : (int)KeyNumber.Signature
        };

        RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(p);
        rsa.PersistKeyInCsp = false;
        // SignData hashes the input with SHA-256, then signs the hash with PKCS#1 v1.5 padding.
        return rsa.SignData(bytesToSign, "SHA256");
    }

    public string Name
    {
        get { return JwtHashAlgorithm.RS256.ToString(); }
    }
}
