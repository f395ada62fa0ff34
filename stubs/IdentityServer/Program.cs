/*
 * STAND-IN for the company's IdentityServer4 and its own login pages, which can't be had here.
 * It serves what TokenClient's flow needs over HTTPS (ASP.NET Core development certificate):
 * discovery and JWKS, authorize with a login page, the second-factor pages (OTP, U2F, FIDO),
 * the code callback, the token endpoint (authorization code + PKCE), userinfo and the tenant
 * lookup. Users and the client come from users.json. Key signatures are not verified: the keys
 * are stand-ins too. Start: dotnet run --project stubs/IdentityServer -- --urls https://localhost:5001
 */
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.WebUtilities;

public static class IdentityServerStandIn
{
    public record Client(string ClientId, string ClientSecret, string RedirectUri);
    public record User(string UserName, string Password, string[] Tenants, string Otp, string[] U2fKeys, string[] Fido2Credentials);
    public record Data(Client Client, User[] Users);
    private record Pending(User User, string Tenant, string ReturnUrl, string Challenge);
    private record Grant(string RedirectUri, string CodeChallenge, string Nonce, User User, string Tenant, string Scope);

    public static void Main(string[] args) => Build(args).Run();

    public static WebApplication Build(string[] args)
    {
        var data = JsonSerializer.Deserialize<Data>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "users.json")), JsonSerializerOptions.Web);
        var client = data.Client;
        var rsa = RSA.Create(2048);
        var issuedTokens = new ConcurrentDictionary<string, bool>();
        var pending = new ConcurrentDictionary<string, Pending>();
        var sessions = new ConcurrentDictionary<string, (User User, string Tenant)>();
        var codes = new ConcurrentDictionary<string, Grant>();
        var accessTokens = new ConcurrentDictionary<string, (User User, string Tenant)>();

        var app = WebApplication.CreateBuilder(args).Build();

        string Base(HttpContext ctx) => $"{ctx.Request.Scheme}://{ctx.Request.Host}";
        string Random() => WebEncoders.Base64UrlEncode(RandomNumberGenerator.GetBytes(32));
        string Html(string s) => WebUtility.HtmlEncode(s);
        IResult Page(string body) => Results.Content($"<html><body>{body}</body></html>", "text/html");
        IResult Alert(string message) => Page($"<div class=\"alert alert-danger\"><ul><li>{Html(message)}</li></ul></div>");
        User FindUser(string name) => data.Users.FirstOrDefault(x => string.Equals(x.UserName, name, StringComparison.OrdinalIgnoreCase));
        string TokenInput(string token) => $"<input name=\"__RequestVerificationToken\" type=\"hidden\" value=\"{token}\" />";

        // Signed in: the session cookie, then the page whose meta refresh leads back to the authorize callback.
        IResult SignIn(HttpContext ctx, User user, string tenant, string returnUrl)
        {
            var sid = Random();
            sessions[sid] = (user, tenant);
            ctx.Response.Cookies.Append("idsrv", sid, new CookieOptions { Path = "/", HttpOnly = true, Secure = true });
            return Page($"<meta http-equiv=\"refresh\" content=\"0;url={Html(returnUrl)}\" data-url=\"{Html(returnUrl)}\">");
        }

        string AssertionOptions(HttpContext ctx, string challenge, string[] credentials, bool u2f) => JsonSerializer.Serialize(new Dictionary<string, object>
        {
            ["challenge"] = challenge,
            ["timeout"] = 60000,
            ["rpId"] = ctx.Request.Host.Host,
            ["allowCredentials"] = credentials.Select(x => new { type = "public-key", id = x }),
            ["userVerification"] = "discouraged",
            ["extensions"] = u2f ? new { appid = Base(ctx) } : new object(),
        });

        IResult SecondFactorPage(HttpContext ctx, Pending login)
        {
            var token = Random();
            pending[token] = login;
            var user = login.User;
            var page = new StringBuilder();
            if (!string.IsNullOrEmpty(user.Otp))
            {
                page.Append($"<form id=\"OTPResponse\" action=\"/account/otp\" method=\"post\">\n{TokenInput(token)}\n<input name=\"OTP\" type=\"text\" />\n</form>\n");
            }
            var u2fKeys = user.U2fKeys ?? [];
            var fido2 = user.Fido2Credentials ?? [];
            if (u2fKeys.Any())
            {
                page.Append($"<p id=\"appId\">{Base(ctx)}</p>\n<p id=\"rpId\">{ctx.Request.Host.Host}</p>\n<table class=\"table\" id=\"keys\">\n");
                page.Append(string.Concat(u2fKeys.Select(x => $"<tr><td>{x}</td><td>U2F_V2</td></tr>\n")));
                page.Append($"</table>\n<p id=\"assertionOptionsU2f\">{AssertionOptions(ctx, login.Challenge, u2fKeys, true)}</p>\n");
            }
            if (fido2.Any())
            {
                page.Append($"<p id=\"assertionOptionsFido2\">{AssertionOptions(ctx, login.Challenge, fido2, false)}</p>\n");
            }
            if (u2fKeys.Any() || fido2.Any())
            {
                page.Append($"<form id=\"SignResponse\" action=\"/account/sign\" method=\"post\">\n{TokenInput(token)}\n<input name=\"Challenge\" type=\"hidden\" value=\"{login.Challenge}\" />\n</form>\n");
            }
            return Page(page.ToString());
        }

        string ChallengeOf(string clientDataBase64Url)
        {
            using var clientData = JsonDocument.Parse(WebEncoders.Base64UrlDecode(clientDataBase64Url));
            return clientData.RootElement.GetProperty("challenge").GetString();
        }

        string Jwt(object claims)
        {
            var header = WebEncoders.Base64UrlEncode(JsonSerializer.SerializeToUtf8Bytes(new { alg = "RS256", typ = "JWT", kid = "stand-in" }));
            var payload = WebEncoders.Base64UrlEncode(JsonSerializer.SerializeToUtf8Bytes(claims));
            var signature = rsa.SignData(Encoding.ASCII.GetBytes($"{header}.{payload}"), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            return $"{header}.{payload}.{WebEncoders.Base64UrlEncode(signature)}";
        }

        // The stand-in checks its own __RequestVerificationToken, so ASP.NET's antiforgery stays out.
        var forms = app.MapGroup(string.Empty).DisableAntiforgery();

        app.MapGet("/.well-known/openid-configuration", (HttpContext ctx) => Results.Json(new Dictionary<string, object>
        {
            ["issuer"] = Base(ctx),
            ["jwks_uri"] = Base(ctx) + "/.well-known/openid-configuration/jwks",
            ["authorization_endpoint"] = Base(ctx) + "/connect/authorize",
            ["token_endpoint"] = Base(ctx) + "/connect/token",
            ["userinfo_endpoint"] = Base(ctx) + "/connect/userinfo",
            ["response_types_supported"] = new[] { "code" },
            ["subject_types_supported"] = new[] { "public" },
            ["id_token_signing_alg_values_supported"] = new[] { "RS256" },
            ["code_challenge_methods_supported"] = new[] { "S256" },
        }));

        app.MapGet("/.well-known/openid-configuration/jwks", () =>
        {
            var key = rsa.ExportParameters(false);
            return Results.Json(new { keys = new[] { new { kty = "RSA", use = "sig", alg = "RS256", kid = "stand-in", n = WebEncoders.Base64UrlEncode(key.Modulus), e = WebEncoders.Base64UrlEncode(key.Exponent) } } });
        });

        app.MapGet("/connect/authorize", (HttpContext ctx) =>
        {
            var query = ctx.Request.Query;
            if (query["client_id"] != client.ClientId || query["redirect_uri"] != client.RedirectUri) return Results.BadRequest("unknown client or redirect_uri");
            return Results.Redirect("/account/login?ReturnUrl=" + Uri.EscapeDataString("/connect/authorize/callback" + ctx.Request.QueryString));
        });

        app.MapGet("/account/login", (string returnUrl) =>
        {
            var token = Random();
            issuedTokens[token] = true;
            return Page($"<form action=\"/account/login\" method=\"post\">\n{TokenInput(token)}\n<input name=\"ReturnUrl\" type=\"hidden\" value=\"{Html(returnUrl)}\" />\n" +
                "<input name=\"Username\" type=\"text\" />\n<input name=\"Password\" type=\"password\" />\n<input name=\"Tenant\" type=\"text\" />\n" +
                "<button name=\"button\" value=\"login\">Login</button>\n</form>");
        });

        forms.MapPost("/account/login", (HttpContext ctx, IFormCollection form) =>
        {
            if (!issuedTokens.TryRemove(form["__RequestVerificationToken"].ToString(), out _)) return Results.BadRequest("invalid anti-forgery token");
            var user = FindUser(form["Username"]);
            if (user == null || user.Password != form["Password"]) return Alert("Invalid username or password");

            var tenant = form["Tenant"].ToString();
            if (string.IsNullOrEmpty(tenant)) tenant = user.Tenants.FirstOrDefault() ?? string.Empty;
            if (!user.Tenants.Contains(tenant))
            {
                return Results.Redirect("/account/denied?reason=" + Uri.EscapeDataString($"No access to tenant {tenant}"));
            }

            var login = new Pending(user, tenant, form["ReturnUrl"], Random());
            if (!string.IsNullOrEmpty(user.Otp) || user.U2fKeys?.Length > 0 || user.Fido2Credentials?.Length > 0) return SecondFactorPage(ctx, login);
            return SignIn(ctx, user, tenant, login.ReturnUrl);
        });

        app.MapGet("/account/denied", () => Results.Redirect(client.RedirectUri + "?error=access_denied"));

        forms.MapPost("/account/otp", (HttpContext ctx, IFormCollection form) =>
        {
            if (!pending.TryRemove(form["__RequestVerificationToken"].ToString(), out var login)) return Results.BadRequest("invalid anti-forgery token");
            if (login.User.Otp != form["OTP"]) return Alert("Invalid one-time code");
            return SignIn(ctx, login.User, login.Tenant, login.ReturnUrl);
        });

        forms.MapPost("/account/sign", (HttpContext ctx, IFormCollection form) =>
        {
            if (!pending.TryRemove(form["__RequestVerificationToken"].ToString(), out var login)) return Results.BadRequest("invalid anti-forgery token");
            var known = (login.User.U2fKeys ?? []).Concat(login.User.Fido2Credentials ?? []);
            string credential, challenge;
            if (!string.IsNullOrEmpty(form["FidoResponse"]))
            {
                // FidoResponse: Base64 of the assertion's JSON (id and response.clientDataJSON in base64url).
                using var assertion = JsonDocument.Parse(Convert.FromBase64String(form["FidoResponse"]));
                credential = assertion.RootElement.GetProperty("id").GetString();
                challenge = ChallengeOf(assertion.RootElement.GetProperty("response").GetProperty("clientDataJSON").GetString());
            }
            else
            {
                credential = form["KeyHandle"];
                challenge = form["Challenge"] == login.Challenge ? ChallengeOf(form["ClientData"]) : null;
            }
            if (challenge != login.Challenge || !known.Contains(credential)) return Alert("Invalid key response");
            return SignIn(ctx, login.User, login.Tenant, login.ReturnUrl);
        });

        app.MapGet("/connect/authorize/callback", (HttpContext ctx) =>
        {
            var query = ctx.Request.Query;
            if (!sessions.TryGetValue(ctx.Request.Cookies["idsrv"] ?? string.Empty, out var session))
            {
                return Results.Redirect("/account/login?ReturnUrl=" + Uri.EscapeDataString(ctx.Request.Path + ctx.Request.QueryString));
            }
            if (query["client_id"] != client.ClientId || query["redirect_uri"] != client.RedirectUri) return Results.BadRequest("unknown client or redirect_uri");

            var code = Random();
            codes[code] = new Grant(query["redirect_uri"], query["code_challenge"], query["nonce"], session.User, session.Tenant, query["scope"]);
            return Results.Redirect($"{client.RedirectUri}?code={code}&scope={Uri.EscapeDataString(query["scope"].ToString())}" +
                $"&state={Uri.EscapeDataString(query["state"].ToString())}&session_state={Random()}");
        });

        forms.MapPost("/connect/token", (HttpContext ctx, IFormCollection form) =>
        {
            var (clientId, secret) = (form["client_id"].ToString(), form["client_secret"].ToString());
            var basic = ctx.Request.Headers.Authorization.ToString();
            if (basic.StartsWith("Basic "))
            {
                var pair = Encoding.UTF8.GetString(Convert.FromBase64String(basic[6..])).Split(':', 2).Select(Uri.UnescapeDataString).ToArray();
                (clientId, secret) = (pair[0], pair[1]);
            }
            var verifier = WebEncoders.Base64UrlEncode(SHA256.HashData(Encoding.ASCII.GetBytes(form["code_verifier"].ToString())));
            if (form["grant_type"] != "authorization_code" || !codes.TryRemove(form["code"].ToString(), out var grant) || clientId != client.ClientId ||
                (!string.IsNullOrEmpty(client.ClientSecret) && secret != client.ClientSecret) || form["redirect_uri"] != grant.RedirectUri || verifier != grant.CodeChallenge)
            {
                return Results.BadRequest(new { error = "invalid_grant" });
            }

            var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            var accessToken = Random();
            accessTokens[accessToken] = (grant.User, grant.Tenant);
            var response = new Dictionary<string, object>
            {
                ["id_token"] = Jwt(new { iss = Base(ctx), aud = clientId, sub = grant.User.UserName, nonce = grant.Nonce, iat = now, exp = now + 300, tenant = grant.Tenant }),
                ["access_token"] = accessToken,
                ["token_type"] = "Bearer",
                ["expires_in"] = 3600,
                ["scope"] = grant.Scope,
            };
            if (grant.Scope.Split(' ').Contains("offline_access")) response["refresh_token"] = Random();
            return Results.Json(response);
        });

        app.MapGet("/connect/userinfo", (HttpContext ctx) =>
        {
            var bearer = ctx.Request.Headers.Authorization.ToString().Replace("Bearer ", string.Empty);
            if (!accessTokens.TryGetValue(bearer, out var owner)) return Results.Unauthorized();
            return Results.Json(new { sub = owner.User.UserName, tenant = owner.Tenant });
        });

        app.MapGet("/api/info/tenants/{username}", (string username) => Results.Json(FindUser(username)?.Tenants ?? []));

        return app;
    }
}
