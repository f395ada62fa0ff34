/*
 * Supplies the credential fields for the login form post, which follow the token added by the base
 * class.
 */
using System.Collections.Generic;

namespace Telbezo.Identity.TokenClient
{
    public class LoginChallenge : ChallengeBase
    {
        public string ReturnUrl { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public string Tenant { get; set; }

        internal override IEnumerable<KeyValuePair<string, string>> GetKVP_internal()
        {
            // ReturnUrl, Username and Password are always emitted, even when null. Tenant is added
            // only when non-empty, and a fixed button field with the value login ends the list.
            yield return new KeyValuePair<string, string>("ReturnUrl", ReturnUrl);
            yield return new KeyValuePair<string, string>("Username", Username);
            yield return new KeyValuePair<string, string>("Password", Password);

            if (!string.IsNullOrEmpty(Tenant))
            {
                yield return new KeyValuePair<string, string>("Tenant", Tenant);
            }

            yield return new KeyValuePair<string, string>("button", "login");
        }
    }
}
