/*
 * Detects sign-in failures in two forms. A 200 page whose alert div holds a list item gives that
 * item's HTML-decoded text as the reason. A 302 whose request URL has a reason parameter gives
 * that value URL-decoded. Anything else returns null.
 */
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Xml.Serialization;

namespace Telbezo.Identity.TokenClient.MessageAnalysers
{
    internal class LookForIdSrv4ErrorAnalyser : IMessageAnalyser
    {
        public async Task<TokenClientResult> Analyse(HttpResponseMessage response, CookieContainer cookieContainer)
        {
            if (response.StatusCode == HttpStatusCode.OK)
            {
                var content = await response.Content.ReadAsStringAsync();
                // Only the first list item after the first alert div's list is used.
                var reErrorPage = new Regex(@"<div class=""alert(.*?)<ul>(.*?)<li>(?<content>.*?)</li>", RegexOptions.Singleline | RegexOptions.IgnoreCase);

                var errorMatch = reErrorPage.Match(content);
                if (errorMatch.Success)
                {
                    return new TokenClientFailedResult(WebUtility.HtmlDecode(errorMatch.Groups["content"].Value));
                }
            }

            if (response.StatusCode == HttpStatusCode.Found)
            {
                // The request's query is read here, not the Location header of the redirect.
                var requestQuery = response.RequestMessage.RequestUri.Query;
                // The character class also accepts a pipe before reason. For example,
                // "?reason=bad%20login" gives "bad login".
                var reError = new Regex(@"[&|?]reason=(?<reason>([^&]*))", RegexOptions.IgnoreCase);
                var errorMatch = reError.Match(requestQuery);
                if (errorMatch.Success)
                {
                    return new TokenClientFailedResult(WebUtility.UrlDecode(errorMatch.Groups["reason"].Value));
                }
            }

            return null;
        }
    }
}
