/*
 * Signs JWT input with HMAC-SHA512 under the caller's key and reports its name as HS512.
 */
using System.Security.Cryptography;
using JWT;

/// <summary>
/// Internal sealed class HmacSha512Signer
/// </summary>
internal sealed class HmacSha512Signer : IJwtAlgorithm
{
    public byte[] Sign(byte[] key, byte[] bytesToSign)
    {
        // Each call creates its own instance and disposes it after hashing; the output is 64
        // bytes.
        using (HMACSHA512 hmac = new HMACSHA512(key))
        {
            return hmac.ComputeHash(bytesToSign);
        }
    }

    public string Name
    {
        get { return JwtHashAlgorithm.HS512.ToString(); }
    }
}
