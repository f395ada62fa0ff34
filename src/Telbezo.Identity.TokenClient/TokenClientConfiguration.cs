/*
 * Settings for the identity server address, client id and secret, scope and redirect URL. Nothing
 * here validates them.
 */
namespace Telbezo.Identity.TokenClient
{
    public class TokenClientConfiguration
    {
        public string IdSrvUrl { get; set; }
        public string ClientId { get; set; }
        public string Scope { get; set; }
        public string RedirectUrl { get; set; }
        public string ClientSecret { get; set; }
    }
}
