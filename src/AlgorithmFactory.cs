/*
 * Maps a JWT hash algorithm, given as a name or an enum value, to a new HMAC signer. Only HS256,
 * HS384 and HS512 are accepted, and CreateFromName parses the name and passes it to Create.
 */
using System;
using JWT;
using JWT.Algorithms;

/// <summary>
/// Internal sealed class AlgorithmFactory
/// </summary>
internal sealed class AlgorithmFactory
{
    public IJwtAlgorithm CreateFromName(string value)
    {
        // Enum.Parse is case-sensitive here, so "HS384" works but "hs384" throws.
        return Create((JwtHashAlgorithm)Enum.Parse(typeof(JwtHashAlgorithm), value));
    }

    public IJwtAlgorithm Create(JwtHashAlgorithm hashAlgorithm)
    {
        switch (hashAlgorithm)
        {
            case JwtHashAlgorithm.HS256:
                return new HMACSHA256Algorithm();
            case JwtHashAlgorithm.HS384:
                return new HmacSha384Signer();
            case JwtHashAlgorithm.HS512:
                return new HmacSha512Signer();
            default:
                throw new InvalidOperationException(string.Format("Algorithm {0} is not supported for signing JSON Web Tokens", hashAlgorithm));
        }
    }
}
