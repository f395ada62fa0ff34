using Fido2NetLib;

namespace Telbezo.Identity.TokenClient.U2F
{
    /// <summary>
    /// What a WebAuthn assertion is asked with: the options and the client data JSON to sign.
    /// </summary>
    public class WebAuthnChallenge
    {
        public AssertionOptions Options { get; set; }
        public byte[] ClientDataJson { get; set; }
    }
}
