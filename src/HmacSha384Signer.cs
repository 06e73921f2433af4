/*
 * Signs JWT input with HMAC-SHA384 under the caller's key and reports its name as HS384.
 */
using System.Security.Cryptography;
using JWT;

/// <summary>
/// Internal sealed class HmacSha384Signer
/// </summary>
internal sealed class HmacSha384Signer : IJwtAlgorithm
{
    public byte[] Sign(byte[] key, byte[] bytesToSign)
    {
        // Each call creates its own instance and disposes it after hashing; the output is 48
        // bytes.
        using (HMACSHA384 hmac = new HMACSHA384(key))
        {
            return hmac.ComputeHash(bytesToSign);
        }
    }

    public string Name
    {
        get { return JwtHashAlgorithm.HS384.ToString(); }
    }
}
