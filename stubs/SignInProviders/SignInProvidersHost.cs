// Stand-in for the two external sign-in providers the Milanor server redirects to: the WeChat open
// platform (qrconnect + sns/oauth2/access_token) and the Synetra account service (oauth/authorize +
// oauth/token). Each authorize page approves at once for the configured test identity and sends the
// browser back with a one-time code; the token endpoints exchange that code for the identity when
// the client id and secret match the configuration (Providers:ClientId, Providers:ClientSecret,
// Providers:TestIdentity).
// Start: dotnet run --project stubs/SignInProviders -- --urls http://127.0.0.1:5171
using System.Security.Cryptography;

namespace BraneRen.Stubs.SignInProviders;

public static class SignInProvidersHost
{
    public static void Main(string[] args) => Create(args).Run();

    public static WebApplication Create(string[] args)
    {
        var app = WebApplication.CreateBuilder(args).Build();
        var settings = app.Configuration.GetSection("Providers");
        string Setting(string name, string fallback) => settings[name] ?? fallback;
        var codes = new Dictionary<string, string>(StringComparer.Ordinal);
        var gate = new Lock();

        string Issue()
        {
            var code = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16));
            lock (gate) codes[code] = Setting("TestIdentity", "test-identity");
            return code;
        }

        string? Redeem(string? code, string? clientId, string? secret)
        {
            if (clientId != Setting("ClientId", "milanor") || secret != Setting("ClientSecret", "milanor-secret")) return null;
            lock (gate) return code is not null && codes.Remove(code, out var identity) ? identity : null;
        }

        IResult Back(string redirectUri, string state, string clientId)
            => clientId == Setting("ClientId", "milanor") && Uri.TryCreate(redirectUri, UriKind.Absolute, out var target)
                ? Results.Redirect($"{target}?code={Issue()}&state={Uri.EscapeDataString(state)}")
                : Results.BadRequest(new { error = "invalid_client" });

        app.MapGet("/connect/qrconnect", (string appid, string redirect_uri, string state) => Back(redirect_uri, state, appid));
        app.MapGet("/sns/oauth2/access_token", (string appid, string secret, string code) =>
            Redeem(code, appid, secret) is { } identity
                ? Results.Json(new { access_token = Issue(), openid = identity, unionid = identity, expires_in = 7200 })
                : Results.Json(new { errcode = 40029, errmsg = "invalid code" }));
        app.MapGet("/oauth/authorize", (string client_id, string redirect_uri, string state) => Back(redirect_uri, state, client_id));
        app.MapPost("/oauth/token", async (HttpRequest request) =>
        {
            var form = await request.ReadFormAsync();
            return Redeem(form["code"], form["client_id"], form["client_secret"]) is { } identity
                ? Results.Json(new { access_token = Issue(), token_type = "Bearer", account_id = identity })
                : Results.Json(new { error = "invalid_grant" }, statusCode: 400);
        });
        return app;
    }
}
