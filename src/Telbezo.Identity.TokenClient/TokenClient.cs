/*
 * Signs a user in the way a browser would: it builds an OIDC authorize URL, fetches the login
 * page, scrapes its anti-forgery token and return URL, and posts the credentials form. Each
 * response goes through a fixed chain of analysers, redirect results are followed recursively, and
 * a success carrying "data" is handed to the OIDC client to turn into tokens. The _state saved
 * while building the URL and the _serverTime taken from the login page are both used in that last
 * step, so the credential Login must run before any later challenge is submitted. One cookie
 * container carries the server session across every request.
 */
using IdentityModel.Client;
using IdentityModel.OidcClient;
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Telbezo.Identity.TokenClient.MessageAnalysers;

namespace Telbezo.Identity.TokenClient
{
    public class TokenClient : IDisposable, ITokenClient
    {
        private readonly TokenClientConfiguration _configuration;
        private readonly CookieContainer _cookies;
        private readonly HttpClient _client;

        /// <summary>
        /// Tried in array order and the first non-null result wins, so moving an analyser changes
        /// which one claims a response.
        /// </summary>
        private readonly IMessageAnalyser[] _messageAnalysers;

        private AuthorizeState _state;
        /// <summary>
        /// Stays null until the login page has been fetched, or if the server sends no Date header;
        /// clock skew is then left at the library default.
        /// </summary>
        private DateTimeOffset? _serverTime;

        public TokenClient(TokenClientConfiguration configuration)
        {
            _configuration = configuration;
            _cookies = new CookieContainer();
            _client = new HttpClient(new HttpClientHandler { CookieContainer = _cookies });

            _messageAnalysers = new IMessageAnalyser[]
            {
                new LookForIdSrv4CodeAnalyser(),
                new LookForIdSrv4TokenAnalyser(),
                new LookForIdSrv4SecondFactorAnalyser(),
                new LookForIdSrv4RedirectAnalyser(),
                new LookForIdSrv4ErrorAnalyser(),
                new InternalServerErrorErrorAnalyser(),
            };
        }

        /// <summary>
        /// IdSrvUrl must be set, because Login builds a Uri from this value and a null address
        /// makes that throw.
        /// </summary>
        public string Address => _configuration.IdSrvUrl?.ToLower();

        /// <summary>
        /// Logs a user in using a classic website flow.
        /// </summary>
        public async Task<TokenClientResult> Login(string username, string password, string tenant = "")
        {
            // we need to clear the cookies. A different challenge for every login request.
            foreach (var cookie in _cookies.GetCookies(new Uri(Address))) ((Cookie)cookie).Expired = true;

            // the url to call IDSRV. Either return in url params or token results.
            var url = await GetAuthorizeUrl();

            // The first challenge for login. Post username/password/tenant.
            var challenge = await LoginIdSrv(url, username, password, tenant);

            // A second-factor challenge returned by this call is passed back into the overload
            // below, which reuses the same cookies and _state.
            return await Login(challenge);
        }

        public async Task<TokenClientResult> Login(ChallengeBase challenge)
        {
            // The challenge's key/value pairs become form fields, which are posted to the action
            // URL scraped from the page.
            var content = new FormUrlEncodedContent(challenge.GetKVP().ToArray());
            var response = await _client.PostAsync(challenge.Action, content);

            var result = await ProcessResponse(response);
            // Null means no analyser recognised the final response.
            if (result != null) return result;
            // is the request failed
            return new TokenClientFailedResult("unknown");
        }

        /// <summary>
        /// Redirects are followed until a response yields some other result, and a success with
        /// "data" is exchanged for tokens.
        /// </summary>
        private async Task<TokenClientResult> ProcessResponse(HttpResponseMessage response)
        {
            TokenClientResult result = null;
            foreach (var analyser in _messageAnalysers)
            {
                result = await analyser.Analyse(response, _cookies);
                if (result != null) break;
            }

            // is a redirect from IdSrv4?
            if (result is TokenClientRedirectResult redirect)
            {
                try
                {
                    // Each hop runs the whole analyser chain again through the recursive call.
                    var nextResponse = await _client.GetAsync(redirect.Url);
                    return await ProcessResponse(nextResponse);
                }
                catch (Exception ex)
                {
                    // An exception from this hop or any later one ends the chain as a failure that
                    // carries the exception message.
                    return new TokenClientFailedResult(ex.Message);
                }
            }

            // is the request succeeded?
            if (result is TokenClientSucceededResult succeeded && succeeded.Values.ContainsKey("data"))
            {
                var data = succeeded.Values["data"];
                // A new OIDC client is built here, so any skew measured from _serverTime applies
                // when the tokens are validated.
                var oidcResult = await GetOidcClient().ProcessResponseAsync(data, _state);

                if (oidcResult.IsError)
                {
                    return new TokenClientFailedResult(oidcResult.Error);
                }

                // With no access token, the original succeeded result, still holding "data", is
                // returned unchanged.
                if (!String.IsNullOrEmpty(oidcResult.AccessToken))
                {
                    // Copies the values so that removing "data" leaves the analyser's dictionary
                    // as it was.
                    var resultValues = succeeded.Values.ToDictionary(x => x.Key, x => x.Value);
                    resultValues.Remove("data");

                    if (!String.IsNullOrEmpty(oidcResult.AccessToken)) resultValues.Add("access_token", oidcResult.AccessToken);
                    if (!String.IsNullOrEmpty(oidcResult.IdentityToken)) resultValues.Add("id_token", oidcResult.IdentityToken);
                    if (!String.IsNullOrEmpty(oidcResult.RefreshToken)) resultValues.Add("refresh_token", oidcResult.RefreshToken);

                    return new TokenClientSucceededResult(resultValues);
                }
            }
            return result;
        }

        /// <summary>
        /// Action keeps only the path of the request URI after any redirects, so the query string
        /// is dropped from the post target.
        /// </summary>
        private async Task<LoginChallenge> LoginIdSrv(string startAuthUrl, string username, string password, string tenant)
        {
            // call to start the login process
            var startAuthResponse = await _client.GetAsync(startAuthUrl);

            // remember the idsrv time (we need it for future token validation)
            _serverTime = startAuthResponse.Headers.Date;

            // download the content and parse required params.
            var startAuthValue = await startAuthResponse.Content.ReadAsStringAsync();
            // Both values are read from the login page's HTML and are sent back in the posted
            // form.
            var verificationToken = HtmlHelper.GetValueByName(startAuthValue, "__RequestVerificationToken");
            var returnUrl = HtmlHelper.GetValueByName(startAuthValue, "ReturnUrl");

            // make the post data
            return new LoginChallenge
            {
                RequestVerificationToken = verificationToken,
                ReturnUrl = returnUrl,
                Username = username,
                Password = password,
                Tenant = tenant,
                Action = startAuthResponse.RequestMessage.RequestUri.GetLeftPart(UriPartial.Path)
            };
        }

        private async Task<string> GetAuthorizeUrl()
        {
            // Kept so that ProcessResponseAsync can later check the response against this same
            // login request.
            _state = await GetOidcClient().PrepareLoginAsync();
            return _state.StartUrl;
        }

        private OidcClient GetOidcClient()
        {
            var options = new OidcClientOptions
            {
                Authority = _configuration.IdSrvUrl,
                ClientId = _configuration.ClientId,
                RedirectUri = _configuration.RedirectUrl,
                Scope = _configuration.Scope,
                ClientSecret = _configuration.ClientSecret
            };

            if (_serverTime.HasValue)
            {
                // If the server clock is 12 minutes ahead, diff is 12 minutes and, when the
                // current skew is smaller, it becomes 17 minutes; the direction of the difference
                // does not matter.
                var diff = TimeSpan.FromMinutes(Math.Abs(_serverTime.Value.Subtract(DateTimeOffset.UtcNow).TotalMinutes));
                if (options.ClockSkew < diff)
                {
                    options.ClockSkew = diff.Add(TimeSpan.FromMinutes(5));
                }
            }

            return new OidcClient(options);
        }

        public void Dispose()
        {
            // Disposing the client also disposes its handler; the cookie container is left to the
            // garbage collector.
            _client?.Dispose();
        }
    }
}
