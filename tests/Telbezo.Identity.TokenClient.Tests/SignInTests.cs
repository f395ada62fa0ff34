/*
 * Runs full sign-ins against the in-process identity server: password only, a refused password and
 * tenant, OTP as a second factor, and a FIDO assertion after key challenges. AssertSignedIn is
 * shared with the U2F tests and checks for tokens, the session cookie, and the user and tenant in
 * the id token.
 */
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Fido2NetLib;
using Telbezo.Identity.TokenClient.U2F;
using Xunit;

namespace Telbezo.Identity.TokenClient.Tests
{
    public class SignInTests : IClassFixture<IdentityServerFixture>
    {
        private readonly IdentityServerFixture _server;

        public SignInTests(IdentityServerFixture server) => _server = server;

        /// <summary>
        /// Takes the middle segment of the JWT, decodes it with the project's base64 helper and
        /// parses it as JSON; the signature is not checked.
        /// </summary>
        internal static JsonElement JwtPayload(string jwt) => JsonDocument.Parse(Utils.Base64StringToByteArray(jwt.Split('.')[1])).RootElement;

        internal static void AssertSignedIn(TokenClientResult result, string user, string tenant)
        {
            // The failure reason, if any, becomes the assertion message.
            Assert.True(result is TokenClientSucceededResult, (result as TokenClientFailedResult)?.Reason);
            var values = Assert.IsType<TokenClientSucceededResult>(result).Values;
            Assert.False(string.IsNullOrEmpty(values["access_token"]));
            Assert.False(string.IsNullOrEmpty(values["refresh_token"]));
            Assert.False(string.IsNullOrEmpty(values[TokenClientSucceededResult.KeyIdsrvCookie]));
            var idToken = JwtPayload(values["id_token"]);
            Assert.Equal(user, idToken.GetProperty("sub").GetString());
            Assert.Equal(tenant, idToken.GetProperty("tenant").GetString());
        }

        [Fact]
        public async Task PasswordSignIn_GivesTokensAndSessionCookie_ForTheChosenTenant()
        {
            using var client = _server.CreateClient();
            // The third argument picks the tenant; the sign-ins below without one expect "main".
            var result = await client.Login("bob", "bob-pass", "south");

            AssertSignedIn(result, "bob", "south");
            // The server URL entry ends with a slash.
            Assert.Equal(_server.Url + "/", ((TokenClientSucceededResult)result).Values[TokenClientSucceededResult.KeyIdsrvUrl]);
        }

        [Fact]
        public async Task Refusals_CarryThePageMessageOrTheReason()
        {
            using var client = _server.CreateClient();

            // A wrong password yields the text of the login page's error message.
            var wrongPassword = Assert.IsType<TokenClientFailedResult>(await client.Login("alice", "wrong"));
            Assert.Equal("Invalid username or password", wrongPassword.Reason);

            // Valid credentials for a tenant the user cannot use give a tenant-specific reason.
            var wrongTenant = Assert.IsType<TokenClientFailedResult>(await client.Login("alice", "alice-pass", "north"));
            Assert.Equal("No access to tenant north", wrongTenant.Reason);
        }

        [Fact]
        public async Task Otp_IsOfferedAndAnswered_RightCodeSignsIn_WrongCodeFails()
        {
            using var client = _server.CreateClient();

            // carol's password alone is not enough: exactly one challenge, an OTP, is offered.
            var offered = Assert.IsType<TokenClient2FChallengeResult>(await client.Login("carol", "carol-pass"));
            var otp = Assert.IsType<OTPChallenge>(Assert.Single(offered.Challenges));
            Assert.Equal(_server.Url + "/account/otp", otp.Action);
            Assert.False(string.IsNullOrEmpty(otp.RequestVerificationToken));
            // The code is set on the challenge, which is then handed back to the same client's
            // Login.
            otp.Otp = "246810";
            AssertSignedIn(await client.Login(otp), "carol", "main");

            // A fresh password sign-in gives a new challenge, so the wrong code is tried on its
            // own form.
            var again = (TokenClient2FChallengeResult)await client.Login("carol", "carol-pass");
            var wrong = (OTPChallenge)again.Challenges[0];
            wrong.Otp = "000000";
            Assert.Equal("Invalid one-time code", Assert.IsType<TokenClientFailedResult>(await client.Login(wrong)).Reason);
        }

        [Fact]
        public async Task KeyChallenges_AreOffered_AndAFidoAssertionSignsIn()
        {
            using var client = _server.CreateClient();

            var offered = Assert.IsType<TokenClient2FChallengeResult>(await client.Login("dave", "dave-pass"));
            var u2f = Assert.IsType<U2FChallenge>(offered.Challenges[0]);
            // AppId is the full server URL while RpId is only its host, localhost.
            Assert.Equal((_server.Url, "localhost"), (u2f.AppId, u2f.RpId));
            Assert.Equal("a2V5LWhhbmRsZS1vZi1kYXZlcy11MmYta2V5", Assert.Single(u2f.Keys).KeyHandle);
            var fido = Assert.IsType<FidoChallenge>(offered.Challenges[1]);
            var options = AssertionOptions.FromJson(fido.OptionsFido2);
            // The FIDO2 options and the U2F challenge carry the same challenge, compared as
            // web-safe base64.
            Assert.Equal(u2f.Challenge, Utils.ByteArrayToBase64String(options.Challenge));
            // The U2F-compatible options carry the server URL as the AppID extension.
            Assert.Equal(_server.Url, AssertionOptions.FromJson(fido.OptionsU2f).Extensions.AppID);

            var credential = options.AllowCredentials[0].Id;
            // The response is built by hand from the first allowed credential: 37 and 64 zero
            // bytes as authenticator data and signature, and client data naming the challenge and
            // the server origin.
            fido.Response = new AuthenticatorAssertionRawResponse
            {
                Id = Utils.ByteArrayToBase64String(credential),
                RawId = credential,
                Type = Fido2NetLib.Objects.PublicKeyCredentialType.PublicKey,
                Response = new AuthenticatorAssertionRawResponse.AssertionResponse
                {
                    AuthenticatorData = new byte[37],
                    Signature = new byte[64],
                    ClientDataJson = Encoding.UTF8.GetBytes($"{{\"type\":\"webauthn.get\",\"challenge\":\"{Utils.ByteArrayToBase64String(options.Challenge)}\",\"origin\":\"{_server.Url}\"}}"),
                },
            };
            AssertSignedIn(await client.Login(fido), "dave", "main");
        }
    }
}
