/*
 * Starts the identity server app in-process on a free localhost port before a test class runs,
 * disposes it afterwards, and makes token clients configured for it.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Xunit;

namespace Telbezo.Identity.TokenClient.Tests
{
    /// <summary>
    /// Runs the identity-server stand-in in-process on a free localhost port for the tests.
    /// </summary>
    public class IdentityServerFixture : IAsyncLifetime
    {
        private WebApplication _server;

        public string Url { get; private set; }

        public TokenClient CreateClient() => new TokenClient(new TokenClientConfiguration
        {
            IdSrvUrl = Url,
            ClientId = "telbezo.desktop",
            ClientSecret = "stand-in-secret",
            RedirectUrl = "telbezo://callback",
            Scope = "openid profile offline_access",
        });

        public async Task InitializeAsync()
        {
            // Port 0 lets the OS pick a free port; the listener is stopped at once so the server
            // can bind it, though another process could take it in between.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            Url = $"https://localhost:{port}";
            _server = IdentityServerStandIn.Build(new[] { "--urls", Url });
            await _server.StartAsync();
        }

        public async Task DisposeAsync() => await _server.DisposeAsync();
    }
}
