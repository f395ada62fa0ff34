using Fido2NetLib;

namespace Telbezo.Identity.TokenClient.Wpf;

/// <summary>
/// Answer of the WebAuthn API's assertion.
/// </summary>
public class WebAuthnReponse
{
    public AuthenticatorAssertionRawResponse Response { get; set; } = new();
}
