/*
 * Checks that SetCookie writes a successful sign-in's session cookie to the cookie file, and
 * writes nothing when the result has no cookie entry or is a failure. The cookie file path comes
 * from WININET_COOKIE_FILE or a default name, and both tests share it.
 */
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Xunit;

namespace Telbezo.Identity.TokenClient.Tests
{
    public class SetCookieTests : IClassFixture<IdentityServerFixture>
    {
        // Where the wininet stand-in keeps its cookies when WININET_COOKIE_FILE is not set.
        private static readonly string CookieFile = System.Environment.GetEnvironmentVariable("WININET_COOKIE_FILE") ?? "wininet-cookies.txt";

        private readonly IdentityServerFixture _server;

        public SetCookieTests(IdentityServerFixture server) => _server = server;

        [Fact]
        public async Task SignedIn_SessionCookieGoesToTheCookieStore()
        {
            using var client = _server.CreateClient();
            var result = (TokenClientSucceededResult)await client.Login("alice", "alice-pass");

            Assert.True(result.SetCookie());

            var cookie = result.Values[TokenClientSucceededResult.KeyIdsrvCookie];
            // Each entry is host, path and idsrv=value separated by tabs.
            Assert.Contains($"localhost\t/\tidsrv={cookie}", File.ReadAllLines(CookieFile));
        }

        [Fact]
        public void WithoutCookieEntriesOrOnFailure_NothingIsStored()
        {
            // Deleting the file first lets the final Exists check show that neither call wrote
            // anything.
            File.Delete(CookieFile);

            Assert.False(new TokenClientSucceededResult(new Dictionary<string, string> { ["code"] = "C1" }).SetCookie());
            Assert.False(((TokenClientResult)new TokenClientFailedResult("no")).SetCookie());
            Assert.False(File.Exists(CookieFile));
        }
    }
}
