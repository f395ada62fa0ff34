/*
 * Feeds hand-built HTTP responses to each message analyser on its own and checks which result type
 * it returns, or null when the response is not its case. Each response carries the request URL it
 * answered, an optional Location header and an HTML body. The code analyser also gets a cookie
 * container, and no network is involved. The last test checks the SecureString helper alone.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security;
using System.Text;
using System.Threading.Tasks;
using Telbezo.Identity.TokenClient.MessageAnalysers;
using Xunit;

namespace Telbezo.Identity.TokenClient.Tests
{
    public class AnalyserTests
    {
        /// <summary>
        /// Base URL for every request URL; the code analyser test also stores a cookie under it and
        /// expects it back, with a trailing slash, as the server URL entry.
        /// </summary>
        private const string Server = "https://idsrv.test";

        /// <summary>
        /// Builds a response as the analysers see it: RequestMessage holds the URL the server
        /// answered, whose path and query some analysers read, and the body is always UTF-8
        /// text/html, empty when no html is given.
        /// </summary>
        private static HttpResponseMessage Response(HttpStatusCode status, string requestUrl, string location = null, string html = null)
        {
            var response = new HttpResponseMessage(status)
            {
                RequestMessage = new HttpRequestMessage(HttpMethod.Get, requestUrl),
                Content = new StringContent(html ?? string.Empty, Encoding.UTF8, "text/html"),
            };
            // Location is only set when given, so the 200 pages carry no redirect target.
            if (location != null) response.Headers.Location = new Uri(location);
            return response;
        }

        [Fact]
        public async Task CodeRedirect_IsSuccessWithData_AndCookieOnlyWhenIdsrvCookieIsThere()
        {
            // A 302 to the client's redirect URL with code and state in the query is the success
            // case.
            var response = Response(HttpStatusCode.Found, Server + "/connect/authorize/callback?x=1", "telbezo://callback?code=C1&state=S1");
            var cookies = new CookieContainer();

            // With an empty cookie container the result still succeeds, holding the code and the
            // whole query string, leading question mark included, under "data", but no session
            // cookie entry.
            var withoutCookie = (TokenClientSucceededResult)await new LookForIdSrv4CodeAnalyser().Analyse(response, cookies);
            Assert.Equal("C1", withoutCookie.Values["code"]);
            Assert.Equal("?code=C1&state=S1", withoutCookie.Values["data"]);
            Assert.False(withoutCookie.Values.ContainsKey(TokenClientSucceededResult.KeyIdsrvCookie));

            // Once an idsrv cookie exists for the server URL, its value and the server's base URL,
            // with a trailing slash, are copied into the result.
            cookies.Add(new Uri(Server), new Cookie("idsrv", "SESSION"));
            var withCookie = (TokenClientSucceededResult)await new LookForIdSrv4CodeAnalyser().Analyse(response, cookies);
            Assert.Equal("SESSION", withCookie.Values[TokenClientSucceededResult.KeyIdsrvCookie]);
            Assert.Equal(Server + "/", withCookie.Values[TokenClientSucceededResult.KeyIdsrvUrl]);

            // A redirect with an error but no code is not this analyser's case, so it returns null
            // and the error is left to another analyser.
            var noCode = Response(HttpStatusCode.Found, Server + "/account/denied", "telbezo://callback?error=access_denied");
            Assert.Null(await new LookForIdSrv4CodeAnalyser().Analyse(noCode, cookies));
        }

        [Fact]
        public async Task TokenRedirect_IsSuccessWithoutData_FromFragmentOrQuery()
        {
            // Tokens may arrive in the fragment, as here, or in the query; either way they become
            // result values, and unlike the code flow no "data" entry is added.
            var fragment = Response(HttpStatusCode.Found, Server + "/connect/authorize/callback", "telbezo://callback#id_token=ID&access_token=AT&state=S");
            var result = (TokenClientSucceededResult)await new LookForIdSrv4TokenAnalyser().Analyse(fragment, null);
            Assert.Equal("AT", result.Values["access_token"]);
            Assert.Equal("ID", result.Values["id_token"]);
            Assert.False(result.Values.ContainsKey("data"));

            var query = Response(HttpStatusCode.Found, Server + "/connect/authorize/callback", "telbezo://callback?access_token=AT2");
            Assert.Equal("AT2", ((TokenClientSucceededResult)await new LookForIdSrv4TokenAnalyser().Analyse(query, null)).Values["access_token"]);

            // A redirect carrying only a code is left to the code analyser.
            var code = Response(HttpStatusCode.Found, Server + "/connect/authorize/callback", "telbezo://callback?code=C1");
            Assert.Null(await new LookForIdSrv4TokenAnalyser().Analyse(code, null));
        }

        [Fact]
        public async Task Errors_FromAlertPage_ReasonRedirect_AndServerError()
        {
            // The reason is the list item inside the alert-danger block with HTML entities
            // decoded, so &amp; becomes &.
            var page = Response(HttpStatusCode.OK, Server + "/account/login",
                html: "<div class=\"alert alert-danger\"><ul><li>Invalid username &amp; password</li></ul></div>");
            Assert.Equal("Invalid username & password", ((TokenClientFailedResult)await new LookForIdSrv4ErrorAnalyser().Analyse(page, null)).Reason);

            // On a redirect the reason comes from the URL-decoded reason parameter of the request
            // URL, not from the error in the Location.
            var reason = Response(HttpStatusCode.Found, Server + "/account/denied?reason=no%20such%20tenant", "telbezo://callback?error=access_denied");
            Assert.Equal("no such tenant", ((TokenClientFailedResult)await new LookForIdSrv4ErrorAnalyser().Analyse(reason, null)).Reason);

            var plainPage = Response(HttpStatusCode.OK, Server + "/account/login", html: "<p>hello</p>");
            Assert.Null(await new LookForIdSrv4ErrorAnalyser().Analyse(plainPage, null));

            // Only a 500 status counts and its ReasonPhrase becomes the reason; this response has
            // no request message, and the plain 200 page gives null.
            var serverError = new HttpResponseMessage(HttpStatusCode.InternalServerError) { ReasonPhrase = "Boom" };
            Assert.Equal("Boom", ((TokenClientFailedResult)await new InternalServerErrorErrorAnalyser().Analyse(serverError, null)).Reason);
            Assert.Null(await new InternalServerErrorErrorAnalyser().Analyse(plainPage, null));
        }

        [Fact]
        public async Task MetaRefreshPage_RedirectsToDataUrlBelowTheServerBase()
        {
            // The target is the data-url attribute with &amp; decoded, not the meta content url;
            // its leading slash resolves it against the server root, so /base from the page URL is
            // dropped.
            var page = Response(HttpStatusCode.OK, Server + "/base/account/login",
                html: "<meta http-equiv=\"refresh\" content=\"0;url=x\" data-url=\"/connect/authorize/callback?client_id=c&amp;state=s\">");
            var result = (TokenClientRedirectResult)await new LookForIdSrv4RedirectAnalyser().Analyse(page, null);
            Assert.Equal(Server + "/connect/authorize/callback?client_id=c&state=s", result.Url);
        }

        [Fact]
        public async Task SecondFactorPage_OffersOtpU2fAndFido_WithAbsoluteActions()
        {
            // One page holds all three sources: the OTPResponse form, the U2F parts (appId, rpId,
            // key table, SignResponse form) and the FIDO2 options JSON.
            var html = """
                <form id="OTPResponse" action="/account/otp" method="post">
                  <input name="__RequestVerificationToken" type="hidden" value="TOKEN" />
                  <input name="OTP" type="text" />
                </form>
                <p id="appId">https://idsrv.test</p>
                <p id="rpId">idsrv.test</p>
                <table class="table" id="keys">
                  <tr><td>KH1</td><td>U2F_V2</td></tr>
                  <tr><td>KH2</td><td>U2F_V2</td></tr>
                </table>
                <p id="assertionOptionsFido2">{"challenge":"Q0g"}</p>
                <form id="SignResponse" action="/account/sign" method="post">
                  <input name="__RequestVerificationToken" type="hidden" value="TOKEN" />
                  <input name="Challenge" type="hidden" value="CH" />
                </form>
                """;
            var page = Response(HttpStatusCode.OK, Server + "/account/login", html: html);
            // Challenges come back in a fixed order: OTP, then U2F, then FIDO.
            var result = (TokenClient2FChallengeResult)await new LookForIdSrv4SecondFactorAnalyser().Analyse(page, null);

            var otp = Assert.IsType<OTPChallenge>(result.Challenges[0]);
            // Form actions are relative on the page and come back absolute against the server URL.
            Assert.Equal(Server + "/account/otp", otp.Action);
            Assert.Equal("TOKEN", otp.RequestVerificationToken);
            var u2f = Assert.IsType<U2FChallenge>(result.Challenges[1]);
            // U2F takes its challenge and action from the SignResponse form and its keys from the
            // first cell of each key table row.
            Assert.Equal(("https://idsrv.test", "idsrv.test", "CH", Server + "/account/sign"), (u2f.AppId, u2f.RpId, u2f.Challenge, u2f.Action));
            Assert.Equal(new[] { "KH1", "KH2" }, u2f.Keys.Select(x => x.KeyHandle));
            var fido = Assert.IsType<FidoChallenge>(result.Challenges[2]);
            Assert.Equal("{\"challenge\":\"Q0g\"}", fido.OptionsFido2);
            // The page has no U2F options element, so OptionsU2f is an empty string rather than
            // null.
            Assert.Equal(string.Empty, fido.OptionsU2f);

            var none = Response(HttpStatusCode.OK, Server + "/account/login", html: "<p>welcome</p>");
            Assert.Null(await new LookForIdSrv4SecondFactorAnalyser().Analyse(none, null));
        }

        [Fact]
        public void SecureString_ConvertsBackToItsText()
        {
            var secure = new SecureString();
            // The ä checks that a non-ASCII character survives the round trip.
            foreach (var c in "pä55") secure.AppendChar(c);
            Assert.Equal("pä55", secure.ConvertToUnsecureString());
        }
    }
}
