/*
 * Defines the short key names used in token payloads and in the nested claims dictionary.
 * BaseApplicationJWT writes and reads payloads by these names, so changing a value stops earlier
 * tokens from parsing.
 */
namespace ELLEDEX.Monitor.Common.Types
{
    public class RcJwtClaims
    {
        public const string CLAIM_ID = "id";
        public const string CLAIM_ACCOUNT_ID = "aid";
        public const string CLAIM_USERNAME = "usr";
        public const string CLAIM_SERVER = "srv";

        public const string CLAIM_SESSION_ID = "sid";

        public const string CLAIM_COMPUTER_IDENTIFIER = "cid";
        public const string CLAIM_COMPUTER_NAME = "cname";

        public const string CLAIM_AGENT_APP_VERSION = "aver";
        public const string CLAIM_LIBS_VERSION = "lver";

        public const string CLAIM_ERROR_CODE = "ecode";

        public const string CLAIM_URIS = "uris";

        /// <summary>
        /// exp and nbf are registered JWT claim names that the decoding library's validator checks
        /// against the current time.
        /// </summary>
        public const string CLAIM_EXPIRATION_DATE_TIME = "exp";
        /// <summary>
        /// DeviceIdentifier looks this up in the nested claims dictionary, not in the top-level
        /// payload.
        /// </summary>
        public const string CLAIM_DEVICE_IDENTIFIER = "did";

        public const string CLAIM_LATEST_MAC_CLIENT_VERSION = "lmcv";
        public const string CLAIM_LATEST_WIN_CLIENT_VERSION = "lwcv";
        public const string CLAIM_LATEST_CLIENT_LIB_VERSION = "lclv";
        public const string CLAIM_LATEST_CLIENT_LIB2_VERSION = "lcl2v";

        public const string CLAIM_MFA = "mfa";
        public const string CLAIM_PASSWORD_ID = "pwdid";

        public const string CLAIM_ONECLICK_TOOLBAR_BUTTON_VISIBLE = "otbv";
        public const string CLAIM_TOKEN_TYPE = "tty";
        public const string CLAIM_IS_AGENT_TOKEN = "iat";
        public const string CLAIM_CLIENT_IDENTIFIER = "clid";
        public const string CLAIM_IS_ENDUSER_ACCOUNT = "ieua";
        public const string CLAIM_MAX_SESSION_DURATION_SECONDS = "msds";

        public const string CLAIM_CONNECTIONS_LIMIT = "scl";
        public const string CLAIM_TOTAL_CONNECTIONS_LIMIT = "tscl";

        public const string CLAIM_IS_FIPS_COMPLIANT = "ifc";

        public const string CLAIM_ISSUER = "iss";
        public const string CLAIM_AUDIENCE = "aud";
        public const string CLAIM_NOT_BEFORE_DATE_TIME = "nbf";
        /// <summary>
        /// Carries IssuedAt as whole Unix seconds.
        /// </summary>
        public const string CLAIM_TIMESTAMP = "ts";
        public const string CLAIM_PASSWORD_HASH = "pwdh";
        /// <summary>
        /// Holds the extra claims as one JSON-encoded string.
        /// </summary>
        public const string CLAIM_CLAIMS = "clms";
    }
}
