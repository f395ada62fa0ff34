/*
 * Result holding every second-factor challenge found on one page.
 */
namespace Telbezo.Identity.TokenClient
{
    public class TokenClient2FChallengeResult : TokenClientResult
    {
        public ChallengeBase[] Challenges { get; set; }
    }
}
