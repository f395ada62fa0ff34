/*
 * Writes the idsrv cookie captured in a succeeded result into the WinINet cookie store through a
 * native call. It returns false for any other result, or when the cookie value or URL is missing.
 */
using System;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;

namespace Telbezo.Identity.TokenClient
{
    public static class TokenClientSucceededResultExtensions
    {
        [DllImport("wininet.dll", SetLastError = true, CharSet = CharSet.Auto)]
        public static extern bool InternetSetCookie(string lpszUrlName, string lpszCookieName, string lpszCookieData);

        public static bool SetCookie(this TokenClientSucceededResult success)
        {
            var cookieResult = false;

            var cookieValue = success.Values.Where(x => x.Key == TokenClientSucceededResult.KeyIdsrvCookie)
                .Select(x => x.Value).FirstOrDefault();
            var url = success.Values.Where(x => x.Key == TokenClientSucceededResult.KeyIdsrvUrl).Select(x => new Uri(x.Value))
                .FirstOrDefault();
            if (!string.IsNullOrEmpty(cookieValue) && url != null)
            {
                // The cookie path is the stored URL's path and query, and its domain is the URL's
                // host. The native call's boolean result is returned as is.
                var cookie = new Cookie("idsrv", cookieValue, url.PathAndQuery, url.Host);
                cookieResult = InternetSetCookie(url.ToString(), null, cookie.ToString());
            }

            return cookieResult;
        }

        public static bool SetCookie(this TokenClientResult result)
        {
            // A null result or any other result type gives false without calling the native
            // function.
            return result is TokenClientSucceededResult success && SetCookie(success);
        }
    }
}
