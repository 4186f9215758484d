/*
 * Holds an OAuth2 token response that Newtonsoft maps from snake_case JSON names. Issued has no
 * JSON name attached and serves as the start of the token's lifetime. IsExpired measures from
 * Issued, and UpdateAccessToken copies a newer token's fields into this instance in place.
 */
using System;
using De.Lantavo.Common;
using Newtonsoft.Json;

namespace De.MidaNor.OAuth2
{
    public class TokenResponse
    {
        [JsonProperty("access_token")]
        public string AccessToken { get; set; }

        [JsonProperty("expires_in")]
        public long? ExpiresInSeconds { get; set; }

        public DateTime Issued { get; set; }

        [JsonProperty("refresh_token")]
        public string RefreshToken { get; set; }

        [JsonProperty("scope")]
        public string Scope { get; set; }

        [JsonProperty("token_type")]
        public string TokenType { get; set; }

        public bool IsExpired(DateTime clock)
        {
            // Remaining time is ExpiresInSeconds minus the whole seconds since Issued, truncated
            // by the cast. The token counts as expired at 60 seconds or less. For example, with
            // expires_in 3600, 3540 elapsed leaves 60 and is expired, while 3539 leaves 61 and is
            // not. Without expires_in the token never counts as expired.
            var expirationTimeSpan = clock - this.Issued;

            long expiresRange = 60;
            bool expired;
            if (this.ExpiresInSeconds != null)
            {
                long seconds = (long)expirationTimeSpan.TotalSeconds;
                long? num = this.ExpiresInSeconds - seconds;
                expired = num.HasValue ? (num.GetValueOrDefault() <= expiresRange ? true : false) : false;
            }
            else
                expired = false;

            return expired;
        }

        /// <summary>
        /// RefreshToken and Scope are left unchanged, so this instance keeps its existing refresh
        /// token whether or not the new response carries one.
        /// </summary>
        public void UpdateAccessToken(TokenResponse newAccessToken)
        {
            if (newAccessToken == null) throw new ArgumentNullException(LantavoNewToolsPortable.GetMemberName(() => newAccessToken));

            this.AccessToken = newAccessToken.AccessToken;
            this.TokenType = newAccessToken.TokenType;
            this.Issued = newAccessToken.Issued;
            this.ExpiresInSeconds = newAccessToken.ExpiresInSeconds;
        }
    }
}
