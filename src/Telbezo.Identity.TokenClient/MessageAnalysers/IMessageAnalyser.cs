using System.Net;
using System.Net.Http;
using System.Threading.Tasks;

namespace Telbezo.Identity.TokenClient.MessageAnalysers
{
    /// <summary>
    /// One link of TokenClient's chain; null means the response is not this analyser's.
    /// </summary>
    internal interface IMessageAnalyser
    {
        Task<TokenClientResult> Analyse(HttpResponseMessage response, CookieContainer cookieContainer);
    }
}
