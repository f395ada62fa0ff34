/*
 * Recognises a 302 redirect that carries a code parameter and turns it into a succeeded result.
 * The Location query pairs become dictionary entries, and the raw query is also stored under
 * "data". When a cookie named idsrv exists for the identity server base address, its value and
 * that address are added under the result's cookie and URL keys, which SetCookie reads later.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace Telbezo.Identity.TokenClient.MessageAnalysers
{
    internal class LookForIdSrv4CodeAnalyser : IMessageAnalyser
    {
        public Task<TokenClientResult> Analyse(HttpResponseMessage response, CookieContainer cookieContainer)
        {
            if (response.StatusCode == HttpStatusCode.Found)
            {
                var query = response.Headers.Location.Query;

                // Each pair needs a non-empty name and value; for example, "?code=abc&state=xyz"
                // gives code=abc and state=xyz. A repeated name makes ToDictionary throw, and a
                // query parameter named data makes the following Add throw.
                var dic = new Regex(@"(\?|&)(?<name>.+?)=(?<value>.+?)(?=($|&))", RegexOptions.Singleline | RegexOptions.IgnoreCase).Matches(query).OfType<Match>()
                    .Select(x => new { Name = x.Groups["name"].Value, Value = x.Groups["value"].Value })
                    .ToDictionary(x => x.Name, x => x.Value);
                dic.Add("data",response.Headers.Location.Query);

                if (dic.ContainsKey("code"))
                {
                    var idsrv = response.RequestMessage?.RequestUri?.GetLeftPart(UriPartial.Path)?.ToLower();
                    if (!string.IsNullOrEmpty(idsrv))
                    {
                        idsrv = idsrv.Substring(0, idsrv.LastIndexOf("connect/authorize/callback"));

                        var idsrvCookie = cookieContainer?.GetCookies(new Uri(idsrv)).Cast<Cookie>().Where(x => x.Name == "idsrv")
                            .FirstOrDefault();
                        if (idsrvCookie != null)
                        {
                            dic.Add(TokenClientSucceededResult.KeyIdsrvCookie, idsrvCookie.Value);
                            dic.Add(TokenClientSucceededResult.KeyIdsrvUrl, idsrv);
                        }
                    }

                    return Task.FromResult<TokenClientResult>(new TokenClientSucceededResult(dic));
                }
            }

            return Task.FromResult<TokenClientResult>(null);
        }
    }
}
