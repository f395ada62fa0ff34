using System.Threading.Tasks;

namespace Telbezo.Identity.TokenClient
{
    public interface ITokenClient
    {
        string Address { get; }

        Task<TokenClientResult> Login(string userName, string password, string tenant = "");

        Task<TokenClientResult> Login(ChallengeBase challenge);
    }
}
