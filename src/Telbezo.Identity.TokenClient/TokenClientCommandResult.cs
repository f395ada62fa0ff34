/*
 * Result carrying only a label string, fixed at construction.
 */
namespace Telbezo.Identity.TokenClient
{
    public class TokenClientCommandResult : TokenClientResult
    {
        public TokenClientCommandResult(string label)
        {
            Label = label;
        }

        public string Label { get; }
    }
}
