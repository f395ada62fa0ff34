/*
 * Failed outcome whose reason text is fixed at construction and may be null.
 */
namespace Telbezo.Identity.TokenClient
{
    public class TokenClientFailedResult : TokenClientResult
    {
        public TokenClientFailedResult(string reason)
        {
            Reason = reason;
        }

        public string Reason { get; }
    }
}
