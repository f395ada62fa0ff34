using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace Telbezo.Identity.TokenClient.MessageAnalysers
{
    internal class LookForIdSrv4TokenAnalyser : IMessageAnalyser
    {
        /// <summary>
        /// A redirect that hands over the tokens themselves (implicit or hybrid response, in the
        /// fragment or the query) is a success as it is; it carries no "data" to exchange.
        /// </summary>
        public Task<TokenClientResult> Analyse(HttpResponseMessage response, CookieContainer cookieContainer)
        {
            if (response.StatusCode == HttpStatusCode.Found)
            {
                var location = response.Headers.Location;
                var dic = new Regex(@"(\?|&|#)(?<name>.+?)=(?<value>.+?)(?=($|&|#))", RegexOptions.Singleline | RegexOptions.IgnoreCase)
                    .Matches(location.Query + location.Fragment).OfType<Match>()
                    .ToDictionary(x => x.Groups["name"].Value, x => x.Groups["value"].Value);

                if (dic.ContainsKey("access_token") || dic.ContainsKey("id_token"))
                {
                    return Task.FromResult<TokenClientResult>(new TokenClientSucceededResult(dic));
                }
            }

            return Task.FromResult<TokenClientResult>(null);
        }
    }
}
