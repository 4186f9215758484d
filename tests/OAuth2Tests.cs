/*
 * OAuth2Tests checks the OAuth2 helpers without a network. HttpClientHelpers reads typed replies
 * only from accepted responses and refuses others with MidaNor exceptions. BuildUriWithParameters
 * appends a path and merges query values. TokenResponse counts a token as expired 60 s before its
 * lifetime ends, and UpdateAccessToken keeps the refresh token and scope.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using De.MidaNor.CustomExceptions;
using De.MidaNor.OAuth2;
using Xunit;

namespace De.MidaNor.Tests
{
    public class OAuth2Tests
    {
        [Fact]
        public void TryDeserializeResponseReadsTheTokenReply()
        {
            var response = new HttpResponseMessage(HttpStatusCode.OK)
            {
                Content = new StringContent("{\"access_token\":\"abc\",\"expires_in\":3600,\"refresh_token\":\"def\",\"scope\":\"mail\",\"token_type\":\"Bearer\"}")
            };

            var token = HttpClientHelpers.TryDeserializeResponse<TokenResponse>(response);

            Assert.Equal("abc", token.AccessToken);
            Assert.Equal(3600, token.ExpiresInSeconds);
            Assert.Equal("def", token.RefreshToken);
            Assert.Equal("mail", token.Scope);
            Assert.Equal("Bearer", token.TokenType);
        }

        [Fact]
        public void ResponseReadersRefuseOtherReplies()
        {
            // A 401 reply becomes MidaNorUnauthorizedException.
            Assert.Throws<MidaNorUnauthorizedException>(() => HttpClientHelpers.TryDeserializeResponse<TokenResponse>(new HttpResponseMessage(HttpStatusCode.Unauthorized)));
            // A 404 becomes MidaNorGenericException whose message is the status name, here
            // "NotFound".
            var generic = Assert.Throws<MidaNorGenericException>(() => HttpClientHelpers.TryGetResponseGenericObject(new HttpResponseMessage(HttpStatusCode.NotFound)));
            Assert.Equal("NotFound", generic.Message);
            // A success code other than 200, here 201 Created, is still refused by the raw-bytes
            // reader.
            Assert.Throws<MidaNorGenericException>(() => HttpClientHelpers.TryGetResponseRawBytes(new HttpResponseMessage(HttpStatusCode.Created)));
            // A null response is rejected with ArgumentNullException naming the httpResponse
            // parameter.
            var missing = Assert.Throws<ArgumentNullException>(() => HttpClientHelpers.TryDeserializeResponse<TokenResponse>(null));
            Assert.Equal("httpResponse", missing.ParamName);
        }

        [Fact]
        public void BuildUriWithParametersAppendsPathAndMergesQuery()
        {
            var parameters = new Dictionary<string, string> { { "page", "2" }, { "q", "new" } };

            // Worked example: the base path /v1 plus "/files" gives /v1/files. The given page=2
            // replaces page=1 in its place, sort=name is kept, and q=new is appended at the end.
            var uri = HttpClientHelpers.BuildUriWithParameters(new Uri("https://api.example.org:8443/v1?page=1&sort=name"), "/files", parameters);

            Assert.Equal("https://api.example.org/v1/files?page=2&sort=name&q=new", uri.AbsoluteUri);
        }

        [Fact]
        public void TokenExpiresSixtySecondsEarlyAndKeepsItsRefreshToken()
        {
            var clock = new DateTime(2026, 12, 13, 12, 0, 0, DateTimeKind.Utc);
            // Lifetime 3600 s with 60 s of margin, so the token counts as expired from 3540 s
            // after Issued. At clock 3541 s have passed, giving expired. At clock-1, 3540 s gives
            // expired. At clock-2, 3539 s gives not expired.
            var token = new TokenResponse { AccessToken = "old", RefreshToken = "refresh", Scope = "mail", ExpiresInSeconds = 3600, Issued = clock.AddSeconds(-3541) };

            Assert.True(token.IsExpired(clock));
            Assert.True(token.IsExpired(clock.AddSeconds(-1)));
            Assert.False(token.IsExpired(clock.AddSeconds(-2)));
            // ExpiresInSeconds left at 0 means no expiry: a token issued a year ago is still
            // valid.
            Assert.False(new TokenResponse { Issued = clock.AddYears(-1) }.IsExpired(clock));

            // The new reply brings no refresh token or scope, so the old ones are kept, while the
            // access token, lifetime and Issued are replaced.
            token.UpdateAccessToken(new TokenResponse { AccessToken = "new", ExpiresInSeconds = 3600, Issued = clock });

            Assert.Equal("new", token.AccessToken);
            Assert.False(token.IsExpired(clock));
            Assert.Equal("refresh", token.RefreshToken);
            Assert.Equal("mail", token.Scope);
        }
    }
}
