/*
 * Builds the form fields that a challenge posts back. The anti-forgery token comes first, and only
 * when it is non-empty. Then come whatever fields a subclass yields from the overridable hook,
 * which yields none by default.
 */
using System.Collections.Generic;

namespace Telbezo.Identity.TokenClient
{
    public abstract class ChallengeBase
    {
        public string Action { get; set; }
        public string RequestVerificationToken { get; set; }

        public IEnumerable<KeyValuePair<string, string>> GetKVP()
        {
            if (!string.IsNullOrEmpty(RequestVerificationToken))
            {
                yield return new KeyValuePair<string, string>("__RequestVerificationToken", RequestVerificationToken);
            }

            foreach (var pair in GetKVP_internal())
            {
                yield return pair;
            }
        }

        internal virtual IEnumerable<KeyValuePair<string, string>> GetKVP_internal()
        {
            yield break;
        }
    }
}
