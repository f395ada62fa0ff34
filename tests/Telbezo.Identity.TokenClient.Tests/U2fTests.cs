/*
 * Covers the U2F side: registering a key, signing a server's U2F challenge and signing in with it,
 * and turning U2F and FIDO challenges into WebAuthn options plus client data JSON. ClientData
 * decodes the web-safe base64 client data that U2F responses carry.
 */
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Telbezo.Identity.TokenClient.U2F;
using Xunit;

namespace Telbezo.Identity.TokenClient.Tests
{
    public class U2fTests : IClassFixture<IdentityServerFixture>
    {
        private readonly IdentityServerFixture _server;

        public U2fTests(IdentityServerFixture server) => _server = server;

        private static JsonElement ClientData(string websafe) => JsonDocument.Parse(Utils.Base64StringToByteArray(websafe)).RootElement;

        [Fact]
        public void Register_AnswersClientDataForTheChallengeAndOrigin()
        {
            // Register needs no server; the origin passed in is what the client data reports.
            var challenge = new RegistrationChallenge { Challenge = "cmVnaXN0ZXItbWU", Version = "U2F_V2", AppId = "https://idsrv.test" };
            using var register = new U2fRegister();

            var (rc, response) = register.Register(challenge, "https://idsrv.test");

            Assert.Equal(U2FH_RC.U2FH_OK, rc);
            var clientData = ClientData(response.ClientData);
            Assert.Equal("cmVnaXN0ZXItbWU", clientData.GetProperty("challenge").GetString());
            Assert.Equal("https://idsrv.test", clientData.GetProperty("origin").GetString());
            // U2F registration data starts with the reserved 0x05 byte.
            Assert.Equal(0x05, Utils.Base64StringToByteArray(response.RegistrationData)[0]);
        }

        [Fact]
        public async Task U2fChallenge_SignedWithTheKey_SignsIn()
        {
            using var client = _server.CreateClient();
            var u2f = (U2FChallenge)((TokenClient2FChallengeResult)await client.Login("dave", "dave-pass")).Challenges[0];

            // GetAuthChallenges gives one challenge per key handle; dave has one key, so exactly
            // one signed response is expected.
            var signed = u2f.GetAuthChallenges().Select(x => new U2fAuthenticate().Authenticate(x)).ToArray();

            var (rc, response) = Assert.Single(signed);
            Assert.Equal(U2FH_RC.U2FH_OK, rc);
            Assert.Equal(u2f.Keys[0].KeyHandle, response.KeyHandle);
            Assert.Equal(u2f.Challenge, ClientData(response.ClientData).GetProperty("challenge").GetString());
            // The device response is copied onto the challenge before it goes back to Login.
            u2f.DeviceResponse = new U2FChallenge.U2FDeviceResponse { ClientData = response.ClientData, KeyHandle = response.KeyHandle, SignatureData = response.SignatureData };
            SignInTests.AssertSignedIn(await client.Login(u2f), "dave", "main");
        }

        [Fact]
        public void WebAuthnChallenge_FromU2fAndFromFidoOptions()
        {
            // Keys are (key handle, version) pairs in unpadded web-safe base64.
            var u2f = new U2FChallenge { Challenge = "Y2hhbGxlbmdl", RpId = "idsrv.test", AppId = "https://idsrv.test", Keys = new[] { ("a2V5MQ", "U2F_V2"), ("a2V5Mg", "U2F_V2") } };
            // The origin goes into the client data, and 20000 becomes the options timeout.
            var fromU2f = u2f.GetWebAuthnChallenge("https://idsrv.test", 20000);

            // Options hold the challenge decoded to bytes, while the client data keeps the
            // original web-safe string.
            Assert.Equal("challenge", Encoding.UTF8.GetString(fromU2f.Options.Challenge));
            Assert.Equal(("idsrv.test", "https://idsrv.test", 20000UL), (fromU2f.Options.RpId, fromU2f.Options.Extensions.AppID, fromU2f.Options.Timeout));
            // Each key handle becomes one allowed credential, in the same order.
            Assert.Equal(new[] { "key1", "key2" }, fromU2f.Options.AllowCredentials.Select(x => Encoding.UTF8.GetString(x.Id)));
            var clientData = JsonDocument.Parse(fromU2f.ClientDataJson).RootElement;
            Assert.Equal(("webauthn.get", "Y2hhbGxlbmdl", "https://idsrv.test"),
                (clientData.GetProperty("type").GetString(), clientData.GetProperty("challenge").GetString(), clientData.GetProperty("origin").GetString()));

            var fido = new FidoChallenge
            {
                OptionsFido2 = """{"challenge":"Zmlkbw","rpId":"idsrv.test","allowCredentials":[{"type":"public-key","id":"ZmlkbzI"}]}""",
                OptionsU2f = """{"challenge":"Zmlkbw","rpId":"idsrv.test","allowCredentials":[{"type":"public-key","id":"dTJm"}],"extensions":{"appid":"https://idsrv.test"}}""",
            };
            // Both option sets are merged: the challenge, the credentials from FIDO2 then U2F, and
            // the appid from the U2F options.
            var fromFido = fido.GetWebAuthnChallenge("https://idsrv.test", 20000);

            Assert.Equal("fido", Encoding.UTF8.GetString(fromFido.Options.Challenge));
            Assert.Equal(new[] { "fido2", "u2f" }, fromFido.Options.AllowCredentials.Select(x => Encoding.UTF8.GetString(x.Id)));
            Assert.Equal("https://idsrv.test", fromFido.Options.Extensions.AppID);
            Assert.Equal("Zmlkbw", JsonDocument.Parse(fromFido.ClientDataJson).RootElement.GetProperty("challenge").GetString());

            // With empty U2F options only the FIDO2 credential remains, and the empty string is
            // not parsed as JSON.
            fido.OptionsU2f = string.Empty;
            Assert.Equal(new[] { "fido2" }, fido.GetWebAuthnChallenge("https://idsrv.test", 20000).Options.AllowCredentials.Select(x => Encoding.UTF8.GetString(x.Id)));
        }
    }
}
