/*
 * Supplies the shared signing, decoding and Unix-time helpers for token types. GetJWT signs a
 * payload with HMAC-SHA256 using fixed library parts. ParseJWT builds its decoder from the virtual
 * factory methods, decodes the token and turns library failures into UnauthorizedException with a
 * JWTErrorCodes value. The timestamp helpers convert between DateTime and whole seconds since the
 * Unix epoch.
 */
using System;
using System.Collections.Generic;
using JWT;
using JWT.Algorithms;
using ELLEDEX.Monitor.Types;
using ELLEDEX.Monitor.Types.Exceptions;

namespace ELLEDEX.Monitor.Common.Types
{
    public abstract class BaseJWT
    {
        protected BaseJWT()
        {
        }

        /// <summary>
        /// The algorithm, serializer and encoder are created directly, so overriding the virtual
        /// factories changes decoding only, not encoding.
        /// </summary>
        protected string GetJWT(IDictionary<string, object> payload, string secretKey)
        {
            if (payload == null) throw new ArgumentNullException(nameof(payload), "The payload cannot be null to generate a JWT.");
            if (string.IsNullOrWhiteSpace(secretKey)) throw new ArgumentNullException(nameof(secretKey), "The is mandatory to generate a JWT.");
            IJwtAlgorithm jwtAlgorithm = new HMACSHA256Algorithm();
            IJsonSerializer jsonSerializer = new JWT.Serializers.JsonNetSerializer();
            IBase64UrlEncoder base64UrlEncoder = new JwtBase64UrlEncoder();
            IJwtEncoder jwtEncoder = new JwtEncoder(jwtAlgorithm, jsonSerializer, base64UrlEncoder);

            return jwtEncoder.Encode(payload, secretKey);
        }

        protected virtual IJsonSerializer GetJsonSerializer()
        {
            return new JWT.Serializers.JsonNetSerializer();
        }

        protected virtual IDateTimeProvider GetDateTimeProvider()
        {
            return new UtcDateTimeProvider();
        }

        /// <summary>
        /// The validator shares the overridable serializer and clock; expiry and not-before times
        /// are judged against this clock.
        /// </summary>
        protected virtual IJwtValidator GetJwtValidator()
        {
            return new JwtValidator(GetJsonSerializer(), GetDateTimeProvider());
        }

        protected virtual IBase64UrlEncoder GetBase64UrlEncoder()
        {
            return new JwtBase64UrlEncoder();
        }

        /// <summary>
        /// Each call builds fresh instances from the factory methods, so overrides take effect on
        /// the next parse.
        /// </summary>
        protected virtual IJwtDecoder GetJwtDecoder()
        {
            IJsonSerializer jsonSerializer = GetJsonSerializer();
            IJwtValidator jwtValidator = GetJwtValidator();
            IBase64UrlEncoder base64UrlEncoder = GetBase64UrlEncoder();
            IJwtDecoder jwtDecoder = new JwtDecoder(jsonSerializer, jwtValidator, base64UrlEncoder);

            return jwtDecoder;
        }

        /// <summary>
        /// Verifies and decodes the jwt string provided.
        /// </summary>
        /// <param name="jwt">The jwt</param>
        /// <param name="secretKey">The secret key</param>
        protected IDictionary<string, object> ParseJWT(string jwt, string secretKey = null)
        {
            if (string.IsNullOrWhiteSpace(jwt)) throw new ArgumentNullException(nameof(jwt), "The jwt cannot be null to parse a JWT.");

            // A blank key means no signing key and no verification in the decode call.
            bool isCustomSigningKey;
            byte[] customSigningKey;
            try
            {
                isCustomSigningKey = !string.IsNullOrWhiteSpace(secretKey);
                customSigningKey = isCustomSigningKey ? System.Text.Encoding.UTF8.GetBytes(secretKey) : null;
            }
            catch (Exception ex)
            {
                throw new Exception("The signing key cannot be parsed. Please ensure the key provided has no punctations.", ex);
            }

            var jwtDecoder = GetJwtDecoder();

            IDictionary<string, object> payload;
            try
            {
                // The third argument tells the decoder whether to verify, so it follows whether a
                // key was supplied.
                payload = jwtDecoder.DecodeToObject(jwt, customSigningKey, isCustomSigningKey);
            }
            catch (TokenExpiredException e)
            {
                // The specific library exceptions are caught first so callers can tell an expired
                // token from a bad signature. Anything else, such as a malformed string, becomes
                // IncorrectJwt with the original exception kept as inner.
                throw new UnauthorizedException(e.Message, JWTErrorCodes.TokenExpired);
            }
            catch (SignatureVerificationException e)
            {
                throw new UnauthorizedException(e.Message, JWTErrorCodes.SignatureVerification);
            }
            catch (Exception e)
            {
                throw new UnauthorizedException("Failed to parse JWT with secret key.", e, JWTErrorCodes.IncorrectJwt);
            }
            return payload;
        }

        /// <summary>
        /// Example: 90 gives a value 90 seconds after the epoch with DateTimeKind.Utc; negative
        /// input gives a time before the epoch.
        /// </summary>
        public static DateTime FromUnixTimestamp(long unixTime)
        {
            var epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            return epoch.AddSeconds(unixTime);
        }

        /// <summary>
        /// ToUniversalTime treats Unspecified-kind values as local time, and the cast drops
        /// fractions, so 90.9 seconds after the epoch becomes 90.
        /// </summary>
        public static long ToUnixTimestamp(DateTime dateTime)
        {
            var seconds = (long)dateTime.ToUniversalTime().Subtract(new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
            return seconds;
        }
    }
}
