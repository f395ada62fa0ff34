/*
 * Turns an HTTP 500 response into a failed result that carries the response's reason phrase. For
 * any other status it returns a null result.
 */
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;

namespace Telbezo.Identity.TokenClient.MessageAnalysers
{
    internal class InternalServerErrorErrorAnalyser : IMessageAnalyser
    {
        public Task<TokenClientResult> Analyse(HttpResponseMessage response, CookieContainer cookieContainer)
        {
            if (response.StatusCode == HttpStatusCode.InternalServerError)
            {
                return Task.FromResult<TokenClientResult>(new TokenClientFailedResult(response.ReasonPhrase));
            }

            return Task.FromResult<TokenClientResult>(null);
        }
    }
}
