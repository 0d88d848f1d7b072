using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using BraneRen.Milanor.Application;
using BraneRen.Milanor.Contracts;
using BraneRen.Milanor.Domain;

namespace BraneRen.Milanor.Server;

/// <summary>
/// Sign-in through the WeChat open platform (desktop window, polled) and through a Synetra
/// account (system browser, redeemed with an 8-digit confirmation code and a PKCE verifier).
/// Providers are configured under Milanor:WeChat and Milanor:Synetra (ProviderUrl, client id and
/// secret); without one its routes answer 503.
/// </summary>
public static class SignInRoutes
{
    private static readonly TimeSpan AttemptLifetime = TimeSpan.FromMinutes(10);

    private sealed class Attempt
    {
        public required string Kind { get; init; }
        public required DateTimeOffset ExpiresAt { get; init; }
        public string? Secret { get; init; }
        public string Status { get; set; } = "authorization_pending";
        public string? Code { get; set; }
        public LoginResponse? Login { get; set; }
    }

    private static readonly Dictionary<string, Attempt> Attempts = new(StringComparer.Ordinal);
    private static readonly Lock Gate = new();

    public static void MapMilanorSignInRoutes(this WebApplication app)
    {
        var wechat = app.MapGroup("/api/milanor/auth/wechat");
        wechat.MapPost("/session", (WeChatLoginSessionRequest body, IConfiguration configuration) =>
        {
            Provider(configuration, "WeChat");
            var attemptId = "d" + Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32));
            var pollToken = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32));
            var attempt = Add(attemptId, new Attempt { Kind = "wechat", ExpiresAt = DateTimeOffset.UtcNow + AttemptLifetime, Secret = pollToken });
            return new WeChatLoginSessionResponse(pollToken, attemptId, attempt.ExpiresAt, 3, "/api/milanor/auth/wechat/authorize?state=" + attemptId);
        });
        wechat.MapGet("/authorize", (string state, HttpContext http, IConfiguration configuration) =>
        {
            var (url, clientId, _) = Provider(configuration, "WeChat");
            Find(state, "wechat");
            var callback = $"{http.Request.Scheme}://{http.Request.Host}/api/milanor/auth/wechat/callback";
            return Results.Redirect($"{url}/connect/qrconnect?appid={Uri.EscapeDataString(clientId)}&redirect_uri={Uri.EscapeDataString(callback)}&response_type=code&scope=snsapi_login&state={state}");
        });
        wechat.MapGet("/callback", async (string state, string? code, IConfiguration configuration, IHttpClientFactory clients,
            IActorDirectory actors, ITokenIssuer tokens, CancellationToken ct) =>
        {
            var attempt = Find(state, "wechat");
            if (string.IsNullOrWhiteSpace(code))
            {
                attempt.Status = "denied";
                return Page("微信授权未完成，可以关闭此窗口。");
            }
            var (url, clientId, secret) = Provider(configuration, "WeChat");
            var token = await clients.CreateClient().GetFromJsonAsync<JsonElement>(
                $"{url}/sns/oauth2/access_token?appid={Uri.EscapeDataString(clientId)}&secret={Uri.EscapeDataString(secret)}&code={Uri.EscapeDataString(code)}&grant_type=authorization_code", ct);
            var openId = token.TryGetProperty("unionid", out var union) ? union.GetString() : token.TryGetProperty("openid", out var open) ? open.GetString() : null;
            if (string.IsNullOrWhiteSpace(openId)) throw new UnauthorizedAccessException("微信授权没有返回账号。");
            attempt.Login = tokens.Issue(await ExternalActorAsync(actors, "wx", openId, ct), MilanorAuthenticationSource.WeChatMiniProgram);
            attempt.Status = "approved";
            return Page("微信登录成功，可以关闭此窗口返回共工。");
        });
        wechat.MapPost("/token", (WeChatLoginPollRequest body) =>
        {
            lock (Gate)
            {
                var attempt = Attempts.Values.FirstOrDefault(item => item.Kind == "wechat" && item.Secret == body.PollToken)
                    ?? throw new KeyNotFoundException("登录请求不存在。");
                if (attempt.ExpiresAt <= DateTimeOffset.UtcNow) return new WeChatLoginStatusResponse("expired");
                return new WeChatLoginStatusResponse(attempt.Status, attempt.Login);
            }
        });

        var synetra = app.MapGroup("/api/milanor/auth/synetra/desktop");
        synetra.MapPost("/session", (SynetraDesktopSessionRequest body, IConfiguration configuration) =>
        {
            Provider(configuration, "Synetra");
            if (body.Challenge is not { Length: 64 } || body.Challenge.AsSpan().IndexOfAnyExcept("0123456789abcdef") >= 0)
                throw new ArgumentException("登录挑战值无效。");
            var attemptId = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32));
            var attempt = Add(attemptId, new Attempt { Kind = "synetra", ExpiresAt = DateTimeOffset.UtcNow + AttemptLifetime, Secret = body.Challenge });
            return new SynetraDesktopSessionResponse(attemptId, "/api/milanor/auth/synetra/desktop/authorize?attempt=" + attemptId, attempt.ExpiresAt);
        });
        synetra.MapGet("/authorize", (string attempt, HttpContext http, IConfiguration configuration) =>
        {
            var (url, clientId, _) = Provider(configuration, "Synetra");
            Find(attempt, "synetra");
            var callback = $"{http.Request.Scheme}://{http.Request.Host}/api/milanor/auth/synetra/desktop/callback";
            return Results.Redirect($"{url}/oauth/authorize?client_id={Uri.EscapeDataString(clientId)}&redirect_uri={Uri.EscapeDataString(callback)}&response_type=code&state={attempt}");
        });
        synetra.MapGet("/callback", async (string state, string? code, IConfiguration configuration, IHttpClientFactory clients,
            IActorDirectory actors, ITokenIssuer tokens, CancellationToken ct) =>
        {
            var attempt = Find(state, "synetra");
            if (string.IsNullOrWhiteSpace(code)) return Page("沛泓账号授权未完成，请回到共工重新发起。");
            var (url, clientId, secret) = Provider(configuration, "Synetra");
            using var response = await clients.CreateClient().PostAsync($"{url}/oauth/token", new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["grant_type"] = "authorization_code", ["code"] = code, ["client_id"] = clientId, ["client_secret"] = secret
            }), ct);
            var account = (await response.Content.ReadFromJsonAsync<JsonElement>(ct)).TryGetProperty("account_id", out var id) ? id.GetString() : null;
            if (!response.IsSuccessStatusCode || string.IsNullOrWhiteSpace(account)) throw new UnauthorizedAccessException("沛泓账号授权失败。");
            var confirmation = RandomNumberGenerator.GetInt32(0, 100_000_000).ToString("D8");
            var login = tokens.Issue(await ExternalActorAsync(actors, "synetra", account, ct), MilanorAuthenticationSource.SynetraAccount);
            lock (Gate)
            {
                attempt.Code = confirmation;
                attempt.Login = login;
            }
            return Page($"请在共工桌面端输入确认码：{confirmation}");
        });
        synetra.MapPost("/redeem", (SynetraDesktopRedeemRequest body) =>
        {
            lock (Gate)
            {
                var attempt = Find(body.AttemptId, "synetra");
                var challenge = Convert.ToHexStringLower(SHA256.HashData(Encoding.ASCII.GetBytes(body.Verifier ?? "")));
                if (attempt.Login is null || attempt.Code != body.Code || challenge != attempt.Secret)
                    throw new UnauthorizedAccessException("确认码不正确或浏览器验证尚未完成。");
                Attempts.Remove(body.AttemptId);
                return attempt.Login;
            }
        });
    }

    /// <summary>The account of an external identity; it is created on its first sign-in.</summary>
    private static async Task<AuthenticatedActor> ExternalActorAsync(IActorDirectory actors, string prefix, string externalId, CancellationToken ct)
    {
        var actorId = $"{prefix}-{Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(externalId)))[..12]}";
        var actor = await actors.GetAsync(actorId, ct);
        if (actor is null)
            await actors.AddAsync(actor = new MilanorActorRecord(actorId, MilanorActorRole.User, true, DateTimeOffset.UtcNow, prefix), ct);
        if (!actor.IsActive) throw new UnauthorizedAccessException("这个账号已停用。");
        return new AuthenticatedActor(actor.Id, actor.Role);
    }

    private static (string Url, string ClientId, string Secret) Provider(IConfiguration configuration, string name)
    {
        var section = configuration.GetSection($"Milanor:{name}");
        return string.IsNullOrWhiteSpace(section["ProviderUrl"])
            ? throw new ProviderNotConfiguredException(name)
            : (section["ProviderUrl"]!.TrimEnd('/'), section["ClientId"] ?? "", section["ClientSecret"] ?? "");
    }

    private static Attempt Add(string id, Attempt attempt)
    {
        lock (Gate)
        {
            foreach (var key in Attempts.Where(item => item.Value.ExpiresAt <= DateTimeOffset.UtcNow).Select(item => item.Key).ToArray())
                Attempts.Remove(key);
            return Attempts[id] = attempt;
        }
    }

    private static Attempt Find(string id, string kind)
    {
        lock (Gate)
            return Attempts.TryGetValue(id ?? "", out var attempt) && attempt.Kind == kind && attempt.ExpiresAt > DateTimeOffset.UtcNow
                ? attempt
                : throw new KeyNotFoundException("登录请求不存在或已过期，请重新发起。");
    }

    private static IResult Page(string message)
        => Results.Content($"<!doctype html><meta charset=\"utf-8\"><title>共工登录</title><p>{WebUtility.HtmlEncode(message)}</p>", "text/html; charset=utf-8");
}

/// <summary>The sign-in provider has no configuration on this server.</summary>
public sealed class ProviderNotConfiguredException(string provider) : Exception($"当前共工服务尚未启用{provider}登录。");
