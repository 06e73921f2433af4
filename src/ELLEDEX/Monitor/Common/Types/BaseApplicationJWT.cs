/*
 * Builds and reads signed application tokens that carry a username, a password hash, a server,
 * timing values and a nested dictionary of extra claims. One constructor checks its arguments,
 * fills the fields, builds a payload keyed by the RcJwtClaims names and signs it through the base
 * GetJWT. The other constructor passes a token string to ParseJWT and rebuilds the same fields
 * from the decoded payload. In both cases the JWT property holds the token string, either freshly
 * signed or exactly as parsed.
 */
using System;
using System.Collections.Generic;
using JWT;
using JWT.Algorithms;
using ELLEDEX.Monitor.Common.Types;
using ELLEDEX.Monitor.Types;
using Newtonsoft.Json;

namespace ELLEDEX.Monitor.Common.Types
{
    /// <summary>
    /// Derived classes supply only TokenName and choose which constructor to chain to; all claim
    /// handling lives here.
    /// </summary>
    public abstract class BaseApplicationJWT : BaseJWT
    {
        private readonly Guid _id;
        private readonly string _server;
        private readonly string _audience;
        private readonly string _issuer;
        private readonly string _username;
        private readonly string _passwordHash;
        private readonly DateTime _expirationDateTime;
        private readonly DateTime _notBeforeDateTime;
        /// <summary>
        /// Not read-only because IssuedAt has a public setter; changing it afterwards does not
        /// alter the already signed JWT string.
        /// </summary>
        private DateTime _issuedAt;
        private readonly string _jwt;
        private readonly Dictionary<string, string> _claims;

        /// <summary>
        /// Both constructors read this for their error messages before a derived constructor body
        /// runs, so an override must return its text without relying on derived-class fields.
        /// </summary>
        protected abstract string TokenName { get; }

        /// <summary>
        /// Server is not checked and may be null, and claims defaults to an empty dictionary.
        /// Checks run in the order shown, so with several bad arguments only the first failure is
        /// reported. The expiration must be later than the current UTC time.
        /// </summary>
        protected BaseApplicationJWT(string issuer, string audience, string server, string username, string passwordHash, DateTime expirationDateTime, string secretKey, Dictionary<string, string> claims = null)
        {
            if (string.IsNullOrWhiteSpace(audience)) throw new ArgumentNullException(nameof(audience), $"The {nameof(audience)} is mandatory for a {TokenName}.");
            if (string.IsNullOrWhiteSpace(issuer)) throw new ArgumentNullException(nameof(issuer), $"The {nameof(issuer)} is mandatory for a {TokenName}.");
            if (string.IsNullOrWhiteSpace(username)) throw new ArgumentNullException(nameof(username), $"The {nameof(username)} is mandatory for a {TokenName}.");
            if (string.IsNullOrWhiteSpace(passwordHash)) throw new ArgumentNullException(nameof(passwordHash), $"The {nameof(passwordHash)} is mandatory for a {TokenName}.");
            if (expirationDateTime < DateTime.UtcNow) throw new ArgumentException($"The {TokenName} expiration date cannot be in the past.");
            if (string.IsNullOrWhiteSpace(secretKey)) throw new ArgumentNullException(nameof(secretKey), $"The {nameof(secretKey)} is mandatory to generate a {TokenName}.");

            // One captured time serves as both not-before and issued-at, so the two claims are
            // identical in the signed token.
            var now = DateTime.UtcNow;

            _id = Guid.NewGuid();
            _username = username;
            _audience = audience;
            _issuer = issuer;
            _server = server;
            _expirationDateTime = expirationDateTime;
            _notBeforeDateTime = now;
            IssuedAt = now;
            _passwordHash = passwordHash;
            _claims = claims ?? new Dictionary<string, string>();
            // Timestamps go in as whole Unix seconds, and the extra claims go in as a single JSON
            // string under the clms key, so the parsing constructor must deserialize that string
            // to get them back.
            var payload = new Dictionary<string, object>
            {
                { RcJwtClaims.CLAIM_ISSUER, issuer },
                { RcJwtClaims.CLAIM_AUDIENCE, audience },
                { RcJwtClaims.CLAIM_ID, Id.ToString("D") },
                { RcJwtClaims.CLAIM_USERNAME, Username },
                { RcJwtClaims.CLAIM_PASSWORD_HASH, PasswordHash },
                { RcJwtClaims.CLAIM_SERVER, Server },
                { RcJwtClaims.CLAIM_EXPIRATION_DATE_TIME, ToUnixTimestamp(expirationDateTime) },
                { RcJwtClaims.CLAIM_TIMESTAMP, ToUnixTimestamp(IssuedAt) },
                { RcJwtClaims.CLAIM_NOT_BEFORE_DATE_TIME, ToUnixTimestamp(NotBeforeDateTime) },
                { RcJwtClaims.CLAIM_CLAIMS, SerializeDictionaryForJwtClaims(Claims) }
            };

            _jwt = GetJWT(payload, secretKey);
        }

        /// <summary>
        /// With a null or blank secretKey, the decoder is told not to verify. Id, username,
        /// password hash, server, expiration and not-before are required, and each missing or
        /// unparsable one raises an exception naming it. The remaining claims fall back to
        /// defaults.
        /// </summary>
        protected BaseApplicationJWT(string jwt, string secretKey = null)
        {
            var payload = ParseJWT(jwt, secretKey);

            if (payload == null) throw new Exception("The payload for a " + TokenName + " cannot be null: " + jwt + ".");

            if (!payload.TryGetValue(RcJwtClaims.CLAIM_ID, out var claimId) || claimId == null || !Guid.TryParse(claimId.ToString(), out var id)) throw new Exception(TokenName + " cannot be parsed: " + jwt + ". The id cannot be null.");
            _id = id;

            if (!payload.TryGetValue(RcJwtClaims.CLAIM_USERNAME, out var claimUsername) || claimUsername == null) throw new Exception(TokenName + " cannot be parsed: " + jwt + ". The username cannot be null.");
            _username = claimUsername.ToString();

            if (!payload.TryGetValue(RcJwtClaims.CLAIM_PASSWORD_HASH, out var claimPasswordHash) || claimPasswordHash == null) throw new Exception(TokenName + " cannot be parsed: " + jwt + ". The passwordHash cannot be null.");
            _passwordHash = claimPasswordHash.ToString();

            if (!payload.TryGetValue(RcJwtClaims.CLAIM_SERVER, out var claimServer) || claimServer == null) throw new Exception(TokenName + " cannot be parsed: " + jwt + ". The server cannot be null.");
            _server = claimServer.ToString();

            // The value is read through ToString and long.TryParse, so a number or digit text both
            // work, but a non-integer value fails.
            if (!payload.TryGetValue(RcJwtClaims.CLAIM_EXPIRATION_DATE_TIME, out var claimExpirationDateTime) || claimExpirationDateTime == null || !long.TryParse(claimExpirationDateTime.ToString(), out var expirationDateTime)) throw new Exception(TokenName + " cannot be parsed: " + jwt + ". The expirationDateTime cannot be null.");
            _expirationDateTime = FromUnixTimestamp(expirationDateTime);

            if (!payload.TryGetValue(RcJwtClaims.CLAIM_NOT_BEFORE_DATE_TIME, out var claimNotBeforeDateTime) || claimNotBeforeDateTime == null || !long.TryParse(claimNotBeforeDateTime.ToString(), out var notBeforeDateTime)) throw new Exception(TokenName + " cannot be parsed: " + jwt + ". The notBeforeDateTime cannot be null.");
            _notBeforeDateTime = FromUnixTimestamp(notBeforeDateTime);

            // The ts claim is optional: when it is absent or not a whole number, IssuedAt becomes
            // DateTime.MinValue instead of failing.
            if (payload.TryGetValue(RcJwtClaims.CLAIM_TIMESTAMP, out var claimIssuedAt) && claimIssuedAt != null && long.TryParse(claimIssuedAt.ToString(), out var issuedAt)) IssuedAt = FromUnixTimestamp(issuedAt);
            else IssuedAt = DateTime.MinValue;

            // A missing clms claim, or one whose JSON yields null, leaves an empty dictionary, so
            // Claims is never null after either constructor.
            if (payload.TryGetValue(RcJwtClaims.CLAIM_CLAIMS, out var claimClaims) && claimClaims != null)
            {
                _claims = DeserializeDictionaryFromJwtClaims(claimClaims.ToString());
            }
            else
            {
                _claims = new Dictionary<string, string>();
            }

            // Audience and issuer are optional here; a missing or blank value leaves the property
            // null.
            if (payload.TryGetValue(RcJwtClaims.CLAIM_AUDIENCE, out var claimAudience))
            {
                if (!string.IsNullOrWhiteSpace(claimAudience?.ToString())) _audience = claimAudience.ToString();
            }
            if (payload.TryGetValue(RcJwtClaims.CLAIM_ISSUER, out var claimIssuer))
            {
                if (!string.IsNullOrWhiteSpace(claimIssuer?.ToString())) _issuer = claimIssuer.ToString();
            }

            // The input string is kept as given, not re-encoded.
            _jwt = jwt;
        }

        public Guid Id => _id;

        public string Server => _server;

        public string Audience => _audience;

        public string Issuer => _issuer;

        public string Username => _username;

        public string PasswordHash => _passwordHash;

        public DateTime ExpirationDateTime => _expirationDateTime;

        public DateTime NotBeforeDateTime => _notBeforeDateTime;

        public DateTime IssuedAt {
            get => _issuedAt;
            set => _issuedAt = value;
        }

        public string JWT => _jwt;

        public Dictionary<string, string> Claims => _claims;

        /// <summary>
        /// Read from the nested claims dictionary, not the top-level payload; returns null when the
        /// did key is absent.
        /// </summary>
        public string DeviceIdentifier
        {
            get
            {
                string deviceId = null;
                Claims?.TryGetValue(RcJwtClaims.CLAIM_DEVICE_IDENTIFIER, out deviceId);
                return deviceId;
            }
        }

        /// <summary>
        /// Same lookup as DeviceIdentifier, using the clid key.
        /// </summary>
        public string ApplicationIdentifier
        {
            get
            {
                string applicationId = null;
                Claims?.TryGetValue(RcJwtClaims.CLAIM_CLIENT_IDENTIFIER, out applicationId);
                return applicationId;
            }
        }

        /// <summary>
        /// The Data of the DoSafe result is returned as is; for example, entries did=abc and clid=x
        /// become {"did":"abc","clid":"x"}.
        /// </summary>
        private string SerializeDictionaryForJwtClaims(Dictionary<string, string> claims)
        {
            var result = ELLEDEX.Monitor.Common.ExecutionUtils.DoSafe<string>(() => { return JsonConvert.SerializeObject(claims); });
            return result.Data;
        }

        /// <summary>
        /// A null Data, for example from the JSON text null, is replaced by an empty dictionary.
        /// </summary>
        private Dictionary<string, string> DeserializeDictionaryFromJwtClaims(string claims)
        {
            var result = ELLEDEX.Monitor.Common.ExecutionUtils.DoSafe<Dictionary<string, string>>(() => { return JsonConvert.DeserializeObject<Dictionary<string, string>>(claims); });
            return result.Data ?? new Dictionary<string, string>();
        }
    }
}
