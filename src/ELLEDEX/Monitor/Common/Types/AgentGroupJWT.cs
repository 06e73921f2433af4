/*
 * Wraps a signed token carrying a GUID claim plus optional server and username claims. One
 * constructor builds the claims from values and encodes them with HMAC-SHA256 using a secret. The
 * other decodes a token string, checking the signature only when a secret is given, and reads the
 * same claims back. In both cases at least one of server and username must be non-blank, and the
 * token string is kept in JWT.
 */
using System;
using System.Collections.Generic;
using System.Text;
using JWT;
using JWT.Algorithms;
using JWT.Serializers;

namespace ELLEDEX.Monitor.Common.Types
{
    public class AgentGroupJWT
    {
        private readonly Guid _token;
        private readonly string _server;
        private readonly string _username;
        private readonly string _jwt;

        public System.Guid Token => _token;
        public string Server => _server;
        public string Username => _username;
        public string JWT => _jwt;

        /// <summary>
        /// Throws before encoding when the secret is blank or when both server and username are
        /// blank.
        /// </summary>
        public AgentGroupJWT(Guid token, string server, string username, string secretKey)
        {
            if (string.IsNullOrWhiteSpace(secretKey))
                throw new ArgumentNullException(ResourceStringDecoder.GetString(-735870157), ResourceStringDecoder.GetString(-735870194));

            if (string.IsNullOrWhiteSpace(server) && string.IsNullOrWhiteSpace(username))
                throw new Exception(ResourceStringDecoder.GetString(-735870188));

            // The JWT library's encoder is built from HS256 signing, a JSON.NET serializer and
            // base64url encoding.
            IJwtAlgorithm algorithm = new HMACSHA256Algorithm();
            IJsonSerializer serializer = new JsonNetSerializer();
            IBase64UrlEncoder urlEncoder = new JwtBase64UrlEncoder();
            IJwtEncoder encoder = new JwtEncoder(algorithm, serializer, urlEncoder);

            // The GUID claim is always present; server and username claims are added only when
            // non-blank, which matches what the decoding constructor accepts.
            var objectToEncode = new Dictionary<string, object>
            {
                {ResourceStringDecoder.GetString(-735870141), token.ToString()}
            };

            if (!string.IsNullOrWhiteSpace(server))
                objectToEncode[ResourceStringDecoder.GetString(-735870119)] = server;

            if (!string.IsNullOrWhiteSpace(username))
                objectToEncode[ResourceStringDecoder.GetString(-735870121)] = username;

            // Fields are assigned after encoding, and Server and Username keep the raw arguments,
            // including blank ones left out of the claims.
            _jwt = encoder.Encode(objectToEncode, secretKey);

            _token = token;
            _server = server;
            _username = username;
        }

        /// <summary>
        /// Parses an existing token. Any decode or claim problem surfaces as an Exception, and
        /// decoder errors are kept as its InnerException.
        /// </summary>
        public AgentGroupJWT(string jwt, string secretKey = null)
        {
            byte[] key;

            try
            {
                var useSecretKey = !string.IsNullOrWhiteSpace(secretKey);
                // A blank secret gives a null key.
                key = useSecretKey ? Encoding.UTF8.GetBytes(secretKey) : null;
            }
            catch (Exception ex)
            {
                throw new Exception(ResourceStringDecoder.GetString(-735870035), ex);
            }

            IDateTimeProvider provider = new UtcDateTimeProvider();
            var serializer = new JsonNetSerializer();
            var validator = new JwtValidator(serializer, provider);
            var urlEncoder = new JwtBase64UrlEncoder();
            var decoder = new JwtDecoder(serializer, validator, urlEncoder);

            IDictionary<string, object> decodedObject;
            try
            {
                // The verify flag is true only when a secret is given; without one, the claims are
                // read without checking the signature.
                decodedObject = decoder.DecodeToObject(jwt, key, !string.IsNullOrWhiteSpace(secretKey));
            }
            catch (Exception ex)
            {
                throw new Exception(ResourceStringDecoder.GetString(-735870067), ex);
            }

            _jwt = jwt;

            // A missing or null GUID claim throws, with the token text in the message.
            if (!decodedObject.TryGetValue(ResourceStringDecoder.GetString(-735870141), out object value) || value == null)
                throw new Exception(ResourceStringDecoder.GetString(-735870058) + jwt + ResourceStringDecoder.GetString(-735869982));

            // The value's string form must parse as a Guid, or the constructor throws.
            if (!Guid.TryParse(value.ToString(), out Guid token))
                throw new Exception(
                    string.Format(ResourceStringDecoder.GetString(-735870011), jwt, ResourceStringDecoder.GetString(-735870141), value));

            _token = token;

            // Server and username are optional here; an absent claim leaves its field null.
            if (decodedObject.TryGetValue(ResourceStringDecoder.GetString(-735870119), out value))
                _server = value.ToString();

            if (decodedObject.TryGetValue(ResourceStringDecoder.GetString(-735870121), out value))
                _username = value.ToString();

            // Same rule as the encoding constructor: at least one of the two must be non-blank.
            if (string.IsNullOrWhiteSpace(Server) && string.IsNullOrWhiteSpace(Username))
                throw new Exception(ResourceStringDecoder.GetString(-735870058) + jwt + ResourceStringDecoder.GetString(-735870434));
        }
    }
}
