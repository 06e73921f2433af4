using System.Collections.Generic;
using System.Text;
using JWT;
using JWT.Serializers;

/// <summary>
/// Encodes, decodes and validates JSON Web Tokens.
/// </summary>
internal static class JwtService
{
    /// <summary>
    /// Must stay declared above jwtValidator: static fields initialize in textual order, so the
    /// validator would otherwise receive null. Reassigning Serializer later does not change the
    /// instance the validator already holds.
    /// </summary>
    public static IJsonSerializer Serializer = new JsonNetSerializer();
    private static readonly IJwtValidator jwtValidator = new JwtValidator(Serializer, new UtcDateTimeProvider());
    private static readonly AlgorithmFactory algorithmFactory = new AlgorithmFactory();
    private static readonly IBase64UrlEncoder base64Encoder = new JwtBase64UrlEncoder();

    /// <summary>
    /// Method to encode the Claims with string key and payload.
    /// </summary>
    public static string EncodeWithTextSecret(object payload, string key, JwtHashAlgorithm algorithm)
    {
        // An empty dictionary means no extra headers. A null key throws in GetBytes.
        return EncodeCore(new Dictionary<string, object>(), payload, Encoding.UTF8.GetBytes(key), algorithm);
    }

    /// <summary>
    /// Method to encode the Claims with byte key and payload.
    /// </summary>
    public static string EncodeWithByteSecret(object payload, byte[] key, JwtHashAlgorithm algorithm)
    {
        return EncodeCore(new Dictionary<string, object>(), payload, key, algorithm);
    }

    /// <summary>
    /// Method to encode the Claims with extraheaders, payload, key, algorithm.
    /// </summary>
    public static string EncodeWithHeaders(IDictionary<string, object> extraHeaders, object payload, string key, JwtHashAlgorithm algorithm)
    {
        return EncodeCore(extraHeaders, payload, Encoding.UTF8.GetBytes(key), algorithm);
    }

    /// <summary>
    /// Method to encode the Claims with extraheaders, payload, key, algorithm.
    /// </summary>
    public static string EncodeCore(IDictionary<string, object> extraHeaders, object payload, byte[] key, JwtHashAlgorithm algorithm)
    {
        // A new encoder is built per call. Only HS256, HS384 and HS512 are accepted.
        return new JwtEncoder(algorithmFactory.Create(algorithm), Serializer, base64Encoder).Encode(extraHeaders, payload, key);
    }

    /// <summary>
    /// Method to decode the token with jwtrequest, key, verify.
    /// </summary>
    public static string DecodeWithTextSecret(string jwtrequest, string key, bool verify)
    {
        // The key must be UTF-8 encoded the same way as in EncodeWithTextSecret, or verification
        // fails.
        return DecodeWithByteSecret(jwtrequest, Encoding.UTF8.GetBytes(key), verify);
    }

    /// <summary>
    /// Method to decode the token with jwtrequest, key, verify.
    /// </summary>
    public static string DecodeWithByteSecret(string jwtrequest, byte[] key, bool verify)
    {
        // With verify false the payload is returned without any signature check.
        return new JwtDecoder(Serializer, jwtValidator, base64Encoder).Decode(jwtrequest, key, verify);
    }

    /// <summary>
    /// Method to decode the payload with jwtrequest, key, verify.
    /// </summary>
    public static object DecodeToObject(string jwtrequest, string key, bool verify)
    {
        // Despite the return type, the result is a string-keyed dictionary.
        return DecodeToDictionary(jwtrequest, Encoding.UTF8.GetBytes(key), verify);
    }

    /// <summary>
    /// Method to decode the payload with jwtrequest, key, verify.
    /// </summary>
    public static object DecodeToDictionary(string jwtrequest, byte[] key, bool verify)
    {
        string jsonPayload = DecodeWithByteSecret(jwtrequest, key, verify);
        return Serializer.Deserialize<Dictionary<string, object>>(jsonPayload);
    }

    /// <summary>
    /// Method to decode the payload with jwtrequest, key, verify.
    /// </summary>
    public static T DecodeTo<T>(string jwtrequest, byte[] key, bool verify)
    {
        string jsonPayload = DecodeWithByteSecret(jwtrequest, key, verify);
        return Serializer.Deserialize<T>(jsonPayload);
    }

    /// <summary>
    /// Method to validate the token with jwtrequest, key, trustedsignature.
    /// </summary>
    public static void Validate(string jwtrequest, string key, string trustedsignature)
    {
        // Arguments are passed through unchanged.
        jwtValidator.Validate(jwtrequest, key, trustedsignature);
    }

    /// <summary>
    /// Helper method to convert the bytes to string.
    /// </summary>
    /// <returns>The string.</returns>
    /// <param name="bytes">Bytes.</param>
    public static string Base64UrlEncode(byte[] bytes)
    {
        // URL-safe alphabet without padding: bytes 0xFB 0xFF give "-_8" rather than "+/8=".
        return base64Encoder.Encode(bytes);
    }

    /// <summary>
    /// Helper method to convert the string to byte[]
    /// </summary>
    /// <param name="encodedString">Encodedstring.</param>
    public static byte[] Base64UrlDecode(string encodedString)
    {
        return base64Encoder.Decode(encodedString);
    }
}
