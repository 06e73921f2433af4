/*
 * Exercises the JWT code from the lowest level up. It starts with the static JwtService encode,
 * decode, validate and Base64Url helpers, then the algorithm factory and signature validator, then
 * the token wrappers AgentGroupJWT, RelayJWT and BaseApplicationJWT that sit on top of them. Each
 * token is issued with one shared secret and read back three ways: with that secret, with another
 * secret, or with no key. This shows which paths check the signature and which only parse.
 * Refusals are matched by exact exception type, and for the wrapper tokens also by the
 * UnauthorizedException error code.
 */
using System;
using System.Collections.Generic;
using System.Security.Authentication;
using ELLEDEX.Monitor.Common.ThirdParty.JWT;
using ELLEDEX.Monitor.Common.Types;
using ELLEDEX.Monitor.Types.Exceptions;
using JWT;
using JWT.Algorithms;
using Xunit;

namespace ELLEDEX.Monitor.Tests
{
    public class JwtTests
    {
        private const string Secret = "shared secret";
        /// <summary>
        /// Computed once when the class is first used, so every token issued from it in a run
        /// shares this expiry; an hour leaves room for a slow run.
        /// </summary>
        private static readonly DateTime InAnHour = DateTime.UtcNow.AddHours(1);
        /// <summary>
        /// A property, so it is recomputed on each read, in Unix seconds; the past expiry times of
        /// hand-built tokens come from here.
        /// </summary>
        private static long AnHourAgo => BaseJWT.ToUnixTimestamp(DateTime.UtcNow.AddHours(-1));

        // JwtService, AlgorithmFactory and the signature validator.

        [Theory]
        [InlineData(JwtHashAlgorithm.HS256)]
        [InlineData(JwtHashAlgorithm.HS384)]
        [InlineData(JwtHashAlgorithm.HS512)]
        public void JwtService_EncodesAndDecodesWithEachHmacAlgorithm(JwtHashAlgorithm algorithm)
        {
            var token = JwtService.EncodeWithTextSecret(new Dictionary<string, object> { { "sub", "node1" } }, Secret, algorithm);

            // The first dot-separated segment is the header, and it must name the algorithm
            // exactly as the enum prints it, e.g. HS384.
            Assert.Contains("\"alg\":\"" + algorithm + "\"", System.Text.Encoding.UTF8.GetString(JwtService.Base64UrlDecode(token.Split('.')[0])));
            Assert.Equal("node1", ((IDictionary<string, object>)JwtService.DecodeToObject(token, Secret, true))["sub"]);
        }

        [Fact]
        public void JwtService_RefusesAWrongKeyOnlyWhenVerifying()
        {
            // Adds an extra kid header and passes the payload as an anonymous object rather than a
            // dictionary.
            var token = JwtService.EncodeWithHeaders(new Dictionary<string, object> { { "kid", "k1" } }, new { sub = "node1" }, Secret, JwtHashAlgorithm.HS256);

            Assert.Throws<SignatureVerificationException>(() => JwtService.DecodeWithTextSecret(token, "other secret", true));
            // With verification off the wrong secret is ignored and the payload comes back as JSON
            // text.
            Assert.Contains("node1", JwtService.DecodeWithTextSecret(token, "other secret", false));
            Assert.Equal("node1", JwtService.DecodeTo<Dictionary<string, string>>(token, System.Text.Encoding.UTF8.GetBytes(Secret), true)["sub"]);
        }

        [Fact]
        public void JwtService_ValidateComparesSignaturesAndExpiry()
        {
            // Arguments are the payload JSON, then the two signatures; equal signatures and no exp
            // claim pass.
            JwtService.Validate("{}", "abc", "abc");
            Assert.Throws<SignatureVerificationException>(() => JwtService.Validate("{}", "abc", "abd"));
            // Matching signatures do not save a payload whose exp lies an hour in the past.
            Assert.Throws<TokenExpiredException>(() => JwtService.Validate("{\"exp\":" + AnHourAgo + "}", "abc", "abc"));
        }

        [Fact]
        public void JwtService_Base64UrlUsesTheUrlAlphabetWithoutPadding()
        {
            // Standard Base64 of the bytes FB FF is "+/8="; the URL alphabet swaps + and / for -
            // and _, and the padding is dropped, giving "-_8".
            Assert.Equal("-_8", JwtService.Base64UrlEncode(new byte[] { 0xFB, 0xFF }));
            Assert.Equal(new byte[] { 0xFB, 0xFF }, JwtService.Base64UrlDecode("-_8"));
        }

        [Fact]
        public void AlgorithmFactory_BuildsOnlyTheHmacAlgorithms()
        {
            var factory = new AlgorithmFactory();

            // The two HMAC names map to different classes: HS384 to HmacSha384Signer, HS256 to
            // HMACSHA256Algorithm.
            Assert.IsType<HmacSha384Signer>(factory.CreateFromName("HS384"));
            Assert.IsType<HMACSHA256Algorithm>(factory.CreateFromName("HS256"));
            // A known non-HMAC name and a wrongly cased name fail with different exception types,
            // so callers cannot treat the two refusals alike.
            Assert.Throws<InvalidOperationException>(() => factory.CreateFromName("RS256"));
            Assert.Throws<ArgumentException>(() => factory.CreateFromName("hs256"));
        }

        [Fact]
        public void JwtSignatureValidator_RefusesADifferingSignatureWithBothValues()
        {
            var validator = new JwtSignatureValidator();
            validator.Validate("{}", "same", "same");

            var ex = Assert.Throws<SignatureVerificationException>(() => validator.Validate("{}", "expected", "received"));
            // The exception carries both signatures so the mismatch can be reported.
            Assert.Equal("expected", ex.Expected);
            Assert.Equal("received", ex.Received);
        }

        // AgentGroupJWT.

        [Fact]
        public void AgentGroupJWT_IsReadBackWithAndWithoutTheKey()
        {
            var token = Guid.NewGuid();
            var jwt = new AgentGroupJWT(token, "server1", "user1", Secret).JWT;

            var read = new AgentGroupJWT(jwt, Secret);
            Assert.Equal(token, read.Token);
            Assert.Equal("server1", read.Server);
            Assert.Equal("user1", read.Username);
            // Reading without a key skips the signature check and still yields the token claim.
            Assert.Equal(token, new AgentGroupJWT(jwt).Token);
            // Assert.Throws matches the exact type, so the wrong-key refusal is a plain Exception,
            // not a subclass of it.
            Assert.Throws<Exception>(() => new AgentGroupJWT(jwt, "other secret"));
        }

        [Fact]
        public void AgentGroupJWT_RefusesMissingClaims()
        {
            // A blank server with a null username fails with a plain Exception, while an empty key
            // fails with ArgumentNullException.
            Assert.Throws<Exception>(() => new AgentGroupJWT(Guid.NewGuid(), " ", null, Secret));
            Assert.Throws<ArgumentNullException>(() => new AgentGroupJWT(Guid.NewGuid(), "server1", null, ""));

            // The token is validly signed but its payload lacks the token claim, so it gets past
            // the signature and is refused on the claim.
            var withoutToken = JwtService.EncodeWithTextSecret(new Dictionary<string, object> { { "other", "x" } }, Secret, JwtHashAlgorithm.HS256);
            Assert.Throws<Exception>(() => new AgentGroupJWT(withoutToken, Secret));
        }

        // RelayJWT.

        [Fact]
        public void RelayJWT_IsIssuedReadBackAndValidated()
        {
            // The first argument comes back as the audience, and the role reads back as system
            // without being passed.
            var jwt = new RelayJWT("relay.example", "node1", InAnHour, Secret).JWT;

            var read = new RelayJWT(jwt, Secret);
            Assert.Equal("node1", read.Subject);
            Assert.Equal("relay.example", read.Audience);
            Assert.Equal("system", read.Role);
            read.Validate("node1");
            // Validate compares the subject and refuses any other node with
            // AuthenticationException.
            Assert.Throws<AuthenticationException>(() => read.Validate("node2"));
        }

        [Fact]
        public void RelayJWT_RefusesAnExpiredToken()
        {
            // An expiry already in the past is refused when issuing, not only when reading.
            Assert.Throws<ArgumentException>(() => new RelayJWT("relay.example", "node1", DateTime.UtcNow.AddHours(-1), Secret));

            // Built by hand because RelayJWT will not issue an expired token: issued and valid
            // from 61 minutes ago (AnHourAgo minus 60 seconds), expired an hour ago.
            var expired = JwtService.EncodeWithTextSecret(new Dictionary<string, object>
            {
                { "iss", "relay.example" }, { "aud", "relay.example" }, { "sub", "node1" }, { "role", "system" },
                { "iat", AnHourAgo - 60 }, { "nbf", AnHourAgo - 60 }, { "exp", AnHourAgo }
            }, Secret, JwtHashAlgorithm.HS256);

            // Without a key, construction succeeds and only Validate catches the expiry; with the
            // key, the constructor itself refuses it with the TokenExpired code.
            Assert.Throws<AuthenticationException>(() => new RelayJWT(expired).Validate("node1"));
            Assert.Equal(JWTErrorCodes.TokenExpired, Assert.Throws<UnauthorizedException>(() => new RelayJWT(expired, Secret)).ErrorCode);
        }

        // BaseApplicationJWT, through a token type of the test's own.

        private sealed class TestApplicationJWT : BaseApplicationJWT
        {
            /// <summary>
            /// Fixes everything except server, username and extra claims so the tests can vary
            /// those; the password hash reads back as hash1.
            /// </summary>
            public TestApplicationJWT(string server, string username, Dictionary<string, string> claims)
                : base("issuer1", "audience1", server, username, "hash1", InAnHour, Secret, claims)
            {
            }

            public TestApplicationJWT(string jwt, string secretKey = null) : base(jwt, secretKey)
            {
            }

            protected override string TokenName => "TestToken";
        }

        [Fact]
        public void BaseApplicationJWT_IsMadeAndReadBackWithItsClaims()
        {
            var made = new TestApplicationJWT("server1", "user1", new Dictionary<string, string> { { RcJwtClaims.CLAIM_DEVICE_IDENTIFIER, "device1" } });

            var read = new TestApplicationJWT(made.JWT, Secret);
            Assert.Equal(made.Id, read.Id);
            Assert.Equal("server1", read.Server);
            Assert.Equal("user1", read.Username);
            Assert.Equal("hash1", read.PasswordHash);
            Assert.Equal("issuer1", read.Issuer);
            Assert.Equal("audience1", read.Audience);
            Assert.Equal("device1", read.DeviceIdentifier);
            // A claim not given at issue reads back as null.
            Assert.Null(read.ApplicationIdentifier);
            // Compared as Unix seconds because the round trip through the exp claim keeps only
            // whole seconds.
            Assert.Equal(BaseJWT.ToUnixTimestamp(made.ExpirationDateTime), BaseJWT.ToUnixTimestamp(read.ExpirationDateTime));
        }

        [Fact]
        public void BaseApplicationJWT_RefusesBadTokensWithTheirErrorCodes()
        {
            var made = new TestApplicationJWT("server1", "user1", null);
            var expired = JwtService.EncodeWithTextSecret(new Dictionary<string, object> { { "exp", AnHourAgo } }, Secret, JwtHashAlgorithm.HS256);

            // Every failure is wrapped in UnauthorizedException, whose code tells malformed text,
            // a bad signature and an expired token apart.
            Assert.Equal(JWTErrorCodes.IncorrectJwt, Assert.Throws<UnauthorizedException>(() => new TestApplicationJWT("not a token", Secret)).ErrorCode);
            Assert.Equal(JWTErrorCodes.SignatureVerification, Assert.Throws<UnauthorizedException>(() => new TestApplicationJWT(made.JWT, "other secret")).ErrorCode);
            Assert.Equal(JWTErrorCodes.TokenExpired, Assert.Throws<UnauthorizedException>(() => new TestApplicationJWT(expired, Secret)).ErrorCode);
            // Read without a key, a token holding only an id claim fails the claim checks with a
            // plain Exception that carries no error code.
            Assert.Throws<Exception>(() => new TestApplicationJWT(JwtService.EncodeWithTextSecret(new Dictionary<string, object> { { "id", Guid.NewGuid().ToString() } }, Secret, JwtHashAlgorithm.HS256)));
            // A blank username is refused while issuing.
            Assert.Throws<ArgumentNullException>(() => new TestApplicationJWT("server1", " ", null));
        }
    }
}
