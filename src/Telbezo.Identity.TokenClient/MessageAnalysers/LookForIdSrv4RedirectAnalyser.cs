/*
 * Handles a 200 page that redirects through a meta refresh tag. It returns a redirect result whose
 * URL is the tag's data-url attribute, resolved to an absolute URL against the identity server
 * base.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace Telbezo.Identity.TokenClient.MessageAnalysers
{
    internal class LookForIdSrv4RedirectAnalyser : IMessageAnalyser
    {
        public async Task<TokenClientResult> Analyse(HttpResponseMessage response, CookieContainer cookieContainer)
        {
            if (response.StatusCode == HttpStatusCode.OK)
            {
                var content = await response.Content.ReadAsStringAsync();
                var reFinalPage = new Regex(@"<meta http-equiv=""refresh"".* data-url=""(?<dataurl>.*?)""",
                    RegexOptions.Singleline | RegexOptions.IgnoreCase);

                var finalMatch = reFinalPage.Match(content);
                if (finalMatch.Success)
                {
                    var absoluteUri = response.RequestMessage.RequestUri.AbsoluteUri;
                    var index = absoluteUri.IndexOf("/account", 0, StringComparison.OrdinalIgnoreCase);
                    var idsrvUrl = absoluteUri.Substring(0, index);

                    var url = System.Web.HttpUtility.HtmlDecode(finalMatch.Groups["dataurl"].Value);

                    return new TokenClientRedirectResult(new Uri(new Uri(idsrvUrl), url).AbsoluteUri);
                }
            }

            return null;
        }

    }
}
