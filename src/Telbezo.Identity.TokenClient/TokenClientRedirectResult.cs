/*
 * Outcome carrying a single URL, fixed at construction.
 */
namespace Telbezo.Identity.TokenClient
{
    public class TokenClientRedirectResult : TokenClientResult
    {
        public TokenClientRedirectResult(string url)
        {
            Url = url;
        }

        public string Url { get; }
    }
}
