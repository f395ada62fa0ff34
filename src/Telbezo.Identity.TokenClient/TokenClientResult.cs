/*
 * Common base for all outcomes. The protected constructor means only subclasses can be created.
 */
namespace Telbezo.Identity.TokenClient
{
    public abstract class TokenClientResult
    {
        protected TokenClientResult()
        {
        }
    }
}
