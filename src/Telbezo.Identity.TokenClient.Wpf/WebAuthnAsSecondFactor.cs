using Fido2NetLib;
using Fido2NetLib.Objects;
using Telbezo.Identity.TokenClient.U2F;
using Yoq.Windows.WebAuthn;

namespace Telbezo.Identity.TokenClient.Wpf;

/// <summary>
/// Asks the WebAuthn API off the UI thread for an assertion; it answers a WebAuthnReponse, a
/// failure or Cancel (false, null).
/// </summary>
public class WebAuthnAsSecondFactor(WebAuthnChallenge challenge) : SecondFactorBase
{
    public string RpId => challenge.Options.RpId ?? string.Empty;

    public override async Task<(bool, object?)> WaitForUser()
    {
        var asking = Task.Run(() => WebAuthnApi.AuthenticatorGetAssertion(RpId, challenge.ClientDataJson, challenge.Options.AllowCredentials.Select(x => x.Id).ToList()));
        if (await Task.WhenAny(asking, base.WaitForUser()) == asking && asking.IsCompletedSuccessfully)
        {
            var assertion = asking.Result;
            return await Answer(true, new WebAuthnReponse
            {
                Response = new AuthenticatorAssertionRawResponse
                {
                    Id = Utils.ByteArrayToBase64String(assertion.CredentialId),
                    RawId = assertion.CredentialId,
                    Type = PublicKeyCredentialType.PublicKey,
                    Response = new AuthenticatorAssertionRawResponse.AssertionResponse
                    {
                        AuthenticatorData = assertion.AuthenticatorData,
                        Signature = assertion.Signature,
                        ClientDataJson = challenge.ClientDataJson,
                    },
                },
            });
        }
        return await Answer(false, null);
    }
}
