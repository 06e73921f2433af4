/*
 * Creates and reads the signed tokens exchanged between the relay server and the monitor, building
 * on BaseJWT's GetJWT and ParseJWT. The first constructor checks its arguments, builds a claim set
 * with role system, signs it and stores only the token string. The second constructor parses an
 * existing token and copies its claims into read-only fields, leaving JWT unset. Validate then
 * checks a parsed token's role, audience, subject and time window, and throws
 * AuthenticationException on the first failure.
 */
using ELLEDEX.Monitor.Common.Types;
using System;
using System.Collections.Generic;
using System.Security.Authentication;

namespace ELLEDEX.Monitor.Common.Types
{
    public class RelayJWT : BaseJWT
    {
        private readonly string jwt;
        private readonly string subject;
        private readonly string issuer;
        private readonly string audience;
        private readonly string role;
        private readonly DateTime issuedAt;
        private readonly DateTime expirationDate;
        private readonly DateTime notBefore;

        public RelayJWT(string audienceServer, string subjectServer, DateTime expirationDate, string secretKey) 
        {
            // check parameters
            if (string.IsNullOrWhiteSpace(audienceServer))
            {
                throw new ArgumentNullException("audienceServer", "Indentity server cannot be null or whitespace");
            }

            if (string.IsNullOrWhiteSpace(subjectServer))
            {
                throw new ArgumentNullException("subject", "Subject server cannot be null or whitespace");
            }

            // A deadline earlier than the current UTC time is rejected, so a token can't be
            // created already expired; a deadline equal to now passes.
            if (expirationDate < DateTime.UtcNow)
            {
                throw new ArgumentException("Expiration date must be in the future", "expirationDate");
            }

            if(string.IsNullOrWhiteSpace(secretKey))
            {
                throw new ArgumentNullException("secretKey", "Secret key cannot be null or whitespace");
            }            

            // Issued-at and not-before share this one value, so the token is valid from the moment
            // it is built.
            var issuedAtLong = ToUnixTimestamp(DateTime.UtcNow);
            var expirationDateLong = ToUnixTimestamp(expirationDate);
            
            // it's safe to keep audience and issuer as same since
            // relay server and monitor agent is kind of same entity
            var hashPayload = new Dictionary<string, object>
            {
                { "iss", audienceServer },
                { "aud", audienceServer },
                { "sub", subjectServer },
                { "iat", issuedAtLong }, // issued at
                { "exp", expirationDateLong }, // expire
                { "nbf", issuedAtLong }, // not before
                { "role", "system" },
            };

            // Only the token string is stored here; Subject, Role, the dates and the other claim
            // properties keep their default values on an instance built this way.
            this.jwt = this.GetJWT(hashPayload, secretKey);
        }

        // parses the JWT with secret
        public RelayJWT(string jwt, string secretKey = null) 
        {
            // A null result from ParseJWT becomes an exception, and secretKey, null by default, is
            // passed through unchanged.
            var jsonPayload = this.ParseJWT(jwt, secretKey);
            if (jsonPayload == null)
            {
                throw new Exception("Exception while parsing the given JWT - '" + jwt + "' ");
            }

            // set the values
            this.issuer = jsonPayload["iss"] as string;
            this.audience = jsonPayload["aud"] as string;
            this.subject = jsonPayload["sub"] as string;
            // The as long? cast yields null for any claim value that isn't a boxed long, and
            // GetValueOrDefault then passes 0 to FromUnixTimestamp.
            this.issuedAt = FromUnixTimestamp((jsonPayload["iat"] as long?).GetValueOrDefault());
            this.expirationDate = FromUnixTimestamp((jsonPayload["exp"] as long?).GetValueOrDefault());
            this.notBefore = FromUnixTimestamp((jsonPayload["nbf"] as long?).GetValueOrDefault());
            // A role that isn't a string becomes null, which Validate then rejects because it
            // doesn't equal system.
            this.role = jsonPayload["role"] as string;
        }

        public string JWT { get { return this.jwt; } }

        public string Subject { get { return this.subject; } }

        public string Issuer { get { return this.issuer; } }

        public string Audience { get { return this.audience; } }

        public string Role { get { return this.role; } }

        public DateTime IssuedAt { get { return this.issuedAt; } }

        public DateTime ExpirationDateTime { get { return this.expirationDate; } }

        public DateTime NotBeforeDateTime { get { return this.notBefore; } }

        // validate the values passed in claim
        // if invalid then auth exception
        public void Validate(string subject)
        {
            // Read once so that the not-before and expiry checks compare against the same instant.
            var now = DateTime.UtcNow;

            if(this.Role != "system")
            {
                throw new AuthenticationException("Only system role is supported");
            }
            
            if(string.IsNullOrWhiteSpace(this.Audience))
            {
                throw new AuthenticationException("Audience cannot be null or empty");
            }

            // Plain string equality is case-sensitive, and a null token subject matches only a
            // null argument.
            if (this.Subject != subject)
            {
                throw new AuthenticationException("The subject is invalid, please check the node id");
            }

            // Both time checks are strict: a not-before or an expiry exactly equal to now still
            // passes.
            if (this.NotBeforeDateTime > now)
            {
                throw new AuthenticationException($"The token is not valid until [{this.NotBeforeDateTime}] please check your system clock.");
            }

            if (this.ExpirationDateTime < now)
            {
                throw new AuthenticationException($"The token expired at [{this.ExpirationDateTime}] please check your system clock.");
            }
        }
    }
}
